/*
 * Drives the light editor end to end through a scripted host and checks both what the GUI screen
 * lists and what the plugin's light store holds. Each test gets its own host in a fresh temporary
 * game folder, opens the same board and turns GM mode on. It then mixes text commands with raw
 * mouse presses, advancing a frame after each input. The store is read from the plugin's private
 * field, so assertions see the live entries the editor changes.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace TSDynamicLights.Tests;

public class LightEditorTests : IDisposable
{
    /// <summary>
    /// HexField is the name of the hex text field; MenuNotice is the exact text shown when placing
    /// a light is refused.
    /// </summary>
    const string HexField = "TSDynamicLights.Hex", MenuNotice = "Close the game menu and try again.";
    /// <summary>
    /// A new Guid folder per instance keeps saved boards from leaking between tests; output goes to
    /// a StringWriter that no test reads.
    /// </summary>
    readonly Host _host = new Host(new HostOptions { GameDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), Height = 1600 }, new StringWriter());

    public LightEditorTests()
    {
        _host.Run("board 0f8fad5b-d9cb-469f-a165-70867728950e");
        _host.Run("gm on");
    }

    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own host and quits it
    /// afterwards.
    /// </summary>
    public void Dispose() => _host.Quit();

    /// <summary>
    /// If the private field "_store" is renamed, GetField returns null and every Store access
    /// throws.
    /// </summary>
    BoardLightStore Store => (BoardLightStore)typeof(Plugin).GetField("_store", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_host.Plugin);
    static bool Shown(string text) => GUIScreen.Items.Any(i => i.Text == text);
    static bool WindowOpen => GUIScreen.Items.Any(i => i.Kind == "window");
    /// <summary>
    /// First throws when no item has that name, failing the test at the lookup.
    /// </summary>
    static GUIScreenItem Field(string name) => GUIScreen.Items.First(i => i.Name == name);

    /// <summary>
    /// A frame after the press and another after the release let the GUI see them as separate
    /// events; button 1 is the right button.
    /// </summary>
    void Click(Vector2 at, int button = 0)
    {
        HostInput.MouseDown(button, at); _host.Frame();
        HostInput.MouseUp(button, at); _host.Frame();
    }

    /// <summary>
    /// Clicks the add button, then the board at (x, 900), and assumes the new light is appended
    /// last.
    /// </summary>
    LightEntry Place(string button, float x = 960f)
    {
        _host.Run("click " + button);
        _host.Run($"board-click {x} 900");
        return Store.Lights[^1];
    }

    public sealed class BusyTool : BoardTool
    {
        public bool Busy = true;
        /// <summary>
        /// While Busy is true the tool refuses to be left; tests clear Busy to lift the refusal.
        /// </summary>
        public override bool CanSwitchAwayFromThisTool() => !Busy;
    }

    // Catches Escape/right-click skipping a level (text focus, gizmo drag with revert, pending action) or leaking to the game on close.
    [Fact]
    public void LightEditorBackStepsOutOneLevelPerPress()
    {
        _host.Run("key Delete");
        var light = Place("+ Point Light");
        Click(Field("TSDynamicLights.Name").Center);
        Assert.Equal("TSDynamicLights.Name", GUIScreen.FocusedControl);
        // The first Escape only drops text focus; the window must stay open.
        _host.Run("key Escape");
        Assert.Equal("", GUIScreen.FocusedControl);
        Assert.True(WindowOpen);

        const string moveHint = "LMB on new anchor point. RMB / Esc to cancel.";
        _host.Run("click Move");
        Assert.True(Shown(moveHint));
        // A right click on the board cancels the pending move but keeps the editor open.
        _host.Run("board-rclick 1500 300");
        Assert.False(Shown(moveHint));
        Assert.True(WindowOpen);

        var anchor = light.Anchor;
        var vp = CameraController.GetCamera().WorldToViewportPoint(light.Position);
        // Viewport y grows upward and GUI y grows downward, so y is flipped: with vp.y 0.25 on a
        // 1600-tall screen, y is (1 - 0.25) * 1600 = 1200.
        var centre = new Vector2(vp.x * Screen.width, (1f - vp.y) * Screen.height);
        HostInput.MouseDown(0, centre + new Vector2(40f, 0f)); _host.Frame();
        HostInput.MouseDrag(0, centre + new Vector2(120f, 0f)); _host.Frame();
        Assert.NotEqual(anchor, light.Anchor);
        // Escape in mid-drag must restore the anchor, and the later release must not apply the
        // drag again.
        _host.Run("key Escape");
        Assert.Equal(anchor, light.Anchor);
        Assert.True(WindowOpen);
        HostInput.MouseUp(0, centre + new Vector2(120f, 0f)); _host.Frame();
        Assert.Equal(anchor, light.Anchor);

        // With nothing left to back out of, Escape closes the editor and must not reach the game's
        // main menu.
        _host.Run("key Escape");
        Assert.False(WindowOpen);
        Assert.False(GUIManager.MainMenuIsOpen);
    }

    // Catches a right-click (label or track) not resetting to the light kind's default, or reporting a change when already there.
    [Fact]
    public void LightEditorSliderRightClickResetsToTheKindDefault()
    {
        _host.Run("key Delete");
        var light = Place("+ Spotlight");
        _host.Run("key Escape");
        _host.Run("slide Intensity 0.9");
        Assert.True(light.Intensity > 100f);
        _host.Run("rclick Intensity");
        // A right click on the label resets the spotlight to its kind default of 12.
        Assert.Equal(12f, light.Intensity);

        _host.Run("slide Radius 0.9");
        // The saved revision shows the reset counts as exactly one change; a second right click at
        // the default must leave it unchanged.
        ulong revision = Store.Revision;
        Click(GUIScreen.FindSliderInRow("Radius").Center, 1);
        Assert.Equal((15f, revision + 1), (light.Range, Store.Revision));
        Click(GUIScreen.FindSliderInRow("Radius").Center, 1);
        Assert.Equal(revision + 1, Store.Revision);
        Assert.Equal(15f, GUIScreen.FindSliderInRow("Radius").Value);
    }

    // Catches bad hex text changing the colour or not showing the format notice, and good text without "#" not applying.
    [Fact]
    public void LightEditorHexApplyRejectsBadTextAndAppliesGoodText()
    {
        _host.Run("key Delete");
        var light = Place("+ Point Light");
        var before = light.Color;
        Click(Field(HexField).Center);
        // Six backspaces clear the six-character value before typing; "zz" is not hex, so the
        // colour must not change.
        _host.Run("backspace 6");
        _host.Run("type 12zz45");
        _host.Run("click Apply HEX");
        Assert.True(Shown("Color must be in RRGGBB format."));
        Assert.Equal(before, light.Color);

        Click(Field(HexField).Center);
        _host.Run("backspace 6");
        // Text without "#" is accepted; 0x80 is 128, and 128 / 255 = 0.50196 rounds to 0.502.
        _host.Run("type 00ff80");
        _host.Run("click Apply HEX");
        Assert.False(Shown("Color must be in RRGGBB format."));
        Assert.Equal((0f, 1f, 0.502f), (light.Color.r, light.Color.g, MathF.Round(light.Color.b, 3)));
        // After applying, the field shows the value in upper case.
        Assert.Equal("00FF80", Field(HexField).Text);
    }

    // Catches deleting without confirmation, Cancel not cancelling, or a pending confirmation surviving a new selection.
    [Fact]
    public void LightEditorDeleteNeedsConfirmation()
    {
        _host.Run("key Delete");
        Place("+ Point Light");
        var second = Place("+ Point Light", 1200f);
        _host.Run("click Delete Light...");
        Assert.True(Shown("Confirm Delete"));
        // Picking a light from the list while a confirmation is pending must drop it.
        Click(GUIScreen.Items.First(i => i.Kind == "button" && i.Text == "Point Light").Center);
        Assert.False(Shown("Confirm Delete"));
        _host.Run("click Delete Light...");
        _host.Run("click Cancel");
        Assert.Equal(2, Store.Lights.Count);
        Assert.True(Shown("Delete Light..."));
        _host.Run("click Delete Light...");
        _host.Run("click Confirm Delete");
        // After the first "Point Light" entry was picked, Confirm must delete that light and leave
        // the second.
        Assert.Same(second, Assert.Single(Store.Lights));
        Assert.True(Shown("Board Lights (1)"));
    }

    // Catches a claim going ahead while the game UI is expanded or the current tool refuses to be left, or no notice.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LightEditorRefusedClaimAsksToCloseTheGameMenu(bool uiExpanded)
    {
        BusyTool busy = null;
        // The two cases block placement differently: an expanded game UI, or a current tool that
        // refuses to be left.
        if (uiExpanded) _host.Run("ui on");
        else { BoardToolManager.Instance.SwitchToTool<BusyTool>(); busy = (BusyTool)BoardToolManager.CurrentTool; }
        _host.Run("key Delete");
        _host.Run("click + Point Light");
        Assert.True(Shown(MenuNotice));
        _host.Run("board-click 960 900");
        // While refused, the notice shows and a board click places nothing.
        Assert.Empty(Store.Lights);

        // Once the cause is removed, the same steps hide the notice and place exactly one light.
        if (uiExpanded) _host.Run("ui off"); else busy.Busy = false;
        _host.Run("click + Point Light");
        Assert.False(Shown(MenuNotice));
        _host.Run("board-click 960 900");
        Assert.Single(Store.Lights);
    }
}
