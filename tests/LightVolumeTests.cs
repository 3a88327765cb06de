/*
 * Checks the LightVolume helpers that size and cull a light's shadow work. They cover the
 * axis-aligned bounds of point cubes and spot cones, the cube faces a cone can touch, and which of
 * those faces the view frustum sees. They also cover the shadow-map size chosen from the light's
 * viewport rectangle, that rectangle itself, and the visibility test by state, distance and
 * frustum. Face masks use bit i for Unity's CubemapFace i, so 0b001000 is negative Y. A spot keeps
 * a face when the face's axis lies within half the cone angle plus 60° of its direction. So a
 * downward 120° cone (60 + 60 = 120°) keeps ±X and ±Z at 90° but not +Y at 180°, giving 0b111011.
 */
using UnityEngine;
using Xunit;

namespace TSDynamicLights.Tests;

public class LightVolumeTests
{
    /// <summary>
    /// Height is fixed at 0 so bounds can be read relative to Anchor; a null direction becomes
    /// straight down, and any direction is normalized, so (1, 1, 0) in the data acts as a unit
    /// vector at 45°.
    /// </summary>
    static LightEntry Light(LightKind kind, Vector3 pos, float range = 10f, float angle = 55f, Vector3? dir = null) =>
        new LightEntry { Kind = kind, Anchor = pos, Height = 0f, Range = range, Angle = angle, Direction = (dir ?? Vector3.down).normalized };

    /// <summary>
    /// Absolute tolerance of 0.001 by default, enough for the four-decimal expected values in the
    /// data.
    /// </summary>
    static void Near(float expected, float actual, float tol = 1e-3f) => Assert.True(Mathf.Abs(expected - actual) <= tol, $"expected {expected}, got {actual}");

    // A camera at the origin looking along +z on a 1920x1080 screen (fov 60, near 0.3).
    static Camera Cam(bool ortho = false)
    {
        // Resetting first keeps cameras and objects from earlier tests out of this one's frustum
        // and scene.
        EngineHost.Reset();
        var cam = new GameObject("cam").AddComponent<Camera>();
        cam.orthographic = ortho;
        return cam;
    }

    /// <summary>
    /// Six planes in Unity's frustum order; VisibleShadowFaces is expected to cull nothing when
    /// given fewer.
    /// </summary>
    static Plane[] Planes(Camera cam) { var p = new Plane[6]; GeometryUtility.CalculateFrustumPlanes(cam, p); return p; }

    // Catches a wrong cone reach per axis (inside-cone axes, rim formula, the zero floor) and a cube for points.
    [Theory]
    [InlineData(1, 0, -1, 0, 90, -7.0711f, -10, -7.0711f, 7.0711f, 0, 7.0711f)]
    [InlineData(1, 1, 0, 0, 60, 0, -5, -5, 10, 5, 5)]
    [InlineData(1, 1, -1, 0, 120, -2.5882f, -10, -8.6603f, 10, 2.5882f, 8.6603f)]
    [InlineData(0, 0, -1, 0, 90, -10, -10, -10, 10, 10, 10)]
    public void LightVolumeBoundsReachTheConeOnEachAxis(int kind, float dx, float dy, float dz, float angle,
        float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
    {
        var pos = new Vector3(1f, 2f, 3f);
        // Range 10 with the case's angle: a 90° spot pointing down reaches 10 along −Y and sin 45°
        // × 10 ≈ 7.0711 sideways on X and Z, while kind 0 gives the ±10 cube here whatever the
        // direction.
        var b = LightVolume.Bounds(Light((LightKind)kind, pos, 10f, angle, new Vector3(dx, dy, dz)));
        // Offsets from the anchor make the expected data independent of the chosen position (1, 2,
        // 3).
        Vector3 min = b.min - pos, max = b.max - pos;
        Near(minX, min.x); Near(minY, min.y); Near(minZ, min.z);
        Near(maxX, max.x); Near(maxY, max.y); Near(maxZ, max.z);
    }

    // Catches a wrong face threshold (half-angle plus 60°) or face order.
    [Theory]
    [InlineData(0, 0, -1, 0, 55, 63)]
    [InlineData(1, 0, -1, 0, 55, 0b001000)]
    [InlineData(1, 0, -1, 0, 120, 0b111011)]
    [InlineData(1, 0, 0, 1, 12, 0b010000)]
    [InlineData(1, 1, -1, 0, 12, 0b001001)]
    [InlineData(1, 0.2f, -1, 0, 55, 0b001001)]
    [InlineData(1, 0, 0, -1, 40, 0b100000)]
    public void LightVolumeShadowFacesFollowTheCone(int kind, float dx, float dy, float dz, float angle, int expected) =>
        Assert.Equal(expected, LightVolume.ShadowFaces(Light((LightKind)kind, Vector3.zero, 10f, angle, new Vector3(dx, dy, dz))));

    // Catches dropping faces the camera sees, keeping faces wholly outside one plane, or culling without six planes.
    [Fact]
    public void LightVolumeVisibleFacesDropOnlyFacesOutsideTheView()
    {
        // The point light sits left of the view at x = −14 with range 5, while the camera looks
        // along +z from the origin.
        var planes = Planes(Cam());
        var point = Light(LightKind.Point, new Vector3(-14f, 0f, 10f), 5f);
        // Only −X and −Z are dropped (bits 1 and 5): within range 5, those faces' pyramids lie
        // wholly outside the left frustum plane.
        Assert.Equal(0b011101, LightVolume.VisibleShadowFaces(planes, point, point.Position));
        // Moving the eye in front of the camera leaves part of every face's pyramid in view, so
        // all six return.
        Assert.Equal(63, LightVolume.VisibleShadowFaces(planes, point, new Vector3(0f, 0f, 20f)));
        // Without planes, or with fewer than six, nothing is culled and the full mask 63 comes
        // back.
        Assert.Equal(63, LightVolume.VisibleShadowFaces(null, point, point.Position));
        Assert.Equal(63, LightVolume.VisibleShadowFaces(planes.Take(5).ToArray(), point, point.Position));
        // A downward spot behind the camera only has its −Y face, and that face lies outside the
        // view.
        var behind = Light(LightKind.Spot, new Vector3(0f, 0f, -20f), 5f);
        Assert.Equal(0, LightVolume.VisibleShadowFaces(planes, behind, behind.Position));
        // With the eye moved into view, the cone still limits the mask to −Y.
        Assert.Equal(0b001000, LightVolume.VisibleShadowFaces(planes, behind, new Vector3(0f, 0f, 20f)));
    }

    // Catches wrong size rules: the 256 minimum, full-span rectangles, the spot tangent clamp, the 180 px floor,
    // the 1.12 / 0.42 hysteresis, allowDowngrade, and a current size above the cap.
    [Theory]
    [InlineData(0, 55, 0.2f, 0.4f, 0.3f, 0.41f, 128, 0, true, 256)]
    [InlineData(0, 55, 0.4f, 0f, 0.41f, 1f, 2048, 0, true, 2048)]
    [InlineData(0, 55, 0.2f, 0.4f, 0.278125f, 0.41f, 2048, 0, true, 256)]
    [InlineData(0, 55, 0.2f, 0.4f, 0.3041667f, 0.41f, 2048, 0, true, 512)]
    [InlineData(0, 55, 0.2f, 0.4f, 0.5645833f, 0.41f, 512, 0, true, 512)]
    [InlineData(0, 55, 0.2f, 0.4f, 0.5645833f, 0.41f, 2048, 0, true, 1024)]
    [InlineData(1, 90, 0.2f, 0.4f, 0.5125f, 0.41f, 2048, 0, true, 1024)]
    [InlineData(1, 120, 0.2f, 0.4f, 0.5645833f, 0.41f, 2048, 0, true, 1024)]
    [InlineData(1, 12, 0.2f, 0.4f, 0.3041667f, 0.41f, 2048, 0, true, 1024)]
    [InlineData(0, 55, 0.2f, 0.4f, 0.8979167f, 0.41f, 2048, 1024, true, 1024)]
    [InlineData(0, 55, 0.2f, 0.4f, 0.9083333f, 0.41f, 2048, 1024, true, 2048)]
    [InlineData(0, 55, 0.2f, 0.4f, 0.4604167f, 0.41f, 2048, 1024, true, 512)]
    [InlineData(0, 55, 0.2f, 0.4f, 0.4604167f, 0.41f, 2048, 1024, false, 1024)]
    [InlineData(0, 55, 0.2f, 0.4f, 0.465625f, 0.41f, 2048, 1024, true, 1024)]
    [InlineData(0, 55, 0.2f, 0.4f, 0.3041667f, 0.41f, 2048, 256, true, 512)]
    [InlineData(0, 55, 0.2f, 0.4f, 0.8979167f, 0.41f, 1024, 2048, true, 1024)]
    public void LightVolumeShadowResolutionFollowsScreenSizeWithHysteresis(int kind, float angle, float x0, float y0, float x1, float y1,
        int max, int current, bool allowDowngrade, int expected)
    {
        // The camera's screen is 1920 px wide, so rect widths translate to pixels: 0.2 to
        // 0.3041667 is 200 px and gives 512, while 0.2 to 0.278125 is 150 px and gives 256.
        var cam = Cam();
        // Kind 0 rows use a point light. Kind 1 rows use a downward spot whose angle changes the
        // result for the same rectangle, so 200 px gives 1024 for a 12° cone.
        var light = Light((LightKind)kind, Vector3.zero, 10f, angle);
        // current is the size in use (0 for none) and max the cap: 700 px gives 1024 under a 2048
        // cap but 512 under 512. With current 1024, 500 px drops to 512 only when allowDowngrade
        // is true, 510 px keeps 1024, 1340 px stays 1024 and 1360 px rises to 2048.
        Assert.Equal(expected, LightVolume.SelectShadowResolution(light, cam, new Vector4(x0, y0, x1, y1), max, current, allowDowngrade));
        // Without a camera there is no screen size to measure, and the cap is returned as it is.
        Assert.Equal(1024, LightVolume.SelectShadowResolution(light, null, new Vector4(x0, y0, x1, y1), 1024, 0, true));
    }

    // Catches a wrong sphere rectangle (tangent math, guard, off-centre sign), the inside/behind cases,
    // a box not intersected with the sphere rectangle, and the orthographic box projection.
    [Fact]
    public void LightVolumeViewportRectsMatchTheProjection()
    {
        var cam = Cam();
        // TryViewportBounds takes matrices rather than a camera, so the combined view-projection
        // is passed alongside them.
        Matrix4x4 view = cam.worldToCameraMatrix, proj = cam.projectionMatrix, vp = proj * view;
        // After the matrices come the near plane 0.3, a perspective flag, the bounds, and whether
        // they are a point light's sphere.
        bool Rect(Bounds b, bool point, out Vector4 r) => LightVolume.TryViewportBounds(view, proj, vp, 0.3f, false, b, point, out r);

        // A point sphere straight ahead: centre 20 away, radius 2 (half the box size).
        Assert.True(Rect(new Bounds(new Vector3(0f, 0f, 20f), Vector3.one * 4f), true, out var r));
        // The sphere's angular radius has tangent r / √(d² − r²) = 2 / √396. Half the projection's
        // m00 or m11 turns that into viewport units, plus a 0.004 margin on each side.
        float t = 2f / Mathf.Sqrt(396f), hu = 0.5f * t * proj.m00 + 0.004f, hv = 0.5f * t * proj.m11 + 0.004f;
        Near(0.5f - hu, r.x); Near(0.5f - hv, r.y); Near(0.5f + hu, r.z); Near(0.5f + hv, r.w);

        // For an off-centre sphere, the rectangle must contain the projected box edges and may
        // exceed them by at most 0.02.
        Assert.True(Rect(new Bounds(new Vector3(10f, 0f, 20f), Vector3.one * 4f), true, out r));
        float left = cam.WorldToViewportPoint(new Vector3(8f, 0f, 20f)).x, right = cam.WorldToViewportPoint(new Vector3(12f, 0f, 20f)).x;
        Assert.InRange(r.x, left - 0.02f, left);
        Assert.InRange(r.z, right, right + 0.02f);

        // A camera inside the sphere (centre 1 away, radius 2) yields the whole viewport.
        Assert.True(Rect(new Bounds(new Vector3(0f, 0f, 1f), Vector3.one * 4f), true, out r));
        Assert.Equal(new Vector4(0, 0, 1, 1), r);
        // A sphere wholly behind the camera yields false.
        Assert.False(Rect(new Bounds(new Vector3(0f, 0f, -10f), Vector3.one * 4f), true, out _));

        // A spot gives a plain box, which the rectangle must match corner for corner.
        var spot = LightVolume.Bounds(Light(LightKind.Spot, new Vector3(0f, 2f, 10f), 4f, 30f));
        Assert.True(Rect(spot, false, out r));
        // In a perspective view the box's nearest face (min z) projects widest, so its corners set
        // the expected edges.
        Vector3 lo = cam.WorldToViewportPoint(new Vector3(spot.min.x, spot.min.y, spot.min.z)), hi = cam.WorldToViewportPoint(new Vector3(spot.max.x, spot.max.y, spot.min.z));
        Near(lo.x, r.x); Near(lo.y, r.y); Near(hi.x, r.z); Near(hi.y, r.w);

        // Orthographic camera with Unity's default size 5: half height 5, half width 5 × 1920 /
        // 1080.
        var ortho = Cam(true);
        Matrix4x4 ov = ortho.worldToCameraMatrix, op = ortho.projectionMatrix;
        Assert.True(LightVolume.TryViewportBounds(ov, op, op * ov, 0.3f, true, new Bounds(new Vector3(2f, 0f, 10f), Vector3.one * 2f), true, out r));
        // The box spans x 1 to 3 and y −1 to 1, so x maps to 0.5 + x / (2w) and y to 0.5 + y / 10,
        // giving 0.4 to 0.6 vertically.
        float w = 5f * 1920f / 1080f;
        Near(0.5f + 0.5f / w, r.x); Near(0.4f, r.y); Near(0.5f + 1.5f / w, r.z); Near(0.6f, r.w);
    }

    // Catches visibility of dark or disabled lights, a wrong distance horizon, no frustum test, or no torch margin.
    [Fact]
    public void LightVolumeVisibleBoundsCullByStateDistanceAndFrustum()
    {
        var planes = Planes(Cam());
        // Range 10 point light 39.9 ahead: the nearest point of its bounds is 29.9 away, inside
        // the 30 horizon.
        var light = Light(LightKind.Point, new Vector3(0f, 0f, 39.9f));
        // d is the distance from the eye to the bounds, and b is the light's cube of side 2 ×
        // range.
        Assert.True(LightVolume.TryVisibleBounds(light, Vector3.zero, planes, 30f, out var b, out float d));
        Near(29.9f, d);
        Near(20f, b.size.x);
        light.Anchor = new Vector3(0f, 0f, 40f);
        // At 40 the distance equals the horizon exactly and the light is culled, so the limit is
        // strict.
        Assert.False(LightVolume.TryVisibleBounds(light, Vector3.zero, planes, 30f, out _, out _));
        light.Anchor = new Vector3(0f, 0f, 5f);
        // With the eye inside the bounds the distance is 0.
        Assert.True(LightVolume.TryVisibleBounds(light, Vector3.zero, planes, 30f, out _, out d));
        Assert.Equal(0f, d);
        // A torch's bounds grow by the flicker motion radius plus 0.11 on the measured size.
        light.Torch = true;
        Assert.True(LightVolume.TryVisibleBounds(light, Vector3.zero, planes, 30f, out b, out _));
        Near(20f + TorchFlicker.MotionRadius + 0.11f, b.size.x);
        // Each change alone must cull an otherwise visible light: disabled, zero intensity, black,
        // or moved to x −35, which leaves the frustum but stays within the horizon.
        foreach (var change in new Action<LightEntry>[] { l => l.Enabled = false, l => l.Intensity = 0f, l => l.Color = Color.black, l => l.Anchor = new Vector3(-35f, 0f, 5f) })
        {
            // A fresh light per case, so one change does not carry into the next.
            var culled = Light(LightKind.Point, new Vector3(0f, 0f, 5f));
            change(culled);
            Assert.False(LightVolume.TryVisibleBounds(culled, Vector3.zero, planes, 30f, out _, out _));
        }
    }
}
