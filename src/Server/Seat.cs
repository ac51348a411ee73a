/*
 * Gives one view over everyone at the table. A seat wraps a remote peer or, on a listening server,
 * the hosting player, who has no peer. Factories build seats from a peer, a routed-RPC id or a
 * user id, and All yields the remote peers followed by the host. Properties read name, character,
 * readiness, user id and admin status from the peer, or for the host from the game's own
 * networking state, partly through reflection on private members.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShieldGolf.Server
{
    // A place at the table: a remote client, identified by its routed-RPC id, or the host's own seat, which has no peer and so gets its own identity.
    public sealed class Seat
    {
        public readonly ZNetPeer Peer;   // null for the host's own seat
        public readonly long Uid;
        public bool IsHost { get { return Peer == null; } }
        // Our routed-RPC id as the other end addresses it: the host while we are a client, our own id while we are the host.
        static long OwnUid { get { return ServerPeerId == null || ZRoutedRpc.instance == null ? 0L : (long)ServerPeerId.Invoke(ZRoutedRpc.instance, null); } }
        static readonly AccessTools.FieldRef<ZNet, ZDOID> CharacterId = AccessTools.FieldRefAccess<ZNet, ZDOID>("m_characterID");
        /// <summary>
        /// Private members are bound once by name. When GetServerPeerID is not found, ServerPeerId
        /// is null and OwnUid falls back to 0.
        /// </summary>
        static readonly MethodInfo ServerPeerId = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
        Seat(ZNetPeer peer, long uid) { Peer = peer; Uid = uid; }

        /// <summary>
        /// Hosting requires a server whose Headless.IsServer is false. Host returns null when that
        /// fails or routed RPC is not yet up.
        /// </summary>
        public static bool Hosting { get { return !Headless.IsServer && ZNet.instance != null && ZNet.instance.IsServer(); } }
        public static Seat Host() { return Hosting && ZRoutedRpc.instance != null ? new Seat(null, OwnUid) : null; }
        public static Seat Of(ZNetPeer p) { return p == null ? null : new Seat(p, p.m_uid); }

        // The seat whose routed-RPC id this is: a remote client's peer, or the host when the id is ours.
        public static Seat By(long uid)
        {
            // Peers are checked first, so the host seat is considered only when no connected peer
            // owns the uid.
            var p = ZNet.instance.GetPeer(uid);
            if (p != null) return Of(p);
            var h = Host();
            return h != null && h.Uid == uid ? h : null;
        }
        public static IEnumerable<Seat> All()
        {
            foreach (var p in ZNet.instance.GetPeers()) yield return Of(p);
            var h = Host();
            if (h != null) yield return h;   // GetPeers never includes the host's own connection
        }
        public static Seat OfUser(string userId)
        {
            // The first seat with an ordinally equal user id wins, searching peers before the
            // host.
            foreach (var s in All()) if (s.UserId == userId) return s;
            return null;
        }

        /// <summary>
        /// The host's character id comes from a private ZNet field, a client's from its peer.
        /// </summary>
        public ZDOID Character { get { return IsHost ? CharacterId(ZNet.instance) : Peer.m_characterID; } }
        public bool Ready { get { return IsHost || Peer.IsReady(); } }
        public string Name { get { return IsHost ? HostName(Character) : Peer.m_playerName; } }
        public string UserId { get { return IsHost ? LocalUserId() : Peer.m_socket?.GetHostName() ?? ""; } }
        /// <summary>
        /// Any exception becomes an empty string, so UserId never throws for the host.
        /// </summary>
        static string LocalUserId() { try { return UserInfo.GetLocalUser()?.UserId.m_userID ?? ""; } catch { return ""; } }
        static string HostName(ZDOID c)
        {
            // The host's name comes from the player-list entry carrying its character. Before a
            // character exists, or when nothing matches, the name is "host".
            if (c != ZDOID.None) foreach (var pi in ZNet.instance.GetPlayerList()) if (pi.m_characterID == c) return pi.m_name;
            return "host";
        }
        public Vector3 RefPos { get { return IsHost ? Vector3.zero : Peer.m_refPos; } }
        // The host is always an admin; a client is one when its character's player is on the admin list.
        public bool IsAdmin
        {
            get
            {
                if (IsHost) return true;
                try
                {
                    // A client is admin when a player-list entry shares its character id and that
                    // entry's user id is on the admin list. A ZDOID.None character is never
                    // matched.
                    foreach (var pi in ZNet.instance.GetPlayerList())
                        if (pi.m_characterID == Peer.m_characterID && Peer.m_characterID != ZDOID.None && ZNet.instance.PlayerIsAdmin(pi.m_userInfo.m_id)) return true;
                    // Before a join there is no character to match on; fall back to the socket's list.
                    var list = AccessTools.Field(typeof(ZNet), "m_adminList")?.GetValue(ZNet.instance);
                    // When the field or method cannot be found, this branch is skipped and the
                    // result is false.
                    if (AccessTools.Method(typeof(ZNet), "ListContainsId") is MethodInfo m && list != null)
                        return (bool)m.Invoke(ZNet.instance, new object[] { list, Peer.m_socket.GetHostName() });
                }
                catch (Exception e) { TournamentServer.Log("admin check failed: " + e.Message); }
                // Any failure, including a missing member or a thrown exception, denies admin
                // rather than granting it.
                return false;
            }
        }
        public override string ToString() { return Name + " (" + UserId + (IsHost ? ", host" : "") + ")"; }
    }
}
