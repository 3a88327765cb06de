/*
 * Keeps a Photon room channel alive while a board is loaded and the client is in a room, and tears
 * it down when either condition ends. A RoomChannel subscribes to Photon events and queues
 * incoming packets under a lock from the event callback. On each Tick it refreshes the GM and
 * player roster into the session, drains the queue into the session, and lets the session send
 * through a delegate. Any exception disposes the channel, resets the session to no board, and
 * holds off further ticks for three seconds.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using ExitGames.Client.Photon;

namespace TSDynamicLights.Net;

internal sealed class LightPhotonSync : IDisposable
{
    /// <summary>
    /// Requests and snapshots both travel on this one event code, so every client must use the same
    /// value.
    /// </summary>
    private const byte EventCode = 179;
    private readonly LightSyncSession session_;
    private readonly ManualLogSource log_;
    /// <summary>
    /// Null whenever no board or room is active; it is created on the first ready tick.
    /// </summary>
    private RoomChannel? channel_;
    /// <summary>
    /// Tick returns early until now reaches this value; a failure sets it three seconds ahead so a
    /// failing setup is not retried every frame.
    /// </summary>
    private float retryAt_;

    public LightPhotonSync(LightSyncSession session, ManualLogSource log)
    {
        session_ = session;
        log_ = log;
    }

    public void Tick(System.Guid board, float now, bool editing)
    {
        if (now < retryAt_) return;
        try
        {
            if (board != System.Guid.Empty && PhotonConnectionManager.HasInstance && BoardSessionManager.HasInstance
                && BoardSessionManager.InBoard && BoardSessionManager.HasBoardAndIsInNominalState)
                TickReadyRoom(board, now, editing);
            else if (channel_ != null)
                Dispose();
        }
        catch (Exception ex)
        {
            // The three-second back-off starts from the failing tick's time.
            retryAt_ = now + 3f;
            log_.LogWarning("Light sync will reconnect: " + ex.Message);
            Dispose();
        }
    }

    /// <summary>
    /// As its own non-inlined method, its Photon member accesses are compiled only when it is first
    /// called, so a failure there surfaces inside Tick's try block.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TickReadyRoom(System.Guid board, float now, bool editing)
    {
        if (!PhotonNetwork.inRoom || PhotonNetwork.player == null)
        {
            if (channel_ != null) Dispose();
            return;
        }
        // The constructor subscribes to OnEventCall, so the channel must be disposed before it is
        // dropped, or the handler stays attached.
        if (channel_ == null) channel_ = new RoomChannel(session_);
        channel_.Tick(board, now, PhotonNetwork.player.ID, editing);
    }

    public void Dispose()
    {
        try
        {
            channel_?.Dispose();
        }
        finally
        {
            channel_ = null;
            // An empty board with null rosters makes the session drop any remote snapshot and stop
            // both publishing and following.
            session_.SetRoom(System.Guid.Empty, 0, false, null, null);
        }
    }

    private sealed class RoomChannel : IDisposable
    {
        private readonly LightSyncSession session_;
        private readonly Func<int, byte[], bool> send_;
        private System.Guid board_;
        private int localActor_;
        private bool localGm_;
        private float nextRosterCheck_;
        /// <summary>
        /// Filled from the Photon event callback and drained in Tick, so every access takes the
        /// lock.
        /// </summary>
        private readonly System.Collections.Generic.Queue<(int sender, byte[] data)> inbox_ = new();
        private readonly System.Collections.Generic.HashSet<int> roomActors_ = new();
        private readonly System.Collections.Generic.HashSet<int> gmActors_ = new();
        /// <summary>
        /// Broadcasts reach every other player and are not cached by the room, so late joiners have
        /// to request a snapshot.
        /// </summary>
        private readonly RaiseEventOptions broadcastOptions_ = new() { CachingOption = EventCaching.DoNotCache, Receivers = ReceiverGroup.Others };
        private readonly RaiseEventOptions targetedOptions_ = new() { CachingOption = EventCaching.DoNotCache };
        /// <summary>
        /// Reused one-element target array, so targeted sends do not allocate a new array each
        /// time.
        /// </summary>
        private readonly int[] singleTarget_ = new int[1];

        public RoomChannel(LightSyncSession session)
        {
            session_ = session;
            send_ = Send;
            PhotonNetwork.OnEventCall += OnEvent;
        }

        private void OnEvent(byte code, object content, int sender)
        {
            // Accepts only this event code from a real actor, carrying a byte array between a bare
            // 16-byte header and a header plus one 900-byte chunk.
            if (code != EventCode || sender <= 0 || content is not byte[] data || data.Length < PacketFraming.HeaderSize || data.Length > PacketFraming.HeaderSize + PacketFraming.MaxChunkPayloadBytes) return;
            lock (inbox_)
            {
                // At 256 queued packets the oldest one is dropped, which bounds memory if ticks
                // stall.
                if (inbox_.Count == 256) inbox_.Dequeue();
                inbox_.Enqueue((sender, data));
            }
        }

        public void Tick(System.Guid board, float now, int localActor, bool editing)
        {
            bool gmMode = LocalClient.HasInstance && LocalClient.IsInGmMode;
            int pending;
            lock (inbox_) pending = inbox_.Count;
            // The roster is rebuilt when packets are waiting, so senders' GM status is current
            // before they are judged. It is also rebuilt when the board, actor or GM mode changes,
            // and at least every half second.
            if (pending > 0 || board_ != board || localActor_ != localActor || localGm_ != gmMode || now >= nextRosterCheck_)
            {
                board_ = board;
                localActor_ = localActor;
                localGm_ = gmMode;
                nextRosterCheck_ = now + 0.5f;
                gmActors_.Clear();
                roomActors_.Clear();
                // The local player counts as a GM only in GM mode. A remote player counts only
                // when its Photon ID maps to a client whose mode is GM.
                if (gmMode && localActor > 0) gmActors_.Add(localActor);
                var map = BoardSessionManager.PhotonIdToClientGuid;
                var modeMap = BoardSessionManager.ClientsModes;
                var players = PhotonNetwork.otherPlayers;
                ClientGuid clientGuid = default;
                ClientMode mode = default;
                if (players != null)
                    foreach (var player in players)
                    {
                        if (player == null || player.IsInactive || player.ID <= 0) continue;
                        roomActors_.Add(player.ID);
                        if (map != null && map.TryGetValue(player.ID, ref clientGuid) && modeMap != null && modeMap.TryGetValue(clientGuid, ref mode) && mode == ClientMode.GM) gmActors_.Add(player.ID);
                    }
                session_.SetRoom(board, localActor, gmMode, gmActors_, roomActors_);
            }
            // For example, now = 12.3456 s gives 12345 ms.
            long nowMs = (long)(now * 1000d);
            // Only the count taken before the roster refresh is drained, so packets that arrive
            // during this loop wait for the next tick.
            for (int i = 0; i < pending; i++)
            {
                (int sender, byte[] data) packet;
                lock (inbox_)
                {
                    if (inbox_.Count == 0) break;
                    packet = inbox_.Dequeue();
                }
                session_.Receive(packet.sender, packet.data, nowMs);
            }
            session_.Tick(now, nowMs, editing, send_);
        }

        private bool Send(int actor, byte[] data)
        {
            // Actor 0 means a broadcast to all other players, and a positive actor means a single
            // target.
            if (actor > 0)
            {
                singleTarget_[0] = actor;
                targetedOptions_.TargetActors = singleTarget_;
                return PhotonNetwork.RaiseEvent(EventCode, data, true, targetedOptions_);
            }
            return PhotonNetwork.RaiseEvent(EventCode, data, true, broadcastOptions_);
        }

        public void Dispose()
        {
            PhotonNetwork.OnEventCall -= OnEvent;
            lock (inbox_) inbox_.Clear();
        }
    }
}
