/*
 * Checks the transfer framing. PacketFraming splits a message into chunks behind a 16-byte header
 * and may deflate it, and ChunkReassembler joins chunks per sender and transfer back into one
 * message. Pkt builds headers by hand so tests can forge broken or mismatched chunks. The header
 * holds the magic "TSDL", version 1, type, flags (1 marks a deflated payload), a reserved byte,
 * then transfer id, chunk index and chunk count as BitConverter writes them. The times passed to
 * TryPushChunk and PruneExpired are plain numbers chosen per test, so eviction and expiry follow
 * them rather than a clock.
 */
using System.IO.Compression;
using TSDynamicLights.Net;
using Xunit;

namespace TSDynamicLights.Tests;

public class PacketTests
{
    /// <summary>
    /// Seeded, so two calls with the same length and seed give identical bytes, which the split
    /// test uses to compare the last chunk.
    /// </summary>
    static byte[] Rand(int n, int seed = 1) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    static byte[] Pkt(byte type, byte flags, uint id, int idx, int count, byte[] payload)
    {
        // Byte 7 stays 0; the header tests reject a non-zero value there.
        var p = new byte[16 + payload.Length];
        "TSDL"u8.CopyTo(p); p[4] = 1; p[5] = type; p[6] = flags;
        BitConverter.GetBytes(id).CopyTo(p, 8);
        BitConverter.GetBytes((ushort)idx).CopyTo(p, 12);
        BitConverter.GetBytes((ushort)count).CopyTo(p, 14);
        payload.CopyTo(p, 16);
        return p;
    }

    /// <summary>
    /// Raw deflate without a zlib header, the form TryDecompressDeflate reads.
    /// </summary>
    static byte[] Deflate(byte[] raw)
    {
        var o = new MemoryStream();
        // Disposing the DeflateStream flushes the final block before the bytes are taken;
        // MemoryStream.ToArray still works after the stream is closed.
        using (var d = new DeflateStream(o, CompressionLevel.Optimal)) d.Write(raw);
        return o.ToArray();
    }

    // Catches a wrong compression threshold, keeping compression that grows data, a wrong header layout or chunk split.
    [Fact]
    public void PacketEncodeThresholdLayoutAndSplit()
    {
        // 255 zero bytes stay raw (flags byte 0), and 256 is the first size that is deflated.
        Assert.Equal(0, PacketFraming.EncodeMessage(2, new byte[255], 1)[0][6]);
        var z = PacketFraming.EncodeMessage(2, new byte[256], 1);
        Assert.Equal(1, z[0][6]);
        // Zeros shrink, so the deflated packet is shorter than the header plus the raw payload.
        Assert.True(z[0].Length < 16 + 256);
        // Random bytes do not shrink under deflate, so they go raw even above the threshold.
        Assert.Equal(0, PacketFraming.EncodeMessage(2, Rand(300), 1)[0][6]);

        var p = PacketFraming.EncodeMessage(7, Rand(2000), 0x01020304u);
        // Default chunk of 900 bytes: 2000 = 900 + 900 + 200, each behind 16 header bytes.
        Assert.Equal(new[] { 916, 916, 216 }, p.Select(x => x.Length));
        // The last chunk carries index 2 of 3 and the transfer id, and its payload is the tail
        // from byte 1800.
        Assert.Equal(Pkt(7, 0, 0x01020304u, 2, 3, Array.Empty<byte>()), p[2].Take(16));
        Assert.Equal(Rand(2000).Skip(1800), p[2].Skip(16));

        // A null payload still yields one header-only packet, index 0 of 1.
        var e = Assert.Single(PacketFraming.EncodeMessage(1, null, 9));
        Assert.Equal(16, e.Length);
        Assert.True(PacketFraming.TryParseHeader(e, out var t, out _, out var id, out var i, out var c));
        Assert.Equal((1, 9u, 0, 1), (t, id, (int)i, (int)c));
    }

    // Catches a missing chunk-size, message-size, chunk-count or uncompressed-size limit (each boundary checked on both sides).
    [Fact]
    public void PacketEncodeLimits()
    {
        // The fourth argument is the chunk size, allowed from 1 to 900.
        Assert.Throws<ArgumentOutOfRangeException>(() => PacketFraming.EncodeMessage(2, new byte[1], 1, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => PacketFraming.EncodeMessage(2, new byte[1], 1, 901));
        // Random data stays raw, and 131072 bytes need ⌈131072 / 900⌉ = 146 chunks. One byte more
        // is refused by the message size limit even though it would still fit in 146 chunks.
        Assert.Equal(146, PacketFraming.EncodeMessage(2, Rand(131_072), 1).Count);
        Assert.Throws<InvalidOperationException>(() => PacketFraming.EncodeMessage(2, Rand(131_073), 1));
        // With 1-byte chunks, 160 chunks is the most allowed.
        Assert.Equal(160, PacketFraming.EncodeMessage(2, Rand(160), 1, 1).Count);
        Assert.Throws<InvalidOperationException>(() => PacketFraming.EncodeMessage(2, Rand(161), 1, 1));
        // 1 MiB of zeros deflates within the limits, but one byte more is refused by the cap on
        // uncompressed size.
        Assert.Equal(1, PacketFraming.EncodeMessage(2, new byte[1_048_576], 1)[0][6]);
        Assert.Throws<InvalidOperationException>(() => PacketFraming.EncodeMessage(2, new byte[1_048_577], 1));
    }

    // Catches a header check that lets through a short/long packet, bad magic, version, reserved byte, flags, count or index.
    [Theory]
    [InlineData(-1, 0, 15)]
    [InlineData(-1, 0, 917)]
    [InlineData(0, (byte)'X', 0)]
    [InlineData(3, (byte)'l', 0)]
    [InlineData(4, 2, 0)]
    [InlineData(7, 1, 0)]
    [InlineData(6, 2, 0)]
    [InlineData(14, 0, 0)]
    [InlineData(14, 161, 0)]
    [InlineData(12, 4, 0)]
    public void PacketHeaderRejects(int at, byte value, int length)
    {
        // A valid 916-byte packet, index 3 of 4, deflated flag set; each case then breaks one
        // field or the length.
        var p = Pkt(2, 1, 5, 3, 4, new byte[900]);
        Assert.True(PacketFraming.TryParseHeader(p, out _, out _, out _, out _, out _));
        // The header alone is also accepted, so a packet may be as short as 16 bytes.
        Assert.True(PacketFraming.TryParseHeader(p[..16], out _, out _, out _, out _, out _));
        if (length > 0) Array.Resize(ref p, length);
        // Cases: length 15 or 917, bad magic at byte 0 or 3, version 2, reserved byte 7 set, flags
        // 2, count 0 or 161, and index 4 equal to count 4.
        if (at >= 0) p[at] = value;
        Assert.False(PacketFraming.TryParseHeader(p, out _, out _, out _, out _, out _));
        // The reassembler applies the same header check before storing anything.
        Assert.False(new ChunkReassembler().TryPushChunk(1, p, 0, out _));
    }

    // Catches an inflate without an output cap (off by one), or corrupt data not turned into false.
    [Fact]
    public void PacketInflateCap()
    {
        var d = Deflate(new byte[5000]);
        // The cap is the largest output allowed: 5000 passes and 4999 fails.
        Assert.True(PacketFraming.TryDecompressDeflate(d, 5000, out var o) && o.Length == 5000);
        Assert.False(PacketFraming.TryDecompressDeflate(d, 4999, out _));
        // Random bytes and null both come back false.
        Assert.False(PacketFraming.TryDecompressDeflate(Rand(64), 5000, out _));
        Assert.False(PacketFraming.TryDecompressDeflate(null, 5000, out _));

        var r = new ChunkReassembler();
        var ok = Deflate(new byte[1_048_576]);
        // Two deflated chunks of one transfer: the first is only stored, and the second completes
        // it and inflates to exactly 1 MiB.
        Assert.False(r.TryPushChunk(1, Pkt(2, 1, 1, 0, 2, ok[..900]), 0, out _));
        Assert.True(r.TryPushChunk(1, Pkt(2, 1, 1, 1, 2, ok[900..]), 0, out var m) && m.Payload.Length == 1_048_576);
        var bomb = Deflate(new byte[1_048_577]);
        // One byte over the cap: completion fails, the message is null and the transfer is removed
        // rather than left pending.
        Assert.False(r.TryPushChunk(1, Pkt(2, 1, 2, 0, 2, bomb[..900]), 0, out _));
        Assert.False(r.TryPushChunk(1, Pkt(2, 1, 2, 1, 2, bomb[900..]), 0, out m));
        Assert.Null(m);
        Assert.Equal(0, r.PendingCount);
        // Flag 1 on random bytes fails to inflate even for a single-chunk message.
        Assert.False(r.TryPushChunk(1, Pkt(2, 1, 3, 0, 1, Rand(50)), 0, out _));
    }

    // Catches joining in arrival order, counting duplicates, accepting mismatched chunks, or mixing senders' transfers.
    [Fact]
    public void PacketReassemblyOrderDuplicatesAndSenders()
    {
        var data = Rand(5000, 7);
        // 5000 bytes at 900 per chunk give six chunks, p[0] to p[5].
        var p = PacketFraming.EncodeMessage(2, data, 42, 900);
        var r = new ChunkReassembler();
        // Chunk 5 from sender 3 and chunk 0 from sender 4 start two separate transfers, both with
        // id 42.
        Assert.False(r.TryPushChunk(3, p[5], 0, out _));
        Assert.False(r.TryPushChunk(4, p[0], 0, out _));
        // A repeat of chunk 5, plain or with altered bytes, is ignored, and the first copy is what
        // ends up in the payload.
        Assert.False(r.TryPushChunk(3, p[5], 0, out _));
        var dup = (byte[])p[5].Clone(); dup[20] ^= 0xFF;
        Assert.False(r.TryPushChunk(3, dup, 0, out _));
        // Chunks whose type, flags or count differ from the transfer's first chunk are rejected.
        Assert.False(r.TryPushChunk(3, Pkt(1, 0, 42, 1, 6, Rand(900)), 0, out _));
        Assert.False(r.TryPushChunk(3, Pkt(2, 1, 42, 1, 6, Rand(900)), 0, out _));
        Assert.False(r.TryPushChunk(3, Pkt(2, 0, 42, 1, 5, Rand(900)), 0, out _));
        // The remaining chunks arrive out of order, and none completes while chunk 0 is missing;
        // sender 4's transfer also stays pending.
        foreach (var i in new[] { 3, 1, 4, 2 }) Assert.False(r.TryPushChunk(3, p[i], 0, out _));
        Assert.Equal(2, r.PendingCount);
        // The last missing chunk completes the message, joined by index rather than arrival order,
        // leaving sender 4's transfer pending.
        Assert.True(r.TryPushChunk(3, p[0], 0, out var m));
        Assert.Equal((2, 3, 42u), (m.MessageType, m.SenderActorId, m.TransferId));
        Assert.Equal(data, m.Payload);
        Assert.Equal(1, r.PendingCount);
    }

    // Catches a missing joined-size cap (the 146th full chunk must drop the transfer, the 145th not).
    [Fact]
    public void PacketReassemblySizeCapDropsTransfer()
    {
        var r = new ChunkReassembler();
        // 145 full chunks hold 130500 bytes, within 131072; the 146th would make 131400, so the
        // whole transfer is dropped.
        for (int i = 0; i < 145; i++) Assert.False(r.TryPushChunk(1, Pkt(2, 0, 1, i, 150, new byte[900]), 0, out _));
        Assert.Equal(1, r.PendingCount);
        Assert.False(r.TryPushChunk(1, Pkt(2, 0, 1, 145, 150, new byte[900]), 0, out _));
        Assert.Equal(0, r.PendingCount);
    }

    // Catches evicting the wrong transfer (not the least recently updated), evicting another sender's, or no eviction at all.
    [Fact]
    public void PacketPerSenderEvictionDropsLeastRecent()
    {
        var r = new ChunkReassembler();
        var b = new byte[10];
        r.TryPushChunk(2, Pkt(2, 0, 0, 0, 2, b), 0, out _);
        // Sender 1 opens 16 transfers at times 0 to 15; refreshing transfer 0 at 100 leaves
        // transfer 1 (time 1) as its least recently updated.
        for (uint t = 0; t < 16; t++) r.TryPushChunk(1, Pkt(2, 0, t, 0, 3, b), t, out _);
        r.TryPushChunk(1, Pkt(2, 0, 0, 1, 3, b), 100, out _);
        Assert.Equal(17, r.PendingCount);
        // A 17th transfer for sender 1 evicts transfer 1, so the count stays 17 and sender 2's
        // transfer is untouched.
        r.TryPushChunk(1, Pkt(2, 0, 16, 0, 3, b), 200, out _);
        Assert.Equal(17, r.PendingCount);
        // Transfer 0 and sender 2's transfer still complete.
        Assert.True(r.TryPushChunk(1, Pkt(2, 0, 0, 2, 3, b), 300, out _));
        Assert.True(r.TryPushChunk(2, Pkt(2, 0, 0, 1, 2, b), 300, out _));
        r.TryPushChunk(1, Pkt(2, 0, 1, 1, 3, b), 300, out _);
        // Transfer 1 was evicted, so its chunk 1 started afresh and chunk 2 cannot complete it;
        // transfer 2 kept its chunk 0 and completes.
        Assert.False(r.TryPushChunk(1, Pkt(2, 0, 1, 2, 3, b), 300, out _));
        Assert.False(r.TryPushChunk(1, Pkt(2, 0, 2, 1, 3, b), 300, out _));
        Assert.True(r.TryPushChunk(1, Pkt(2, 0, 2, 2, 3, b), 300, out _));
    }

    // Catches an exclusive prune cutoff, later chunks not refreshing the time, or a rejected duplicate refreshing it.
    [Fact]
    public void PacketPruneExpired()
    {
        var r = new ChunkReassembler();
        // An empty reassembler has nothing to prune.
        Assert.Equal(0, r.PruneExpired(99_999));
        // Transfer 1 is last updated at 1000, because its repeat of chunk 0 at 9000 is rejected
        // and does not refresh it; transfer 2 is refreshed by a new chunk at 5000.
        r.TryPushChunk(1, Pkt(2, 0, 1, 0, 3, new byte[4]), 1000, out _);
        r.TryPushChunk(1, Pkt(2, 0, 2, 0, 3, new byte[4]), 0, out _);
        r.TryPushChunk(1, Pkt(2, 0, 2, 1, 3, new byte[4]), 5000, out _);
        r.TryPushChunk(1, Pkt(2, 0, 1, 0, 3, new byte[4]), 9000, out _);
        // The default age limit is 15000 and the cutoff includes it: at 16000 transfer 1 (age
        // 15000) goes, while at 15999 nothing does.
        Assert.Equal(0, r.PruneExpired(15_999));
        Assert.Equal(1, r.PruneExpired(16_000));
        Assert.Equal(1, r.PendingCount);
        // With a limit of 11000, transfer 2 (last update 5000) is removed at 16000, whereas 11001
        // keeps it.
        Assert.Equal(0, r.PruneExpired(16_000, 11_001));
        Assert.Equal(1, r.PruneExpired(16_000, 11_000));
        Assert.Equal(0, r.PendingCount);
    }
}
