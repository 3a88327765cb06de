using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace TSDynamicLights.Tests;

public class PluginTests : IDisposable
{
    const string BoardId = "0f8fad5b-d9cb-469f-a165-70867728950e";
    readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly StringWriter _log = new StringWriter();
    readonly Host _host;
    bool _quit;

    public PluginTests() => _host = new Host(new HostOptions { GameDir = _dir }, _log);

    public void Dispose() { if (!_quit) _host.Quit(); }

    int Count(string text) => Regex.Matches(_log.ToString(), Regex.Escape(text)).Count;
    static bool WindowOpen => GUIScreen.Items.Any(i => i.Kind == "window");
    static Camera Camera => CameraController.GetCamera();
    static int LitNative => UnityEngine.Object.FindObjectsOfType<Light>(true).Count(l => l.enabled && l.gameObject.activeInHierarchy);

    void RunUntil(float time) { while (Time.unscaledTime < time) _host.Frame(); }

    // Catches the Delete prefix skipping the game's action when another key opens the menu, or not skipping it while Delete does.
    [Fact]
    public void PluginDeleteIsKeptFromTheGameOnlyWhileItIsTheMenuKey()
    {
        _host.Run("board " + BoardId);
        _host.Run("gm on");
        _host.Run("key Delete");
        Assert.True(WindowOpen);
        Assert.Equal(0, Count("[game] tool Delete action"));
        ((BaseUnityPlugin)_host.Plugin).Config.Bind("Управление", "MenuKey", KeyCode.Delete).Value = KeyCode.F2;
        _host.Run("key Delete");
        Assert.Equal(1, Count("[game] tool Delete action"));
        Assert.True(WindowOpen);
        _host.Run("key F2");
        Assert.False(WindowOpen);
    }

    // Catches Escape reaching the game's board-tool handler while the panel is open, or being held back from an open menu/settings.
    [Fact]
    public void PluginEscapeReachesTheGameOnlyWhenMenuOrSettingsAreOpen()
    {
        _host.Run("board " + BoardId);
        _host.Run("gm on");
        _host.Run("ui on"); // the panel can't claim the board, so the game's default tool stays current
        _host.Run("key Delete");
        _host.Run("key Escape");
        Assert.False(GUIManager.MainMenuIsOpen);
        Assert.False(WindowOpen);
        _host.Run("key Escape");
        Assert.True(GUIManager.MainMenuIsOpen);
        _host.Run("key Delete");
        _host.Run("key Escape");
        Assert.False(GUIManager.MainMenuIsOpen);
        _host.Run("settings open");
        _host.Run("key Delete");
        _host.Run("key Escape");
        Assert.False(GameSettings.IsOpen);
    }

    // Catches prefixes left on the game's Delete or Escape handlers after the plug-in is destroyed.
    [Fact]
    public void PluginDestroyRemovesBothInputPrefixes()
    {
        var handlers = new MethodBase[]
        {
            AccessTools.Method(typeof(ControllerManager.ActionEvent), "Performed"),
            AccessTools.Method(typeof(BoardToolManager), "ControllerManager_OnEscapePress")
        };
        int Prefixes(MethodBase m) => Harmony.GetPatchInfo(m)?.Prefixes.Count(p => p.owner == "com.dalritra.talespire.dynamiclights.input") ?? 0;
        Assert.All(handlers, m => Assert.True(Prefixes(m) > 0));
        _host.Run("quit");
        _quit = true;
        Assert.All(handlers, m => Assert.Equal(0, Prefixes(m)));
        _host.Run("key Delete");
        Assert.Equal(1, Count("[game] tool Delete action"));
    }

    // Catches Custom being chosen without a deferred camera, compute shaders or instancing (or refused with all three).
    [Theory]
    [InlineData(true, true, true, "Custom")]
    [InlineData(false, true, true, "Native")]
    [InlineData(true, false, true, "Native")]
    [InlineData(true, true, false, "Native")]
    public void PluginPicksCustomOnlyWithDeferredComputeAndInstancing(bool deferred, bool compute, bool instancing, string backend)
    {
        if (!deferred) Camera.renderingPath = RenderingPath.Forward;
        DeviceHost.ComputeShaders = compute;
        DeviceHost.Instancing = instancing;
        _host.Run("board " + BoardId);
        _host.Frame(2);
        Assert.Equal(1, Count("Lighting backend: "));
        Assert.Equal(1, Count("Lighting backend: " + backend));
        Assert.Equal(0, Count("[Warning"));
    }

    // Catches a missing or repeated fallback warning, a retry sooner or later than 30 s, or Native lights left on after recovery.
    [Fact]
    public void PluginFallsBackToNativeOnceAndRetriesCustomAfter30Seconds()
    {
        string boards = Path.Combine(_dir, "BepInEx", "config", "TSDynamicLights", "boards");
        Directory.CreateDirectory(boards);
        File.WriteAllText(Path.Combine(boards, Guid.Parse(BoardId).ToString("N") + ".json"), "{\"Lights\":[{\"Id\":\"a\"}]}");
        _host.Run("device shader off");
        _host.Run("gm on");
        _host.Run("board " + BoardId);
        float failedAt = Time.unscaledTime;
        RunUntil(failedAt + 30.5f);
        Assert.Equal(1, Count("[Warning:TSDynamicLights] Using Native until custom lighting recovers"));
        Assert.Equal(1, LitNative);
        Assert.Empty(Camera.AttachedCommandBuffers);

        _host.Run("device shader on");
        RunUntil(failedAt + 59.9f);
        Assert.Equal(0, Count("Lighting backend: Custom"));
        RunUntil(failedAt + 60.2f);
        Assert.Equal(1, Count("Lighting backend: Custom"));
        Assert.Equal(0, LitNative);
        Assert.NotEmpty(Camera.AttachedCommandBuffers);
    }
}
