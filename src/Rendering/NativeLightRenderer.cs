/*
 * Mirrors each listed light as a pooled Unity Light, fading its intensity and shadow strength with
 * distance from the camera. Render clamps the fade distances and disables the instances of lights
 * that are out of view or reach. It creates missing instances lazily through CreateLight and
 * pushes their state through Apply and CalibrateOutput. Instances whose entries are no longer in
 * the list are destroyed at the end of each Render, and Clear destroys them all.
 */
using System.Collections.Generic;

namespace TSDynamicLights.Rendering
{
    /// <summary>
    /// Drives pooled Unity lights that mirror the visible dynamic lights, fading their intensity and
    /// shadows with distance.
    /// </summary>
    internal sealed class NativeLightRenderer
    {
        /// <summary>
        /// Both providers are called on every Render, and their results are clamped there.
        /// </summary>
        private readonly System.Func<float> _shadowDistanceProvider;
        private readonly System.Func<float> _lightDistanceProvider;
        /// <summary>
        /// One Light per entry; an entry that is listed but not visible keeps its disabled instance
        /// for reuse.
        /// </summary>
        private readonly Dictionary<LightEntry, UnityEngine.Light> _instances =
            new Dictionary<LightEntry, UnityEngine.Light>();
        private readonly HashSet<LightEntry> _seen = new HashSet<LightEntry>();
        private readonly UnityEngine.Plane[] _planes = new UnityEngine.Plane[6];
        private readonly List<LightEntry> _removed = new List<LightEntry>();
        /// <summary>
        /// Loaded from Resources once; when it is missing, CreateLight uses built-in defaults.
        /// </summary>
        private UnityEngine.Light _torchTemplate;
        private bool _templateLoaded;

        /// <summary>
        /// Visible counts the instances applied in the last Render, and Shadowed counts those with
        /// a non-zero shadow weight.
        /// </summary>
        public int Visible { get; private set; }
        public int Shadowed { get; private set; }

        public NativeLightRenderer(System.Func<float> shadowDistanceProvider,
            System.Func<float> lightDistanceProvider)
        {
            _shadowDistanceProvider = shadowDistanceProvider;
            _lightDistanceProvider = lightDistanceProvider;
        }

        public void Render(UnityEngine.Camera camera, IReadOnlyList<LightEntry> lights)
        {
            if (camera == null || lights == null || lights.Count == 0)
            {
                Clear();
                return;
            }

            // Shadow distance is clamped to 4..256, and light distance to 8..512 and then kept at
            // least 4 beyond it. Providers giving 100 and 50 yield shadows to 100 and lights to
            // 104.
            float shadowDistance = UnityEngine.Mathf.Clamp(_shadowDistanceProvider(), 4f, 256f);
            float lightDistance =
                UnityEngine.Mathf.Max(UnityEngine.Mathf.Clamp(_lightDistanceProvider(), 8f, 512f),
                    shadowDistance + 4f);
            Visible = Shadowed = 0;
            _seen.Clear();
            // The frustum planes and eye position feed LightVolume.TryVisibleBounds, which also
            // yields the distance used for fading.
            UnityEngine.GeometryUtility.CalculateFrustumPlanes(camera, _planes);
            UnityEngine.Vector3 eye = camera.transform.position;
            // Re-read every Render: the engine's Shadow Quality and Shadow Distance options can move
            // under a live runtime, and without settings changed events there is no signal to react.
            bool hasShadows = UnityEngine.QualitySettings.shadows != UnityEngine.ShadowQuality.Disable
                && UnityEngine.QualitySettings.shadowDistance > 0f;
            bool linear = UnityEngine.QualitySettings.activeColorSpace == UnityEngine.ColorSpace.Linear;
            // Legacy intensity only matters in linear space, where CalibrateOutput then converts
            // color and intensity together.
            bool legacyIntensity = linear && !UnityEngine.Rendering.GraphicsSettings.lightsUseLinearIntensity;
            float time = UnityEngine.Time.unscaledTime;
            for (int index = 0; index < lights.Count; index++)
            {
                LightEntry entry = lights[index];
                // Marked seen before the visibility test, so a culled light keeps its instance and
                // is only disabled.
                _seen.Add(entry);
                _instances.TryGetValue(entry, out UnityEngine.Light instance);
                if (!LightVolume.TryVisibleBounds(entry, eye, _planes, lightDistance,
                    out UnityEngine.Bounds bounds, out float visibleDistance))
                {
                    if (instance != null && instance.enabled)
                        instance.enabled = false;
                    continue;
                }

                float intensity = entry.Intensity * LightVolume.LodWeight(visibleDistance, lightDistance, 12f);
                // Intensity fades against the light distance and shadows against the shorter
                // shadow distance; shadows are off when the engine disables them or the entry's
                // mode is Off.
                float shadowWeight = hasShadows && entry.Shadows != ShadowMode.Off
                    ? LightVolume.LodWeight(visibleDistance, shadowDistance, 8f)
                    : 0f;
                // Weights under 0.05 become exactly 0, which Apply turns into LightShadows.None
                // and which Shadowed does not count.
                if (shadowWeight < 0.05f)
                    shadowWeight = 0f;
                if (instance == null)
                    _instances[entry] = instance = CreateLight();

                Apply(instance, entry, time, linear, legacyIntensity, intensity, shadowWeight, visibleDistance, shadowDistance);
                Visible++;
                if (shadowWeight > 0f)
                    Shadowed++;
            }

            // Entries gone from the list are collected first, since the dictionary cannot be
            // changed while its keys are enumerated.
            _removed.Clear();
            foreach (LightEntry entry in _instances.Keys)
                if (!_seen.Contains(entry))
                    _removed.Add(entry);
            foreach (LightEntry entry in _removed)
            {
                Release(_instances[entry]);
                _instances.Remove(entry);
            }
        }

        private UnityEngine.Light CreateLight()
        {
            // The template is looked up only once; _templateLoaded is set even when the load
            // fails, so a missing resource is not retried.
            if (!_templateLoaded)
            {
                UnityEngine.GameObject template = UnityEngine.Resources.Load<UnityEngine.GameObject>("CreatureTorch");
                if (template != null)
                    _torchTemplate = template.GetComponent<UnityEngine.Light>();
                _templateLoaded = true;
            }

            UnityEngine.GameObject container = new UnityEngine.GameObject("TSDynamicLights Native Light");
            container.hideFlags = UnityEngine.HideFlags.HideInHierarchy;
            if (_torchTemplate != null)
                container.layer = _torchTemplate.gameObject.layer;
            UnityEngine.Light created = container.AddComponent<UnityEngine.Light>();
            // Created disabled; Apply enables it once all its properties are set.
            created.enabled = false;
            // Without the template, the mask covers every layer except the three named ones, and
            // bias, normal bias and near plane fall back to 0.05, 0.4 and 0.2.
            created.cullingMask = _torchTemplate != null
                ? _torchTemplate.cullingMask
                : ~UnityEngine.LayerMask.GetMask("OffscreenUiCapture", "GameMatNoCreatureLights",
                    "TileAndPropsNoCreatureLights");
            created.shadowBias = _torchTemplate != null ? _torchTemplate.shadowBias : 0.05f;
            created.shadowNormalBias = _torchTemplate != null ? _torchTemplate.shadowNormalBias : 0.4f;
            created.shadowNearPlane = _torchTemplate != null ? _torchTemplate.shadowNearPlane : 0.2f;
            created.useViewFrustumForShadowCasterCull = _torchTemplate == null
                || _torchTemplate.useViewFrustumForShadowCasterCull;
            created.renderMode = UnityEngine.LightRenderMode.Auto;
            return created;
        }

        /// <summary>
        /// Writes each property only when it differs from the current value. A torch entry first
        /// gets its position offset, color replaced and intensity scaled by TorchFlicker.Sample's
        /// outputs for the given time. CalibrateOutput then fits range, angle and intensity.
        /// </summary>
        private static void Apply(UnityEngine.Light instance, LightEntry light, float time, bool linear,
            bool legacyIntensity, float intensity, float shadowWeight, float distance, float shadowDistance)
        {
            bool spot = light.Kind == LightKind.Spot;
            UnityEngine.LightType type = spot ? UnityEngine.LightType.Spot : UnityEngine.LightType.Point;
            if (instance.type != type)
                instance.type = type;
            UnityEngine.Vector3 position = light.Position;
            UnityEngine.Color color = linear ? light.Color.linear : light.Color;
            if (light.IsTorch)
            {
                UnityEngine.Vector3 wobble;
                UnityEngine.Color warmed;
                float output;
                TorchFlicker.Sample(light, time, color, linear, out wobble, out warmed, out output);
                position += wobble;
                color = warmed;
                intensity *= output;
            }
            float nativeRange;
            float nativeAngle;
            CalibrateOutput(spot, light.Range, light.Angle, linear, legacyIntensity,
                out nativeRange, out nativeAngle, ref color, ref intensity);
            if (spot && instance.spotAngle != nativeAngle)
                instance.spotAngle = nativeAngle;
            if (instance.range != nativeRange)
                instance.range = nativeRange;
            UnityEngine.Transform transform = instance.transform;
            // Point lights use the identity rotation, so only spot entries follow the entry's
            // Rotation.
            UnityEngine.Quaternion rotation = spot ? light.Rotation : UnityEngine.Quaternion.identity;
            if (transform.position != position || transform.rotation != rotation)
                transform.SetPositionAndRotation(position, rotation);
            if (instance.color != color)
                instance.color = color;
            if (instance.intensity != intensity)
                instance.intensity = intensity;
            // Any positive weight enables shadows: Hard only for ShadowMode.Hard, and Soft for
            // every other mode.
            UnityEngine.LightShadows shadows = shadowWeight <= 0f
                ? UnityEngine.LightShadows.None
                : light.Shadows == ShadowMode.Hard
                    ? UnityEngine.LightShadows.Hard
                    : UnityEngine.LightShadows.Soft;
            if (instance.shadows != shadows)
                instance.shadows = shadows;
            if (shadowWeight > 0f)
            {
                // Resolution drops with distance. With a shadow distance of 40, beyond 22 is Low,
                // beyond 10 is Medium, and closer uses the quality settings' own value.
                UnityEngine.Rendering.LightShadowResolution resolution = distance > shadowDistance * 0.55f
                    ? UnityEngine.Rendering.LightShadowResolution.Low
                    : distance > shadowDistance * 0.25f
                        ? UnityEngine.Rendering.LightShadowResolution.Medium
                        : UnityEngine.Rendering.LightShadowResolution.FromQualitySettings;
                if (instance.shadowResolution != resolution)
                    instance.shadowResolution = resolution;
            }
            // Shadow strength equals the fade weight, so at weight 0.5 shadows are drawn at half
            // strength.
            if (instance.shadowStrength != shadowWeight)
                instance.shadowStrength = shadowWeight;
            if (!instance.enabled)
                instance.enabled = true;
        }

        // Fits the native light's range, angle and intensity to each light kind, and converts the color for
        // the active color space.
        internal static void CalibrateOutput(bool spot, float range, float angle, bool linear, bool legacyIntensity,
            out float nativeRange, out float nativeAngle, ref UnityEngine.Color color, ref float intensity)
        {
            float range2 = range * range;
            if (spot)
            {
                // A 5% tighter cone and range, with the intensity scaled down for long ranges.
                nativeRange = range * 0.95f;
                nativeAngle = angle * 0.95f;
                // Spot example: range 10 gives range2 100 and a factor of min(1.05, 2.05 / 4.1) =
                // 0.5, so the intensity halves; range 1 gives about 1.99, capped at 1.05.
                intensity = intensity * UnityEngine.Mathf.Min(1.05f, 2.05f / (1f + 0.031f * range2));
            }
            else
            {
                // A range kept between half and 1.05 of the authored range, with a matching amplitude.
                nativeRange = UnityEngine.Mathf.Clamp(
                     4.75f / UnityEngine.Mathf.Sqrt(0.24f + 2.4f / range2),
                     range * 0.5f, range * 1.05f);
                nativeAngle = angle;
                // Point example: range 10 gives 4.75 / sqrt(0.264), about 9.24, which lies inside
                // 5..10.5, and an intensity factor of 0.76 × (1 + 6.4 / 102), about 0.81. Range 1
                // gives 2.92, clamped to 1.05, and a factor capped at 1.1.
                intensity = intensity * UnityEngine.Mathf.Min(1.1f, 0.76f * (1f + 6.4f / (2f + range2)));
            }

            // Gamma color space keeps the color and intensity as they are.
            if (!linear)
                return;
            if (!legacyIntensity)
            {
                color = color.gamma;
                return;
            }
            // With legacy intensity, the color and intensity are converted separately: fold the intensity into
            // the color, convert the product, and split its brightest channel back out as the intensity.
            UnityEngine.Color output = (color * intensity).gamma;
            intensity = output.maxColorComponent;
            // A black product gives intensity 0, and the color is then set to black instead of
            // dividing by zero.
            color = intensity > 0f
                ? new UnityEngine.Color(output.r / intensity, output.g / intensity, output.b / intensity)
                : UnityEngine.Color.black;
        }

        /// <summary>
        /// Destroys every pooled light and resets the counters; it returns at once when nothing is
        /// pooled or seen.
        /// </summary>
        public void Clear()
        {
            if (_instances.Count == 0 && _seen.Count == 0)
                return;
            foreach (UnityEngine.Light instance in _instances.Values)
                Release(instance);
            _instances.Clear();
            _seen.Clear();
            _removed.Clear();
            Visible = Shadowed = 0;
        }

        /// <summary>
        /// Disables the light before destroying its GameObject, because Destroy only takes effect
        /// later in the frame.
        /// </summary>
        private static void Release(UnityEngine.Light light)
        {
            if (light == null)
                return;
            light.enabled = false;
            UnityEngine.Object.Destroy(light.gameObject);
        }
    }

    /// <summary>
    /// Pairs a light entry with a Vector4 viewport rectangle; it has no behaviour of its own.
    /// </summary>
    internal readonly struct ShadowCandidate
    {
        public readonly LightEntry Light;
        public readonly UnityEngine.Vector4 ViewportRect;

        public ShadowCandidate(LightEntry light, UnityEngine.Vector4 viewportRect)
        {
            Light = light;
            ViewportRect = viewportRect;
        }
    }
}
