/*
 * Exercises the shadow side of the renderer against the engine host: CalibrateOutput's fit of
 * custom light values, cube-face selection, and how ShadowCache schedules, sizes, pauses and frees
 * per-light cube maps. It also covers how MiniatureCasters reports and draws creatures, and when
 * BoardOccluderCapture reuses its recorded draws. Step advances one frame, then passes every light
 * to ShadowCache.Update with one shared viewport rectangle, and results are read from
 * RenderRecord's passes and the cache's maps. IntersectingFaces keeps a face when the box reaches
 * that face's 45° pyramid around the eye. A half-size 0.5 box at (5, 3.4, 0) tops out at y 3.9,
 * below x 4.5, so only +X is kept; at 3.99 the gap is within tolerance and +Y is added.
 */
using BepInEx.Logging;
using TSDynamicLights.Rendering;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Xunit;

namespace TSDynamicLights.Tests;

public class RenderingTests
{
    /// <summary>
    /// Absolute tolerance, 0.001 by default.
    /// </summary>
    static void Near(float expected, float actual, float tol = 1e-3f) => Assert.True(Mathf.Abs(expected - actual) <= tol, $"expected {expected}, got {actual}");
    /// <summary>
    /// Ids built from x and z keep each light distinct; height is 0 and range defaults to 10.
    /// </summary>
    static LightEntry Point(float x, float z, float range = 10f) => new LightEntry { Id = "l" + x + "_" + z, Anchor = new Vector3(x, 0f, z), Range = range };

    static void Board()
    {
        // Reset, boot and a fresh board id give each test an empty board with no tiles or
        // creatures carried over.
        EngineHost.Reset();
        GameHost.Boot();
        GameHost.OpenBoard(Guid.NewGuid());
    }

    static ShadowCache Cache(ComputeShader cull = null)
    {
        Board();
        // Maps are capped at 1024, the size the downgrade test first sees. A different compute
        // shader can be passed in, as the capture-failure test does.
        var cache = new ShadowCache(1024, new Shader("Dynamic Lights", 4), cull ?? new ComputeShader("DL Cull", "CullToCubeFaces"), new ManualLogSource("test"));
        // Binds the cache to the board just opened.
        cache.UseBoard(BoardSessionManager.BoardPresentation);
        return cache;
    }

    static readonly Material MiniMaterial = new Material(new Shader("Dynamic Lights", 4));
    /// <summary>
    /// Full covers the viewport; Small is 0.01 of it each way, small enough that the map drops to
    /// 256 once a downgrade is allowed.
    /// </summary>
    static readonly Vector4 Full = new Vector4(0f, 0f, 1f, 1f), Small = new Vector4(0.5f, 0.5f, 0.51f, 0.51f);

    // One frame, then the cache's update with the lights as shadow candidates (all with the given viewport rect).
    static void Step(ShadowCache cache, Vector4 rect, params LightEntry[] lights)
    {
        // Time moves before the update, which the delay, refresh and release tests count frames
        // against.
        EngineHost.Frame();
        var planes = new Plane[6];
        GeometryUtility.CalculateFrustumPlanes(Camera.main, planes);
        // Each light becomes one candidate with the same rectangle; lights left out of a call are
        // not candidates that frame.
        cache.Update(Camera.main, planes, lights.Select(l => new ShadowCandidate(l, rect)).ToArray(), MiniMaterial);
    }

    static IEnumerable<RenderPass> Renders(string target) =>
        RenderRecord.Passes.Where(p => p.Kind == "RenderToCubemap" && p.Target.name == target);
    /// <summary>
    /// Eye position of the first board capture recorded, or null when none is.
    /// </summary>
    static Vector3? BoardEye => Renders("Dynamic Lights board shadow map").Select(p => (Vector3?)p.Position).FirstOrDefault();
    /// <summary>
    /// 0 when the cache holds no map for the light.
    /// </summary>
    static int MapWidth(ShadowCache cache, LightEntry l) => cache.Map(l, out _, out _, out _)?.width ?? 0;

    // Catches wrong range/angle/intensity fits per kind (caps and range clamps) and wrong colour-space conversion.
    [Theory]
    [InlineData(true, 10f, 60f, 9.5f, 57f, 0.5f)]
    [InlineData(true, 1f, 60f, 0.95f, 57f, 1.05f)]
    [InlineData(false, 10f, 60f, 9.2447f, 60f, 0.80769f)]
    [InlineData(false, 1f, 60f, 1.05f, 60f, 1.1f)]
    [InlineData(false, 40f, 60f, 20f, 60f, 0.76304f)]
    public void RenderingCalibrateOutputFitsEachKind(bool spot, float range, float angle, float nativeRange, float nativeAngle, float factor)
    {
        var color = new Color(0.2f, 0.4f, 0.8f);
        float intensity = 2f;
        // With the last two flags off the colour passes through unchanged, and only range, angle
        // and intensity are fitted. A spot scales both range and angle by 0.95 (10 → 9.5, 60 →
        // 57), while a point's range is capped at 20 for 40.
        NativeLightRenderer.CalibrateOutput(spot, range, angle, false, false, out float r, out float a, ref color, ref intensity);
        Near(nativeRange, r); Near(nativeAngle, a); Near(2f * factor, intensity);
        Assert.Equal(new Color(0.2f, 0.4f, 0.8f), color);

        var lin = new Color(0.2f, 0.4f, 0.8f);
        float linIntensity = 2f;
        // Fourth argument set: the colour is converted with Color.gamma while the intensity factor
        // stays the same.
        NativeLightRenderer.CalibrateOutput(spot, range, angle, true, false, out _, out _, ref lin, ref linIntensity);
        Assert.Equal(new Color(0.2f, 0.4f, 0.8f).gamma, lin);
        Near(2f * factor, linIntensity);

        var legacy = new Color(0.2f, 0.4f, 0.8f);
        float legacyIntensity = 2f;
        // Both set: colour times intensity is taken to gamma. Intensity becomes the largest
        // component, and the colour is divided by it, so blue, the largest here, ends at 1.
        NativeLightRenderer.CalibrateOutput(spot, range, angle, true, true, out _, out _, ref legacy, ref legacyIntensity);
        var product = (new Color(0.2f, 0.4f, 0.8f) * (2f * factor)).gamma;
        Near(product.maxColorComponent, legacyIntensity);
        Near(product.r / product.maxColorComponent, legacy.r); Near(1f, legacy.b);

        var black = Color.black;
        float blackIntensity = 3f;
        // A black colour ends with intensity 0 and stays black.
        NativeLightRenderer.CalibrateOutput(spot, range, angle, true, true, out _, out _, ref black, ref blackIntensity);
        Assert.Equal((0f, Color.black), (blackIntensity, black));
    }

    // Catches wrong face limits (45° boundaries, tolerance), a missing eye offset, or an ignored face mask.
    [Theory]
    [InlineData(5, 0, 0, 1, 1, 1, 0, 0, 0, 63, 0b000001)]
    [InlineData(-5, 0, 0, 1, 1, 1, 0, 0, 0, 63, 0b000010)]
    [InlineData(0, 0, -5, 1, 1, 1, 0, 0, 0, 63, 0b100000)]
    [InlineData(0, -3, 0, 1, 1, 1, 0, 0, 0, 63, 0b001000)]
    [InlineData(5, 5, 0, 0.5f, 0.5f, 0.5f, 0, 0, 0, 63, 0b000101)]
    [InlineData(5, 3.4f, 0, 0.5f, 0.5f, 0.5f, 0, 0, 0, 63, 0b000001)]
    [InlineData(5, 3.99f, 0, 0.5f, 0.5f, 0.5f, 0, 0, 0, 63, 0b000101)]
    [InlineData(0, 0, 0, 1, 1, 1, 0, 0, 0, 63, 63)]
    [InlineData(0, 0, 0, 1, 1, 1, 0, 0, 0, 0b010100, 0b010100)]
    [InlineData(5, 0, 0, 1, 1, 1, 10, 0, 0, 63, 0b000010)]
    public void RenderingIntersectingFacesFollowFacePyramids(float cx, float cy, float cz, float ex, float ey, float ez,
        float eyeX, float eyeY, float eyeZ, int mask, int expected) =>
        Assert.Equal(expected, CubemapFaceCommands.IntersectingFaces(new Bounds(new Vector3(cx, cy, cz), new Vector3(ex, ey, ez) * 2f),
            new Vector3(eyeX, eyeY, eyeZ), mask));

    // Catches picking required captures by list order instead of never-captured / oldest board capture first.
    [Fact]
    public void RenderingShadowCacheCapturesOldestRequiredSlotFirst()
    {
        // One board capture per update: the first three steps capture a, b and c, none of which
        // had been captured before.
        var cache = Cache();
        LightEntry a = Point(0f, 0f), b = Point(2f, 0f), c = Point(-2f, 0f);
        var order = new List<Vector3?>();
        for (int i = 0; i < 3; i++) { Step(cache, Full, a, b, c); order.Add(BoardEye); }
        // Once all three are captured, none is required and no board capture happens.
        Step(cache, Full, a, b, c);
        Assert.Null(BoardEye);
        // Placing a tile makes board captures required again; with the list reversed, the order
        // stays a, b, c, oldest capture first.
        GameHost.PlaceTile(30f, 30f);
        for (int i = 0; i < 3; i++) { Step(cache, Full, c, b, a); order.Add(BoardEye); }
        Assert.Equal(new Vector3?[] { a.Position, b.Position, c.Position, a.Position, b.Position, c.Position }, order);
    }

    // Catches downgrades without the 0.5 s wait, a wait that is not reset by a frame without downgrade, or a wait on upgrades.
    [Fact]
    public void RenderingShadowCacheDelaysDowngradesHalfASecond()
    {
        var cache = Cache();
        var a = Point(0f, 0f);
        // A full-viewport rectangle gives the 1024 cap at once.
        Step(cache, Full, a);
        Assert.Equal(1024, MapWidth(cache, a));
        // 20 small frames start the wait, then one full frame resets it, so 25 more small frames
        // still fall short of 0.5 s.
        for (int i = 0; i < 20; i++) Step(cache, Small, a);
        Step(cache, Full, a);
        for (int i = 0; i < 25; i++) Step(cache, Small, a);
        Assert.Equal(1024, MapWidth(cache, a));
        // Ten more small frames pass 0.5 s and the map drops to the 256 minimum; the next full
        // frame upgrades at once, with no wait.
        for (int i = 0; i < 10; i++) Step(cache, Small, a);
        Assert.Equal(256, MapWidth(cache, a));
        Step(cache, Full, a);
        Assert.Equal(1024, MapWidth(cache, a));
    }

    // Catches SetRefreshRate not moving pending miniature deadlines by the interval change (or a rate other than 60 not meaning 30).
    [Fact]
    public void RenderingShadowCacheShiftsMiniatureDeadlinesOnRateChange()
    {
        var cache = Cache();
        var a = Point(0f, 0f);
        // A creature beside the light becomes a miniature caster.
        GameHost.PlaceCreature(1f, 1f);
        Step(cache, Full, a);
        var refreshed = new List<bool>();
        void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // The x position alternates each frame, so the creature keeps moving and keeps
                // needing a refresh.
                GameHost.MoveCreature(0, 1f + (Time.frameCount % 2) * 0.05f, 1f);
                Step(cache, Full, a);
                // The board map was captured on the first step, so only miniature maps may redraw.
                Assert.Null(BoardEye);
                refreshed.Add(Renders("Dynamic Lights miniature shadow map").Any());
            }
        }
        Run(4);
        // The every-other-frame pattern can start on either phase; one extra frame aligns it so
        // the last four read false, true, false, true.
        if (!refreshed.Last()) Run(1);
        Assert.Equal(new[] { false, true, false, true }, refreshed.Skip(refreshed.Count - 4));
        refreshed.Clear();
        // At 60 the miniature map refreshes on every frame.
        cache.SetRefreshRate(60);
        Run(3);
        Assert.Equal(new[] { true, true, true }, refreshed);
        refreshed.Clear();
        // Any other rate, 45 here, falls back to every other frame.
        cache.SetRefreshRate(45);
        Run(4);
        Assert.Equal(new[] { false, true, false, true }, refreshed);
    }

    // Catches slots kept past 5 s unused, dropped before, or kept for a disabled or unshadowed light.
    [Fact]
    public void RenderingShadowCacheReleasesIdleAndSwitchedOffSlots()
    {
        var cache = Cache();
        LightEntry a = Point(0f, 0f), b = Point(3f, 0f), c = Point(-3f, 0f);
        // Three steps capture the board maps of all three lights.
        for (int i = 0; i < 3; i++) Step(cache, Full, a, b, c);
        var map = cache.Map(a, out _, out _, out _);
        Assert.True(map.IsCreated());
        // Disabling b and turning c's shadows off frees their maps even though both are switched
        // back on before the check. a, left out of the calls, keeps its map until it has been
        // unused long enough.
        b.Enabled = false;
        c.Shadows = ShadowMode.Off;
        for (int i = 0; i < 298; i++) Step(cache, Full, b, c);
        b.Enabled = true;
        c.Shadows = ShadowMode.Hard;
        Assert.Null(cache.Map(b, out _, out _, out _));
        Assert.Null(cache.Map(c, out _, out _, out _));
        Assert.Same(map, cache.Map(a, out _, out _, out _));
        // Three more frames with no candidates take a past 5 s unused, and its render texture is
        // released.
        for (int i = 0; i < 3; i++) Step(cache, Full);
        Assert.Null(cache.Map(a, out _, out _, out _));
        Assert.False(map.IsCreated());
    }

    /// <summary>
    /// Collects the text of warning-level events only, so retry warnings can be counted.
    /// </summary>
    sealed class Warnings : ILogListener
    {
        public readonly List<string> Lines = new List<string>();
        public void LogEvent(object sender, LogEventArgs e) { if (e.Level == LogLevel.Warning) Lines.Add(e.Data.ToString()); }
        public void Dispose() { }
    }

    // Catches a capture failure that is not paused for 5 s (retried every frame, maps served) or never resumed.
    [Fact]
    public void RenderingShadowCachePausesFiveSecondsAfterACaptureFailure()
    {
        var log = new Warnings();
        // Clearing the other listeners keeps the count to this test's messages; the finally block
        // removes the listener again.
        Logger.Listeners.Clear();
        Logger.Listeners.Add(log);
        try
        {
            // Capture is made to fail with a different compute shader and with the camera
            // controller's culling shader cleared through reflection.
            var cache = Cache(new ComputeShader("no kernel"));
            var cull = typeof(CameraController).GetProperty(nameof(CameraController.CullingComputeShader));
            var prototype = cull.GetValue(CameraController.Instance);
            cull.SetValue(CameraController.Instance, null);
            var a = Point(0f, 0f);
            Step(cache, Full, a);
            // The failed capture marks the cache unavailable and logs one retry warning.
            Assert.False(cache.Available);
            Assert.Single(log.Lines, l => l.StartsWith("Dynamic Lights will retry shadow capture"));
            // Restoring the shader would let capture succeed, yet for 295 frames the cache neither
            // captures nor serves a map.
            cull.SetValue(CameraController.Instance, prototype);
            int captures = 0;
            for (int i = 0; i < 295; i++) { Step(cache, Full, a); captures += Renders("Dynamic Lights board shadow map").Count(); }
            Assert.Equal(0, captures);
            Assert.Null(cache.Map(a, out _, out _, out _));
            // Ten more frames pass the 5 s pause: the cache is available again and serves a map,
            // with no second warning.
            for (int i = 0; i < 10; i++) Step(cache, Full, a);
            Assert.True(cache.Available);
            Assert.NotNull(cache.Map(a, out _, out _, out _));
            Assert.Single(log.Lines);
        }
        finally { Logger.Listeners.Remove(log); }
    }

    // Catches casters not tracked, re-invalidated while still, missing their old or new bounds on a move,
    // or dropped without invalidating where they were (out of range, out of the light, shadows off).
    [Fact]
    public void RenderingMiniatureCastersInvalidateOldAndNewBounds()
    {
        Board();
        // Range 3: a creature at x 2 is inside it and one at x 3.8 is outside.
        var light = Point(0f, 0f, 3f);
        var minis = new MiniatureCasters();
        var seen = new List<Bounds>();
        // Bounds of the creature standing at x: 0.6 wide, 1 tall, base at y 0.
        Bounds At(float x) => new Bounds(new Vector3(x, 0.5f, 0f), new Vector3(0.6f, 1f, 0.6f));
        void Expect(params Bounds[] expected)
        {
            seen.Clear();
            // Invalidations arrive through seen.Add, and their order is checked, so old bounds
            // must come before new ones.
            minis.Update(new[] { light }, seen.Add, Time.unscaledTimeAsDouble, 1.0 / 30.0);
            Assert.Equal(expected.Length, seen.Count);
            for (int i = 0; i < seen.Count; i++) Assert.True((seen[i].center - expected[i].center).magnitude + (seen[i].size - expected[i].size).magnitude < 1e-3f);
        }
        int creature = GameHost.PlaceCreature(1f, 0f);
        // A new creature invalidates where it stands, and a still one invalidates nothing on the
        // next update.
        Expect(At(1f));
        Expect();
        GameHost.MoveCreature(creature, 2f, 0f);
        // A move invalidates the old place, then the new one.
        Expect(At(1f), At(2f));
        var faces = Enumerable.Range(0, 6).Select(_ => new CommandBuffer()).ToArray();
        // The creature lies to +X of the light, so only face 0 gets a draw; the returned mask
        // lists the faces drawn.
        Assert.Equal(0b000001, minis.Record(faces, light, light.Position, 63, MiniMaterial));
        Assert.Single(faces[0].Commands, c => c.Name == "DrawMesh");
        // Mask 62 leaves out face 0, so nothing is drawn.
        Assert.Equal(0, minis.Record(faces, light, light.Position, 62, MiniMaterial));
        // Moving out of range invalidates only where it was; it is no longer tracked, so the
        // following update is empty.
        GameHost.MoveCreature(creature, 3.8f, 0f);
        Expect(At(2f));
        Expect();
        GameHost.MoveCreature(creature, 2f, 0f);
        Expect(At(2f));
        // A far move likewise invalidates only the last place inside range.
        GameHost.MoveCreature(creature, 50f, 0f);
        Expect(At(2f));
        GameHost.MoveCreature(creature, 1f, 0f);
        Expect(At(1f));
        // Turning the light's shadows off drops the caster and invalidates its last place.
        light.Shadows = ShadowMode.Off;
        Expect(At(1f));
    }

    // Catches a skinned miniature baked with its scale and then scaled again by its world matrix.
    [Fact]
    public void RenderingMiniatureCastersDrawSkinnedAtTheirOwnSize()
    {
        Board();
        var light = Point(0f, 0f, 3f);
        var minis = new MiniatureCasters();
        GameHost.PlaceCreature(1f, 0f, skinned: true);
        // Update picks up the skinned creature as a caster so Record has something to draw.
        minis.Update(new[] { light }, _ => { }, Time.unscaledTimeAsDouble, 1.0 / 30.0);
        var faces = Enumerable.Range(0, 6).Select(_ => new CommandBuffer()).ToArray();
        minis.Record(faces, light, light.Position, 63, MiniMaterial);
        var draw = faces[0].Commands.Single(c => c.Name == "DrawMesh");
        Bounds local = ((Mesh)draw.Args[0]).bounds;
        var m = (Matrix4x4)draw.Args[1];
        // Mesh bounds times the matrix scale must give the creature's own 0.6 × 1 size, not that
        // size scaled twice.
        Near(0.6f, local.size.x * m.m00);
        Near(1f, local.size.y * m.m11);
    }

    // Catches the direct (Direct3D 11) path executing a missing board face, which the camera path skips.
    [Fact]
    public void RenderingDirectFacesSkipMissingBoardFaces()
    {
        Board();
        // Switches the host to the Direct3D 11 path, which executes face buffers directly.
        DeviceHost.D3D11 = true;
        // Face 2 has no buffer.
        var faces = Enumerable.Range(0, 6).Select(face => face == 2 ? null : new CommandBuffer()).ToArray();
        new CubemapFaceCommands().Render(Camera.main, Vector3.zero, 3f, Target(), null, null, null, 0, 63, faces, null, Point(0f, 0f), null, null, null);
        // Five of six faces are executed, and the null face is skipped.
        Assert.Equal(5, RenderRecord.Passes.Count(p => p.Kind == "ExecuteCommandBuffer"));
    }

    static RenderTexture Target()
    {
        // 256-pixel cube target with one 32-bit float channel and a 24-bit depth buffer, created
        // before any capture uses it.
        var t = new RenderTexture(256, 256, 24, GraphicsFormat.R32_SFloat, 0) { dimension = TextureDimension.Cube };
        t.Create();
        return t;
    }

    // The plan's recorded draws for one face, as rendered by the last capture.
    static Command[] FaceDraws(int face) => RenderRecord.Passes.Last(p => p.Kind == "RenderToCubemap" && p.Face == (CubemapFace)face)
        .Buffers.Where(b => b.buffer.StartsWith("Dynamic lights face")).SelectMany(b => b.commands).ToArray();

    static Command Capture(BoardOccluderCapture capture, Camera cam, LightEntry light, RenderTexture target, Material material)
    {
        EngineHost.Frame();
        capture.Capture(BoardSessionManager.BoardPresentation, cam, light, light.Position, 63, target, null, material, 3,
            null, null, 0, null, null, null, null);
        // Face 3 has exactly one recorded draw, and callers compare these Command objects by
        // reference to see whether the layout was re-recorded.
        return FaceDraws(3).Single();
    }

    // Catches a layout re-recorded every time, kept after count changes or invalidation, or with stale face offsets.
    [Fact]
    public void RenderingBoardOccluderCaptureReRecordsLayoutOnlyWhenNeeded()
    {
        Board();
        var capture = new BoardOccluderCapture(BoardSessionManager.BoardPresentation, new ComputeShader("DL Cull", "CullToCubeFaces"), null);
        var cam = new GameObject("shadow cam").AddComponent<Camera>();
        var target = Target();
        var material = new Material(new Shader("Dynamic Lights", 4));
        var light = Point(4f, 4f, 3f);
        int offsetId = Shader.PropertyToID("TS_Zone_AssetMeshRendererOffset");
        // A tile under the light at (4, 4).
        GameHost.PlaceTile(4f, 4f);
        var first = Capture(capture, cam, light, target, material);
        // The first recorded draw carries an offset property of 3 and a sixth argument of 60.
        Assert.Equal((3, 60), (first.Properties.GetInt(offsetId), (int)first.Args[5]));
        // Nothing changed, so the same recorded command is reused.
        Assert.Same(first, Capture(capture, cam, light, target, material));
        // A second tile changes the count: a new command, with the offset now 6.
        GameHost.PlaceTile(5f, 4f);
        var grown = Capture(capture, cam, light, target, material);
        Assert.NotSame(first, grown);
        Assert.Equal(6, grown.Properties.GetInt(offsetId));
        // A far tile plus invalidation of its far zone leave this light's layout as it was.
        GameHost.PlaceTile(40f, 40f);
        capture.InvalidateZone(new Bounds(new Vector3(40f, 0.5f, 40f), Vector3.one));
        Assert.Same(grown, Capture(capture, cam, light, target, material));
        // Invalidating the zone under the light forces a new record.
        capture.InvalidateZone(new Bounds(new Vector3(4f, 0.5f, 4f), Vector3.one));
        var rerecorded = Capture(capture, cam, light, target, material);
        Assert.NotSame(grown, rerecorded);
        // InvalidateAll forces one as well.
        capture.InvalidateAll();
        Assert.NotSame(rerecorded, Capture(capture, cam, light, target, material));
    }

    // Catches a transform buffer that does not grow (rounded to 1024) or plans left pointing at the released old buffer.
    [Fact]
    public void RenderingBoardOccluderCaptureGrowsTransformsAndReRecordsEveryPlan()
    {
        Board();
        var capture = new BoardOccluderCapture(BoardSessionManager.BoardPresentation, new ComputeShader("DL Cull", "CullToCubeFaces"), null);
        var cam = new GameObject("shadow cam").AddComponent<Camera>();
        var target = Target();
        var material = new Material(new Shader("Dynamic Lights", 4));
        int transformsId = Shader.PropertyToID("TS_Zone_MasterTransformBuffer");
        ComputeBuffer Transforms(Command c) => (ComputeBuffer)c.Properties.Values[transformsId];
        LightEntry near = Point(4f, 4f, 3f), far = Point(28f, 8f, 3f);
        // The far light is captured first with only two tiles, so the transform buffer starts at
        // 1024 entries.
        GameHost.PlaceTile(28f, 8f);
        GameHost.PlaceTile(4f, 4f);
        var before = Transforms(Capture(capture, cam, far, target, material));
        Assert.Equal(1024, before.count);
        // 192 more tiles (16 × 12) outgrow 1024, so the buffer grows to 2048.
        for (int x = 0; x < 16; x++) for (int z = 0; z < 12; z++) GameHost.PlaceTile(x, z);
        var after = Transforms(Capture(capture, cam, near, target, material));
        Assert.Equal(2048, after.count);
        // The old buffer is released once it has been replaced.
        Assert.True(before.Released);
        // The far light's earlier plan is re-recorded to use the new buffer rather than the
        // released one.
        Assert.Same(after, Transforms(Capture(capture, cam, far, target, material)));
    }
}
