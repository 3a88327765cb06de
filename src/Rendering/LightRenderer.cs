/*
 * Adds deferred dynamic lights to one camera in two stages each frame. Render culls and weights
 * the lights, picks shadow candidates, updates the shadow cache and attaches a command buffer at
 * the camera's AfterFinalPass event. The Camera.onPreRender hook then refills that buffer for the
 * attached camera. It re-culls if the matrices changed, fetches each light's shadow maps and
 * optionally draws a miniature receiver mask. It then issues one procedural draw per light. The
 * two stages share the prepared-light list, the frustum planes and the stored matrices and frame
 * number.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TSDynamicLights.Rendering
{
    /// <summary>
    /// Draws the visible dynamic lights into the attached deferred camera through a command buffer,
    /// binding each light's shadow maps and fading lights and shadows with distance.
    /// </summary>
    internal sealed class LightRenderer : System.IDisposable
    {
        /// <summary>
        /// Property IDs for the per-light values set in OnPreRender and for the globals the command
        /// buffer sets.
        /// </summary>
        private static readonly int RectId = Shader.PropertyToID("_DLRect");
        private static readonly int PositionId = Shader.PropertyToID("_DLPositionRange");
        private static readonly int DirectionId = Shader.PropertyToID("_DLDirectionCone");
        private static readonly int ColorId = Shader.PropertyToID("_DLColor");
        private static readonly int ShadowId = Shader.PropertyToID("_DLShadow");
        private static readonly int ShadowMapId = Shader.PropertyToID("_DLShadowMap");
        private static readonly int MiniatureShadowId = Shader.PropertyToID("_DLMiniatureShadow");
        private static readonly int MiniatureShadowMapId = Shader.PropertyToID("_DLMiniatureShadowMap");
        private static readonly int TorchOffsetId = Shader.PropertyToID("_DLTorchOffset");
        private static readonly int InvViewProjId = Shader.PropertyToID("_DLInvViewProj");
        private static readonly int ReceiverMaskId = Shader.PropertyToID("_DLMiniatureReceivers");
        private static readonly int ReceiverMaskActiveId = Shader.PropertyToID("_DLReceiversActive");
        private static readonly int ReceiverSizeId = Shader.PropertyToID("_DLReceiverSize");

        private readonly Material _material;
        /// <summary>
        /// A 1x1 cubemap bound in place of any missing shadow map, so both shadow texture slots are
        /// always set.
        /// </summary>
        private readonly Cubemap _emptyCube;
        /// <summary>
        /// Both providers are read through GetDistances on every collection, so changed settings
        /// apply at the next collection.
        /// </summary>
        private readonly System.Func<float> _shadowDistanceProvider;
        private readonly System.Func<float> _lightDistanceProvider;
        // Prefer a single-channel mask target where supported.
        private readonly RenderTextureFormat _maskFormat =
            SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8) ? RenderTextureFormat.R8 : RenderTextureFormat.ARGB32;

        /// <summary>
        /// The camera that currently holds _commands; OnPreRender ignores every other camera.
        /// </summary>
        private Camera _attached;
        /// <summary>
        /// Frustum planes from the last collection, reused by CollectReceivers in OnPreRender.
        /// </summary>
        private readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// Lights and cache from the last Render call, read later by OnPreRender.
        /// </summary>
        private IReadOnlyList<LightEntry> _lights;
        private readonly List<PreparedLight> _prepared = new List<PreparedLight>();
        private readonly List<VisibleLight> _visible = new List<VisibleLight>();
        private readonly List<ShadowCandidate> _selectedShadows = new List<ShadowCandidate>();
        private readonly List<MiniatureCasters.LightCoverage> _receiverLights = new List<MiniatureCasters.LightCoverage>();
        private ShadowCache _shadows;
        private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
        private readonly CommandBuffer _commands = new CommandBuffer { name = "TSDynamicLights deferred lighting" };
        /// <summary>
        /// Matrices and frame of the last collection; OnPreRender compares them to tell whether
        /// _prepared is stale.
        /// </summary>
        private Matrix4x4 _preparedView;
        private Matrix4x4 _preparedProj;
        private int _preparedFrame = -1;

        public int Visible => _visible.Count;
        /// <summary>
        /// Counts the drawn lights that received a shadow map in the last OnPreRender.
        /// </summary>
        public int Shadowed { get; private set; }

        public LightRenderer(Shader shader, System.Func<float> shadowDistanceProvider,
            System.Func<float> lightDistanceProvider)
        {
            // The material is created here and destroyed in Dispose.
            _material = new Material(shader);
            _emptyCube = new Cubemap(1, TextureFormat.RFloat, false)
            {
                name = "Dynamic Lights empty cubemap",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            // All six faces get one identical texel, so the empty cubemap returns the same value
            // in every direction; Apply uploads it without mipmaps and drops the CPU copy.
            var off = new[] { new Color(1e6f, 0f, 0f, 0f) };
            for (int f = 0; f < CubemapFaceCommands.CubeFaceCount; f++) _emptyCube.SetPixels(off, (CubemapFace)f);
            _emptyCube.Apply(false, true);
            _shadowDistanceProvider = shadowDistanceProvider;
            _lightDistanceProvider = lightDistanceProvider;
            // The handler stays subscribed until Dispose and fires for every camera.
            Camera.onPreRender += OnPreRender;
        }

        private void GetDistances(out float shadowDistance, out float lightDistance)
        {
            // Shadow distance is clamped to 4 through 256, and light distance to 8 through 512 but
            // kept at least 4 past the shadow distance. A shadow setting of 300 becomes 256, which
            // lifts a light setting of 100 to 260.
            shadowDistance = Mathf.Clamp(_shadowDistanceProvider(), 4f, 256f);
            lightDistance = Mathf.Max(Mathf.Clamp(_lightDistanceProvider(), 8f, 512f),
                shadowDistance + 4f);
        }

        /// <summary>
        /// Fills _prepared with the lights that pass the frustum and distance test and get a screen
        /// rect, each with light and shadow fades. With collectShadows, every light whose shadow
        /// fade is above zero also becomes a shadow candidate.
        /// </summary>
        private void CollectVisible(Camera camera, IReadOnlyList<LightEntry> lights,
            bool collectShadows)
        {
            _prepared.Clear();
            if (collectShadows)
                _selectedShadows.Clear();
            GetDistances(out float shadowDistance, out float lightDistance);
            GeometryUtility.CalculateFrustumPlanes(camera, _planes);
            var eye = camera.transform.position;
            var view = camera.worldToCameraMatrix;
            var proj = camera.projectionMatrix;
            var viewProj = proj * view;
            float near = camera.nearClipPlane;
            bool orthographic = camera.orthographic;
            _preparedView = view;
            _preparedProj = proj;
            _preparedFrame = Time.frameCount;

            for (int i = 0; i < lights.Count; i++)
            {
                var light = lights[i];
                // Lights outside the frustum or past lightDistance are skipped.
                if (!LightVolume.TryVisibleBounds(light, eye, _planes, lightDistance,
                    out var worldBounds, out float distance))
                    continue;
                // Lights without a viewport rect are skipped too; point lights are flagged to
                // TryViewportBounds.
                if (!LightVolume.TryViewportBounds(view, proj, viewProj, near, orthographic,
                    worldBounds, light.Kind == LightKind.Point, out var viewportRect))
                    continue;
                float lightWeight = LightVolume.LodWeight(distance, lightDistance, 12f);
                // Lights with ShadowMode.Off get shadow weight 0, so they are never candidates and
                // never sample a map.
                float shadowWeight = light.Shadows == ShadowMode.Off
                    ? 0f
                    : LightVolume.LodWeight(distance, shadowDistance, 8f);
                _prepared.Add(new PreparedLight(light, viewportRect, lightWeight, shadowWeight));
                if (collectShadows && shadowWeight > 0f)
                    _selectedShadows.Add(new ShadowCandidate(light, viewportRect));
            }
        }

        /// <summary>
        /// The camera must use deferred shading; otherwise, or with no lights, all per-frame state
        /// is reset.
        /// </summary>
        public void Render(Camera camera, IReadOnlyList<LightEntry> lights, ShadowCache shadows)
        {
            _lights = lights;
            _shadows = shadows;
            if (camera == null || camera.actualRenderingPath != RenderingPath.DeferredShading
                || lights == null || lights.Count == 0)
            {
                // In the reset path the cache still receives an update with an empty selection,
                // and the buffer is detached from any camera.
                if (_attached != null)
                    _commands.Clear();
                _prepared.Clear();
                _visible.Clear();
                _receiverLights.Clear();
                _selectedShadows.Clear();
                // -1 never equals Time.frameCount, so a later OnPreRender would always re-collect.
                _preparedFrame = -1;
                Shadowed = 0;
                shadows.Update(null, null, _selectedShadows, _material);
                Attach(null);
                return;
            }

            CollectVisible(camera, lights, collectShadows: true);
            // Shadow candidates are chosen only here, and the cache is updated before the buffer
            // is attached.
            shadows.Update(camera, _planes, _selectedShadows, _material);
            Attach(camera);
        }

        private void OnPreRender(Camera camera)
        {
            // Nothing is built for cameras other than the attached one, or before Render has
            // supplied its inputs.
            if (camera != _attached || _lights == null || _shadows == null)
                return;

            // The buffer is rebuilt each time so draws from earlier frames don't accumulate.
            _commands.Clear();
            _visible.Clear();
            _receiverLights.Clear();
            Shadowed = 0;

            // Re-collect when this frame was not prepared or the camera's matrices changed.
            var currentView = camera.worldToCameraMatrix;
            var currentProj = camera.projectionMatrix;
            // Re-collecting with collectShadows false refreshes rects and fades but keeps the
            // shadow selection made in Render.
            if (_preparedFrame != Time.frameCount
                || currentView != _preparedView || currentProj != _preparedProj)
                CollectVisible(camera, _lights, collectShadows: false);

            for (int i = 0; i < _prepared.Count; i++)
            {
                var prepared = _prepared[i];
                Vector3 shadowOrigin = default;
                RenderTexture shadowMap = null;
                int receiverFaces = 0;
                // Map is asked only for lights with a shadow fade; a null result draws the light
                // unshadowed.
                var shadowTexture = prepared.ShadowWeight > 0f
                    ? _shadows.Map(prepared.Light, out shadowOrigin, out shadowMap, out receiverFaces)
                    : null;
                if (shadowTexture != null)
                {
                    Shadowed++;
                    // Lights whose maps cover miniature faces are listed for the receiver mask
                    // pass below.
                    if (receiverFaces != 0)
                        _receiverLights.Add(new MiniatureCasters.LightCoverage(prepared.Light));
                }
                _visible.Add(new VisibleLight(prepared.Light, prepared.Rect, prepared.LightWeight, prepared.ShadowWeight, shadowTexture, shadowMap, receiverFaces, shadowOrigin));
            }
            // With nothing visible the buffer stays empty and the receiver flag is never set.
            if (_visible.Count == 0)
                return;

            bool receivingMiniatures = _shadows.Miniatures.CollectReceivers(_planes, _receiverLights);
            _commands.SetGlobalFloat(ReceiverMaskActiveId, receivingMiniatures ? 1f : 0f);
            if (receivingMiniatures)
            {
                // The mask is a temporary target at the camera's scaled size, at least 1x1,
                // cleared to zero. Its texel size is passed on, so a width of 1920 gives 1/1920.
                int width = Mathf.Max(1, camera.scaledPixelWidth);
                int height = Mathf.Max(1, camera.scaledPixelHeight);
                _commands.GetTemporaryRT(ReceiverMaskId, width, height, 0, FilterMode.Point, _maskFormat);
                _commands.SetRenderTarget(ReceiverMaskId);
                _commands.ClearRenderTarget(false, true, Color.clear);
                _commands.SetGlobalVector(ReceiverSizeId, new Vector4(1f / width, 1f / height, 0f, 0f));
                _shadows.Miniatures.RecordReceivers(_commands, _material);
            }
            _commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            var cameraToWorld = camera.cameraToWorldMatrix;
            // Built from the GPU-adjusted projection, so the inverse matches the clip space the
            // platform actually uses.
            var clipToView = GL.GetGPUProjectionMatrix(currentProj, false).inverse;
            var inverseViewProj = cameraToWorld * clipToView;
            _commands.SetGlobalMatrix(InvViewProjId, inverseViewProj);

            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            float time = Time.unscaledTime;
            for (int i = 0; i < _visible.Count; i++)
            {
                var shown = _visible[i];
                var light = shown.Light;
                var point = light.Position;
                var direction = light.Direction;
                // Colour is converted to linear in a linear colour space, and intensity is scaled
                // by the distance fade.
                var color = linear ? light.Color.linear : light.Color;
                float intensity = light.Intensity * shown.LightWeight;
                bool torch = light.IsTorch;
                // Torches get a flickered position, colour and gain every frame from TorchFlicker,
                // driven by unscaled time.
                if (torch)
                {
                    TorchFlicker.Sample(light, time, color, linear,
                        out Vector3 offset, out color, out float gain);
                    point += offset;
                    intensity *= gain;
                }
                // Spot lights pass the cosine of half their angle, so 60 degrees gives cos 30 =
                // 0.866; all others pass -2, a value no cosine takes.
                float spot = light.Kind == LightKind.Spot
                    ? Mathf.Cos(light.Angle * 0.5f * Mathf.Deg2Rad) : -2f;
                var map = shown.Map;
                var miniatureMap = shown.MiniatureMap;
                int miniatureFaceMask = miniatureMap != null ? shown.MiniatureFaceMask : 0;
                // Texel size comes from the map, or from the cache resolution when there is no
                // map.
                float texelSize = map != null ? 1f / map.width : 1f / _shadows.Resolution;

                _properties.Clear();
                _properties.SetVector(RectId, shown.Rect);
                _properties.SetVector(PositionId, new Vector4(point.x, point.y, point.z, light.Range));
                _properties.SetVector(DirectionId, new Vector4(direction.x, direction.y, direction.z, spot));
                _properties.SetVector(ColorId, new Vector4(color.r, color.g, color.b, intensity));
                // The shadow mode is sent as Off whenever no map exists, and w carries 1 minus the
                // shadow fade.
                _properties.SetVector(ShadowId, new Vector4((float)(map == null ? ShadowMode.Off : light.Shadows), texelSize, light.EmitterRadius, 1f - shown.ShadowWeight));
                // x is two texels of the miniature map, y the face mask and z its width, with
                // neutral values when there is no map.
                _properties.SetVector(MiniatureShadowId, new Vector4(miniatureMap != null ? 2f / miniatureMap.width : 0f, miniatureFaceMask, miniatureMap != null ? miniatureMap.width : 1f, 0f));
                bool torchShadow = torch && map != null;
                // The map was rendered from ShadowOrigin, so a flickering torch passes its offset
                // from that point together with an enabled flag.
                var torchOffset = torchShadow ? point - shown.ShadowOrigin : Vector3.zero;
                _properties.SetVector(TorchOffsetId, new Vector4(torchOffset.x, torchOffset.y, torchOffset.z, torchShadow ? 1f : 0f));
                _properties.SetTexture(ShadowMapId, map != null ? map : _emptyCube);
                _properties.SetTexture(MiniatureShadowMapId, miniatureMap != null ? miniatureMap : _emptyCube);
                // No mesh is bound: six procedural vertices in one instance form two triangles per
                // light.
                _commands.DrawProcedural(Matrix4x4.identity, _material, 0,
                    MeshTopology.Triangles, 6, 1, _properties);
            }
            // The temporary mask is released only after the last draw that may read it.
            if (receivingMiniatures)
                _commands.ReleaseTemporaryRT(ReceiverMaskId);
        }

        /// <summary>
        /// Moves the command buffer to the given camera; does nothing when it is already attached there.
        /// </summary>
        private void Attach(Camera camera)
        {
            // Calling again with the same camera changes nothing.
            if (_attached == camera) return;
            if (_attached != null)
                _attached.RemoveCommandBuffer(CameraEvent.AfterFinalPass, _commands);
            _attached = camera;
            if (_attached != null)
            {
                // The attached camera is made to produce a depth texture, and the flag is left on
                // after detaching.
                _attached.depthTextureMode |= DepthTextureMode.Depth;
                _attached.AddCommandBuffer(CameraEvent.AfterFinalPass, _commands);
            }
        }

        public void Dispose()
        {
            // Unsubscribing first keeps OnPreRender from touching the buffer after it is released.
            Camera.onPreRender -= OnPreRender;
            Attach(null);
            _commands.Release();
            if (_emptyCube != null)
                Object.Destroy(_emptyCube);
            Object.Destroy(_material);
        }

        /// <summary>
        /// Per-light result of CollectVisible: the light, its screen rect, and its light and shadow
        /// fades.
        /// </summary>
        private readonly struct PreparedLight
        {
            public readonly LightEntry Light;
            public readonly Vector4 Rect;
            public readonly float LightWeight;
            public readonly float ShadowWeight;

            public PreparedLight(LightEntry light, Vector4 rect, float lightWeight, float shadowWeight)
            {
                Light = light;
                Rect = rect;
                LightWeight = lightWeight;
                ShadowWeight = shadowWeight;
            }
        }

        /// <summary>Prepared light data plus the shadow maps (or null) used when binding each light's properties.</summary>
        private readonly struct VisibleLight
        {
            public readonly LightEntry Light;
            public readonly Vector4 Rect;
            public readonly float LightWeight;
            public readonly float ShadowWeight;
            public readonly RenderTexture Map;
            public readonly RenderTexture MiniatureMap;
            public readonly int MiniatureFaceMask;
            /// <summary>Position the shadow map was rendered from.</summary>
            public readonly Vector3 ShadowOrigin;

            public VisibleLight(LightEntry light, Vector4 rect, float lightWeight, float shadowWeight,
                RenderTexture map, RenderTexture miniatureMap, int miniatureFaceMask, Vector3 shadowOrigin)
            {
                Light = light;
                Rect = rect;
                LightWeight = lightWeight;
                ShadowWeight = shadowWeight;
                Map = map;
                MiniatureMap = miniatureMap;
                MiniatureFaceMask = miniatureFaceMask;
                ShadowOrigin = shadowOrigin;
            }
        }
    }
}
