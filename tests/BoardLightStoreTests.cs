using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace TSDynamicLights.Tests;

public class BoardLightStoreTests
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid();

    public BoardLightStoreTests() => EngineHost.Reset();

    BoardLightStore NewStore(Guid board)
    {
        var store = new BoardLightStore(_dir, new ManualLogSource("test"));
        Assert.True(store.SwitchBoard(board));
        return store;
    }

    string FileOf(Guid board) => Path.Combine(_dir, board.ToString("N") + ".json");

    // Frames at 60 fps; the store ticks each frame as the plug-in does, unless store is null.
    static void Wait(BoardLightStore store, float seconds)
    {
        for (int i = (int)Math.Round(seconds * 60f); i > 0; i--) { EngineHost.Frame(); store?.Tick(); }
    }

    // Catches saving before 0.45 s after the LAST edit, no save at all, or a file that does not load back (Vector3/Color fields).
    [Fact]
    public void BoardLightStoreSavesOnceEditsSettleAndLoadsBack()
    {
        var store = NewStore(A);
        var light = store.Add(LightKind.Spot, new Vector3(1f, 0f, 2f));
        Wait(store, 0.3f);
        light.Range = 20f;
        light.Color = new Color(0.2f, 0.4f, 0.6f);
        store.Changed();
        Wait(store, 0.35f);
        Assert.False(File.Exists(FileOf(A)));
        Wait(store, 0.15f);
        Assert.True(File.Exists(FileOf(A)));
        Assert.Equal(2ul, store.Revision);
        Assert.DoesNotContain("magnitude", File.ReadAllText(FileOf(A)));

        var loaded = Assert.Single(NewStore(A).Lights);
        Assert.Equal((light.Id, LightKind.Spot, 20f, 3f), (loaded.Id, loaded.Kind, loaded.Range, loaded.Height));
        Assert.Equal((1f, 0f, 2f), (loaded.Anchor.x, loaded.Anchor.y, loaded.Anchor.z));
        Assert.Equal((0.2f, 0.4f, 0.6f), (loaded.Color.r, loaded.Color.g, loaded.Color.b));
    }

    // Catches an unreadable file (bad JSON, no Lights property, trailing text) being loaded as empty, edited or overwritten.
    [Theory]
    [InlineData("not json")]
    [InlineData("{}")]
    [InlineData("{\"Lights\":null}")]
    [InlineData("{\"Lights\":[]} []")]
    public void BoardLightStoreProtectsAnUnreadableFile(string content)
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(FileOf(A), content);
        var store = NewStore(A);
        Assert.False(store.CanEdit);
        Assert.Equal("Could not read lights for this board (file protected from overwrite).", store.Error);
        Assert.Null(store.Add(LightKind.Point, Vector3.zero));
        store.Adopt(new[] { new LightEntry() });
        store.Changed();
        Assert.True(store.Flush());
        Wait(store, 1f);
        Assert.Equal((0ul, 0), (store.Revision, store.Lights.Count));
        Assert.Equal(content, File.ReadAllText(FileOf(A)));
        Assert.True(store.SwitchBoard(B));
        Assert.True(store.CanEdit);
        Assert.Null(store.Error);
    }

    // Catches loaded lights keeping duplicate ids, nulls or out-of-range values.
    [Fact]
    public void BoardLightStoreLoadRepairsDuplicateIdsAndValues()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(FileOf(A), "{\"Lights\":[{\"Id\":\"a\",\"Range\":60},null,{\"Id\":\"a\",\"Kind\":1}]}");
        var store = NewStore(A);
        Assert.True(store.CanEdit);
        Assert.Equal(2, store.Lights.Count);
        Assert.Equal(("a", 48f), (store.Lights[0].Id, store.Lights[0].Range));
        Assert.False(string.IsNullOrEmpty(store.Lights[1].Id));
        Assert.NotEqual("a", store.Lights[1].Id);
    }

    // Catches a failed save letting the board switch (losing edits), retrying during the 5 s wait, or not flushing on the later switch.
    [Fact]
    public void BoardLightStoreFailedSaveHoldsTheSwitchUntilItSaves()
    {
        var store = NewStore(A);
        string blocker = FileOf(A) + ".tmp";
        Directory.CreateDirectory(blocker);
        store.Add(LightKind.Point, Vector3.zero);
        Wait(store, 0.5f);
        Assert.Equal("Lights file could not be saved yet.", store.Error);
        Assert.False(store.SwitchBoard(B));
        Directory.Delete(blocker);
        Wait(null, 4f);
        Assert.False(store.SwitchBoard(B));
        Assert.False(File.Exists(FileOf(A)));
        Wait(null, 1.1f);
        Assert.True(store.SwitchBoard(B));
        Assert.Null(store.Error);
        Assert.Single(NewStore(A).Lights);
    }

    // Catches snapshots that lose values, skip repairs, accept a null list, or an Adopt that shares entries or skips the revision.
    [Fact]
    public void BoardLightStoreSnapshotsRoundTripAndAdoptCopies()
    {
        var store = NewStore(A);
        var light = store.Add(LightKind.Spot, new Vector3(1f, 2f, 3f));
        light.Intensity = 90f;
        string json = store.EncodeSnapshot();
        var copy = Assert.Single(BoardLightStore.DecodeSnapshot(json));
        Assert.Equal((light.Id, LightKind.Spot, 90f, light.Anchor), (copy.Id, copy.Kind, copy.Intensity, copy.Anchor));
        string item = json.Substring(1, json.Length - 2);
        var twice = BoardLightStore.DecodeSnapshot("[" + item + ",null," + item + "]");
        Assert.Equal(2, twice.Count);
        Assert.NotEqual(twice[0].Id, twice[1].Id);
        Assert.Throws<InvalidDataException>(() => BoardLightStore.DecodeSnapshot("null"));

        var other = NewStore(B);
        other.Add(LightKind.Point, Vector3.zero);
        other.Adopt(new[] { copy, null });
        Assert.Equal(2ul, other.Revision);
        var adopted = Assert.Single(other.Lights);
        Assert.NotSame(copy, adopted);
        copy.Intensity = 1f;
        Assert.Equal((light.Id, 90f), (adopted.Id, adopted.Intensity));
    }
}
