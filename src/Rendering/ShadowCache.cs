/*
 * Keeps one cached shadow map per shadow-casting light and decides, on each Update, which light to
 * re-render: usually one, and at most two when refreshing at 60 per second without the camera
 * capture path. PrepareCandidates creates slots and sets their face masks and resolutions.
 * SelectNext ranks the slots whose maps are missing, dirty, displaced by torch motion or due for a
 * miniature refresh. ExecuteSlotCapture renders through BoardOccluderCapture and records what the
 * map now holds. Board edits, zone presentations and miniature movement only mark slots or faces
 * dirty, and Map hands finished textures to the renderer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Reactor.StateMachine;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace TSDynamicLights.Rendering
{
    /// <summary>
    /// Owns every texture it creates: slot cubes, miniature cubes and shared depth scratch. It also
    /// owns the camera object and the materials, and Dispose destroys them. Each texture is
    /// released with Release followed by Destroy.
    /// </summary>
    internal sealed class ShadowCache : IDisposable
    {
        /// <summary>
        /// ReleaseIdle frees any slot that PrepareCandidates has not stamped as used for this long.
        /// </summary>
        private const float IdleSeconds = 5.0f;
        /// <summary>
        /// Used for the wait before a whole-cache retry after a capture exception, and for the wait
        /// before a failed slot or miniature cube allocation is tried again.
        /// </summary>
        private const float AllocationRetrySeconds = 5.0f;
        /// <summary>
        /// Default spacing between miniature and torch refreshes of one slot. SetRefreshRate
        /// switches to 1/60 only when it is given exactly 60.
        /// </summary>
        private const double DefaultRefreshInterval = 1.0 / 30.0;
        private const float TorchCaptureDistanceSquared = 9.000001e-08f;
        /// <summary>
        /// Pixel budget for adding a second board capture in one frame. Example: a first capture of
        /// six faces at 512 costs 6*512*512 = 1,572,864. A second board capture of two faces at
        /// 1024 adds 2,097,152, for a total of 3,670,016, which is over budget, so the second
        /// capture is skipped.
        /// </summary>
        private const int MaxDualCapturePixelsPerFrame = 3145728;
        private int _resolution;
        private readonly Shader _lightingShader;
        private readonly ComputeShader _boardCullCompute;
        private readonly ManualLogSource _log;
        /// <summary>
        /// One slot per light, keyed by the LightEntry instance that the selection hands in.
        /// </summary>
        private readonly Dictionary<LightEntry, Slot> _slots = new Dictionary<LightEntry, Slot>();
        /// <summary>
        /// Depth scratch textures shared by all slots, one per resolution. Stays empty while the
        /// capture renders through the camera.
        /// </summary>
        private readonly Dictionary<int, RenderTexture> _sharedDepths = new Dictionary<int, RenderTexture>();
        /// <summary>
        /// Scratch list for ReleaseIdle, because a dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<LightEntry> _expired = new List<LightEntry>();
        /// <summary>
        /// Reused on every Update to pass the selected lights to MiniatureCasters without
        /// allocating a new list.
        /// </summary>
        private readonly List<LightEntry> _lightBuffer = new List<LightEntry>();
        private BoardPresentation _board;
        private BoardOccluderCapture _capture;
        private Camera _camera;
        private GameObject _cameraObject;
        private Material _occluder;
        private Material _floorMaterial;
        private int _occluderPass;
        private int _floorPass;
        private Mesh _floor;
        /// <summary>
        /// Read by reflection to learn whether board batch shadows are on. If the field is not
        /// found, GetField returns null and the batch state is never touched.
        /// </summary>
        private static readonly FieldInfo BatchShadows = typeof(SharedBatchRenderer).GetField("_shadowRenderingEnabled", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// While this is set, Map returns nothing and Update captures nothing until _retryAt
        /// passes.
        /// </summary>
        private bool _failed;
        private double _retryAt;
        /// <summary>
        /// int.MinValue means no revision has been seen yet, so the first reading only records the
        /// counter.
        /// </summary>
        private int _lastBoardRevision = int.MinValue;
        /// <summary>
        /// Time of the delayed second invalidation after a board edit. Zero means none is pending.
        /// </summary>
        private double _pendingBoardSettleAt;
        /// <summary>
        /// Limits allocation warnings from both cube allocation paths to one per retry period.
        /// </summary>
        private double _nextAllocationWarning;
        /// <summary>
        /// These delegates are created once in the constructor, so passing them every frame does
        /// not allocate a new delegate each call.
        /// </summary>
        private readonly Action<Bounds> _miniatureChanged;
        private readonly Func<int, RenderTexture> _getDepthDelegate;

        /// <summary>
        /// Per-light cache record holding the textures and the light parameters the map was
        /// captured with. Its face bitmasks track what is requested (NeededFaces), what has been
        /// rendered (CapturedFaces), which faces have stale miniatures (DirtyMiniatureFaces) and
        /// which hold miniature data (PopulatedMiniatureFaces).
        /// </summary>
        private sealed class Slot
        {
            public readonly LightEntry Owner;
            /// <summary>
            /// Handed to the capture so the miniature cube is allocated only when a capture
            /// actually needs it. The lambda reads the current time at each call.
            /// </summary>
            public readonly Func<RenderTexture> EnsureMini;
            /// <summary>
            /// Becomes positive after a failed miniature allocation. Once that time is reached,
            /// PrepareCandidates resets the miniature mask so the faces are captured again.
            /// </summary>
            public double MiniRetryAfter;
            public Slot(ShadowCache cache, LightEntry light)
            {
                Owner = light;
                EnsureMini = () => cache.TryEnsureMiniatureCube(this, UnityEngine.Time.unscaledTimeAsDouble);
            }
            public RenderTexture Cube;
            public RenderTexture MiniatureCube;
            public int SlotResolution, TargetResolution;
            public Vector3 Position, CaptureOrigin, Direction;
            public float Range, Angle;
            public LightKind Kind;
            public Bounds Influence;
            public bool Dirty;
            public int CapturedFaces;
            /// <summary>
            /// Default mask, used until PrepareCandidates computes the real one.
            /// </summary>
            public int NeededFaces = 63;
            public int DirtyMiniatureFaces;
            public int PopulatedMiniatureFaces;
            public bool Ready;
            public bool Torch;
            /// <summary>
            /// -1 means never captured, which sorts ahead of any real frame in SelectNext's
            /// oldest-first choice.
            /// </summary>
            public int LastCaptureFrame = -1;
            public int LastBoardCaptureFrame = -1;
            public double LastUsed;
            public double DowngradeCandidateSince;
            public double NextMiniatureCapture;
            public double NextTorchCapture;
            public double RetryAfter;

            /// <summary>
            /// Uses exact equality. Any change in position, range, torch flag or kind makes
            /// MapReady false until the slot is recaptured; for lights other than point lights, so
            /// does any change in direction or angle. Example: a point light moved by even a tiny
            /// amount no longer matches.
            /// </summary>
            public bool Matches(LightEntry light)
            {
                return Position == light.Position &&
                    Range == light.Range &&
                    Torch == light.IsTorch &&
                    Kind == light.Kind &&
                    (Kind == LightKind.Point || (Direction == light.Direction && Angle == light.Angle));
            }
        }

        /// <summary>
        /// Nothing is allocated here. GPU resources wait for EnsureResources and the first capture.
        /// </summary>
        public ShadowCache(int resolution, Shader lightingShader, ComputeShader boardCullCompute, ManualLogSource log)
        {
            _resolution = resolution;
            _lightingShader = lightingShader;
            _boardCullCompute = boardCullCompute;
            _log = log;
            _miniatureChanged = MiniatureChanged;
            _getDepthDelegate = GetSharedDepth;
        }

        public int Resolution { get { return _resolution; } }
        public bool Available { get { return !_failed; } }
        public MiniatureCasters Miniatures { get { return _minis; } }
        private double _refreshInterval = DefaultRefreshInterval;
        private readonly MiniatureCasters _minis = new MiniatureCasters();
        /// <summary>
        /// Only 60 selects the faster interval; any other value, including 0, falls back to the
        /// default. Ready slots have their pending deadlines shifted by the difference. Example:
        /// going from 30 to 60 gives delta = 1/60 − 1/30 ≈ −0.0167 s, so a miniature capture due at
        /// 10.000 becomes due at about 9.983.
        /// </summary>
        public void SetRefreshRate(int framesPerSecond)
        {
            double refreshInterval = framesPerSecond == 60
                ? 1.0 / 60.0
                : DefaultRefreshInterval;
            if (refreshInterval == _refreshInterval) return;

            double delta = refreshInterval - _refreshInterval;
            _refreshInterval = refreshInterval;
            foreach (Slot entry in _slots.Values)
            {
                if (!entry.Ready) continue;
                entry.NextMiniatureCapture += delta;
                if (entry.Torch) entry.NextTorchCapture += delta;
            }
        }

        /// <summary>
        /// A resolution change discards all slots and depth scratch and clears the failure state,
        /// so every map is recaptured at the new size.
        /// </summary>
        public void SetResolution(int resolution)
        {
            if (_resolution == resolution) return;
            _resolution = resolution;
            _failed = false;
            _nextAllocationWarning = 0.0;
            ClearSlots();
            ReleaseSharedDepths();
        }

        /// <summary>
        /// Passing the same instance returns early. Otherwise the old board's zone event is
        /// unsubscribed and the capture object is disposed; EnsureResources recreates it later. All
        /// per-board state is reset before the new board is subscribed.
        /// </summary>
        public void UseBoard(BoardPresentation board)
        {
            if (ReferenceEquals(_board, board)) return;
            if (_board != null) _board.OnZoneHasPresented -= ZoneChanged;
            if (_capture != null) _capture.Dispose();
            _capture = null;

            _board = board;
            _failed = false;
            _lastBoardRevision = int.MinValue;
            _pendingBoardSettleAt = 0.0;
            _nextAllocationWarning = 0.0;
            ClearSlots();
            ReleaseSharedDepths();
            if (_board != null) _board.OnZoneHasPresented += ZoneChanged;
        }

        /// <summary>
        /// Runs once per frame and performs at most one capture, plus an optional second one that
        /// is not a required board capture and fits the pixel budget. Any exception from allocation
        /// or capture drops all maps and pauses capture for AllocationRetrySeconds.
        /// </summary>
        public void Update(Camera mainCamera, Plane[] cameraPlanes, IReadOnlyList<ShadowCandidate> selected, Material miniatureMaterial)
        {
            if (_board == null) return;

            double now = Time.unscaledTimeAsDouble;
            // Once the pause ends, everything still cached is marked dirty so it is recaptured
            // before use.
            if (_failed && now >= _retryAt)
            {
                _failed = false;
                InvalidateAllSlots();
            }
            // Board revisions are tracked only while there is something to invalidate.
            if (selected.Count != 0 || _slots.Count != 0) CheckBoardEdits(now);

            Slot target = null;
            bool refreshBoard = false;
            int facesToRender = 0;
            // Without the compute shader, capture needs both CameraController and
            // ViewPointManager. EnsureResources reads ViewPointManager.Instance when custom
            // culling is unavailable.
            bool canCaptureBoard = !_failed && selected.Count != 0 &&
                (_boardCullCompute != null ||
                 (CameraController.HasInstance && ViewPointManager.HasInstance));
            if (canCaptureBoard)
            {
                _lightBuffer.Clear();
                for (int i = 0; i < selected.Count; i++) _lightBuffer.Add(selected[i].Light);
                // MiniatureCasters receives MiniatureChanged, which marks faces dirty on ready
                // slots whose influence the changed bounds touch.
                _minis.Update(_lightBuffer, _miniatureChanged, now, _refreshInterval);

                PrepareCandidates(mainCamera, cameraPlanes, selected, now);
                target = SelectNext(selected, now, true, out refreshBoard, out facesToRender);
            }

            // Runs even when nothing could be captured, so slots that PrepareCandidates did not
            // stamp still expire after IdleSeconds.
            ReleaseIdle(now);
            if (target == null) return;

            try
            {
                EnsureResources();
                // A failed cube allocation sets only that slot's RetryAfter and skips the frame;
                // it does not set the global failure state.
                if (!TryEnsureBoardCube(target, now)) return;
                int capturedPixels = ExecuteSlotCapture(target, now,
                    refreshBoard, facesToRender, miniatureMaterial);

                // The second capture is tried only at the faster refresh rate and only when
                // capture does not go through the camera. Passing false excludes slots that need a
                // board capture, and slots captured this frame are skipped, so this picks a
                // different slot.
                if (!_capture.UsesCamera && _refreshInterval < DefaultRefreshInterval)
                {
                    bool dynamicRefreshBoard;
                    int dynamicFaces;
                    Slot dynamicTarget = SelectNext(selected, now, false,
                        out dynamicRefreshBoard, out dynamicFaces);
                    if (dynamicTarget != null)
                    {
                        int dynamicResolution = dynamicTarget.TargetResolution > 0 ?
                            dynamicTarget.TargetResolution : _resolution;
                        // Miniature-only refreshes cost nothing against the budget. Board
                        // refreshes cost the number of faces times the resolution squared.
                        int dynamicPixels = dynamicRefreshBoard ?
                            CountBits(dynamicFaces) * dynamicResolution * dynamicResolution : 0;
                        if (!dynamicRefreshBoard ||
                            capturedPixels + dynamicPixels <= MaxDualCapturePixelsPerFrame)
                        {
                            // Allocation for the second slot can fail on its own, and that only
                            // sets the second slot's retry wait.
                            if (TryEnsureBoardCube(dynamicTarget, now))
                                ExecuteSlotCapture(dynamicTarget, now,
                                    dynamicRefreshBoard, dynamicFaces, miniatureMaterial);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every map is dropped, so Map returns null until capture resumes and slots are
                // rebuilt.
                _failed = true;
                _retryAt = now + AllocationRetrySeconds;
                ClearSlots();
                ReleaseSharedDepths();
                _log.LogWarning("Dynamic Lights will retry shadow capture: " + ex);
            }
        }

        /// <summary>
        /// For each enabled light that casts shadows, finds or creates its slot, stamps it as used,
        /// and works out which faces it needs and at which resolution. SelectNext reads these
        /// values afterwards.
        /// </summary>
        private void PrepareCandidates(Camera mainCamera, Plane[] cameraPlanes,
            IReadOnlyList<ShadowCandidate> selected, double now)
        {
            for (int i = 0; i < selected.Count; i++)
            {
                LightEntry light = selected[i].Light;
                if (!light.Enabled || light.Shadows == ShadowMode.Off) continue;

                Slot slot;
                if (!_slots.TryGetValue(light, out slot))
                {
                    slot = new Slot(this, light);
                    _slots.Add(light, slot);
                }
                slot.LastUsed = now;
                // Never publish a colour map without its miniature companion.
                if ((slot.PopulatedMiniatureFaces != 0 &&
                     (slot.MiniatureCube == null || !slot.MiniatureCube.IsCreated())) ||
                    (slot.MiniRetryAfter > 0.0 && now >= slot.MiniRetryAfter))
                {
                    // Either the populated miniature faces have lost their texture, or a failed
                    // allocation's wait is over. Clearing the mask and marking every captured
                    // face's miniatures dirty makes them render again.
                    slot.PopulatedMiniatureFaces = 0;
                    slot.DirtyMiniatureFaces |= slot.CapturedFaces;
                    slot.MiniRetryAfter = 0.0;
                }

                // A ready, matching non-torch slot culls from its stored origin. Torches and
                // unmatched slots use the light's current position, including any flicker offset.
                Vector3 cullOrigin = slot.Ready && slot.Matches(light) && !light.IsTorch ?
                    slot.CaptureOrigin : TorchOrigin(light, now);
                int visible = LightVolume.VisibleShadowFaces(cameraPlanes, light, cullOrigin);
                // When no face is visible to the camera, the light's full shadow face set is
                // requested instead of nothing.
                slot.NeededFaces = visible != 0 ? visible : LightVolume.ShadowFaces(light);

                // Zero means there is no live texture, so the downgrade delay below does not
                // apply.
                int current = slot.Cube != null && slot.Cube.IsCreated() ? slot.SlotResolution : 0;
                int target = LightVolume.SelectShadowResolution(light, mainCamera,
                    selected[i].ViewportRect, _resolution, current, true);
                // Downgrades wait half a second. Example: current 1024 and target 512, first seen
                // at 10.0. At 10.3 the target stays 1024, and from 10.5 on 512 is used. Any frame
                // without a downgrade resets the timer.
                if (current > 0 && target < current)
                {
                    if (slot.DowngradeCandidateSince <= 0.0) slot.DowngradeCandidateSince = now;
                    if (now - slot.DowngradeCandidateSince < 0.5) target = current;
                }
                else slot.DowngradeCandidateSince = 0.0;

                slot.TargetResolution = target;
            }
        }

        /// <summary>
        /// Renders one slot through the capture object, either the board plus miniatures or the
        /// miniatures alone. It then records the light parameters the map now reflects, so Matches
        /// and MapReady hold. Returns the board pixel count that Update's budget uses, or zero for
        /// a miniature-only refresh.
        /// </summary>
        private int ExecuteSlotCapture(Slot slot, double now,
            bool refreshBoard, int facesToRender, Material miniatureMaterial)
        {
            LightEntry light = slot.Owner;
            // True when the faces to render are absent from a valid, clean map at the right
            // resolution, so they are only added. The map keeps its old origin so the new faces
            // line up with the ones already there.
            bool refreshOnlyDirtyBoard = refreshBoard && slot.Ready && !slot.Dirty &&
                slot.Matches(light) && slot.Cube != null &&
                slot.SlotResolution == slot.TargetResolution &&
                (facesToRender & slot.CapturedFaces) == 0;
            // Miniature-only refreshes and fill-ins reuse the stored origin. A full board capture
            // takes the torch's current flickered position.
            Vector3 captureOrigin = refreshBoard ? (refreshOnlyDirtyBoard ?
                slot.CaptureOrigin : TorchOrigin(light, now)) : slot.CaptureOrigin;

            // The captured range is padded beyond the light's range, more for torches than for
            // other lights.
            float capturedRange = light.Range + (light.IsTorch ? 0.27f : 0.05f);
            _camera.farClipPlane = capturedRange;
            // The shader derives the cleared depth from this far-plane quadratic.
            _camera.backgroundColor = new Color(
                3.0f * capturedRange * capturedRange + 1.0f, 0.0f, 0.0f, 0.0f);
            bool builtinFallback = _capture.UsesCamera;
            bool wasShadowBatchEnabled;
            if (builtinFallback)
            {
                wasShadowBatchEnabled = BatchShadows?.GetValue(null) is true;
            }
            else wasShadowBatchEnabled = false;
            // Saved here and restored in the finally block, so the visible frame keeps its shadow
            // distance even if capture throws.
            float previousShadowDistance = builtinFallback ? QualitySettings.shadowDistance : 0.0f;
            int miniatureFaces;
            try
            {
                // The board-batch static is a global. Disable only the fallback
                // camera's shadow-map submission, not the visible frame's scene.
                if (wasShadowBatchEnabled)
                    SharedBatchRenderer.SetBatchShadowRenderingState(false);
                if (builtinFallback) QualitySettings.shadowDistance = 0.0f;
                miniatureFaces = refreshBoard ? _capture.Capture(_board, _camera, light,
                    captureOrigin, facesToRender, slot.Cube,
                    GetSharedDepth(slot.SlotResolution),
                    _occluder, _occluderPass, _floor, _floorMaterial, _floorPass,
                    _minis, miniatureMaterial, slot.EnsureMini, _getDepthDelegate) :
                    _capture.RefreshMiniatures(_camera, light, captureOrigin,
                        facesToRender, _minis, miniatureMaterial, slot.EnsureMini, _getDepthDelegate);
                // A miniature-only refresh or a fill-in clears the rendered faces' bits and ORs in
                // the capture's result. A full capture replaces the mask with the capture's
                // result.
                slot.PopulatedMiniatureFaces = !refreshBoard || refreshOnlyDirtyBoard ?
                    slot.PopulatedMiniatureFaces & ~facesToRender | miniatureFaces : miniatureFaces;
            }
            finally
            {
                if (builtinFallback) QualitySettings.shadowDistance = previousShadowDistance;
                if (wasShadowBatchEnabled) SharedBatchRenderer.SetBatchShadowRenderingState(true);
            }

            // Recorded only after the capture returns. If capture throws, these fields keep their
            // old values and Update's exception path drops every slot.
            slot.Position = light.Position;
            slot.CaptureOrigin = captureOrigin;
            slot.Range = light.Range;
            slot.Direction = light.Direction;
            slot.Angle = light.Angle;
            slot.Kind = light.Kind;
            slot.Influence = LightVolume.Bounds(light, captureOrigin);
            // Widening torch influence by 0.44 enlarges the area in which MiniatureChanged and
            // ZoneChanged mark this slot dirty.
            if (light.IsTorch) slot.Influence.Expand(0.44f);
            slot.Torch = light.IsTorch;
            slot.LastCaptureFrame = Time.frameCount;
            if (refreshBoard)
            {
                slot.Dirty = false;
                slot.DirtyMiniatureFaces &= ~facesToRender;
                slot.CapturedFaces = refreshOnlyDirtyBoard ?
                    slot.CapturedFaces | facesToRender : facesToRender;
                slot.LastBoardCaptureFrame = slot.LastCaptureFrame;
                // A fill-in keeps the old origin, so the torch deadline is left alone and
                // TorchMoved can still fire.
                if (!refreshOnlyDirtyBoard) slot.NextTorchCapture =
                    AdvanceDeadline(slot.NextTorchCapture, now, _refreshInterval);
                slot.NextMiniatureCapture =
                    AdvanceDeadline(slot.NextMiniatureCapture, now, _refreshInterval);
            }
            else
            {
                slot.DirtyMiniatureFaces &= ~facesToRender;
                slot.NextMiniatureCapture =
                    AdvanceDeadline(slot.NextMiniatureCapture, now, _refreshInterval);
            }
            slot.Ready = true;
            // Example: three faces at 512 returns 3*512*512 = 786,432.
            return refreshBoard ?
                CountBits(facesToRender) * slot.SlotResolution * slot.SlotResolution : 0;
        }

        /// <summary>
        /// Returns the slot's board map and origin only when no failure is pending and the slot
        /// matches the light exactly; otherwise it returns null with zeroed outputs. The miniature
        /// map comes back only with a live texture and a non-zero populated mask, so callers can
        /// test either output.
        /// </summary>
        public RenderTexture Map(LightEntry light, out Vector3 origin,
            out RenderTexture miniatureMap, out int miniatureFaceMask)
        {
            Slot slot;
            if (!_failed && _slots.TryGetValue(light, out slot) && MapReady(slot, light))
            {
                origin = slot.CaptureOrigin;
                miniatureFaceMask = slot.MiniatureCube != null && slot.MiniatureCube.IsCreated() ?
                    slot.PopulatedMiniatureFaces : 0;
                miniatureMap = miniatureFaceMask != 0 ? slot.MiniatureCube : null;
                return slot.Cube;
            }
            origin = default(Vector3);
            miniatureMap = null;
            miniatureFaceMask = 0;
            return null;
        }

        /// <summary>
        /// Picks one slot in priority order. First comes a slot needing a full or missing-face
        /// board capture, oldest board capture first. Next is a torch whose flicker moved it, and
        /// last a slot whose dirty miniature faces are due. Slots waiting out an allocation retry
        /// are skipped. Returns null, with refreshBoard false, when nothing qualifies.
        /// </summary>
        private Slot SelectNext(IReadOnlyList<ShadowCandidate> selected, double now, bool includeRequired,
            out bool refreshBoard, out int facesToRender)
        {
            Slot required = null;
            int requiredFaces = 0;
            Slot miniatureTarget = null;
            int miniatureFaces = 0;
            Slot torchTarget = null;
            int torchFaces = 0;
            for (int i = 0; i < selected.Count; i++)
            {
                LightEntry light = selected[i].Light;
                Slot slot;
                if (!light.Enabled || light.Shadows == ShadowMode.Off ||
                    !_slots.TryGetValue(light, out slot) || now < slot.RetryAfter) continue;

                bool mapReady = MapReady(slot, light);
                bool resolutionChanged = mapReady && slot.TargetResolution > 0 &&
                    slot.SlotResolution != slot.TargetResolution;
                int missingFaces = mapReady && !slot.Dirty && !resolutionChanged ?
                    slot.NeededFaces & ~slot.CapturedFaces : 0;
                // Also catches a map that still holds its old resolution after PrepareCandidates
                // chose a new one.
                if (!mapReady || slot.Dirty || resolutionChanged || missingFaces != 0)
                {
                    if (includeRequired && (required == null ||
                                            slot.LastBoardCaptureFrame < required.LastBoardCaptureFrame))
                    {
                        required = slot;
                        // Only the missing faces are rendered, unless the torch has moved; then
                        // all needed faces are redone so they share one origin.
                        requiredFaces = missingFaces != 0 &&
                            (!light.IsTorch || !TorchMoved(slot, light, now)) ?
                            missingFaces : slot.NeededFaces;
                    }
                    continue;
                }
                // Slots already captured this frame are left for later frames, which keeps
                // Update's second pick on a different slot.
                if (slot.LastCaptureFrame == Time.frameCount) continue;
                // Only dirty miniature faces the camera currently needs are refreshed. Other dirty
                // faces stay marked.
                int dueMiniatureFaces = slot.DirtyMiniatureFaces & slot.NeededFaces;
                if (dueMiniatureFaces != 0 && Due(now, slot.NextMiniatureCapture) &&
                    (miniatureTarget == null ||
                     slot.LastCaptureFrame < miniatureTarget.LastCaptureFrame))
                {
                    miniatureTarget = slot;
                    miniatureFaces = dueMiniatureFaces;
                }

                // Fast torch motion refreshes orientation-defined board faces
                // without re-rendering expensive static/world miniature faces.
                if ((torchTarget == null ||
                     slot.LastBoardCaptureFrame < torchTarget.LastBoardCaptureFrame) &&
                    TorchMoved(slot, light, now))
                {
                    torchTarget = slot;
                    torchFaces = slot.NeededFaces;
                }
            }
            if (required != null)
            {
                refreshBoard = true;
                facesToRender = requiredFaces;
                return required;
            }
            // The torch wins ties, and wins whenever its last board capture is no newer than the
            // miniature target's last capture. Example: torch board frame 100 against miniature
            // frame 105 picks the torch; torch 110 against 105 picks the miniature.
            if (torchTarget != null && (miniatureTarget == null ||
                torchTarget.LastBoardCaptureFrame <= miniatureTarget.LastCaptureFrame))
            {
                refreshBoard = true;
                facesToRender = torchFaces;
                return torchTarget;
            }
            refreshBoard = false;
            facesToRender = miniatureFaces;
            return miniatureTarget;
        }

        /// <summary>
        /// Counts set bits by shifting right one bit at a time. Example: 0b101101 takes six
        /// iterations and returns 4.
        /// </summary>
        private static int CountBits(int mask)
        {
            int count = 0;
            while (mask != 0)
            {
                count += mask & 1;
                mask >>= 1;
            }
            return count;
        }

        /// <summary>
        /// The 1e-6 tolerance lets a deadline built by repeated additions count as reached despite
        /// rounding.
        /// </summary>
        private static bool Due(double now, double deadline)
        {
            return now + 0.000001 >= deadline;
        }

        /// <summary>
        /// Keeps a steady cadence when a deadline was only just passed, but restarts from now after
        /// a long gap instead of catching up. Example with interval 1/30 ≈ 0.0333: deadline 10.0
        /// and now 10.01 gives 10.0333; now 10.1 gives 10.1333. A zero deadline always gives now
        /// plus the interval.
        /// </summary>
        private static double AdvanceDeadline(double deadline, double now, double interval)
        {
            if (deadline > 0.0 && Due(now, deadline) && now - deadline < interval)
                return deadline + interval;
            return now + interval;
        }

        /// <summary>
        /// Lights that are not torches always use their position. Torches add a motion offset keyed
        /// by the light's Id and the time.
        /// </summary>
        private static Vector3 TorchOrigin(LightEntry light, double now)
        {
            return light.IsTorch ?
                light.Position + light.Motion.GetOffset(light.Id, (float)now) :
                light.Position;
        }

        /// <summary>
        /// True only for a torch whose refresh is due and whose current flicker origin is at least
        /// the threshold distance from the captured origin.
        /// </summary>
        private static bool TorchMoved(Slot slot, LightEntry light, double now)
        {
            return light.IsTorch && Due(now, slot.NextTorchCapture) &&
                (TorchOrigin(light, now) - slot.CaptureOrigin).sqrMagnitude >=
                TorchCaptureDistanceSquared;
        }

        /// <summary>
        /// The readiness test that Map and SelectNext share. A texture that is no longer created
        /// counts as not ready.
        /// </summary>
        private static bool MapReady(Slot slot, LightEntry light)
        {
            return slot.Ready && slot.Cube != null && slot.Cube.IsCreated() && slot.Matches(light);
        }

        /// <summary>
        /// Frees slots whose light is disabled, has shadows off, or has gone unused for
        /// IdleSeconds. When this empties the cache, the capture state, miniature casters and depth
        /// scratch are released too.
        /// </summary>
        private void ReleaseIdle(double now)
        {
            _expired.Clear();
            foreach (KeyValuePair<LightEntry, Slot> entry in _slots)
            {
                LightEntry light = entry.Key;
                Slot slot = entry.Value;
                if (!light.Enabled || light.Shadows == ShadowMode.Off || now - slot.LastUsed >= IdleSeconds)
                {
                    ReleaseSlotTextures(slot);
                    if (_capture != null) _capture.Release(light);
                    _expired.Add(light);
                }
            }
            for (int i = 0; i < _expired.Count; i++) _slots.Remove(_expired[i]);
            // Checking _expired keeps this block from running again every frame while the cache is
            // already empty.
            if (_slots.Count == 0 && _expired.Count != 0)
            {
                if (_capture != null) _capture.Clear();
                _minis.Dispose(); _lightBuffer.Clear(); ReleaseSharedDepths();
            }
        }

        /// <summary>
        /// Releases every slot's textures and per-light state, but not the shared depth scratch;
        /// callers release that separately.
        /// </summary>
        private void ClearSlots()
        {
            foreach (Slot slot in _slots.Values) ReleaseSlotTextures(slot);
            if (_capture != null) _capture.Clear();
            _slots.Clear();
            _minis.Dispose();
            _lightBuffer.Clear();
            _expired.Clear();
        }

        /// <summary>
        /// Resets the readiness state as well as releasing the textures, so MapReady fails even
        /// while the slot object is still referenced.
        /// </summary>
        private static void ReleaseSlotTextures(Slot slot)
        {
            slot.Ready = false;
            slot.CapturedFaces = 0;
            slot.PopulatedMiniatureFaces = 0;
            slot.SlotResolution = 0;
            if (slot.Cube != null)
            {
                slot.Cube.Release();
                UnityEngine.Object.Destroy(slot.Cube);
                slot.Cube = null;
            }
            if (slot.MiniatureCube != null)
            {
                slot.MiniatureCube.Release();
                UnityEngine.Object.Destroy(slot.MiniatureCube);
                slot.MiniatureCube = null;
            }
        }

        private void ReleaseSharedDepths()
        {
            foreach (RenderTexture depth in _sharedDepths.Values)
            {
                if (depth != null) { depth.Release(); UnityEngine.Object.Destroy(depth); }
            }
            _sharedDepths.Clear();
        }

        /// <summary>
        /// Returns null on the camera path. Otherwise returns the cached scratch for this
        /// resolution, recreating it when the texture is no longer created.
        /// </summary>
        private RenderTexture GetSharedDepth(int resolution)
        {
            if (_capture != null && _capture.UsesCamera) return null;
            RenderTexture depth;
            if (_sharedDepths.TryGetValue(resolution, out depth) &&
                depth != null && depth.IsCreated()) return depth;
            if (depth != null)
            {
                depth.Release();
                UnityEngine.Object.Destroy(depth);
                _sharedDepths.Remove(resolution);
            }
            // The last CreateCube argument is its flat flag. The scratch is therefore a 2D texture
            // when copying between different texture types is supported, and a cube otherwise.
            bool canCopyDepth = (SystemInfo.copyTextureSupport & CopyTextureSupport.DifferentTypes) != 0;
            depth = CreateCube(resolution, true,
                "Dynamic Lights shared capture scratch " + resolution, canCopyDepth);
            _sharedDepths[resolution] = depth;
            return depth;
        }

        /// <summary>
        /// Keeps the current cube when it exists at the wanted size. Otherwise it discards that
        /// cube, along with a miniature cube whose width differs from the capped size, and
        /// allocates a new one. On failure it sets RetryAfter so SelectNext skips the slot, and
        /// logs at most once per retry period.
        /// </summary>
        private bool TryEnsureBoardCube(Slot slot, double now)
        {
            int resolution = slot.TargetResolution > 0 ? slot.TargetResolution : _resolution;
            if (slot.Cube != null && slot.Cube.IsCreated() && slot.SlotResolution == resolution)
                return true;

            // Miniature cubes are capped at 512. Example: 1024 gives 512, while 256 stays 256.
            int miniatureResolution = Mathf.Min(resolution, 512);
            if (slot.MiniatureCube != null && slot.MiniatureCube.width != miniatureResolution)
            {
                slot.MiniatureCube.Release();
                UnityEngine.Object.Destroy(slot.MiniatureCube);
                slot.MiniatureCube = null;
                slot.PopulatedMiniatureFaces = 0;
            }
            if (slot.Cube != null)
            {
                slot.Cube.Release();
                UnityEngine.Object.Destroy(slot.Cube);
                slot.Cube = null;
            }
            // The slot stays not ready until a capture fills the new cube.
            slot.Ready = false;
            slot.CapturedFaces = 0;
            slot.SlotResolution = 0;
            try
            {
                bool flat = _capture != null && _capture.UsesCamera;
                slot.Cube = CreateCube(resolution, flat, "Dynamic Lights board shadow map");
                slot.SlotResolution = resolution;
                slot.RetryAfter = 0.0;
                return true;
            }
            catch (Exception ex)
            {
                slot.RetryAfter = now + AllocationRetrySeconds;
                if (now >= _nextAllocationWarning)
                {
                    _log.LogWarning("Dynamic Lights could not allocate a shadow map: " + ex.Message);
                    _nextAllocationWarning = slot.RetryAfter;
                }
                return false;
            }
        }
        /// <summary>
        /// Called through the slot's EnsureMini delegate. Reuses a live cube of the capped size;
        /// otherwise it reallocates and clears the populated mask, because the new texture holds
        /// nothing yet. Returns null while a previous failure's wait is running or when allocation
        /// fails.
        /// </summary>
        private RenderTexture TryEnsureMiniatureCube(Slot slot, double now)
        {
            if (now < slot.MiniRetryAfter) return null;
            int resolution = Mathf.Min(slot.SlotResolution > 0 ? slot.SlotResolution : _resolution, 512);
            if (slot.MiniatureCube != null && slot.MiniatureCube.IsCreated() &&
                slot.MiniatureCube.width == resolution) return slot.MiniatureCube;
            if (slot.MiniatureCube != null) { slot.MiniatureCube.Release(); UnityEngine.Object.Destroy(slot.MiniatureCube); slot.MiniatureCube = null; }
            try
            {
                bool flat = _capture != null && _capture.UsesCamera;
                slot.PopulatedMiniatureFaces = 0;
                slot.MiniatureCube = CreateCube(resolution, flat,
                    "Dynamic Lights miniature shadow map");
                return slot.MiniatureCube;
            }
            catch (Exception ex)
            {
                slot.MiniRetryAfter = now + AllocationRetrySeconds;
                if (now >= _nextAllocationWarning)
                {
                    _log.LogWarning("Dynamic Lights could not allocate miniature shadow map: " + ex.Message);
                    _nextAllocationWarning = now + AllocationRetrySeconds;
                }
                return null;
            }
        }

        /// <summary>
        /// On each ready slot whose influence the changed bounds touch, marks dirty the faces that
        /// see those bounds from the capture origin.
        /// </summary>
        private void MiniatureChanged(Bounds bounds)
        {
            foreach (Slot slot in _slots.Values)
            {
                if (!slot.Ready || !bounds.Intersects(slot.Influence)) continue;
                slot.DirtyMiniatureFaces |= CubemapFaceCommands.IntersectingFaces(
                    bounds, slot.CaptureOrigin, 63);
            }
        }

        /// <summary>
        /// A change in the board's sync counter marks every map dirty at once and again 0.65 s
        /// later, so captures taken while the edit settles are replaced. Each further change pushes
        /// the second pass back.
        /// </summary>
        private void CheckBoardEdits(double now)
        {
            DataModel.Board board = BoardSessionManager.HasInstance ? BoardSessionManager.Board : null;
            if (board != null)
            {
                int revision = board.SyncworthyGameEventsCounter;
                if (_lastBoardRevision != int.MinValue && revision != _lastBoardRevision)
                {
                    InvalidateAllSlots();
                    _pendingBoardSettleAt = now + 0.65;
                }
                _lastBoardRevision = revision;
            }
            if (_pendingBoardSettleAt > 0.0 && now >= _pendingBoardSettleAt)
            {
                _pendingBoardSettleAt = 0.0;
                InvalidateAllSlots();
            }
        }

        /// <summary>
        /// Slots that are not yet ready need no flag, because SelectNext already treats them as
        /// required.
        /// </summary>
        private void InvalidateAllSlots()
        {
            if (_capture != null) _capture.InvalidateAll();
            foreach (Slot slot in _slots.Values) if (slot.Ready) slot.Dirty = true;
        }

        /// <summary>
        /// Zone presentation handler. Invalidates the capture's data inside the zone bounds and
        /// marks dirty only the ready slots whose influence overlaps those bounds.
        /// </summary>
        private void ZoneChanged(ZonePresentation zone)
        {
            Bounds changed = zone.ZoneBoundsWithOverlap;
            if (_capture != null) _capture.InvalidateZone(changed);
            foreach (Slot slot in _slots.Values)
                if (slot.Ready && changed.Intersects(slot.Influence)) slot.Dirty = true;
        }

        /// <summary>
        /// Creates the capture object when first needed, and the camera, materials and floor mesh
        /// only once. The custom-cull path uses one material for occluders and floor with different
        /// passes. The other path uses two materials built from ViewPointManager's shaders.
        /// </summary>
        private void EnsureResources()
        {
            if (_capture == null)
                _capture = new BoardOccluderCapture(_board, _boardCullCompute,
                    CameraController.HasInstance ? CameraController.Instance.CullingComputeShader : null);
            if (_camera != null) return;

            if (_capture.UsesCustomCull && _lightingShader != null)
            {
                _occluder = new Material(_lightingShader);
                _occluderPass = BoardOccluderCapture.PassBoardDepth;
                _floorMaterial = _occluder;
                _floorPass = 1;
            }
            else
            {
                ViewPointManager viewPoint = ViewPointManager.Instance;
                _occluder = new Material(viewPoint.TilePropOccluderShader)
                    { enableInstancing = true };
                _occluderPass = 0;
                _floorMaterial = new Material(viewPoint.StandardOccluderShader);
                _floorPass = 0;
            }

            _cameraObject = new GameObject("Dynamic Lights shadow camera");
            _cameraObject.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_cameraObject);
            _cameraObject.SetActive(false);
            // The camera stays disabled so Unity never renders it on its own. A 90-degree square
            // frustum covers exactly one cube face.
            _camera = _cameraObject.AddComponent<Camera>();
            _camera.enabled = false;
            _camera.aspect = 1.0f;
            _camera.fieldOfView = 90.0f;
            _camera.nearClipPlane = 0.035f;
            _camera.cullingMask = 128;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.renderingPath = RenderingPath.Forward;
            _camera.allowMSAA = false;
            _camera.allowHDR = true;

            // Only the primitive's mesh is kept; the temporary object is destroyed.
            GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            primitive.SetActive(false);
            _floor = primitive.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(primitive);
        }

        /// <summary>
        /// Allocates a single-channel 32-bit float target, falling back to two channels when R32
        /// cannot be both rendered and sampled. If Create or the clear fails, the texture is
        /// destroyed and the exception rethrown, so callers never hold a half-made texture.
        /// </summary>
        private static RenderTexture CreateCube(int resolution, bool withDepth, string name,
            bool flat = false)
        {
            GraphicsFormat format = SystemInfo.IsFormatSupported(GraphicsFormat.R32_SFloat,
                FormatUsage.Render) && SystemInfo.IsFormatSupported(GraphicsFormat.R32_SFloat,
                    FormatUsage.Sample)
                ? GraphicsFormat.R32_SFloat
                : GraphicsFormat.R32G32_SFloat;
            RenderTexture texture = new RenderTexture(resolution, resolution,
                withDepth ? 24 : 0, format, 0);
            texture.name = name;
            texture.dimension = flat ?
                UnityEngine.Rendering.TextureDimension.Tex2D :
                UnityEngine.Rendering.TextureDimension.Cube;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.useMipMap = false;
            texture.autoGenerateMips = false;
            try
            {
                if (!texture.Create()) throw new InvalidOperationException(
                    "Could not allocate a shadow cubemap.");
                // 2D textures for the camera path skip the per-face clear.
                if (flat) return texture;

                // Establish finite far-plane depth and zero emission everywhere.
                RenderTexture previous = RenderTexture.active;
                try
                {
                    Color clear = new Color(65536.0f * 3.0f + 1.0f, 0.0f, 0.0f, 0.0f);
                    for (int face = 0; face < CubemapFaceCommands.CubeFaceCount; face++)
                    {
                        Graphics.SetRenderTarget(texture, 0, (CubemapFace)face);
                        GL.Clear(withDepth, true, clear);
                    }
                }
                finally { RenderTexture.active = previous; }
                return texture;
            }
            catch
            {
                UnityEngine.Object.Destroy(texture);
                throw;
            }
        }

        /// <summary>
        /// Detaching the board also clears the slots and depth scratch. The floor material is
        /// destroyed separately only when it is not the shared occluder material, so it is never
        /// destroyed twice.
        /// </summary>
        public void Dispose()
        {
            if (_board != null) UseBoard(null);
            else { ClearSlots(); ReleaseSharedDepths(); }
            if (_cameraObject != null) UnityEngine.Object.Destroy(_cameraObject);
            if (_floorMaterial != null && !ReferenceEquals(_floorMaterial, _occluder))
                UnityEngine.Object.Destroy(_floorMaterial);
            if (_occluder != null) UnityEngine.Object.Destroy(_occluder);
        }
    }
}
