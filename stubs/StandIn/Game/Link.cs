// Stand-in for the game's transport between a dedicated server and the players who join it: plain, written from
// what the mod calls and the host needs; not the real game. A TCP link on loopback (127.0.0.1 only); each message
// is a length-prefixed ZPackage that a peer's ZRpc packed (method hash, then arguments). It carries the join,
// routed RPCs both ways, and the ZDOs the client owns to the server.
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
                for (int i = 0; i < n; i++)
                {
                    ZDOID id = data.ReadZDOID();
                    ZDOMan.instance.CreateNewZDO(id, Vector3.zero).Deserialize(data);
                }
            }
            else if (method == s_zdoGone) ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(pkg.ReadZDOID()));
        }

        private static void Drop(ZNetPeer peer)
        {
            s_conns.Remove(peer);
            ((LinkSocket)peer.m_socket).Close();
            if (ZNet.instance == null || ZNet.instance.GetPeer(peer.m_rpc) == null) return;
            ZNet.instance.RemovePeer(peer);
            Out.Line("log", (peer.m_server ? "the server" : peer.m_playerName) + " left");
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
            var data = new ZPackage();
            int n = 0;
            var live = new HashSet<ZDOID>();
            foreach (ZDO z in ZDOMan.instance.GetAllZDOs())
            {
                if (!z.IsOwner()) continue;
                live.Add(z.m_uid);
                if (s_sent.TryGetValue(z.m_uid, out uint rev) && rev == z.m_dataRevision) continue;
                s_sent[z.m_uid] = z.m_dataRevision;
                z.Serialize(data);
                n++;
            }
            if (n > 0)
            {
                var batch = new ZPackage();
                batch.Write(n);
                byte[] body = data.GetArray();
                var all = new ZPackage(Concat(batch.GetArray(), body));
                server.m_rpc.Invoke("ZDOData", all);
            }
            foreach (ZDOID id in new List<ZDOID>(s_sent.Keys))
                if (!live.Contains(id)) { s_sent.Remove(id); server.m_rpc.Invoke("ZDODestroyed", id); }
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }
    }
}
