/*
 * Draws every light as a screen-space marker with its name, a line to its anchor, and either a
 * spot cone or, when selected, a horizontal range ring, using only IMGUI textures. It also picks
 * the light nearest the cursor. Drawing happens inside a GUI group that covers the game viewport,
 * so projected points are relative to the group's top-left corner. Pick instead takes a
 * full-screen GUI cursor and subtracts the viewport origin itself. World points pass through
 * Project into viewport-local pixels, Segment joins two projected points, and Line rotates a
 * stretched white texture between them.
 */
using UnityEngine;

namespace TSDynamicLights
{
    /// <summary>
    /// Draws lightweight in-world gizmos entirely inside the Unity IMGUI pass.
    /// </summary>
    internal static class LightGizmos
    {
        /// <summary>
        /// Number of chords used to approximate each range ring or spot rim circle.
        /// </summary>
        private const int Sides = 24;

        /// <summary>
        /// Lights behind the camera, or whose marker falls outside the viewport, are skipped
        /// entirely, including their cone and label.
        /// </summary>
        public static void Draw(Camera camera, System.Collections.Generic.IReadOnlyList<LightEntry> lights, LightEntry selected, GUIStyle label)
        {
            if (camera == null) return;
            Rect viewport = Viewport();
            // The group clips to the viewport and shifts the GUI origin to its top-left corner,
            // which matches the coordinates Project returns.
            GUI.BeginGroup(viewport);
            // GUI.color is global IMGUI state, so it is saved here and restored after the loop.
            Color originalColour = GUI.color;
            for (int i = 0; i < lights.Count; i++)
            {
                LightEntry light = lights[i];
                if (!Project(camera, viewport.size, light.Position, out Vector2 marker)) continue;
                // The rectangle starts at (0,0) because the group has already shifted the origin.
                if (!new Rect(0, 0, viewport.width, viewport.height).Contains(marker)) continue;

                bool picked = light == selected;
                // The colour is lightened a third of the way toward white. Alpha is 1 for a
                // selected enabled light, 0.77 for an unselected enabled one, and 0.45 for any
                // disabled light whether selected or not.
                Color colour = Color.Lerp(light.Color, Color.white, 0.34f);
                colour.a = light.Enabled ? (picked ? 1f : 0.77f) : 0.45f;
                GUI.color = colour;
                Segment(camera, viewport.size, light.Position, light.Anchor, 1.5f);

                if (light.Kind == LightKind.Spot)
                {
                    Cone(camera, viewport.size, light, picked);
                }
                else if (picked)
                {
                    // Point lights get a circle in the world XZ plane with radius Range, drawn
                    // only while selected.
                    Ring(camera, viewport.size, light.Position, Vector3.right, Vector3.forward, light.Range);
                }

                GUI.color = new Color(0.05f, 0.08f, 0.13f, 0.92f);
                // A dark 14-pixel square under an 8-pixel coloured one, both centred on the
                // marker, gives a 3-pixel outline.
                GUI.DrawTexture(new Rect(marker.x - 7f, marker.y - 7f, 14f, 14f), Texture2D.whiteTexture);
                GUI.color = colour;
                GUI.DrawTexture(new Rect(marker.x - 4f, marker.y - 4f, 8f, 8f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(new Rect(marker.x + 10f, marker.y - 12f, 178f, 23f), light.Name, label);
            }

            GUI.color = originalColour;
            GUI.EndGroup();
        }

        /// <summary>
        /// Returns the light whose projected marker lies closest to the cursor within 18 pixels;
        /// squared distances are compared, starting from 324. The strict comparison keeps the
        /// earlier light in list order on a tie. Unlike Draw, markers outside the viewport
        /// rectangle are not filtered here; only camera depth is checked.
        /// </summary>
        public static LightEntry Pick(Camera camera, System.Collections.Generic.IReadOnlyList<LightEntry> lights, Vector2 cursor)
        {
            if (camera == null) return null;
            Rect viewport = Viewport();
            if (!viewport.Contains(cursor)) return null;
            cursor -= viewport.position;
            LightEntry selected = null;
            float best = 18f * 18f;
            for (int i = 0; i < lights.Count; i++)
            {
                LightEntry light = lights[i];
                if (!Project(camera, viewport.size, light.Position, out Vector2 position)) continue;
                float distance = (cursor - position).sqrMagnitude;
                if (distance >= best) continue;
                best = distance;
                selected = light;
            }
            return selected;
        }

        /// <summary>
        /// Returns the game viewport in top-down GUI coordinates, or the whole screen when the GUI
        /// manager or its viewport is absent. The flip treats the game rect as measured from the
        /// bottom of the screen. For example, with Screen.height 1080 and a rect spanning y 100 to
        /// 900, the GUI rect starts at y 180.
        /// </summary>
        internal static Rect Viewport()
        {
            GameViewport game = SingletonBehaviour<GUIManager>.HasInstance ? GUIManager.GameViewport : null;
            if (game == null) return new Rect(0, 0, Screen.width, Screen.height);
            Rect gui = game.GetCurrentRect();
            return new Rect(gui.xMin, Screen.height - gui.yMax, gui.width, gui.height);
        }

        /// <summary>
        /// The cone reaches the full Range when selected and is otherwise capped at 3 units. Rim
        /// points sit reach away from the apex because the rim centre lies reach·cos(half) along
        /// the axis and the rim radius is reach·sin(half). For example, Angle 60 and reach 3 give a
        /// centre 2.6 out and a rim radius of 1.5.
        /// </summary>
        private static void Cone(Camera camera, Vector2 viewport, LightEntry light, bool selected)
        {
            Vector3 apex = light.Position;
            Vector3 direction = light.Direction;
            Quaternion rotation = light.Rotation;
            Vector3 sideAxis = rotation * Vector3.right;
            Vector3 rollAxis = rotation * Vector3.up;
            float reach = selected ? light.Range : Mathf.Min(light.Range, 3f);
            float half = light.Angle * 0.5f * Mathf.Deg2Rad;
            Vector3 centre = apex + direction * (reach * Mathf.Cos(half));
            float rim = reach * Mathf.Sin(half);
            Segment(camera, viewport, apex, apex + direction * reach, 2f);
            if (selected)
            {
                Ring(camera, viewport, centre, sideAxis, rollAxis, rim);
                Segment(camera, viewport, apex, centre + sideAxis * rim, 1.25f);
                Segment(camera, viewport, apex, centre - sideAxis * rim, 1.25f);
                Segment(camera, viewport, apex, centre + rollAxis * rim, 1.25f);
                Segment(camera, viewport, apex, centre - rollAxis * rim, 1.25f);
                // A thick stroke on the +rollAxis side of the rim shows which way the light's
                // rotated up axis points.
                Segment(camera, viewport, centre + rollAxis * rim * 0.76f, centre + rollAxis * rim, 3f);
            }
            else
            {
                Segment(camera, viewport, apex, centre + sideAxis * rim, 1.25f);
                Segment(camera, viewport, apex, centre - sideAxis * rim, 1.25f);
            }
            Vector3 end = apex + direction * reach;
            // The arrowhead barbs are the shorter of 0.35 and 18% of reach: reach 3 gives 0.35 and
            // reach 1 gives 0.18. Each barb spreads 45% of that length sideways.
            float blade = Mathf.Min(0.35f, reach * 0.18f);
            Vector3 bladeBase = end - direction * blade;
            Segment(camera, viewport, end, bladeBase + sideAxis * blade * 0.45f, 2f);
            Segment(camera, viewport, end, bladeBase - sideAxis * blade * 0.45f, 2f);
            Segment(camera, viewport, end, bladeBase + rollAxis * blade * 0.45f, 2f);
            Segment(camera, viewport, end, bladeBase - rollAxis * blade * 0.45f, 2f);
        }

        /// <summary>
        /// Circle of the given radius in the plane spanned by x and y. The last step returns to
        /// angle 2π, which closes the loop. Chords whose ends are outside the clip range are
        /// dropped by Segment.
        /// </summary>
        private static void Ring(Camera camera, Vector2 viewport, Vector3 centre, Vector3 x, Vector3 y, float radius)
        {
            Vector3 previous = centre + x * radius;
            for (int i = 1; i <= Sides; i++)
            {
                float angle = Mathf.PI * 2f * i / Sides;
                Vector3 point = centre + (Mathf.Cos(angle) * x + Mathf.Sin(angle) * y) * radius;
                Segment(camera, viewport, previous, point, 1.25f);
                previous = point;
            }
        }

        private static void Segment(Camera camera, Vector2 viewport, Vector3 begin, Vector3 end, float width)
        {
            if (!Project(camera, viewport, begin, out Vector2 a) || !Project(camera, viewport, end, out Vector2 b)) return;
            Line(a, b, width);
        }

        /// <summary>
        /// Rotates the GUI matrix about a, so that a horizontal rect of length |delta| lies along
        /// a→b, then restores the matrix so later drawing is unaffected. Segments under half a
        /// pixel long are skipped, which also avoids taking Atan2 of a zero vector.
        /// </summary>
        internal static void Line(Vector2 a, Vector2 b, float width)
        {
            Vector2 delta = b - a;
            if (delta.sqrMagnitude < 0.25f) return;
            Matrix4x4 matrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, delta.magnitude, width), Texture2D.whiteTexture);
            GUI.matrix = matrix;
        }

        /// <summary>
        /// WorldToViewportPoint yields 0–1 coordinates with y pointing up, plus depth in z; y is
        /// flipped for top-down GUI and scaled to the viewport. The result is visible when depth
        /// lies within the clip planes inclusive. x and y are not checked, so off-screen points in
        /// front of the camera still return true.
        /// </summary>
        private static bool Project(Camera camera, Vector2 viewport, Vector3 world, out Vector2 screen)
        {
            Vector3 unit = camera.WorldToViewportPoint(world);
            screen = new Vector2(unit.x * viewport.x, (1f - unit.y) * viewport.y);
            return unit.z >= camera.nearClipPlane && unit.z <= camera.farClipPlane;
        }
    }
}
