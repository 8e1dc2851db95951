/*
 * Stand-in for the third-party tour viewer that exported and previewed tours load.
 * The real viewer is not part of this repository; this plain script does what the studio's own
 * scripts need of it: it reads tour.xml, shows the current scene's equirectangular image as a
 * simple panning view on a 2D canvas, draws hotspots as markers (a hotspot with a target scene
 * loads it) and answers the calls the studio's own scripts make of it (window.panoViewer).
 */
(function () {
    "use strict";
    var listeners = {};
    var scenes = [];
    var current = null;
    var view = { ath: 0, atv: 0, fov: 90 };
    var image = null;
    var selectedId = null;
    var container, canvas, layer, overlay;

    function num(value, fallback) {
        var n = parseFloat(value);
        return isNaN(n) ? fallback : n;
    }

    function wrap(angle) {
        return ((angle + 180) % 360 + 360) % 360 - 180;
    }

    function emit(name, detail) {
        var result = true;
        (listeners[name] || []).slice().forEach(function (fn) {
            if (fn(detail) === false) result = false;
        });
        return result;
    }

    function readHotspot(node, sceneId) {
        return {
            id: node.getAttribute("id") || "",
            sceneId: sceneId,
            name: node.getAttribute("name") || "",
            ath: num(node.getAttribute("ath"), 0),
            atv: num(node.getAttribute("atv"), 0),
            icon: node.getAttribute("icon") || "",
            width: num(node.getAttribute("width"), 0),
            height: num(node.getAttribute("height"), 0),
            showTitle: node.getAttribute("showtitle") === "true",
            target: node.getAttribute("target") || "",
            titleColor: node.getAttribute("titlecolor") || "",
            titleBackground: node.getAttribute("titlebackground") || "",
            titleOpacity: num(node.getAttribute("titleopacity"), 1),
            titleFontSize: num(node.getAttribute("titlefontsize"), 14)
        };
    }

    function readScene(node) {
        var id = node.getAttribute("id");
        var v = node.getElementsByTagName("view")[0];
        var get = function (name, fallback) { return num(v && v.getAttribute(name), fallback); };
        return {
            id: id,
            name: node.getAttribute("name") || "",
            image: node.getAttribute("image") || "",
            view: {
                hlookat: get("hlookat", 0), vlookat: get("vlookat", 0), fov: get("fov", 90),
                fovmin: get("fovmin", 1), fovmax: get("fovmax", 179), vlookatmin: get("vlookatmin", -90), vlookatmax: get("vlookatmax", 90)
            },
            hotspots: Array.prototype.map.call(node.getElementsByTagName("hotspot"), function (h) { return readHotspot(h, id); })
        };
    }

    // Reads the scenes and gives the start scene's id.
    function parseTour(text) {
        var doc = new DOMParser().parseFromString(text, "application/xml");
        var root = doc.documentElement;
        scenes = Array.prototype.map.call(root.getElementsByTagName("scene"), readScene);
        if (root.getAttribute("title")) document.title = root.getAttribute("title");
        return root.getAttribute("start") || "";
    }

    function findScene(id) {
        for (var i = 0; i < scenes.length; i++) if (scenes[i].id === id) return scenes[i];
        return null;
    }

    function findHotspot(id, scene) {
        scene = scene || current;
        if (!scene) return null;
        for (var i = 0; i < scene.hotspots.length; i++) if (scene.hotspots[i].id === id) return scene.hotspots[i];
        return null;
    }

    function verticalFov() {
        return view.fov * canvas.height / Math.max(1, canvas.width);
    }

    function clampView() {
        var limits = current ? current.view : { fovmin: 1, fovmax: 179, vlookatmin: -90, vlookatmax: 90 };
        view.fov = Math.min(Math.max(view.fov, limits.fovmin), limits.fovmax);
        view.atv = Math.min(Math.max(view.atv, limits.vlookatmin), limits.vlookatmax);
        view.ath = wrap(view.ath);
    }

    function draw() {
        if (!canvas) return;
        var w = container.clientWidth || window.innerWidth, h = container.clientHeight || window.innerHeight;
        if (canvas.width !== w || canvas.height !== h) { canvas.width = w; canvas.height = h; }
        var ctx = canvas.getContext("2d");
        ctx.fillStyle = "#000";
        ctx.fillRect(0, 0, w, h);
        if (image && image.complete && image.naturalWidth) {
            // Equirectangular: x follows ath over 360°, y follows atv over 180°.
            var iw = image.naturalWidth, ih = image.naturalHeight;
            var sw = iw * view.fov / 360, sh = ih * verticalFov() / 180;
            var sx = (view.ath + 180) / 360 * iw - sw / 2, sy = (view.atv + 90) / 180 * ih - sh / 2;
            for (var shift = -iw; shift <= iw; shift += iw) {
                var left = Math.max(sx, shift), right = Math.min(sx + sw, shift + iw);
                if (right <= left) continue;
                ctx.drawImage(image, left - shift, Math.max(0, sy), right - left, Math.min(sh, ih - Math.max(0, sy)),
                    (left - sx) / sw * w, Math.max(0, -sy) / sh * h, (right - left) / sw * w, Math.min(sh, ih - Math.max(0, sy)) / sh * h);
            }
        }
        placeHotspots();
    }

    function sphereToScreen(ath, atv) {
        var x = (wrap(ath - view.ath) / view.fov + 0.5) * canvas.width;
        var y = ((atv - view.atv) / verticalFov() + 0.5) * canvas.height;
        return { x: x, y: y, visible: x >= 0 && x <= canvas.width && y >= 0 && y <= canvas.height };
    }

    function screenToSphere(x, y) {
        return { ath: wrap(view.ath + (x / canvas.width - 0.5) * view.fov), atv: Math.min(90, Math.max(-90, view.atv + (y / canvas.height - 0.5) * verticalFov())) };
    }

    function renderHotspots() {
        if (!layer) return;
        layer.innerHTML = "";
        if (!current) return;
        current.hotspots.forEach(function (spot) {
            var marker = document.createElement("div");
            marker.className = "pv-hotspot" + (spot.id === selectedId ? " pv-selected" : "");
            marker.setAttribute("data-id", spot.id);
            marker.title = spot.name;
            if (spot.icon) {
                var icon = document.createElement("img");
                icon.src = spot.icon;
                icon.style.width = (spot.width || 48) + "px";
                icon.style.height = spot.height ? spot.height + "px" : "auto";
                marker.appendChild(icon);
            } else {
                marker.appendChild(document.createElement("span")).className = "pv-dot";
            }
            if (spot.showTitle && spot.name) {
                var label = marker.appendChild(document.createElement("div"));
                label.className = "pv-title";
                label.textContent = spot.name;
                if (spot.titleColor) label.style.color = spot.titleColor;
                if (spot.titleBackground) label.style.background = spot.titleBackground;
                label.style.opacity = spot.titleOpacity;
                label.style.fontSize = spot.titleFontSize + "px";
            }
            marker.addEventListener("pointerdown", function (e) { pressHotspot(e, spot); });
            layer.appendChild(marker);
        });
        placeHotspots();
    }

    function place(node, ath, atv) {
        var p = sphereToScreen(ath, atv);
        node.style.display = p.visible ? "" : "none";
        node.style.left = p.x + "px";
        node.style.top = p.y + "px";
    }

    function placeHotspots() {
        if (!layer) return;
        Array.prototype.forEach.call(layer.children, function (marker) {
            var spot = findHotspot(marker.getAttribute("data-id"));
            if (spot) place(marker, spot.ath, spot.atv);
        });
    }

    function pressHotspot(e, spot) {
        e.stopPropagation();
        function up() {
            window.removeEventListener("pointerup", up);
            if (emit("hotspotclick", spot) && spot.target) viewer.loadScene(spot.target);
        }
        window.addEventListener("pointerup", up);
    }

    function startPan(e) {
        var startX = e.clientX, startY = e.clientY, from = { ath: view.ath, atv: view.atv };
        function move(ev) {
            var dx = ev.clientX - startX, dy = ev.clientY - startY;
            viewer.setView({ ath: from.ath - dx / canvas.width * view.fov, atv: from.atv - dy / canvas.height * verticalFov() });
        }
        function up() {
            window.removeEventListener("pointermove", move);
            window.removeEventListener("pointerup", up);
        }
        window.addEventListener("pointermove", move);
        window.addEventListener("pointerup", up);
    }

    function build(target) {
        container = target;
        container.style.position = "relative";
        container.style.overflow = "hidden";
        var style = document.createElement("style");
        style.textContent = ".pv-hotspot{position:absolute;pointer-events:auto;transform:translate(-50%,-50%);cursor:pointer;text-align:center;user-select:none}" +
            ".pv-hotspot img{display:block;margin:auto;pointer-events:none}" +
            ".pv-dot{display:block;width:22px;height:22px;margin:auto;border-radius:50%;background:rgba(255,255,255,.85);border:3px solid #2d8cf0}" +
            ".pv-selected{outline:2px dashed #ffcc00;outline-offset:3px}" +
            ".pv-title{margin-top:4px;padding:2px 6px;white-space:nowrap;color:#fff;background:rgba(0,0,0,.6);border-radius:3px}" +
            ".pv-overlay{position:absolute;inset:0;pointer-events:none}.pv-overlay>*{pointer-events:auto}";
        document.head.appendChild(style);
        canvas = container.appendChild(document.createElement("canvas"));
        canvas.style.cssText = "position:absolute;inset:0;width:100%;height:100%;cursor:grab";
        layer = container.appendChild(document.createElement("div"));
        layer.style.cssText = "position:absolute;inset:0;pointer-events:none";
        overlay = container.appendChild(document.createElement("div"));
        overlay.className = "pv-overlay";
        viewer.overlay = overlay;
        canvas.addEventListener("pointerdown", startPan);
        canvas.addEventListener("wheel", function (e) { e.preventDefault(); viewer.setView({ fov: view.fov * (e.deltaY > 0 ? 1.1 : 0.9) }); }, { passive: false });
        window.addEventListener("resize", draw);
    }

    function loadText(url) {
        return fetch(url, { cache: "no-store" }).then(function (r) {
            if (!r.ok) throw new Error(url + ": " + r.status);
            return r.text();
        }).catch(function (error) {
            // Browsers refuse fetch from file:// pages; index.html carries the same tour inline.
            var inline = document.getElementById("tour-xml");
            if (inline) return inline.textContent;
            throw error;
        });
    }

    var viewer = {
        ready: false,
        start: function (xmlUrl, containerId) {
            build(document.getElementById(containerId) || document.body);
            return loadText(xmlUrl).then(function (text) {
                var first = findScene(parseTour(text)) || scenes[0];
                // Set first, so the first sceneloaded handlers already see a ready viewer.
                viewer.ready = true;
                if (first) viewer.loadScene(first.id);
            });
        },
        getScene: function (id) { return findScene(id); },
        getSceneId: function () { return current ? current.id : null; },
        loadScene: function (id, sceneDef) {
            var scene = findScene(id);
            if (sceneDef) {
                if (!scene) { scene = { id: id, name: "", image: "", view: {}, hotspots: [] }; scenes.push(scene); }
                for (var key in sceneDef) if (key === "view") Object.assign(scene.view, sceneDef.view); else scene[key] = sceneDef[key];
                scene.hotspots.forEach(function (h) { h.sceneId = id; });
            }
            if (!scene) return false;
            current = scene;
            selectedId = null;
            view = { ath: scene.view.hlookat || 0, atv: scene.view.vlookat || 0, fov: scene.view.fov || 90 };
            clampView();
            image = new Image();
            image.onload = function () { draw(); };
            image.src = scene.image;
            renderHotspots();
            draw();
            emit("sceneloaded", { sceneId: id });
            return true;
        },
        getView: function () { return { ath: view.ath, atv: view.atv, fov: view.fov }; },
        setView: function (next) {
            if (next.ath !== undefined) view.ath = num(next.ath, view.ath);
            if (next.atv !== undefined) view.atv = num(next.atv, view.atv);
            if (next.fov !== undefined) view.fov = num(next.fov, view.fov);
            clampView();
            draw();
            emit("viewchange", viewer.getView());
        },
        setHotspot: function (h) {
            var scene = h.sceneId ? findScene(h.sceneId) : current;
            if (!scene) return false;
            var spot = findHotspot(h.id, scene);
            if (!spot) { spot = readHotspot(document.createElement("hotspot"), scene.id); scene.hotspots.push(spot); }
            Object.assign(spot, h, { sceneId: scene.id });
            if (scene === current) renderHotspots();
            return true;
        },
        removeHotspot: function (id, sceneId) {
            var scene = sceneId ? findScene(sceneId) : current;
            var spot = findHotspot(id, scene);
            if (!spot) return false;
            scene.hotspots.splice(scene.hotspots.indexOf(spot), 1);
            if (selectedId === id) selectedId = null;
            if (scene === current) renderHotspots();
            return true;
        },
        selectHotspot: function (id) {
            selectedId = id || null;
            renderHotspots();
            return true;
        },
        screenToSphere: function (x, y) { return screenToSphere(x, y); },
        place: place,
        wrap: wrap,
        on: function (name, fn) { (listeners[name] = listeners[name] || []).push(fn); }
    };

    window.panoViewer = viewer;
    window.dispatchEvent(new CustomEvent("panoviewer:created", { detail: viewer }));
})();
