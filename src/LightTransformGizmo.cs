/*
 * Screen-space move and rotate handles for one light, rebuilt from the camera every time they are
 * drawn or hit-tested. Build fills the shared segment list, label positions and per-axis move
 * directions and scales. Begin hit-tests the mouse against those segments and snapshots the
 * light's state and the chosen axis. Drag reapplies an offset or rotation to that snapshot on each
 * mouse move, and End clears the drag, restoring the snapshot on cancel. Drag reads Rotate on
 * every call rather than the mode the drag began in. Mouse positions are full-screen GUI
 * coordinates, as in LightGizmos.Viewport.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TSDynamicLights
{
    internal sealed class LightTransformGizmo
    {
        private const int RingSides = 40;
        /// <summary>
        /// Handle length and ring radius in screen pixels. PixelScale converts this to world units,
        /// so handles keep a constant on-screen size at any distance.
        /// </summary>
        private const float HandleSize = 66f;

        /// <summary>
        /// Screen-space segments from the latest Build, each tagged with its axis index and used
        /// for both hit testing and drawing.
        /// </summary>
        private readonly List<Segment> _segments = new List<Segment>(120);
        private readonly Vector2[] _labels = new Vector2[3];
        /// <summary>
        /// For each axis, the arrow's screen direction and the world units moved per pixel along
        /// it; BuildArrow fills both.
        /// </summary>
        private readonly Vector2[] _moveDirections = new Vector2[3];
        private readonly float[] _moveScales = new float[3];
        /// <summary>
        /// Index 0, 1, 2 means world X, Y, Z; Colors and Names share this index.
        /// </summary>
        private static readonly Vector3[] Axes = { Vector3.right, Vector3.up, Vector3.forward };
        private static readonly Color[] Colors = { new Color32(255, 97, 101, 255), new Color32(130, 233, 114, 255), new Color32(111, 168, 255, 255) };
        private static readonly string[] Names = { "X", "Y", "Z" };
        /// <summary>
        /// Non-null exactly while a drag is in progress.
        /// </summary>
        private LightEntry _dragLight;
        private Vector3 _pivot;
        private Vector3 _startAnchor, _startDirection, _startUp, _startRadial;
        private Quaternion _startRotation;
        private Vector2 _startMouse, _screenDirection;
        private float _worldPerPixel;
        private int _axis;
        private bool _rotateInPlane;
        private bool _changed;

        public bool Rotate { get; set; }
        public bool Dragging => _dragLight != null;

        /// <summary>
        /// Succeeds only when the mouse is within 9 pixels of a handle segment and at least 14
        /// pixels from the light's centre, which leaves the centre free for the light itself.
        /// </summary>
        public bool Begin(Camera camera, LightEntry light, Vector2 mouse)
        {
            Rect viewport = LightGizmos.Viewport();
            if (!viewport.Contains(mouse) || !Build(camera, light, viewport, out Vector2 centre)) return false;
            if ((mouse - centre).sqrMagnitude < 14f * 14f) return false;

            int picked = -1;
            float bestDistance = 9f * 9f;
            Vector2 tangent = Vector2.zero;
            foreach (Segment segment in _segments)
            {
                Vector2 edge = segment.End - segment.Start;
                float lengthSquared = edge.sqrMagnitude;
                if (lengthSquared < 1f) continue;
                // Point-to-segment distance: t projects the mouse onto the segment, clamped to the
                // ends. For a segment from (0,0) to (10,0) and a mouse at (4,3), t is 0.4, the
                // closest point is (4,0), and the squared distance is 9, below 81.
                float t = Mathf.Clamp01(Vector2.Dot(mouse - segment.Start, edge) / lengthSquared);
                float distance = (mouse - segment.Start - edge * t).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                picked = segment.Axis;
                tangent = edge.normalized;
            }

            if (picked < 0) return false;
            _dragLight = light;
            _axis = picked;
            _pivot = light.Position;
            _startAnchor = light.Anchor;
            _startDirection = light.Direction;
            _startUp = light.Up;
            _startRotation = light.Rotation;
            _startMouse = mouse;
            _changed = false;
            // In rotate mode, motion is measured along the grabbed ring chord's tangent; in move
            // mode, along the arrow's screen direction.
            _screenDirection = Rotate ? tangent : _moveDirections[picked];
            _worldPerPixel = _moveScales[picked];
            // Rotation follows the mouse around the axis when the mouse ray meets the axis plane
            // usably. Otherwise it maps linear motion along the tangent.
            _rotateInPlane = Rotate && TryRadial(camera, viewport, mouse, out _startRadial);
            return true;
        }

        /// <summary>
        /// Every update is computed from the snapshot rather than incrementally, so error does not
        /// accumulate and returning the mouse to its start restores the original.
        /// </summary>
        public void Drag(Camera camera, Vector2 mouse)
        {
            if (!Dragging || camera == null) return;
            float delta = Vector2.Dot(mouse - _startMouse, _screenDirection);
            Vector3 axis = Axes[_axis];
            if (Rotate)
            {
                float angle;
                if (_rotateInPlane)
                {
                    if (!TryRadial(camera, LightGizmos.Viewport(), mouse, out Vector3 radial)) return;
                    // SignedAngle returns degrees from the start radial to the current one around
                    // the world axis; a quarter turn of the mouse around the pivot gives ±90.
                    angle = Vector3.SignedAngle(_startRadial, radial, axis);
                }
                else
                {
                    angle = delta * 0.86811787f;
                }

                // Near-zero angles before any change are ignored, so a click without movement does
                // not count as an edit. Once changed, even a zero angle is applied, so the light
                // can snap back to its start.
                if (Mathf.Abs(angle) < 0.005f && !_changed) return;
                // Left-multiplying applies the rotation about the fixed world axis, not the
                // light's local one.
                _dragLight.SetRotation(Quaternion.AngleAxis(angle, axis) * _startRotation);
            }
            else
            {
                // With a scale of 0.02 world units per pixel, 50 pixels along the arrow move the
                // anchor 1 unit from its start. A negative scale on a flipped arrow keeps the
                // motion matching the drawn arrow.
                Vector3 desired = _startAnchor + axis * (delta * _worldPerPixel);
                // Only the dragged component is clamped to ±16384; the others keep their starting
                // values.
                desired[_axis] = Mathf.Clamp(desired[_axis], -16384f, 16384f);
                if (desired == _dragLight.Anchor) return;
                _dragLight.Anchor = desired;
            }
            _changed = true;
        }

        /// <summary>
        /// Cancelling restores Anchor, Direction and Up from the snapshot. The return value is true
        /// only for a drag that was not cancelled and applied at least one change.
        /// </summary>
        public bool End(bool cancel)
        {
            if (!Dragging) return false;
            if (cancel)
            {
                _dragLight.Anchor = _startAnchor;
                _dragLight.Direction = _startDirection;
                _dragLight.Up = _startUp;
            }
            _dragLight = null;
            return _changed && !cancel;
        }

        /// <summary>
        /// Two passes: first a dark 5-pixel underlay for every segment, then the 2.5-pixel coloured
        /// lines, so no outline covers another axis's colour. Segments are stored in full-screen
        /// coordinates, so the viewport origin is subtracted inside the group.
        /// </summary>
        public void Draw(Camera camera, LightEntry light, GUIStyle label)
        {
            Rect viewport = LightGizmos.Viewport();
            if (!Build(camera, light, viewport, out Vector2 centre)) return;
            GUI.BeginGroup(viewport);
            Color originalColour = GUI.color;
            foreach (Segment segment in _segments)
            {
                Vector2 a = segment.Start - viewport.position;
                Vector2 b = segment.End - viewport.position;
                GUI.color = new Color(0.04f, 0.07f, 0.10f, 0.90f);
                LightGizmos.Line(a, b, 5f);
            }
            foreach (Segment segment in _segments)
            {
                int axis = segment.Axis;
                Vector2 a = segment.Start - viewport.position;
                Vector2 b = segment.End - viewport.position;
                GUI.color = _dragLight != null && axis == _axis ? Color.white : Colors[axis];
                LightGizmos.Line(a, b, 2.5f);
                if (!Rotate)
                {
                    Vector2 direction = _moveDirections[axis];
                    Vector2 side = new Vector2(-direction.y, direction.x);
                    // Each arrowhead has two 3-pixel barbs reaching 11 pixels back from the tip
                    // and 5 pixels to each side.
                    LightGizmos.Line(b, b - direction * 11f + side * 5f, 3f);
                    LightGizmos.Line(b, b - direction * 11f - side * 5f, 3f);
                }
            }

            // Rotate mode also draws the light's facing (longer and thicker) and its up axis
            // (shorter and thinner) from the centre. Their lengths are 63% and 43% of the handle
            // size in world units.
            if (Rotate)
            {
                float pixel = PixelScale(camera, viewport, light.Position);
                float handle = pixel * HandleSize;
                Vector3 direction = light.Direction * (handle * 0.63f);
                Vector3 up = light.Rotation * Vector3.up * (handle * 0.43f);
                GUI.color = Color.white;
                Vector2 origin = centre - viewport.position;
                if (Project(camera, viewport, light.Position + direction, out Vector2 directionPoint))
                    LightGizmos.Line(origin, directionPoint - viewport.position, 3f);
                if (Project(camera, viewport, light.Position + up, out Vector2 upPoint))
                    LightGizmos.Line(origin, upPoint - viewport.position, 1.5f);
            }

            for (int axis = 0; axis < Axes.Length; axis++)
            {
                Vector2 point = _labels[axis] - viewport.position;
                Rect chip = new Rect(point.x - 10f, point.y - 10f, 20f, 20f);
                GUI.color = new Color(0.04f, 0.07f, 0.10f, 0.90f);
                GUI.DrawTexture(chip, Texture2D.whiteTexture);
                GUI.color = _dragLight != null && axis == _axis ? Color.white : Colors[axis];
                GUI.Label(chip, Names[axis], label);
            }
            GUI.color = originalColour;
            GUI.EndGroup();
        }

        /// <summary>
        /// Segments are cleared first, so a failed build leaves nothing to hit or draw. The build
        /// fails on a missing camera or light, a viewport under one pixel wide or high, or a light
        /// that projects behind the camera or outside the viewport.
        /// </summary>
        private bool Build(Camera camera, LightEntry light, Rect viewport, out Vector2 centre)
        {
            centre = default;
            _segments.Clear();
            if (camera == null || light == null || viewport.height < 1 || viewport.width < 1) return false;
            if (!Project(camera, viewport, light.Position, out centre) || !viewport.Contains(centre)) return false;
            Vector3 position = light.Position;
            float pixel = PixelScale(camera, viewport, position);
            float radius = pixel * HandleSize;
            for (int axis = 0; axis < Axes.Length; axis++)
            {
                if (Rotate) BuildRing(camera, viewport, position, radius, centre, axis);
                else BuildArrow(camera, viewport, position, pixel, centre, axis);
            }
            return true;
        }

        /// <summary>
        /// Projects a point HandleSize·0.6 pixels' worth of world distance along the axis; its
        /// screen offset gives the arrow direction and the world-per-pixel ratio. For example, 0.6
        /// world units projecting to 30 pixels gives 0.02. Axes shorter than 12 pixels on screen
        /// fall back to pixel·1.65.
        /// </summary>
        private void BuildArrow(Camera camera, Rect viewport, Vector3 position, float pixel, Vector2 centre, int axis)
        {
            float worldLength = pixel * HandleSize * 0.60f;
            Vector2 wanted = Project(camera, viewport, position + Axes[axis] * worldLength, out Vector2 tip)
                ? tip - centre : Vector2.zero;
            float magnitude = wanted.magnitude;
            Vector2 direction = magnitude >= 12f ? wanted / magnitude : Vector2.zero;
            float worldPerPixel = magnitude >= 12f ? worldLength / magnitude : pixel * 1.65f;
            // If this arrow lies within about 20 degrees of an earlier one but its reverse is
            // clear, both direction and scale are negated. Dragging along the drawn arrow then
            // still moves the light the way it points.
            if (magnitude >= 12f && !ClearAxis(direction, axis) && ClearAxis(-direction, axis))
            {
                direction = -direction;
                worldPerPixel = -worldPerPixel;
            }
            if (magnitude < 12f || !ClearAxis(direction, axis))
            {
                // When the axis projects too short or overlaps an earlier arrow, use a fixed star
                // direction; worldPerPixel still drives the 3D motion.
                for (int i = 0; i < 8; i++)
                {
                    // Candidates step by 45 degrees from axis·90 degrees, with y negated for
                    // top-down GUI; for example, axis 1 first tries (0,-1), straight up. The first
                    // clear candidate wins, and if none is clear the last one stays.
                    float angle = (axis * 2 + i) * Mathf.PI * 0.25f;
                    direction = new Vector2(Mathf.Cos(angle), -Mathf.Sin(angle));
                    if (ClearAxis(direction, axis)) break;
                }
            }
            // The drawn and hit-tested segment runs from 11 pixels out to HandleSize pixels, and
            // the label sits 13 pixels beyond the tip.
            Vector2 tipPoint = centre + direction * HandleSize;
            Vector2 label = tipPoint + direction * 13f;
            _moveDirections[axis] = direction;
            _moveScales[axis] = worldPerPixel;
            _labels[axis] = label;
            _segments.Add(new Segment(axis, centre + direction * 11f, tipPoint));
        }

        /// <summary>
        /// Only earlier axes are compared, so X is never moved, Y avoids X, and Z avoids both.
        /// </summary>
        private bool ClearAxis(Vector2 direction, int axis)
        {
            for (int previous = 0; previous < axis; previous++)
            {
                if (Vector2.Dot(direction, _moveDirections[previous]) > 0.94f) return false;
            }
            return true;
        }

        /// <summary>
        /// Circle around the pivot in the plane perpendicular to the axis, spanned by u and v =
        /// axis × u. Chords are kept only when both ends are in front of the camera. The label goes
        /// on the visible point farthest in a preferred screen direction, then moves 12 pixels
        /// outward. If no point is visible, it stays at the default spot HandleSize along that
        /// direction.
        /// </summary>
        private void BuildRing(Camera camera, Rect viewport, Vector3 position, float radius, Vector2 centre, int axis)
        {
            Vector3 u = axis == 0 ? Vector3.up : Vector3.right;
            Vector3 v = Vector3.Cross(Axes[axis], u);
            bool firstVisible = Project(camera, viewport, position + u * radius, out Vector2 previous);
            Vector2 desiredDirection = axis == 1 ? Vector2.up : axis == 0 ? new Vector2(-1f, 0.3f) : new Vector2(1f, -0.35f);
            Vector2 label = centre + desiredDirection * HandleSize;
            float bestExtent = float.NegativeInfinity;
            for (int i = 1; i <= RingSides; i++)
            {
                float angle = Mathf.PI * 2f * i / RingSides;
                Vector3 point = position + radius * (u * Mathf.Cos(angle) + v * Mathf.Sin(angle));
                bool currentVisible = Project(camera, viewport, point, out Vector2 current);
                if (currentVisible && firstVisible)
                    _segments.Add(new Segment(axis, previous, current));
                float extent = Vector2.Dot(current - centre, desiredDirection);
                if (currentVisible && extent > bestExtent)
                {
                    bestExtent = extent;
                    label = current;
                }
                previous = current;
                firstVisible = currentVisible;
            }
            _labels[axis] = label + (label - centre).normalized * 12f;
        }

        /// <summary>
        /// Casts the mouse ray through the camera onto the plane through the pivot normal to the
        /// axis and returns the vector from pivot to hit. It rejects rays within about 8 degrees of
        /// the plane, where the hit point would swing wildly, and hits at the pivot, where the
        /// direction is undefined.
        /// </summary>
        private bool TryRadial(Camera camera, Rect viewport, Vector2 mouse, out Vector3 radial)
        {
            Vector3 normal = Axes[_axis];
            Vector2 normalized = (mouse - viewport.position) / viewport.size;
            Ray ray = camera.ViewportPointToRay(new Vector3(normalized.x, 1f - normalized.y));
            var plane = new Plane(normal, _pivot);
            if (Mathf.Abs(Vector3.Dot(ray.direction, normal)) > 0.14f && plane.Raycast(ray, out float distance))
            {
                radial = ray.GetPoint(distance) - _pivot;
                return radial.sqrMagnitude > 0.000001f;
            }
            radial = Vector3.zero;
            return false;
        }

        /// <summary>
        /// World units covered by one pixel at the point's depth. In perspective, the visible
        /// height at depth d is 2d/m11. For example, depth 10, m11 ≈ 1.732 and height 1000 give
        /// about 0.0115. For an orthographic camera, m11 is 1/orthographicSize, so the result is
        /// 2·size/height.
        /// </summary>
        private static float PixelScale(Camera camera, Rect viewport, Vector3 world)
        {
            float depth = camera.orthographic ? 1f : camera.WorldToViewportPoint(world).z;
            return 2f * depth / (viewport.height * Mathf.Abs(camera.projectionMatrix.m11));
        }

        /// <summary>
        /// Returns full-screen GUI coordinates, including the viewport origin, and uses strict
        /// clip-plane comparisons.
        /// </summary>
        private static bool Project(Camera camera, Rect viewport, Vector3 world, out Vector2 screen)
        {
            Vector3 unit = camera.WorldToViewportPoint(world);
            screen = viewport.position + new Vector2(unit.x * viewport.width, (1f - unit.y) * viewport.height);
            return unit.z > camera.nearClipPlane && unit.z < camera.farClipPlane;
        }

        private readonly struct Segment
        {
            public readonly int Axis;
            public readonly Vector2 Start;
            public readonly Vector2 End;
            public Segment(int axis, Vector2 start, Vector2 end) { Axis = axis; Start = start; End = end; }
        }
    }
}
