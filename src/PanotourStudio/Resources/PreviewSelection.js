/*
 * The preview page's script: the main window injects it into every preview document, ahead of the
 * page's own scripts. It defines the page functions the window calls by name and works through the tour viewer's
 * page object (window.panoViewer), which only exists once the page's own scripts have run.
 */
(function () {
    "use strict";
    // The preview address carries where the view is reported (PreviewServer's loopback listener).
    var reportAddress = new URLSearchParams(location.search).get("report");
    var pages = {};
    var selectedPageId = null;
    var interactive = false;
    var placement = null;
    var settings = null;
    var sand = null;
    var reportTimer = 0;

    function viewer() {
        var v = window.panoViewer;
        return v && v.ready ? v : null;
    }

    // Objects arrive as the window serialises them: PascalCase, or camelCase through the project options.
    function pick(source, name) {
        if (!source) return undefined;
        if (source[name] !== undefined) return source[name];
        return source[name.charAt(0).toLowerCase() + name.slice(1)];
    }

    function post(message) {
        if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(JSON.stringify(message));
    }

    function currentScene(v) {
        return v.getScene(v.getSceneId());
    }

    function reportView() {
        if (!reportAddress) return;
        clearTimeout(reportTimer);
        // Reported once the view settles, relative to the scene's initial view.
        reportTimer = setTimeout(function () {
            var v = viewer();
            if (!v) return;
            var view = v.getView(), scene = currentScene(v), initial = scene ? scene.view : { hlookat: 0, vlookat: 0 };
            var body = JSON.stringify({ yaw: v.wrap(view.ath - initial.hlookat), pitch: view.atv - initial.vlookat, fov: view.fov });
            fetch(reportAddress, { method: "POST", mode: "no-cors", body: body }).catch(function () { });
        }, 250);
    }

    function layer(name) {
        var v = viewer(), node = v.overlay.querySelector("[data-layer='" + name + "']");
        if (!node) {
            node = v.overlay.appendChild(document.createElement("div"));
            node.setAttribute("data-layer", name);
            node.style.cssText = "position:absolute;inset:0;pointer-events:none";
        }
        return node;
    }

    function redraw() {
        if (!viewer()) return;
        Object.keys(pages).forEach(function (id) { placePage(pages[id]); });
        if (settings) drawSettings();
        if (sand) drawSand();
    }

    window.addEventListener("panoviewer:created", function (event) {
        var v = event.detail;
        v.on("viewchange", function () { redraw(); reportView(); });
        v.on("sceneloaded", function (detail) {
            // Page elements, effects and the sand table belong to the scene that was shown.
            window.clearPageOverlay();
            if (settings && settings.sceneId !== detail.sceneId) { settings = null; layer("effects").innerHTML = ""; }
            if (sand && sand.sceneId !== detail.sceneId) { sand = null; layer("sand").innerHTML = ""; }
            reportView();
        });
        // A click in the editor selects the hotspot; the window decides whether to switch scenes.
        v.on("hotspotclick", function (spot) {
            post({ kind: "hotspotclick", sceneId: spot.sceneId, id: spot.id });
            return false;
        });
    });

    window.queryView = function () {
        var v = viewer();
        return v ? v.getView() : null;
    };

    window.hotspotPreview = function (request) {
        var v = viewer();
        if (!v || !request) return false;
        if (request.empty) return v.selectHotspot(null);
        if (request.remove !== undefined) return v.removeHotspot(request.remove, request.sceneId);
        if (request.select !== undefined) return v.selectHotspot(request.select);
        return false;
    };

    window.PANOTOUR_APPLY_VIEW = function (view) {
        var v = viewer(), scene = v && currentScene(v);
        if (!scene) return false;
        Object.assign(scene.view, {
            hlookat: view.hLookAt, vlookat: view.vLookAt, fov: view.fov,
            fovmin: view.fovMin, fovmax: Math.min(view.fovMax, window.__previewMaxFov),
            vlookatmin: view.vAovMin, vlookatmax: view.vAovMax
        });
        v.setView({ ath: view.hLookAt, atv: view.vLookAt, fov: view.fov });
        return true;
    };

    // The placement frame: a rectangle on the screen that FINISH turns into a hotspot's corners.
    window.PANOTOUR_ENABLE_OVERLAY = function (enabled) {
        var v = viewer();
        if (!v) return false;
        if (placement) { placement.remove(); placement = null; }
        if (!enabled) return true;
        placement = v.overlay.appendChild(document.createElement("div"));
        placement.style.cssText = "position:absolute;left:30%;top:30%;width:40%;height:40%;border:2px dashed #ffcc00;background:rgba(255,204,0,.12);cursor:move;box-sizing:border-box";
        var handle = placement.appendChild(document.createElement("div"));
        handle.style.cssText = "position:absolute;right:-7px;bottom:-7px;width:14px;height:14px;background:#ffcc00;cursor:nwse-resize";
        placement.addEventListener("pointerdown", function (e) {
            var resize = e.target === handle, x = e.clientX, y = e.clientY;
            var start = { left: placement.offsetLeft, top: placement.offsetTop, width: placement.offsetWidth, height: placement.offsetHeight };
            e.stopPropagation();
            function move(ev) {
                var dx = ev.clientX - x, dy = ev.clientY - y;
                if (resize) {
                    placement.style.width = Math.max(20, start.width + dx) + "px";
                    placement.style.height = Math.max(20, start.height + dy) + "px";
                } else {
                    placement.style.left = start.left + dx + "px";
                    placement.style.top = start.top + dy + "px";
                }
            }
            function up() {
                window.removeEventListener("pointermove", move);
                window.removeEventListener("pointerup", up);
            }
            window.addEventListener("pointermove", move);
            window.addEventListener("pointerup", up);
        });
        return true;
    };

    // Returned as JSON text, which FinishHotspot_Click unquotes and parses.
    window.PANOTOUR_FINISH_HOTSPOT = function () {
        var v = viewer();
        if (!v || !placement) return JSON.stringify({ ok: false });
        var left = placement.offsetLeft, top = placement.offsetTop, right = left + placement.offsetWidth, bottom = top + placement.offsetHeight;
        var centre = v.screenToSphere((left + right) / 2, (top + bottom) / 2);
        return JSON.stringify({
            ok: true, ath: centre.ath, atv: centre.atv,
            topLeft: v.screenToSphere(left, top), topRight: v.screenToSphere(right, top),
            bottomRight: v.screenToSphere(right, bottom), bottomLeft: v.screenToSphere(left, bottom)
        });
    };

    function drawSettings() {
        var root = layer("effects"), effects = settings.effects || {};
        root.innerHTML = "";
        if (pick(effects, "SunEnabled")) {
            var sun = root.appendChild(document.createElement("div"));
            sun.style.cssText = "position:absolute;width:160px;height:160px;transform:translate(-50%,-50%);border-radius:50%;background:radial-gradient(circle,rgba(255,250,220,.95),rgba(255,220,120,.35) 35%,transparent 70%)";
            viewer().place(sun, pick(effects, "SunAth"), pick(effects, "SunAtv"));
        }
        // Rain and snow: a falling pattern whose density follows the strength (0 is off).
        [["Rain", "linear-gradient(transparent 80%,rgba(200,220,255,.6))", "2px 24px"], ["Snow", "radial-gradient(circle,#fff 1.5px,transparent 2px)", "28px 28px"]].forEach(function (kind) {
            var strength = +pick(effects, kind[0]) || 0;
            if (!strength) return;
            var fall = root.appendChild(document.createElement("div"));
            fall.style.cssText = "position:absolute;inset:0;opacity:" + Math.min(1, .3 * strength) + ";background-image:" + kind[1] + ";background-size:" + kind[2];
            fall.animate([{ backgroundPosition: "0 0" }, { backgroundPosition: "0 240px" }], { duration: kind[0] === "Rain" ? 600 : 6000, iterations: Infinity });
        });
        [settings.skyMask, settings.groundMask].forEach(function (mask, index) {
            var image = pick(mask, "ImagePath");
            if (!image) return;
            var ground = index === 1;
            var node = root.appendChild(document.createElement("img"));
            node.src = image;
            node.style.cssText = "position:absolute;transform:translate(-50%," + (ground ? "-100%" : "0") + ");width:" + 40 * (pick(mask, "Scale") || 1) + "%";
            if (pick(mask, "FixedOnScreen")) {
                node.style.left = "50%";
                node.style.top = ground ? "100%" : "0";
            } else {
                viewer().place(node, viewer().getView().ath, ground ? 90 : -90);
            }
        });
    }

    window.PANOTOUR_APPLY_SCENE_SETTINGS = function (sceneId, effects, skyMask, groundMask, sandTable) {
        var v = viewer();
        if (!v || v.getSceneId() !== sceneId) return false;
        settings = { sceneId: sceneId, effects: effects, skyMask: skyMask, groundMask: groundMask };
        drawSettings();
        return window.PANOTOUR_RESET_SAND(sandTable);
    };

    // The sand table: a map box at its fractions of the view, its spots, and the radar heading.
    function drawSand() {
        var root = layer("sand"), table = sand.table, box = document.createElement("div");
        root.innerHTML = "";
        if (!table) return;
        var width = root.clientWidth * (pick(table, "Scale") || .35), image = pick(table, "ImagePath");
        box.style.cssText = "position:absolute;overflow:hidden;border-radius:6px;box-shadow:0 0 6px rgba(0,0,0,.6)";
        box.style.left = pick(table, "Left") * 100 + "%";
        box.style.top = pick(table, "Top") * 100 + "%";
        box.style.width = width + "px";
        box.style.height = width * .75 + "px";
        box.style.transform = "rotate(" + (pick(table, "Angle") || 0) + "deg)";
        box.style.background = image && !pick(table, "UseSceneThumbnail") ? "center/contain no-repeat url(\"" + image + "\")"
            : "linear-gradient(" + (pick(table, "SkyRegionColor") || "#6fa8dc") + "," + (pick(table, "GroundRegionColor") || "#8a7a5a") + ")";
        if (sand.editing) box.style.outline = "2px dashed #ffcc00";
        (pick(table, "Spots") || []).forEach(function (spot) {
            var dot = box.appendChild(document.createElement("div")), target = pick(spot, "TargetSceneId");
            dot.style.cssText = "position:absolute;width:10px;height:10px;margin:-5px;border-radius:50%;background:#2d8cf0;border:2px solid #fff";
            dot.style.left = pick(spot, "X") * 100 + "%";
            dot.style.top = pick(spot, "Y") * 100 + "%";
            (sand.scenes || []).forEach(function (scene) { if (pick(scene, "Id") === target) dot.title = pick(scene, "Name"); });
        });
        if (pick(table, "ShowRadar")) {
            var radar = box.appendChild(document.createElement("div"));
            radar.style.cssText = "position:absolute;left:50%;top:50%;width:40%;height:40%;margin:-20% 0 0 -20%;border-radius:50%;background:conic-gradient(from -30deg,rgba(255,255,255,.55) 0 60deg,transparent 60deg)";
            radar.style.transform = "rotate(" + (viewer().getView().ath + (pick(table, "Heading") || 0)) + "deg)";
        }
        root.appendChild(box);
    }

    window.PANOTOUR_RESET_SAND = function (sandTable) {
        var v = viewer();
        if (!v) return false;
        sand = { sceneId: v.getSceneId(), table: sandTable, editing: sand && sand.editing, scenes: sand && sand.scenes };
        drawSand();
        return true;
    };

    window.PANOTOUR_EDIT_SAND = function (sceneId, state) {
        var v = viewer();
        if (!v || v.getSceneId() !== sceneId || !state) return false;
        sand = { sceneId: sceneId, table: pick(state.scene, "SandTable"), editing: true, scenes: state.allScenes };
        drawSand();
        return true;
    };

    // Page elements: drawn in the viewer's overlay at their panorama point, or fixed on the screen.
    function pageNode(page) {
        var kind = pick(page, "Kind"), source = pick(page, "Source"), node = document.createElement("div"), content;
        if (kind === 1 || kind === 6) {
            content = document.createElement("video");
            content.src = source;
            content.loop = pick(page, "Loop");
            content.muted = !pick(page, "PlaySound");
            content.autoplay = pick(page, "AutoPlay");
            content.playsInline = true;
        } else if (kind === 0 || kind === 4) {
            var frames = pick(page, "Frames") || [];
            content = document.createElement("img");
            content.src = kind === 4 && frames.length ? frames[pick(page, "FrameIndex") || 0] : source || pick(page, "Image");
        } else if (kind === 3) {
            content = document.createElement("iframe");
            content.src = source;
            content.style.border = "0";
        } else {
            content = document.createElement("div");
            content.textContent = kind === 2 ? pick(page, "Text") : pick(page, "Name");
            content.style.cssText = "padding:6px 10px;white-space:pre-wrap;font-size:" + pick(page, "FontSize") + "px";
            if (pick(page, "FontFamily")) content.style.fontFamily = pick(page, "FontFamily");
            content.style.color = pick(page, "TextColor") || "#fff";
            content.style.background = pick(page, "BackgroundColor") || "rgba(0,0,0," + pick(page, "BackgroundOpacity") + ")";
            content.style.fontWeight = pick(page, "Bold") ? "bold" : "";
            content.style.fontStyle = pick(page, "Italic") ? "italic" : "";
            content.style.textDecoration = pick(page, "Underline") ? "underline" : "";
            content.style.textAlign = pick(page, "TextAlign") || "";
        }
        content.style.display = "block";
        if (pick(page, "Width") > 0) content.style.width = pick(page, "Width") + "px";
        else if (kind !== 2) content.style.width = "240px";
        if (pick(page, "Height") > 0) content.style.height = pick(page, "Height") + "px";
        node.setAttribute("data-page-id", pick(page, "Id"));
        node.style.cssText = "position:absolute;transform:translate(-50%,-50%)";
        node.appendChild(content);
        if (kind === 0 && pick(page, "ImageText")) node.appendChild(document.createElement("div")).textContent = pick(page, "ImageText");
        return node;
    }

    function placePage(entry) {
        if (pick(entry.page, "AnchorMode") === 1) {
            // Screen-fixed elements sit at the centre; their corners are offsets from it.
            entry.node.style.left = "50%";
            entry.node.style.top = "50%";
        } else {
            viewer().place(entry.node, pick(entry.page, "Ath"), pick(entry.page, "Atv"));
        }
    }

    function applyPageState() {
        Object.keys(pages).forEach(function (id) {
            var node = pages[id].node;
            node.style.outline = id === selectedPageId ? "2px dashed #ffcc00" : "";
            // While editing, the content ignores the mouse, so frames and videos do not take clicks.
            node.firstChild.style.pointerEvents = interactive ? "auto" : "none";
        });
    }

    window.clearPageOverlay = function () {
        Object.keys(pages).forEach(function (id) { pages[id].node.remove(); });
        pages = {};
        return true;
    };

    window.loadPage = function (page) {
        var v = viewer();
        if (!v || !page) return false;
        var id = pick(page, "Id");
        pages[id] = { page: page, node: v.overlay.appendChild(pageNode(page)) };
        placePage(pages[id]);
        applyPageState();
        return true;
    };

    window.setPageMode = function (value) {
        interactive = !!value;
        applyPageState();
        return true;
    };

    window.selectPage = function (id) {
        selectedPageId = id || null;
        applyPageState();
        return !!pages[id];
    };

    window.playPage = function (id) {
        var video = pages[id] && pages[id].node.querySelector("video");
        if (!video) return false;
        video.play().catch(function () { });
        return true;
    };
})();
