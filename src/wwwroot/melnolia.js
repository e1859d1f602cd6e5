// Browser side of the AMS components: the dashboard grid (DashboardShell), desktop dragging
// (DesktopIcon, DesktopGadgetLayer) and the smoke-test hooks (SmokeTestBoot).
(function () {
    'use strict';

    // --- DashboardShell: GridStack driver -------------------------------------------------------
    const grids = {};

    function placements(items) {
        return (items || []).map(n => ({ widgetId: n.id, x: n.x, y: n.y, width: n.w, height: n.h }));
    }

    window.MelnoLiaDashboard = {
        init: function (dotNetRef, gridId, options) {
            const grid = GridStack.init(options, '#' + gridId);
            grid.setStatic(true);
            // Every placement is reported, so the saved layout restores the whole grid as it is.
            grid.on('change', () => dotNetRef.invokeMethodAsync('OnLayoutChanged', placements(grid.engine.nodes)));
            grids[gridId] = grid;
        },
        setEditMode: function (gridId, editing) {
            grids[gridId]?.setStatic(!editing);
        },
        // Blazor renders the widget's element; it is handed to GridStack once it is in the DOM.
        addWidget: function (gridId, widgetId, x, y, w, h, minW, minH, maxW, maxH) {
            const grid = grids[gridId];
            if (!grid) return;
            let tries = 0;
            (function attach() {
                const el = document.querySelector('#' + gridId + ' > [gs-id="' + CSS.escape(widgetId) + '"]');
                if (el && !el.gridstackNode) {
                    grid.makeWidget(el, { id: widgetId, x: x, y: y, w: w, h: h, minW: minW, minH: minH, maxW: maxW, maxH: maxH });
                } else if (!el && tries++ < 60) {
                    requestAnimationFrame(attach);
                }
            })();
        },
        // The element itself belongs to Blazor, so GridStack lets go of it without removing it.
        removeWidget: function (gridId, widgetId) {
            const grid = grids[gridId];
            const el = document.querySelector('#' + gridId + ' > [gs-id="' + CSS.escape(widgetId) + '"]');
            if (grid && el) grid.removeWidget(el, false);
        },
        destroy: function (gridId) {
            grids[gridId]?.destroy(false);
            delete grids[gridId];
        }
    };

    // --- Desktop: pointer drag that reports the drop position -----------------------------------
    let pointer = null;
    document.addEventListener('pointerdown', e => { pointer = { x: e.clientX, y: e.clientY, down: true }; }, true);
    document.addEventListener('pointerup', () => { if (pointer) pointer.down = false; }, true);

    window.ssDesktop = {
        // Called after the pointerdown has reached .NET; the drag follows the pointer until it is
        // released and then reports the element's new offset within its positioned parent.
        beginDrag: function (element, dotNetRef) {
            if (!element || !pointer || !pointer.down) return;
            const start = { x: pointer.x, y: pointer.y, left: element.offsetLeft, top: element.offsetTop };
            let moved = false;
            const move = e => {
                const dx = e.clientX - start.x, dy = e.clientY - start.y;
                if (!moved && Math.abs(dx) + Math.abs(dy) < 4) return;
                moved = true;
                element.style.position = 'absolute';
                element.style.left = (start.left + dx) + 'px';
                element.style.top = (start.top + dy) + 'px';
            };
            const up = () => {
                document.removeEventListener('pointermove', move);
                document.removeEventListener('pointerup', up);
                if (moved) dotNetRef.invokeMethodAsync('OnDragEnd', element.offsetLeft, element.offsetTop);
            };
            document.addEventListener('pointermove', move);
            document.addEventListener('pointerup', up);
        }
    };

    // --- SmokeTestBoot hooks: readiness and the route list, read by smoke runners ---------------
    window.__smokeSetReady = function () { window.__smokeReady = true; };
    window.__smokeSetRoutes = function (routes) { window.__smokeRoutes = routes; };
})();
