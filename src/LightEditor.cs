/*
 * Runs the game master's lighting panel as an IMGUI window and turns board clicks into light
 * placement, selection, moving and aiming. While open and allowed to edit, it claims the board by
 * switching BoardToolManager to a LightPlacementTool, and it hands control back to the previously
 * active tool when it closes. The host feeds per-frame state through SyncBlocker,
 * SetBoardAvailable, SetEditingAccess and RendererStatus, calls Draw during OnGUI, and forwards
 * camera clicks to BoardClick. Board clicks and window widgets share _mode and _selected, and
 * every edit to a light ends in a single _store.Changed() call. Styles and textures are built on
 * the first Draw and destroyed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using Bouncyrock.Physics;
using TaleSpire.Ui;
using TSDynamicLights.Rendering;
using UnityEngine;

namespace TSDynamicLights
{
    /// <summary>
    /// A polished in-game control panel. Placing lights uses a board tool of
    /// its own, so TaleSpire dispatches its built-in clicks to the editor.
    /// </summary>
    sealed class LightEditor : IDisposable
    {
        /// <summary>
        /// The pending board-click action. With None, a click picks a light or starts a gizmo drag.
        /// Point and Spot add a light at the clicked point, Move re-anchors the selected light
        /// there, and Aim turns the selected spotlight toward it.
        /// </summary>
        enum ActionMode { None, Point, Spot, Move, Aim }
        static readonly string VersionLabel = "v0.2.7";
        /// <summary>
        /// Used only to size the slider track through GUILayoutUtility.GetRect. The width of this
        /// text under the slider style sets the minimum width the layout reserves for the track.
        /// </summary>
        static readonly GUIContent SliderMeasureContent = new GUIContent("mmmm");
        /// <summary>
        /// The private SwitchToTool(BoardTool, Type) overload, found by reflection. ReleaseTool
        /// uses it to switch back to the exact tool instance that was active before claiming. If
        /// the signature is not found this is null, and ClaimTool then refuses to claim the board.
        /// </summary>
        static readonly MethodInfo SwitchTool = typeof(BoardToolManager).GetMethod(
            "SwitchToTool",
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new[] { typeof(BoardTool), typeof(BoardToolManager.Type) },
            null);

        /// <summary>
        /// Preset chip colours, in the order the chips are drawn. A click copies the chosen colour
        /// into the light and the hex field.
        /// </summary>
        static readonly Color[] ColorPresets = new Color[]
        {
            new Color(1.00f, 0.79f, 0.55f), // Warm
            new Color(1.00f, 0.56f, 0.24f), // Fire
            new Color(1.00f, 0.96f, 0.90f), // Neutral
            new Color(0.56f, 0.75f, 1.00f), // Cool
            new Color(0.66f, 0.48f, 1.00f), // Mystic
            new Color(0.36f, 0.90f, 0.64f)  // Nature
        };

        // Modern dark theme palette and styles. Textures are created lazily and
        // released with the editor.
        bool _stylesReady;
        /// <summary>
        /// Created from OS fonts in EnsureStyles and destroyed in Dispose together with the
        /// textures.
        /// </summary>
        Font _font;
        /// <summary>
        /// Built once in EnsureStyles with HideAndDontSave, so Unity does not unload them on a
        /// scene change. Dispose is where they are destroyed.
        /// </summary>
        Texture2D _texWindow, _texCard, _texSubCard, _texBtn, _texBtnHover, _texAccent, _texAccentHover,
                  _texDanger, _texDangerHover, _texAdvActive, _texField, _texFieldFocus, _texDivider,
                  _texSliderTrack, _texSliderFill, _texSliderThumb, _texSliderThumbActive, _texSwatchBorder;

        /// <summary>
        /// All styles are derived from GUI.skin inside EnsureStyles, so they stay null until the
        /// first Draw.
        /// </summary>
        GUIStyle _winStyle, _cardStyle, _subCardStyle, _headerStyle, _versionStyle, _sectionTitleStyle,
                 _labelStyle, _valueStyle, _mutedStyle, _hintStyle, _statusCountStyle, _statusMutedStyle, _gizmoLabelStyle,
                 _btnStyle, _btnSelectedStyle, _btnDangerStyle, _btnListStyle, _btnListSelectedStyle,
                 _smallBtnStyle, _advBtnStyle, _advBtnOpenStyle, _fieldStyle, _dividerStyle, _sliderStyle, _sliderThumbStyle;

        // Cached GUILayoutOption arrays — avoid per-frame GC allocations
        static readonly GUILayoutOption[] OptEmpty = Array.Empty<GUILayoutOption>();
        /// <summary>
        /// Each array is shared across frames so layout calls do not allocate a new params array on
        /// every OnGUI pass.
        /// </summary>
        static readonly GUILayoutOption[] OptH20 = { GUILayout.Height(20) };
        static readonly GUILayoutOption[] OptH22 = { GUILayout.Height(22) };
        static readonly GUILayoutOption[] OptH24 = { GUILayout.Height(24) };
        static readonly GUILayoutOption[] OptH26 = { GUILayout.Height(26) };
        static readonly GUILayoutOption[] OptDivider = { GUILayout.Height(1), GUILayout.ExpandWidth(true) };
        static readonly GUILayoutOption[] OptLangBtn = { GUILayout.Width(36), GUILayout.Height(22) };
        static readonly GUILayoutOption[] OptCloseBtn = { GUILayout.Width(26), GUILayout.Height(22) };
        static readonly GUILayoutOption[] OptCollapseBtn = { GUILayout.Width(24), GUILayout.Height(20) };
        static readonly GUILayoutOption[] OptPowerBtn = { GUILayout.Width(64), GUILayout.Height(24) };
        static readonly GUILayoutOption[] OptApplyHexBtn = { GUILayout.Width(90), GUILayout.Height(24) };
        static readonly GUILayoutOption[] OptSettingLabel = { GUILayout.Width(118), GUILayout.Height(24) };
        static readonly GUILayoutOption[] OptSliderLabel = { GUILayout.Width(114), GUILayout.Height(20) };
        static readonly GUILayoutOption[] OptSliderValue = { GUILayout.Width(44), GUILayout.Height(20) };
        static readonly GUILayoutOption[] OptEqualBtn24 = { GUILayout.Height(24), GUILayout.MinWidth(60) };
        static readonly GUILayoutOption[] OptEqualBtn26 = { GUILayout.Height(26), GUILayout.MinWidth(100) };
        static readonly GUILayoutOption[] OptHzBtn = { GUILayout.Height(24), GUILayout.MinWidth(52) };
        static readonly GUILayoutOption[] OptResBtn = { GUILayout.Height(24), GUILayout.MinWidth(42) };
        static readonly GUILayoutOption[] OptPresetChip = { GUILayout.Width(18), GUILayout.Height(18) };
        static readonly GUILayoutOption[] OptSwatch16 = { GUILayout.Width(16), GUILayout.Height(24) };
        static readonly GUILayoutOption[] OptSwatch22 = { GUILayout.Width(22), GUILayout.Height(24) };

        /// <summary>
        /// Control names for the two text fields. After the inspector is drawn, the focused
        /// control's name is compared with these to set _editingText, which the host reads through
        /// EditingText.
        /// </summary>
        const string NameField = "TSDynamicLights.Name";
        const string ColorField = "TSDynamicLights.Hex";
        /// <summary>
        /// Size of the per-slider formatting cache. The inspector uses slots 0 to 9. A slot outside
        /// this range is still formatted, but without caching.
        /// </summary>
        const int MaxCachedSliders = 12;

        /// <summary>
        /// Owns the board's lights. Every committed edit here is reported through _store.Changed().
        /// </summary>
        readonly BoardLightStore _store;
        readonly ConfigEntry<LightingBackend> _lightingBackend;
        readonly ConfigEntry<int> _shadowRefreshRate, _shadowResolution;
        readonly ConfigEntry<string> _uiLanguage;
        readonly ConfigEntry<float> _windowX, _windowY;
        readonly BepInEx.Logging.ManualLogSource _log;
        /// <summary>
        /// Handles the axis and ring drag handles drawn on the selected light. Drags started in
        /// BoardClick are ended through FinishGizmo.
        /// </summary>
        readonly LightTransformGizmo _gizmo = new LightTransformGizmo();
        /// <summary>
        /// Receives the window rect and open state on every sync so that game input can be blocked
        /// under the panel.
        /// </summary>
        readonly WindowInputBlocker _inputBlocker = new WindowInputBlocker();
        /// <summary>
        /// GUI.Window needs the same id on every frame to keep dragging and focus tied to this
        /// window. A hash of a fixed string gives that within a running process.
        /// </summary>
        readonly int _windowId = ("TSDynamicLights.Editor").GetHashCode();
        /// <summary>
        /// The delegate is created once in the constructor, so GUI.Window does not get a newly
        /// allocated delegate on every OnGUI pass.
        /// </summary>
        readonly GUI.WindowFunction _drawWindow;
        /// <summary>
        /// Only the width is fixed. EnsureWindowPosition recomputes the height on every call and,
        /// on the first call, replaces x and y with the saved position.
        /// </summary>
        Rect _window = new Rect(24f, 90f, 396f, 540f);
        /// <summary>
        /// _positionDirty is set when Draw sees the window move. The position is written to config
        /// once the left button is up (SyncBlocker) or when the window closes.
        /// </summary>
        bool _nativeActive, _positionInitialized, _positionDirty;
        Vector2 _mainScroll, _listScroll;
        bool _graphicsExpanded = true;
        /// <summary>
        /// _gizmoConsumedClick is set on mouse Down when that press started a gizmo drag, so the
        /// click that follows neither selects nor places. _ready means a board is loaded, and
        /// _canEdit means this user may edit lights.
        /// </summary>
        bool _open, _ready, _confirmRemove, _gizmoConsumedClick, _canEdit;
        /// <summary>
        /// _clearFocusRequested carries a focus reset from Back into the next DrawWindow, because
        /// GUI.FocusControl only works inside GUI code.
        /// </summary>
        bool _editingText, _clearFocusRequested;
        /// <summary>
        /// The frame on which Back last ran. Escape and right-click in the same frame therefore
        /// step back only one level, and SuppressEscape still reports true on the frame the panel
        /// closed.
        /// </summary>
        int _escapedFrame = -1;
        /// <summary>
        /// The light count shown to players. Null means nothing has been received yet.
        /// </summary>
        int? _receivedLights;
        ActionMode _mode;
        LightEntry _selected;
        string _hex = string.Empty;
        string _notice;
        Camera _camera;
        LightRenderer _renderer;
        NativeLightRenderer _nativeRenderer;
        /// <summary>
        /// The custom backend's shadow cache. DrawGraphicsCard only reads its Available flag to
        /// decide on a note.
        /// </summary>
        ShadowCache _shadows;
        GameObject _toolObject;
        /// <summary>
        /// Created on the first successful claim and reused afterwards. _previousTool is the tool
        /// that was active at the time of the claim, and ReleaseTool switches back to it.
        /// </summary>
        LightPlacementTool _tool;
        BoardTool _previousTool;

        // Cached GUIContents for list buttons — avoid per-frame allocations
        readonly List<(string name, string suffix, string label)> _listLabels = new List<(string, string, string)>();

        // Cached pre-computed GUILayoutOption arrays for the board lights list
        readonly GUILayoutOption[][] _listHeights = new GUILayoutOption[5][];

        // Per-slider value-string cache: floats rarely change frame-to-frame, so
        // format them once per active change instead of per redraw.
        readonly CachedValueString[] _sliderCache = new CachedValueString[MaxCachedSliders];
        /// <summary>
        /// The starting sentinels force the first comparison to rebuild each string.
        /// _cachedReceived starts at -2 because -1 is a real state, meaning nothing received.
        /// </summary>
        int _cachedShadowed = -1, _cachedVisible = -1, _cachedReceived = -2, _cachedLightCount = -1;
        string _cachedStatusCompact = string.Empty;
        string _cachedLightsTitle = string.Empty;
        string _cachedReceivedText = string.Empty;
        bool _cachedGraphicsRu, _cachedLightsRu, _cachedReceivedRu;
        /// <summary>
        /// Any casing of "RU" selects Russian. A null config entry or any other value falls back to
        /// English.
        /// </summary>
        bool IsRu => string.Equals(_uiLanguage?.Value, "RU", StringComparison.OrdinalIgnoreCase);
        string T(string en, string ru) => IsRu ? ru : en;
        public bool IsOpen => _open;
        /// <summary>
        /// Input.mousePosition has its origin at the bottom-left, so y is flipped into GUI space
        /// before testing the rect. A non-zero hotControl also counts as over the window, so a
        /// slider dragged past the edge keeps game clicks blocked.
        /// </summary>
        public bool MouseOverWindow => _open && (GUIUtility.hotControl != 0 ||
            _window.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)));
        public bool DraggingGizmo => _gizmo.Dragging;
        public bool EditingText => _open && _canEdit && _selected != null && _editingText;
        /// <summary>
        /// Lets the host keep the game from acting on an Escape press while the panel is open,
        /// including the very press that just closed it.
        /// </summary>
        public bool SuppressEscape => _open || _escapedFrame == Time.frameCount;
        /// <summary>
        /// Right-click cancels only off the window, and only while there is something to step back
        /// from: a gizmo drag or a pending action.
        /// </summary>
        public bool CanRightClickCancel => _open && !MouseOverWindow && (DraggingGizmo || _mode != ActionMode.None);

        /// <summary>
        /// One entry per slider slot. Valid is false until the slot is first formatted, and Select
        /// clears it for every slot so the next light's values are formatted again.
        /// </summary>
        struct CachedValueString
        {
            public float Value;
            public string Format;
            public string Text;
            public bool Valid;
        }

        public LightEditor(BoardLightStore store, ConfigEntry<LightingBackend> lightingBackend,
            ConfigEntry<int> shadowRefreshRate, ConfigEntry<int> shadowResolution,
            ConfigEntry<string> uiLanguage, ConfigEntry<float> windowX, ConfigEntry<float> windowY,
            BepInEx.Logging.ManualLogSource log)
        {
            _store = store;
            _drawWindow = DrawWindow;
            // Index i holds the list height for i+1 lights, 26 px per row plus 4, capped at 116:
            // 30, 56, 82, 108, then 116 for five rows or more, where the list starts to scroll.
            for (int i = 0; i < _listHeights.Length; i++)
                _listHeights[i] = new[] { GUILayout.Height(Mathf.Min(116f, ((i + 1) * 26f) + 4f)) };
            _lightingBackend = lightingBackend;
            _shadowRefreshRate = shadowRefreshRate;
            _shadowResolution = shadowResolution;
            _uiLanguage = uiLanguage;
            _windowX = windowX;
            _windowY = windowY;
            _log = log;
        }

        /// <summary>
        /// Called every frame. Persisting waits until the left button is released, so dragging the
        /// window does not write config on every frame of the drag.
        /// </summary>
        public void SyncBlocker()
        {
            if (_open)
            {
                EnsureWindowPosition();
                if (_positionDirty && !Input.GetMouseButton(0)) PersistWindowPosition();
            }
            _inputBlocker.Sync(_open, _window);
        }

        /// <summary>
        /// The received count is always stored, but nothing else changes unless edit rights
        /// actually change. When rights are gained, the board is claimed only if the window is open
        /// and a board is ready.
        /// </summary>
        public void SetEditingAccess(bool canEdit, int? receivedLights)
        {
            _receivedLights = receivedLights;
            if (_canEdit == canEdit) return;
            _canEdit = canEdit;
            if (canEdit)
            {
                if (_open && _ready) ClaimTool();
                return;
            }

            // On losing rights, a running drag is cancelled, which reverts it. The open flag is
            // saved and restored around ReleaseTool so the window stays open even if the tool
            // switch reaches OnToolEnded, which clears _open.
            FinishGizmo(true);
            bool wasOpen = _open;
            ReleaseTool();
            _open = wasOpen;
            Select(null);
            _mode = ActionMode.None;
            _editingText = false;
        }

        /// <summary>
        /// Opening sets the input blocker at once instead of waiting for the next SyncBlocker.
        /// Without a board the tool is not claimed here, and SetBoardAvailable claims it when the
        /// board becomes ready.
        /// </summary>
        public void Toggle(bool boardAvailable)
        {
            if (_open)
            {
                Close();
                return;
            }

            _open = true;
            EnsureWindowPosition();
            _inputBlocker.Sync(true, _window);
            if (boardAvailable) ClaimTool();
        }

        /// <summary>
        /// Called every frame. When the board goes away, a running drag is kept rather than
        /// reverted. The claim happens only on the not-ready to ready transition, and Escape is
        /// handled here unless a game input field has focus.
        /// </summary>
        public void SetBoardAvailable(bool ready)
        {
            if (!ready && _ready) FinishGizmo(false);
            if (!_ready && ready && _open) ClaimTool();
            _ready = ready;
            // Back guards itself per frame, so an Escape also routed through another path still
            // steps back only once.
            if (_open && Input.GetKeyDown(KeyCode.Escape) && !InputFieldManager.IsInputFieldActive()) Back();
        }

        /// <summary>
        /// The window stays open, but everything tied to the old board is dropped. Cached list
        /// labels are indexed by the old light list, so they are cleared as well.
        /// </summary>
        public void OnBoardChanged()
        {
            FinishGizmo(false);
            bool wasOpen = _open;
            ReleaseTool();
            _open = wasOpen;
            _listLabels.Clear();
            _listScroll = Vector2.zero;
            Select(null);
            _mode = ActionMode.None;
            _notice = null;
            _editingText = false;
        }

        /// <summary>
        /// Clears every transient mode so the next Toggle starts clean. hotControl is reset so a
        /// slider or title drag captured by the window does not stay captured once the window
        /// disappears.
        /// </summary>
        public void Close()
        {
            bool wasOpen = _open;
            FinishGizmo(false);
            _open = false;
            _mode = ActionMode.None;
            _editingText = false;
            _clearFocusRequested = false;
            _confirmRemove = false;
            if (wasOpen && GUIUtility.hotControl != 0) GUIUtility.hotControl = 0;
            // The position is saved before the blocker and tool are released, so a move made just
            // before closing is kept.
            if (_positionDirty) PersistWindowPosition();
            _inputBlocker.Sync(false, _window);
            ReleaseTool();
        }

        /// <summary>
        /// Consolidated "step back one level" used by both Escape and
        /// right-click: leave text focus -> cancel a gizmo drag -> exit an
        /// active place/move/aim mode -> close.
        /// </summary>
        internal void Back()
        {
            // Each level returns at once, so one press undoes only the innermost state.
            if (_escapedFrame == Time.frameCount) return;
            _escapedFrame = Time.frameCount;

            // Text focus cannot be dropped from here. The request is carried to DrawWindow, which
            // calls GUI.FocusControl(null) on its next pass.
            if (_editingText) { _editingText = false; _clearFocusRequested = true; return; }
            // A cancelled drag reverts the light. FinishGizmo then reports no change to the store.
            if (DraggingGizmo) { FinishGizmo(true); return; }
            if (_mode != ActionMode.None) { _mode = ActionMode.None; return; }
            Close();
        }

        /// <summary>
        /// Runs when the placement tool stops being active. Unlike Close it does not switch tools
        /// again, and clearing _previousTool keeps a later ReleaseTool from switching back to a
        /// stale tool.
        /// </summary>
        internal void OnToolEnded()
        {
            FinishGizmo(false);
            _previousTool = null;
            _confirmRemove = false;
            _mode = ActionMode.None;
            _open = false;
            _editingText = false;
            if (GUIUtility.hotControl != 0) GUIUtility.hotControl = 0;
            if (_positionDirty) PersistWindowPosition();
            _inputBlocker.Sync(false, _window);
        }

        /// <summary>
        /// Losing focus keeps the drag result instead of reverting it.
        /// </summary>
        internal void OnFocusLost() => FinishGizmo(false);

        /// <summary>
        /// Estimated total window height based on current content state.
        /// Ensures the main viewport scroller exposes every control instead of
        /// compressing sliders on shorter palettes or docked windows.
        /// </summary>
        float ComputeDesiredHeight()
        {
            // Title 26 + status 22 + graphics links 20 + outer/card spacing
            float h = 58f;

            // Graphics expanded/collapsed rows.
            if (_graphicsExpanded)
                h += (_lightingBackend.Value == LightingBackend.Custom) ? 118f : 86f;
            else
                h += 38f; // Toggle row + note

            // Worked case: Custom backend expanded (58 + 118), editing, three lights and nothing
            // selected gives 176 + 72 + min(122, 3 × 26 + 12 = 90) = 338. That lies inside the
            // clamp range, so it is used as is.
            if (!_ready)
            {
                h += 48f; // waiting card
            }
            else if (!_canEdit)
            {
                h += 54f; // player status card
            }
            else
            {
                // Lights list card
                int n = _store.Lights.Count;
                // An empty list only needs room for the placeholder label. Five lights would give
                // 142 and are capped at 122, matching the capped scroll view below.
                float listHeight = n == 0 ? 28f : Mathf.Min(122f, n * 26f + 12f);
                h += 72f + listHeight;

                if (_mode != ActionMode.None || _notice != null || _store.Error != null)
                    h += 34f; // Hint row

                if (_selected != null)
                {
                    h += 228f; // Inspector card (buttons + four sliders + spacing + tips)
                    // Spotlights show angle, yaw and pitch rows where point lights show the torch
                    // toggle, hence the larger allowance.
                    h += (_selected.Kind == LightKind.Point) ? 30f : 62f; // Radius vs Angle/Yaw/Pitch
                    h += 130f; /* Color */ h += 44f; /* Casts Shadows */
                    if (_selected.Shadows != ShadowMode.Off)
                    {
                        h += 28f;
                        // The softness slider only exists for PCSS under the custom backend, the
                        // same condition DrawInspectorCard uses.
                        if (_lightingBackend.Value == LightingBackend.Custom && _selected.Shadows == ShadowMode.Pcss) h += 24f; // Softness
                    }
                }
            }

            // The ceiling is at least 320 even on very short screens. In that case
            // EnsureWindowPosition pins y at 0 and the inner scroll view exposes the rest.
            float max = Mathf.Max(320f, Screen.height - 60f);
            return Mathf.Clamp(h, 190f, max);
        }

        /// <summary>
        /// Runs before and after GUI.Window on every Draw, so the height follows the content and a
        /// dragged window cannot leave the screen.
        /// </summary>
        void EnsureWindowPosition()
        {
            _window.height = ComputeDesiredHeight();
            if (!_positionInitialized)
            {
                _positionInitialized = true;
                float x = _windowX != null ? _windowX.Value : -1f;
                float y = _windowY != null ? _windowY.Value : -1f;
                // A negative saved coordinate means no saved position. The default is x = 24,
                // centred vertically: on a 1080 px screen with a 540 px window, y = max(20,
                // round(270)) = 270.
                if (x >= 0f && y >= 0f) { _window.x = x; _window.y = y; }
                else { _window.x = 24f; _window.y = Mathf.Max(20f, Mathf.Round((Screen.height - _window.height) * 0.5f)); }
            }
            // Max(0, …) keeps the upper bound from going negative when the window is larger than
            // the screen, which would make Clamp's range invalid.
            _window.x = Mathf.Clamp(_window.x, 0f, Mathf.Max(0f, Screen.width - _window.width));
            _window.y = Mathf.Clamp(_window.y, 0f, Mathf.Max(0f, Screen.height - _window.height));
        }

        /// <summary>
        /// Each axis is written only when it differs from the stored value by more than half a
        /// pixel, and it is rounded to a whole pixel. Re-saving the same rounded position therefore
        /// never touches config.
        /// </summary>
        void PersistWindowPosition()
        {
            _positionDirty = false;
            if (_windowX != null && Mathf.Abs(_windowX.Value - _window.x) > 0.5f) _windowX.Value = Mathf.Round(_window.x);
            if (_windowY != null && Mathf.Abs(_windowY.Value - _window.y) > 0.5f) _windowY.Value = Mathf.Round(_window.y);
        }

        /// <summary>
        /// Returns true when the placement tool is active afterwards. The claim is refused while
        /// editing is not allowed, while the current tool refuses to be left, or while the game UI
        /// is expanded; Begin and GizmoButton then ask the user to close the game menu.
        /// </summary>
        bool ClaimTool()
        {
            if (!_canEdit) return false;
            if (_tool != null && _tool.IsActiveTool) return true;
            if (!SingletonBehaviour<BoardToolManager>.HasInstance || SwitchTool == null) return false;

            try
            {
                BoardToolManager manager = SingletonBehaviour<BoardToolManager>.Instance;
                BoardTool current = BoardToolManager.CurrentTool;
                if (current == null || !current.CanSwitchAwayFromThisTool() || BoardToolManager.IsUIExpanded)
                    return false;

                // The tool's GameObject is created once, hidden and parented under the manager,
                // and reused on every later claim.
                if (_tool == null)
                {
                    _toolObject = new GameObject("Dynamic Lights placement tool");
                    _toolObject.hideFlags = HideFlags.HideAndDontSave;
                    _toolObject.transform.SetParent(manager.transform, false);
                    _tool = _toolObject.AddComponent<LightPlacementTool>();
                    _tool.Editor = this;
                }

                // The current tool is recorded before switching so ReleaseTool can switch back to
                // this exact instance.
                _previousTool = current;
                manager.SwitchToTool<LightPlacementTool>();
                // Success is judged by the tool's state after the switch, not by the call
                // returning.
                return _tool.IsActiveTool;
            }
            catch (Exception ex)
            {
                // Any failure inside the game's tool system is logged and treated as a refused
                // claim, so the panel stays usable.
                _log.LogWarning("Could not open the lighting placement tool: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Switches tools only while the placement tool is the active one. _previousTool is cleared
        /// in every case so it cannot be restored twice.
        /// </summary>
        void ReleaseTool()
        {
            if (_tool != null && SingletonBehaviour<BoardToolManager>.HasInstance && _tool.IsActiveTool)
            {
                BoardToolManager manager = SingletonBehaviour<BoardToolManager>.Instance;
                try
                {
                    // The reflected overload accepts the saved instance together with the Type
                    // enum's default value. Without a saved tool it falls back to the default
                    // board tool.
                    if (_previousTool != null) SwitchTool.Invoke(manager, new object[] { _previousTool, default(BoardToolManager.Type) });
                    else manager.SwitchToTool<DefaultBoardTool>();
                }
                catch (Exception ex)
                {
                    _log.LogWarning("Could not restore the previous board tool: " + ex.Message);
                }
            }
            _previousTool = null;
        }

        /// <summary>
        /// Requires a board, store-level edit permission and a successful claim. Pressing the
        /// button of the mode already pending turns that mode off again.
        /// </summary>
        void Begin(ActionMode mode)
        {
            if (!_ready || !_store.CanEdit) return;
            if (!ClaimTool())
            {
                _notice = T("Close the game menu and try again.", "Закрой игровое меню и повтори действие.");
                return;
            }
            _notice = null;
            _mode = _mode == mode ? ActionMode.None : mode;
        }

        /// <summary>
        /// Receives camera click events. The click position is flipped into GUI coordinates so it
        /// matches the gizmo, the pick helper and the window rect.
        /// </summary>
        public void BoardClick(CameraController.CameraClickEvent click)
        {
            if (!_open || !_ready || !_canEdit || !CameraController.HasInstance) return;

            Vector2 screen = new Vector2(click.position.x, Screen.height - click.position.y);
            var interaction = click.interactionType;
            // While dragging, both Drag and Up move the handle, so the release point is applied
            // before the drag is committed.
            if (DraggingGizmo)
            {
                if (interaction == CameraController.ClickEventInteraction.Drag ||
                    interaction == CameraController.ClickEventInteraction.Up) _gizmo.Drag(_camera, screen);
                if (interaction == CameraController.ClickEventInteraction.Up) FinishGizmo();
                return;
            }
            // A press may start a gizmo drag only with no pending action and only when not over
            // the panel or game UI. The result is remembered so the release is not treated as a
            // click.
            if (interaction == CameraController.ClickEventInteraction.Down)
            {
                _gizmoConsumedClick = _mode == ActionMode.None && !MouseOverWindow && !click.isHoveringOverUI &&
                                      _gizmo.Begin(_camera, _selected, screen);
                return;
            }

            // Only completed clicks reach selection and placement, and never when they land on the
            // panel or on game UI.
            if (!click.isClick || _gizmoConsumedClick || MouseOverWindow || click.isHoveringOverUI) return;

            // Without a pending action, a click selects the light under the cursor. A miss keeps
            // the current selection.
            if (_mode == ActionMode.None)
            {
                LightEntry hit = LightGizmos.Pick(_camera, _store.Lights, screen);
                if (hit != null) Select(hit);
                return;
            }

            // The build-plane point is the fallback. The placeables raycast replaces it when it
            // hits something, so lights land on the surfaces they are clicked on.
            Vector3 point = click.buildPlanePoint;
            HitInfo hitInfo = default;
            try
            {
                if (CameraController.Raycast.GetRayPointOnPlaceables(ref hitInfo, false))
                    point = hitInfo.GetTargetPosition();
            }
            catch (Exception) { _notice = T("Surface unavailable right now. Pick another point.", "Поверхность сейчас недоступна. Выбери другую точку."); return; }

            switch (_mode)
            {
                case ActionMode.Point:
                case ActionMode.Spot:
                    // A null result from the store leaves the action armed.
                    LightEntry light = _store.Add(_mode == ActionMode.Spot ? LightKind.Spot : LightKind.Point, point);
                    if (light == null) return;
                    // In English the new light is given an English name; in Russian the name set
                    // by the store is kept.
                    if (!IsRu) light.Name = light.Kind == LightKind.Spot ? "Spotlight" : "Point Light";
                    Select(light);
                    // A new spotlight goes straight into Aim mode, so the next click sets its
                    // direction. A point light ends the action.
                    _mode = light.Kind == LightKind.Spot ? ActionMode.Aim : ActionMode.None;
                    break;
                case ActionMode.Move:
                    if (_selected != null) { _selected.Anchor = point; _store.Changed(); }
                    _mode = ActionMode.None;
                    break;
                case ActionMode.Aim:
                    if (_selected != null)
                    {
                        Vector3 to = point - _selected.Position;
                        // A target closer than 0.01 units to the light (squared length ≤ 0.0001)
                        // gives no usable direction. The click is ignored and Aim stays armed.
                        if (to.sqrMagnitude <= 0.0001f) return;
                        _selected.Aim(to.normalized);
                        _store.Changed();
                    }
                    _mode = ActionMode.None;
                    break;
            }
        }

        /// <summary>
        /// The gizmo reports whether the drag changed the light. Only then is the store notified,
        /// so cancelled or empty drags cause no save.
        /// </summary>
        void FinishGizmo(bool cancel = false)
        {
            if (_gizmo.End(cancel)) _store.Changed();
        }

        /// <summary>
        /// Called by the host with the current renderers. They are used only for the status line,
        /// the notes and gizmo drawing; when nativeActive is set, counts come from the native
        /// renderer.
        /// </summary>
        public void RendererStatus(Camera camera, LightRenderer renderer, ShadowCache shadows, NativeLightRenderer nativeRenderer, bool nativeActive)
        {
            _camera = camera; _renderer = renderer; _shadows = shadows; _nativeRenderer = nativeRenderer; _nativeActive = nativeActive;
        }

        /// <summary>
        /// Called from OnGUI. Board gizmos are drawn only on Repaint and before the window, so the
        /// window paints over them, and the drag handles appear only when no click action is
        /// pending.
        /// </summary>
        public void Draw()
        {
            if (!_open) return;
            EnsureStyles();
            EnsureWindowPosition();
            if (_ready && _canEdit && Event.current.type == EventType.Repaint)
            {
                LightGizmos.Draw(_camera, _store.Lights, _selected, _labelStyle);
                if (_mode == ActionMode.None) _gizmo.Draw(_camera, _selected, _gizmoLabelStyle);
            }

            // Widgets are skinned per state and used as a draggable dashboard.
            Rect before = _window;
            // GUI.Window returns the rect after any title-bar drag. The following clamp and the
            // movement check both act on that new rect.
            _window = GUI.Window(_windowId, _window, _drawWindow, string.Empty, _winStyle);
            EnsureWindowPosition();
            // A movement of more than 0.1 px marks the position for saving. SyncBlocker or Close
            // writes it later, not here.
            if (Mathf.Abs(_window.x - before.x) > 0.1f || Mathf.Abs(_window.y - before.y) > 0.1f) _positionDirty = true;
            _inputBlocker.Sync(_open, _window);

            if (_mode != ActionMode.None && !MouseOverWindow)
            {
                Vector3 mouse = Input.mousePosition;
                // A cursor tag placed 15 px right of and 10 px below the mouse in GUI space
                // reminds the user what the next board click will do.
                GUI.Label(new Rect(mouse.x + 15, Screen.height - mouse.y + 10, 180, 24),
                    _mode == ActionMode.Aim
                        ? T("⊕  Aim target", "⊕  Цель луча")
                        : T("⊕  Place point", "⊕  Точка установки"), _hintStyle);
            }
        }

        /// <summary>
        /// The content of the window is rebuilt on every OnGUI event. Layout calls must be
        /// identical between the Layout and Repaint passes, so the branch chosen depends only on
        /// state that events within one frame do not change.
        /// </summary>
        void DrawWindow(int id)
        {
            // Applies the focus drop that Back requested, inside GUI code where it takes effect.
            if (_clearFocusRequested)
            {
                GUI.FocusControl(null);
                _clearFocusRequested = false;
            }

            GUILayout.BeginHorizontal(OptEmpty);
            GUILayout.Label("TSDynamicLights", _headerStyle, OptH22);
            GUILayout.Space(5f);
            GUILayout.Label(VersionLabel, _versionStyle, OptH22);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(IsRu ? "RU" : "EN", _smallBtnStyle, OptLangBtn) && _uiLanguage != null)
            {
                _uiLanguage.Value = IsRu ? "EN" : "RU";
                // Resetting these counters forces the cached status, received-lights and title
                // strings to rebuild in the new language.
                _cachedVisible = -1;
                _cachedReceived = -2;
                _cachedLightCount = -1;
            }
            GUILayout.Space(3f);
            if (GUILayout.Button("×", _smallBtnStyle, OptCloseBtn)) Close();
            GUILayout.EndHorizontal();
            GUILayout.Space(5f);
            GUILayout.Box(GUIContent.none, _dividerStyle, OptDivider);
            GUILayout.Space(7f);

            // Resizable inspector: a scroller remains available when the game's
            // browser/palette window or TaleSpire UI scaling is tight.
            _mainScroll = GUILayout.BeginScrollView(_mainScroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUI.skin.scrollView);
            // The graphics card is always shown. The card below it depends on board readiness and
            // edit rights, in that order.
            DrawGraphicsCard();
            if (!_ready)
            {
                GUILayout.Space(7f);
                GUILayout.BeginVertical(_cardStyle);
                GUILayout.Label(_store.Error != null
                    ? T("Waiting to save the previous board. Retrying automatically.", "Не удалось сохранить прошлую доску. Повторяем запись.")
                    : T("Open a board to configure lights.", "Открой доску, чтобы настроить свет."), _mutedStyle);
                GUILayout.EndVertical();
            }
            else if (!_canEdit)
            {
                GUILayout.Space(7f);
                DrawPlayerStatusCard();
            }
            else
            {
                GUILayout.Space(7f);
                DrawLightsListCard();

                if (_selected != null)
                {
                    GUILayout.Space(7f);
                    DrawInspectorCard(_selected);
                }
            }
            GUILayout.EndScrollView();
            // Only the top 32 px count as the drag handle, and the right 74 px are excluded so the
            // language and close buttons still take clicks.
            GUI.DragWindow(new Rect(0, 0, _window.width - 74f, 32f));
        }

        /// <summary>
        /// Draws the local render settings, which every user has, whether or not they may edit
        /// lights.
        /// </summary>
        void DrawGraphicsCard()
        {
            bool native = _lightingBackend.Value == LightingBackend.Native;
            bool ru = IsRu;
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Local Graphics", "Локальная графика"), _sectionTitleStyle, OptH20);
            GUILayout.FlexibleSpace();
            string note = null;
            if (_camera != null)
            {
                // With the native backend active the counts come from the native renderer;
                // otherwise from the custom renderer, or zero without one. The status string is
                // rebuilt only when a count or the language changes.
                int shadowed = _nativeActive ? _nativeRenderer.Shadowed : (_renderer?.Shadowed ?? 0);
                int visible = _nativeActive ? _nativeRenderer.Visible : (_renderer?.Visible ?? 0);
                if (shadowed != _cachedShadowed || visible != _cachedVisible || ru != _cachedGraphicsRu)
                {
                    _cachedShadowed = shadowed; _cachedVisible = visible; _cachedGraphicsRu = ru;
                    _cachedStatusCompact = ru ? $"{shadowed} теней · {visible} в кадре" : $"{shadowed} shadowed · {visible} in view";
                }
                GUILayout.Label(_cachedStatusCompact, shadowed > 0 ? _statusCountStyle : _statusMutedStyle, OptH20);
                // Only the first matching note is shown: native lighting used as a fallback while
                // Custom is configured, then game shadows switched off, then unavailable custom
                // shadow maps.
                if (_nativeActive && !native) note = T("PCSS unavailable. Using Native lighting.", "PCSS недоступен. Работает нативный свет.");
                else if (_nativeActive && (QualitySettings.shadows == ShadowQuality.Disable || QualitySettings.shadowDistance <= 0f)) note = T("Shadows are disabled in TaleSpire graphics settings.", "Тени отключены в настройках графики TaleSpire.");
                else if (!native && _shadows != null && !_shadows.Available) note = T("Shadow maps unavailable.", "Карты теней недоступны.");
            }

            GUILayout.Space(5f);
            if (GUILayout.Button(_graphicsExpanded ? "▴" : "▾",
                    _graphicsExpanded ? _advBtnOpenStyle : _advBtnStyle, OptCollapseBtn))
                _graphicsExpanded = !_graphicsExpanded;
            GUILayout.EndHorizontal();
            if (note != null) { GUILayout.Space(3f); GUILayout.Label(note, _mutedStyle); }

            if (_graphicsExpanded)
            {
                GUILayout.Space(5f);
                GUILayout.BeginHorizontal();
                GUILayout.Label(T("Render mode", "Метод рендера"), _labelStyle, OptSettingLabel);
                BackendButton(LightingBackend.Custom, T("PCSS Map", "Карта / PCSS"));
                GUILayout.Space(3f);
                BackendButton(LightingBackend.Native, T("Native", "Нативный"));
                GUILayout.EndHorizontal();
                // Refresh rate and map resolution are offered only for the custom backend. The
                // native backend follows the game's own quality settings.
                if (!native)
                {
                    GUILayout.Space(4f);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(T("Shadow refresh", "Обновление теней"), _labelStyle, OptSettingLabel);
                    SettingButton(_shadowRefreshRate, 30, T("30 Hz", "30 Гц"), OptHzBtn);
                    GUILayout.Space(3f);
                    SettingButton(_shadowRefreshRate, 60, T("60 Hz", "60 Гц"), OptHzBtn);
                    GUILayout.EndHorizontal();
                    GUILayout.Space(4f);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(T("Shadow map", "Карта теней"), _labelStyle, OptSettingLabel);
                    SettingButton(_shadowResolution, 256, "256", OptResBtn);
                    GUILayout.Space(3f);
                    SettingButton(_shadowResolution, 512, "512", OptResBtn);
                    GUILayout.Space(3f);
                    SettingButton(_shadowResolution, 1024, "1024", OptResBtn);
                    GUILayout.Space(3f);
                    SettingButton(_shadowResolution, 2048, "2048", OptResBtn);
                    GUILayout.EndHorizontal();
                }
                else
                {
                    GUILayout.Space(4f);
                    GUILayout.Label(T("Shadow quality follows TaleSpire graphics settings.", "Качество теней задаётся настройками графики TaleSpire."), _mutedStyle);
                }
            }
            GUILayout.EndVertical();
        }
        
        /// <summary>
        /// Shown to players instead of the editor. A store error replaces the received count.
        /// </summary>
        void DrawPlayerStatusCard()
        {
            GUILayout.BeginVertical(_cardStyle);
            if (_store.Error != null)
                GUILayout.Label(T("Cannot read this board’s lights. The file is protected.", "Не удалось прочитать светильники. Файл защищён от перезаписи."), _mutedStyle);
            else
            {
                // -1 stands for "nothing received" so that it can share the int cache with real
                // counts.
                int n = _receivedLights ?? -1;
                if (n != _cachedReceived || IsRu != _cachedReceivedRu)
                {
                    _cachedReceived = n; _cachedReceivedRu = IsRu;
                    _cachedReceivedText = n >= 0
                        ? (IsRu ? $"Светильников от мастера: {n} (управляет ГМ)" : $"Lights synced from GM: {n} (Controlled by GM)")
                        : T("Waiting for lighting from Game Master.", "Ожидание освещения от мастера.");
                }
                GUILayout.Label(_cachedReceivedText, _labelStyle);
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// The title string is rebuilt only when the count or the language changes. The hint area
        /// below shows a store error first, then any notice, then the hint for the pending action.
        /// </summary>
        void DrawLightsListCard()
        {
            int n = _store.Lights.Count;
            if (n != _cachedLightCount || IsRu != _cachedLightsRu)
            {
                _cachedLightCount = n; _cachedLightsRu = IsRu;
                _cachedLightsTitle = IsRu ? $"Светильники ({n})" : $"Board Lights ({n})";
            }
            GUILayout.BeginVertical(_cardStyle);
            GUILayout.Label(_cachedLightsTitle, _sectionTitleStyle, OptH20);
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(T("+ Point Light", "+ Точечный"),
                    _mode == ActionMode.Point ? _btnSelectedStyle : _btnStyle, OptEqualBtn26)) Begin(ActionMode.Point);
            GUILayout.Space(4f);
            if (GUILayout.Button(T("+ Spotlight", "+ Прожектор"),
                    _mode == ActionMode.Spot ? _btnSelectedStyle : _btnStyle, OptEqualBtn26)) Begin(ActionMode.Spot);
            GUILayout.EndHorizontal();

            string hint = _mode switch
            {
                ActionMode.Point or ActionMode.Spot => T("LMB on surface to place light. RMB / Esc to cancel.", "ЛКМ по поверхности — поставить свет. ПКМ / Esc — отмена."),
                ActionMode.Move => T("LMB on new anchor point. RMB / Esc to cancel.", "ЛКМ по новой точке. ПКМ / Esc — отмена."),
                ActionMode.Aim => T("LMB on target point. RMB / Esc to exit aiming.", "ЛКМ по цели луча. ПКМ / Esc — выйти."),
                _ => null
            };
            string text = _store.Error != null ? T("Save failed. Retrying automatically.", "Не удалось сохранить. Повторяем запись.") : (_notice ?? hint);
            if (text != null)
            {
                GUILayout.Space(5f);
                GUILayout.BeginVertical(_subCardStyle);
                GUILayout.Label(text, _hintStyle);
                GUILayout.EndVertical();
            }

            GUILayout.Space(6f);
            if (n == 0) GUILayout.Label(T("No lights placed on this board yet.", "На доске пока нет светильников."), _mutedStyle);
            else
            {
                // Match cached label count with light count
                while (_listLabels.Count < n) _listLabels.Add((null, null, null));
                // _listLabels is kept index-aligned with _store.Lights: grown with empty tuples or
                // trimmed to n before use. A light moving to another index only costs one rebuilt
                // label.
                if (_listLabels.Count > n) _listLabels.RemoveRange(n, _listLabels.Count - n);
                GUILayout.BeginVertical(_subCardStyle);
                // n is at least 1 here, so the index runs from 0 to 4. Six or more lights all use
                // the 116 px height and scroll.
                _listScroll = GUILayout.BeginScrollView(_listScroll, false, false,
                    GUIStyle.none, GUI.skin.verticalScrollbar, GUI.skin.scrollView,
                    _listHeights[Math.Min(n, _listHeights.Length) - 1]);
                for (int i = 0; i < n; i++)
                {
                    LightEntry light = _store.Lights[i];
                    if (i > 0) GUILayout.Space(2f);
                    GUILayout.BeginHorizontal();
                    DrawSwatch(light.Color, 16f, 24f);
                    GUILayout.Space(5f);
                    // Suffix priority: a disabled light shows OFF first; otherwise the kind or
                    // torch marker is shown. Plain enabled point lights get no suffix.
                    string suffix = !light.Enabled ? T("  ·  OFF", "  ·  ВЫКЛ") : light.Kind == LightKind.Spot ? T("  ·  Spot", "  ·  Прож.") : light.Torch ? T("  ·  Torch", "  ·  Факел") : string.Empty;
                    // Cache the label string — only reallocate when name or suffix changes
                    var cached = _listLabels[i];
                    // The label is reallocated only when the name or suffix text differs from the
                    // cached one, so an unchanged list draws without new strings.
                    if (cached.name != light.Name || cached.suffix != suffix)
                        _listLabels[i] = (light.Name, suffix, suffix.Length == 0 ? light.Name : light.Name + suffix);
                    bool sel = light == _selected;
                    if (GUILayout.Button(_listLabels[i].label, sel ? _btnListSelectedStyle : _btnListStyle,
                            OptH24))
                    { Select(light); _mode = ActionMode.None; }
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndScrollView();
                GUILayout.EndVertical();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Every widget adds to one changed flag, and a single _store.Changed() is issued at the
        /// end. Text focus is read last, after both fields have been drawn.
        /// </summary>
        void DrawInspectorCard(LightEntry light)
        {
            GUILayout.BeginVertical(_cardStyle);
            bool changed = false;

            // Name + Power
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName(NameField);
            // Limited to 48 characters. Any keystroke counts as a change and is reported.
            string name = GUILayout.TextField(light.Name, 48, _fieldStyle, OptH24);
            if (name != light.Name) { light.Name = name; changed = true; }
            GUILayout.Space(4f);
            if (GUILayout.Button(light.Enabled ? T("ON", "ВКЛ") : T("OFF", "ВЫКЛ"), light.Enabled ? _btnSelectedStyle : _btnStyle, OptPowerBtn))
            { light.Enabled = !light.Enabled; changed = true; }
            GUILayout.EndHorizontal();
            GUILayout.Space(5f);

            // Actions
            GUILayout.BeginHorizontal();
            // Focus moves the camera to the light without changing any light data.
            if (GUILayout.Button(T("Focus", "Найти"), _btnStyle, OptEqualBtn24) && CameraController.HasInstance) CameraController.LookAtTarget(light.Position);
            GUILayout.Space(3f);
            if (GUILayout.Button(T("Move", "Переместить"), _mode == ActionMode.Move ? _btnSelectedStyle : _btnStyle, OptEqualBtn24)) Begin(ActionMode.Move);
            if (light.Kind == LightKind.Spot)
            {
                GUILayout.Space(3f);
                if (GUILayout.Button(T("Aim", "Навести"), _mode == ActionMode.Aim ? _btnSelectedStyle : _btnStyle, OptEqualBtn24)) Begin(ActionMode.Aim);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(3f);
            GUILayout.BeginHorizontal();
            GizmoButton(false, T("Move Axes", "Оси перемещения"));
            GUILayout.Space(3f);
            GizmoButton(true, T("Rotate Rings", "Кольца вращения"));
            GUILayout.EndHorizontal();
            // Explains the drag handles and the right-click reset. It is shown only when the
            // handles are active, meaning no click action is pending.
            if (_mode == ActionMode.None) { GUILayout.Space(3f); GUILayout.Label(_gizmo.Rotate ? T("Drag the X, Y, or Z ring on the board. RMB slider to reset.", "Тяни кольцо X, Y или Z на доске. ПКМ по ползунку — сброс.") : T("Drag the X, Y, or Z arrow on the board. RMB slider to reset.", "Тяни стрелку X, Y или Z на доске. ПКМ по ползунку — сброс."), _mutedStyle); }

            GUILayout.Space(5f);
            GUILayout.BeginVertical(_subCardStyle);
            // Each slider keeps a fixed slot number, so each row's readout is cached separately.
            // The height default comes from the light itself.
            changed |= DrawSlider(0, T("Height", "Высота"), ref light.Height, -3f, 16f,
                                  light.DefaultHeight, "0.00");
            changed |= DrawSlider(1, T("Radius", "Радиус"), ref light.Range, 0.75f, 48f,
                                light.DefaultRange, "0.0");
            // The intensity ceiling and default come from the light, so different kinds can have
            // different ranges.
            changed |= DrawSlider(2, T("Intensity", "Интенсивность"), ref light.Intensity, 0f,
                                light.MaxIntensity, light.DefaultIntensity, "0.0");

            if (light.Kind == LightKind.Point)
            {
                GUILayout.Space(4f);
                if (GUILayout.Button(light.Torch ? T("Torch Flicker: ON", "Факел: ВКЛ") : T("Torch Flicker: OFF", "Факел: ВЫКЛ"),
                    light.Torch ? _btnSelectedStyle : _btnStyle, OptH24))
                { light.Torch = !light.Torch; changed = true; }
            }

            if (light.Kind == LightKind.Spot)
            {
                // Cone angle is limited to 12–120°, and a right-click resets it to 55°.
                changed |= DrawSlider(3, T("Cone Angle", "Угол луча"), ref light.Angle, 12f, 120f, 55f, "0°");
                // Yaw and pitch are derived from the current direction on every draw instead of
                // being stored. For axis (0, -0.5, 0.866): yaw = atan2(0, 0.866) = 0°, pitch =
                // -asin(-0.5) = 30°, so positive pitch means aiming down.
                Vector3 axis = light.Direction;
                bool vertical = Mathf.Abs(axis.y) > 0.9995f;
                // Within about 1.8° of straight up or down, the direction has almost no horizontal
                // part to take a heading from. The light's rotated up vector, flattened onto the
                // ground plane, gives the yaw there instead.
                Vector3 heading = vertical
                    ? Vector3.ProjectOnPlane(light.Rotation * Vector3.up, Vector3.up)
                    : axis;
                float yaw = heading.sqrMagnitude > 0.0001f ? Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg : 0f;
                // The clamp keeps pitch off exactly ±90°, where yaw would be lost. The pitch
                // default of 89.9 resets the beam to pointing straight down.
                float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(axis.y, -1f, 1f)) * Mathf.Rad2Deg, -89.9f, 89.9f);
                float newYaw = yaw, newPitch = pitch;
                bool yawChanged = DrawSlider(4, T("Yaw", "Поворот"), ref newYaw, -180f, 180f, 0f, "0°");
                // Rebuilding from Euler(pitch, yaw) turns forward back into the direction:
                // Euler(30, 0, 0) × forward = (0, -0.5, 0.866), the example above. A yaw change
                // takes this path only when the beam is not vertical.
                if (DrawSlider(5, T("Pitch", "Наклон"), ref newPitch, -89.9f, 89.9f, 89.9f, "0°") || (!vertical && yawChanged))
                { light.Aim(Quaternion.Euler(newPitch, newYaw, 0f) * Vector3.forward); changed = true; }
                else if (vertical && yawChanged)
                {
                    // A vertical beam's direction does not depend on yaw, so the yaw difference is
                    // applied as a spin around world up. The aim stays vertical and the heading
                    // used above changes.
                    light.SetRotation(Quaternion.AngleAxis(newYaw - yaw, Vector3.up) * light.Rotation);
                    changed = true;
                }
            }
            GUILayout.EndVertical();

            GUILayout.Space(6f);
            GUILayout.BeginVertical(_subCardStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Color", "Цвет"), _sectionTitleStyle, OptH20);
            GUILayout.FlexibleSpace();
            // A preset click overwrites the colour and immediately rewrites the hex field to match
            // it.
            for (int ci = 0; ci < ColorPresets.Length; ci++)
            {
                if (ci > 0) GUILayout.Space(3f);
                if (DrawPresetChip(ColorPresets[ci]))
                { light.Color = ColorPresets[ci]; _hex = ColorUtility.ToHtmlStringRGB(light.Color); changed = true; }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(3f);

            Color c = light.Color;
            bool sliderChanged = false;
            // Only r, g and b are edited, so the colour's alpha is kept. The right-click defaults
            // 1, 0.79, 0.55 are the Warm preset.
            sliderChanged |= DrawSlider(6, "R", ref c.r, 0f, 1f, 1f, "0.00");
            sliderChanged |= DrawSlider(7, "G", ref c.g, 0f, 1f, 0.79f, "0.00");
            sliderChanged |= DrawSlider(8, "B", ref c.b, 0f, 1f, 0.55f, "0.00");
            if (sliderChanged) { light.Color = c; _hex = ColorUtility.ToHtmlStringRGB(light.Color); changed = true; }

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            DrawSwatch(light.Color, 22f, 24f);
            GUILayout.Space(4f);
            GUI.SetNextControlName(ColorField);
            // Seven characters allow a leading '#' and six digits. The field is only applied by
            // the button, never while typing.
            _hex = GUILayout.TextField(_hex, 7, _fieldStyle, OptH24);
            GUILayout.Space(4f);
            if (GUILayout.Button(T("Apply HEX", "Задать HEX"), _btnStyle, OptApplyHexBtn))
            {
                // '#' is added when missing because the parser only reads hex in that form. After
                // a successful parse, the field is rewritten as six RRGGBB digits from the applied
                // colour.
                if (ColorUtility.TryParseHtmlString(_hex.StartsWith("#") ? _hex : "#" + _hex, out Color parsed))
                {
                    // An unchanged colour still rewrites the field and clears the notice, but it
                    // does not mark the light changed.
                    if (light.Color != parsed) { light.Color = parsed; changed = true; }
                    _hex = ColorUtility.ToHtmlStringRGB(light.Color);
                    _notice = null;
                }
                else _notice = T("Color must be in RRGGBB format.", "Цвет должен быть в формате RRGGBB.");
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(6f);
            GUILayout.BeginVertical(_subCardStyle);
            // The local shadows flag is flipped along with the light so the mode buttons appear in
            // the same frame as the toggle.
            bool shadows = light.Shadows != ShadowMode.Off;
            if (GUILayout.Button(shadows ? T("Casts Shadows: ON", "Тени: ВКЛ") : T("Casts Shadows: OFF", "Тени: ВЫКЛ"),
                shadows ? _btnSelectedStyle : _btnStyle, OptH24))
            { light.SetShadowCasting(!shadows); shadows = !shadows; changed = true; }
            if (shadows)
            {
                bool native = _lightingBackend.Value == LightingBackend.Native;
                GUILayout.Space(4f);
                GUILayout.BeginHorizontal();
                // Both backends use the same two ShadowMode values; only the button text differs.
                changed |= ShadowButton(light, ShadowMode.Hard, native ? T("Hard", "Жёсткие") : T("Sharp Map", "Карта"));
                GUILayout.Space(3f);
                changed |= ShadowButton(light, ShadowMode.Pcss, native ? T("Soft", "Мягкие") : "PCSS");
                GUILayout.EndHorizontal();
                // Softness edits EmitterRadius and is shown only for PCSS under the custom
                // backend.
                if (!native && light.Shadows == ShadowMode.Pcss)
                { GUILayout.Space(3f); changed |= DrawSlider(9, T("Softness", "Мягкость"), ref light.EmitterRadius, 0.03f, 0.9f, 0.05f, "0.00"); }
            }
            GUILayout.EndVertical();

            GUILayout.Space(6f);
            // Deletion needs two clicks. The confirm step is reset by Select and Close, so it
            // never carries over to another light.
            if (_confirmRemove)
            {
                GUILayout.BeginHorizontal();
                // After removal the open horizontal row and the card vertical are closed before
                // returning, so Begin/End calls stay balanced. Any edits from this pass are
                // dropped along with the light.
                if (GUILayout.Button(T("Confirm Delete", "Удалить"), _btnDangerStyle, OptEqualBtn24))
                { _store.Remove(light); Select(null); _mode = ActionMode.None; GUILayout.EndHorizontal(); GUILayout.EndVertical(); return; }
                GUILayout.Space(4f);
                if (GUILayout.Button(T("Cancel", "Отмена"), _btnStyle, OptEqualBtn24)) _confirmRemove = false;
                GUILayout.EndHorizontal();
            }
            else if (GUILayout.Button(T("Delete Light...", "Удалить светильник…"), _btnStyle, OptH24)) _confirmRemove = true;

            // The store is notified only if this light is still the selection after the buttons
            // above have run.
            if (changed && _selected == light) _store.Changed();
            // Focus is read after both text fields exist in this pass. EditingText then lets the
            // host keep typing from reaching game shortcuts.
            string focused = GUI.GetNameOfFocusedControl();
            _editingText = focused == NameField || focused == ColorField;
            GUILayout.EndVertical();
        }

        /// <summary>
        /// The config is written only when a different backend is picked, so clicking the selected
        /// button does nothing.
        /// </summary>
        void BackendButton(LightingBackend backend, string label)
        {
            GUIStyle style = _lightingBackend.Value == backend ? _btnSelectedStyle : _btnStyle;
            if (GUILayout.Button(label, style, OptEqualBtn24) && _lightingBackend.Value != backend) _lightingBackend.Value = backend;
        }

        /// <summary>
        /// Same rule as BackendButton, for integer settings such as refresh rate and shadow map
        /// size.
        /// </summary>
        void SettingButton(ConfigEntry<int> setting, int value, string label, GUILayoutOption[] options)
        {
            GUIStyle style = setting.Value == value ? _btnSelectedStyle : _btnStyle;
            if (GUILayout.Button(label, style, options) && setting.Value != value) setting.Value = value;
        }

        /// <summary>
        /// Returns true only when the mode actually changed, so the caller's changed flag stays
        /// false for a click on the current mode.
        /// </summary>
        bool ShadowButton(LightEntry light, ShadowMode mode, string label)
        {
            if (GUILayout.Button(label, light.Shadows == mode ? _btnSelectedStyle : _btnStyle, OptEqualBtn24) &&
                light.Shadows != mode)
            {
                light.SetShadowMode(mode);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A gizmo button shows as selected only while no click action is pending. Choosing a
        /// handle kind needs the board claimed, as placement does.
        /// </summary>
        void GizmoButton(bool rotate, string label)
        {
            bool selected = _mode == ActionMode.None && _gizmo.Rotate == rotate;
            if (GUILayout.Button(label, selected ? _btnSelectedStyle : _btnStyle, OptEqualBtn24))
            {
                if (ClaimTool())
                {
                    _notice = null;
                    _mode = ActionMode.None;
                    _gizmo.Rotate = rotate;
                }
                else _notice = T("Close the game menu and try again.", "Закрой игровое меню и повтори действие.");
            }
        }

        // --- Sliders (right-click resets one value to its default) ---

        /// <summary>
        /// Draws a themed slider row: label, track + fill + thumb, and a value
        /// readout. Right-clicking anywhere on the row snaps <paramref name="value"/>
        /// to <paramref name="defaultValue"/>. Returns true when the value changed.
        /// </summary>
        bool DrawSlider(int slot, string label, ref float value, float min, float max, float defaultValue, string fmt)
        {
            // Every call lays out the same elements in the same order (label, track, value),
            // whatever the event type. That keeps the Layout and Repaint passes consistent.
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _labelStyle, OptSliderLabel);
            Rect labelRect = GUILayoutUtility.GetLastRect();

            Rect rect = GUILayoutUtility.GetRect(SliderMeasureContent, _sliderStyle);

            Event ev = Event.current;
            bool reset = false;
            // A right-click on the track is caught and used before HorizontalSlider runs, so the
            // slider does not also react to it. After Use() the event type is Used, which skips
            // the later row check.
            if (ev.type == EventType.MouseDown && ev.button == 1 && rect.Contains(ev.mousePosition))
            { ev.Use(); reset = true; }

            // The slider returns its own value. value itself is left untouched until the end, so a
            // reset can still win this frame.
            float sliderValue = GUI.HorizontalSlider(rect, value, min, max, _sliderStyle, _sliderThumbStyle);

            // The fill is drawn only during Repaint and only for a real range, to avoid dividing
            // by zero. The reset value is previewed straight away.
            if (ev.type == EventType.Repaint && max > min)
            {
                // Fill the track up to the current value.
                float t = Mathf.Clamp01((((reset ? defaultValue : sliderValue) - min) / (max - min)));
                // Twelve pixels are taken off for the thumb's width. Range 0–1, value 0.5 and a
                // 112 px track give t = 0.5 and a 50 px fill.
                float fillW = Mathf.Max(0f, (t * Mathf.Max(0f, rect.width - 12f)));
                if (fillW > 0.5f)
                    GUI.DrawTexture(new Rect(rect.x + 1f, rect.y + 6f, fillW, 2f), _texSliderFill);
            }

            // The readout shows the value that will be committed, so a reset shows the default in
            // the same frame.
            string valueText = FormatCached(slot, reset ? defaultValue : sliderValue, fmt);
            GUILayout.Label(valueText, _valueStyle, OptSliderValue);
            Rect valueRect = GUILayoutUtility.GetLastRect();
            GUILayout.EndHorizontal();

            // A right-click on the label or the value text also resets. The row rect spans from
            // the label's left edge to the value's right edge, over the taller of the label and
            // track heights.
            if (!reset && ev.type == EventType.MouseDown && ev.button == 1)
            {
                float rowTop = Mathf.Min(labelRect.yMin, rect.yMin), rowBottom = Mathf.Max(labelRect.yMax, rect.yMax);
                Rect row = new Rect(labelRect.xMin, rowTop, valueRect.xMax - labelRect.xMin, rowBottom - rowTop);
                if (row.Contains(ev.mousePosition)) { ev.Use(); reset = true; }
            }
            // A reset reports a change only when the value was not already at its default.
            if (reset)
            {
                if (!Mathf.Approximately(value, defaultValue)) { value = defaultValue; return true; }
                return false;
            }
            // Mathf.Approximately filters out float noise, so a slider left untouched never
            // reports a change.
            if (!Mathf.Approximately(sliderValue, value)) { value = sliderValue; return true; }
            return false;
        }

        /// <summary>
        /// A slot is reformatted when it is invalid, the format differs or the value has moved.
        /// Otherwise the previous string is returned without allocating.
        /// </summary>
        string FormatCached(int slot, float val, string fmt)
        {
            if (slot < 0 || slot >= _sliderCache.Length) return FormatValue(val, fmt);
            ref CachedValueString entry = ref _sliderCache[slot];
            if (!entry.Valid || entry.Format != fmt || !Mathf.Approximately(entry.Value, val))
            {
                entry.Value = val; entry.Format = fmt; entry.Text = FormatValue(val, fmt); entry.Valid = true;
            }
            return entry.Text;
        }

        /// <summary>
        /// Values within 0.0005 of zero are shown as zero. The string checks then catch negative
        /// numbers that still round to zero, such as -0.004 under "0.00".
        /// </summary>
        static string FormatValue(float val, string fmt)
        {
            // Avoid a "-0.00" / "-0.0" / "-0°" readout for values hovering at
            // exactly zero (float noise while dragging near the reset point).
            float display = Mathf.Abs(val) < 0.0005f ? 0f : val;
            string formatted = display.ToString(fmt, CultureInfo.InvariantCulture);
            if (formatted == "-0.00") return "0.00";
            if (formatted == "-0.0") return "0.0";
            if (formatted == "-0°") return "0°";
            return formatted;
        }

        // --- Helpers ---

        void Select(LightEntry light)
        {
            // Resets the editing state that belongs to the old selection: text focus, notice and
            // the delete confirmation. The hex field is rebuilt from the new colour.
            _selected = light;
            _editingText = false;
            _notice = null;
            _confirmRemove = false;
            _hex = light == null ? string.Empty : ColorUtility.ToHtmlStringRGB(light.Color);
            // The new light's values would often be approximately equal to the cached ones, so
            // every slot is invalidated to force a fresh readout.
            for (int i = 0; i < _sliderCache.Length; i++) _sliderCache[i].Valid = false;
        }

        /// <summary>
        /// Reserves a cell rowHeight tall and centres a square of side size inside it: 16 px in a
        /// 24 px row sits 4 px down. A border texture is drawn first, then a white texture tinted
        /// to the colour and inset by 1 px.
        /// </summary>
        void DrawSwatch(Color color, float size, float rowHeight)
        {
            GUILayoutOption[] swatchOptions = size > 18f ? OptSwatch22 : OptSwatch16;
            Rect cell = GUILayoutUtility.GetRect(size, rowHeight, swatchOptions);
            float sy = cell.y + Mathf.Round((rowHeight - size) * 0.5f);
            Rect sw = new Rect(cell.x, sy, size, size);
            GUI.DrawTexture(sw, _texSwatchBorder);
            Rect inner = new Rect(sw.x + 1f, sw.y + 1f, size - 2f, size - 2f);
            Color prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(inner, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// The border turns to the accent fill colour on hover. An invisible button over the same
        /// rect turns the drawn chip into something clickable.
        /// </summary>
        bool DrawPresetChip(Color color)
        {
            Rect r = GUILayoutUtility.GetRect(18f, 18f, OptPresetChip);
            bool hover = r.Contains(Event.current.mousePosition);
            GUI.DrawTexture(r, hover ? _texSliderFill : _texSwatchBorder);
            Rect inner = new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2);
            Color prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(inner, Texture2D.whiteTexture);
            GUI.color = prev;
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // --- Lazy builders for the modern theme ---

        void EnsureStyles()
        {
            // Runs only once. It must run inside OnGUI because GUI.skin is only available there,
            // which is why Draw calls it rather than the constructor.
            if (_stylesReady) return;
            _stylesReady = true;

            _texWindow = MakeBorderedTex(new Color32(17, 22, 31, 248), new Color32(58, 76, 102, 255));
            _texCard = MakeBorderedTex(new Color32(26, 34, 46, 255), new Color32(44, 58, 78, 255));
            _texSubCard = MakeBorderedTex(new Color32(20, 27, 37, 255), new Color32(40, 52, 70, 255));
            _texBtn = MakeBorderedTex(new Color32(34, 45, 60, 255), new Color32(52, 68, 90, 255));
            _texBtnHover = MakeBorderedTex(new Color32(44, 58, 77, 255), new Color32(72, 95, 125, 255));
            _texAccent = MakeBorderedTex(new Color32(44, 96, 144, 255), new Color32(82, 146, 202, 255));
            _texAccentHover = MakeBorderedTex(new Color32(54, 112, 166, 255), new Color32(98, 164, 220, 255));
            _texDanger = MakeBorderedTex(new Color32(118, 42, 48, 255), new Color32(178, 74, 82, 255));
            _texDangerHover = MakeBorderedTex(new Color32(142, 52, 58, 255), new Color32(204, 90, 98, 255));
            _texAdvActive = MakeBorderedTex(new Color32(39, 64, 92, 255), new Color32(72, 112, 152, 255));

            _texField = MakeBorderedTex(new Color32(15, 20, 28, 255), new Color32(52, 68, 90, 255));
            _texFieldFocus = MakeBorderedTex(new Color32(18, 24, 34, 255), new Color32(82, 146, 202, 255));
            _texDivider = MakeSolidTex(new Color32(52, 68, 90, 180));

            _texSliderTrack = MakeSliderTrackTex();
            _texSliderFill = MakeSolidTex(new Color32(78, 146, 206, 255));

            _texSliderThumb = MakeSliderThumbTex(new Color32(110, 174, 228, 255), new Color32(190, 224, 252, 255));
            _texSliderThumbActive = MakeSliderThumbTex(new Color32(146, 202, 248, 255), new Color32(235, 246, 255, 255));

            _texSwatchBorder = MakeSolidTex(new Color32(72, 92, 118, 255));

            // Requested at size 13 from the first available OS font in the list. Styles that do
            // not set font use the skin's font.
            _font = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 13);

            var border1 = new RectOffset(1, 1, 1, 1);

            // A one-pixel style border makes each 3×3 texture draw as a nine-slice frame: the
            // centre pixel stretches and the outline stays 1 px.
            _winStyle = new GUIStyle(GUI.skin.window) { font = _font, border = border1, padding = new RectOffset(11, 11, 10, 11) };
            // Normal and focused backgrounds are the same, so the window looks the same focused or
            // not.
            _winStyle.normal.background = _winStyle.onNormal.background = _winStyle.focused.background = _winStyle.onFocused.background = _texWindow;

            _cardStyle = new GUIStyle(GUI.skin.box) { border = border1, padding = new RectOffset(9, 9, 7, 7), margin = new RectOffset(0, 0, 0, 0) };
            _cardStyle.normal.background = _texCard;
            _cardStyle.focused.background = null;

            _subCardStyle = new GUIStyle(GUI.skin.box) { border = border1, padding = new RectOffset(8, 8, 6, 6), margin = new RectOffset(0, 0, 0, 0) };
            _subCardStyle.normal.background = _texSubCard;
            _subCardStyle.focused.background = null;

            _headerStyle = new GUIStyle(GUI.skin.label) { font = _font, fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            _headerStyle.normal.textColor = new Color32(242, 247, 254, 255);

            _versionStyle = new GUIStyle(GUI.skin.label) { font = _font, fontSize = 11, alignment = TextAnchor.MiddleLeft, margin = new RectOffset(0, 0, 1, 0), padding = new RectOffset(0, 0, 0, 0) };
            _versionStyle.normal.textColor = new Color32(130, 152, 178, 255);

            _sectionTitleStyle = new GUIStyle(GUI.skin.label) { font = _font, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            _sectionTitleStyle.normal.textColor = new Color32(188, 208, 232, 255);

            // Clip rather than wrap/overdraw when a compact layout is still
            // tighter than expected. This keeps neighbouring controls stable.
            _labelStyle = new GUIStyle(GUI.skin.label) { font = _font, fontSize = 12, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            _labelStyle.normal.textColor = new Color32(226, 235, 245, 255);

            // Derived from the label style so readouts share its clipping and size and only change
            // alignment and colour.
            _valueStyle = new GUIStyle(_labelStyle) { alignment = TextAnchor.MiddleRight };
            _valueStyle.normal.textColor = new Color32(166, 188, 212, 255);

            _mutedStyle = new GUIStyle(GUI.skin.label) { font = _font, fontSize = 11, wordWrap = true, alignment = TextAnchor.MiddleLeft, margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            _mutedStyle.normal.textColor = new Color32(150, 170, 194, 255);

            _hintStyle = new GUIStyle(_mutedStyle);
            _hintStyle.normal.textColor = new Color32(142, 206, 255, 255);

            _statusCountStyle = new GUIStyle(_labelStyle) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
            _statusCountStyle.normal.textColor = new Color32(118, 214, 206, 255);
            _statusMutedStyle = new GUIStyle(_statusCountStyle) { fontStyle = FontStyle.Normal };
            _statusMutedStyle.normal.textColor = new Color32(138, 158, 182, 255);

            _gizmoLabelStyle = new GUIStyle(_labelStyle) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };

            _btnStyle = new GUIStyle(GUI.skin.button) { font = _font, fontSize = 12, border = border1, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip, padding = new RectOffset(6, 6, 2, 2), margin = new RectOffset(0, 0, 0, 0) };
            _btnStyle.normal.background = _texBtn;
            _btnStyle.normal.textColor = new Color32(224, 234, 245, 255);
            _btnStyle.hover.background = _texBtnHover;
            _btnStyle.hover.textColor = Color.white;
            _btnStyle.active.background = _texAccent;
            _btnStyle.active.textColor = Color.white;
            // The "on" and focused states are cleared so toggled-state skin images do not appear.
            // Selection is shown by switching to _btnSelectedStyle instead.
            _btnStyle.focused.background = null;
            _btnStyle.onNormal.background = null;
            _btnStyle.onHover.background = null;
            _btnStyle.onActive.background = null;
            _btnStyle.onFocused.background = null;

            _btnSelectedStyle = new GUIStyle(_btnStyle);
            _btnSelectedStyle.normal.background = _texAccent;
            _btnSelectedStyle.normal.textColor = Color.white;
            _btnSelectedStyle.hover.background = _texAccentHover;
            _btnSelectedStyle.hover.textColor = Color.white;

            _btnDangerStyle = new GUIStyle(_btnStyle);
            _btnDangerStyle.normal.background = _texDanger;
            _btnDangerStyle.normal.textColor = Color.white;
            _btnDangerStyle.hover.background = _texDangerHover;
            _btnDangerStyle.hover.textColor = Color.white;
            _btnDangerStyle.active.background = _texDangerHover;

            _btnListStyle = new GUIStyle(_btnStyle) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 2, 2) };
            _btnListSelectedStyle = new GUIStyle(_btnSelectedStyle) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 2, 2) };

            _smallBtnStyle = new GUIStyle(_btnStyle) { fontSize = 11, padding = new RectOffset(5, 5, 2, 2) };

            _advBtnStyle = new GUIStyle(_btnStyle) { fontSize = 11, padding = new RectOffset(4, 4, 1, 1) };
            _advBtnStyle.normal.textColor = new Color32(178, 198, 220, 255);
            _advBtnOpenStyle = new GUIStyle(_advBtnStyle);
            _advBtnOpenStyle.normal.background = _texAdvActive;
            _advBtnOpenStyle.normal.textColor = new Color32(225, 240, 255, 255);
            _advBtnOpenStyle.hover.background = _texAccent;

            _fieldStyle = new GUIStyle(GUI.skin.textField) { font = _font, fontSize = 12, border = border1, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(6, 6, 2, 2), margin = new RectOffset(0, 0, 0, 0) };
            _fieldStyle.normal.background = _texField;
            _fieldStyle.normal.textColor = new Color32(236, 243, 252, 255);
            _fieldStyle.hover.background = _texField;
            _fieldStyle.hover.textColor = Color.white;
            _fieldStyle.focused.background = _texFieldFocus;
            _fieldStyle.focused.textColor = Color.white;
            _fieldStyle.active.background = _texFieldFocus;
            _fieldStyle.active.textColor = Color.white;

            _dividerStyle = new GUIStyle { margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            _dividerStyle.normal.background = _texDivider;

            // The fixed height of 14 matches the track and thumb textures pixel for pixel. The
            // fill in DrawSlider, drawn at y + 6 and 2 px tall, lands on the track's centre rows.
            _sliderStyle = new GUIStyle(GUI.skin.horizontalSlider) { fixedHeight = 14f, margin = new RectOffset(4, 4, 3, 3), padding = new RectOffset(0, 0, 0, 0), border = new RectOffset(1, 1, 0, 0), overflow = new RectOffset(0, 0, 0, 0) };
            _sliderStyle.normal.background = _texSliderTrack;
            _sliderStyle.focused.background = null;

            // The fixed 12 px width is the same width DrawSlider subtracts when sizing the fill.
            _sliderThumbStyle = new GUIStyle(GUI.skin.horizontalSliderThumb) { fixedWidth = 12f, fixedHeight = 14f, margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0), overflow = new RectOffset(0, 0, 0, 0) };
            _sliderThumbStyle.normal.background = _texSliderThumb;
            _sliderThumbStyle.hover.background = _texSliderThumbActive;
            _sliderThumbStyle.active.background = _texSliderThumbActive;
            _sliderThumbStyle.focused.background = null;
        }

        /// <summary>
        /// Apply(false, true) uploads the pixel and makes the texture unreadable, so no CPU-side
        /// copy is kept.
        /// </summary>
        static Texture2D MakeSolidTex(Color32 color)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, color);
            t.Apply(false, true);
            return t;
        }

        static Texture2D MakeBorderedTex(Color32 fill, Color32 border)
        {
            // The eight outer pixels take the border colour and the centre pixel takes the fill.
            // Point filtering keeps the one-pixel edge sharp when stretched.
            var t = new Texture2D(3, 3, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 3; x++)
                    t.SetPixel(x, y, x == 1 && y == 1 ? fill : border);
            t.Apply(false, true);
            return t;
        }

        /// <summary>4x14 track: border rows at y=5 and y=8 around a dark centre, transparent elsewhere.</summary>
        static Texture2D MakeSliderTrackTex()
        {
            // 4-wide x 14-high: borders at rows 5 and 8
            var t = new Texture2D(4, 14, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // The track is four columns wide and 14 rows tall: rows 5 and 8 are border, rows 6 and
            // 7 are the dark centre, and all other rows are transparent. The pattern is symmetric
            // top to bottom, so Unity's bottom-up texture rows need no flipping.
            Color32 clear = new Color32(0, 0, 0, 0);
            Color32 border = new Color32(52, 68, 90, 255);
            Color32 center = new Color32(15, 20, 28, 255);
            for (int y = 0; y < 14; y++)
            {
                // Each row is a single colour, so the texture stretches horizontally without
                // changing.
                Color32 rowColor = (y == 5 || y == 8) ? border : (y == 6 || y == 7) ? center : clear;
                for (int x = 0; x < 4; x++) t.SetPixel(x, y, rowColor);
            }
            t.Apply(false, true);
            return t;
        }

        /// <summary>12x14 ellipse with a solid fill and an accent rim.</summary>
        static Texture2D MakeSliderThumbTex(Color32 fill, Color32 rim)
        {
            // Each pixel's normalised distance from the centre (5.5, 6.5), with radii 4.8 and 5.4,
            // decides its colour. Above 1 it is transparent, between 0.65 and 1 it is rim, and at
            // 0.65 or below it is fill. Bilinear filtering softens the stair-stepped edge.
            int w = 12, h = 14;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color32 clear = new Color32(0, 0, 0, 0);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float dx = (x - 5.5f) / 4.8f;
                    float dy = (y - 6.5f) / 5.4f;
                    float dist = dx * dx + dy * dy;
                    if (dist > 1f) { t.SetPixel(x, y, clear); continue; }
                    if (dist > 0.65f) { t.SetPixel(x, y, rim); continue; }
                    t.SetPixel(x, y, fill);
                }
            t.Apply(false, true);
            return t;
        }

        public void Dispose()
        {
            // Close runs first so the board tool is handed back and input is unblocked before the
            // tool object is destroyed. Each Unity object is destroyed only if it was created.
            Close();
            _inputBlocker.Dispose();
            if (_toolObject != null) UnityEngine.Object.Destroy(_toolObject);
            if (_font != null) UnityEngine.Object.Destroy(_font);
            if (_texWindow != null) UnityEngine.Object.Destroy(_texWindow);
            if (_texCard != null) UnityEngine.Object.Destroy(_texCard);
            if (_texSubCard != null) UnityEngine.Object.Destroy(_texSubCard);
            if (_texBtn != null) UnityEngine.Object.Destroy(_texBtn);
            if (_texBtnHover != null) UnityEngine.Object.Destroy(_texBtnHover);
            if (_texAccent != null) UnityEngine.Object.Destroy(_texAccent);
            if (_texAccentHover != null) UnityEngine.Object.Destroy(_texAccentHover);
            if (_texDanger != null) UnityEngine.Object.Destroy(_texDanger);
            if (_texDangerHover != null) UnityEngine.Object.Destroy(_texDangerHover);
            if (_texAdvActive != null) UnityEngine.Object.Destroy(_texAdvActive);
            if (_texField != null) UnityEngine.Object.Destroy(_texField);
            if (_texFieldFocus != null) UnityEngine.Object.Destroy(_texFieldFocus);
            if (_texDivider != null) UnityEngine.Object.Destroy(_texDivider);
            if (_texSliderTrack != null) UnityEngine.Object.Destroy(_texSliderTrack);
            if (_texSliderFill != null) UnityEngine.Object.Destroy(_texSliderFill);
            if (_texSliderThumb != null) UnityEngine.Object.Destroy(_texSliderThumb);
            if (_texSliderThumbActive != null) UnityEngine.Object.Destroy(_texSliderThumbActive);
            if (_texSwatchBorder != null) UnityEngine.Object.Destroy(_texSwatchBorder);
        }
    }
}
