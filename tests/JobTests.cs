// One test per job J1..J15 of DESIGN.md, run through the plug-in as the start hosts it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ExitGames.Client.Photon;
using TMPro;
using TSDynamicLights.Net;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace TSDynamicLights.Tests;

public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Board2 is the board whose file J10 fills with unreadable text, so it stays apart from the
    /// board the other jobs save to.
    /// </summary>
    const string Board = "0f8fad5b-d9cb-469f-a165-70867728950e", Board2 = "11111111-2222-3333-4444-555555555555";
    /// <summary>
    /// Each test gets its own game folder under the temp path, so config and board files never leak
    /// between tests; Dispose deletes it.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Collects everything the host logs, so tests can search it for the start line, the fallback
    /// warning or the game's own key actions.
    /// </summary>
    readonly StringWriter _log = new StringWriter();
    Host _host;

    string ConfigDir => Path.Combine(_dir, "BepInEx", "config");
    /// <summary>
    /// Reads the file afresh on each use, so an assertion sees what the plug-in has written to disk
    /// by then.
    /// </summary>
    string Cfg => File.ReadAllText(Path.Combine(ConfigDir, "com.dalritra.talespire.dynamiclights.cfg"));
    /// <summary>
    /// Guid.Parse followed by the "N" format turns the dashed id into 32 hex digits with no dashes,
    /// which is the name the board's JSON file gets.
    /// </summary>
    string BoardFile(string id = Board) => Path.Combine(ConfigDir, "TSDynamicLights", "boards", Guid.Parse(id).ToString("N") + ".json");
    /// <summary>
    /// Parses the saved "Lights" array. Reading a board that has never been saved throws because
    /// the file is missing, so callers first run enough frames for the save.
    /// </summary>
    JsonElement SavedLights(string id = Board) => JsonDocument.Parse(File.ReadAllText(BoardFile(id))).RootElement.GetProperty("Lights");
    static string Screen => GUIScreen.Print();
    static GUIScreenItem Window => GUIScreen.Items.FirstOrDefault(i => i.Kind == "window");
    static Camera Cam => CameraController.GetCamera();
    static Light[] Lights => Object.FindObjectsOfType<Light>(true);
    /// <summary>
    /// Counts DrawProcedural commands across every command buffer on the camera; J11 and J13 expect
    /// one per light, and J12 expects none under Native.
    /// </summary>
    static int Draws => Cam.AttachedCommandBuffers.SelectMany(b => b.buffer.Commands).Count(c => c.Name == "DrawProcedural");
    /// <summary>
    /// Counts only the RenderToCubemap passes RenderRecord holds at that moment; J13 expects it to
    /// read 0 again after a couple of quiet frames.
    /// </summary>
    static int CubeRenders => RenderRecord.Passes.Count(p => p.Kind == "RenderToCubemap");

    Host Start(HostOptions options = null)
    {
        // GameDir is always forced to the test folder, so the config and board files land where
        // Cfg and BoardFile look.
        options ??= new HostOptions();
        options.GameDir = _dir;
        // Keeping the host in _host lets Dispose quit it. A second Start replaces it, which is why
        // J5 and J13 quit the first host before starting again.
        return _host = new Host(options, _log);
    }

    /// <summary>
    /// Clicks the board at the item's centre, the way a mouse click on the drawn control would
    /// land.
    /// </summary>
    void Click(GUIScreenItem item) => Run($"board-click {item.Center.x} {item.Center.y}");
    /// <summary>
    /// Delete toggles the panel, as J3 shows, so it is pressed only when no window is open;
    /// otherwise it would close the panel.
    /// </summary>
    void Open() { if (Window == null) Run("key Delete"); }
    void Run(params string[] lines) { foreach (string line in lines) _host.Run(line); }

    // A board open in GM mode with the panel open.
    void StartGm(params string[] more)
    {
        Start();
        // Without "gm on" the host shows the player's panel (J14), so GM mode comes before the
        // Delete that opens the panel.
        Run("board " + Board, "gm on", "key Delete");
        Run(more);
    }

    // GUI position (top-left) of a world point.
    static Vector2 Gui(Vector3 world)
    {
        // Viewport y grows upward while GUI y grows downward, so y is flipped. For example,
        // viewport (0.5, 0.25) on a 1920 by 1080 screen gives (960, 810).
        var v = Cam.WorldToViewportPoint(world);
        return new Vector2(v.x * UnityEngine.Screen.width, (1f - v.y) * UnityEngine.Screen.height);
    }

    /// <summary>
    /// A point 60% of the way from a to b, e.g. a (100, 100) and b (200, 100) give (160, 100). J9
    /// uses it to grab the gizmo between the light's centre and the "X" label.
    /// </summary>
    static Vector2 Toward(Vector2 a, Vector2 b) => a + (b - a) * 0.6f;
    static Vector3 Vec(JsonElement e) => new Vector3(e.GetProperty("x").GetSingle(), e.GetProperty("y").GetSingle(), e.GetProperty("z").GetSingle());

    public void Dispose()
    {
        // Quits only while the host's plug-in is still alive, since several tests quit it
        // themselves. Errors are swallowed so the room is still left and the folder still deleted.
        try { if (_host?.Plugin) _host.Quit(); } catch { }
        // Leaving the room after each test keeps one test's peers and messages from reaching the
        // next.
        PhotonRoom.Leave();
        try { Directory.Delete(_dir, true); } catch { }
    }

    // J1: settings not written, a bad backend or a NaN distance kept, or the wrong start line.
    [Fact]
    public void JobTests_J1_LoadBindsRepairsAndLogs()
    {
        Directory.CreateDirectory(ConfigDir);
        // The file starts with an unknown section name, a backend value of 7 and a NaN shadow
        // distance. The assertions expect Custom and 64 in their place while LightDistance 200 is
        // kept.
        File.WriteAllText(Path.Combine(ConfigDir, "com.dalritra.talespire.dynamiclights.cfg"),
            "[Рендер]\nLightingBackend = 7\n[DistanceLOD]\nShadowDistance = NaN\nLightDistance = 200\n");
        Start();
        string cfg = Cfg;
        // The remaining lines are values the file never set, so the plug-in must write each of
        // them back with its default.
        foreach (string line in new[] { "MenuKey = Delete", "Language = EN", "WindowX = -1", "WindowY = -1", "LightingBackend = Custom",
                     "Resolution = 512", "ShadowRefreshRate = 30", "ShadowDistance = 64", "LightDistance = 200" })
            Assert.Contains(line, cfg);
        Assert.Contains("[Info:TSDynamicLights] TSDynamicLights 0.2.7 initialized. Open with Delete.", _log.ToString());
    }

    static string LoginText() => Object.FindObjectsOfType<TMP_Text>(true).FirstOrDefault(t => t.name == "Copyright Text")?.text;
    /// <summary>
    /// Counts non-overlapping occurrences by the length that removing them frees, e.g. "ab ab" with
    /// "ab" gives (5 - 1) / 2 = 2. part must not be empty, or the integer division throws.
    /// </summary>
    static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    // J2: badge missing, doubled, lost on returning to Login, or left after quit.
    [Fact]
    public void JobTests_J2_LoginBadgeFollowsSceneAndGoesOnQuit()
    {
        Start();
        // The second round comes back to Login after joining and leaving a board, where the badge
        // must be there exactly once, not added again.
        for (int round = 0; round < 2; round++)
        {
            string text = LoginText();
            Assert.StartsWith(GameHost.CopyrightLine, text);
            Assert.Equal(1, Count(text, "Installed Mods:"));
            Assert.Equal(1, Count(text, "TSDynamicLights - 0.2.7"));
            Run("board " + Board, "leave", "frames 2");
        }
        _host.Quit();
        // After quit, the login text must no longer name the mod at all.
        Assert.DoesNotContain("TSDynamicLights", LoginText());
    }

    // J3/J4: the menu key not toggling, leaking to the game's Delete or Escape, acting while typing, Escape not stepping back, clicks passing through.
    [Fact]
    public void JobTests_J3_J4_PanelToggleBackAndBindings()
    {
        Start();
        Run("board " + Board, "gm on", "key Delete");
        Assert.NotNull(Window);
        Run("key Delete");
        Assert.Null(Window);
        // With chat on, Delete must be ignored, so the panel stays shut after chat goes off again.
        Run("chat on", "key Delete", "chat off");
        Assert.Null(Window);
        Run("key Delete");
        Assert.NotNull(Window);
        // The game logs this for its own Delete tool; its absence shows the menu key was kept from
        // the game.
        Assert.DoesNotContain("tool Delete action", _log.ToString());
        // Pending action: the first Escape cancels it, the second closes; the game's Escape handler is not reached.
        Run("click + Point Light");
        Assert.NotNull(GUIScreen.Find("LMB on surface to place light."));
        var w = Window.Rect;
        // This clicks 8 pixels inside the window's bottom-right corner, so it lands on the panel:
        // the pending placement must neither place a light nor be cancelled.
        Run($"board-click {w.xMax - 8} {w.yMax - 8}");
        Assert.NotNull(GUIScreen.Find("Board Lights (0)"));
        Run("key Escape");
        Assert.NotNull(Window);
        Assert.Null(GUIScreen.Find("LMB on surface to place light."));
        Run("key Escape");
        Assert.Null(Window);
        Assert.False(GUIManager.MainMenuIsOpen);
        // With the panel closed, the third Escape is the first one that may reach the game and
        // open its main menu.
        Run("key Escape");
        Assert.True(GUIManager.MainMenuIsOpen);
        Run("menu close", "key Delete", "click ×");
        Assert.Null(Window);
        Run("gm off", "key Delete", "key Escape"); // a player's panel claims no board tool: only the prefix holds Escape back
        Assert.Null(Window);
        Assert.False(GUIManager.MainMenuIsOpen);
    }

    // J5: a graphics choice not saved to the config, or the dragged window position not restored on the next start.
    [Fact]
    public void JobTests_J5_LocalGraphicsSavedAndWindowRestored()
    {
        StartGm("click 60 Hz", "click 1024", "click Native", "click EN", "dragwindow 100 50", "click ▴");
        // The window rect after dragging is what WindowX and WindowY must hold, and what the
        // second start must restore.
        var moved = Window.Rect;
        Assert.Null(GUIScreen.Find("Метод рендера"));
        string cfg = Cfg;
        foreach (string line in new[] { "ShadowRefreshRate = 60", "Resolution = 1024", "Language = RU", "LightingBackend = Native",
                     $"WindowX = {moved.x}", $"WindowY = {moved.y}" })
            Assert.Contains(line, cfg);
        Assert.NotNull(GUIScreen.Find("Локальная графика"));
        // The second start uses the same game folder, so it reads the config written above.
        _host.Quit();
        StartGm();
        Assert.Equal(moved.x, Window.Rect.x);
        Assert.Equal(moved.y, Window.Rect.y);
    }

    // J6: a light not landing on the clicked surface, a spotlight not aiming at the next click, or no notice when the tool can't be claimed.
    [Fact]
    public void JobTests_J6_PlaceLightsOnSurfaces()
    {
        Start();
        // With the game's UI open, the tool cannot be claimed, so the notice must appear instead
        // of a pending placement.
        Run("board " + Board, "gm on", "ui on", "key Delete", "click + Point Light");
        Assert.NotNull(GUIScreen.Find("Close the game menu and try again."));
        // The point light is clicked onto a tile placed under the cursor, and the spotlight onto
        // empty ground and then aimed by its second click. J10 shows the save is on disk after 30
        // frames and not after 20.
        Run("ui off", "tile 0 -3", "click + Point Light", "board-click 960 700", "click + Spotlight", "board-click 1300 700", "board-click 1300 300", "frames 30");
        var lights = SavedLights();
        Assert.Equal(2, lights.GetArrayLength());
        var anchor = Vec(lights[0].GetProperty("Anchor"));
        Assert.Equal(1f, anchor.y, 3); // top of the tile
        Assert.Equal(0f, anchor.x, 1);
        var spot = lights[1];
        Assert.Equal(1, spot.GetProperty("Kind").GetInt32());
        Assert.Equal(0f, Vec(spot.GetProperty("Anchor")).y, 3); // the build plane
        Assert.True(Vec(spot.GetProperty("Direction")).z > 0.3f); // aimed away from the camera, at the second click
    }

    // J7: the list or a marker click not selecting, suffixes missing, or markers not drawn.
    [Fact]
    public void JobTests_J7_SelectFromListAndBoard()
    {
        // Toggling Torch Flicker for the point light gives its list entry the "Torch" suffix
        // checked below.
        StartGm("click + Point Light", "board-click 900 700", "click Torch Flicker: OFF", "click + Spotlight", "board-click 1200 700", "board-click 1200 900");
        Assert.NotNull(GUIScreen.Find("Point Light  ·  Torch"));
        Assert.NotNull(GUIScreen.Find("Spotlight  ·  Spot"));
        // Items with no window are drawn over the board itself, here the marker's label and its
        // icon texture.
        Assert.Contains(GUIScreen.Items, i => i.Window == null && i.Kind == "label" && i.Text == "Point Light");
        Assert.Contains(GUIScreen.Items, i => i.Window == null && i.Kind == "texture");
        Click(GUIScreen.Find("Point Light  ·  Torch"));
        Assert.Equal("Point Light", GUIScreen.Items.First(i => i.Name == "TSDynamicLights.Name").Text);
        // Clicks 10 pixels off the spotlight's saved position, which must still hit its marker and
        // select it.
        var at = Gui(SavedPosition(1));
        Run($"board-click {at.x + 10} {at.y + 10}");
        Assert.Equal("Spotlight", GUIScreen.Items.First(i => i.Name == "TSDynamicLights.Name").Text);
    }

    /// <summary>
    /// Runs 30 frames first so the file is written, then raises the saved anchor by the saved
    /// Height to give the light's position.
    /// </summary>
    Vector3 SavedPosition(int index)
    {
        Run("frames 30");
        var s = SavedLights()[index];
        return Vec(s.GetProperty("Anchor")) + Vector3.up * s.GetProperty("Height").GetSingle();
    }

    // J8: an edit not reaching the light (name, ON/OFF, slider, reset, hex, shadows) or delete without confirmation.
    [Fact]
    public void JobTests_J8_EditALight()
    {
        // "click ON" switches the new light off, and the radius slider is set halfway. The shadows
        // toggle and Focus are clicked before the save is read.
        StartGm("click + Point Light", "board-click 960 700", "click ON", "slide Radius 0.5", "click Casts Shadows: ON",
            "click Focus", "frames 30");
        var light = SavedLights()[0];
        Assert.False(light.GetProperty("Enabled").GetBoolean());
        float radius = light.GetProperty("Range").GetSingle();
        Assert.InRange(radius, 23f, 26f);
        Assert.NotNull(GUIScreen.Find("Point Light  ·  OFF"));
        // A right click resets the radius slider to 10.
        Run("rclick Radius");
        var slider = GUIScreen.FindSliderInRow("Radius");
        Assert.Equal(10f, slider.Value, 2);
        var hex = GUIScreen.Items.First(i => i.Name == "TSDynamicLights.Hex");
        // The six backspaces clear the hex field. "zz" is not hex and must give the format error,
        // and the later two backspaces remove it before valid green is typed.
        Run($"board-click {hex.Center.x} {hex.Center.y}", "backspace 6", "type zz", "click Apply HEX");
        Assert.NotNull(GUIScreen.Find("Color must be in RRGGBB format."));
        Run("backspace 2", "type 00FF00", "click Apply HEX");
        Click(GUIScreen.Items.First(i => i.Name == "TSDynamicLights.Name"));
        // Eleven backspaces clear the default name "Point Light", which is 11 characters long,
        // before the new name is typed.
        Run("backspace 11", "type Lamp", "frames 30");
        light = SavedLights()[0];
        Assert.Equal("Lamp", light.GetProperty("Name").GetString());
        var color = light.GetProperty("Color");
        Assert.Equal(0f, color.GetProperty("r").GetSingle(), 3);
        Assert.Equal(1f, color.GetProperty("g").GetSingle(), 3);
        Assert.Equal(0, light.GetProperty("Shadows").GetInt32());
        // The first click only asks for confirmation, so the list must still count one light until
        // Confirm Delete.
        Run("click Delete Light...");
        Assert.NotNull(GUIScreen.Find("Board Lights (1)"));
        Run("click Confirm Delete", "frames 30");
        Assert.Equal(0, SavedLights().GetArrayLength());
    }

    // J9: an axis drag not moving the light along X, Escape not reverting a drag, or the camera zooming over the window.
    [Fact]
    public void JobTests_J9_GizmoDragAndRevert()
    {
        StartGm("click + Point Light", "board-click 960 700", "click Move Axes", "frames 30");
        var start = Vec(SavedLights()[0].GetProperty("Anchor"));
        var camera = Cam.transform.position;
        var centre = Gui(start + Vector3.up * 1.25f);
        var grab = Toward(centre, GUIScreen.Find("X").Center);
        // A 120-pixel drag to the right on the X handle must move the anchor more than half a unit
        // along x and leave y and z unchanged.
        Run($"board-drag {grab.x} {grab.y} {grab.x + 120} {grab.y}", "frames 30");
        var moved = Vec(SavedLights()[0].GetProperty("Anchor"));
        Assert.True(moved.x > start.x + 0.5f, $"moved to {moved}");
        Assert.Equal(start.y, moved.y, 3);
        Assert.Equal(start.z, moved.z, 3);
        // Scrolling over the window must leave the camera where it was, while the same scroll away
        // from the window must move it.
        HostInput.MouseMove(Window.Center);
        Run("scroll 3");
        Assert.Equal(camera, Cam.transform.position); // no zoom over the window
        HostInput.MouseMove(new Vector2(1500, 500));
        Run("scroll 3");
        Assert.NotEqual(camera, Cam.transform.position);
        grab = Toward(Gui(moved + Vector3.up * 1.25f), GUIScreen.Find("X").Center);
        // Each mouse step gets its own frame so the host sees the press, the drag and the Escape
        // in order. The release comes after Escape, and the anchor must be back at the last saved
        // x.
        HostInput.MouseDown(0, grab); _host.Frame();
        HostInput.MouseDrag(0, grab + new Vector2(150, 0)); _host.Frame();
        Run("key Escape");
        HostInput.MouseUp(0, grab + new Vector2(150, 0)); _host.Frame();
        Run("frames 30");
        Assert.Equal(moved.x, Vec(SavedLights()[0].GetProperty("Anchor")).x, 3);
    }

    // J10: saving too early or never, not reloading the board, or overwriting an unreadable file.
    [Fact]
    public void JobTests_J10_SavePerBoard()
    {
        StartGm("click + Point Light", "board-click 960 700");
        // After 20 frames the edit has not settled long enough to save; 10 frames more must write
        // it.
        _host.Frame(20);
        Assert.False(File.Exists(BoardFile()));
        _host.Frame(10);
        Assert.Equal(1, SavedLights().GetArrayLength());
        Directory.CreateDirectory(Path.GetDirectoryName(BoardFile(Board2)));
        // An unreadable file for the second board, which the switch must show as protected and
        // leave untouched.
        File.WriteAllText(BoardFile(Board2), "{ not json");
        Run("board " + Board2, "frames 30");
        Assert.NotNull(Window); // the panel stays open across a board switch
        Assert.NotNull(GUIScreen.Find("Cannot read this board’s lights. The file is protected."));
        Assert.Null(GUIScreen.Find("+ Point Light"));
        Run("board " + Board);
        // Open only presses Delete when the switch has left no window, so the check runs with the
        // panel shown either way.
        Open();
        Assert.NotNull(GUIScreen.Find("Board Lights (1)"));
        Run("board " + Board2, "frames 30");
        // Quitting while the unreadable board is current must not overwrite its file.
        _host.Quit();
        Assert.Equal("{ not json", File.ReadAllText(BoardFile(Board2)));
    }

    static int FreePortBase()
    {
        while (true)
        {
            // Picks a random base and binds loopback ports base+1 and base+2 to prove both are
            // free. The using declarations release them on return so the hosts and test sockets
            // can bind them; a taken port retries with a new base.
            int b = Random.Shared.Next(20000, 60000);
            try
            {
                using var a = new UdpClient(new IPEndPoint(IPAddress.Loopback, b + 1));
                using var c = new UdpClient(new IPEndPoint(IPAddress.Loopback, b + 2));
                return b;
            }
            catch (SocketException) { }
        }
    }

    static List<byte[]> Drain(UdpClient peer)
    {
        var got = new List<byte[]>();
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (peer.Available > 0) got.Add(peer.Receive(ref from));
        return got;
    }

    // J11: the GM's lights not published as event-179 snapshots, or a player not drawing the GM's set.
    [Fact]
    public void JobTests_J11_GmPublishesAndPlayerFollows()
    {
        int portBase = FreePortBase();
        List<byte[]> snapshot;
        // The test binds base+2 itself to catch what the GM host sends to its other peer, actor 2.
        using (var player = new UdpClient(new IPEndPoint(IPAddress.Loopback, portBase + 2)))
        {
            Start(new HostOptions { Actor = 1, Others = new Dictionary<int, bool> { [2] = false }, PortBase = portBase });
            Run("board " + Board, "gm on", "key Delete", "click + Point Light", "board-click 960 700", "frames 40");
            // UDP delivery is not immediate, and Drain does not wait, so the test sleeps before
            // reading.
            Thread.Sleep(100);
            snapshot = Drain(player);
            Assert.NotEmpty(snapshot);
            var reassembler = new ChunkReassembler();
            ReassembledMessage message = null;
            foreach (var datagram in snapshot)
            {
                // Every datagram starts with event byte 179 and then the sender's actor number as
                // a four-byte integer. The chunk after those five bytes goes to the reassembler,
                // and the message must be complete after the last one.
                Assert.Equal(179, datagram[0]);
                Assert.Equal(1, BitConverter.ToInt32(datagram, 1));
                reassembler.TryPushChunk(1, datagram[5..], 0, out message);
            }
            Assert.NotNull(message);
            // The payload starts with the board's 16-byte id, and the snapshot JSON starts at byte
            // 24.
            Assert.Equal(Guid.Parse(Board), new Guid(message.Payload.AsSpan(0, 16)));
            var lights = BoardLightStore.DecodeSnapshot(Encoding.UTF8.GetString(message.Payload, 24, message.Payload.Length - 24));
            Assert.Equal("Point Light", Assert.Single(lights).Name);
            _host.Quit();
        }
        // The same packets replayed from actor 1 to a player host.
        using var gm = new UdpClient(new IPEndPoint(IPAddress.Loopback, portBase + 1));
        Start(new HostOptions { Actor = 2, Others = new Dictionary<int, bool> { [1] = true }, PortBase = portBase });
        Run("board " + Board, "frames 10");
        Thread.Sleep(100);
        // Joining the board makes the player send its own 37-byte event-179 request to the GM.
        Assert.Contains(Drain(gm), d => d[0] == 179 && d.Length == 5 + 32); // the player's request
        foreach (var datagram in snapshot) gm.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, portBase + 2));
        Thread.Sleep(100);
        Run("frames 5", "key Delete");
        // The replayed snapshot must give the player one synced light, drawn once as a procedural
        // light.
        Assert.NotNull(GUIScreen.Find("Lights synced from GM: 1 (Controlled by GM)"));
        Assert.Equal(1, Draws);
    }

    // J12: Native not giving one fitted Unity Light per light, or the panel not counting it.
    [Fact]
    public void JobTests_J12_NativeLighting()
    {
        StartGm("click Native", "click + Point Light", "board-click 960 700", "click + Spotlight", "board-click 1300 700", "board-click 1300 300", "frames 2");
        // Ordering by type puts the spotlight (type 0) before the point light (type 2).
        var lights = Lights.Where(l => l.enabled).OrderBy(l => l.type).ToArray();
        Assert.Equal(2, lights.Length);
        Assert.Equal(LightType.Spot, lights[0].type);
        Assert.Equal(LightType.Point, lights[1].type);
        Assert.InRange(lights[1].range, 5f, 10f);
        Assert.InRange(lights[0].spotAngle, 30f, 90f);
        Assert.True(lights[0].intensity > 0f && lights[1].intensity > 0f);
        Assert.Equal(1.25f, lights[1].transform.position.y, 3);
        Assert.Equal(LightShadows.Soft, lights[1].shadows);
        Assert.NotNull(GUIScreen.Find("2 shadowed · 2 in view"));
        // Native must give Unity lights only, with no procedural draws on the camera.
        Assert.Equal(0, Draws);
    }

    // J13: Custom not drawing one procedural light per light, no shadow capture or recapture, or no single-warning fallback.
    [Fact]
    public void JobTests_J13_CustomLightingAndFallback()
    {
        StartGm("click + Point Light", "board-click 960 700", "click + Point Light");
        _host.Run("board-click 700 700");
        // The count is read straight after the second placement, before any further frame.
        Assert.Equal(6, CubeRenders);
        Run("frames 2");
        Assert.Equal(2, Draws);
        // Custom lighting creates no Unity Light at all.
        Assert.Empty(Lights);
        Assert.Equal(0, CubeRenders);
        // Placing a tile after quiet frames must trigger a new shadow capture.
        Run("tile 0 -3");
        Assert.True(CubeRenders >= 6);
        Assert.NotNull(GUIScreen.Find("2 shadowed · 2 in view"));
        _host.Quit();
        Start();
        // With the device unable to run the plug-in's shaders, the board must fall back to two
        // Unity lights and log the warning exactly once.
        Run("device shader off", "board " + Board, "gm on", "frames 120");
        Assert.Equal(2, Lights.Length);
        Assert.Equal(1, Count(_log.ToString(), "Using Native until custom lighting recovers"));
        // Once the shaders work again, the plug-in must switch back to Custom and draw both lights
        // procedurally.
        Run("device shader on", "frames 1800");
        Assert.Contains("Lighting backend: Custom", _log.ToString());
        Assert.Equal(2, Draws);
    }

    // J14: a player getting the editor, or no graphics card and status card.
    [Fact]
    public void JobTests_J14_PlayerView()
    {
        Start();
        // No "gm on" here, so the panel opens as a player's.
        Run("board " + Board, "key Delete");
        Assert.NotNull(GUIScreen.Find("Local Graphics"));
        Assert.NotNull(GUIScreen.Find("Waiting for lighting from Game Master."));
        Assert.Null(GUIScreen.Find("+ Point Light"));
    }

    // J15: quit leaving the panel, unsaved lights, the Harmony prefixes, Unity lights or command buffers behind.
    [Theory]
    [InlineData("PCSS Map")]
    [InlineData("Native")]
    public void JobTests_J15_QuitReleasesEverything(string backend)
    {
        StartGm("click " + backend, "click + Point Light", "board-click 960 700");
        // The light is placed but not yet saved, so the file is still missing when Quit runs and
        // Quit itself must write it.
        Assert.False(File.Exists(BoardFile()));
        _host.Quit();
        Assert.Equal(1, SavedLights().GetArrayLength());
        Run("frames 1");
        Assert.Null(Window);
        Assert.Empty(Lights);
        Assert.Empty(Cam.AttachedCommandBuffers);
        // After quit, Delete must reach the game's own tool and Escape must open the game menu,
        // since nothing holds them back any more.
        Run("key Delete", "key Escape");
        Assert.Contains("[game] tool Delete action", _log.ToString());
        Assert.True(GUIManager.MainMenuIsOpen);
    }
}
