using System.Text;
using BepInEx.Logging;
using TSDynamicLights.Net;
using UnityEngine;
using Xunit;

namespace TSDynamicLights.Tests;

public class LightSyncSessionTests : IDisposable
{
    static readonly Guid Board = Guid.NewGuid();
    readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public LightSyncSessionTests() => EngineHost.Reset();
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    sealed class Peer
    {
        public int Actor; public BoardLightStore Store; public LightSyncSession S; public bool Fail;
        public List<(int to, byte[] p)> Out = new();
        public void Tick(float now, bool editing = false) =>
            S.Tick(now, (long)(now * 1000), editing, (to, p) => { if (Fail) return false; Out.Add((to, p)); return true; });
        public void Room(bool gm, int[] gms, params int[] room) => S.SetRoom(Board, Actor, gm, new(gms), new(room));
        public List<(int to, byte type)> Sent() => Out.Select(o => (o.to, o.p[5])).ToList();
    }

    Peer New(int actor, int lights = 0, string file = null)
    {
        var dir = Path.Combine(root, actor + "");
        if (file != null) { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, Board.ToString("N") + ".json"), file); }
        var store = new BoardLightStore(dir, new ManualLogSource("t"));
        store.SwitchBoard(Board);
        for (int i = 0; i < lights; i++) store.Add(LightKind.Point, new Vector3(i, 0, 0));
        return new Peer { Actor = actor, Store = store, S = new LightSyncSession(store, new ManualLogSource("t")) };
    }

    // Hands everything `from` sent to the peers it was addressed to (0 = all), then clears the outbox.
    static void Deliver(Peer from, float now, params Peer[] to)
    {
        foreach (var (t, p) in from.Out)
            foreach (var peer in to) if (t == 0 || t == peer.Actor) peer.S.Receive(from.Actor, p, (long)(now * 1000));
        from.Out.Clear();
    }

    static byte[] Snap(ulong rev, string ids = "a", Guid? board = null, byte[] body = null)
    {
        body ??= Encoding.UTF8.GetBytes("[" + string.Join(",", ids.Split(',').Select(i => "{\"Id\":\"" + i + "\"}")) + "]");
        var payload = (board ?? Board).ToByteArray().Concat(BitConverter.GetBytes(rev)).Concat(body).ToArray();
        return PacketFraming.EncodeMessage(2, payload, (uint)rev + 100)[0];
    }

    static string Ids(Peer p) => p.S.Remote == null ? null : string.Join(",", p.S.Remote.Select(l => l.Id));

    // Catches requests not sent/retried to the only GM, bad requests accepted, requests not answered one by one
    // to their sender, a failed send not requeued, debounce/editing ignored, or a broadcast not replacing queued requests.
    [Fact]
    public void LightSyncSessionRequestsAndPublishing()
    {
        Peer g = New(1, 2), p2 = New(2), p3 = New(3);
        p2.Room(false, new int[0], 1, 2, 3);
        p2.Tick(0);
        Assert.False(p2.S.Following);
        Assert.Empty(p2.Out);
        g.Room(true, new[] { 1 }, 1, 2, 3); p2.Room(false, new[] { 1 }, 1, 2, 3); p3.Room(false, new[] { 1 }, 1, 2, 3);
        Assert.True(g.S.IsPublisher && !g.S.Following && p2.S.Following && !p2.S.IsPublisher);
        g.Tick(0);
        Assert.Equal(new[] { (0, (byte)2) }, g.Sent());
        g.Out.Clear();
        p2.Tick(0); p2.Tick(3.9f); p3.Tick(0);
        Assert.Equal(new[] { (1, (byte)1) }, p2.Sent());
        Assert.Equal(32, p2.Out[0].p.Length);
        p2.Tick(4f);
        Assert.Equal(2, p2.Out.Count);
        g.S.Receive(4, PacketFraming.EncodeMessage(1, Guid.NewGuid().ToByteArray(), 1)[0], 0);
        g.S.Receive(5, PacketFraming.EncodeMessage(1, Board.ToByteArray().Concat(new byte[1]).ToArray(), 1)[0], 0);
        Deliver(p2, 4, g); Deliver(p3, 4, g);
        for (float t = 4; t < 4.5f; t += 0.05f) g.Tick(t);
        Assert.Equal(new[] { (2, (byte)2), (3, (byte)2) }, g.Sent().OrderBy(x => x.to));
        Deliver(g, 4.5f, p2);
        Assert.Equal(2, p2.S.Remote.Count);
        p2.Tick(20);
        Assert.Empty(p2.Out);

        p3.Tick(8); Deliver(p3, 8, g);
        g.Fail = true; g.Tick(8);
        g.Fail = false; g.Tick(8.9f);
        Assert.Empty(g.Out);
        g.Tick(9);
        Assert.Equal(new[] { (3, (byte)2) }, g.Sent());
        g.Out.Clear();

        var req = PacketFraming.EncodeMessage(1, Board.ToByteArray(), 1)[0];
        g.S.Receive(2, req, 0); g.S.Receive(3, req, 0);
        g.Store.Changed(); g.Tick(10);
        g.Store.Changed(); g.Tick(10.15f); g.Tick(10.3f); g.Tick(10.4f, editing: true);
        Assert.Empty(g.Out);
        for (float t = 10.45f; t < 11; t += 0.05f) g.Tick(t);
        Assert.Equal(new[] { (0, (byte)2) }, g.Sent());
    }

    // Catches a higher GM winning the election, a probe that asks the wrong actor or at the wrong pace, a snapshot
    // from the lower GM not ending the probe, or a GM/follower accepting a snapshot from a GM above its publisher.
    [Fact]
    public void LightSyncSessionLowestGmPublishes()
    {
        Peer g1 = New(1, 1), g3 = New(3, 2), p5 = New(5);
        int[] gms = { 1, 3 }, room = { 1, 3, 5 };
        g1.Room(true, gms, room); g3.Room(true, gms, room); p5.Room(false, gms, room);
        Assert.True(g1.S.IsPublisher && !g3.S.IsPublisher && g3.S.Following && p5.S.Following);
        g3.Tick(0); g3.Tick(1.1f); g3.Tick(1.2f); p5.Tick(0);
        Assert.Equal(new[] { (1, (byte)1), (1, (byte)1) }, g3.Sent());
        Assert.Equal(new[] { (0, (byte)1) }, p5.Sent());
        g3.Out.Clear();
        g1.Tick(0);
        Deliver(g1, 0, g3, p5);
        Assert.Equal(Ids(g3), g1.Store.Lights[0].Id);
        Assert.Equal(Ids(p5), Ids(g3));
        for (float t = 2; t < 10; t += 0.5f) g3.Tick(t);
        Assert.False(g3.S.IsPublisher);
        Assert.Empty(g3.Out);
        Assert.Equal(2, g3.Store.Lights.Count);

        g1.S.Receive(3, Snap(5), 0);
        p5.S.Receive(3, Snap(9, "x"), 0);
        Assert.True(g1.S.IsPublisher && g1.S.Remote == null);
        Assert.Equal(Ids(p5), Ids(g3));

        var p6 = New(6);
        p6.Room(false, gms, 1, 3, 6);
        p6.S.Receive(3, Snap(7, "c"), 0);
        Assert.Equal("c", Ids(p6));
        p6.S.Receive(1, Snap(1, "b"), 0);
        Assert.Equal("b", Ids(p6));
        p6.S.Receive(3, Snap(8, "d"), 0);
        Assert.Equal("b", Ids(p6));
    }

    // Catches taking over before the 3.5 s probe ends or while the lower GM's transfer is still arriving,
    // and not publishing at once after the takeover.
    [Fact]
    public void LightSyncSessionProbeTimesOutIntoTakeover()
    {
        var g3 = New(3, 1);
        g3.Room(true, new[] { 1, 3 }, 1, 3);
        g3.Tick(0); g3.Tick(3.49f);
        Assert.False(g3.S.IsPublisher);
        var big = new byte[2000]; new Random(3).NextBytes(big);
        g3.S.Receive(1, PacketFraming.EncodeMessage(2, big, 7)[0], 3490);
        g3.Tick(3.5f); g3.Tick(10);
        Assert.False(g3.S.IsPublisher);
        g3.Out.Clear();
        g3.Tick(19); g3.Tick(19.05f);
        Assert.True(g3.S.IsPublisher && !g3.S.Following);
        Assert.Contains((0, (byte)2), g3.Sent());
    }

    // Catches a lower GM's arrival not stopping the publisher (and it not keeping its own lights), a new GM not
    // outranking a higher publisher, and a follower not asking a newly arrived lower GM at once.
    [Fact]
    public void LightSyncSessionRoleChanges()
    {
        var g3 = New(3, 2);
        g3.Room(true, new[] { 3 }, 3);
        Assert.True(g3.S.IsPublisher);
        g3.Room(true, new[] { 1, 3 }, 1, 3);
        Assert.True(g3.S.Following && !g3.S.IsPublisher);
        Assert.Equal(string.Join(",", g3.Store.Lights.Select(l => l.Id)), Ids(g3));
        Assert.NotSame(g3.Store.Lights[0], g3.S.Remote[0]);

        Peer p2 = New(2), p5 = New(5);
        p2.Room(false, new[] { 3 }, 2, 3); p5.Room(false, new[] { 3 }, 3, 5);
        p2.S.Receive(3, Snap(4, "a,b"), 0); p5.S.Receive(3, Snap(4, "a,b"), 0);
        p5.Tick(0);
        Assert.Empty(p5.Out);
        p2.Room(true, new[] { 2, 3 }, 2, 3);
        Assert.True(p2.S.IsPublisher);
        Assert.Equal("a,b", string.Join(",", p2.Store.Lights.Select(l => l.Id)));
        p5.Room(false, new[] { 1, 3 }, 1, 3, 5);
        p5.Tick(0.1f);
        Assert.Equal(new[] { (1, (byte)1) }, p5.Sent());
    }

    // Catches accepting revision 0, a same or older revision from the publisher, another board, a non-GM sender,
    // or a corrupt snapshot (which must not consume the revision), replacing light instances on update, and a stalled
    // transfer not pruned into a new request after 15 s.
    [Fact]
    public void LightSyncSessionRevisionOrdering()
    {
        var p = New(2);
        p.Room(false, new[] { 1 }, 1, 2, 4);
        p.S.Receive(1, Snap(0), 0);
        p.S.Receive(4, Snap(1), 0);
        p.S.Receive(1, Snap(1, board: Guid.NewGuid()), 0);
        Assert.Null(p.S.Remote);
        p.S.Receive(1, Snap(2, "a"), 0);
        var a = p.S.Remote[0];
        foreach (var s in new[] { Snap(2, "b"), Snap(1, "c"), Snap(3, body: "{"u8.ToArray()), Snap(3, body: "[{\"Id\":\"\xC3\"}]".Select(c => (byte)c).ToArray()) })
            p.S.Receive(1, s, 0);
        Assert.Equal("a", Ids(p));
        p.S.Receive(1, Snap(3, body: "[{\"Id\":\"a\",\"Range\":3},{\"Id\":\"n\"}]"u8.ToArray()), 0);
        Assert.Equal("a,n", Ids(p));
        Assert.Same(a, p.S.Remote[0]);
        Assert.Equal(3f, a.Range);
        var big = new byte[2000]; new Random(3).NextBytes(big);
        p.S.Receive(1, PacketFraming.EncodeMessage(2, big, 7)[0], 0);
        p.Tick(0); p.Tick(14);
        Assert.Empty(p.Out);
        p.Tick(16);
        Assert.Equal(new[] { (1, (byte)1) }, p.Sent());
    }

    // Catches a follower keeping the lights of a publisher that left (or not re-asking the remaining GM),
    // and a GM taking over adopting them into a board that has a saved file or lights of its own.
    [Theory]
    [InlineData(null, 0, true)]
    [InlineData("{\"Lights\":[]}", 0, false)]
    [InlineData(null, 1, false)]
    public void LightSyncSessionDepartedPublisher(string file, int own, bool adopts)
    {
        var p = New(5);
        p.Room(false, new[] { 1, 3 }, 1, 3, 5);
        p.S.Receive(1, Snap(1, "a,b"), 0);
        p.Tick(0);
        Assert.Equal("a,b", Ids(p));
        p.Room(false, new[] { 3 }, 3, 5);
        Assert.Null(p.S.Remote);
        p.Tick(0.1f);
        Assert.Equal(new[] { (3, (byte)1) }, p.Sent());
        p.Room(false, new int[0], 5);
        Assert.False(p.S.Following);

        var g = New(3, own, file);
        var mine = g.Store.Lights.Select(l => l.Id).ToList();
        g.Room(true, new[] { 1, 3 }, 1, 3);
        g.S.Receive(1, Snap(1, "a,b"), 0);
        g.Room(true, new[] { 3 }, 3);
        Assert.True(g.S.IsPublisher);
        Assert.Null(g.S.Remote);
        Assert.Equal(adopts ? new List<string> { "a", "b" } : mine, g.Store.Lights.Select(l => l.Id).ToList());
    }
}
