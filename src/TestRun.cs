/*
 * Runs a scripted series of real shield throws and checks each one against the flight simulator. A
 * spawn hook starts the Run coroutine once. Run waits for the world, picks a lane from generator
 * heights, clears it, then plays every selected case: dry cases along the lane, then water cases
 * from a shore found afterwards. Each throw is recorded step by step into a Shot, whose Analyse
 * re-traces the simulator from the same launch values before Line and Json render the result. The
 * static _start and _dir are the shared frame for placing, clearing, walls and measuring, and
 * Finish restores wind and god mode on every exit after the run takes them over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    /// <summary>
    /// Runs the test plan's throws in the game: finds a flat lane near the spawn (and a shore
    /// for the water cases), throws every case with a real shield, compares each flight with
    /// the simulator and writes testrun.json to the config folder. Only starts for the
    /// configured character in the configured local world.
    /// </summary>
    public static class TestRun
    {
        /// <summary>
        /// Postfix on the game's spawn method. Any exception from starting the run is caught and
        /// logged, so it never propagates into the game's own spawn handling.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class OnSpawnedPatch
        {
            private static void Postfix(Player __instance)
            {
                try { TestRun.OnSpawned(__instance); }
                catch (Exception e) { TestRun.Err("start failed: " + e); }
            }
        }

        /// <summary>
        /// Lane length in metres. LaneScore and LaneReport both sample it every 5 m, and
        /// ClearLane's box reaches 5 m past its end.
        /// </summary>
        private const float LaneLength = 200f;
        /// <summary>
        /// Half-width of the lane's edges, which LaneScore samples every 20 m on both sides.
        /// </summary>
        private const float LaneHalfWidth = 12f;
        /// <summary>
        /// Half-width of the box that ClearLane empties; it is wider than the lane's 12 m, so
        /// objects just beside the lane are removed too.
        /// </summary>
        private const float ClearHalfWidth = 45f;
        /// <summary>
        /// Outer radius of FindShore's ring search around the lane start, in metres.
        /// </summary>
        private const float ShoreSearchRadius = 1500f;
        /// <summary>
        /// Score that ends FindLane's search at once. The score is the worst rise or a third of the
        /// worst drop, so 1.5 allows a 1.5 m rise or a 4.5 m drop.
        /// </summary>
        private const float LaneFlat = 1.5f;
        /// <summary>
        /// Hard limits in LaneScore: any centre-line point more than 4 m above or 12 m below the
        /// start rejects the direction.
        /// </summary>
        private const float LaneRise = 4f;
        private const float LaneDrop = 12f;
        /// <summary>
        /// Within the first 20 m the ground may rise at most 0.3 m above the start, which is
        /// stricter than LaneRise.
        /// </summary>
        private const float LaneStart = 20f;
        private const float LaneStartRise = 0.3f;
        /// <summary>
        /// Outer radius of FindLane's ring search around the spawn.
        /// </summary>
        private const float SearchRadius = 2000f;
        /// <summary>
        /// Cap on one throw's recording. It is counted in summed fixed steps of
        /// Time.fixedDeltaTime, not in wall-clock time.
        /// </summary>
        private const float MaxFlightSec = 25f;
        /// <summary>
        /// Spacing in seconds of the samples written to the report; the step log itself keeps every
        /// fixed step.
        /// </summary>
        private const float SampleEverySec = 0.1f;
        /// <summary>
        /// Set on the first qualifying spawn and never cleared, so the run is tried at most once
        /// per game process, even after a refusal or a respawn.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// Position and facing when the run took over, used to send the player back at the end.
        /// </summary>
        private static Vector3 _home;
        private static Vector3 _homeDir;
        private static Player _player;
        /// <summary>
        /// Shared throw frame: the start point and horizontal direction read by Place, ClearLane,
        /// BuildWall, LaneReport and every Shot. It is switched to the shore for the water cases.
        /// </summary>
        private static Vector3 _start;
        private static Vector3 _dir;
        /// <summary>
        /// BuildWall stacks WallRows pieces of this prefab in each wall segment.
        /// </summary>
        private const string WallPrefab = "stone_wall_4x2";
        private const int WallRows = 3;
        /// <summary>
        /// True when the player object is gone or dead. A dead player also stops the throws and
        /// skips the return teleport.
        /// </summary>
        private static bool Gone { get { return _player == null || _player.IsDead(); } }

        public static void OnSpawned(Player p)
        {
            if (_started) return;
            if (!Plugin.TestRunOn.Value) return;
            // Only the local player's own spawn counts; spawns of other players are ignored.
            if (p == null || p != Player.m_localPlayer) return;
            // Marked before the host and name checks, so a refused spawn also blocks any later
            // attempt in this process.
            _started = true;
            string world = ZNet.World != null ? ZNet.World.m_name : "";
            // Requires a world hosted by this game instance: a missing network instance, a
            // headless server or a client connection all lead to a refusal.
            if (ZNet.instance == null || Server.Headless.IsServer || !ZNet.instance.IsServer())
            { Log("refused: not a local world hosted by this game"); return; }
            if (p.GetPlayerName() != Plugin.TestCharacter.Value || world != Plugin.TestWorld.Value)
            { Log("refused: character '" + p.GetPlayerName() + "' / world '" + world + "' are not '" + Plugin.TestCharacter.Value + "' / '" + Plugin.TestWorld.Value + "'"); return; }
            _player = p;
            // The run is a coroutine on the plugin's behaviour, so its waits are spread over
            // frames.
            Plugin.Instance.StartCoroutine(Run());
        }

        private static void Log(string s)
        {
            Plugin.Log.LogInfo("[shieldgolf] test " + s);
        }

        private static void Err(string s)
        {
            Plugin.Log.LogError("[shieldgolf] test " + s);
        }

        /// <summary>
        /// Field reference to Character's private rigidbody, so that Place can move the physics
        /// body together with the transform.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyField = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        /// <summary>
        /// Sixteen horizontal unit directions 22.5° apart: i = 0 gives +z, i = 4 gives +x and i = 8
        /// gives -z. Both searches try all of them at every candidate point.
        /// </summary>
        private static readonly Vector3[] Dirs = Enumerable.Range(0, 16).Select(i => new Vector3(Mathf.Sin(i * Mathf.PI / 8f), 0f, Mathf.Cos(i * Mathf.PI / 8f))).ToArray();

        /// <summary>
        /// Main sequence, in which every step is a yielded wait or sub-coroutine. FindLane,
        /// FindShore and Throw hand their results back through callbacks that set local variables,
        /// because an iterator cannot return values.
        /// </summary>
        private static IEnumerator Run()
        {
            Log("waiting for the player and the area; hands off the keyboard and mouse");
            float from = Time.time;
            // Polls every 0.5 s until the player is alive, not teleporting, standing on the ground
            // and in a loaded area.
            while (Gone || _player.InIntro() || _player.IsTeleporting()
                || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(_player.transform.position) || !_player.IsOnGround())
            {
                // Only a destroyed player object or five minutes of waiting end the run here; a
                // dead player keeps it waiting. Nothing has been changed yet, so no Finish is
                // needed.
                if (_player == null || Time.time - from > 300f) { Err("aborted: the player or the area never got ready"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            // Waits two more seconds after everything reports ready, before the player's state is
            // captured.
            yield return new WaitForSeconds(2f);
            // The earlier god-mode state is kept so that Finish can restore it rather than switch
            // it off.
            bool wasGod = _player.InGodMode();
            _home = _player.transform.position;
            _homeDir = _player.transform.forward;
            _player.SetGodMode(true);
            var records = new List<string>();
            var summary = new List<string>();
            // A failed unequip is logged and the run goes on; Throw unequips again before each
            // case.
            try { _player.UnequipAllItems(); }
            catch (Exception e) { Err("unequip failed: " + e.Message); }

            Vector3 start = Vector3.zero;
            Vector3 dir = Vector3.forward;
            bool found = false;
            // FindLane searches from the current position; start, dir and found change only if it
            // calls back.
            yield return FindLane(_player.transform.position, (s, d) => { start = s; dir = d; found = true; });
            if (!found)
            {
                Err(Invariant.F("aborted: no lane of {0} m above water, rising at most {1} m and dropping at most {2} m, within {3} m of the spawn",
                    new object[] { LaneLength, LaneRise, LaneDrop, SearchRadius }));
                Finish(wasGod);
                yield break;
            }
            _start = start;
            _dir = dir;
            Log(Invariant.F("lane at {0} facing {1}, {2:0} m from the spawn",
                new object[] { start, dir, Vector3.Distance(start, _player.transform.position) }));

            // the far half first so its zones load, then the start
            yield return Teleport(start + dir * 100f, dir);
            yield return new WaitForSeconds(3f);
            // ClearLane runs three times, with waits between, first at the far half and then at
            // the start, and the removed counts are added up. Objects that appear after a pass are
            // only caught by a later pass.
            int removed = ClearLane();
            yield return new WaitForSeconds(2f);
            removed += ClearLane();
            yield return Teleport(start, dir);
            yield return new WaitForSeconds(2f);
            removed += ClearLane();
            // LaneReport reads the loaded ground heights, so it runs after the player stands at
            // the start.
            string lane = LaneReport();
            Log(string.Format("removed {0} objects from the lane; {1}", removed, lane));

            // TestOnly is a comma-separated list of name fragments, and blank entries are dropped.
            // With no fragments left there is no filter and every case is kept. Matching is a
            // case-insensitive substring test, so 'skip' selects both 'Long Skip' and 'skip
            // water'.
            List<string> only = Plugin.TestOnly.Value.Split(',').Select(w => w.Trim()).Where(w => w.Length > 0).ToList();
            List<TestCase> cases = TestPlan.Cases()
                .Where(c => only.Count == 0 || only.Any(w => c.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();
            if (only.Count > 0)
                Log(string.Format("only the {0} cases matching '{1}'", cases.Count, Plugin.TestOnly.Value));
            // Repeat counts below 1 become 1, so each selected case is thrown at least once.
            int repeats = Math.Max(1, Plugin.TestRepeats.Value);
            int n = 0;

            // Dry cases run first on the lane, then water cases from a shore. A group with no
            // cases skips its setup, so the shore is searched only when a water case is selected.
            foreach (bool water in new[] { false, true })
            {
                List<TestCase> group = cases.Where(c => c.Water == water).ToList();
                if (group.Count == 0) continue;
                if (water)
                {
                    Vector3 shore = Vector3.zero;
                    Vector3 toSea = Vector3.forward;
                    bool foundShore = false;
                    // The shore search starts from the lane start, not from the spawn.
                    yield return FindShore(_start, (c, d) => { shore = c; toSea = d; foundShore = true; });
                    if (!foundShore)
                    {
                        Err(Invariant.F("no shore with open water 8-50 m out within {0} m: the water cases are left out", new object[] { ShoreSearchRadius }));
                        // Skipped throws still advance n, so the progress count keeps matching the
                        // full total of cases times repeats.
                        n += group.Count * repeats;
                        continue;
                    }
                    yield return Teleport(shore, toSea);
                    yield return new WaitForSeconds(2f);
                    // The new start is where the player actually stands after the teleport, and
                    // the frame now faces the open water. The lane frame is not restored, because
                    // the water group runs last.
                    _start = _player.transform.position;
                    _dir = toSea;
                    Log(string.Format("shore at {0} facing {1}", _start, toSea));
                }
                foreach (TestCase tc in group)
                {
                    for (int rep = 0; rep < repeats; rep++)
                    {
                        // Checked before every throw. An aborted run restores the player's state
                        // but writes no report.
                        if (Gone)
                        {
                            Err("aborted: the player is gone");
                            Finish(wasGod);
                            yield break;
                        }
                        n++;
                        string record = null;
                        string line = null;
                        // Both values stay null when Throw gives up early, for example when no
                        // shield matches. That throw then leaves no record or summary line but
                        // still counts in n.
                        yield return Throw(tc, rep, (r, l) => { record = r; line = l; });
                        if (record != null) records.Add(record);
                        if (line != null)
                        {
                            summary.Add(line);
                            Log(string.Format("{0}/{1} {2}", n, cases.Count * repeats, line));
                        }
                    }
                }
            }

            // Reached only when every group has finished. The records are the per-throw JSON
            // objects in throw order.
            WriteReport(records, lane);
            Log("summary (game vs simulator):\n" + string.Join("\n", summary));
            if (!Gone)
            {
                // Falls back to facing +z when the saved facing is close to zero length.
                yield return Teleport(_home, _homeDir.sqrMagnitude > 0.01f ? _homeDir : Vector3.forward);
                Log("back where the run started");
            }
            Finish(wasGod);
        }

        /// <summary>
        /// Undoes the run's changes: clears any debug wind left by a windy case and restores the
        /// god mode saved at the start. It is called on every exit after god mode was switched on.
        /// </summary>
        private static void Finish(bool wasGod)
        {
            if (EnvMan.instance != null) EnvMan.instance.ResetDebugWind();
            if (_player != null) _player.SetGodMode(wasGod);
            Log("done; set [testrun] run = false before playing on");
        }

        /// <summary>
        /// Puts the player at _start facing _dir and moves the rigidbody too, zeroing its velocity
        /// so no leftover motion carries into the throw. Throw calls it both before and after
        /// equipping the shield.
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
        /// Sets Blocking to exactly the case's level by resetting the skill and then raising it.
        /// The level is clamped to 0..100, so 150 gives 100 and a negative level leaves the skill
        /// at its reset value.
        /// </summary>
        private static void SetBlocking(Player p, int level)
        {
            var skills = p.GetSkills();
            skills.ResetSkill(Skills.SkillType.Blocking);
            int boost = Mathf.Clamp(level, 0, 100);
            if (boost > 0) skills.CheatRaiseSkill(Skills.SkillType.Blocking.ToString(), boost, false);
        }

        /// <summary>
        /// Teleports to ground level at pos and waits for arrival. Ground height comes from loaded
        /// zones when they have it, otherwise from the world generator, and the target is 0.5 m
        /// above it. A refused teleport is retried every 0.5 s for 10 s; after that an error is
        /// logged and the caller carries on from wherever the player is.
        /// </summary>
        private static IEnumerator Teleport(Vector3 pos, Vector3 dir)
        {
            Player p = _player;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out ground))
                pos.y = ground;
            else if (WorldGenerator.instance != null)
                pos.y = WorldGenerator.instance.GetHeight(pos.x, pos.z);
            float t = Time.time;
            while (!p.TeleportTo(pos + Vector3.up * 0.5f, Quaternion.LookRotation(dir), true))
            {
                if (Gone || Time.time - t > 10f) { Err("the teleport was refused"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            t = Time.time;
            // Then waits up to 60 s for the teleport to finish, the player to land and the area to
            // load. A timeout only logs an error; it does not stop the run.
            while (Gone || p.IsTeleporting() || !p.IsOnGround() || !ZNetScene.instance.IsAreaReady(p.transform.position))
            {
                if (Gone) yield break;
                if (Time.time - t > 60f) { Err("the teleport did not finish"); yield break; }
                yield return new WaitForSeconds(0.2f);
            }
        }

        /// <summary>
        /// Destroys every non-player character within 250 m of _start. The loop walks a copy of the
        /// character list taken before anything is destroyed.
        /// </summary>
        private static void ClearCreatures()
        {
            if (ZNetScene.instance == null || _player == null) return;
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, _start) < 250f)
                    ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        /// <summary>
        /// Removes networked objects from a box around the lane and returns how many distinct
        /// network objects it found. The box is centred 100 m along the lane and 15 m up, with half
        /// extents 45 x 40 x 105. It therefore spans from 5 m behind the start to 205 m ahead, and
        /// from 25 m below to 55 m above the start height.
        /// </summary>
        private static int ClearLane()
        {
            ClearCreatures();
            Vector3 center = _start + _dir * 100f + Vector3.up * 15f;
            Vector3 halfExtents = new Vector3(ClearHalfWidth, 40f, 105f);
            var views = new HashSet<ZNetView>();
            int unnetworked = 0;
            int terrain = LayerMask.NameToLayer("terrain");
            foreach (Collider col in Physics.OverlapBox(center, halfExtents, Quaternion.LookRotation(_dir), -1, QueryTriggerInteraction.Ignore))
            {
                // Terrain colliders are left alone, and the query already excludes triggers.
                if (col == null || col.gameObject.layer == terrain) continue;
                // Colliders are grouped by their parent network object, so an object with many
                // colliders is removed once; players are never added.
                ZNetView view = col.GetComponentInParent<ZNetView>();
                if (view == null) unnetworked++;
                else if (view.GetComponent<Player>() == null) views.Add(view);
            }
            foreach (ZNetView view in views)
            {
                if (view == null || !view.IsValid()) continue;
                // Ownership is claimed first, then the object is destroyed through the network
                // scene.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
            }
            // Colliders without a network object cannot be removed this way, so they are only
            // counted and logged.
            if (unnetworked > 0)
                Log(string.Format("{0} colliders without a network object stay in the lane (location pieces?)", unnetworked));
            return views.Count;
        }

        /// <summary>
        /// Describes the loaded terrain along the lane. It walks every 5 m from the start, stops at
        /// the first unloaded zone and tracks the lowest and highest ground relative to the start.
        /// For example, ground from 0.4 m below to 2.1 m above reads '-0.4 to +2.1'. If no sample
        /// found ground, the two extremes keep their initial float limits.
        /// </summary>
        private static string LaneReport()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return "no zone system";
            float low = float.MaxValue;
            float high = float.MinValue;
            float loaded = 0f;
            for (float d = 0f; d <= LaneLength; d += 5f)
            {
                Vector3 p = _start + _dir * d;
                if (!zs.IsZoneLoaded(p)) break;
                loaded = d;
                float ground;
                if (zs.GetGroundHeight(p, out ground))
                {
                    low = Mathf.Min(low, ground - _start.y);
                    high = Mathf.Max(high, ground - _start.y);
                }
            }
            return Invariant.F("ground {0:+0.0;-0.0} to {1:+0.0;-0.0} m relative to the start, terrain loaded to {2:0} m",
                new object[] { low, high, loaded });
        }

        /// <summary>
        /// Builds a temporary stone wall 12 m down the lane for an obstacle case and returns its
        /// pieces so that Throw can remove them. A head-on wall runs across the lane, along the
        /// right-hand vector. A glance wall runs 20° off the lane direction and has two segments
        /// centred on the lane. Without the prefab it logs an error and returns an empty list, and
        /// the throw goes ahead with no wall.
        /// </summary>
        private static List<GameObject> BuildWall(Obstacle o)
        {
            var pieces = new List<GameObject>();
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(WallPrefab) : null;
            if (prefab == null)
            {
                Err("no stone_wall_4x2 to build the wall");
                return pieces;
            }
            Box box = BasketCommand.LocalBox(prefab);
            Vector3 size = UnityV3.ToUnity(box.Size);
            Vector3 center = UnityV3.ToUnity(box.Center);
            bool glance = o == Obstacle.Glance;
            // a glance wall stands 20° off the lane, a head-on wall across it
            Vector3 along = glance ? Quaternion.AngleAxis(20f, Vector3.up) * _dir : Vector3.Cross(Vector3.up, _dir);
            // Turns each piece so its longer horizontal side lies along the wall. LookRotation of
            // Cross(along, up) puts local x on along; the other branch puts local z on it.
            Quaternion rot = size.x >= size.z ? Quaternion.LookRotation(Vector3.Cross(along, Vector3.up)) : Quaternion.LookRotation(along);
            float length = Mathf.Max(size.x, size.z);
            float thickness = Mathf.Min(size.x, size.z);
            Vector3 basePos = _start + _dir * TestPlan.ObstacleDistance;
            if (glance)
            {
                Vector3 face = Vector3.Cross(Vector3.up, along);
                if (Vector3.Dot(face, _dir) > 0f) face = -face;
                // face is the wall's normal turned back toward the thrower. Moving the base half a
                // thickness the other way puts the near face on the 12 m point.
                basePos -= face * (thickness / 2f);
            }
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(basePos, out ground))
                basePos.y = ground;
            // Every stack is sunk 0.5 m below the ground height found here.
            basePos.y -= 0.5f;
            // Segment offsets are centred: two segments sit half a length either side of the base,
            // and a single segment sits on it.
            int count = glance ? 2 : 1;
            for (int i = 0; i < count; i++)
            {
                Vector3 offset = along * (length * (i - (count - 1) / 2f));
                for (int row = 0; row < WallRows; row++)
                {
                    Vector3 pos = basePos + offset + Vector3.up * (size.y * row + size.y / 2f);
                    // Instantiating at pos minus the rotated box centre puts the centre of the box
                    // from BasketCommand.LocalBox on pos, whatever the prefab's pivot is.
                    GameObject piece = UnityEngine.Object.Instantiate(prefab, pos - rot * center, rot);
                    WearNTear wear = piece.GetComponent<WearNTear>();
                    if (wear != null) UnityEngine.Object.Destroy(wear);
                    pieces.Add(piece);
                }
            }
            // The reported height subtracts the sunk 0.5 m, so with size.y = 2 three rows stand
            // 5.5 m above the ground.
            Log(Invariant.F("{0} wall: {1} x {2} {3} at {4} m, {5:0.0} m long, {6:0.00} m thick, {7:0.0} m high",
                new object[] { glance ? "glance" : "head-on", count, WallRows, WallPrefab, TestPlan.ObstacleDistance, length * count, thickness, size.y * WallRows - 0.5f }));
            return pieces;
        }

        /// <summary>
        /// Destroys the wall pieces through the network scene, skipping any that are already gone.
        /// </summary>
        private static void RemoveAll(List<GameObject> objects)
        {
            foreach (GameObject o in objects)
            {
                if (o != null) ZNetScene.instance.Destroy(o);
            }
        }

        /// <summary>
        /// Searches outward in rings 25 m apart for the flattest lane start, using world-generator
        /// heights, which need no loaded zones. Each ring has about one point per 25 m of
        /// circumference and at least 8: r = 100 gives 25 points and r = 25 gives 8. Every point at
        /// least 1 m above water is scored in all 16 directions, and the lowest score wins. The
        /// search yields one frame per ring and calls back only if some direction scored below
        /// float.MaxValue.
        /// </summary>
        private static IEnumerator FindLane(Vector3 origin, Action<Vector3, Vector3> found)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null || ZoneSystem.instance == null) yield break;
            float water = ZoneSystem.instance.m_waterLevel;
            float best = float.MaxValue;
            Vector3 bestStart = Vector3.zero;
            Vector3 bestDir = Vector3.zero;
            for (float r = 0f; r <= SearchRadius; r += 25f)
            {
                int count = r == 0f ? 1 : Mathf.Max(8, Mathf.RoundToInt(2f * Mathf.PI * r / 25f));
                for (int i = 0; i < count; i++)
                {
                    float angle = 2f * Mathf.PI * i / count;
                    Vector3 c = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * r;
                    float h = wg.GetHeight(c.x, c.z);
                    if (h < water + 1f) continue;
                    foreach (Vector3 d in Dirs)
                    {
                        float score = LaneScore(wg, c, d, h, water);
                        if (score < best)
                        {
                            best = score;
                            bestStart = c;
                            // The start height is the generator's height; Teleport later puts the
                            // player on the real ground.
                            bestStart.y = h;
                            bestDir = d;
                        }
                    }
                }
                // Stops after a ring once the best score is within LaneFlat, or from 500 m out
                // once it is at most 3 m. Otherwise the search runs to SearchRadius and keeps the
                // best score seen.
                if (best <= LaneFlat || (r >= 500f && best <= 3f)) break;
                yield return null;
            }
            if (best < float.MaxValue)
            {
                Log(Invariant.F("lane unevenness {0:0.0} m", new object[] { best }));
                found(bestStart, bestDir);
            }
        }

        /// <summary>
        /// Scores one start point and direction: lower is flatter, and float.MaxValue rejects.
        /// Every 5 m along the centre line, a point less than 1 m above water, a rise over LaneRise
        /// or a drop over LaneDrop rejects, and so does any rise over LaneStartRise in the first 20
        /// m. The score is the largest of each rise and a third of each drop, so a lane peaking 1 m
        /// above and reaching 6 m below scores 2.
        /// </summary>
        private static float LaneScore(WorldGenerator wg, Vector3 start, Vector3 dir, float h0, float water)
        {
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            float worst = 0f;
            for (float d = 5f; d <= LaneLength; d += 5f)
            {
                Vector3 p = start + dir * d;
                float h = wg.GetHeight(p.x, p.z);
                if (h < water + 1f || h - h0 > LaneRise || h0 - h > LaneDrop) return float.MaxValue;
                if (d <= LaneStart && h - h0 > LaneStartRise) return float.MaxValue;
                worst = Mathf.Max(worst, h - h0, (h0 - h) / 3f);
            }
            for (float d = 0f; d <= LaneLength; d += 20f)
            {
                foreach (float offset in new[] { -LaneHalfWidth, LaneHalfWidth })
                {
                    Vector3 p = start + dir * d + side * offset;
                    float h = wg.GetHeight(p.x, p.z);
                    // Edge points must be at least 1 m above water and no more than 8 m above the
                    // start; drops at the edges have no limit.
                    if (h < water + 1f || h - h0 > 8f) return float.MaxValue;
                }
            }
            return worst;
        }

        /// <summary>
        /// Finds the nearest dry point with open water ahead, searching in rings 20 m apart. A
        /// direction qualifies when the point and the ground 5 m behind it are at least 1 m above
        /// water, and every sample from 8 m to 50 m ahead, taken every 2 m, is more than 2 m below
        /// water level. The first match is taken without scoring, so nearer rings win. If nothing
        /// qualifies, the callback is never called.
        /// </summary>
        private static IEnumerator FindShore(Vector3 origin, Action<Vector3, Vector3> found)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null || ZoneSystem.instance == null) yield break;
            float water = ZoneSystem.instance.m_waterLevel;
            for (float r = 0f; r <= ShoreSearchRadius; r += 20f)
            {
                int count = r == 0f ? 1 : Mathf.Max(8, Mathf.RoundToInt(2f * Mathf.PI * r / 20f));
                for (int i = 0; i < count; i++)
                {
                    float angle = 2f * Mathf.PI * i / count;
                    Vector3 c = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * r;
                    if (wg.GetHeight(c.x, c.z) < water + 1f) continue;
                    foreach (Vector3 d in Dirs)
                    {
                        Vector3 behind = c - d * 5f;
                        if (wg.GetHeight(behind.x, behind.z) < water + 1f) continue;
                        bool open = true;
                        for (float k = 8f; k <= 50f && open; k += 2f)
                        {
                            Vector3 p = c + d * k;
                            open = wg.GetHeight(p.x, p.z) < water - 2f;
                        }
                        if (open)
                        {
                            found(c, d);
                            yield break;
                        }
                    }
                }
                yield return null;
            }
        }

        /// <summary>
        /// Writes the run's JSON by hand: a header with the physics step, gravity and the lane
        /// description, then the throw records joined into one array. The file under the config
        /// path is overwritten on each run, and any I/O failure is logged instead of thrown.
        /// </summary>
        private static void WriteReport(List<string> records, string lane)
        {
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "shieldgolf");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "testrun.json");
                var sb = new StringBuilder();
                // The timestamp is formatted with the invariant culture, so its layout does not
                // depend on the system locale.
                sb.Append("{\n  \"mod_version\": ").Append(JsonStr(ModInfo.Version))
                    .Append(",\n  \"written\": ").Append(JsonStr(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)))
                    .Append(",\n  \"fixed_dt\": ").Append(JsonNum(Time.fixedDeltaTime))
                    .Append(",\n  \"gravity_y\": ").Append(JsonNum(Physics.gravity.y))
                    .Append(",\n  \"lane\": ").Append(JsonStr(lane))
                    .Append(",\n  \"throws\": [\n").Append(string.Join(",\n", records))
                    .Append("\n  ]\n}\n");
                File.WriteAllText(path, sb.ToString());
                Log(string.Format("written: {0} throws to {1}", records.Count, path));
            }
            catch (Exception e)
            {
                Err("writing testrun.json failed: " + e.Message);
            }
        }

        /// <summary>
        /// Formats the horizontal part of a lane-frame vector, with X as right and Z as along the
        /// lane; Y is dropped.
        /// </summary>
        private static string Vxz(V3 v)
        {
            return Invariant.F("({0:0.0} right, {1:0.0} on)", new object[] { v.X, v.Z });
        }

        /// <summary>
        /// Thins the step log from contactTime on to one entry per SampleEverySec, each written as
        /// [t, x, y, z, speed]. The next due time counts from the last kept sample, so with steps
        /// every 0.02 s and contact at 2.03 it keeps 2.04, 2.14, 2.24 and so on. Passing
        /// float.MaxValue keeps nothing. The 0.0001 s tolerance absorbs rounding in the summed step
        /// times.
        /// </summary>
        private static string AfterSampleJson(List<Track> track, float contactTime)
        {
            var items = new List<string>();
            float next = contactTime;
            foreach (Track s in track)
            {
                if (s.T < next - 0.0001f) continue;
                next = Mathf.Max(next, s.T) + SampleEverySec;
                items.Add("[" + JsonNum(s.T) + "," + JsonNum(s.Pos.X) + "," + JsonNum(s.Pos.Y) + "," + JsonNum(s.Pos.Z) + "," + JsonNum(s.Vel.Length) + "]");
            }
            return string.Join(",", items);
        }

        /// <summary>
        /// The first throw keeps the case name; later repeats get a 1-based suffix, so rep 2
        /// becomes 'name #3'.
        /// </summary>
        private static string RepeatsName(string name, int rep)
        {
            return rep != 0 ? string.Format("{0} #{1}", name, rep + 1) : name;
        }

        /// <summary>
        /// Pairs the game's in-flight samples with the simulator at the same times, one row per
        /// SampleEverySec, as [t, x, y, z, tilt, sim x, sim y, sim z, sim tilt]. Unlike
        /// AfterSampleJson, the due time advances by a fixed 0.1 s from zero, so the rows stay on
        /// the 0, 0.1, 0.2 grid. The simulator tilt is taken from the entry nearest t /
        /// fixedDeltaTime, clamped into range; this lines up because Analyse traces at that same
        /// step.
        /// </summary>
        private static string SampleJson(List<FlightSample> game, List<FlightSample> sim)
        {
            var items = new List<string>();
            float next = 0f;
            foreach (FlightSample s in game)
            {
                if (s.T < next - 0.0001f) continue;
                next += SampleEverySec;
                V3 simPos = TestPlan.At(sim, s.T);
                float simTilt = sim.Count > 0 ? sim[Mathf.Clamp(Mathf.RoundToInt(s.T / Time.fixedDeltaTime), 0, sim.Count - 1)].TiltDeg : 0f;
                items.Add("[" + JsonNum(s.T) + "," + JsonNum(s.Pos.X) + "," + JsonNum(s.Pos.Y) + "," + JsonNum(s.Pos.Z) + "," + JsonNum(s.TiltDeg)
                    + "," + JsonNum(simPos.X) + "," + JsonNum(simPos.Y) + "," + JsonNum(simPos.Z) + "," + JsonNum(simTilt) + "]");
            }
            return string.Join(",", items);
        }

        /// <summary>
        /// Signed percentage difference of the game value from the simulator value. Game 55 against
        /// sim 50 gives '+10%', 45 gives '-10%' and equal values give '0%'. A NaN or non-positive
        /// simulator value gives 'n/a'.
        /// </summary>
        private static string Pct(float game, float sim)
        {
            if (float.IsNaN(sim) || sim <= 0f) return "n/a";
            return Invariant.F("{0:+0;-0;0}%", new object[] { (game - sim) / sim * 100f });
        }

        /// <summary>
        /// NaN and infinities become JSON null, since JSON has no literals for them. Other values
        /// are rounded to three decimals, so 1.23456 is written as 1.235, and they are printed with
        /// the invariant culture's dot.
        /// </summary>
        private static string JsonNum(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return "null";
            return Math.Round(v, 3).ToString("R", CultureInfo.InvariantCulture);
        }

        private static string JsonStr(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char ch in s ?? "")
            {
                if (ch == '\\' || ch == '"') sb.Append('\\').Append(ch);
                else if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        private static string JsonVec(Vector3 v)
        {
            return "[" + JsonNum(v.x) + "," + JsonNum(v.y) + "," + JsonNum(v.z) + "]";
        }

        private static string JsonVec(V3 v)
        {
            return "[" + JsonNum(v.X) + "," + JsonNum(v.Y) + "," + JsonNum(v.Z) + "]";
        }

        /// <summary>
        /// Plays one case: sets the wind, builds any wall, equips a fresh shield, releases it and
        /// records every fixed step until the flight reports its end or MaxFlightSec passes. The
        /// recorded Shot is analysed after the walls are gone and handed to done as a JSON record
        /// and a summary line. Early failures log an error and end without calling done.
        /// </summary>
        private static IEnumerator Throw(TestCase tc, int rep, Action<string, string> done)
        {
            Player p = _player;
            // An explicit shield wins; otherwise the first spawnable prefab of the case's class is
            // used. Either way, the prefab's configured class must match the case.
            string prefab = tc.Shield ?? PrefabFor(tc.Class);
            DiscClass cls;
            if (prefab == null || !Plugin.Classes.TryGetValue(prefab, out cls) || cls.Name != tc.Class)
            {
                Err(tc.Name + ": no shield '" + tc.Shield + "' in class '" + tc.Class + "'");
                yield break;
            }
            Vector3 right = Vector3.Cross(Vector3.up, _dir);
            var shot = new Shot { Case = tc, Rep = rep, Prefab = prefab, Class = cls, Right = right, Dir = _dir };
            // Maps lane-frame vectors (X right, Y up, Z along _dir) to world space; Shot.DirFrame
            // maps them back.
            Func<V3, Vector3> toWorld = v => right * v.X + Vector3.up * v.Y + _dir * v.Z;
            // A wind under 0.01 m/s counts as calm.
            shot.Windy = tc.Wind.Length > 0.01f;
            Vector3 windWorld = toWorld(tc.Wind);
            bool noWind = !shot.Windy || EnvMan.instance == null;
            if (!noWind)
            {
                float windScale = Plugin.Flight.WindScale;
                // Sets the game's debug wind from the world-space wind. The angle is measured from
                // +z toward +x, so a wind of (3, 0, 4) gives about 36.9° and a strength of 5
                // divided by WindScale.
                EnvMan.instance.SetDebugWind(Mathf.Atan2(windWorld.x, windWorld.z) * Mathf.Rad2Deg, windWorld.magnitude / windScale);
                float waitFrom = Time.time;
                // Waits up to 20 s, polling every 0.25 s, for the game's scaled wind to come
                // within 0.05 m/s of the target. If it never does, the error is logged and the
                // throw goes ahead with the wind as it is. The debug wind stays set for later
                // cases until Finish resets it.
                while ((EnvMan.instance.GetWindForce() * windScale - windWorld).magnitude > 0.05f && Time.time - waitFrom < 20f)
                    yield return new WaitForSeconds(0.25f);
                if ((EnvMan.instance.GetWindForce() * windScale - windWorld).magnitude > 0.05f)
                    Err(string.Format("{0}: the game's wind stayed at {1} m/s, not {2}", tc.Name, shot.DirFrame(EnvMan.instance.GetWindForce() * windScale), tc.Wind));
            }

            // Walls are built before the try, so the finally below removes them on every way out
            // of the block, including the early yield breaks.
            List<GameObject> walls = tc.Obstacle != Obstacle.None ? BuildWall(tc.Obstacle) : new List<GameObject>();
            try
            {
                ClearCreatures();
                Place(p);
                SetBlocking(p, tc.Blocking);
                ItemDrop.ItemData shield = null;
                try
                {
                    p.UnequipAllItems();
                    // A fresh shield of the case's quality is added for each throw. Its durability
                    // is set as a fraction of its maximum, so 0.5 of 200 gives 100.
                    shield = p.GetInventory().AddItem(prefab, 1, tc.Quality, 0, 0L, "", true, false);
                    if (shield != null)
                    {
                        shield.m_durability = shield.GetMaxDurability() * tc.Durability01;
                        p.EquipItem(shield, true);
                    }
                }
                catch (Exception e)
                {
                    Err(tc.Name + ": giving " + prefab + " failed: " + e.Message);
                }
                // Covers both a null returned by AddItem and an exception in the block above.
                if (shield == null)
                {
                    Err(tc.Name + ": could not give " + prefab + " (inventory full?)");
                    yield break;
                }
                float equipFrom = Time.time;
                // Waits up to 3 s for the left hand to hold this shield, then a further 0.6 s. The
                // player is then placed again so the release starts exactly at _start.
                while (p.LeftItem != shield && Time.time - equipFrom < 3f)
                    yield return null;
                yield return new WaitForSeconds(0.6f);
                Place(p);
                shot.DurabilityBefore = shield.m_durability;
                // The skill factor is read back from the game after SetBlocking, so the launch
                // uses the factor the game actually applies.
                shot.Skill = p.GetSkillFactor(Skills.SkillType.Blocking);
                // Putts take the putt speed at zero skill; full throws take the flight settings'
                // zero-skill speed.
                shot.Spec = new DiscThrow.Spec
                {
                    Power = tc.Power,
                    Skill = shot.Skill,
                    Speed = ThrowMath.LaunchSpeed(Plugin.Flight.ArmSpeed, tc.Power, shot.Skill,
                        tc.Putt ? Plugin.InputSettings.PuttSpeedAtZeroSkill : Plugin.Flight.SpeedAtZeroSkill),
                    PitchDeg = tc.LoftDeg,
                    TiltDeg = tc.TiltDeg,
                    NoseDeg = tc.NoseDeg,
                    Flat = _dir,
                    Forehand = tc.Forehand,
                    Putt = tc.Putt,
                    NoWind = noWind
                };

                DiscFlight flight = null;
                bool ended = false;
                var rec = new Recorded { GlanceImpacts = new List<DiscFlight.Impact>() };
                // Ended is a static event, so the handler ignores other flights. It snapshots this
                // flight into rec at the moment the flight ends.
                Action<DiscFlight> onEnd = f =>
                {
                    if (f != flight) return;
                    ended = true;
                    rec = Recorded.Of(f);
                };
                // A null Drop means the release produced no thrown shield.
                DiscThrow.Released rel = DiscThrow.Release(p, shield, cls, shot.Spec);
                if (rel.Drop == null)
                {
                    Err(tc.Name + ": the release failed");
                    yield break;
                }
                flight = rel.Drop.GetComponent<DiscFlight>();
                if (flight == null)
                {
                    Err(tc.Name + ": the dropped shield has no flight");
                    // A drop without a flight component is destroyed before returning.
                    ZNetScene.instance.Destroy(rel.Drop.gameObject);
                    yield break;
                }
                // Subscribed only after the release is known to be good, and removed again after
                // the loop.
                DiscFlight.Ended += onEnd;
                shot.Rel = rel;
                shot.Origin = rel.Position;
                Rigidbody body = rel.Drop.GetComponent<Rigidbody>();
                // The sample list starts with the release point at t = 0 and the planned tilt,
                // matching the simulator's start.
                shot.Samples = new List<FlightSample> { new FlightSample { T = 0f, Pos = V3.Zero, TiltDeg = shot.Spec.TiltDeg } };
                shot.Steps = new List<Track>();
                V3 windSum = V3.Zero;
                int windN = 0;
                float t = 0f;
                var fixedWait = new WaitForFixedUpdate();
                // One pass per physics step. t sums fixedDeltaTime, so with 0.02 s steps the 25 s
                // cap is 1250 steps. A destroyed drop also ends the loop.
                while (!ended && t < MaxFlightSec)
                {
                    yield return fixedWait;
                    if (rel.Drop == null) break;
                    t += Time.fixedDeltaTime;
                    Vector3 pos = body != null ? body.position : rel.Drop.transform.position;
                    // Positions are kept relative to the release point, in the lane frame.
                    V3 local = shot.Frame(pos);
                    if (local.Y > shot.MaxHeight) shot.MaxHeight = local.Y;
                    shot.Steps.Add(new Track { T = t, Pos = local, Vel = body != null ? shot.DirFrame(body.linearVelocity) : V3.Zero });
                    // Samples and wind readings stop at the first contact, so they cover only free
                    // flight for the simulator comparison. Steps keeps every step, including
                    // bounces and rolls.
                    if (flight != null && !flight.Contacted)
                    {
                        shot.Samples.Add(new FlightSample { T = t, Pos = local, TiltDeg = flight.TiltDeg });
                        if (shot.Windy && EnvMan.instance != null)
                        {
                            windSum += shot.DirFrame(EnvMan.instance.GetWindForce() * Plugin.Flight.WindScale);
                            windN++;
                        }
                    }
                }
                DiscFlight.Ended -= onEnd;
                // If the cap or a vanished drop ended the loop, the flight is snapshotted now and
                // its end time is set to the recorded time.
                if (!ended && flight != null) rec = Recorded.Of(flight);
                if (!ended) rec.EndTime = t;
                shot.Rec = rec;
                // With the drop gone, the contact point stands in as the rest position, and
                // durability after is NaN, which later shows as null wear.
                shot.RestPos = rel.Drop != null ? rel.Drop.transform.position : rec.ContactPos;
                shot.DurabilityAfter = rel.Drop != null ? rel.Drop.m_itemData.m_durability : float.NaN;
                shot.WindMeasured = windN > 0 ? windSum * (1f / windN) : V3.Zero;
                // Records whether terrain was loaded where the shield touched, and the ground
                // height there when there was a contact.
                shot.ZoneLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(rec.ContactPos);
                shot.GroundAtContact = float.NaN;
                float ground;
                if (rec.Contacted && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(rec.ContactPos, out ground))
                    shot.GroundAtContact = ground;
                // The drop is destroyed only after every measurement has been read from it.
                if (rel.Drop != null) ZNetScene.instance.Destroy(rel.Drop.gameObject);
            }
            finally
            {
                RemoveAll(walls);
            }
            // Analysis runs after the walls have been removed; the throw then waits 0.5 s before
            // returning to the next case.
            shot.Analyse();
            done(shot.Json(), shot.Line());
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Returns the first prefab, in SpawnPrefabs order, whose configured class has this name,
        /// or null if none does.
        /// </summary>
        private static string PrefabFor(string cls)
        {
            foreach (string prefab in Plugin.SpawnPrefabs)
            {
                DiscClass c;
                if (Plugin.Classes.TryGetValue(prefab, out c) && c.Name == cls) return prefab;
            }
            return null;
        }

        /// <summary>
        /// Copy of a flight's results taken when it ends, so the values stay valid after the
        /// dropped shield is destroyed. The glance impacts are copied into a new list.
        /// </summary>
        private struct Recorded
        {
            public bool Contacted;
            public bool Rolled;
            public float ContactTime;
            public float Carry;
            public float EndTilt;
            public float EndTime;
            public float RollEndTime;
            public int Glances;
            public ContactKind Landing;
            public string HitCollider;
            public Vector3 ContactPos;
            public Vector3 RollEndPos;
            public DiscFlight.Impact Impact;
            public List<DiscFlight.Impact> GlanceImpacts;

            public static Recorded Of(DiscFlight f)
            {
                return new Recorded
                {
                    Contacted = f.Contacted,
                    ContactTime = f.ContactTime,
                    ContactPos = f.ContactPosition,
                    Carry = f.Carry,
                    Glances = f.Glances,
                    Landing = f.FirstContact,
                    HitCollider = f.HitCollider,
                    EndTilt = f.TiltDeg,
                    EndTime = f.FlightTime,
                    Impact = f.FirstImpact,
                    GlanceImpacts = new List<DiscFlight.Impact>(f.GlanceImpacts),
                    Rolled = f.Rolled,
                    RollEndTime = f.RollEndTime,
                    RollEndPos = f.RollEndPosition
                };
            }
        }

        /// <summary>
        /// State of one throw. Throw fills the public fields while recording. Analyse must then run
        /// once to derive the private comparison fields, which Line and Json only read.
        /// </summary>
        private sealed class Shot
        {
            public TestCase Case;
            public int Rep;
            public string Prefab;
            public DiscClass Class;
            public float Skill;
            public DiscThrow.Spec Spec;
            public DiscThrow.Released Rel;
            public bool Windy;
            public Vector3 Origin;
            public Vector3 Right;
            public Vector3 Dir;
            public Recorded Rec;
            public List<FlightSample> Samples;
            public List<Track> Steps;
            public float MaxHeight;
            public V3 WindMeasured;
            public Vector3 RestPos;
            public float DurabilityBefore;
            public float DurabilityAfter;
            public float GroundAtContact;
            public bool ZoneLoaded;
            private List<FlightSample> _sim;
            private FlightComparison _cmp;
            private V3 _landingFrame;
            private V3 _restFromContact;
            private V3 _rollEnd;
            private ContactKind _simKind;
            private float _slope;
            private float _hopPred;
            private float _hopLenPred;
            private float _hopMeasured;
            private float _rollDistance;
            private float _wearExpected;
            private float _wear;
            private Track _afterContact;
            private RollOut _rollPred;
            private readonly List<GlanceCheck> _glances = new List<GlanceCheck>();

            /// <summary>
            /// Projects a world direction onto the lane frame without moving the origin: X along
            /// Right, Y straight up, Z along Dir. With Dir = +z, Right is +x and the frame equals
            /// the world axes.
            /// </summary>
            public V3 DirFrame(Vector3 w)
            {
                return new V3(Vector3.Dot(w, Right), w.y, Vector3.Dot(w, Dir));
            }

            /// <summary>
            /// Turns world positions into positions relative to the release point, in the lane
            /// frame.
            /// </summary>
            public V3 Frame(Vector3 w)
            {
                return DirFrame(w - Origin);
            }

            /// <summary>
            /// Re-runs the simulator from the throw's own launch values and derives the comparison
            /// fields. Yaw and release height are zero because the lane frame is centred on the
            /// release point and aligned with the throw.
            /// </summary>
            public void Analyse()
            {
                TestCase tc = Case;
                DiscFlight.Impact hit = Rec.Impact;
                var launch = new Launch
                {
                    Speed = Spec.Speed,
                    YawDeg = 0f,
                    PitchDeg = Spec.PitchDeg,
                    TiltDeg = Spec.TiltDeg,
                    NoseDeg = Spec.NoseDeg,
                    ReleaseHeight = 0f,
                    Stability = Rel.Disc.Stability,
                    Forehand = Spec.Forehand,
                    Skill = Spec.Skill,
                    Mass = Rel.Disc.Mass,
                    Wind = tc.Wind,
                    SpinFactor = DiscThrow.SpinFactor(Spec)
                };
                float dt = Time.fixedDeltaTime;
                // Traced at the game's physics step, so simulator entries line up with the
                // recorded steps by index.
                _sim = TestPlan.Trace(Class, launch, Plugin.Flight, dt, 30f, 0.005f);
                _landingFrame = Frame(Rec.ContactPos);
                float firstGlance = Rec.GlanceImpacts.Count > 0 ? Rec.GlanceImpacts[0].Time : float.MaxValue;
                // Only free flight is compared, up to the first contact or the first glance,
                // whichever is earlier. With no contact, every simulator figure is NaN and prints
                // as n/a or null.
                _cmp = Rec.Contacted
                    ? TestPlan.Compare(Samples, _sim, Mathf.Min(Rec.ContactTime, firstGlance), _landingFrame.Y)
                    : new FlightComparison { SimCarry = float.NaN, SimLateral = float.NaN, SimTime = float.NaN };

                // Each glance restarts the simulator from the glance's outgoing velocity, tilt and
                // time, and is compared with the game samples from that time on.
                foreach (DiscFlight.Impact g in Rec.GlanceImpacts)
                {
                    var from = new TraceStart
                    {
                        Pos = Frame(g.Position),
                        Vel = DirFrame(g.VelocityOut),
                        Tilt = g.TiltDeg * Mathf.Deg2Rad,
                        Attitude = Rel.AttitudeRad,
                        T = g.Time,
                        Line = new V3(0f, 0f, 1f)
                    };
                    List<FlightSample> simFrom = TestPlan.TraceFrom(Class, Rel.Disc, from, tc.Wind, Plugin.Flight, dt, 30f, 0.005f);
                    // After is the first recorded step more than half a step past the glance,
                    // which is the next fixed step. Rules re-runs the landing rules on the
                    // glance's incoming velocity and normal.
                    _glances.Add(new GlanceCheck
                    {
                        Impact = g,
                        After = Steps.FirstOrDefault(k => k.T > g.Time + dt / 2f),
                        Sim = Rec.Contacted
                            ? TestPlan.Compare(Samples.Where(s => s.T >= g.Time).ToList(), simFrom, Rec.ContactTime, _landingFrame.Y)
                            : new FlightComparison { SimCarry = float.NaN, SimLateral = float.NaN, SimTime = float.NaN },
                        Rules = Landing.Hit(UnityV3.ToV3(g.VelocityIn), UnityV3.ToV3(g.Normal))
                    });
                }

                // what the simulator's own flight would do on flat ground where it lands
                if (Rec.Contacted && !float.IsNaN(_cmp.SimTime) && Rec.GlanceImpacts.Count == 0)
                {
                    // The impact velocity is the finite difference over the last simulator step: a
                    // move of (0, -0.1, 0.4) m in 0.02 s gives (0, -5, 20) m/s. The normal is
                    // straight up, standing for flat ground.
                    V3 before = TestPlan.At(_sim, _cmp.SimTime - dt);
                    V3 at = TestPlan.At(_sim, _cmp.SimTime);
                    int index = Mathf.Clamp(Mathf.RoundToInt(_cmp.SimTime / dt), 0, _sim.Count - 1);
                    V3 vel = (at - before) * (1f / dt);
                    float tilt = FlightModel.HeadingTilt(vel, _sim[index].TiltDeg * Mathf.Deg2Rad, Rel.AttitudeRad, new V3(0f, 0f, 1f), Plugin.Flight);
                    _simKind = ContactKinds.From(Landing.Outcome(vel, tilt, V3.Up, Rel.Disc.Spin).Kind);
                }

                // Ground slope comes from the contact normal: a normal with y = 1 gives 0°, and y
                // = 0.866 gives 30°.
                _slope = Mathf.Acos(Mathf.Clamp(hit.Normal.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                // The step right after contact, giving the speed the game actually produced; it
                // stays at its default value without a contact.
                _afterContact = Steps.FirstOrDefault(k => Rec.Contacted && k.T > Rec.ContactTime + dt / 2f);
                _restFromContact = Frame(RestPos) - _landingFrame;
                float gravity = -Physics.gravity.y;
                // Ballistic prediction for a skip from its outgoing velocity: height is v_y² / 2g,
                // and length is horizontal speed times 2 v_y / g. With v_y = 3 m/s, 10 m/s across
                // and g = 9.81, that gives 0.46 m high and 6.1 m long.
                _hopPred = hit.Kind == ContactKind.Skip ? hit.VelocityOut.y * hit.VelocityOut.y / (2f * gravity) : 0f;
                _hopLenPred = hit.Kind == ContactKind.Skip
                    ? new Vector2(hit.VelocityOut.x, hit.VelocityOut.z).magnitude * 2f * hit.VelocityOut.y / gravity
                    : 0f;
                // The measured hop is the highest point above the landing height during the first
                // second after contact.
                _hopMeasured = 0f;
                foreach (Track s in Steps)
                {
                    if (Rec.Contacted && s.T > Rec.ContactTime && s.T < Rec.ContactTime + 1f)
                        _hopMeasured = Mathf.Max(_hopMeasured, s.Pos.Y - _landingFrame.Y);
                }
                if (hit.Kind == ContactKind.Roll)
                {
                    // The roll prediction starts from the rules' outgoing velocity in the lane
                    // frame, with a tilt of 80° carrying the sign of the contact tilt.
                    _rollPred = TestPlan.Roll(DirFrame(hit.VelocityOut), Mathf.Sign(hit.TiltDeg) * DiscFlight.RollEdgeDeg * Mathf.Deg2Rad, FlightRules.MaxRollSec, FlightRules.RollStopSpeed, dt);
                    _rollEnd = Frame(Rec.RollEndPos) - _landingFrame;
                    Track prev = default(Track);
                    bool havePrev = false;
                    // The rolled distance is a path length, summed horizontally step by step
                    // between contact and roll end, not the straight line to the end point.
                    foreach (Track s in Steps)
                    {
                        if (s.T < Rec.ContactTime || s.T > Rec.RollEndTime) continue;
                        if (havePrev)
                            _rollDistance += new Vector2(s.Pos.X - prev.Pos.X, s.Pos.Z - prev.Pos.Z).magnitude;
                        prev = s;
                        havePrev = true;
                    }
                }
                // Expected wear is 3 per glance plus the landing. The landing costs nothing with
                // no contact or on water, 3 for a hit and 1 otherwise, so two glances and a skip
                // give 7.
                _wearExpected = Rec.Glances * DiscFlight.WearPerHit
                    + (!Rec.Contacted || Rec.Landing == ContactKind.Water ? 0f : Rec.Landing == ContactKind.Hit ? DiscFlight.WearPerHit : DiscFlight.WearPerLanding);
                // NaN when the drop was gone before its durability could be read.
                _wear = DurabilityBefore - DurabilityAfter;
            }

            private string Name { get { return RepeatsName(Case.Name, Rep); } }

            private string KindShort { get { return ContactKinds.Text(Rec.Landing, null); } }

            /// <summary>
            /// Builds the one-line summary for the log. The carry, time and path part needs a
            /// contact. The wind, first-glance, first-contact and rest parts are added only when
            /// they apply.
            /// </summary>
            public string Line()
            {
                TestCase tc = Case;
                DiscFlight.Impact hit = Rec.Impact;
                float carry = Rec.Carry;
                float time = Rec.ContactTime;
                string kind = KindShort;
                // A case that expects a glance passes on any glance, even if the first ground
                // contact was something else.
                ContactKind seen = tc.Expect == ContactKind.Glance && Rec.Glances > 0 ? ContactKind.Glance : Rec.Landing;
                string expected = ContactKinds.Text(tc.Expect, null);
                string s = Rec.Contacted
                    ? Invariant.F("{0}: carry {1:0.0} m (sim {2:0.0}, {3}), lateral {4:0.0} m (sim {5:0.0}), ",
                          new object[] { Name, carry, _cmp.SimCarry, Pct(carry, _cmp.SimCarry), _landingFrame.X, _cmp.SimLateral })
                      + Invariant.F("time {0:0.00} s (sim {1:0.00}), path off by max {2:0.0} m / rms {3:0.0} m, {4}",
                          new object[] { time, _cmp.SimTime, _cmp.MaxDeviation, _cmp.RmsDeviation, ContactKinds.Text(Rec.Landing, Rec.HitCollider) })
                      + (Rec.Glances > 0 ? Invariant.F(", {0} glances", new object[] { Rec.Glances }) : "")
                    : Invariant.F("{0}: no ground contact within {1} s (fell through unloaded terrain?), rest at {2}",
                          new object[] { Name, MaxFlightSec, Frame(RestPos) });
                if (Windy)
                    s = s + " | wind " + Vxz(tc.Wind) + " m/s, measured " + Vxz(WindMeasured);
                if (_glances.Count > 0)
                {
                    GlanceCheck g = _glances[0];
                    s = s + Invariant.F(" | glance at {0:0.00} s, {1:0.0} -> {2:0.0} m/s (rules {3:0.0}), ",
                            new object[] { g.Impact.Time, DirFrame(g.Impact.VelocityIn).Length, g.After.Vel.Length, DirFrame(g.Impact.VelocityOut).Length })
                        + Invariant.F("then carry {0:0.0} m (sim from the glance {1:0.0}), lateral {2:0.0} (sim {3:0.0}), path off by max {4:0.0} m",
                            new object[] { carry, g.Sim.SimCarry, _landingFrame.X, g.Sim.SimLateral, g.Sim.MaxDeviation });
                }
                bool skip = Rec.Landing == ContactKind.Skip;
                bool roll = Rec.Landing == ContactKind.Roll;
                // The first-contact part appears when the case states an expectation, or when the
                // landing was a skip or a roll, whose extra figures it reports.
                if (Rec.Contacted && (tc.Expect != ContactKind.None || skip || roll))
                {
                    s = s + " | first contact " + kind
                        + (tc.Expect == ContactKind.None ? "" : seen == tc.Expect ? " (" + expected + " as expected)" : ", EXPECTED " + expected)
                        + (_simKind != ContactKind.None ? " (sim on flat ground there: " + ContactKinds.Text(_simKind, null) + ")" : "")
                        + Invariant.F(", ground slope {0:0}°, tilt {1:0}°, {2:0.0} m/s in, {3:0.0} after",
                            new object[] { _slope, hit.TiltDeg, hit.VelocityIn.magnitude, _afterContact.Vel.Length })
                        + (skip || roll ? Invariant.F(" (rules {0:0.0})", new object[] { hit.VelocityOut.magnitude }) : "");
                    if (skip)
                        s += Invariant.F(", hop {0:0.00} m high (model {1:0.00}, {2:0.0} m long)", new object[] { _hopMeasured, _hopPred, _hopLenPred });
                    if (roll)
                        s = s + Invariant.F(", rolled {0:0.0} m in {1:0.0} s to {2:0.0} on / {3:0.0} right ",
                                new object[] { _rollDistance, Rec.RollEndTime - time, _rollEnd.Z, _rollEnd.X })
                            + Invariant.F("(flat-ground model {0:0.0} m in {1:0.0} s to {2:0.0} / {3:0.0})",
                                new object[] { _rollPred.Distance, _rollPred.Time, _rollPred.End.Z, _rollPred.End.X });
                }
                if (Rec.Contacted)
                    s += Invariant.F(" | rest {0:0.0} m on, {1:0.0} m right of the contact after {2:0.0} s, wear {3:0.#} (expected {4:0.#})",
                        new object[] { _restFromContact.Z, _restFromContact.X, Rec.EndTime - time, _wear, _wearExpected });
                return s;
            }

            /// <summary>
            /// One throw as a JSON object, indented to sit inside the report's throws array.
            /// Positions and velocities are in the lane frame relative to the release point, except
            /// the release position itself. NaN figures are written as null by JsonNum.
            /// </summary>
            public string Json()
            {
                TestCase tc = Case;
                DiscFlight.Impact hit = Rec.Impact;
                string glances = "[]";
                if (_glances.Count > 0)
                {
                    var items = new List<string>();
                    foreach (GlanceCheck gc in _glances)
                    {
                        DiscFlight.Impact g = gc.Impact;
                        items.Add("{\"t\": " + JsonNum(g.Time)
                            + ", \"pos\": " + JsonVec(Frame(g.Position))
                            + ", \"vel_in\": " + JsonVec(DirFrame(g.VelocityIn))
                            + ", \"normal\": " + JsonVec(DirFrame(g.Normal))
                            + ", \"vel_out_rules\": " + JsonVec(DirFrame(g.VelocityOut))
                            + ", \"vel_next_step\": " + JsonVec(gc.After.Vel)
                            + ", \"rules_again\": " + JsonStr(gc.Rules.Kind.ToString().ToLowerInvariant())
                            + ", \"sim_from_glance\": {\"carry\": " + JsonNum(gc.Sim.SimCarry)
                            + ", \"lateral\": " + JsonNum(gc.Sim.SimLateral)
                            + ", \"time\": " + JsonNum(gc.Sim.SimTime)
                            + ", \"max_dev\": " + JsonNum(gc.Sim.MaxDeviation)
                            + ", \"rms_dev\": " + JsonNum(gc.Sim.RmsDeviation)
                            + "}}");
                    }
                    glances = "[" + string.Join(", ", items) + "]";
                }
                var sb = new StringBuilder();
                sb.Append("    {")
                    .Append("\"case\": ").Append(JsonStr(Name))
                    .Append(", \"class\": ").Append(JsonStr(tc.Class))
                    .Append(", \"shield\": ").Append(JsonStr(Prefab))
                    .Append(", \"power\": ").Append(JsonNum(tc.Power))
                    .Append(", \"blocking\": ").Append(tc.Blocking)
                    .Append(", \"loft_deg\": ").Append(JsonNum(tc.LoftDeg))
                    .Append(", \"tilt_deg\": ").Append(JsonNum(tc.TiltDeg))
                    .Append(", \"nose_deg\": ").Append(JsonNum(tc.NoseDeg))
                    .Append(", \"forehand\": ").Append(tc.Forehand ? "true" : "false")
                    .Append(", \"putt\": ").Append(tc.Putt ? "true" : "false")
                    .Append(", \"quality\": ").Append(tc.Quality)
                    .Append(", \"durability\": ").Append(JsonNum(tc.Durability01))
                    .Append(", \"wind\": ").Append(JsonVec(tc.Wind))
                    .Append(", \"obstacle\": ").Append(JsonStr(tc.Obstacle.ToString().ToLowerInvariant()))
                    .Append(", \"water\": ").Append(tc.Water ? "true" : "false")
                    .Append(", \"expect\": ").Append(JsonStr(ContactKinds.Text(tc.Expect, null)));
                // Speed is what the throw specified; stability, mass and spin come from the
                // released disc.
                sb.Append(",\n     \"launch\": {\"speed\": ").Append(JsonNum(Spec.Speed))
                    .Append(", \"skill\": ").Append(JsonNum(Skill))
                    .Append(", \"stability\": ").Append(JsonNum(Rel.Disc.Stability))
                    .Append(", \"mass\": ").Append(JsonNum(Rel.Disc.Mass))
                    .Append(", \"spin\": ").Append(JsonNum(Rel.Disc.Spin))
                    .Append(", \"attitude_deg\": ").Append(JsonNum(Rel.AttitudeRad * Mathf.Rad2Deg))
                    .Append(", \"release\": ").Append(JsonVec(Rel.Position))
                    .Append("}");
                // ground_minus_contact_y is NaN, and so written as null, when no ground height was
                // found at the contact.
                sb.Append(",\n     \"game\": {\"contacted\": ").Append(Rec.Contacted ? "true" : "false")
                    .Append(", \"time\": ").Append(JsonNum(Rec.ContactTime))
                    .Append(", \"carry\": ").Append(JsonNum(Rec.Carry))
                    .Append(", \"lateral\": ").Append(JsonNum(_landingFrame.X))
                    .Append(", \"landing_y\": ").Append(JsonNum(_landingFrame.Y))
                    .Append(", \"max_height\": ").Append(JsonNum(MaxHeight))
                    .Append(", \"end_tilt_deg\": ").Append(JsonNum(Rec.EndTilt))
                    .Append(", \"landing\": ").Append(JsonStr(ContactKinds.Text(Rec.Landing, Rec.HitCollider)))
                    .Append(", \"glances\": ").Append(Rec.Glances)
                    .Append(", \"zone_loaded_at_contact\": ").Append(ZoneLoaded ? "true" : "false")
                    .Append(", \"ground_minus_contact_y\": ").Append(JsonNum(GroundAtContact - Rec.ContactPos.y))
                    .Append(", \"rest\": ").Append(JsonVec(Frame(RestPos)))
                    .Append(", \"end_time\": ").Append(JsonNum(Rec.EndTime))
                    .Append(", \"wind_measured\": ").Append(JsonVec(WindMeasured))
                    .Append("}");
                sb.Append(",\n     \"sim\": {\"time\": ").Append(JsonNum(_cmp.SimTime))
                    .Append(", \"carry\": ").Append(JsonNum(_cmp.SimCarry))
                    .Append(", \"lateral\": ").Append(JsonNum(_cmp.SimLateral))
                    .Append(", \"flat_landing\": ").Append(JsonStr(ContactKinds.Text(_simKind, null)))
                    .Append("}");
                sb.Append(",\n     \"path\": {\"max_dev\": ").Append(JsonNum(_cmp.MaxDeviation))
                    .Append(", \"rms_dev\": ").Append(JsonNum(_cmp.RmsDeviation))
                    .Append("}");
                // The contact block describes the first contact. Roll time is 0 when the shield
                // did not roll, and the model roll fields keep their default values unless the
                // contact was a roll.
                sb.Append(",\n     \"contact\": {\"kind\": ").Append(JsonStr(ContactKinds.Text(hit.Kind, Rec.HitCollider)))
                    .Append(", \"t\": ").Append(JsonNum(hit.Time))
                    .Append(", \"tilt_deg\": ").Append(JsonNum(hit.TiltDeg))
                    .Append(", \"slope_deg\": ").Append(JsonNum(_slope))
                    .Append(", \"vel_in\": ").Append(JsonVec(DirFrame(hit.VelocityIn)))
                    .Append(", \"normal\": ").Append(JsonVec(DirFrame(hit.Normal)))
                    .Append(", \"vel_out_rules\": ").Append(JsonVec(DirFrame(hit.VelocityOut)))
                    .Append(", \"vel_next_step\": ").Append(JsonVec(_afterContact.Vel))
                    .Append(", \"hop_height\": ").Append(JsonNum(_hopMeasured))
                    .Append(", \"hop_height_model\": ").Append(JsonNum(_hopPred))
                    .Append(", \"hop_length_model\": ").Append(JsonNum(_hopLenPred))
                    .Append(", \"rolled\": ").Append(Rec.Rolled ? "true" : "false")
                    .Append(", \"roll\": {\"distance\": ").Append(JsonNum(_rollDistance))
                    .Append(", \"time\": ").Append(JsonNum(Rec.Rolled ? Rec.RollEndTime - Rec.ContactTime : 0f))
                    .Append(", \"end\": ").Append(JsonVec(_rollEnd))
                    .Append(", \"model_distance\": ").Append(JsonNum(_rollPred.Distance))
                    .Append(", \"model_time\": ").Append(JsonNum(_rollPred.Time))
                    .Append(", \"model_end\": ").Append(JsonVec(_rollPred.End))
                    .Append("}")
                    .Append(", \"rest_from_contact\": ").Append(JsonVec(_restFromContact))
                    .Append(", \"wear\": ").Append(JsonNum(_wear))
                    .Append(", \"wear_expected\": ").Append(JsonNum(_wearExpected))
                    .Append("}");
                sb.Append(",\n     \"glance_detail\": ").Append(glances);
                sb.Append(",\n     \"samples\": [").Append(SampleJson(Samples, _sim)).Append("]");
                // Without a contact, float.MaxValue is passed, so after_contact is written as an
                // empty array.
                sb.Append(",\n     \"after_contact\": [").Append(AfterSampleJson(Steps, Rec.Contacted ? Rec.ContactTime : float.MaxValue)).Append("]}");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Per-glance results for the report: the impact, the next recorded step after it, the
        /// simulator rerun from it and the landing rules applied to it again.
        /// </summary>
        private struct GlanceCheck
        {
            public DiscFlight.Impact Impact;
            public Track After;
            public FlightComparison Sim;
            public LandingOutcome Rules;
        }

        /// <summary>
        /// One fixed step of the recording: time since release, position relative to the release
        /// point and velocity, both in the lane frame.
        /// </summary>
        private struct Track
        {
            public float T;
            public V3 Pos;
            public V3 Vel;
        }
    }
}
