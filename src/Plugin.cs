/*
 * Runs the mod as a BepInEx plugin. Awake binds the settings and builds the per-board light store,
 * the sync session on top of it, the editor, the native renderer and the login badge. Each
 * LateUpdate ticks the store and reacts to board changes. It then ticks network sync, works out
 * whether the local player may edit, and handles the hotkey. Last, it picks the Custom or Native
 * backend and renders the local lights when editing, or the synced remote set otherwise. OnDisable
 * and OnDestroy flush and release everything, and each step is guarded so that one failure does
 * not skip the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using TaleSpire.Ui;
using TSDynamicLights.Rendering;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace TSDynamicLights
{
    [BepInPlugin(PluginGuid, PluginName, Version)]
    [DefaultExecutionOrder(1000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.dalritra.talespire.dynamiclights";
        public const string PluginName = "TSDynamicLights";
        public const string Version = "0.2.7";

        private BepInEx.Configuration.ConfigEntry<KeyCode> _menuKey = null!;
        private BepInEx.Configuration.ConfigEntry<string> _uiLanguage = null!;
        private BepInEx.Configuration.ConfigEntry<float> _windowX = null!;
        private BepInEx.Configuration.ConfigEntry<float> _windowY = null!;
        private BepInEx.Configuration.ConfigEntry<int> _shadowRefreshRate = null!;
        private BepInEx.Configuration.ConfigEntry<int> _shadowResolution = null!;
        private BepInEx.Configuration.ConfigEntry<LightingBackend> _lightingBackend = null!;
        private BepInEx.Configuration.ConfigEntry<float> _shadowDistance = null!;
        private BepInEx.Configuration.ConfigEntry<float> _lightDistance = null!;
        /// <summary>
        /// Null until the first backend is chosen and reset to null on disable, so the next
        /// SetLightingBackend call always does its work instead of returning early.
        /// </summary>
        private LightingBackend? _activeBackend;
        private BoardLightStore _store = null!;
        private LightEditor _editor = null!;
        private LightRenderer? _renderer;
        private NativeLightRenderer _nativeRenderer = null!;
        private ShadowCache? _shadows;
        private Net.LightSyncSession _lightSession = null!;
        private Net.LightPhotonSync _lightSync = null!;
        private LoginModBadge _loginBadge = null!;
        private MenuDeleteBinding? _deleteBinding;
        private AssetBundle? _bundle;
        /// <summary>
        /// Advances only after the store switched successfully, so a failed switch is retried on
        /// the next frame.
        /// </summary>
        private Guid _boardId;
        /// <summary>
        /// The board seen on the previous frame, which makes the reset in LateUpdate run once per
        /// change, even while _boardId is still catching up.
        /// </summary>
        private Guid _requestedBoard;
        /// <summary>
        /// Unscaled time before which Custom is not retried after a failure; 0 means no failure is
        /// pending, which also makes the fallback warning log only once per failure streak.
        /// </summary>
        private float _retryCustomAt;

        private void Awake()
        {
            useGUILayout = false; // we draw via OnGUI; don't require TaleSpire's GUILayout root
            try { AppStateManager.UsingCodeInjection = true; }
            catch (Exception e) { Logger.LogWarning("Could not set UsingCodeInjection flag: " + e.Message); }

            _menuKey = Config.Bind("Управление", "MenuKey", KeyCode.Delete, "Hotkey to open or close the Dynamic Lights window.");
            _uiLanguage = Config.Bind("General", "Language", "EN", new BepInEx.Configuration.ConfigDescription(
                "In-game UI language (EN or RU).",
                new BepInEx.Configuration.AcceptableValueList<string>("EN", "RU")));
            _windowX = Config.Bind("UI", "WindowX", -1f, "Saved window X position (-1 = default left-center).");
            _windowY = Config.Bind("UI", "WindowY", -1f, "Saved window Y position (-1 = default left-center).");
            _lightingBackend = Config.Bind("Рендер", "LightingBackend", LightingBackend.Custom,
                "Local lighting render backend: Custom (PCSS shadow maps) or Native (TaleSpire / Unity lights).");
            // A backend value outside the two handled enum members, such as one edited by hand in
            // the config file, is written back as Custom.
            if (_lightingBackend.Value is not LightingBackend.Custom and not LightingBackend.Native)
                _lightingBackend.Value = LightingBackend.Custom;
            _shadowResolution = Config.Bind("Тени", "Resolution", 512, new BepInEx.Configuration.ConfigDescription(
                "Shadow cubemap face resolution in Custom / PCSS mode.",
                new BepInEx.Configuration.AcceptableValueList<int>(256, 512, 1024, 2048)));
            _shadowRefreshRate = Config.Bind("Тени", "ShadowRefreshRate", 30, new BepInEx.Configuration.ConfigDescription(
                "Local shadow refresh rate for flickering torches and moving miniatures (Hz).",
                new BepInEx.Configuration.AcceptableValueList<int>(30, 60)));
            _shadowDistance = Config.Bind("DistanceLOD", "ShadowDistance", 64f, new BepInEx.Configuration.ConfigDescription(
                "Distance from the camera to the light radius boundary beyond which shadows fade out.",
                new BepInEx.Configuration.AcceptableValueRange<float>(4f, 256f)));
            _lightDistance = Config.Bind("DistanceLOD", "LightDistance", 120f, new BepInEx.Configuration.ConfigDescription(
                "Distance from the camera to the light radius boundary beyond which lights fade out.",
                new BepInEx.Configuration.AcceptableValueRange<float>(8f, 512f)));
            _store = new BoardLightStore(Path.Combine(Paths.ConfigPath, PluginName, "boards"), Logger);
            _lightSession = new Net.LightSyncSession(_store, Logger);
            _lightSync = new Net.LightPhotonSync(_lightSession, Logger);
            _editor = new LightEditor(_store, _lightingBackend, _shadowRefreshRate, _shadowResolution, _uiLanguage, _windowX, _windowY, Logger);
            _nativeRenderer = new NativeLightRenderer(() => _shadowDistance.Value, () => _lightDistance.Value);
            _loginBadge = new LoginModBadge(PluginName, Version, Logger);
            // Only NaN or infinity is replaced with the bound default; finite values are left as
            // they are.
            ValidateDistance(_shadowDistance);
            ValidateDistance(_lightDistance);
            Logger.LogInfo($"{PluginName} {Version} initialized. Open with {_menuKey.Value}.");
        }

        private static void ValidateDistance(BepInEx.Configuration.ConfigEntry<float> setting)
        {
            if (!float.IsFinite(setting.Value)) setting.Value = (float)setting.DefaultValue;
        }

        private void OnEnable()
        {
            // The binding is built at most once per enable, and only after Awake has bound
            // _menuKey. The suppress callback reads the editor at call time, not at creation.
            if (_menuKey is not null && _deleteBinding is null)
                _deleteBinding = new MenuDeleteBinding(_menuKey, () => _editor is { SuppressEscape: true }, Logger);
        }

        private void SetLightingBackend(LightingBackend backend)
        {
            // Calling with the current backend does nothing, so LateUpdate can request a backend
            // every frame.
            if (_activeBackend == backend) return;
            if (backend == LightingBackend.Native)
            {
                ReleaseCustomRenderer();
                _activeBackend = LightingBackend.Native;
                _retryCustomAt = 0f;
                Logger.LogInfo("Lighting backend: Native");
                return;
            }
            // While a retry is pending, Custom requests return early and Native stays active. For
            // example, a failure at t=100 sets the retry time to 130, so a request at t=120 is
            // ignored.
            if (Time.unscaledTime < _retryCustomAt) return;
            try
            {
                using var shaderStream = GetType().Assembly.GetManifestResourceStream("TSDynamicLights.assets.bundles.tsdynamiclights_shaders.bundle");
                if (shaderStream is null) throw new InvalidDataException("Embedded lighting shaders missing.");
                // The checked cast throws for streams longer than int.MaxValue, and the catch
                // below turns that into a Native fallback.
                var shaderData = new byte[checked((int)shaderStream.Length)];
                // Read may return fewer bytes than asked for, so the loop continues until the
                // buffer is full; a read of 0 means the stream ended early.
                for (int offset = 0; offset < shaderData.Length;)
                {
                    int read = shaderStream.Read(shaderData, offset, shaderData.Length - offset);
                    if (read == 0) throw new EndOfStreamException();
                    offset += read;
                }
                _bundle = AssetBundle.LoadFromMemory(shaderData);
                var shader = _bundle?.LoadAsset<Shader>("Assets/Shaders/DynamicLights.shader");
                // The renderer relies on at least four shader passes, so a shader that is missing,
                // unsupported or has fewer passes is treated as a failed load.
                if (shader == null || !shader.isSupported || shader.passCount < 4)
                    throw new InvalidDataException("Deferred lighting shader unavailable.");
                var cull = _bundle?.LoadAsset<ComputeShader>("Assets/Shaders/DynamicLightsCull.compute");
                // A missing compute shader is not fatal: the ShadowCache receives null for it.
                if (cull == null)
                    Logger.LogWarning("Custom board culling compute shader not found in bundle; falling back to TaleSpire culler.");
                _renderer = new LightRenderer(shader, () => _shadowDistance.Value, () => _lightDistance.Value);
                _shadows = new ShadowCache(_shadowResolution.Value, shader, cull, Logger);
                _activeBackend = LightingBackend.Custom;
                // Removes any native lights so the two backends never draw at the same time.
                _nativeRenderer.Clear();
                _retryCustomAt = 0f;
                Logger.LogInfo("Lighting backend: Custom");
            }
            catch (Exception exception)
            {
                // Releases whatever part of the custom setup was created before the exception.
                ReleaseCustomRenderer();
                _activeBackend = LightingBackend.Native;
                if (_retryCustomAt == 0f) Logger.LogWarning("Using Native until custom lighting recovers: " + exception.Message);
                _retryCustomAt = Time.unscaledTime + 30f;
            }
        }

        private void ReleaseCustomRenderer()
        {
            _renderer?.Dispose(); _renderer = null;
            _shadows?.Dispose(); _shadows = null;
            // Passing true also unloads the shader assets loaded from the bundle.
            if (_bundle != null) _bundle.Unload(true);
            _bundle = null;
        }

        private void LateUpdate()
        {
            if (_store is null) return;
            // The store tick is skipped while a gizmo is being dragged.
            if (!_editor.DraggingGizmo)
                _store.Tick();
            // A board counts as open only when the session, a valid board, its presentation and
            // the camera controller all exist.
            var boardOpen = BoardSessionManager.HasInstance && BoardSessionManager.InBoard
                && BoardSessionManager.CurrentBoardInfo.IsValid && BoardSessionManager.BoardPresentation is not null
                && Bounce.Singletons.SimpleSingletonBehaviour<CameraController>.HasInstance;
            Guid loadedBoard = boardOpen ? (Guid)BoardSessionManager.CurrentBoardInfo.Id.Value : Guid.Empty;
            bool storeLoaded = true;
            // Runs once per board change, including leaving a board (which gives Guid.Empty). It
            // resets the editor, detaches shadows from the old board and clears native lights.
            if (_requestedBoard != loadedBoard)
            {
                _requestedBoard = loadedBoard;
                _editor.OnBoardChanged();
                _shadows?.UseBoard(null);
                _nativeRenderer.Clear();
            }
            if (_boardId != loadedBoard)
            {
                // If the switch fails, storeLoaded stays false, so the camera is null for this
                // frame and nothing renders or edits against the wrong board.
                if (_store.SwitchBoard(loadedBoard)) _boardId = loadedBoard;
                else storeLoaded = false;
            }
            // No board / no camera: nothing of ours may edit tiles that were just torn down.
            var camera = boardOpen && storeLoaded ? CameraController.GetCamera() : null;
            // Sync gets Guid.Empty whenever there is no camera, which covers both no open board
            // and a store that is not yet loaded.
            _lightSync.Tick(camera != null ? loadedBoard : Guid.Empty, Time.unscaledTime, _editor.DraggingGizmo);
            // Editing needs a camera, a loaded and editable store, GM mode, and not following a
            // remote session.
            bool canEdit = camera != null && _store.CanEdit && Bounce.Singletons.SimpleSingletonBehaviour<LocalClient>.HasInstance
                && LocalClient.IsInGmMode && !_lightSession.Following;
            _editor.SetEditingAccess(canEdit, _lightSession.Remote?.Count);
            var key = _menuKey.Value;
            // The hotkey is ignored while typing. When the key is Delete, it toggles the editor
            // only once the binding reports Ready.
            if (Input.GetKeyDown(key) && !_editor.EditingText && !IsTextInputFocused()
                && (key != KeyCode.Delete || _deleteBinding is { Ready: true })) _editor.Toggle(camera != null);
            _editor.SetBoardAvailable(camera != null);
            _editor.SyncBlocker();
            // Skip TaleSpire's GUILayout root pass entirely while closed (we draw pure immediate-mode IMGUI).
            useGUILayout = _editor.IsOpen;
            // GMs edit; everyone else renders the synced set.
            IReadOnlyList<LightEntry> render = canEdit ? _store.Lights : _lightSession.Remote;
            bool custom = _lightingBackend.Value == LightingBackend.Custom;
            // Custom is used only when it is configured and the camera is in deferred shading on
            // hardware with compute shaders and instancing; otherwise Native is requested.
            bool customPath = camera != null && camera.actualRenderingPath == RenderingPath.DeferredShading
                && SystemInfo.supportsComputeShaders && SystemInfo.supportsInstancing;
            // The backend is only changed while a camera exists, so with no board the previous
            // backend keeps rendering with a null camera.
            if (camera != null)
                SetLightingBackend(custom && customPath ? LightingBackend.Custom : LightingBackend.Native);
            if (_activeBackend == LightingBackend.Native)
                _nativeRenderer.Render(camera, render);
            else if (_renderer is not null)
            {
                // _shadows is created and released together with _renderer, so it is set whenever
                // this branch runs.
                _shadows!.UseBoard(camera != null ? BoardSessionManager.BoardPresentation : null);
                _shadows.SetResolution(_shadowResolution.Value);
                _shadows.SetRefreshRate(_shadowRefreshRate.Value);
                _renderer.Render(camera, render, _shadows);
            }
            _editor.RendererStatus(camera, _renderer, _shadows, _nativeRenderer, _activeBackend == LightingBackend.Native);
        }

        /// <summary>
        /// Returns true if TaleSpire's input manager reports an active field, or if the selected UI
        /// object holds a focused Unity or TextMeshPro input field.
        /// </summary>
        private static bool IsTextInputFocused()
        {
            if (InputFieldManager.IsInputFieldActive()) return true;
            var selected = EventSystem.current?.currentSelectedGameObject;
            if (selected != null)
            {
                if (selected.GetComponent<InputField>()?.isFocused == true) return true;
                if (selected.GetComponent<TMPro.TMP_InputField>()?.isFocused == true) return true;
            }
            return false;
        }

        private void OnGUI()
        {
            if (_editor is not null && _editor.IsOpen)
                _editor.Draw();
        }

        private void OnApplicationFocus(bool focus)
        {
            if (!focus) _editor?.OnFocusLost();
        }

        private void OnDisable()
        {
            // Each cleanup step has its own try block, so one failure does not skip the steps
            // after it.
            try { _editor?.Close(); } catch (Exception exception) { Logger.LogWarning(exception.Message); }
            try { _store?.Flush(); } catch (Exception exception) { Logger.LogWarning(exception.Message); }
            try { _lightSync?.Dispose(); } catch (Exception exception) { Logger.LogWarning(exception.Message); }
            try { _deleteBinding?.Dispose(); } catch (Exception exception) { Logger.LogWarning(exception.Message); }
            _deleteBinding = null;
            useGUILayout = false;
            _retryCustomAt = 0f;
            try { _nativeRenderer?.Clear(); } catch { }
            try { ReleaseCustomRenderer(); } catch { }
            // A null backend makes the next LateUpdate after re-enabling set up the chosen backend
            // again from scratch.
            _activeBackend = null;
        }

        private void OnDestroy()
        {
            // The store is flushed again here, and the editor and login badge are disposed here,
            // which OnDisable does not do.
            try { _store?.Flush(); }
            catch (Exception exception) { Logger.LogWarning("Flush on destroy failed: " + exception.Message); }
            try { _lightSync?.Dispose(); } catch { }
            try { _editor?.Dispose(); } catch { }
            try { _deleteBinding?.Dispose(); } catch { }
            try { _loginBadge?.Dispose(); } catch { }
        }
    }
}
