// Playback window helper, run before every page it shows: keyboard control of the tour's view
// (arrow keys pan, +/- zoom, F toggles full screen), since the window has no other controls.
(function () {
    "use strict";
    document.addEventListener("keydown", function (e) {
        var viewer = window.panoViewer;
        if (e.key === "f" || e.key === "F") {
            if (document.fullscreenElement) document.exitFullscreen(); else document.documentElement.requestFullscreen();
            return;
        }
        if (!viewer || !viewer.ready) return;
        var view = viewer.getView(), step = view.fov / 10;
        var changes = {
            ArrowLeft: { ath: view.ath - step }, ArrowRight: { ath: view.ath + step },
            ArrowUp: { atv: view.atv - step }, ArrowDown: { atv: view.atv + step },
            "+": { fov: view.fov * 0.9 }, "=": { fov: view.fov * 0.9 }, "-": { fov: view.fov * 1.1 }
        };
        if (changes[e.key]) { viewer.setView(changes[e.key]); e.preventDefault(); }
    });
})();
