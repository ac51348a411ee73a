/*
 * Filters incoming routed RPCs on the server before the game dispatches them. Install hooks a
 * Harmony prefix onto the game's routed-RPC handler. The prefix peeks at each packet's header
 * without consuming it and lets through anything whose method hash is not a tournament
 * server-bound RPC. A tournament RPC passes only when its claimed sender id equals the uid of the
 * peer whose connection delivered it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;


namespace ShieldGolf.Server
{
    // ZRpc.Update hands every routed packet on the connection to its ZRoutedRpc; the method id inside decides whether it is ours. A client can send a
    // packet claiming any sender id it likes. This closes that hole by matching the id to the real sender.
    public static class RoutedGuard
    {
        /// <summary>
        /// Method ids arrive as stable hashes of RPC names, so the names are hashed once up front
        /// and each packet costs a single set lookup.
        /// </summary>
        static readonly HashSet<int> Ours = Hashes(Core.Rpc.ToServer);
        static int _unreadable;
        static HashSet<int> Hashes(IEnumerable<string> names)
        {
            var s = new HashSet<int>();
            foreach (var n in names) s.Add(StringExtensionMethods.GetStableHashCode(n));
            return s;
        }

        public static void Install(Harmony harmony)
        {
            // A private instance method, looked up by name.
            var routed = AccessTools.Method(typeof(ZRoutedRpc), "RPC_RoutedRPC", null, null);
            if (routed == null) { TournamentServer.Warn("ZRoutedRpc.RPC_RoutedRPC not found, sender guard off"); return; }
            harmony.Patch(routed, prefix: new HarmonyMethod(typeof(RoutedGuard), nameof(Prefix)));
        }

        static bool Prefix(ZRpc rpc, ZPackage pkg)
        {
            long sender; int method;
            try
            {
                // Returning true lets the game's handler run unchanged, so nothing is checked on a
                // client or before networking exists.
                if (pkg == null || rpc == null || ZNet.instance == null || !ZNet.instance.IsServer()) return true;
                ReadHeader(pkg, out sender, out method);
            }
            catch (Exception e) { if (_unreadable++ % 100 == 0) TournamentServer.Warn($"routed packet header not readable ({_unreadable} so far), left to the game: {e.Message}"); return true; }

            if (!Ours.Contains(method)) return true;

            try
            {
                ZNetPeer from = null;
                // The peer is found by the connection the packet arrived on, never by the claimed
                // id, because the claim is what is being tested.
                foreach (var p in ZNet.instance.GetPeers()) if (p.m_rpc == rpc) from = p;
                if (from != null && from.m_uid == sender) return true;
                TournamentServer.Warn($"dropped a tournament packet from {(from != null ? from.m_playerName + " (" + from.m_socket.GetHostName() + ")" : "an unknown connection")} claiming sender {sender}");
                // A false return makes Harmony skip the game's handler, so the packet is never
                // dispatched.
                return false;
            }
            catch (Exception e) { TournamentServer.Warn("dropped a tournament packet whose sender could not be checked: " + e.Message); return false; }
        }

        static void ReadHeader(ZPackage pkg, out long sender, out int method)
        {
            // The position is restored in finally, so the game's handler reads the header from the
            // start even when reading here threw.
            var mark = pkg.GetPos();
            try
            {
                pkg.ReadLong(); sender = pkg.ReadLong(); pkg.ReadLong();
                pkg.ReadZDOID();
                method = pkg.ReadInt();
            }
            finally { pkg.SetPos(mark); }
        }
    }
}
