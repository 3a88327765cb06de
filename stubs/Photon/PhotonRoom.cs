// Stand-in for the game's Photon room network (PUN): the host's room settings and a UDP relay between hosts.
// Each actor binds address:portBase+actor; an event is one datagram [code:1][sender:4][content].
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ExitGames.Client.Photon
{
    public static class PhotonRoom
    {
        static readonly Dictionary<int, bool> members = new();
        static readonly ConcurrentQueue<(byte code, int sender, byte[] data)> pending = new();
        static volatile Socket socket;
        static IPAddress address;
        static int portBase, localActor;

        internal static bool InRoom => socket != null;
        internal static PhotonPlayer LocalPlayer { get; private set; }
        internal static PhotonPlayer[] OtherPlayers { get; private set; } = new PhotonPlayer[0];

        // Actor -> GM mode for everyone in the room, the local actor included; empty when not in a room.
        public static IReadOnlyDictionary<int, bool> Members => members;
        public static int LocalActor => localActor;
        public static event Action Changed;

        public static void Join(int localActor, IReadOnlyDictionary<int, bool> othersIsGm, bool localIsGm, IPAddress address, int portBase)
        {
            if (socket != null) Leave();
            var s = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            s.Bind(new IPEndPoint(address, portBase + localActor));
            PhotonRoom.address = address;
            PhotonRoom.portBase = portBase;
            PhotonRoom.localActor = localActor;
            members.Clear();
            foreach (var kv in othersIsGm) members[kv.Key] = kv.Value;
            members[localActor] = localIsGm;
            LocalPlayer = new PhotonPlayer(localActor);
            OtherPlayers = members.Keys.Where(a => a != localActor).OrderBy(a => a).Select(a => new PhotonPlayer(a)).ToArray();
            while (pending.TryDequeue(out _)) { }
            socket = s;
            new Thread(() => ReceiveLoop(s)) { IsBackground = true, Name = "PhotonRoom receive" }.Start();
            UnityEngine.EngineHost.FrameStarted += DeliverPending;
            Changed?.Invoke();
        }

        public static void Leave()
        {
            if (socket == null) return;
            UnityEngine.EngineHost.FrameStarted -= DeliverPending;
            var s = socket;
            socket = null;
            s.Close();
            members.Clear();
            LocalPlayer = null;
            OtherPlayers = new PhotonPlayer[0];
            localActor = 0;
            while (pending.TryDequeue(out _)) { }
            Changed?.Invoke();
        }

        public static void SetLocalGm(bool gm)
        {
            if (socket == null || members[localActor] == gm) return;
            members[localActor] = gm;
            Changed?.Invoke();
        }

        // Raises OnEventCall for each event received since the last call (the frame start calls it).
        static void DeliverPending()
        {
            while (socket != null && pending.TryDequeue(out var e)) PhotonNetwork.Dispatch(e.code, e.data, e.sender);
        }

        internal static bool Send(byte code, byte[] content, IEnumerable<int> actors)
        {
            var datagram = new byte[5 + content.Length];
            datagram[0] = code;
            BitConverter.TryWriteBytes(new Span<byte>(datagram, 1, 4), localActor);
            content.CopyTo(datagram, 5);
            bool sent = true;
            foreach (int actor in actors)
            {
                // Each target gets one plain UDP datagram, so delivery and order are not
                // guaranteed. The sendReliable flag passed to PhotonNetwork.RaiseEvent never
                // reaches this method, whereas PUN resends reliable events until they are
                // acknowledged.
                try { socket.SendTo(datagram, new IPEndPoint(address, portBase + actor)); }
                catch (SocketException) { sent = false; }
            }
            return sent;
        }

        static void ReceiveLoop(Socket s)
        {
            var buffer = new byte[65536];
            EndPoint from = new IPEndPoint(s.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            while (socket == s)
            {
                int n;
                try { n = s.ReceiveFrom(buffer, ref from); }
                catch (SocketException) { continue; } // e.g. port unreachable reported from an earlier send
                catch (ObjectDisposedException) { return; }
                if (n < 5) continue;
                pending.Enqueue((buffer[0], BitConverter.ToInt32(buffer, 1), buffer.AsSpan(5, n - 5).ToArray()));
            }
        }
    }
}
