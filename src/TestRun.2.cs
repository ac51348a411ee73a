/*
 * Runs a scripted series of shield throws once, when the chosen character spawns on the chosen
 * locally hosted world, and records how the game's physics compares with the simulator. A Harmony
 * postfix on Player.OnSpawned calls OnSpawned, which checks the config gates and starts the Run
 * coroutine on the plugin. Run waits for the world, turns on god mode and turns wind off, finds
 * and clears a lane (FindLane, LaneScore, ClearLane), then hands each selected case to Throw: land
 * cases first, then water cases from a shore that FindShore picks. Throw reports a JSON record and
 * a summary line through a callback; Run writes them to a file, teleports home and calls Finish to
 * undo its settings. The static fields _player, _start and _dir are shared by every helper, so the
 * lane or shore must be found before Place, BuildWall, ClearLane or Throw run.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ShieldGolf.Core;
using ShieldGolf.Server;

namespace ShieldGolf
{
    /// <summary>
    /// Throws a battery of shields along a cleared lane and writes what the game did and what the
    /// simulator says would happen, for every throw, to <config>/shieldgolf/testrun.json. Armed by the
    /// [testrun] keys in the mod's config; runs only on a local world hosted by this game, for the
    /// configured character and world. Each throw builds its wall if it has one, is followed until it
    /// comes to rest, and removes the shield and the wall again.
    /// </summary>
    public static class TestRun
    {
        /// <summary>
        /// Latches the run so it starts at most once per game session, even if the player spawns
        /// again; nothing in this class clears it.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// Where the player stood and faced when the run began, so Run can teleport back there at
        /// the end.
        /// </summary>
        private static Vector3 _home, _homeDir;
        /// <summary>
        /// The local player the run drives; Gone and every helper read it instead of looking it up
        /// again.
        /// </summary>
        private static Player _player;

        /// <summary>
        /// Harmony runs Postfix after the game's own Player.OnSpawned, so the player object is
        /// already set up when OnSpawned looks at it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class OnSpawnedPatch
        {
            private static void Postfix(Player __instance)
            {
                // Any exception is logged here instead of escaping out of the patched game method.
                try { OnSpawned(__instance); }
                catch (System.Exception e) { Plugin.Log.LogError("[shieldgolf test] start failed: " + e); }
            }
        }

        public static void OnSpawned(Player p)
        {
            // _started is set before the host, character and world checks, so a refused attempt is
            // not tried again on a later spawn in the same session.
            if (_started || !Plugin.TestRunOn.Value || p == null || p != Player.m_localPlayer) return;
            _started = true;
            // An empty name stands in when no world is loaded, so the comparison below simply
            // fails to match.
            var world = ZNet.World != null ? ZNet.World.m_name : "";
            // The run needs a ZNet instance that is the server and is not a headless server, which
            // means a world hosted by this game client.
            if (ZNet.instance == null || Headless.IsServer || !ZNet.instance.IsServer())
            {
                Plugin.Log.LogInfo("[shieldgolf test] refused: not a local world hosted by this game");
                return;
            }
            // Both names are compared as exact, case-sensitive strings against the [testrun]
            // config values.
            if (p.GetPlayerName() != Plugin.TestCharacter.Value || world != Plugin.TestWorld.Value)
            {
                Plugin.Log.LogInfo("[shieldgolf test] refused: character '" + p.GetPlayerName()
                    + "' / world '" + world + "' are not '" + Plugin.TestCharacter.Value + "' / '" + Plugin.TestWorld.Value + "'");
                return;
            }
            _player = p;
            // The coroutine is hosted on the plugin's MonoBehaviour, so it runs only while that
            // component is alive and enabled.
            Plugin.Instance.StartCoroutine(Run());
        }


        private static void Log(string s) { Plugin.Log.LogInfo("[shieldgolf test] " + s); }
        private static void Err(string s) { Plugin.Log.LogError("[shieldgolf test] " + s); }

        /// <summary>
        /// True when the player reference is gone or the player has died; the Unity null check also
        /// catches a destroyed player object.
        /// </summary>
        private static bool Gone => _player == null || _player.IsDead();

        /// <summary>
        /// Drives the whole run as a coroutine and spreads the waits, teleports and throws over
        /// frames; every exit after god mode is set goes through Finish.
        /// </summary>
        private static IEnumerator Run()
        {
            Log("waiting for the player and the area; hands off the keyboard and mouse");
            float from = Time.time;
            // Polls every half second until the player is out of the intro, not teleporting,
            // standing on the ground and the scene reports the area around them as ready.
            while (Gone || _player.InIntro() || _player.IsTeleporting() || ZNetScene.instance == null
                || !ZNetScene.instance.IsAreaReady(_player.transform.position) || !_player.IsOnGround())
            {
                // Only a missing player or five minutes of waiting aborts; a dead player keeps the
                // loop waiting until the timeout.
                if (_player == null || Time.time - from > 300f) { Err("aborted: the player or the area never got ready"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            // An extra two seconds lets the surroundings settle after the area reports ready.
            yield return new WaitForSeconds(2f);

            // The previous god mode state is kept so Finish can restore it instead of simply
            // turning god mode off.
            bool wasGod = _player.InGodMode();
            _home = _player.transform.position;
            _homeDir = _player.transform.forward;
            // Wind stays off for the whole run unless a windy case turns it on; Finish clears this
            // flag again.
            DiscFlight.NoWind = true;
            _player.SetGodMode(true);
            var records = new List<string>();
            var summary = new List<string>();
            // A failure here is only logged, because Throw unequips again before each throw.
            try { _player.UnequipAllItems(); }
            catch (System.Exception e) { Err("unequip failed: " + e.Message); }

            Vector3 start = Vector3.zero, dir = Vector3.forward;
            bool found = false;
            // Coroutines cannot return values, so FindLane hands its result to this callback;
            // found stays false when no candidate passed LaneScore.
            yield return FindLane(_player.transform.position, (s, d) => { start = s; dir = d; found = true; });
            if (!found)
            {
                Err(string.Format("aborted: no lane of {0} m above water, rising at most {1} m and dropping at most {2} m, within {3} m of the spawn",
                    LaneLength, LaneRise, LaneDrop, SearchRadius));
                // Finish runs on the abort path too, so god mode and the wind settings are
                // restored even though no throw happened.
                Finish(wasGod);
                yield break;
            }
            // These statics are what Place, BuildWall, ClearLane, ClearCreatures and LaneReport
            // measure from.
            _start = start;
            _dir = dir;
            Log(string.Format("lane at {0} facing {1}, {2:0} m from the spawn", start, dir, Vector3.Distance(start, _player.transform.position)));

            // Clear from the lane's middle first, then again from its start.
            yield return Teleport(start + dir * 85f, dir);
            // The pause gives the area around the lane's middle time to load, since ClearLane only
            // finds colliders that already exist.
            yield return new WaitForSeconds(3f);
            // ClearLane always centres its box on the lane and not on the player, so the three
            // passes sweep the same box after different parts of it have loaded; the counts are
            // summed.
            int removed = ClearLane();
            yield return new WaitForSeconds(2f);
            removed += ClearLane();
            yield return Teleport(start, dir);
            yield return new WaitForSeconds(2f);
            removed += ClearLane();
            // The report is taken after clearing and is written into the JSON file as well as the
            // log.
            string lane = LaneReport();
            Log(string.Format("removed {0} objects from the lane; {1}", removed, lane));

            // TestOnly is a comma-separated list of name fragments; empty entries are dropped, so
            // an empty setting selects every case. For example "putt, wall" keeps any case whose
            // name contains "putt" or "wall" in any letter case.
            var only = Plugin.TestOnly.Value.Split(',').Select(w => w.Trim()).Where(w => w.Length > 0).ToList();
            var cases = TestPlan.Cases()
                .Where(c => only.Count == 0 || only.Any(w => c.Name.IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();
            if (only.Count > 0) Log(string.Format("only the {0} cases matching '{1}'", cases.Count, Plugin.TestOnly.Value));
            // A repeat count of zero or below is treated as one, so each selected case runs at
            // least once.
            int repeats = System.Math.Max(1, Plugin.TestRepeats.Value);
            // n counts throws attempted or skipped, so the progress line stays against the total
            // of cases times repeats even when the water group is left out.
            int n = 0;

            // The land cases first, then the water cases from a shore.
            foreach (bool water in new[] { false, true })
            {
                // Cases are grouped by their Water flag; a group with no cases is skipped without
                // looking for a shore.
                var group = cases.Where(c => c.Water == water).ToList();
                if (group.Count == 0) continue;
                if (water)
                {
                    Vector3 shore = Vector3.zero, toSea = Vector3.forward;
                    bool foundShore = false;
                    // The shore is searched from the lane's start, not from the spawn, and the
                    // first suitable spot is taken.
                    yield return FindShore(_start, (c, d) => { shore = c; toSea = d; foundShore = true; });
                    if (!foundShore)
                    {
                        Err(string.Format("no shore with open water 8-50 m out within {0} m: the water cases are left out", ShoreSearchRadius));
                        // The skipped water throws still advance n, keeping the progress numbers
                        // consistent with the total.
                        n += group.Count * repeats;
                        continue;
                    }
                    yield return Teleport(shore, toSea);
                    yield return new WaitForSeconds(2f);
                    // The start is re-read from the player after the teleport, which puts it on
                    // the ground height there, so Place later returns the player to exactly this
                    // spot.
                    _start = _player.transform.position;
                    _dir = toSea;
                    Log(string.Format("shore at {0} facing {1}", _start, toSea));
                }
                foreach (var tc in group)
                {
                    for (int rep = 0; rep < repeats; rep++)
                    {
                        // Checked before every throw, because a throw cannot run without a living
                        // player.
                        if (Gone)
                        {
                            Err("aborted: the player is gone");
                            Finish(wasGod);
                            yield break;
                        }
                        n++;
                        string record = null, line = null;
                        // Throw can end early without calling back when it cannot give, release or
                        // follow the shield, so record and line stay null and that throw adds
                        // nothing to the file or summary.
                        yield return Throw(tc, rep, (r, l) => { record = r; line = l; });
                        if (record != null) records.Add(record);
                        if (line != null)
                        {
                            summary.Add(line);
                            // Progress is shown against the full planned count, repeats included.
                            Log(string.Format("{0}/{1} {2}", n, cases.Count * repeats, line));
                        }
                    }
                }
            }

            try
            {
                // The file goes under BepInEx's config folder, in a shieldgolf subfolder created
                // if absent.
                string folder = Path.Combine(Paths.ConfigPath, "shieldgolf");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "testrun.json");
                var sb = new StringBuilder();
                // The JSON is assembled by hand: each record from Throw is already a complete
                // object, and they are joined with commas, so an empty run still yields an empty
                // but valid array.
                sb.Append("{\n  \"mod_version\": ").Append(Q("2.2.6"))
                    .Append(",\n  \"written\": ").Append(Q(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)))
                    .Append(",\n  \"fixed_dt\": ").Append(F(Time.fixedDeltaTime))
                    .Append(",\n  \"gravity_y\": ").Append(F(Physics.gravity.y))
                    .Append(",\n  \"lane\": ").Append(Q(lane))
                    .Append(",\n  \"throws\": [\n").Append(string.Join(",\n", records)).Append("\n  ]\n}\n");
                // WriteAllText replaces any earlier testrun.json.
                File.WriteAllText(path, sb.ToString());
                Log(string.Format("written: {0} throws to {1}", records.Count, path));
            }
            catch (System.Exception e) { Err("writing testrun.json failed: " + e.Message); }

            Log("summary (game vs simulator):\n" + string.Join("\n", summary));
            // Teleporting needs a living player, so a run that ended with the player gone skips
            // the trip home.
            if (!Gone)
            {
                // A near-zero saved direction would give LookRotation nothing to face, so plain
                // forward is used instead.
                yield return Teleport(_home, _homeDir.sqrMagnitude > 0.01f ? _homeDir : Vector3.forward);
                Log("back where the run started");
            }
            Finish(wasGod);
        }

        /// <summary>
        /// Undoes the run's settings: wind flags off, the game's debug wind reset, and god mode
        /// back to what it was before the run.
        /// </summary>
        private static void Finish(bool wasGod)
        {
            DiscFlight.NoWind = false;
            DiscFlight.ForceWind = false;
            if (EnvMan.instance != null) EnvMan.instance.ResetDebugWind();
            if (_player != null) _player.SetGodMode(wasGod);
            Log("done; set [testrun] run = false before playing on");
        }

        // One throw: set the wind, build the wall, give and equip the shield, release it, follow it
        // until it rests, then compare with the simulator and report.
        private static IEnumerator Throw(TestCase tc, int rep, System.Action<string, string> done)
        {
            // The player is captured once, so the whole throw works on the same reference.
            var p = _player;
            // PrefabFor maps the case's class name to the first spawnable shield prefab of that
            // class; a throw needs both that prefab and the class definition.
            string prefab = PrefabFor(tc.Class);
            DiscClass cls;
            if (!Plugin.ClassByName.TryGetValue(tc.Class, out cls) || prefab == null)
            {
                Err(tc.Name + ": no shield in class '" + tc.Class + "'");
                yield break;
            }

            // The lane's frame: X to the right, Y up, Z along the lane.
            Vector3 right = Vector3.Cross(Vector3.up, _dir);
            // Converts a lane-frame vector into world space: X along the lane's right, Y up, Z
            // along the lane. With the lane facing world +Z, right is world +X, so a case wind of
            // (2, 0, 0) becomes world (2, 0, 0).
            System.Func<V3, Vector3> toWorld = v => right * v.X + Vector3.up * v.Y + _dir * v.Z;
            // The inverse for horizontal lane directions: dot products with right and the lane
            // direction give X and Z, and Y is copied, which holds because both axes are
            // horizontal unit vectors.
            System.Func<Vector3, V3> dirFrame = w => new V3(Vector3.Dot(w, right), w.y, Vector3.Dot(w, _dir));

            // Wind under 0.01 m/s counts as no wind.
            bool windy = tc.Wind.Length > 0.01f;
            Vector3 wind = toWorld(tc.Wind);
            if (windy && EnvMan.instance != null)
            {
                float scale = Plugin.Flight.WindScale;
                // Atan2(x, z) gives the wind heading in degrees measured from world +Z toward +X,
                // so a wind blowing along +Z is 0° and along +X is 90°. The intensity is the
                // wanted speed divided by WindScale, because the game's wind force times WindScale
                // is read back as metres per second.
                EnvMan.instance.SetDebugWind(Mathf.Atan2(wind.x, wind.z) * Mathf.Rad2Deg, wind.magnitude / scale);
                DiscFlight.NoWind = false;
                DiscFlight.ForceWind = true;
                float since = Time.time;
                // Polls every quarter second for up to 20 s until the game's scaled wind is within
                // 0.05 m/s of the target.
                while ((EnvMan.instance.GetWindForce() * scale - wind).magnitude > 0.05f && Time.time - since < 20f)
                    yield return new WaitForSeconds(0.25f);
                // A wind that never reached the target is logged in lane coordinates, and the
                // throw still goes ahead.
                if ((EnvMan.instance.GetWindForce() * scale - wind).magnitude > 0.05f)
                    Err(string.Format("{0}: the game's wind stayed at {1} m/s, not {2}", tc.Name, dirFrame(EnvMan.instance.GetWindForce() * scale), tc.Wind));
            }
            else
            {
                DiscFlight.NoWind = true;
                DiscFlight.ForceWind = false;
            }

            // The Obstacle default value means no wall; otherwise BuildWall's pieces are removed
            // again on every exit of this method.
            var wall = tc.Obstacle != default(Obstacle) ? BuildWall(tc.Obstacle) : new List<GameObject>();
            ClearCreatures();
            Place(p);
            // The blocking skill is set before the shield is given so the skill factor read later
            // matches the case.
            SetBlocking(p, tc.Blocking);
            ItemDrop.ItemData item = null;
            try
            {
                p.UnequipAllItems();
                item = p.GetInventory().AddItem(prefab, 1, tc.Quality, 0, 0L, "", true, false);
                if (item != null)
                {
                    // Durability is set as a fraction of the maximum, so a Durability01 of 0.5
                    // gives half of the maximum.
                    item.m_durability = item.GetMaxDurability() * tc.Durability01;
                    p.EquipItem(item, true);
                }
            }
            catch (System.Exception e) { Err(tc.Name + ": giving " + prefab + " failed: " + e.Message); }
            if (item == null)
            {
                Err(tc.Name + ": could not give " + prefab + " (inventory full?)");
                RemoveAll(wall);
                yield break;
            }
            float equipFrom = Time.time;
            while (p.LeftItem != item && Time.time - equipFrom < 3f) yield return null;
            yield return new WaitForSeconds(0.6f);

            // The player is placed again just before the throw, since equipping takes time.
            Place(p);
            // Taken just before the release so the wear measured afterwards covers only this
            // throw.
            float durabilityBefore = item.m_durability;
            // Read after SetBlocking, so it reflects the case's blocking level.
            float skill = p.GetSkillFactor(Skills.SkillType.Blocking);
            // Putt cases use the putt speed at zero skill as the base; others use the flight speed
            // at zero skill.
            var spec = new DiscThrow.Spec
            {
                Power = tc.Power,
                Skill = skill,
                Speed = ThrowMath.LaunchSpeed(Plugin.Flight.ArmSpeed, tc.Power, skill,
                    tc.Putt ? Plugin.InputSettings.PuttSpeedAtZeroSkill : Plugin.Flight.SpeedAtZeroSkill),
                PitchDeg = tc.LoftDeg,
                TiltDeg = tc.TiltDeg,
                NoseDeg = tc.NoseDeg,
                Flat = _dir,
                Forehand = tc.Forehand,
                Putt = tc.Putt
            };

            // Assigned only after the release, so onEnded can tell this throw's flight apart from
            // any other.
            DiscFlight flight = null;
            bool ended = false;
            float contactTime = 0f, carry = 0f, endTilt = 0f, endTime = 0f, rollEndTime = 0f;
            bool contacted = false, rolled = false;
            int glances = 0;
            string landing = "";
            Vector3 contactPos = Vector3.zero, rollEndPos = Vector3.zero;
            DiscFlight.Impact impact = default(DiscFlight.Impact);
            var glanceImpacts = new List<DiscFlight.Impact>();
            // Copies everything the report needs from the flight into locals; it runs either when
            // the flight ends or once after the follow loop if it never did.
            System.Action<DiscFlight> read = f =>
            {
                contacted = f.Contacted;
                contactTime = f.ContactTime;
                contactPos = f.ContactPosition;
                carry = f.Carry;
                glances = f.Glances;
                landing = f.FirstContact;
                endTilt = f.TiltDeg;
                endTime = f.FlightTime;
                impact = f.FirstImpact;
                glanceImpacts = new List<DiscFlight.Impact>(f.GlanceImpacts);
                rolled = f.Rolled;
                rollEndTime = f.RollEndTime;
                rollEndPos = f.RollEndPosition;
            };
            System.Action<DiscFlight> onEnded = f =>
            {
                // Ended is a static event raised for any flight, so events from other shields are
                // ignored.
                if (f != flight) return;
                ended = true;
                read(f);
            };

            // Release takes the equipped item and returns the dropped shield, where it left and
            // the disc values used below; a missing drop means nothing was thrown.
            var released = DiscThrow.Release(p, item, cls, spec);
            if (released.Drop == null)
            {
                Err(tc.Name + ": the release failed");
                RemoveAll(wall);
                yield break;
            }
            flight = released.Drop.GetComponent<DiscFlight>();
            if (flight == null)
            {
                Err(tc.Name + ": the dropped shield has no flight");
                // The drop exists but cannot be followed, so it and the wall are removed before
                // giving up.
                ZNetScene.instance.Destroy(released.Drop.gameObject);
                RemoveAll(wall);
                yield break;
            }
            // Subscribed only after flight is set; every path from here passes the unsubscribe
            // after the follow loop.
            DiscFlight.Ended += onEnded;
            Vector3 origin = released.Position;
            // Positions in the report are relative to the release point, in the lane frame.
            System.Func<Vector3, V3> local = w => dirFrame(w - origin);
            var body = released.Drop.GetComponent<Rigidbody>();
            // The game's path starts at the origin at time zero with the case's launch tilt, to
            // line up with the simulator's first sample.
            var game = new List<FlightSample> { new FlightSample { T = 0f, Pos = V3.Zero, TiltDeg = spec.TiltDeg } };
            var track = new List<Track>();
            V3 windSum = V3.Zero;
            int windCount = 0;
            float t = 0f, maxHeight = 0f;
            // One WaitForFixedUpdate is reused for every step of the loop.
            var fixedStep = new WaitForFixedUpdate();
            // Follows the shield one physics step at a time, for at most 25 s; at a 0.02 s step
            // that is up to 1250 samples.
            while (!ended && t < MaxFlightSec)
            {
                yield return fixedStep;
                // The drop can disappear mid-flight, for example when picked up or destroyed;
                // following stops then.
                if (released.Drop == null) break;
                t += Time.fixedDeltaTime;
                Vector3 world = body != null ? body.position : released.Drop.transform.position;
                V3 pos = local(world);
                // Starts at zero, so it is the highest point above the release height and never
                // negative.
                if (pos.Y > maxHeight) maxHeight = pos.Y;
                // The track keeps recording after contact and feeds the hop, roll and
                // after-contact figures; without a rigidbody the velocity is left at zero.
                track.Add(new Track { T = t, Pos = pos, Vel = body != null ? dirFrame(body.linearVelocity) : V3.Zero });
                // Only the airborne part goes into the comparison with the simulator.
                if (flight != null && !flight.Contacted)
                {
                    game.Add(new FlightSample { T = t, Pos = pos, TiltDeg = flight.TiltDeg });
                    if (windy && EnvMan.instance != null)
                    {
                        // Wind is sampled only while airborne, and averaged below into the
                        // measured wind.
                        windSum += dirFrame(EnvMan.instance.GetWindForce() * Plugin.Flight.WindScale);
                        windCount++;
                    }
                }
            }
            DiscFlight.Ended -= onEnded;
            // A flight that was cut off by the time limit or a lost drop is still read once, and
            // its end time becomes the time followed.
            if (!ended && flight != null) read(flight);
            if (!ended) endTime = t;

            // Without the drop the contact point stands in for where it came to rest.
            Vector3 rest = released.Drop != null ? released.Drop.transform.position : contactPos;
            // A lost drop leaves the durability unknown; the wear becomes NaN and is written as
            // null.
            float durabilityAfter = released.Drop != null ? released.Drop.m_itemData.m_durability : float.NaN;
            V3 windMeasured = windCount > 0 ? windSum * (1f / windCount) : V3.Zero;
            // The simulator runs in the same frame as the report, from the release point, so yaw
            // and release height are zero.
            var launch = new Launch
            {
                Speed = spec.Speed,
                YawDeg = 0f,
                PitchDeg = spec.PitchDeg,
                TiltDeg = spec.TiltDeg,
                NoseDeg = spec.NoseDeg,
                ReleaseHeight = 0f,
                Stability = released.Disc.Stability,
                Forehand = spec.Forehand,
                Skill = spec.Skill,
                Mass = released.Disc.Mass,
                Wind = tc.Wind,
                SpinFactor = DiscThrow.SpinFactor(spec)
            };
            float dt = Time.fixedDeltaTime;
            // The simulator uses the same fixed step as the game so its samples line up with the
            // game's by time.
            var sim = TestPlan.Trace(cls, launch, Plugin.Flight, dt, 30f, 0.005f);
            V3 contact = local(contactPos);
            // With no glance the limit is float.MaxValue, so only the contact time matters.
            float firstGlance = glanceImpacts.Count > 0 ? glanceImpacts[0].Time : float.MaxValue;
            // The plain simulation has no walls, so it is compared only up to the earlier of
            // contact and the first glance; glances are compared separately below. Without contact
            // every simulator figure is NaN and is written as null.
            var cmp = contacted
                ? TestPlan.Compare(game, sim, Mathf.Min(contactTime, firstGlance), contact.Y)
                : new FlightComparison { SimCarry = float.NaN, SimLateral = float.NaN, SimTime = float.NaN };
            float ground = float.NaN;
            // Records whether terrain was loaded where the shield touched down, and how the ground
            // height there differs from the contact height.
            bool zoneLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(contactPos);
            float gh;
            if (contacted && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(contactPos, out gh)) ground = gh;

            // Each glance off the wall, with the simulator run on from the glance.
            string glanceDetail = "[]";
            string glanceLine = "";
            if (glanceImpacts.Count > 0)
            {
                var parts = new List<string>();
                foreach (var g in glanceImpacts)
                {
                    // The first track sample more than half a step after the glance is the next
                    // physics step; if there is none the default sample gives a zero velocity.
                    var after = track.FirstOrDefault(k => k.T > g.Time + dt / 2f);
                    // The simulator is restarted from the state the glance rules produced:
                    // position, outgoing velocity, tilt and attitude.
                    var fromGlance = TestPlan.TraceFrom(cls, released.Disc, local(g.Position), dirFrame(g.VelocityOut),
                        g.TiltDeg * Mathf.Deg2Rad, released.AttitudeRad, tc.Wind, g.Time, Plugin.Flight, dt, 30f, 0.005f, new V3(0f, 0f, 1f));
                    var cmpGlance = contacted
                        ? TestPlan.Compare(game.Where(s => s.T >= g.Time).ToList(), fromGlance, contactTime, contact.Y)
                        : new FlightComparison { SimCarry = float.NaN, SimLateral = float.NaN, SimTime = float.NaN };
                    // The glance rules are applied again to the recorded incoming velocity and
                    // wall normal, to show which kind they give now.
                    var rules = Landing.Hit(UnityV3.ToV3(g.VelocityIn), UnityV3.ToV3(g.Normal));
                    parts.Add("{\"t\": " + F(g.Time) + ", \"pos\": " + V(local(g.Position))
                        + ", \"vel_in\": " + V(dirFrame(g.VelocityIn)) + ", \"normal\": " + V(dirFrame(g.Normal))
                        + ", \"vel_out_rules\": " + V(dirFrame(g.VelocityOut)) + ", \"vel_next_step\": " + V(after.Vel)
                        + ", \"rules_again\": " + Q(rules.Kind.ToString().ToLowerInvariant())
                        + ", \"sim_from_glance\": {\"carry\": " + F(cmpGlance.SimCarry) + ", \"lateral\": " + F(cmpGlance.SimLateral)
                        + ", \"time\": " + F(cmpGlance.SimTime) + ", \"max_dev\": " + F(cmpGlance.MaxDeviation)
                        + ", \"rms_dev\": " + F(cmpGlance.RmsDeviation) + "}}");
                    // Only the first glance goes into the one-line summary; all of them go into
                    // the JSON.
                    if (glanceLine.Length == 0)
                        glanceLine = string.Format(" | glance at {0:0.00} s, {1:0.0} -> {2:0.0} m/s (rules {3:0.0}), ",
                                g.Time, dirFrame(g.VelocityIn).Length, after.Vel.Length, dirFrame(g.VelocityOut).Length)
                            + string.Format("then carry {0:0.0} m (sim from the glance {1:0.0}), lateral {2:0.0} (sim {3:0.0}), path off by max {4:0.0} m",
                                carry, cmpGlance.SimCarry, contact.X, cmpGlance.SimLateral, cmpGlance.MaxDeviation);
                }
                glanceDetail = "[" + string.Join(", ", parts) + "]";
            }

            // What the simulator's landing would do on flat ground.
            string flatLanding = "";
            // The flat-ground check needs a simulated landing time and a path with no glance,
            // since the plain simulation ignores walls.
            if (contacted && !float.IsNaN(cmp.SimTime) && glanceImpacts.Count == 0)
            {
                // The simulator's landing velocity is a finite difference over one step: a move of
                // 0.3 m in a 0.02 s step gives 15 m/s.
                V3 before = TestPlan.At(sim, cmp.SimTime - dt);
                V3 at = TestPlan.At(sim, cmp.SimTime);
                // The sample index is the landing time divided by the step, rounded and clamped
                // into the list.
                int idx = Mathf.Clamp(Mathf.RoundToInt(cmp.SimTime / dt), 0, sim.Count - 1);
                V3 vel = (at - before) * (1f / dt);
                float tilt = FlightModel.HeadingTilt(vel, sim[idx].TiltDeg * Mathf.Deg2Rad, released.AttitudeRad, new V3(0f, 0f, 1f), Plugin.Flight);
                var outcome = Landing.Outcome(vel, tilt, new V3(0f, 1f, 0f), released.Disc.Spin);
                flatLanding = outcome.Kind.ToString().ToLowerInvariant();
                // The landing kind "stop" is reported as "ground" so it matches the game's own
                // landing names.
                if (flatLanding == "stop") flatLanding = "ground";
            }

            // The slope is the angle between the surface normal and straight up: a normal of (0,
            // 0.866, 0.5) gives 30°. With no contact the impact is the default, its normal is
            // zero, and the result is 90°.
            float slope = Mathf.Acos(Mathf.Clamp(impact.Normal.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            // The first sample after the contact step; without contact the default sample with
            // zero velocity is used.
            Track next = track.FirstOrDefault(k => contacted && k.T > contactTime + dt / 2f);
            V3 restFromContact = local(rest) - contact;
            float gravity = -Physics.gravity.y;
            // The hop height from a skip's vertical speed alone, v²/2g: 3 m/s up with g of 9.81
            // gives 0.46 m.
            float hopModel = impact.Kind == "skip" ? impact.VelocityOut.y * impact.VelocityOut.y / (2f * gravity) : 0f;
            // The hop length is horizontal speed times the time up and down, 2v/g: 10 m/s across
            // with 3 m/s up gives about 6.1 m.
            float hopLength = impact.Kind == "skip"
                ? new Vector2(impact.VelocityOut.x, impact.VelocityOut.z).magnitude * 2f * impact.VelocityOut.y / gravity
                : 0f;
            float hop = 0f;
            // The measured hop is the highest point above the contact height within one second of
            // the contact.
            foreach (var k in track)
                if (contacted && k.T > contactTime && k.T < contactTime + 1f) hop = Mathf.Max(hop, k.Pos.Y - contact.Y);
            RollOut rollModel = default(RollOut);
            float rolledDistance = 0f;
            V3 rollEnd = V3.Zero;
            if (impact.Kind == "roll")
            {
                // The flat-ground roll model is started from the rules' outgoing velocity, leaning
                // toward the side of the impact tilt; the other values are passed in as they
                // stand.
                rollModel = TestPlan.Roll(dirFrame(impact.VelocityOut), Mathf.Sign(impact.TiltDeg) * 80f * Mathf.Deg2Rad, 6f, 1f, dt);
                rollEnd = local(rollEndPos) - contact;
                Track last = default(Track);
                bool any = false;
                // The rolled distance adds up the horizontal steps of the track between contact
                // and the end of the roll, so a curving roll counts its full path and not just its
                // displacement.
                foreach (var k in track)
                {
                    if (k.T < contactTime || k.T > rollEndTime) continue;
                    if (any) rolledDistance += new Vector2(k.Pos.X - last.Pos.X, k.Pos.Z - last.Pos.Z).magnitude;
                    last = k;
                    any = true;
                }
            }
            // Each glance costs the per-hit wear, and the first contact adds one more charge: none
            // without contact or on water, the hit wear for a "hit:" landing, otherwise the
            // landing wear. With 2 glances, a hit wear of 1 and a landing wear of 0.5, a ground
            // landing expects 2.5.
            float wearExpected = glances * Plugin.WearPerHit.Value
                + (!contacted || landing == "water" ? 0f : landing.StartsWith("hit:") ? Plugin.WearPerHit.Value : Plugin.WearPerLanding.Value);
            float wear = durabilityBefore - durabilityAfter;
            // The thrown shield and the wall are removed before the report is built, so the next
            // throw starts on a clear lane.
            if (released.Drop != null) ZNetScene.instance.Destroy(released.Drop.gameObject);
            RemoveAll(wall);

            string name = repeatsName(tc.Name, rep);
            // Landings like "hit:" plus a target collapse to "hit" for judging.
            string first = landing.StartsWith("hit:") ? "hit" : landing;
            // A case that expects a glance counts as met when any glance happened, whatever the
            // first contact was.
            string judged = tc.Expect == "glance" && glances > 0 ? "glance" : first;
            // Without contact the line says where the shield ended up instead of comparing carry
            // and time.
            string line = contacted
                ? string.Format("{0}: carry {1:0.0} m (sim {2:0.0}, {3}), lateral {4:0.0} m (sim {5:0.0}), ",
                        name, carry, cmp.SimCarry, Pct(carry, cmp.SimCarry), contact.X, cmp.SimLateral)
                    + string.Format("time {0:0.00} s (sim {1:0.00}), path off by max {2:0.0} m / rms {3:0.0} m, {4}",
                        contactTime, cmp.SimTime, cmp.MaxDeviation, cmp.RmsDeviation, landing)
                    + (glances > 0 ? string.Format(", {0} glances", glances) : "")
                : string.Format("{0}: no ground contact within {1} s (fell through unloaded terrain?), rest at {2}", name, MaxFlightSec, local(rest));
            if (windy) line += " | wind " + Vxz(tc.Wind) + " m/s, measured " + Vxz(windMeasured);
            line += glanceLine;
            // The contact detail is added only when the case names an expectation or the first
            // contact was a skip or roll.
            if (contacted && (!string.IsNullOrEmpty(tc.Expect) || first == "skip" || first == "roll"))
            {
                line += " | first contact " + first
                    + (string.IsNullOrEmpty(tc.Expect) ? "" : judged == tc.Expect ? " (" + tc.Expect + " as expected)" : ", EXPECTED " + tc.Expect)
                    + (flatLanding.Length > 0 ? " (sim on flat ground there: " + flatLanding + ")" : "")
                    + string.Format(", ground slope {0:0}°, tilt {1:0}°, {2:0.0} m/s in, {3:0.0} after",
                        slope, impact.TiltDeg, impact.VelocityIn.magnitude, next.Vel.Length)
                    + (first == "skip" || first == "roll" ? string.Format(" (rules {0:0.0})", impact.VelocityOut.magnitude) : "");
                if (first == "skip")
                    line += string.Format(", hop {0:0.00} m high (model {1:0.00}, {2:0.0} m long)", hop, hopModel, hopLength);
                if (first == "roll")
                    line += string.Format(", rolled {0:0.0} m in {1:0.0} s to {2:0.0} on / {3:0.0} right ",
                            rolledDistance, rollEndTime - contactTime, rollEnd.Z, rollEnd.X)
                        + string.Format("(flat-ground model {0:0.0} m in {1:0.0} s to {2:0.0} / {3:0.0})",
                            rollModel.Distance, rollModel.Time, rollModel.End.Z, rollModel.End.X);
            }
            // Rest offset, time from contact to end, and measured against expected wear, all
            // relative to the contact.
            if (contacted)
                line += string.Format(" | rest {0:0.0} m on, {1:0.0} m right of the contact after {2:0.0} s, wear {3:0.#} (expected {4:0.#})",
                    restFromContact.Z, restFromContact.X, endTime - contactTime, wear, wearExpected);

            // One JSON object per throw, indented to sit inside the file's throws array.
            var json = new StringBuilder();
            json.Append("    {").Append("\"case\": ").Append(Q(name))
                .Append(", \"class\": ").Append(Q(tc.Class))
                .Append(", \"shield\": ").Append(Q(prefab))
                .Append(", \"power\": ").Append(F(tc.Power))
                .Append(", \"blocking\": ").Append(tc.Blocking)
                .Append(", \"loft_deg\": ").Append(F(tc.LoftDeg))
                .Append(", \"tilt_deg\": ").Append(F(tc.TiltDeg))
                .Append(", \"nose_deg\": ").Append(F(tc.NoseDeg))
                .Append(", \"forehand\": ").Append(tc.Forehand ? "true" : "false")
                .Append(", \"putt\": ").Append(tc.Putt ? "true" : "false")
                .Append(", \"quality\": ").Append(tc.Quality)
                .Append(", \"durability\": ").Append(F(tc.Durability01))
                .Append(", \"wind\": ").Append(V(tc.Wind))
                .Append(", \"obstacle\": ").Append(Q(tc.Obstacle.ToString().ToLowerInvariant()))
                .Append(", \"water\": ").Append(tc.Water ? "true" : "false")
                .Append(", \"expect\": ").Append(Q(tc.Expect))
                .Append(",\n     \"launch\": {\"speed\": ").Append(F(spec.Speed))
                .Append(", \"skill\": ").Append(F(skill))
                .Append(", \"stability\": ").Append(F(released.Disc.Stability))
                .Append(", \"mass\": ").Append(F(released.Disc.Mass))
                .Append(", \"spin\": ").Append(F(released.Disc.Spin))
                .Append(", \"attitude_deg\": ").Append(F(released.AttitudeRad * Mathf.Rad2Deg))
                .Append(", \"release\": ").Append(Vec(released.Position)).Append("}")
                .Append(",\n     \"game\": {\"contacted\": ").Append(contacted ? "true" : "false")
                .Append(", \"time\": ").Append(F(contactTime))
                .Append(", \"carry\": ").Append(F(carry))
                .Append(", \"lateral\": ").Append(F(contact.X))
                .Append(", \"landing_y\": ").Append(F(contact.Y))
                .Append(", \"max_height\": ").Append(F(maxHeight))
                .Append(", \"end_tilt_deg\": ").Append(F(endTilt))
                .Append(", \"landing\": ").Append(Q(landing))
                .Append(", \"glances\": ").Append(glances)
                .Append(", \"zone_loaded_at_contact\": ").Append(zoneLoaded ? "true" : "false")
                .Append(", \"ground_minus_contact_y\": ").Append(F(ground - contactPos.y))
                .Append(", \"rest\": ").Append(V(local(rest)))
                .Append(", \"end_time\": ").Append(F(endTime))
                .Append(", \"wind_measured\": ").Append(V(windMeasured)).Append("}")
                .Append(",\n     \"sim\": {\"time\": ").Append(F(cmp.SimTime))
                .Append(", \"carry\": ").Append(F(cmp.SimCarry))
                .Append(", \"lateral\": ").Append(F(cmp.SimLateral))
                .Append(", \"flat_landing\": ").Append(Q(flatLanding)).Append("}")
                .Append(",\n     \"path\": {\"max_dev\": ").Append(F(cmp.MaxDeviation))
                .Append(", \"rms_dev\": ").Append(F(cmp.RmsDeviation)).Append("}")
                .Append(",\n     \"contact\": {\"kind\": ").Append(Q(impact.Kind))
                .Append(", \"t\": ").Append(F(impact.Time))
                .Append(", \"tilt_deg\": ").Append(F(impact.TiltDeg))
                .Append(", \"slope_deg\": ").Append(F(slope))
                .Append(", \"vel_in\": ").Append(V(dirFrame(impact.VelocityIn)))
                .Append(", \"normal\": ").Append(V(dirFrame(impact.Normal)))
                .Append(", \"vel_out_rules\": ").Append(V(dirFrame(impact.VelocityOut)))
                .Append(", \"vel_next_step\": ").Append(V(next.Vel))
                .Append(", \"hop_height\": ").Append(F(hop))
                .Append(", \"hop_height_model\": ").Append(F(hopModel))
                .Append(", \"hop_length_model\": ").Append(F(hopLength))
                .Append(", \"rolled\": ").Append(rolled ? "true" : "false")
                .Append(", \"roll\": {\"distance\": ").Append(F(rolledDistance))
                .Append(", \"time\": ").Append(F(rolled ? rollEndTime - contactTime : 0f))
                .Append(", \"end\": ").Append(V(rollEnd))
                .Append(", \"model_distance\": ").Append(F(rollModel.Distance))
                .Append(", \"model_time\": ").Append(F(rollModel.Time))
                .Append(", \"model_end\": ").Append(V(rollModel.End)).Append("}")
                .Append(", \"rest_from_contact\": ").Append(V(restFromContact))
                .Append(", \"wear\": ").Append(F(wear))
                .Append(", \"wear_expected\": ").Append(F(wearExpected)).Append("}")
                .Append(",\n     \"glance_detail\": ").Append(glanceDetail)
                .Append(",\n     \"samples\": [").Append(Samples(game, sim)).Append("]")
                .Append(",\n     \"after_contact\": [").Append(AfterSamples(track, contacted ? contactTime : float.MaxValue)).Append("]}");
            // The callback hands over both the record and the summary line; the short pause keeps
            // the next throw apart from this one.
            done(json.ToString(), line);
            yield return new WaitForSeconds(0.5f);
        }

        // The game's values, in this mod's format.

        private static string Vxz(V3 v) { return string.Format("({0:0.0} right, {1:0.0} on)", v.X, v.Z); }

        /// <summary>
        /// Thins the after-contact track to one sample per SampleEverySec, starting at contact. The
        /// next wanted time is moved past each kept sample, and the small tolerance keeps float
        /// rounding from dropping a step. A contact time of float.MaxValue keeps nothing, giving an
        /// empty array.
        /// </summary>
        private static string AfterSamples(List<Track> track, float contactTime)
        {
            var parts = new List<string>();
            float next = contactTime;
            foreach (var k in track)
            {
                if (k.T < next - 0.0001f) continue;
                next = Mathf.Max(next, k.T) + SampleEverySec;
                parts.Add("[" + F(k.T) + "," + F(k.Pos.X) + "," + F(k.Pos.Y) + "," + F(k.Pos.Z) + "," + F(k.Vel.Length) + "]");
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// Pairs the game's airborne samples with the simulator at the same times, one row per
        /// SampleEverySec, with position and tilt from each. The wanted time advances by a fixed
        /// amount, and the simulator's tilt is read at the index nearest the sample time.
        /// </summary>
        private static string Samples(List<FlightSample> game, List<FlightSample> sim)
        {
            var parts = new List<string>();
            float next = 0f;
            foreach (var s in game)
            {
                if (s.T < next - 0.0001f) continue;
                next += SampleEverySec;
                V3 at = TestPlan.At(sim, s.T);
                float simTilt = sim.Count > 0 ? sim[Mathf.Clamp(Mathf.RoundToInt(s.T / Time.fixedDeltaTime), 0, sim.Count - 1)].TiltDeg : 0f;
                parts.Add("[" + F(s.T) + "," + F(s.Pos.X) + "," + F(s.Pos.Y) + "," + F(s.Pos.Z) + "," + F(s.TiltDeg)
                    + "," + F(at.X) + "," + F(at.Y) + "," + F(at.Z) + "," + F(simTilt) + "]");
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// JSON has no NaN or infinity, so those are written as null; other values are rounded to
        /// three decimals and printed in the invariant culture, so 1.23456 becomes 1.235.
        /// </summary>
        private static string F(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return "null";
            return System.Math.Round((double)v, 3).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null string becomes an empty JSON string; backslashes and quotes are escaped.
        /// </summary>
        private static string Q(string s)
        {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// For the game's own Unity vectors, such as the release position in world space.
        /// </summary>
        private static string Vec(Vector3 v) { return "[" + F(v.x) + "," + F(v.y) + "," + F(v.z) + "]"; }

        /// <summary>
        /// For vectors already in the lane frame.
        /// </summary>
        private static string V(V3 v) { return "[" + F(v.X) + "," + F(v.Y) + "," + F(v.Z) + "]"; }

        // The lane: a stretch of dry, even ground the throws run along.

        private const float LaneLength = 170f;
        private const float LaneHalfWidth = 12f;       // the strip either side that must stay dry and low
        private const float ClearHalfWidth = 45f;      // half the width of the box cleared of objects
        private const float ShoreSearchRadius = 1500f; // how far to look for a shore
        private const float LaneFlat = 1.5f;           // the lane's unevenness budget, in metres
        private const float LaneRise = 4f, LaneDrop = 12f; // how much the ground may climb and fall along the lane
        private const float LaneStart = 20f;           // the first stretch of the lane, which must stay flat
        private const float LaneStartRise = 0.3f;      // and the lane must climb no more than this out to it
        private const float SearchRadius = 2000f;      // how far from the spawn to look for a lane
        private const float MaxFlightSec = 25f;        // the longest a throw is followed
        private const float SampleEverySec = 0.1f;     // the comparison samples

        private static Vector3 _start, _dir;           // common to every throw, set once the lane is found

        // The wall for the obstacle cases: stone wall pieces 12 m down the lane, across it head on,
        // turned LaneStart degrees for a glance.

        private const string WallPrefab = "stone_wall_4x2";
        private const int WallRows = 3;                        // rows stacked on each other

        /// <summary>
        /// Builds the wall from copies of one prefab, using its local box to turn its long side
        /// along the wall's direction and to set each piece by its box centre. Head-on gives one
        /// column of WallRows stacked pieces; the glance gives two columns side by side.
        /// </summary>
        private static List<GameObject> BuildWall(Obstacle o)
        {
            var made = new List<GameObject>();
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(WallPrefab) : null;
            if (prefab == null) { Err("no " + WallPrefab + " to build the wall"); return made; }
            var box = BasketCommand.LocalBox(prefab);
            Vector3 size = box.Size.ToUnity(), center = box.Center.ToUnity();
            // Head on the wall runs across the lane; for the glance it is turned by LaneStart degrees.
            Vector3 facing = o == Obstacle.Glance ? Quaternion.AngleAxis(LaneStart, Vector3.up) * _dir : Vector3.Cross(Vector3.up, _dir);
            // LookRotation points a piece's local Z along its argument; when the prefab is wider
            // in X, the piece's Z is pointed along the cross of facing and up, which leaves its X,
            // the wide side, along facing.
            Quaternion rot = size.x >= size.z ? Quaternion.LookRotation(Vector3.Cross(facing, Vector3.up)) : Quaternion.LookRotation(facing);
            float wide = Mathf.Max(size.x, size.z), thick = Mathf.Min(size.x, size.z);
            Vector3 mid = _start + _dir * 12f;
            if (o == Obstacle.Glance)
            {
                // Move the glance wall half its thickness down the lane, so its near face sits at the mark.
                Vector3 left = Vector3.Cross(Vector3.up, facing);
                if (Vector3.Dot(left, _dir) > 0) left = -left;
                mid -= left * (thick / 2f);
            }
            float g;
            // The wall stands on the ground height at its mark when the zone system can report it.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(mid, out g)) mid.y = g;
            mid.y -= 0.5f; // sunk a little so no gap shows under it
            int rows = o == Obstacle.Glance ? 2 : 1; // the glance wall is two pieces long
            for (int row = 0; row < rows; row++)
            {
                // Centres the columns on the mark: with two columns the offsets are half a piece
                // to either side, with one it is zero.
                Vector3 sideways = facing * (wide * (row - (rows - 1) / 2f));
                for (int r = 0; r < WallRows; r++)
                {
                    // Each piece's centre is stacked one piece height above the last: with pieces
                    // 2 m high the centres sit 1, 3 and 5 m above the mark.
                    Vector3 spot = mid + sideways + Vector3.up * (size.y * r + size.y / 2f);
                    var go = UnityEngine.Object.Instantiate(prefab, spot - rot * center, rot);
                    // No wear: the wall neither breaks nor needs support.
                    var wnt = go.GetComponent<WearNTear>();
                    if (wnt != null) UnityEngine.Object.Destroy(wnt);
                    made.Add(go);
                }
            }
            // The reported height subtracts the half metre the wall is sunk into the ground.
            Log(string.Format("{0} wall: {1} x {2} {3} at {4} m, {5:0.0} m long, {6:0.00} m thick, {7:0.0} m high",
                o == Obstacle.Glance ? "glance" : "head-on", rows, WallRows, WallPrefab, 12f, wide * rows, thick, size.y * WallRows - 0.5f));
            return made;
        }

        /// <summary>
        /// Removes through ZNetScene so networked objects are destroyed properly; entries already
        /// gone are skipped.
        /// </summary>
        private static void RemoveAll(List<GameObject> objects)
        {
            foreach (var obj in objects)
                if (obj != null) ZNetScene.instance.Destroy(obj);
        }

        // A display name for a repeat: repeat 0 keeps the case's name and later ones are numbered,
        // so a repeated case stays told apart in the report.
        private static string repeatsName(string name, int rep)
        {
            // With rep 2, "long putt" becomes "long putt #3".
            return rep == 0 ? name : string.Format("{0} #{1}", name, rep + 1);
        }

        /// <summary>
        /// The difference as a signed percentage of the simulator's value: a game carry of 55 m
        /// against 50 m gives +10%. A missing or non-positive simulator value gives "n/a".
        /// </summary>
        private static string Pct(float game, float sim)
        {
            return float.IsNaN(sim) || sim <= 0 ? "n/a" : string.Format("{0:+0;-0;0}%", (game - sim) / sim * 100f);
        }

        /// <summary>
        /// Resets blocking to nothing and then raises it to the case's level, clamped to 0 to 100;
        /// a level of zero leaves it reset.
        /// </summary>
        private static void SetBlocking(Player p, int level)
        {
            var sk = p.GetSkills();
            sk.ResetSkill(Skills.SkillType.Blocking);
            if (level > 0) sk.CheatRaiseSkill(Skills.SkillType.Blocking.ToString(), Mathf.Clamp(level, 0, 100), false);
        }

        /// <summary>
        /// Harmony's field reference reads the private m_body rigidbody of a Character without
        /// reflection on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyField = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        /// <summary>
        /// Moves both the rigidbody and the transform to the lane start and stops the body, so
        /// physics does not carry the player off the spot; the look direction is set to the lane as
        /// well.
        /// </summary>
        private static void Place(Player p)
        {
            var rot = Quaternion.LookRotation(_dir);
            var body = BodyField(p);
            if (body != null) { body.position = _start; body.rotation = rot; body.linearVelocity = Vector3.zero; }
            p.transform.position = _start;
            p.transform.rotation = rot;
            p.SetLookDir(_dir);
        }

        /// <summary>
        /// Returns the first spawnable prefab whose class name matches, or null when none does.
        /// </summary>
        private static string PrefabFor(string cls)
        {
            foreach (var s in Plugin.SpawnPrefabs)
                if (Plugin.Classes.TryGetValue(s, out ShieldGolf.Core.DiscClass c) && c.Name == cls) return s;
            return null;
        }

        /// <summary>Moves the player onto the ground at pos, facing dir, and waits until the area there is ready.</summary>
        private static IEnumerator Teleport(Vector3 pos, Vector3 dir)
        {
            // The target is put on the ground: the loaded ground height if the zone system knows
            // it, else the generated terrain height.
            var p = _player;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out var gh)) pos.y = gh;
            else if (WorldGenerator.instance != null) pos.y = WorldGenerator.instance.GetHeight(pos.x, pos.z);
            float t0 = Time.time;
            // TeleportTo can refuse; it is asked again every half second for up to 10 s.
            while (!p.TeleportTo(pos + Vector3.up * 0.5f, Quaternion.LookRotation(dir), true))
            {
                if (Gone || Time.time - t0 > 10f) { Err("the teleport was refused"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            t0 = Time.time;
            // After the teleport is accepted, waits up to a minute for it to finish with the
            // player standing on loaded ground; a timeout only logs, and the caller goes on.
            while (Gone || p.IsTeleporting() || !p.IsOnGround() || !ZNetScene.instance.IsAreaReady(p.transform.position))
            {
                if (Gone) yield break;
                if (Time.time - t0 > 60f) { Err("the teleport did not finish"); yield break; }
                yield return new WaitForSeconds(0.2f);
            }
        }

        // Removals: creatures near the lane, and every networked object in a box around it.

        private static void ClearCreatures()
        {
            // Removes every non-player character within 220 m of the lane start; the list is
            // copied first because destroying characters changes the game's own list while it is
            // walked.
            if (ZNetScene.instance == null || _player == null) return;
            foreach (var c in Character.GetAllCharacters().ToList())
                if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, _start) < 220f)
                    ZNetScene.instance.Destroy(c.gameObject);
        }

        /// <summary>
        /// The box is centred 85 m down the lane and 15 m up, with half sizes of 45, 40 and 90 m,
        /// so it spans from 5 m behind the start to 175 m along, 45 m either side, and from 25 m
        /// below to 55 m above the start. It checks all layers, leaves out triggers and terrain,
        /// and skips the player.
        /// </summary>
        private static int ClearLane()
        {
            ClearCreatures();
            Vector3 c = _start + _dir * 85f + Vector3.up * 15f;
            Vector3 h = new Vector3(ClearHalfWidth, 40f, 90f);
            // One object can own many colliders, so views are collected in a set and each is
            // destroyed once.
            var seen = new HashSet<ZNetView>();
            int skipped = 0;
            int terrain = LayerMask.NameToLayer("terrain");
            foreach (var col in Physics.OverlapBox(c, h, Quaternion.LookRotation(_dir), ~0, QueryTriggerInteraction.Ignore))
            {
                if (col == null || col.gameObject.layer == terrain) continue;
                var view = col.GetComponentInParent<ZNetView>();
                if (view == null) { skipped++; continue; }
                if (view.GetComponent<Player>() != null) continue;
                seen.Add(view);
            }
            foreach (var view in seen)
            {
                if (view == null || !view.IsValid()) continue;
                // Ownership is claimed before destroying, so this game may remove the networked
                // object.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
            }
            if (skipped > 0) Log(string.Format("{0} colliders without a network object stay in the lane (location pieces?)", skipped));
            // The count is of distinct objects found, including any no longer valid to destroy.
            return seen.Count;
        }

        /// <summary>
        /// Walks the lane every 5 m until the first zone that is not loaded, noting the lowest and
        /// highest ground relative to the start and how far terrain was loaded.
        /// </summary>
        private static string LaneReport()
        {
            var zs = ZoneSystem.instance;
            if (zs == null) return "no zone system";
            float lo = float.MaxValue, hi = float.MinValue, loadedTo = 0f;
            for (float d = 0f; d <= LaneLength; d += 5f)
            {
                var p = _start + _dir * d;
                if (!zs.IsZoneLoaded(p)) break;
                loadedTo = d;
                if (zs.GetGroundHeight(p, out var gh)) { lo = Mathf.Min(lo, gh - _start.y); hi = Mathf.Max(hi, gh - _start.y); }
            }
            return string.Format("ground {0:+0.0;-0.0} to {1:+0.0;-0.0} m relative to the start, terrain loaded to {2:0} m", lo, hi, loadedTo);
        }

        // The sixteen compass directions a lane may run in.
        private static readonly Vector3[] Dirs = Enumerable.Range(0, 16).Select(i => new Vector3(Mathf.Sin(i * Mathf.PI / 8f), 0f, Mathf.Cos(i * Mathf.PI / 8f))).ToArray();

        /// <summary>
        /// Searches rings around the origin every 25 m out to 2000 m, with about one point per 25 m
        /// of circumference and at least 8 per ring: a ring of 100 m gets 25 points. Each dry point
        /// is scored in all sixteen directions, and the lowest score wins. Heights come from the
        /// world generator, so terrain need not be loaded.
        /// </summary>
        private static IEnumerator FindLane(Vector3 origin, System.Action<Vector3, Vector3> found)
        {
            var wg = WorldGenerator.instance;
            if (wg == null || ZoneSystem.instance == null) yield break;
            float water = ZoneSystem.instance.m_waterLevel;
            float best = float.MaxValue;
            Vector3 bestC = Vector3.zero, bestD = Vector3.zero;
            for (float r = 0f; r <= SearchRadius; r += 25f)
            {
                int steps = r == 0f ? 1 : Mathf.Max(8, Mathf.RoundToInt(2 * Mathf.PI * r / 25f));
                for (int i = 0; i < steps; i++)
                {
                    float a = 2 * Mathf.PI * i / steps;
                    var c = origin + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    float h0 = wg.GetHeight(c.x, c.z);
                    if (h0 < water + 1f) continue; // start on dry land
                    foreach (var d in Dirs)
                    {
                        float s = LaneScore(wg, c, d, h0, water);
                        // The best start keeps its generated ground height.
                        if (s < best) { best = s; bestC = c; bestC.y = h0; bestD = d; }
                    }
                }
                // The search stops at a ring that has a lane within the flatness budget, or from
                // 500 m on at one within 3 m.
                if (best <= LaneFlat || (r >= 500f && best <= 3f)) break;
                // One ring per frame keeps the game responsive during the search.
                yield return null; // spread the search over frames
            }
            if (best < float.MaxValue)
            {
                Log(string.Format("lane unevenness {0:0.0} m", best));
                found(bestC, bestD);
            }
        }

        // The lane's unevenness: the most it climbs, or a third of the most it falls; float.MaxValue
        // where it is no lane at all.
        private static float LaneScore(WorldGenerator wg, Vector3 c, Vector3 d, float h0, float water)
        {
            // Samples every 5 m along the lane against the start height and rejects it outright on
            // water, too much climb or fall, or any climb over the small limit in the first
            // stretch. Climbing and one third of falling count toward the score: a climb of 1 m
            // and a fall of 6 m score max(1, 2) = 2.
            Vector3 right = Vector3.Cross(Vector3.up, d);
            float s = 0f;
            for (float along = 5f; along <= LaneLength; along += 5f)
            {
                var p = c + d * along;
                float h = wg.GetHeight(p.x, p.z);
                if (h < water + 1f) return float.MaxValue;    // the lane stays above water
                if (h - h0 > LaneRise || h0 - h > LaneDrop) return float.MaxValue;
                if (along <= LaneStart && h - h0 > LaneStartRise) return float.MaxValue; // a flat kickoff
                s = Mathf.Max(s, h - h0, (h0 - h) / 3f);      // any climb counts; descent more cheaply
            }
            // the strip beside it must be dry and not rise much either
            for (float along = 0f; along <= LaneLength; along += LaneStart)
                foreach (float side in new[] { -LaneHalfWidth, LaneHalfWidth })
                {
                    // The side strips are checked every LaneStart metres at LaneHalfWidth either
                    // side; under water or more than 8 m above the start rejects the lane.
                    var p = c + d * along + right * side;
                    float h = wg.GetHeight(p.x, p.z);
                    if (h < water + 1f || h - h0 > 8f) return float.MaxValue;
                }
            return s;
        }

        // A shore for the water cases: dry land with deep water 8 to 50 m out in front of it.

        private static IEnumerator FindShore(Vector3 origin, System.Action<Vector3, Vector3> found)
        {
            // Searches rings every LaneStart metres out to ShoreSearchRadius, in all sixteen
            // directions, and returns the first spot found rather than the best. A spot needs dry
            // ground under it and 5 m behind it, and every sample from 8 to 50 m ahead, taken
            // every 2 m, at least 2 m below the water level.
            var wg = WorldGenerator.instance;
            if (wg == null || ZoneSystem.instance == null) yield break;
            float water = ZoneSystem.instance.m_waterLevel;
            for (float r = 0f; r <= ShoreSearchRadius; r += LaneStart)
            {
                int steps = r == 0f ? 1 : Mathf.Max(8, Mathf.RoundToInt(2 * Mathf.PI * r / LaneStart));
                for (int i = 0; i < steps; i++)
                {
                    float a = 2 * Mathf.PI * i / steps;
                    var c = origin + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    if (wg.GetHeight(c.x, c.z) < water + 1f) continue;
                    foreach (var d in Dirs)
                    {
                        var behind = c - d * 5f; // the ground behind the thrower must be dry too
                        if (wg.GetHeight(behind.x, behind.z) < water + 1f) continue;
                        bool deep = true;
                        for (float x = 8f; x <= 50f && deep; x += 2f)
                        {
                            var p = c + d * x;
                            deep = wg.GetHeight(p.x, p.z) < water - 2f;
                        }
                        if (!deep) continue;
                        found(c, d);
                        yield break;
                    }
                }
                // One ring per frame, as in the lane search.
                yield return null;
            }
        }

        /// <summary>
        /// One physics step of the thrown shield, in the lane frame relative to the release point;
        /// Vel is zero when the drop had no rigidbody.
        /// </summary>
        private struct Track
        {
            public float T;
            public V3 Pos;
            public V3 Vel;
        }
    }
}
