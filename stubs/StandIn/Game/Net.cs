// Stand-in for the game's networking (ZNet, peers, routed RPCs, users): plain, written from what the mod calls; not the real game.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

/// <summary>A connection's transport. The link (a later part) implements it.</summary>
public interface ISocket
{
    string GetHostName();
    bool IsConnected();
    void Send(ZPackage pkg);
}

/// <summary>A method call over one connection. Remote delivery is the link's part: Invoke packs and hands the package to the socket.</summary>
public class ZRpc
{
    public ISocket m_socket;

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() { return m_socket; }

    /// <summary>Packs the method hash and the arguments and sends them on the socket.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object o in parameters) pkg.WriteObject(o);
        m_socket?.Send(pkg);
    }
}

/// <summary>A connected peer, on the server one per client, on a client the server.</summary>
public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_ready;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() { return m_ready; }
}

/// <summary>What the player list says about a user.</summary>
public struct CrossNetworkUserInfo
{
    public PlatformUserID m_id;
    public string m_displayName;
}

/// <summary>A chat sender.</summary>
public class UserInfo
{
    public string Name = "";
    public PlatformUserID UserId;

    public UserInfo() { }

    public static UserInfo GetLocalUser()
    {
        return new UserInfo
        {
            Name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : Game.m_playerName,
            UserId = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID,
        };
    }

    public void Serialize(ZPackage pkg) { pkg.Write(Name ?? ""); pkg.Write(UserId.m_userID ?? ""); }
    public void Deserialize(ZPackage pkg) { Name = pkg.ReadString(); UserId = new PlatformUserID(pkg.ReadString()); }
    public string GetDisplayName() { return Name; }
}

/// <summary>The world being played.</summary>
public class World
{
    public string m_name;
    public World(string name) { m_name = name; }
}

/// <summary>Process-wide game settings the host fills in before it creates the objects.</summary>
public static class Game
{
    public static string m_playerName = "Player";
    public static string m_worldName = "ShieldGolfWorld";
    /// <summary>True in a hosted world and on a dedicated server; false on a client joining one.</summary>
    public static bool m_isServer = true;
    public static bool m_isDedicated;
}

/// <summary>The network: server or client, the peers, the player list and the net clock. Create on a GameObject
/// (AddComponent&lt;ZNet&gt;); Awake sets instance and makes ZDOMan and ZRoutedRpc.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static World s_world;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private ZDOID m_characterID = ZDOID.None;
    private List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>The net clock runs at real time, from the start or from the time a client's server gave it.</summary>
    private readonly System.Diagnostics.Stopwatch m_clock = System.Diagnostics.Stopwatch.StartNew();
    private double m_netTimeBase;
    private bool m_isServer;
    private static readonly DateTime s_epoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static World World { get { return s_world; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_isServer = Game.m_isServer;
        s_world = new World(Game.m_worldName);
        new ZDOMan();
        new ZRoutedRpc(m_isServer);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return Game.m_isDedicated; }
    public string GetWorldName() { return s_world != null ? s_world.m_name : ""; }
    public DateTime GetTime() { return s_epoch.AddSeconds(GetTimeSeconds()); }
    public double GetTimeSeconds() { return m_netTimeBase + m_clock.Elapsed.TotalSeconds; }
    /// <summary>Sets the net clock, as a client does from its server.</summary>
    public void SetNetTime(double seconds) { m_netTimeBase = seconds - m_clock.Elapsed.TotalSeconds; }

    public List<ZNetPeer> GetPeers() { return new List<ZNetPeer>(m_peers); }
    public ZNetPeer GetPeer(long uid) { foreach (var p in m_peers) if (p.m_uid == uid) return p; return null; }
    public ZNetPeer GetPeer(ZRpc rpc) { foreach (var p in m_peers) if (p.m_rpc == rpc) return p; return null; }
    public ZNetPeer GetServerPeer() { foreach (var p in m_peers) if (p.m_server) return p; return null; }
    public void AddPeer(ZNetPeer peer) { m_peers.Add(peer); }
    public void RemovePeer(ZNetPeer peer) { m_peers.Remove(peer); }

    public ZDOID GetCharacterID() { return m_characterID; }
    public void SetCharacterID(ZDOID id) { m_characterID = id; }

    /// <summary>The local player (when there is one) and every peer with a character.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (!Game.m_isDedicated && Player.m_localPlayer != null)
            list.Add(new PlayerInfo
            {
                m_name = Player.m_localPlayer.GetPlayerName(),
                m_characterID = m_characterID,
                m_userInfo = new CrossNetworkUserInfo { m_id = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID, m_displayName = Player.m_localPlayer.GetPlayerName() },
                m_position = Player.m_localPlayer.transform.position,
            });
        foreach (var p in m_peers)
            if (!p.m_server && p.m_characterID != ZDOID.None)
                list.Add(new PlayerInfo
                {
                    m_name = p.m_playerName,
                    m_characterID = p.m_characterID,
                    m_userInfo = new CrossNetworkUserInfo { m_id = new PlatformUserID(p.m_socket != null ? p.m_socket.GetHostName() : ""), m_displayName = p.m_playerName },
                    m_position = p.m_refPos,
                });
        return list;
    }

    public bool PlayerIsAdmin(PlatformUserID playerId) { return ListContainsId(m_adminList, playerId.m_userID); }

    private bool ListContainsId(List<string> list, string id) { return list != null && id != null && list.Contains(id); }

    /// <summary>Adds a user id to the admin list (the host's --admin, or the link).</summary>
    public void AddAdmin(string id) { if (!m_adminList.Contains(id)) m_adminList.Add(id); }
}

/// <summary>Routed RPCs: handlers registered by name, calls addressed to a peer id or to everybody. Calls to this
/// process are packed into a routed packet and unpacked for the handler, as a transport would; packets from a peer
/// enter through RPC_RoutedRPC.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    private readonly bool m_server;
    private long m_rpcMsgID = 1;
    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    /// <summary>Sends a routed packet to a peer. Set by the link; without it packets for other peers are dropped.</summary>
    public static Action<ZNetPeer, ZPackage> s_sendToPeer;

    private sealed class RoutedMethod
    {
        public Delegate Handler;
        public Type[] Params;
    }

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    public void Register(string name, Action<long> f) { Add(name, f, new Type[0]); }
    public void Register<T>(string name, Action<long, T> f) { Add(name, f, new[] { typeof(T) }); }
    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, f, new[] { typeof(T), typeof(U) }); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { Add(name, f, new[] { typeof(T), typeof(U), typeof(V) }); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { Add(name, f, new[] { typeof(T), typeof(U), typeof(V), typeof(B) }); }

    private void Add(string name, Delegate f, Type[] types) { m_functions[name.GetStableHashCode()] = new RoutedMethod { Handler = f, Params = types }; }

    /// <summary>Our own id while we are the server, the server peer's id while we are a client.</summary>
    private long GetServerPeerID()
    {
        if (m_server) return ZDOMan.GetSessionID();
        ZNetPeer sp = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return sp != null ? sp.m_uid : 0L;
    }

    /// <summary>To the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (object o in parameters ?? new object[0]) args.WriteObject(o);
        var pkg = new ZPackage();
        pkg.Write(m_rpcMsgID++);
        pkg.Write(ZDOMan.GetSessionID());
        pkg.Write(targetPeerID);
        pkg.Write(targetZDO);
        pkg.Write(methodName.GetStableHashCode());
        pkg.Write(args);
        Route(pkg, targetPeerID, null);
    }

    /// <summary>Delivers a packet: here when it is for us or everybody, on to the peers it is for (the server
    /// forwards between clients; a client sends everything else to its server).</summary>
    private void Route(ZPackage pkg, long target, ZNetPeer from)
    {
        long self = ZDOMan.GetSessionID();
        if (target == self || target == Everybody) Handle(new ZPackage(pkg.GetArray()));
        if (target == self || ZNet.instance == null || s_sendToPeer == null) return;
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (peer == from || !peer.IsReady()) continue;
            if (m_server ? (target == Everybody || peer.m_uid == target) : peer.m_server)
                s_sendToPeer(peer, new ZPackage(pkg.GetArray()));
        }
    }

    /// <summary>The single entry for a routed packet that arrived from a peer: routes it on, and handles it here when it is ours.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        int start = pkg.GetPos();
        pkg.ReadLong();
        pkg.ReadLong();
        long target = pkg.ReadLong();
        pkg.SetPos(start);
        ZNetPeer from = ZNet.instance != null ? ZNet.instance.GetPeer(rpc) : null;
        Route(new ZPackage(pkg.GetArray()), target, from);
    }

    /// <summary>For the link: hands a packet that came in on rpc to RPC_RoutedRPC.</summary>
    public void Receive(ZRpc rpc, ZPackage pkg) { RPC_RoutedRPC(rpc, pkg); }

    private void Handle(ZPackage pkg)
    {
        pkg.SetPos(0);
        pkg.ReadLong();
        long sender = pkg.ReadLong();
        pkg.ReadLong();
        pkg.ReadZDOID();
        int method = pkg.ReadInt();
        ZPackage args = pkg.ReadPackage();
        if (!m_functions.TryGetValue(method, out RoutedMethod m)) return;
        var values = new object[m.Params.Length + 1];
        values[0] = sender;
        for (int i = 0; i < m.Params.Length; i++) values[i + 1] = args.ReadObject(m.Params[i]);
        try { m.Handler.DynamicInvoke(values); }
        catch (TargetInvocationException e) { StandIn.Out.Line("log", "routed RPC handler failed: " + (e.InnerException ?? e)); }
    }
}
