/*
 * Computes the geometry needed for each light: a world bounding box for culling, the cube faces of
 * a shadow map that need rendering, a shadow-map size suited to the light's size on screen, and
 * the viewport rectangle the light covers. TryVisibleBounds culls by distance and frustum and
 * returns bounds of the kind TryViewportBounds takes. TryViewportBounds produces a rectangle of
 * the kind SelectShadowResolution takes. Face masks use bit i for face i in the order +X, -X, +Y,
 * -Y, +Z, -Z, so masks from ShadowFaces and VisibleShadowFaces combine bitwise.
 */
using UnityEngine;

namespace TSDynamicLights
{
    /// <summary>Bounds and screen-space helpers for point and spot lights.</summary>
    internal static class LightVolume
    {
        /// <summary>Culls a light by distance and camera frustum; returns its bounds and the camera's distance beyond its range.</summary>
        public static bool TryVisibleBounds(LightEntry light, Vector3 cameraPosition, Plane[] planes,
            float lightDistance, out Bounds bounds, out float distance)
        {
            bounds = default;
            distance = 0;
            // A disabled, zero-intensity or black light is never visible.
            if (!light.Enabled || light.Intensity <= 0f || light.Color.maxColorComponent <= 0f) return false;
            var offset = cameraPosition - light.Position;
            // The squared comparison avoids a square root for culled lights. The camera may be at
            // most lightDistance beyond the edge of the range: with lightDistance 30 and Range 10,
            // a light is culled from 40 units away.
            float sqrOffset = offset.sqrMagnitude, horizon = lightDistance + light.Range;
            if (sqrOffset >= horizon * horizon) return false;
            bounds = Bounds(light);
            // Torch lights sway by up to MotionRadius, so the box grows by that amount plus a
            // margin.
            if (light.IsTorch) bounds.Expand(TorchFlicker.MotionRadius + 0.11f);
            if (!GeometryUtility.TestPlanesAABB(planes, bounds)) return false;
            // Distance from the camera to the surface of the range sphere, zero when the camera is
            // inside it.
            distance = Mathf.Max(0f, Mathf.Sqrt(sqrOffset) - light.Range);
            return true;
        }

        /// <summary>Fade weight that reaches zero at the cutoff distance.</summary>
        public static float LodWeight(float distance, float cutoff, float maxFade) =>
            Mathf.Clamp01((cutoff - distance) / Mathf.Min(maxFade, cutoff * 0.15f));

        /// <summary>A cube for point lights, a finite-cone AABB for spots.</summary>
        public static Bounds Bounds(LightEntry light) => Bounds(light, light.Position);

        /// <summary>
        /// For a spot, each world axis gets the farthest reach of the cone along it. That is the
        /// full range when the axis lies inside the cone. Otherwise it is range times cos θ·cos α +
        /// sin θ·sin α, the cosine of the axis's angle to the nearest rim line, floored at zero.
        /// Example: Direction (0,-1,0), Angle 90 and Range 10 give cos α ≈ 0.707. The box then
        /// reaches 10 downward, 0 upward and 7.07 along each horizontal axis.
        /// </summary>
        public static Bounds Bounds(LightEntry light, Vector3 position)
        {
            float range = light.Range;
            // A point light's box is a cube with half-size Range.
            if (light.Kind == LightKind.Point) return new Bounds(position, Vector3.one * (range * 2f));
            Vector3 axis = light.Direction;
            float radians = light.Angle * 0.5f * Mathf.Deg2Rad, cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
            float Extent(float dot) => dot >= cos ? range : range * Mathf.Max(0f, dot * cos + Mathf.Sqrt(Mathf.Max(0f, 1f - dot * dot)) * sin);
            var max = new Vector3(Extent(axis.x), Extent(axis.y), Extent(axis.z));
            var min = new Vector3(Extent(-axis.x), Extent(-axis.y), Extent(-axis.z));
            var bounds = new Bounds();
            bounds.SetMinMax(position - min, position + max);
            return bounds;
        }

        // Cube faces in the order +X,-X,+Y,-Y,+Z,-Z.
        private static readonly Vector3[] FaceAxes =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back
        };
        /// <summary>
        /// Tangent axes spanning each face, indexed like FaceAxes.
        /// </summary>
        private static readonly Vector3[] FaceTangentU =
        {
            Vector3.back, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, Vector3.left
        };
        private static readonly Vector3[] FaceTangentV =
        {
            Vector3.down, Vector3.down, Vector3.forward, Vector3.back, Vector3.down, Vector3.down
        };

        /// <summary>Cube faces a light can reach: all six for points, those near the cone axis for spots.</summary>
        public static int ShadowFaces(LightEntry light)
        {
            if (light.Kind == LightKind.Point) return 0b111111;
            // A spot needs a face when that face's axis is within the half-angle plus 60° of the
            // light's direction. Example: Angle 55 gives 87.5° and a threshold near 0.044. A light
            // pointing straight down then needs only -Y, mask 0b001000.
            float threshold = Mathf.Cos(Mathf.Min(180f, light.Angle * 0.5f + 60f) * Mathf.Deg2Rad);
            int faces = 0;
            for (int i = 0; i < FaceAxes.Length; i++)
                if (Vector3.Dot(light.Direction, FaceAxes[i]) >= threshold) faces |= 1 << i;
            return faces;
        }

        /// <summary>Removes faces whose frustum quad and origin lie wholly outside one camera plane.</summary>
        public static int VisibleShadowFaces(Plane[] cameraPlanes, LightEntry light, Vector3 origin)
        {
            int baseFaces = ShadowFaces(light);
            // Without a full set of six camera planes, no face is dropped.
            if (cameraPlanes == null || cameraPlanes.Length < 6) return baseFaces;
            // Reach of each face frustum: the range plus the torch sway margin for torches, or a
            // small margin for other lights.
            float distance = light.Range + (light.IsTorch ? TorchFlicker.MotionRadius + 0.17f : 0.06f);
            for (int i = 0; i < FaceAxes.Length; i++)
            {
                int bit = 1 << i;
                if ((baseFaces & bit) == 0) continue;
                // Quad at the far end of the face's frustum, 14% wider than the ±distance edges of
                // a 90° face. Together with the origin it spans the face's pyramid.
                var center = FaceAxes[i] * distance; var u = FaceTangentU[i] * (distance * 1.14f); var v = FaceTangentV[i] * (distance * 1.14f);
                var d0 = origin + center - u - v; var d1 = origin + center + u - v; var d2 = origin + center - u + v; var d3 = origin + center + u + v;
                for (int side = 0; side < 6; side++)
                {
                    var plane = cameraPlanes[side];
                    // Unity's frustum planes face inward. When all five points lie behind one
                    // plane, the whole pyramid, their convex hull, is outside the view.
                    if (plane.GetDistanceToPoint(origin) < 0f && plane.GetDistanceToPoint(d0) < 0f && plane.GetDistanceToPoint(d1) < 0f &&
                        plane.GetDistanceToPoint(d2) < 0f && plane.GetDistanceToPoint(d3) < 0f) { baseFaces &= ~bit; break; }
                }
            }
            return baseFaces;
        }

        /// <summary>Picks a power-of-two shadow map size from the viewport's pixel size, with hysteresis.</summary>
        public static int SelectShadowResolution(LightEntry light, Camera camera, Vector4 viewportRect,
            int maxResolution, int currentResolution, bool allowDowngrade)
        {
            // With a cap at or below 256 there is nothing to choose, so the result is never below
            // 256. Without a camera the cap is used.
            if (maxResolution <= 256 || camera == null) return Mathf.Max(256, maxResolution);
            // Viewports spanning the full width or height keep the maximum resolution.
            if (viewportRect.x <= .002f && viewportRect.z >= .998f || viewportRect.y <= .002f && viewportRect.w >= .998f) return maxResolution;
            // Pixel size of the light's rectangle in the camera's scaled pixels.
            float width = (viewportRect.z - viewportRect.x) * camera.scaledPixelWidth, height = (viewportRect.w - viewportRect.y) * camera.scaledPixelHeight;
            float diameter = Mathf.Max(width, height), target;
            // A spot's shadow map spans its cone, so wider cones need fewer texels per screen
            // pixel. The tangent of the half-angle is clamped to 0.25..1.2.
            if (light.Kind == LightKind.Spot)
            {
                float tangent = Mathf.Clamp(Mathf.Tan(light.Angle * 0.5f * Mathf.Deg2Rad), 0.25f, 1.2f);
                target = diameter * 0.95f / tangent;
            }
            else target = diameter * 0.85f;
            // A rectangle at least 180 px across never drops below 512, or below the cap if the
            // cap is lower.
            int floor = diameter >= 180f ? Mathf.Min(512, maxResolution) : 256;
            if (currentResolution > 0 && currentResolution <= maxResolution)
            {
                if (target > currentResolution * 1.12f) return Mathf.Min(maxResolution, NextPowerOfTwo(Mathf.CeilToInt(target)));
                if (allowDowngrade && target < currentResolution * 0.42f) return Mathf.Clamp(NextPowerOfTwo(Mathf.CeilToInt(target)), floor, maxResolution);
                return Mathf.Max(floor, currentResolution);
            }
            // Without a usable current size, the choice depends on the target alone.
            return Mathf.Clamp(NextPowerOfTwo(Mathf.CeilToInt(target)), floor, maxResolution);
        }

        /// <summary>
        /// Only 256, 512, 1024 and 2048 are produced; anything above 1024 becomes 2048.
        /// </summary>
        private static int NextPowerOfTwo(int value)
        {
            if (value <= 256) return 256;
            if (value <= 512) return 512;
            if (value <= 1024) return 1024;
            return 2048;
        }

        /// <summary>Viewport rectangle covered by the bounds in this camera.</summary>
        public static bool TryViewportBounds(Matrix4x4 view, Matrix4x4 proj, Matrix4x4 viewProj, float near,
            bool orthographic, Bounds bounds, bool pointLight, out Vector4 rect)
        {
            // Starts as the whole screen. In perspective it becomes the sphere's rectangle, and
            // the box projection below is intersected with it.
            var full = new Vector4(0, 0, 1, 1);

            // Perspective: bound by the projected bounding sphere; point lights use it directly.
            if (!orthographic)
            {
                // A point light's box is a cube of half-size Range, so extents.x is exactly the
                // light's radius. Other boxes use the enclosing sphere.
                float radius = pointLight ? bounds.extents.x : bounds.extents.magnitude;
                if (!TrySphereViewportRect(view, proj, near, bounds.center, radius, out full)) { rect = default; return false; }
                if (pointLight) { rect = full; return rect.z > rect.x && rect.w > rect.y; }
            }

            // Otherwise project the eight box corners and intersect with the rectangle so far.
            var worldCenter = bounds.center; var worldExtents = bounds.extents;
            float minx = 1, miny = 1, maxx = 0, maxy = 0;
            for (int i = 0; i < 8; i++)
            {
                float x = worldCenter.x + ((i & 1) == 0 ? -worldExtents.x : worldExtents.x);
                float y = worldCenter.y + ((i & 2) == 0 ? -worldExtents.y : worldExtents.y);
                float z = worldCenter.z + ((i & 4) == 0 ? -worldExtents.z : worldExtents.z);
                // The third row of the view matrix gives view-space z. It is negated because the
                // camera looks down -z.
                float viewDepth = -(view.m20 * x + view.m21 * y + view.m22 * z + view.m23);
                // A corner at or behind the near plane cannot be projected reliably, so the
                // rectangle found so far is returned instead.
                if (viewDepth <= near) { rect = full; return rect.z > rect.x && rect.w > rect.y; }
                float clipW = viewProj.m30 * x + viewProj.m31 * y + viewProj.m32 * z + viewProj.m33;
                if (Mathf.Abs(clipW) < 1e-6f) { rect = full; return rect.z > rect.x && rect.w > rect.y; }
                // Clip to viewport: u = (clip x / w) * 0.5 + 0.5, and likewise for v.
                float invW = .5f / clipW;
                float u = (viewProj.m00 * x + viewProj.m01 * y + viewProj.m02 * z + viewProj.m03) * invW + .5f;
                float v = (viewProj.m10 * x + viewProj.m11 * y + viewProj.m12 * z + viewProj.m13) * invW + .5f;
                minx = Mathf.Min(minx, u); miny = Mathf.Min(miny, v); maxx = Mathf.Max(maxx, u); maxy = Mathf.Max(maxy, v);
            }
            // Clamped to the screen and intersected with the earlier rectangle. An empty result
            // means there is nothing to draw.
            rect = new Vector4(Mathf.Max(full.x, Mathf.Clamp01(minx)), Mathf.Max(full.y, Mathf.Clamp01(miny)),
                Mathf.Min(full.z, Mathf.Clamp01(maxx)), Mathf.Min(full.w, Mathf.Clamp01(maxy)));
            return rect.z > rect.x && rect.w > rect.y;
        }

        private static bool TrySphereViewportRect(Matrix4x4 view, Matrix4x4 proj, float near, Vector3 worldCenter,
            float radius, out Vector4 rect)
        {
            const float guard = 0.004f;
            var center = view.MultiplyPoint3x4(worldCenter);
            float depth = -center.z;
            // The sphere's farthest point is no deeper than the near plane, so none of it can be
            // seen.
            if (depth + radius <= near) { rect = default; return false; }
            float crossing = radius + near;
            // When the camera is within radius plus near of the centre, the sphere may reach the
            // near plane around the camera, so the full screen is returned.
            if (center.x * center.x + center.y * center.y + depth * depth <= crossing * crossing)
            {
                rect = new Vector4(0f, 0f, 1f, 1f);
                return true;
            }

            // The offsets -m02 and -m12 handle off-centre projections, since NDC x = m00·x/depth −
            // m02.
            ProjectSphereAxis(center.x, depth, radius, near, proj.m00, -proj.m02, out float minU, out float maxU);
            ProjectSphereAxis(center.y, depth, radius, near, proj.m11, -proj.m12, out float minV, out float maxV);
            // A small guard widens the rectangle on each side before clamping it to the screen.
            rect = new Vector4(Mathf.Clamp01(minU - guard), Mathf.Clamp01(minV - guard),
                Mathf.Clamp01(maxU + guard), Mathf.Clamp01(maxV + guard));
            return rect.z > rect.x && rect.w > rect.y;
        }

        /// <summary>Projects the sphere's two tangent points on one screen axis into [0,1]; points at or before the near plane clamp to the edge.</summary>
        private static void ProjectSphereAxis(float ca, float cz, float r, float near, float scale, float offset,
            out float minUv, out float maxUv)
        {
            float d2 = ca * ca + cz * cz, r2 = r * r;
            // Origin inside the sphere: cover the whole axis.
            if (d2 <= r2) { minUv = 0f; maxUv = 1f; return; }
            // (tx, tz) is the centre vector turned one way and then the other by the angle whose
            // sine is r/d. Each result points along a ray that touches the sphere, and only the
            // ratio tx/tz is projected.
            float inv = 1f / Mathf.Sqrt(d2), tangent = r * inv, normal = Mathf.Sqrt(d2 - r2) * inv;
            float tx = ca * normal - cz * tangent, tz = cz * normal + ca * tangent;
            minUv = tz <= near ? 0f : (scale * tx / tz + offset) * .5f + .5f;
            tx = ca * normal + cz * tangent; tz = cz * normal - ca * tangent;
            maxUv = tz <= near ? 1f : (scale * tx / tz + offset) * .5f + .5f;
        }
    }
}
