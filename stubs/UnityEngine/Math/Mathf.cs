// Stand-in for the Unity engine: Mathf.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Round(float f) => (float)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);

        // Smooth 2-D gradient (Perlin) noise, about 0..1.
        public static float PerlinNoise(float x, float y)
        {
            // The noise is this stub's own hash-and-gradient scheme, so a given x, y does not give
            // Unity's value. For example, every integer point gives exactly 0.5, because all four
            // corner gradients are dotted with a zero or unit offset and the blend weights pick
            // the zero corner.
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float xf = x - xi, yf = y - yi;
            float u = Fade(xf), v = Fade(yf);
            float n00 = Grad(Hash(xi, yi), xf, yf), n10 = Grad(Hash(xi + 1, yi), xf - 1f, yf);
            float n01 = Grad(Hash(xi, yi + 1), xf, yf - 1f), n11 = Grad(Hash(xi + 1, yi + 1), xf - 1f, yf - 1f);
            float n = LerpRaw(LerpRaw(n00, n10, u), LerpRaw(n01, n11, u), v);
            return 0.5f + 0.5f * n * 1.41421356f;
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        private static float LerpRaw(float a, float b, float t) => a + (b - a) * t;
        private static int Hash(int x, int y)
        {
            unchecked
            {
                uint h = (uint)x * 0x8da6b343u ^ (uint)y * 0xd8163841u;
                h ^= h >> 15; h *= 0x2c1b3c6du; h ^= h >> 12;
                return (int)(h & 7);
            }
        }
        // One of eight unit gradients.
        private static float Grad(int h, float x, float y)
        {
            const float d = 0.70710678f;
            return h switch
            {
                0 => x, 1 => -x, 2 => y, 3 => -y,
                4 => (x + y) * d, 5 => (x - y) * d, 6 => (-x + y) * d, _ => (-x - y) * d
            };
        }

        // The linear colour of a black body at the temperature, its brightest channel 1. Planck's law
        // over 380..780 nm with fitted CIE 1931 matching functions, then XYZ to linear sRGB.
        public static Color CorrelatedColorTemperatureToRGB(float kelvin)
        {
            double t = Math.Max(1000.0, Math.Min(40000.0, kelvin)), X = 0, Y = 0, Z = 0;
            for (double nm = 380; nm <= 780; nm += 5)
            {
                double m = nm * 1e-9, e = 1.0 / (Math.Pow(m, 5) * (Math.Exp(1.4388e-2 / (m * t)) - 1.0));
                X += e * (1.056 * G(nm, 599.8, 37.9, 31.0) + 0.362 * G(nm, 442.0, 16.0, 26.7) - 0.065 * G(nm, 501.1, 20.4, 26.2));
                Y += e * (0.821 * G(nm, 568.8, 46.9, 40.5) + 0.286 * G(nm, 530.9, 16.3, 31.1));
                Z += e * (1.217 * G(nm, 437.0, 11.8, 36.0) + 0.681 * G(nm, 459.0, 26.0, 13.8));
            }
            double r = Math.Max(0, 3.2406 * X - 1.5372 * Y - 0.4986 * Z);
            double g = Math.Max(0, -0.9689 * X + 1.8758 * Y + 0.0415 * Z);
            double b = Math.Max(0, 0.0557 * X - 0.2040 * Y + 1.0570 * Z);
            double max = Math.Max(r, Math.Max(g, b));
            return new Color((float)(r / max), (float)(g / max), (float)(b / max), 1f);
        }

        private static double G(double x, double mu, double s1, double s2)
        {
            double s = x < mu ? s1 : s2, d = (x - mu) / s;
            return Math.Exp(-0.5 * d * d);
        }
    }
}
