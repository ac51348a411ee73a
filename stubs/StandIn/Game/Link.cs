// Stand-in for the game's transport between a dedicated server and the players who join it: plain, written from
// what the mod calls and the host needs; not the real game. A TCP link on loopback (127.0.0.1 only); each message
// is a length-prefixed ZPackage that a peer's ZRpc packed (method hash, then arguments). It carries the join,
// routed RPCs both ways, the ZDOs each client owns to the server and on to the other clients, their removal, and
// the server's hand-over of a ZDO's ownership to the player whose area it is in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace StandIn
{
    /// <summary>One connection: writes on the caller's thread, reads on its own into an inbox the frame drains.</summary>
    public sealed class LinkSocket : ISocket
    {
        private readonly TcpClient m_tcp;
        private readonly NetworkStream m_stream;
        internal readonly ConcurrentQueue<ZPackage> m_inbox = new ConcurrentQueue<ZPackage>();
        internal string m_hostName = "";
        private volatile bool m_closed;

        public LinkSocket(TcpClient tcp)
        {
            m_tcp = tcp;
            m_stream = tcp.GetStream();
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        public string GetHostName() { return m_hostName; }
        public bool IsConnected() { return !m_closed; }

        public void Send(ZPackage pkg)
        {
            byte[] data = pkg.GetArray();
            lock (m_stream)
            {
                try
                {
                    m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                    m_stream.Write(data, 0, data.Length);
                }
                catch (Exception) { m_closed = true; }
            }
        }

        private void ReadLoop()
        {
            try
            {
                var r = new BinaryReader(m_stream);
                while (true) { int n = r.ReadInt32(); m_inbox.Enqueue(new ZPackage(r.ReadBytes(n))); }
            }
            catch (Exception) { }
            m_closed = true;
        }

        internal void Close() { m_closed = true; try { m_tcp.Close(); } catch (Exception) { } }
    }

    /// <summary>The server's listener or the client's connection, pumped once a frame by the host.</summary>
    public static class Link
    {
        private static readonly int s_hello = "PeerHello".GetStableHashCode();
        private static readonly int s_welcome = "PeerWelcome".GetStableHashCode();
        private static readonly int s_refPos = "RefPos".GetStableHashCode();
        private static readonly int s_routed = "RoutedRPC".GetStableHashCode();
        private static readonly int s_zdoData = "ZDOData".GetStableHashCode();
        private static readonly int s_zdoGone = "ZDODestroyed".GetStableHashCode();

        private static TcpListener s_listener;
        private static readonly ConcurrentQueue<TcpClient> s_accepted = new ConcurrentQueue<TcpClient>();
        /// <summary>Every connection: on the server one per client (a peer once it said hello), on a client the server.</summary>
        private static readonly List<ZNetPeer> s_conns = new List<ZNetPeer>();
        /// <summary>On a client: the revision of each owned ZDO last sent.</summary>
        private static readonly Dictionary<ZDOID, uint> s_sent = new Dictionary<ZDOID, uint>();
        private static ZDOID s_sentCharacter = ZDOID.None;
        private static Vector3 s_sentPos;
        /// <summary>A player's area: the radius around its character inside which it may own ZDOs.</summary>
        private const float Area = 64f;

        private static void Hook() { ZRoutedRpc.s_sendToPeer = (peer, pkg) => peer.m_rpc.Invoke("RoutedRPC", pkg); }

        /// <summary>The server: listens on 127.0.0.1:port.</summary>
        public static void Listen(int port)
        {
            Hook();
            s_listener = new TcpListener(IPAddress.Loopback, port);
            s_listener.Start();
            new Thread(() =>
            {
                try { while (true) s_accepted.Enqueue(s_listener.AcceptTcpClient()); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            Out.Line("log", "listening on 127.0.0.1:" + port);
        }

        /// <summary>A client: connects to 127.0.0.1:port (retrying a few seconds while the server starts), says who
        /// it is, and waits for the server's welcome. False when no server answered.</summary>
        public static bool Connect(int port, string playerName, string userId)
        {
            Hook();
            TcpClient tcp = null;
            for (int i = 0; i < 100 && tcp == null; i++)
            {
                try { tcp = new TcpClient(); tcp.Connect(IPAddress.Loopback, port); }
                catch (SocketException) { tcp = null; Thread.Sleep(200); }
            }
            if (tcp == null) { Out.Line("log", "no server at 127.0.0.1:" + port); return false; }
            var server = new ZNetPeer(new LinkSocket(tcp), true);
            s_conns.Add(server);
            server.m_rpc.Invoke("PeerHello", playerName, userId, ZDOMan.GetSessionID());
            for (int i = 0; i < 500 && !server.m_ready; i++) { Pump(); Thread.Sleep(20); }
            return server.m_ready;
        }

        /// <summary>One frame of the link: new connections, what arrived, and the owned ZDOs that changed.</summary>
        public static void Pump()
        {
            while (s_accepted.TryDequeue(out TcpClient tcp)) s_conns.Add(new ZNetPeer(new LinkSocket(tcp), false));
            foreach (ZNetPeer peer in new List<ZNetPeer>(s_conns))
            {
                var socket = (LinkSocket)peer.m_socket;
                while (socket.m_inbox.TryDequeue(out ZPackage pkg)) Receive(peer, pkg);
                if (!socket.IsConnected()) Drop(peer);
            }
            if (ZNet.instance != null && !ZNet.instance.IsServer()) SendOwned();
            else if (ZNet.instance != null && s_listener != null) HandOver();
            ZDOMan.instance?.m_destroyed.Clear();
        }

        private static void Receive(ZNetPeer peer, ZPackage pkg)
        {
            int method = pkg.ReadInt();
            if (method == s_hello)
            {
                peer.m_playerName = pkg.ReadString();
                ((LinkSocket)peer.m_socket).m_hostName = pkg.ReadString();
                peer.m_uid = pkg.ReadLong();
                peer.m_ready = true;
                ZNet.instance.AddPeer(peer);
                peer.m_rpc.Invoke("PeerWelcome", ZDOMan.GetSessionID(), ZNet.instance.GetTimeSeconds());
                // What the other clients own, so the new one sees them.
                SendZDOs(peer, ZDOMan.instance.GetAllZDOs().FindAll(z => z.HasOwner() && !z.IsOwner()));
                Out.Line("log", peer.m_playerName + " joined (" + peer.m_socket.GetHostName() + ")");
            }
            else if (method == s_welcome)
            {
                peer.m_uid = pkg.ReadLong();
                ZNet.instance.SetNetTime(pkg.ReadDouble());
                peer.m_ready = true;
                ZNet.instance.AddPeer(peer);
                Out.Line("log", "joined the server at 127.0.0.1");
            }
            else if (!peer.m_ready) return;
            else if (method == s_routed) ZRoutedRpc.instance.Receive(peer.m_rpc, pkg.ReadPackage());
            else if (method == s_refPos) { peer.m_characterID = pkg.ReadZDOID(); peer.m_refPos = pkg.ReadVector3(); }
            else if (method == s_zdoData)
            {
                ZPackage data = pkg.ReadPackage();
                int n = data.ReadInt();
                var taken = new List<ZDO>();
                for (int i = 0; i < n; i++)
                {
                    ZDOID id = data.ReadZDOID();
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    ZDO.PeekOwner(data, out long owner, out uint ownerRevision);
                    // A client takes the server's word; the server drops an update from a former owner that
                    // crossed a newer owner's (a hand-over or a claim). Neither brings back what was destroyed.
                    bool take = !ZDOMan.instance.m_dead.Contains(id) && (peer.m_server || z == null ||
                        ownerRevision > z.m_ownerRevision || (ownerRevision == z.m_ownerRevision && owner == z.GetOwner()));
                    ZDO into = take ? z ?? ZDOMan.instance.CreateNewZDO(id, Vector3.zero) : new ZDO(id, Vector3.zero);
                    into.Deserialize(data);
                    if (take) taken.Add(into);
                }
                if (!peer.m_server) { ToClients(peer, p => SendZDOs(p, taken)); return; }
                // What another peer owns gets its object here, bound to its ZDO.
                foreach (ZDO z in taken)
                    if (!z.IsOwner() && ZNetScene.instance != null && ZNetScene.instance.FindInstance(z) == null)
                        ZNetScene.instance.CreateObject(z);
            }
            else if (method == s_zdoGone)
            {
                ZDOID id = pkg.ReadZDOID();
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z == null) return;
                ZDOMan.instance.DestroyZDO(z);
                if (!peer.m_server) ToClients(peer, p => p.m_rpc.Invoke("ZDODestroyed", id));
            }
        }

        /// <summary>On the server: every ready client but the one a message came from.</summary>
        private static void ToClients(ZNetPeer from, Action<ZNetPeer> send)
        {
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                if (p != from && !p.m_server && p.IsReady()) send(p);
        }

        private static void SendZDOs(ZNetPeer to, List<ZDO> zdos)
        {
            if (zdos.Count == 0) return;
            var data = new ZPackage();
            data.Write(zdos.Count);
            foreach (ZDO z in zdos) z.Serialize(data);
            to.m_rpc.Invoke("ZDOData", data);
        }

        /// <summary>The server's part in ownership: a ZDO whose owner has left, or that lies outside its owner's area,
        /// passes to the nearest joined player who has it inside theirs, and every client hears of it. A character
        /// stays with its player.</summary>
        private static void HandOver()
        {
            var moved = new List<ZDO>();
            foreach (ZDO z in ZDOMan.instance.GetAllZDOs())
            {
                if (!z.HasOwner() || z.IsOwner()) continue;
                ZNetPeer owner = ZNet.instance.GetPeer(z.GetOwner());
                if (owner != null && (z.m_uid == owner.m_characterID || Distance(owner, z) <= Area)) continue;
                ZNetPeer nearest = null;
                foreach (ZNetPeer p in ZNet.instance.GetPeers())
                    if (p != owner && !p.m_server && p.m_characterID != ZDOID.None && Distance(p, z) <= Area &&
                        (nearest == null || Distance(p, z) < Distance(nearest, z))) nearest = p;
                if (nearest == null) continue;
                z.SetOwner(nearest.m_uid);
                moved.Add(z);
            }
            ToClients(null, p => SendZDOs(p, moved));
        }

        private static float Distance(ZNetPeer p, ZDO z) { return Vector3.Distance(p.m_refPos, z.GetPosition()); }

        private static void Drop(ZNetPeer peer)
        {
            s_conns.Remove(peer);
            ((LinkSocket)peer.m_socket).Close();
            if (ZNet.instance == null || ZNet.instance.GetPeer(peer.m_rpc) == null) return;
            ZNet.instance.RemovePeer(peer);
            Out.Line("log", (peer.m_server ? "the server" : peer.m_playerName) + " left");
            // A player who left takes its character along; what else it owned waits for a new owner.
            ZDO character = peer.m_server ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null) return;
            ZDOMan.instance.DestroyZDO(character);
            ToClients(peer, p => p.m_rpc.Invoke("ZDODestroyed", character.m_uid));
        }

        /// <summary>A client's part: its character and position, and every ZDO it owns that changed or went away.</summary>
        private static void SendOwned()
        {
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || ZDOMan.instance == null) return;
            ZDOID character = ZNet.instance.GetCharacterID();
            Vector3 pos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            if (character != s_sentCharacter || pos != s_sentPos)
            {
                s_sentCharacter = character;
                s_sentPos = pos;
                server.m_rpc.Invoke("RefPos", character, pos);
            }
            var changed = new List<ZDO>();
            foreach (ZDO z in ZDOMan.instance.GetAllZDOs())
            {
                if (!z.IsOwner() || (s_sent.TryGetValue(z.m_uid, out uint rev) && rev == z.m_dataRevision)) continue;
                s_sent[z.m_uid] = z.m_dataRevision;
                changed.Add(z);
            }
            SendZDOs(server, changed);
            // What passed to another owner is no longer sent; what this session destroyed goes from the others too.
            foreach (ZDOID id in new List<ZDOID>(s_sent.Keys))
                if (ZDOMan.instance.GetZDO(id) is not ZDO z || !z.IsOwner()) s_sent.Remove(id);
            foreach (ZDOID id in ZDOMan.instance.m_destroyed) server.m_rpc.Invoke("ZDODestroyed", id);
        }
    }
}
