// The start's host: boots the game stand-in, loads the plug-in as the mod loader does, and plays a
// player's part from commands, one a line. Everything here is the host's part; the plug-in does the rest.
using System.Globalization;
using System.Net;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Settings read from the command line as option and value pairs; every field keeps its default
/// when its option is absent.
/// </summary>
public sealed class HostOptions
{
    public string GameDir = Path.Combine(Directory.GetCurrentDirectory(), "game");
    public int Width = 1920, Height = 1080;
    /// <summary>
    /// The local actor number; the default 0, or any negative value, means no room is joined at
    /// start, since the constructor joins only when it is above zero.
    /// </summary>
    public int Actor;
    /// <summary>
    /// Other actors by number, with true for those in GM mode, as built by ParseOthers.
    /// </summary>
    public Dictionary<int, bool> Others = new Dictionary<int, bool>();
    public int PortBase;
    public IPAddress Address = IPAddress.Loopback;

    /// <summary>
    /// Reads args two at a time, so an unpaired last argument is ignored; an unknown option throws
    /// ArgumentException and a bad number throws FormatException from int.Parse.
    /// </summary>
    public static HostOptions Parse(string[] args)
    {
        var options = new HostOptions();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string value = args[i + 1];
            switch (args[i])
            {
                case "--game-dir": options.GameDir = Path.GetFullPath(value); break;
                case "--screen":
                    // "1280x720" gives Width 1280 and Height 720; a value with no x, such as
                    // "1280", throws IndexOutOfRangeException at size[1].
                    var size = value.Split('x');
                    options.Width = int.Parse(size[0]);
                    options.Height = int.Parse(size[1]);
                    break;
                case "--actor": options.Actor = int.Parse(value); break;
                case "--others": options.Others = ParseOthers(value); break;
                case "--port-base": options.PortBase = int.Parse(value); break;
                case "--address": options.Address = IPAddress.Parse(value); break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        return options;
    }

    // "2:player,3:gm" gives actor 2 as a player and actor 3 in GM mode.
    public static Dictionary<int, bool> ParseOthers(string list)
    {
        var others = new Dictionary<int, bool>();
        foreach (string item in list.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // An item with no colon, or with anything other than gm after it, counts as a player;
            // a repeated actor keeps its last entry, and an empty list gives an empty dictionary.
            var parts = item.Split(':');
            others[int.Parse(parts[0])] = parts.Length > 1 && parts[1] == "gm";
        }
        return others;
    }
}

/// <summary>
/// Owns the text output, receives every BepInEx log line as a listener, keeps the loaded plug-in
/// component, and turns command lines into game, input and frame calls.
/// </summary>
public sealed class Host : ILogListener
{
    readonly HostOptions _options;
    readonly TextWriter _out;
    public MonoBehaviour Plugin { get; private set; }

    public Host(HostOptions options, TextWriter output)
    {
        _options = options;
        _out = output;
        EngineHost.Reset();
        EngineHost.SetScreen(options.Width, options.Height);
        // Clearing first leaves this host as the only listener, so lines are not also sent to
        // listeners left by an earlier host in the same process.
        Logger.Listeners.Clear();
        Logger.Listeners.Add(this);
        GameHost.Boot();
        // Boot sets Printed to null, so Print is subscribed only after it; the room join also
        // follows Boot, which resets LocalClient.IsInGmMode that JoinRoom reads.
        GameHost.Printed += Print;
        if (options.Actor > 0) JoinRoom(options.Others);
        // Must be set before the component is added, because the plug-in base constructor builds
        // its ConfigFile path from Paths.ConfigPath.
        Paths.ConfigPath = Path.Combine(options.GameDir, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // As the mod loader does: find the [BepInPlugin] class and add it to a GameObject kept across scenes.
        var type = typeof(TSDynamicLights.Plugin).Assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        // First throws InvalidOperationException when no type in the plug-in's assembly carries
        // [BepInPlugin].
        Plugin = (MonoBehaviour)loader.AddComponent(type);
        Frame();
    }

    /// <summary>
    /// Passes the current GM flag from LocalClient, so a room command given after gm on joins as
    /// GM.
    /// </summary>
    void JoinRoom(Dictionary<int, bool> others) =>
        PhotonRoom.Join(_options.Actor, others, LocalClient.IsInGmMode, _options.Address, _options.PortBase);

    /// <summary>
    /// Each log line is printed through LogEventArgs.ToString, as "[Level:Source] data".
    /// </summary>
    public void LogEvent(object sender, LogEventArgs eventArgs) => Print(eventArgs.ToString());
    /// <summary>
    /// Nothing to release; the output writer is the caller's and is never closed here.
    /// </summary>
    public void Dispose() { }
    void Print(string line) => _out.WriteLine(line);

    public void Frame(int count = 1)
    {
        for (int i = 0; i < count; i++) EngineHost.Frame();
    }

    // Runs one command; returns false on quit.
    public bool Run(string line)
    {
        // The first word picks the command and the rest is its argument text, also split into
        // words. Commands that only print or run their own frames return at once; all others break
        // out of the switch and get one frame at the end. Bad input surfaces as ArgumentException,
        // FormatException or IndexOutOfRangeException for the caller to report.
        line = line.Trim();
        // Blank lines and lines starting with # do nothing and return true, so scripts can carry
        // notes.
        if (line.Length == 0 || line.StartsWith('#')) return true;
        int space = line.IndexOf(' ');
        string command = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only a last word of on or open gives true; "gm off", "menu close" or no words at all
        // give false.
        bool on = words.Length > 0 && (words[^1] == "on" || words[^1] == "open");
        switch (command)
        {
            case "frames": Frame(int.Parse(rest)); return true;
            // "wait 0.5" runs 30 frames paced to real time at 60 a second: after frame k it sleeps
            // until (k + 1) * 1000 / 60 ms have passed since the start, so frame 0 ends at 16 ms.
            // The count truncates, so "wait 0.01" runs no frames.
            case "wait":
                var clock = System.Diagnostics.Stopwatch.StartNew();
                for (int frame = 0; frame < (int)(F(rest) * 60f); frame++)
                {
                    Frame();
                    int ahead = (int)((frame + 1) * 1000L / 60 - clock.ElapsedMilliseconds);
                    if (ahead > 0) Thread.Sleep(ahead);
                }
                return true;
            case "board": GameHost.OpenBoard(Guid.Parse(rest)); break;
            case "leave": GameHost.LeaveBoard(); break;
            case "gm": GameHost.SetGmMode(on); break;
            case "menu": GameHost.SetMainMenu(on); break;
            case "settings": GameHost.SetSettingsOpen(on); break;
            case "ui": GameHost.SetUIExpanded(on); break;
            case "chat": GameHost.SetChatTyping(on); break;
            case "focus": EngineHost.SetFocus(on); break;
            case "room": JoinRoom(HostOptions.ParseOthers(rest)); break;
            // The first word picks the flag and any word other than compute or shader sets D3D11;
            // "device compute off" clears ComputeShaders, and with no words words[0] throws
            // IndexOutOfRangeException.
            case "device":
                if (words[0] == "compute") DeviceHost.ComputeShaders = on;
                else if (words[0] == "shader") DeviceHost.Shaders = on;
                else DeviceHost.D3D11 = on;
                break;
            case "key": HostInput.KeyDown(Enum.Parse<KeyCode>(rest, true)); break;
            case "type":
                // Each character becomes one key press with KeyCode.None and that character.
                foreach (char c in rest) HostInput.KeyDown(KeyCode.None, c);
                break;
            case "backspace":
                for (int i = int.Parse(rest); i > 0; i--) HostInput.KeyDown(KeyCode.Backspace);
                break;
            // Click runs its own two frames, so these return without the frame at the end.
            case "click": Click(0, Control(words).Center); return true;
            case "rclick": Click(1, Control(words).Center); return true;
            case "slide":
                // The last word is the fraction across the slider's full rect and the words before
                // it name the row; with FullRect x 100 and width 200, "slide Volume 0.25" clicks
                // at x 150 on the slider's centre line.
                var slider = GUIScreen.FindSliderInRow(string.Join(' ', words[..^1])) ?? throw new ArgumentException("No slider in the row of " + rest);
                Click(0, new Vector2(slider.FullRect.x + slider.FullRect.width * F(words[^1]), slider.Center.y));
                return true;
            case "dragwindow":
                var window = GUIScreen.Items.First(item => item.Kind == "window").Rect;
                // Presses at x + 40, y + 12 of the first window's rect and drags by the two given
                // offsets.
                Drag(0, new Vector2(window.x + 40f, window.y + 12f), new Vector2(window.x + 40f + F(words[0]), window.y + 12f + F(words[1])));
                return true;
            // The board commands take raw coordinates instead of looking up a control by its text.
            case "board-click": Click(0, new Vector2(F(words[0]), F(words[1]))); return true;
            case "board-rclick": Click(1, new Vector2(F(words[0]), F(words[1]))); return true;
            case "board-drag": Drag(0, new Vector2(F(words[0]), F(words[1])), new Vector2(F(words[2]), F(words[3]))); return true;
            case "scroll": HostInput.Scroll(F(rest)); break;
            case "tile": GameHost.PlaceTile(F(words[0]), F(words[1])); break;
            case "creature": GameHost.PlaceCreature(F(words[0]), F(words[1]), words.Length > 2 && words[2] == "skinned"); break;
            case "move-creature": GameHost.MoveCreature(int.Parse(words[0]), F(words[1]), F(words[2])); break;
            case "screen": Print(GUIScreen.Print()); return true;
            case "lights": PrintLights(); return true;
            case "buffers":
                // Prints "no camera" when none is found, then the frame record either way.
                var camera = CameraController.GetCamera();
                Print(camera != null ? RenderRecord.DescribeCamera(camera) : "no camera");
                Print(RenderRecord.DescribeFrame());
                return true;
            case "camera":
                var pose = CameraController.GetCamera().transform;
                Print($"camera at {pose.position} looking {pose.rotation * Vector3.forward}");
                return true;
            case "login":
                var text = Object.FindObjectsOfType<TMP_Text>(true).FirstOrDefault(t => t.name == "Copyright Text");
                Print(text != null ? text.text : "no login screen");
                return true;
            case "quit": Quit(); return false;
            default: throw new ArgumentException("Unknown command " + command);
        }
        // Commands that change state get one frame here, so the next command sees their effect.
        Frame();
        return true;
    }

    // Disables, then destroys the plug-in, as the game does on exit.
    public void Quit()
    {
        Plugin.enabled = false;
        Object.Destroy(Plugin.gameObject);
        // Object.Destroy is deferred in Unity, so a frame runs before the room is left.
        Frame();
        PhotonRoom.Leave();
    }

    /// <summary>
    /// Parses with the invariant culture, so 0.5 is read with a dot whatever the machine's locale.
    /// </summary>
    static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    // "Name [N]": the Nth control drawn with that text.
    static GUIScreenItem Control(string[] words)
    {
        // A trailing number is taken as N only when another word comes before it: "click Apply 2"
        // finds the second Apply, while "click 3" looks for the text 3. Nothing found throws
        // ArgumentException.
        int nth = 1;
        if (words.Length > 1 && int.TryParse(words[^1], out int n)) { nth = n; words = words[..^1]; }
        string text = string.Join(' ', words);
        return GUIScreen.Find(text, nth) ?? throw new ArgumentException("Nothing on screen reads " + text);
    }

    /// <summary>
    /// Press and release land in separate frames, two frames in all.
    /// </summary>
    void Click(int button, Vector2 point)
    {
        HostInput.MouseDown(button, point);
        Frame();
        HostInput.MouseUp(button, point);
        Frame();
    }

    /// <summary>
    /// Presses at from, moves in four even steps, then releases at to, six frames in all; from (0,
    /// 0) to (100, 40) the moves reach (25, 10), (50, 20), (75, 30) and (100, 40).
    /// </summary>
    void Drag(int button, Vector2 from, Vector2 to)
    {
        HostInput.MouseDown(button, from);
        Frame();
        for (int step = 1; step <= 4; step++)
        {
            HostInput.MouseDrag(button, from + (to - from) * (step / 4f));
            Frame();
        }
        HostInput.MouseUp(button, to);
        Frame();
    }

    /// <summary>
    /// Lists every light including inactive ones, with numbers in the invariant culture; a light
    /// reads on only when it is enabled and its object is active in the hierarchy.
    /// </summary>
    void PrintLights()
    {
        var lights = Object.FindObjectsOfType<Light>(true);
        Print($"{lights.Length} lights");
        foreach (var light in lights)
            Print(string.Format(CultureInfo.InvariantCulture,
                "{0} {1} at {2} range {3:0.##} angle {4:0.#} intensity {5:0.###} color {6} shadows {7} {8}",
                light.name, light.type, light.transform.position, light.range, light.spotAngle, light.intensity,
                light.color, light.shadows, light.enabled && light.gameObject.activeInHierarchy ? "on" : "off"));
    }
}
