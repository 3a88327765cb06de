/*
 * Keeps an invisible, raycast-catching overlay panel lined up with a given IMGUI rectangle, so
 * pointer input over that area lands on the panel instead of what lies beneath. The canvas and
 * panel are built on the first visible Sync, and later Sync calls show, hide and move them.
 * _visible mirrors the canvas active state so activation changes only when needed, and _lastRect
 * means the panel is moved only when the Rect changes. After Dispose every call returns at once
 * and nothing is rebuilt.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TSDynamicLights
{
    /// <summary>
    /// An invisible Unity UI panel that occupies the same screen rectangle as the visible
    /// IMGUI side-panel. When that panel is shown, the panel's RectTransform is positioned
    /// to match the IMGUI Rect and acts as a raycast target, so clicks on the panel do not
    /// reach what lies underneath it.
    /// </summary>
    internal sealed class WindowInputBlocker : IDisposable
    {
        /// <summary>
        /// Sorting order of the overlay canvas; a higher order puts a canvas above canvases with
        /// lower orders.
        /// </summary>
        private const int BlockerSortingOrder = 32700;

        private GameObject _canvasGo;
        private RectTransform _panelRect;
        /// <summary>
        /// Rect last applied to the panel, compared on each visible Sync so unchanged geometry is
        /// not rewritten.
        /// </summary>
        private Rect _lastRect;
        private bool _visible;
        private bool _disposed;

        private void EnsureCreated()
        {
            // Creation happens at most once and never after Dispose, which is why Sync checks
            // _canvasGo again after calling this.
            if (_disposed || _canvasGo != null) return;

            _canvasGo = new GameObject("TSDynamicLights_InputBlocker") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_canvasGo);

            var canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Keep this canvas in its own sorting space.
            canvas.overrideSorting = true;
            canvas.sortingOrder = BlockerSortingOrder;

            _canvasGo.AddComponent<GraphicRaycaster>();

            var panelGo = new GameObject("BlockerRect") { hideFlags = HideFlags.HideAndDontSave };
            panelGo.transform.SetParent(_canvasGo.transform, false);

            _panelRect = panelGo.AddComponent<RectTransform>();
            _panelRect.anchorMin = new Vector2(0f, 1f);   // top-left anchor
            _panelRect.anchorMax = new Vector2(0f, 1f);
            _panelRect.pivot     = new Vector2(0f, 1f);

            var canvasRenderer = panelGo.AddComponent<CanvasRenderer>();
            // Stops the mesh from being culled despite its zero alpha, so the graphic still takes
            // part in raycasts.
            canvasRenderer.cullTransparentMesh = false;

            var image = panelGo.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0f); // fully transparent, visually invisible
            image.raycastTarget = true;               // <-- the blocking part

            _canvasGo.SetActive(false); // start hidden
            _visible = false;
        }

        /// <summary>
        /// Update the blocker to match the panel Rect's current state.
        /// </summary>
        public void Sync(bool visible, Rect imguiRect)
        {
            if (_disposed) return;

            // Hiding touches the canvas only if it exists and is shown, so repeated hidden calls
            // do nothing and never create it.
            if (!visible)
            {
                if (_canvasGo != null && _visible)
                {
                    _canvasGo.SetActive(false);
                    _visible = false;
                }
                return;
            }

            EnsureCreated();
            if (_canvasGo == null || _panelRect == null) return;

            if (!_visible)
            {
                _canvasGo.SetActive(true);
                _visible = true;
            }

            // Only update geometry when the Rect has actually moved or resized —
            // avoids unnecessary Unity UI layout marks each frame.
            if (_lastRect != imguiRect)
            {
                _lastRect = imguiRect;
                // IMGUI Y increases downward from screen top-left.
                // Unity UI pivot is at top-left of this anchor rect (0,1 with pivot 0,1).
                _panelRect.anchoredPosition = new Vector2(imguiRect.x, -imguiRect.y);
                _panelRect.sizeDelta        = new Vector2(imguiRect.width, imguiRect.height);
            }
        }

        /// <summary>
        /// Fully destroy the blocker GameObject.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            if (_canvasGo != null)
            {
                // Destroying the canvas object also removes its child panel, so _panelRect only
                // needs its reference cleared.
                UnityEngine.Object.Destroy(_canvasGo);
                _canvasGo = null;
            }
            _panelRect = null;
            _visible = false;
        }
    }
}
