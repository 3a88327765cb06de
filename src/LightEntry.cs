/*
 * Holds one light's saved settings and derives the values used to place and orient it. The world
 * position is the anchor raised by the height, and the rotation comes from the stored direction
 * and up vectors. Defaults and limits differ by kind. Normalize repairs an entry in place: it
 * clamps numbers, replaces huge or non-finite vectors and resets unknown enum values. The store
 * calls it after every load and add. Shadow toggling keeps the last chosen variant, so switching
 * shadows off and on again restores it.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace TSDynamicLights
{
    /// <summary>All serialized fields are public and have field initializers.</summary>
    [Serializable]
    internal sealed class LightEntry
    {
        private const float DefaultEmitterRadius = 0.05f;

        public string Id;
        /// <summary>
        /// Per-light flicker cache; it is never serialized and Apply does not copy it.
        /// </summary>
        [JsonIgnore] internal TorchFlicker.Motion Motion;
        public string Name;
        public LightKind Kind;
        public ShadowMode Shadows = ShadowMode.Pcss;
        /// <summary>Variant enabled again by the quick Shadows toggle.</summary>
        public ShadowMode PreferredShadowMode = ShadowMode.Pcss;
        public bool Enabled = true;
        public bool Torch;
        public Vector3 Anchor;
        public Vector3 Direction = Vector3.down;
        /// <summary>
        /// Roll reference. A zero vector means none, and Rotation then picks a world axis.
        /// </summary>
        public Vector3 Up;
        public float Height = 1.25f;
        public float Range = 10f;
        public float Intensity = 5f;
        public float Angle = 55f;
        public float EmitterRadius = DefaultEmitterRadius;
        public Color Color = new Color(1f, 0.79f, 0.55f);

        [JsonIgnore] public float DefaultHeight => Kind == LightKind.Spot ? 3f : 1.25f;
        [JsonIgnore] public float DefaultIntensity => Kind == LightKind.Spot ? 12f : 5f;
        [JsonIgnore] public float DefaultRange => Kind == LightKind.Spot ? 15f : 10f;
        [JsonIgnore] public Vector3 Position => Anchor + Vector3.up * Height;
        [JsonIgnore] public bool IsTorch => Kind == LightKind.Point && Torch;

        [JsonIgnore] public float MaxIntensity => Kind == LightKind.Spot ? 128f : 32f;
        [JsonIgnore]
        public Quaternion Rotation
        {
            get
            {
                var right = Vector3.ProjectOnPlane(Up, Direction);
                // Up projected across Direction gives the roll. When that projection is zero,
                // world up is used, unless the light points nearly straight up or down. Example:
                // Direction (0,-1,0) with Up zero has |y| = 1, so the fallback is Vector3.forward.
                if (right.sqrMagnitude < 0.0001f) right = Mathf.Abs(Direction.y) < 0.999f ? Vector3.up :
                    Direction.y < 0 ? Vector3.forward : Vector3.back;
                return Quaternion.LookRotation(Direction, right);
            }
        }

        public void SetRotation(Quaternion rotation)
        {
            Vector3 forward = rotation * Vector3.forward;
            // A degenerate rotation falls back to pointing down. Up is stored only when the
            // rotated up axis has a part across Direction.
            Direction = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.down;
            Vector3 reference = Vector3.ProjectOnPlane(rotation * Vector3.up, Direction);
            Up = reference.sqrMagnitude > 0.0001f ? reference.normalized : Vector3.zero;
        }

        /// <summary>
        /// Turns the current orientation by the shortest arc from the old direction to the new one,
        /// so the roll held in Up follows along.
        /// </summary>
        public void Aim(Vector3 direction) => SetRotation(Quaternion.FromToRotation(Direction, direction) * Rotation);

        /// <summary>Turning shadows off remembers the current variant; turning them on restores it.</summary>
        public void SetShadowCasting(bool casts)
        {
            if (casts)
            {
                // Only Hard is restored as such; any other remembered mode turns shadows back on
                // as Pcss.
                Shadows = PreferredShadowMode == ShadowMode.Hard ? ShadowMode.Hard : ShadowMode.Pcss;
            }
            else if (Shadows != ShadowMode.Off)
            {
                PreferredShadowMode = Shadows;
                Shadows = ShadowMode.Off;
            }
        }

        public void SetShadowMode(ShadowMode mode)
        {
            PreferredShadowMode = mode;
            Shadows = mode;
        }

        internal LightEntry Clone()
        {
            // Id is copied separately because Apply leaves identity alone; Motion starts empty in
            // the copy.
            var copy = new LightEntry {Id = Id};
            copy.Apply(this);
            return copy;
        }

        /// <summary>Copies everything except the stable identity/runtime animation caches.</summary>
        internal void Apply(LightEntry snapshot)
        {
            Name = snapshot.Name;
            Kind = snapshot.Kind;
            Shadows = snapshot.Shadows;
            PreferredShadowMode = snapshot.PreferredShadowMode;
            Enabled = snapshot.Enabled;
            Torch = snapshot.Torch;
            Anchor = snapshot.Anchor;
            Direction = snapshot.Direction;
            Up = snapshot.Up;
            Height = snapshot.Height;
            Range = snapshot.Range;
            Intensity = snapshot.Intensity;
            Angle = snapshot.Angle;
            EmitterRadius = snapshot.EmitterRadius;
            Color = snapshot.Color;
        }

        public void Normalize()
        {
            if (string.IsNullOrEmpty(Id)) Id = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(Name)) Name = Kind == LightKind.Spot ? "Прожектор" : "Точечный свет";
            if (Name.Length > 48) Name = Name.Substring(0, 48);
            if (!Finite(Anchor)) Anchor = Vector3.zero;
            Direction = Finite(Direction) && Direction.sqrMagnitude > 0.0001f ? Direction.normalized : Vector3.down;
            // Up keeps only its part across Direction. An Up parallel to Direction normalizes to
            // zero, which Rotation treats as no roll.
            Up = Finite(Up) ? Vector3.ProjectOnPlane(Up, Direction).normalized : Vector3.zero;
            // Clamp returns the default for NaN or infinity and otherwise clamps to the range. For
            // example, a loaded Range of 60 becomes 48, and a NaN Range on a spot becomes 15.
            Height = Clamp(Height, -3f, 16f, DefaultHeight);
            Range = Clamp(Range, 0.75f, 48f, DefaultRange);
            Intensity = Clamp(Intensity, 0f, MaxIntensity, DefaultIntensity);
            Angle = Clamp(Angle, 12f, 120f, 55f);
            EmitterRadius = Clamp(EmitterRadius, 0.03f, 0.9f, DefaultEmitterRadius);
            // Each channel is clamped to 0..1. Alpha is dropped because the three-argument Color
            // constructor sets it to 1.
            Color = new Color(Clamp(Color.r, 0f, 1f, 1f), Clamp(Color.g, 0f, 1f, 1f), Clamp(Color.b, 0f, 1f, 1f));
            // Any Kind value other than Spot becomes Point, and only point lights may be torches.
            if (Kind != LightKind.Spot) Kind = LightKind.Point;
            if (Kind == LightKind.Spot) Torch = false;
            // An unknown shadow value becomes Hard. A casting light records its mode as preferred.
            // A light with shadows off keeps Hard as its preferred mode and otherwise remembers
            // Pcss.
            if (Shadows < ShadowMode.Off || Shadows > ShadowMode.Pcss) Shadows = ShadowMode.Hard;
            if (Shadows != ShadowMode.Off) PreferredShadowMode = Shadows;
            else if (PreferredShadowMode != ShadowMode.Hard) PreferredShadowMode = ShadowMode.Pcss;
        }

        private static float Clamp(float value, float min, float max, float initial)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return initial;
            return Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// Components above 16384 in magnitude fail, and so do infinities and NaN, because every
        /// comparison with NaN is false.
        /// </summary>
        private static bool Finite(Vector3 v) => Mathf.Abs(v.x) <= 16384 && Mathf.Abs(v.y) <= 16384 && Mathf.Abs(v.z) <= 16384;
    }
}
