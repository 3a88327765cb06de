/*
 * Runs the publish-or-follow state machine for one board. SetRoom takes the roster on every
 * refresh and decides the role. A GM publishes when no remote publisher is confirmed and it is not
 * probing a lower GM; everyone else follows. Among several GMs the lowest actor ID wins. A GM that
 * sees a lower GM spends 3.5 seconds requesting from it, and a snapshot from that GM confirms it
 * as publisher; otherwise the prober takes over. The publisher sends its store as chunked
 * snapshots after edits and answers requests one by one, while followers request until a snapshot
 * arrives and expose it as Remote.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using BepInEx.Logging;

namespace TSDynamicLights.Net;

internal sealed class LightSyncSession
{
    /// <summary>
    /// The snapshot payload starts with 24 bytes: the 16-byte board GUID, then an 8-byte revision,
    /// followed by the UTF-8 snapshot text.
    /// </summary>
    private const byte Request = 1, Snapshot = 2, SnapshotHeader = 24;
    private const float CoGmProbeSeconds = 3.5f;
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting characters, so a corrupt snapshot ends up in
    /// Receive's catch.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);

    private readonly BoardLightStore store_;
    private readonly ManualLogSource log_;
    private readonly ChunkReassembler reassembler_ = new();
    private readonly System.Collections.Generic.HashSet<int> requests_ = new();
    private readonly System.Collections.Generic.HashSet<int> gmActors_ = new();
    private Guid board_;
    private int localActor_;
    private bool localGm_;
    /// <summary>
    /// Actor whose snapshot was accepted; 0 means none, which is what lets a local GM publish.
    /// </summary>
    private int confirmedRemotePublisher_;
    /// <summary>
    /// Actor whose lights are held in remote_; this is the local actor when a former publisher kept
    /// a copy of its own store.
    /// </summary>
    private int snapshotOwner_;
    private bool probingLowerGm_;
    private float probeUntil_;
    /// <summary>
    /// observedEdit_ is the store revision last seen, publishedRevision_ counts the snapshots
    /// built, and receivedRevision_ is the last accepted remote revision, with 0 meaning none yet.
    /// </summary>
    private ulong observedEdit_, publishedRevision_, receivedRevision_;
    private uint transfer_;
    private byte[] boardBytes_ = Array.Empty<byte>();
    private List<LightEntry>? remote_;
    private bool publish_, needsResync_;
    private float publishAt_, nextSend_, nextRequest_, nextPrune_;
    /// <summary>
    /// Chunks of the snapshot currently being sent to target_, starting from index chunk_; null
    /// when no send is in progress.
    /// </summary>
    private List<byte[]>? outbound_;
    private int target_, chunk_;

    public bool IsPublisher => board_ != Guid.Empty && localActor_ > 0 && localGm_ && confirmedRemotePublisher_ == 0 && !probingLowerGm_;
    /// <summary>
    /// For a GM with a board and a positive actor, Following is exactly the negation of
    /// IsPublisher. A non-GM follows whenever any GM is present.
    /// </summary>
    public bool Following => board_ != Guid.Empty && localActor_ > 0 && (!localGm_ ? gmActors_.Count > 0 : confirmedRemotePublisher_ != 0 || probingLowerGm_);
    public IReadOnlyList<LightEntry>? Remote => remote_;

    public LightSyncSession(BoardLightStore store, ManualLogSource log)
    { store_ = store; log_ = log; }

    public void SetRoom(Guid board, int localActor, bool localGm, HashSet<int>? gmActors, HashSet<int>? roomActors = null)
    {
        bool boardChanged = board_ != board || localActor_ != localActor;
        bool wasPublisher = IsPublisher, wasFollowing = Following;
        int previousPublisher = confirmedRemotePublisher_;
        // Evaluated against the old roster and old actor, because gmActors_ has not been replaced
        // yet.
        bool wasProbing = HasLowerRemoteGm(localActor_);
        bool becameGm = localGm && !localGm_;
        bool rosterChanged = gmActors == null ? gmActors_.Count != 0 : !gmActors_.SetEquals(gmActors);
        // A follower drops a snapshot whose owner has left the room. A GM keeps it, because it may
        // adopt those lights on takeover.
        if (snapshotOwner_ > 0 && snapshotOwner_ != localActor && roomActors != null && !roomActors.Contains(snapshotOwner_) && !localGm)
        { remote_ = null; snapshotOwner_ = 0; }
        gmActors_.Clear();
        if (gmActors != null)
            foreach (int actor in gmActors) if (actor > 0) gmActors_.Add(actor);
        // The confirmed publisher is forgotten on a board or actor change, when it leaves the GM
        // roster, or when the local GM has a lower ID and so outranks it.
        if (boardChanged || (confirmedRemotePublisher_ != 0 && (!gmActors_.Contains(confirmedRemotePublisher_) || (localGm && localActor < confirmedRemotePublisher_))))
            confirmedRemotePublisher_ = 0;
        bool preserveRemote = board != Guid.Empty && !boardChanged;
        if (board_ != board) boardBytes_ = board != Guid.Empty ? board.ToByteArray() : Array.Empty<byte>();
        board_ = board; localActor_ = localActor; localGm_ = localGm;
        bool hasLowerGm = localGm && HasLowerRemoteGm(localActor);
        // A probe starts only when entering the lower-GM situation; a probe already running keeps
        // its deadline. A zero deadline makes Tick set a fresh one.
        if (!hasLowerGm || confirmedRemotePublisher_ != 0) { probingLowerGm_ = false; probeUntil_ = 0f; }
        else if (boardChanged || becameGm || previousPublisher != 0 || !wasProbing) { probingLowerGm_ = true; probeUntil_ = 0f; }
        int lowerGm = GetLowestRemoteGm(localActor);
        // A follower re-requests at once when the GM set changed and either no publisher is
        // confirmed or a GM lower than the confirmed one has appeared.
        if (rosterChanged && !localGm && (confirmedRemotePublisher_ == 0 || (lowerGm > 0 && lowerGm < confirmedRemotePublisher_)))
        {
            needsResync_ = true;
            nextRequest_ = 0f;
        }
        // If no role-relevant state changed, pending sends, requests and partial transfers are
        // kept.
        if (!boardChanged && wasPublisher == IsPublisher && previousPublisher == confirmedRemotePublisher_ && (!becameGm || !probingLowerGm_) && (wasFollowing == Following || confirmedRemotePublisher_ != 0)) return;
        if (!preserveRemote) { remote_ = null; snapshotOwner_ = 0; }
        else if (IsPublisher) TakeOver();
        else if (wasPublisher) { remote_ = CloneLights(store_.Lights); snapshotOwner_ = localActor; }
        // Followers now need a fresh snapshot, while a new publisher sends one on its next
        // eligible tick.
        receivedRevision_ = 0; needsResync_ = !IsPublisher;
        observedEdit_ = store_.Revision; publish_ = IsPublisher; publishAt_ = nextRequest_ = nextSend_ = 0; outbound_ = null;
        requests_.Clear(); reassembler_.Clear();
    }

    private void TakeOver()
    {
        // Remote lights are adopted only into an empty store with no saved file, so a GM's own
        // lights are never replaced.
        if (remote_ != null && remote_.Count > 0 && !store_.HasSavedFile && store_.Lights.Count == 0) store_.Adopt(remote_);
        remote_ = null; snapshotOwner_ = 0;
    }

    public void Receive(int sender, byte[] packet, long nowMs)
    {
        if (board_ == Guid.Empty || sender <= 0 || sender == localActor_) return;
        if (!PacketFraming.TryParseHeader(packet, out var type, out var flags, out _, out _, out var count)) return;
        if (type == Request)
        {
            // A request is one unchunked 32-byte packet: a 16-byte header plus the board GUID. The
            // set merges repeat requests and holds at most 64 requesters.
            if (IsPublisher && flags == 0 && count == 1 && packet.Length == 32 && new Guid(new ReadOnlySpan<byte>(packet, PacketFraming.HeaderSize, 16)) == board_ && requests_.Count < 64) requests_.Add(sender);
            return;
        }
        if (type != Snapshot || !gmActors_.Contains(sender)) return;
        if (localGm_ && sender > localActor_) return; // We outrank a higher GM.
        if (confirmedRemotePublisher_ != 0 && sender > confirmedRemotePublisher_) return; // The current publisher outranks a higher GM.
        // Returns false until every chunk of the transfer has arrived.
        if (!reassembler_.TryPushChunk(sender, packet, nowMs, out var message)) return;
        var payload = message.Payload;
        if (payload.Length <= SnapshotHeader || new Guid(new ReadOnlySpan<byte>(payload, 0, 16)) != board_) return;
        ulong revision = BinaryPrimitives.ReadUInt64LittleEndian(new ReadOnlySpan<byte>(payload, 16, 8));
        bool newPublisher = confirmedRemotePublisher_ != sender;
        // From the same publisher a snapshot must carry a higher revision. From a different sender
        // any nonzero revision is accepted, since each publisher counts on its own. For example,
        // after revision 7 from actor 3, revision 1 from actor 2 is still taken.
        if (revision == 0 || (!newPublisher && revision <= receivedRevision_)) return;
        try
        {
            var lights = BoardLightStore.DecodeSnapshot(Utf8.GetString(payload, SnapshotHeader, payload.Length - SnapshotHeader));
            if (localGm_ && confirmedRemotePublisher_ == 0) { outbound_ = null; publish_ = false; requests_.Clear(); } // The lower GM wins this convergence round.
            // Reuse existing light instances by ID where possible.
            if (remote_ != null) ReuseLights(lights);
            remote_ = lights;
            snapshotOwner_ = sender;
            confirmedRemotePublisher_ = sender;
            probingLowerGm_ = false; probeUntil_ = 0f;
            receivedRevision_ = revision;
            needsResync_ = false;
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException or System.Text.DecoderFallbackException)
        { log_.LogDebug("Invalid light snapshot: " + ex.Message); }
    }

    private static List<LightEntry> CloneLights(IReadOnlyList<LightEntry> source)
    {
        var result = new List<LightEntry>(source.Count);
        for (int i = 0; i < source.Count; i++) result.Add(source[i].Clone());
        return result;
    }

    /// <summary>
    /// Lights with a known Id keep their existing instance, which receives the new values through
    /// Apply. New Ids keep the freshly decoded instance, and lights missing from the snapshot are
    /// dropped.
    /// </summary>
    private void ReuseLights(List<LightEntry> lights)
    {
        var existing = new Dictionary<string, LightEntry>(remote_!.Count);
        foreach (var light in remote_) existing[light.Id] = light;
        for (int i = 0; i < lights.Count; ++i)
            if (existing.TryGetValue(lights[i].Id, out var previous)) { previous.Apply(lights[i]); lights[i] = previous; }
    }

    public void Tick(float now, long nowMs, bool editing, Func<int, byte[], bool> send)
    {
        // Resolves the probe first, so a GM that times out publishes within the same tick.
        if (probingLowerGm_)
        {
            // The first tick of a probe sets a 3.5-second deadline. Takeover waits past the
            // deadline while a chunked transfer is still being reassembled.
            if (probeUntil_ <= 0f) probeUntil_ = now + CoGmProbeSeconds;
            else if (now >= probeUntil_ && reassembler_.PendingCount == 0)
            {
                probingLowerGm_ = false;
                probeUntil_ = 0f;
                TakeOver();
                observedEdit_ = store_.Revision;
                publish_ = true;
                publishAt_ = 0f;
                needsResync_ = false;
            }
        }
        if (Following)
        {
            if (now >= nextPrune_)
            {
                nextPrune_ = now + 2f;
                // Dropping a partial transfer older than 15 seconds forces a new request.
                if (reassembler_.PruneExpired(nowMs, 15000L) > 0) needsResync_ = true;
            }
            if ((receivedRevision_ == 0 || needsResync_) && now >= nextRequest_ && reassembler_.PendingCount == 0)
            {
                // Requests are retried every 1.2 seconds while probing and every 4 seconds
                // otherwise.
                nextRequest_ = now + (probingLowerGm_ ? 1.2f : 4f);
                var target = GetRequestTarget();
                // The 16-byte board payload always fits in one chunk. Target 0 broadcasts, and -1
                // means there is no GM to ask.
                if (target >= 0 && boardBytes_.Length == 16) send(target, PacketFraming.EncodeMessage(Request, boardBytes_, ++transfer_, PacketFraming.MaxChunkPayloadBytes)[0]);
            }
            return;
        }
        if (!IsPublisher || !store_.CanEdit) return;
        // Every edit pushes the send back 0.2 seconds, so a burst of edits produces one snapshot.
        if (store_.Revision != observedEdit_) { observedEdit_ = store_.Revision; publish_ = true; publishAt_ = now + 0.2f; }
        if (now < nextSend_) return;
        // Sends at most three chunks every 50 ms; for example, 7 chunks go out as 3, 3 and 1
        // across three ticks.
        nextSend_ = now + 0.05f;
        if (outbound_ == null && !editing && now >= publishAt_)
        {
            int target = 0;
            // A pending broadcast makes all queued requests unnecessary. Otherwise each snapshot
            // answers a single requester, taken in set order.
            if (!publish_)
            {
                if (requests_.Count == 0) return;
                foreach (int actor in requests_) { target = actor; break; }
                requests_.Remove(target);
            }
            else requests_.Clear();
            publish_ = false;
            outbound_ = BuildSnapshot();
            // If the snapshot cannot be built, the broadcast or the requester is requeued and
            // sending waits 5 seconds before trying again.
            if (outbound_ == null) { if (target == 0) publish_ = true; else requests_.Add(target); nextSend_ = now + 5f; return; }
            target_ = target;
            chunk_ = 0;
        }
        for (int c = 0; outbound_ != null && c < 3; c++)
        {
            if (!send(target_, outbound_[chunk_]))
            {
                outbound_ = null;
                // A failed send abandons the whole transfer, requeues the broadcast or the
                // requester, and waits one second.
                if (target_ == 0) publish_ = true; else requests_.Add(target_);
                nextSend_ = now + 1f;
                return;
            }
            if (++chunk_ == outbound_.Count) outbound_ = null;
        }
    }

    private bool HasLowerRemoteGm(int localActor)
    {
        if (localActor <= 0) return false;
        foreach (int actor in gmActors_) if (actor > 0 && actor < localActor) return true;
        return false;
    }

    private int GetLowestRemoteGm(int localActor)
    {
        int lowest = 0;
        foreach (int actor in gmActors_)
            if (actor > 0 && actor != localActor && (lowest == 0 || actor < lowest)) lowest = actor;
        return lowest;
    }

    /// <summary>
    /// While probing, asks the single lower GM, or broadcasts if there are several. Otherwise a
    /// follower prefers a GM lower than the confirmed publisher, then the confirmed publisher
    /// itself, then the only other GM. It broadcasts when there are several and returns -1 when
    /// there are none.
    /// </summary>
    private int GetRequestTarget()
    {
        if (probingLowerGm_)
        {
            int lower = -1, count = 0;
            foreach (int actor in gmActors_) if (actor > 0 && actor < localActor_) { lower = actor; count++; }
            return count == 1 ? lower : count == 0 ? -1 : 0;
        }
        int lowestRemote = GetLowestRemoteGm(localActor_);
        if (!localGm_ && confirmedRemotePublisher_ > 0 && lowestRemote > 0 && lowestRemote < confirmedRemotePublisher_) return lowestRemote;
        if (confirmedRemotePublisher_ > 0 && gmActors_.Contains(confirmedRemotePublisher_)) return confirmedRemotePublisher_;
        int remote = -1, remoteCount = 0;
        foreach (int actor in gmActors_) if (actor != localActor_) { remote = actor; remoteCount++; }
        return remoteCount == 0 ? -1 : remoteCount == 1 ? remote : 0;
    }

    private List<byte[]>? BuildSnapshot()
    {
        try
        {
            using var body = new MemoryStream();
            using (var writer = new BinaryWriter(body))
            {
                writer.Write(boardBytes_);
                // BinaryWriter writes the revision as 8 little-endian bytes. The first revision
                // sent is 1, so 0 keeps meaning "none received".
                writer.Write(++publishedRevision_);
                writer.Write(Utf8.GetBytes(store_.EncodeSnapshot()));
            }
            // EncodeMessage throws InvalidOperationException when the payload is too large; the
            // catch below handles it.
            return PacketFraming.EncodeMessage(Snapshot, body.ToArray(), ++transfer_);
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException or System.Text.EncoderFallbackException)
        { log_.LogWarning("Could not publish board lighting: " + ex.Message); return null; }
    }
}
