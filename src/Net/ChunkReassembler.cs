/*
 * Collects packet chunks per sender and transfer id until every chunk of a message has arrived,
 * then joins them in index order and, when the header flags say so, inflates the result into a
 * ReassembledMessage. Each packet goes through TryPushChunk, which parses the header, enforces
 * per-chunk, per-transfer and per-sender limits and keeps partial state in one shared dictionary.
 * Partial transfers leave that dictionary only on completion, overflow, eviction, Clear or
 * PruneExpired, which compares against the same millisecond clock passed to TryPushChunk.
 */
using System;
using System.Collections.Generic;

namespace TSDynamicLights.Net
{
    /// <summary>Reassembles chunked transfers per sender; stale entries are dropped via <see cref="PruneExpired"/>.</summary>
    internal sealed class ChunkReassembler
    {
        /// <summary>
        /// Cap on simultaneous partial transfers from one sender; opening one more evicts that
        /// sender's least recently updated transfer.
        /// </summary>
        public const int MaxPendingPerSender = 16;

        private readonly Dictionary<TransferKey, PendingTransfer> _pending =
            new Dictionary<TransferKey, PendingTransfer>();

        /// <summary>
        /// Reused across prune calls to collect expired keys first, since removing from the
        /// dictionary while enumerating it would throw.
        /// </summary>
        private readonly List<TransferKey> _pruneScratch = new List<TransferKey>();

        /// <summary>Number of in-flight chunked transfers (all senders).</summary>
        public int PendingCount => _pending.Count;

        public void Clear() => _pending.Clear();

        /// <summary>
        /// Removes transfers that have not received an update for at least <paramref name="timeoutMs"/> milliseconds.
        /// </summary>
        /// <returns>Number of transfers removed.</returns>
        public int PruneExpired(long nowUtcMs, long timeoutMs = 15_000L)
        {
            if (_pending.Count == 0)
                return 0;

            _pruneScratch.Clear();
            foreach (var kv in _pending)
            {
                // The cutoff is inclusive: a transfer updated at 1000 ms is removed under the
                // default timeout once now reaches 16000.
                if (nowUtcMs - kv.Value.LastUpdatedUtcMs >= timeoutMs)
                    _pruneScratch.Add(kv.Key);
            }

            for (int i = 0; i < _pruneScratch.Count; i++)
                _pending.Remove(_pruneScratch[i]);

            return _pruneScratch.Count;
        }

        /// <summary>Returns true once a message is complete; false if it is still incomplete, malformed or would exceed limits. Single-chunk frames complete immediately.</summary>
        public bool TryPushChunk(int senderActorId, byte[] packet, long nowUtcMs, out ReassembledMessage completed)
        {
            completed = null;
            if (!PacketFraming.TryParseHeader(packet, out var messageType, out var flags, out var transferId,
                    out var chunkIndex, out var chunkCount))
                return false;

            // The first 16 bytes are the header, so the payload starts at offset 16 and one chunk
            // may carry at most 900 payload bytes.
            int payloadLen = packet.Length - PacketFraming.HeaderSize;
            if (payloadLen < 0 || payloadLen > PacketFraming.MaxChunkPayloadBytes)
                return false;

            // A one-chunk message is built straight away and never enters the pending table.
            if (chunkCount == 1)
            {
                var one = new byte[payloadLen];
                if (payloadLen > 0)
                    Buffer.BlockCopy(packet, PacketFraming.HeaderSize, one, 0, payloadLen);

                return TryBuildCompleted(messageType, flags, senderActorId, transferId, one, out completed);
            }

            // The index must lie below the count, e.g. a count of 4 accepts indexes 0 to 3.
            if (chunkCount == 0 || chunkIndex >= chunkCount)
                return false;

            var key = new TransferKey(senderActorId, transferId);
            if (!_pending.TryGetValue(key, out var transfer))
            {
                // Eviction runs before the new entry is added, so a sender never holds more than
                // MaxPendingPerSender entries.
                EnforcePerSenderLimit(senderActorId);
                transfer = new PendingTransfer
                {
                    MessageType = messageType,
                    Flags = flags,
                    ChunkCount = chunkCount,
                    Chunks = new byte[chunkCount][],
                    ReceivedCount = 0,
                    TotalBytes = 0,
                    LastUpdatedUtcMs = nowUtcMs
                };
                _pending[key] = transfer;
            }
            else
            {
                // Later chunks must repeat the type, flags and count of the first; a mismatch or a
                // repeated index is rejected without refreshing the timestamp.
                if (transfer.MessageType != messageType || transfer.Flags != flags || transfer.ChunkCount != chunkCount)
                    return false;
                if (transfer.Chunks[chunkIndex] != null)
                    return false;
            }

            // The joined wire payload is capped at 131072 bytes and the whole transfer is dropped
            // on overflow; with 900-byte chunks, the 146th would raise the total from 130500 to
            // 131400.
            if (transfer.TotalBytes + payloadLen > PacketFraming.MaxMessageBytes)
            {
                _pending.Remove(key);
                return false;
            }

            var payloadSlice = new byte[payloadLen];
            if (payloadLen > 0)
                Buffer.BlockCopy(packet, PacketFraming.HeaderSize, payloadSlice, 0, payloadLen);

            transfer.Chunks[chunkIndex] = payloadSlice;
            transfer.ReceivedCount++;
            transfer.TotalBytes += payloadLen;
            transfer.LastUpdatedUtcMs = nowUtcMs;

            if (transfer.ReceivedCount < transfer.ChunkCount)
                return false;

            // The entry is removed before joining, so the transfer is gone whether or not building
            // the message then succeeds.
            _pending.Remove(key);
            var combined = new byte[transfer.TotalBytes];
            int dest = 0;
            for (int i = 0; i < transfer.ChunkCount; i++)
            {
                var part = transfer.Chunks[i];
                if (part == null)
                    return false;
                if (part.Length == 0)
                    continue;
                Buffer.BlockCopy(part, 0, combined, dest, part.Length);
                dest += part.Length;
            }

            return TryBuildCompleted(transfer.MessageType, transfer.Flags, senderActorId, transferId, combined, out completed);
        }

        private static bool TryBuildCompleted(byte messageType, byte flags, int senderActorId, uint transferId,
            byte[] wirePayload, out ReassembledMessage completed)
        {
            completed = null;
            var logical = wirePayload;
            // Compressed payloads are inflated with a 1048576-byte limit passed in; a failed
            // inflate leaves completed null and returns false.
            if ((flags & (byte)PacketFlags.DeflateCompressed) != 0)
            {
                if (!PacketFraming.TryDecompressDeflate(wirePayload, PacketFraming.MaxDecompressedBytes,
                        out logical))
                    return false;
            }

            completed = new ReassembledMessage
            {
                MessageType = messageType,
                Payload = logical,
                SenderActorId = senderActorId,
                TransferId = transferId
            };
            return true;
        }

        /// <summary>
        /// Scans every pending transfer of this sender, counting them and tracking the one with the
        /// smallest LastUpdatedUtcMs, and removes that one once the count has reached the cap; on
        /// equal timestamps the first one enumerated is kept as oldest.
        /// </summary>
        private void EnforcePerSenderLimit(int senderActorId)
        {
            int count = 0;
            TransferKey? oldestKey = null;
            long oldestTime = long.MaxValue;
            foreach (var kv in _pending)
            {
                if (kv.Key.SenderActorId != senderActorId)
                    continue;
                count++;
                if (kv.Value.LastUpdatedUtcMs < oldestTime)
                {
                    oldestTime = kv.Value.LastUpdatedUtcMs;
                    oldestKey = kv.Key;
                }
            }

            if (count >= MaxPendingPerSender && oldestKey.HasValue)
                _pending.Remove(oldestKey.Value);
        }

        private readonly struct TransferKey : IEquatable<TransferKey>
        {
            public readonly int SenderActorId;
            public readonly uint TransferId;

            public TransferKey(int senderActorId, uint transferId)
            {
                SenderActorId = senderActorId;
                TransferId = transferId;
            }

            public bool Equals(TransferKey other) =>
                SenderActorId == other.SenderActorId && TransferId == other.TransferId;

            public override bool Equals(object obj) => obj is TransferKey other && Equals(other);

            /// <summary>
            /// Mixes sender and transfer id; equal keys always produce equal hashes, as dictionary
            /// lookup requires.
            /// </summary>
            public override int GetHashCode() => SenderActorId * 397 ^ (int)TransferId;
        }

        /// <summary>
        /// Mutable per-transfer state: Chunks has one slot per index, null until that chunk
        /// arrives, and TotalBytes sums the received payload lengths.
        /// </summary>
        private sealed class PendingTransfer
        {
            public byte MessageType;
            public byte Flags;
            public ushort ChunkCount;
            public byte[][] Chunks;
            public int ReceivedCount;
            public int TotalBytes;
            public long LastUpdatedUtcMs;
        }
    }
}
