using System;
using System.Collections.Generic;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf.Server;

/// <summary>
/// On the server, every routed tournament packet must come in on the connection of the sender it claims. A mismatch is
/// logged and dropped; every other packet passes through untouched.
/// </summary>
public static class RoutedGuard
{
    private static readonly HashSet<int> Ours = new HashSet<int>
    {
        StringExtensionMethods.GetStableHashCode("SG1_Hello"),
        StringExtensionMethods.GetStableHashCode("SG1_Throw"),
        StringExtensionMethods.GetStableHashCode("SG1_Pickup"),
        StringExtensionMethods.GetStableHashCode("SG1_Lost"),
        StringExtensionMethods.GetStableHashCode("SG1_Admin"),
        StringExtensionMethods.GetStableHashCode("SG1_TapIn"),
    };

    public static void Install(Harmony harmony)
    {
        var target = AccessTools.Method(typeof(ZRoutedRpc), "RPC_RoutedRPC");
        if (target == null)
        {
            Plugin.Log.LogWarning("[ShieldGolf] tournament: ZRoutedRpc.RPC_RoutedRPC not found, sender guard off");
            return;
        }
        harmony.Patch(target, new HarmonyMethod(typeof(RoutedGuard), "Prefix"));
    }

    private static bool Prefix(ZRpc rpc, ZPackage pkg)
    {
        try
        {
            if (pkg is null || rpc is null || ZNet.instance == null || !ZNet.instance.IsServer()) return true;
            // Peeks at the header and rewinds, so the game still reads the packet from where it
            // began.
            int start = pkg.GetPos();
            // The second long of the header is the sender the packet claims; the other fields are
            // skipped.
            pkg.ReadLong();
            long claimedSender = pkg.ReadLong();
            pkg.ReadLong();
            pkg.ReadZDOID();
            int methodHash = pkg.ReadInt();
            pkg.SetPos(start);
            // Packets not named in Ours pass without any check.
            if (!Ours.Contains(methodHash)) return true;
            ZNetPeer from = null;
            foreach (var peer in ZNet.instance.GetPeers())
                if (ReferenceEquals(peer.m_rpc, rpc)) from = peer;
            // A packet passes only when it comes in on the connection of the very peer it names as
            // sender.
            if (from is not null && from.m_uid == claimedSender) return true;
            TournamentServer.Log("dropped a tournament packet from "
                + (from is not null ? from.m_playerName + " (" + from.m_socket.GetHostName() + ")" : "an unknown connection")
                + " claiming sender " + claimedSender);
            return false;
        }
        catch (Exception) { return true; }
    }
}

/// <summary>
/// Samples a thrown shield every 0.2 s until the settle tracker says it lies still (not before 2 s), and takes wherever it
/// is after 30 s as the lie.
/// </summary>
public static class ShieldSampler
{
    private const float Period = 0.2f;
    private const float MinFlightSec = 2f;   // no settle is taken before this
    private const float GiveUpSec = 30f;

    public static System.Collections.IEnumerator Run(string userId, string shield, ZDOID id, double startedAt, Vector3 thrownFrom, bool calibrateOnly = false)
    {
        // The starting point is fed first, so the tracker knows where the throw began.
        var tracker = new SettleTracker(1.0, 0.1f);
        tracker.Feed(UnityV3.ToV3(thrownFrom), false, startedAt);
        var wait = new WaitForSeconds(Period);
        bool any = false;
        Vector3 last = thrownFrom;
        bool lastWater = false;
        while (true)
        {
            yield return wait;
            double now = TournamentServer.Now;
            var z = ZDOMan.instance.GetZDO(id);
            if (z is null)
            {
                // The server's own calibration throw has no player to tell about a vanished
                // shield.
                if (calibrateOnly) yield break; // the server's own calibration throw, no player to tell
                if (any)
                {
                    TournamentServer.Log("settle " + userId + " shield " + shield + ": gone before it lay still, judged at its last position " + last.ToString("F1"));
                    // A shield that vanished after being seen is judged at its last position, with
                    // the last dry point when there is one.
                    TournamentServer.OnSettled(userId, shield, UnityV3.ToV3(last), lastWater, tracker.HasDry ? tracker.LastDry : UnityV3.ToV3(last), false);
                }
                else { TournamentServer.Log("settle " + userId + " shield " + shield + ": gone before any position was seen: lost"); TournamentServer.OnGone(userId); }
                yield break;
            }
            var p = z.GetPosition();
            any = true; last = p;
            bool water = IsWater(p);
            lastWater = water;
            bool settled = tracker.Feed(UnityV3.ToV3(p), water, now);
            // A settle reported before 2 s of flight is not taken, and sampling goes on.
            if (settled && now - startedAt >= MinFlightSec)
            {
                TournamentServer.OnSettled(userId, shield, tracker.Point, tracker.Water, tracker.HasDry ? tracker.LastDry : tracker.Point, calibrateOnly);
                yield break;
            }
            if (now - startedAt > GiveUpSec)
            {
                TournamentServer.Log("settle " + userId + " shield " + shield + ": still moving after " + GiveUpSec + " s at " + p.ToString("F1") + ", taking that as the lie");
                TournamentServer.OnSettled(userId, shield, UnityV3.ToV3(p), water, tracker.HasDry ? tracker.LastDry : UnityV3.ToV3(p), calibrateOnly);
                yield break;
            }
        }
    }

    /// <summary>Whether a point is at sea: the terrain there lies below the water level and the point is no more than 0.5 m
    /// above it. Without a world generator, a point more than 0.5 m below the water level. The water level is 30 m when no
    /// zone system is there.</summary>
    public static bool IsWater(Vector3 p)
    {
        var wg = WorldGenerator.instance;
        float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        // On land lying below the sea level, a point up to 0.5 m above the water still counts as
        // at sea.
        return wg is null ? p.y < sea - 0.5f : wg.GetHeight(p.x, p.z) < sea && p.y < sea + 0.5f;
    }
}
