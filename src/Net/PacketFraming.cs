/*
 * Turns one message into framed packets and validates incoming headers. EncodeMessage
 * Deflate-compresses payloads of 256 bytes or more when the result is smaller. It splits the bytes
 * into chunks of at most 900 and puts a 16-byte header on each chunk. The header holds four magic
 * bytes, the protocol version, the message type, flags (bit 0 means compressed), a zero byte, a
 * transfer ID, the chunk index and the chunk count, all little-endian. TryParseHeader rejects any
 * packet that breaks this layout, and TryDecompressDeflate inflates compressed data under an
 * output cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace TSDynamicLights.Net;

internal static class PacketFraming
{
    public const byte ProtocolVersion = 1;
    public const int HeaderSize = 16;
    public const int MaxChunkPayloadBytes = 900;
    /// <summary>
    /// This limit applies after compression; at 900-byte chunks the largest allowed message needs
    /// 146 chunks.
    /// </summary>
    public const int MaxMessageBytes = 131_072;
    public const int MaxDecompressedBytes = 1_048_576;
    public const int MaxChunksPerMessage = 160;
    public const int CompressThresholdBytes = 256;
    private static readonly byte[] MagicBytes = { (byte)'T', (byte)'S', (byte)'D', (byte)'L' };

    public static List<byte[]> EncodeMessage(byte messageType, byte[] rawPayload, uint transferId, int maxChunkPayload = MaxChunkPayloadBytes)
    {
        if (maxChunkPayload < 1 || maxChunkPayload > MaxChunkPayloadBytes)
            throw new ArgumentOutOfRangeException(nameof(maxChunkPayload));

        var source = rawPayload ?? Array.Empty<byte>();
        if (source.Length > MaxDecompressedBytes)
            throw new InvalidOperationException($"Uncompressed payload ({source.Length} bytes) exceeds the snapshot limit.");

        byte flags = 0;
        byte[] toWrite = source;

        // Compression is kept only when it saves space, and flag bit 0 tells the receiver which
        // form was sent.
        if (source.Length >= CompressThresholdBytes)
        {
            var compressed = CompressDeflate(source);
            if (compressed != null && compressed.Length < source.Length)
            {
                toWrite = compressed;
                flags |= (byte)PacketFlags.DeflateCompressed;
            }
        }

        if (toWrite.Length > MaxMessageBytes)
            throw new InvalidOperationException($"Encoded payload ({toWrite.Length} bytes) exceeds max limit ({MaxMessageBytes} bytes).");

        // An empty payload still yields one header-only packet. For example, 2000 bytes at 900 per
        // chunk give chunks of 900, 900 and 200 bytes.
        int chunkCount = toWrite.Length == 0 ? 1 : (toWrite.Length + maxChunkPayload - 1) / maxChunkPayload;
        if (chunkCount > MaxChunksPerMessage)
            throw new InvalidOperationException($"Chunk count ({chunkCount}) exceeds max limit ({MaxChunksPerMessage}).");

        var packets = new List<byte[]>(chunkCount);
        for (int i = 0; i < chunkCount; i++)
        {
            int offset = i * maxChunkPayload;
            int payloadLen = toWrite.Length == 0 ? 0 : Math.Min(maxChunkPayload, toWrite.Length - offset);

            var packet = new byte[HeaderSize + payloadLen];
            packet[0] = MagicBytes[0]; packet[1] = MagicBytes[1]; packet[2] = MagicBytes[2]; packet[3] = MagicBytes[3];
            packet[4] = ProtocolVersion;
            packet[5] = messageType;
            packet[6] = flags;
            packet[7] = 0;
            WriteUInt32Le(packet, 8, transferId);
            // The index and count fit in 16 bits because the count is capped at 160.
            WriteUInt16Le(packet, 12, (ushort)i);
            WriteUInt16Le(packet, 14, (ushort)chunkCount);
            if (payloadLen > 0) Buffer.BlockCopy(toWrite, offset, packet, HeaderSize, payloadLen);
            packets.Add(packet);
        }
        return packets;
    }

    internal static byte[]? CompressDeflate(byte[] raw)
    {
        using var output = new MemoryStream();
        using (var stream = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            stream.Write(raw, 0, raw.Length);
        return output.ToArray();
    }

    /// <summary>
    /// Returns false as soon as the output exceeds maxOutputBytes, so small input cannot inflate
    /// without bound. Any exception from corrupt data also gives false.
    /// </summary>
    internal static bool TryDecompressDeflate(byte[]? compressed, int maxOutputBytes, out byte[] decompressed)
    {
        decompressed = null!;
        if (compressed == null) return false;
        try
        {
            using var input = new MemoryStream(compressed);
            using var stream = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[4096];
            int totalRead = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                totalRead += read;
                if (totalRead > maxOutputBytes) return false;
                output.Write(buffer, 0, read);
            }
            decompressed = output.ToArray();
            return true;
        }
        catch
        {
            decompressed = null!;
            return false;
        }
    }

    internal static bool TryParseHeader(byte[]? packet, out byte messageType, out byte flags, out uint transferId, out ushort chunkIndex, out ushort chunkCount)
    {
        messageType = flags = 0;
        transferId = 0;
        chunkIndex = chunkCount = 0;
        // The same length bounds as the room channel's filter: a bare header up to a header plus
        // one full chunk.
        if (packet == null || packet.Length < HeaderSize || packet.Length > HeaderSize + MaxChunkPayloadBytes)
            return false;
        if (packet[0] != MagicBytes[0] || packet[1] != MagicBytes[1] || packet[2] != MagicBytes[2] || packet[3] != MagicBytes[3])
            return false;
        if (packet[4] != ProtocolVersion || packet[7] != 0) return false;

        messageType = packet[5];
        flags = packet[6];
        transferId = ReadUInt32Le(packet, 8);
        chunkIndex = ReadUInt16Le(packet, 12);
        chunkCount = ReadUInt16Le(packet, 14);
        // Only flag bit 0 is defined, the count must be between 1 and 160, and the index must be
        // below the count.
        if (flags > (byte)PacketFlags.DeflateCompressed || chunkCount < 1 || chunkCount > MaxChunksPerMessage || chunkIndex >= chunkCount)
            return false;
        return true;
    }

    private static void WriteUInt32Le(byte[] buf, int offset, uint value)
    {
        buf[offset] = (byte)(value & 0xFF);
        buf[offset + 1] = (byte)((value >> 8) & 0xFF);
        buf[offset + 2] = (byte)((value >> 16) & 0xFF);
        buf[offset + 3] = (byte)((value >> 24) & 0xFF);
    }

    private static void WriteUInt16Le(byte[] buf, int offset, ushort value)
    {
        buf[offset] = (byte)(value & 0xFF);
        buf[offset + 1] = (byte)((value >> 8) & 0xFF);
    }

    /// <summary>
    /// Reads back the little-endian layout written by the helpers above.
    /// </summary>
    private static uint ReadUInt32Le(byte[] buf, int offset) =>
        (uint)(buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16) | (buf[offset + 3] << 24));

    private static ushort ReadUInt16Le(byte[] buf, int offset) =>
        (ushort)(buf[offset] | (buf[offset + 1] << 8));
}

/// <summary>
/// Holds a completed transfer; the session reads Payload as the board GUID, the revision and the
/// UTF-8 snapshot text.
/// </summary>
internal sealed class ReassembledMessage
{
    public byte MessageType { get; set; }
    public byte[] Payload { get; set; } = null!;
    public int SenderActorId { get; set; }
    public uint TransferId { get; set; }
}
