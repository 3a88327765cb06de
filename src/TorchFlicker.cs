/*
 * Produces the per-frame animation for torch lights from smooth noise: a small position sway, an
 * intensity multiplier and a warm colour temperature. Each light's noise comes from a seed hashed
 * from its Id, so a given light always animates the same way while different lights differ. Motion
 * caches the seed and the last offset inside the light, so repeated calls in one frame compute
 * nothing new.
 */
using UnityEngine;

namespace TSDynamicLights
{
    /// <summary>Procedural sway, brightness and colour-temperature flicker for torch lights.</summary>
    internal static class TorchFlicker
    {
        internal struct Motion
        {
            string _id; float _time; Vector3 _offset;
            public Vector2 NoiseSeed { get; private set; }

            public Vector3 GetOffset(string id, float time)
            {
                // A new id reseeds the noise. Setting the time to NaN forces a recompute, because
                // NaN never equals the time. light.Motion is a field, so these updates persist in
                // the light.
                if (_id != id) { _id = id; NoiseSeed = Seed(id); _time = float.NaN; }
                if (_time != time) { _time = time; _offset = Offset(NoiseSeed, time); }
                return _offset;
            }
        }

        public const float MotionRadius = 0.11f;
        private const float FlickerSpeed = 0.7f;

        public static void Sample(LightEntry light, float time, Color tint, bool linear,
            out Vector3 offset, out Color color, out float intensity)
        {
            offset = light.Motion.GetOffset(light.Id, time);
            var seed = light.Motion.NoiseSeed;
            float sample = time * FlickerSpeed;
            float slow = Noise(seed, sample * 1.8f, 0);
            float brisk = Noise(seed, sample * 8.3f, 12f);
            // The multiplier stays within 0.73..1.27 and the temperature within 2050..4050 K.
            intensity = 1f + 0.13f * slow + 0.14f * brisk;
            float kelvin = 3050f + 580f * slow + 420f * brisk;
            var warm = Mathf.CorrelatedColorTemperatureToRGB(kelvin);
            // Converted to gamma space when rendering is not linear.
            if (!linear) warm = warm.gamma;
            color = tint * Color.Lerp(Color.white, warm, .73f);
        }

        /// <summary>
        /// The sway amplitudes give an offset of at most about 0.108 units, within MotionRadius.
        /// </summary>
        private static Vector3 Offset(Vector2 seed, float time) =>
            new Vector3(.07f * Noise(seed, time * 1.3f, 25f), .0425f * Noise(seed, time * 1.9f, 42f),
                .07f * Noise(seed, time * 1.1f, 58f));

        /// <summary>
        /// Clamped Perlin noise is remapped to -1..1. The channel shifts the x coordinate so each
        /// stream reads a different part of the noise field.
        /// </summary>
        private static float Noise(Vector2 seed, float sample, float channel) =>
            Mathf.Clamp01(Mathf.PerlinNoise(seed.x + channel, seed.y + sample)) * 2f - 1f;

        private static Vector2 Seed(string id)
        {
            uint hash = 2166136261;
            string text = id ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                // Unchecked arithmetic lets the multiplication wrap modulo 2^32.
                unchecked { hash = (hash ^ text[i]) * 16777619; }
            }
            // The low and high 16 bits become the two coordinates, each between 0 and about 127.
            return new Vector2(hash & 65535u, hash >> 16) * 0.0019378662f;
        }
    }
}
