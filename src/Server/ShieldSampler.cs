/*
 * Runs as a Unity coroutine per thrown shield, waking every 0.2 s to feed the shield's ZDO
 * position and water state into a SettleTracker seeded with the throw point. It ends on whichever
 * comes first: the tracker reports rest after the minimum flight time, 30 s pass, or the ZDO
 * disappears. Each ending reports to TournamentServer through OnSettled, which also gets the
 * tracker's last dry point when it has one, or through OnGone. A calibration run stops silently
 * when the shield disappears.
 */
using System.Collections;
using UnityEngine;
using ShieldGolf.Core;

namespace ShieldGolf.Server
{
    // The settle watcher: once a shield is thrown it polls the shield's ZDO until the shield stops, then reports where it came to rest.
    // A shield that vanishes before any position was seen is reported as gone (OnGone).
    public static class ShieldSampler
    {
        const float Period = 0.2f;
        const float MinFlightSec = 2f;     // the shield has not come to rest before it has left the shooter's hand
        const float GiveUpSec = 30f;       // give up and take the last position as the lie

        // startedAt is when the shield was thrown (the server clock), thrownFrom where it came off the hand.
        // calibrateOnly never declares a shot: it only reports what a throw looks like.
        public static IEnumerator Run(string userId, string shield, ZDOID id, double startedAt, Vector3 thrownFrom, bool calibrateOnly = false)
        {
            var tracker = new SettleTracker(stillSec: 1d, stillMetres: 0.1f);
            // Seeding with the throw point and start time gives the tracker an origin before the
            // first poll.
            tracker.Feed(thrownFrom.ToV3(), water: false, now: startedAt);
            var wait = new WaitForSeconds(Period);
            bool any = false;
            Vector3 last = thrownFrom;
            bool lastWater = false;
            while (true)
            {
                yield return wait;
                double now = TournamentServer.Now;
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null)
                {
                    // A calibration run never reports a lost shield.
                    if (calibrateOnly) yield break;
                    if (any)
                    {
                        TournamentServer.Log(Invariant.F("settle {0} shield {1}: gone before it lay still, judged at its last position {2:F1}", userId, shield, last));
                        // A shield seen at least once and then removed is judged at its last
                        // polled position rather than lost.
                        TournamentServer.OnSettled(userId, shield, last.ToV3(), lastWater, tracker.HasDry ? tracker.LastDry : last.ToV3(), calibrateOnly: false);
                    }
                    else
                    {
                        TournamentServer.Log($"settle {userId} shield {shield}: gone before any position was seen: lost");
                        TournamentServer.OnGone(userId);
                    }
                    yield break;
                }
                var pos = zdo.GetPosition();
                any = true; last = pos; lastWater = IsWater(pos);
                bool inWater = IsWater(pos);
                if (tracker.Feed(pos.ToV3(), inWater, now))
                {
                    // For example, with a throw at 100.0 s, a rest reported at 101.4 s is ignored
                    // and polling continues, while a rest reported at 102.2 s is accepted.
                    if (now - startedAt >= MinFlightSec)
                    {
                        TournamentServer.OnSettled(userId, shield, tracker.Point, tracker.Water, tracker.HasDry ? tracker.LastDry : tracker.Point, calibrateOnly: calibrateOnly);
                        yield break;
                    }
                    // a "rest" while it is still seated at the shooter's feet is the shield mid-throw, keep watching
                }
                // This check follows the rest check, so a shield that comes to rest on the same
                // poll is reported as settled, not as timed out. Roughly 150 polls happen before
                // this triggers.
                if (now - startedAt > GiveUpSec)
                {
                    TournamentServer.Log(Invariant.F("settle {0} shield {1}: still moving after {2} s at {3:F1}, taking that as the lie", userId, shield, GiveUpSec, pos));
                    TournamentServer.OnSettled(userId, shield, pos.ToV3(), inWater, tracker.HasDry ? tracker.LastDry : pos.ToV3(), calibrateOnly: calibrateOnly);
                    yield break;
                }
            }
        }

        public static bool IsWater(Vector3 p)
        {
            var wg = WorldGenerator.instance;
            // A fixed level is used when ZoneSystem is not available.
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            if (wg == null) return p.y < level - 0.5f;
            // For example, with level 30 and ground at 28, a shield at y 30.3 counts as water and
            // one at y 31 does not. Ground at or above the level is never water.
            return wg.GetHeight(p.x, p.z) < level && p.y < level + 0.5f;
        }
    }
}
