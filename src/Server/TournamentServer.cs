/*
 * Runs the scored shield-golf rounds on the server. A Harmony postfix on ZNet.Awake starts a boot
 * coroutine, on the server only. The boot loads the saved Tournament, registers one decoding
 * handler per client RPC and starts a two-second tick. Client RPCs and chat commands become calls
 * on the shared State, and the Verdict lists those calls return go through Apply, which chats,
 * sends card payloads, saves the store and broadcasts state and pins to every peer in Modded.
 * Throws are judged only once the shield's ZDO is present and carries the thrower's player id. The
 * tick watches each card's shield and player, and once after each boot it settles throws left open
 * at shutdown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf.Server
{
    /// <summary>
    /// The scored rounds: the server holds the tournaments and judges every throw the clients
    /// report.
    /// </summary>
    public static class TournamentServer
    {
        /// <summary>
        /// Replaced as a whole at boot by what TournamentStore.Load returns, so every handler must
        /// read this field each time rather than keep an earlier Tournament; all RPC handlers, the
        /// tick and the judging coroutines mutate this one instance.
        /// </summary>
        public static Tournament State = new Tournament();

        /// <summary>What this world has done with the tournament system, newest last: throws, holes,
        /// finishes.</summary>
        public static readonly List<string> Events = new List<string>();

        /// <summary>Peers that said hello: their version string. Only they get the scored machinery;
        /// a peer that does not announce itself is a plain player who sees what the server chats.</summary>
        public static readonly Dictionary<long, string> Modded = new Dictionary<long, string>();

        /// <summary>
        /// Set on the first Install so a second call neither patches ZNet.Awake again nor replaces
        /// the calibration callback.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// The routed-RPC instance the handlers were registered on; a later ZNet.Awake that sees
        /// the same instance skips the boot, while a new instance clears everything and loads and
        /// registers afresh.
        /// </summary>
        private static ZRoutedRpc _bootedOn;
        /// <summary>
        /// Supplied by Install's caller; left null, calibration counts as off.
        /// </summary>
        private static Func<bool> _calibrating;

        /// <summary>Seconds a throw may wait for the server to learn which shield was thrown; the
        /// ZDO may not have arrived with the RPC, so the judging runs in a coroutine.</summary>
        private const float ShieldZdoWaitSec = 3f;

        /// <summary>Seconds between two searches for a player's missing shield.</summary>
        private const double SearchEverySec = 20d;

        /// <summary>Whether the server has run its first tick since it booted. The first tick folds
        /// in what was left open while the server was down.</summary>
        private static bool _rebaselined;

        /// <summary>The ZDO table, read once by reflection for the shield search.</summary>
        private static Dictionary<ZDOID, ZDO> _objects;

        /// <summary>The course each player is editing with disctee and dischole.</summary>
        private static readonly Dictionary<string, int> _editing = new Dictionary<string, int>();

        /// <summary>Each player's character ZDO id, to see a respawn.</summary>
        private static readonly Dictionary<long, ZDOID> _characters = new Dictionary<long, ZDOID>();

        /// <summary>When the server last searched the world for a player's shield.</summary>
        private static readonly Dictionary<string, double> _searchedAt = new Dictionary<string, double>();

        /// <summary>Hooks ZNet.Awake; the boot runs on the server's ZNet only.</summary>
        public static void Install(Harmony harmony, Func<bool> calibrating)
        {
            // The guard is set before patching, so a patch that throws is not retried by a later
            // Install.
            if (_installed) return;
            _installed = true;
            _calibrating = calibrating;

            // A postfix, so ZNet's own Awake has already run when OnZNetAwake decides whether this
            // process is the server.
            harmony.Patch(
                AccessTools.Method(typeof(ZNet), "Awake"),
                postfix: new HarmonyMethod(typeof(TournamentServer), nameof(OnZNetAwake)));

            // Installed once together with the Awake hook, under the same guard.
            RoutedGuard.Install(harmony);
        }

        public static void Log(string line)
        {
            // Each line goes to both Unity's log and the plugin's BepInEx log, with a matching
            // prefix, so either log shows the whole history.
            Debug.Log("[ShieldGolf] tournament: " + line);
            Plugin.Log.LogMessage("tournament: " + line);
        }

        public static void Warn(string line)
        {
            Debug.LogWarning("[ShieldGolf] tournament: " + line);
            Plugin.Log.LogWarning("tournament: " + line);
        }

        /// <summary>
        /// Calls the callback on every read, so a change to calibration takes effect on the next
        /// judged throw without reinstalling.
        /// </summary>
        private static bool Calibrating => _calibrating != null && _calibrating();

        private static void OnZNetAwake(ZNet __instance)
        {
            try
            {
                // Checks the static ZNet.instance for server status; clients and a null component
                // return before any state is touched.
                if (__instance == null || !ZNet.instance.IsServer()) return;
                // Started on the ZNet component, so the boot coroutine runs on that component's
                // lifetime.
                __instance.StartCoroutine(Boot(__instance));
            }
            catch (Exception e) { Plugin.Log.LogError("[ShieldGolf] tournament: server hook failed: " + e); }
        }

        /// <summary>Waits for the routed RPCs, then loads the state, registers the handlers and
        /// starts the tick.</summary>
        private static IEnumerator Boot(ZNet znet)
        {
            // Polls once a frame, because the routed-RPC instance appears after ZNet.Awake and
            // both registration and every outgoing message need it.
            while (ZRoutedRpc.instance == null)
                yield return null;

            // Compared by reference: the same instance means this session already booted and its
            // handlers are registered.
            if (_bootedOn == ZRoutedRpc.instance)
                yield break;

            _bootedOn = ZRoutedRpc.instance;
            // Cleared before loading so the previous session's events, modded peers and tick
            // caches are not carried into this one.
            Forget();

            try
            {
                List<string> events;
                bool refused;
                // refused comes back true only when the old shared file could not be read and was
                // put aside; otherwise the save below writes the state so the file exists.
                State = TournamentStore.Load(out events, out refused);
                Events.AddRange(events);

                var handlers = Handlers();
                // Every client RPC name must have exactly one handler; a count mismatch throws
                // before any registration, the catch ends the boot, and no tick is started.
                if (handlers.Count != Core.Rpc.ToServer.Count)
                    throw new InvalidOperationException(
                        handlers.Count + " RPC handlers for " + Core.Rpc.ToServer.Count + " client RPCs");

                // Looked up by name, so each name in Core.Rpc.ToServer must be a key of the
                // handler table.
                foreach (var kind in Core.Rpc.ToServer)
                    ZRoutedRpc.instance.Register<ZPackage>(kind, handlers[kind]);

                // The hole total is only used in the ready log line below.
                int holes = 0;
                foreach (var c in State.Courses) holes += c.Holes.Count;
                Log("state file " + TournamentStore.Path +
                    (TournamentStore.WorldName().Length == 0 ? " (world name unknown, using the plain name)" : ""));
                Log((Seat.Hosting ? "hosted world" : "server") + " ready, " + State.Courses.Count + " course(s), " +
                    holes + " holes, " + State.Open().Count + " open tournament(s), " +
                    State.Playing().Count + " rounds in play");

                if (!refused) TournamentStore.Save(State, Events);
            }
            catch (Exception e) { Plugin.Log.LogError("[ShieldGolf] tournament: boot failed: " + e); yield break; }

            // Reached only after a boot without exceptions; a failed boot returns from its catch,
            // so no tick runs for that session.
            znet.StartCoroutine(Tick());
        }

        /// <summary>Back to boot: empty until the file is read.</summary>
        private static void Forget()
        {
            State = new Tournament();
            Events.Clear();
            Modded.Clear();
            _editing.Clear();
            // Also resets the tick caches, so the first tick after this boot folds in the state
            // left open at shutdown again.
            ForgetWatch();
        }

        /// <summary>Every two seconds, one watch pass; a failing pass is logged and the next runs.</summary>
        private static IEnumerator Tick()
        {
            // One WaitForSeconds object serves every pass of the loop.
            var wait = new WaitForSeconds(2f);
            while (true)
            {
                yield return wait;
                // The catch sits inside the loop, so an exception costs one pass and the coroutine
                // keeps ticking.
                try { OnTick(); }
                catch (Exception e) { Plugin.Log.LogError("[ShieldGolf] tournament: tick failed: " + e); }
            }
        }

        /// <summary>The course the player is editing when they picked one, else course 1.</summary>
        private static int Editing(string user)
        {
            // Falls back to 1 even when no course exists; callers that index Courses check the
            // count first.
            return Picked(user, out int n) ? n : 1;
        }

        /// <summary>The course the player is editing, else the one EnsureCourse gives.</summary>
        private static int EditingOrCreate(string user)
        {
            // Unlike Editing, a player without a valid pick gets whatever EnsureCourse returns,
            // which may add a course to State.
            return Picked(user, out int n) ? n : State.EnsureCourse();
        }

        /// <summary>The course the player is editing, while one exists.</summary>
        private static bool Picked(string user, out int n)
        {
            // A stored number outside 1 to the current course count counts as no pick, so a player
            // whose pick was 3 sees no pick while only two courses exist.
            return _editing.TryGetValue(user, out n) && n >= 1 && n <= State.Courses.Count;
        }

        // ------------------------------------------------------------ messages to the clients

        public static StateMsg StateFor(Seat peer)
        {
            // Built fresh for each peer: the holes and card depend on which round that player is
            // in.
            var msg = new StateMsg { ServerVersion = ModInfo.Version };
            var round = State.RoundOf(peer.UserId);
            // A player in a round sees that round's holes; anyone else sees the first course's
            // holes, and with no courses the list stays empty.
            if (round != null) msg.Holes.AddRange(round.Holes);
            else if (State.Courses.Count > 0) msg.Holes.AddRange(State.Courses[0].Holes.Values);
            if (round != null)
            {
                msg.Tournament = round.Name;
                // The indexer expects the round to hold a card under the player's user id; a
                // missing key would throw out of this method.
                msg.Mine = round.Cards[peer.UserId];
            }
            return msg;
        }

        public static void PushState(Seat peer)
        {
            // Null or not-ready peers are skipped silently; the state reaches them on a later
            // push.
            if (peer == null || !peer.Ready) return;
            var pkg = new ZPacket(); StateFor(peer).Write(pkg);
            // Routed to this one peer's uid, and only under the mod's own RPC name.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.Uid, "SG1_State", new object[] { pkg.Pkg });
        }

        public static void PushPins(Seat peer)
        {
            if (peer == null || !peer.Ready) return;
            var pkg = new ZPacket();
            // Pins cover every course, whether or not the peer is in a round.
            new PinsMsg { Pins = MapPins.Build(State.Courses) }.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.Uid, "SG1_Pins", new object[] { pkg.Pkg });
        }

        /// <summary>Every course's state, to every peer that can take it.</summary>
        public static void Broadcast()
        {
            // Iterates over a copy of the keys because the loop removes departed peers from
            // Modded.
            foreach (long uid in new List<long>(Modded.Keys))
            {
                var seat = Seat.By(uid);
                if (seat == null) { Modded.Remove(uid); continue; }   // quit without telling us
                PushState(seat);
                PushPins(seat);
            }
        }

        /// <summary>One line in the world's chat as the player: to every mod peer as a SG1_Say, and,
        /// when the player's info is known, to everyone as the engine's own chat line at the given
        /// position.</summary>
        public static void Announce(Seat speaker, string text, Vector3 at, bool center = false)
        {
            // With no speaker the line reaches no chat at all: it is only stamped into Events and
            // the log.
            if (speaker == null)
            {
                Events.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                           " (offline) " + text);
                Log("(player offline) " + text);
                return;
            }

            var rpc = ZRoutedRpc.instance;
            // The mod's line carries the speaker's name in its text; the engine's line below sends
            // the bare text and names the speaker through its sender info.
            var say = new ZPacket(); new SayMsg { Text = speaker.Name + ": " + text, Center = center }.Write(say);

            // The sender's user info, found by their character ZDO, for the engine's chat line.
            UserInfo fakeSender = null;
            // The speaker's UserInfo is taken from the player list entry whose character id
            // matches; no character or no match leaves it null, and then only mod peers get the
            // line.
            if (speaker.Character != ZDOID.None)
                foreach (var pi in ZNet.instance.GetPlayerList())
                    if (pi.m_characterID == speaker.Character)
                        fakeSender = new UserInfo { Name = pi.m_userInfo.m_displayName, UserId = pi.m_userInfo.m_id };

            foreach (var peer in Seat.All())
            {
                if (!peer.Ready) continue;
                // A modded peer receives both the mod line and the engine's chat line when sender
                // info was found.
                if (Modded.ContainsKey(peer.Uid))
                    rpc.InvokeRoutedRPC(peer.Uid, "SG1_Say", new object[] { say.Pkg });
                if (fakeSender != null)
                    rpc.InvokeRoutedRPC(peer.Uid, "ChatMessage", new object[] { at, 1, fakeSender, text });
            }

            string line = speaker.Name + ": " + text;
            // Events keeps a UTC timestamp formatted with the invariant culture, so its lines read
            // the same on every server locale.
            Events.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line);
            Log(line + (fakeSender == null ? " (no player info: mod peers only)" : ""));
        }

        // ---------------------------------------------------------- on behalf of a player

        private static string Who(Seat p) => p?.ToString() ?? "?";

        /// <summary>One line to a peer over the mod's chat message.</summary>
        public static void Say(long uid, string text, bool center = false)
        {
            // Center is passed through in the message for the client to show the line in the
            // middle of the screen.
            var pkg = new ZPacket(); new SayMsg { Text = text, Center = center }.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "SG1_Say", new object[] { pkg.Pkg });
        }

        /// <summary>Server time in seconds; what the round clock runs on.</summary>
        internal static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        private static Vector3 PlayerPos(Seat peer)
        {
            // A player without a character is at the origin; a character whose ZDO is not loaded
            // falls back to the seat's reference position.
            if (peer == null || peer.Character == ZDOID.None) return Vector3.zero;
            var z = ZDOMan.instance.GetZDO(peer.Character);
            return z != null ? z.GetPosition() : peer.RefPos;
        }

        /// <summary>The words a ruling made to its peer, and to everyone, with the payload for the
        /// client's card too; saves and broadcasts when the state changed.</summary>
        public static void Apply(List<Verdict> verdicts, Seat peer)
        {
            // Set only by verdicts that alter saved state; Casual and Say verdicts never set it,
            // so they cause no save or broadcast.
            bool changed = false;
            foreach (var v in verdicts)
            {
                switch (v.Kind)
                {
                    case VerdictKind.Card:
                        // A scored hole: announced to everyone, then the card numbers go to the
                        // player alone as SG1_Card.
                        Announce(peer, v.Text, PlayerPos(peer));
                        if (peer != null)
                        {
                            // The card payload copies hole, strokes, par, running total, score to
                            // par and finished flag from the verdict's card.
                            var pkg = new ZPacket(); new CardMsg { Hole = v.Card.Hole, Strokes = v.Card.Strokes,
                                Par = v.Card.Par, Total = v.Card.Total, ToPar = v.Card.ToPar,
                                Finished = v.Card.Finished }.Write(pkg);
                            ZRoutedRpc.instance.InvokeRoutedRPC(peer.Uid, "SG1_Card", new object[] { pkg.Pkg });
                        }
                        changed = true;
                        break;

                    case VerdictKind.Finished:
                        // The player's finish is announced, and a headline, when present, is shown
                        // centered to that player only.
                        Announce(peer, v.Text, PlayerPos(peer));
                        if (peer != null && v.Headline != null) Say(peer.Uid, v.Headline, true);
                        var round = v.Round;
                        // A non-null return means the whole round completed; its line and the
                        // round's full score table then go to every ready modded peer.
                        var done = State.Complete(round);
                        if (done != null)
                        {
                            Announce(peer, done, PlayerPos(peer));
                            foreach (var p in Seat.All())
                                if (p.Ready && Modded.ContainsKey(p.Uid)) Say(p.Uid, done, true);
                            // Scores with a null second argument is the round's table; each
                            // newline-separated line becomes its own chat message.
                            foreach (var line in State.Scores(round.Name, null).Split('\n'))
                                foreach (var p in Seat.All())
                                    if (p.Ready && Modded.ContainsKey(p.Uid)) Say(p.Uid, line);
                        }
                        changed = true;
                        break;

                    // Casual and Say differ only in their log wording; both reach just the player
                    // and leave the state unsaved.
                    case VerdictKind.Casual:
                        if (peer != null) Say(peer.Uid, v.Text);
                        Log(Who(peer) + " " + v.Text);
                        break;

                    case VerdictKind.Say:
                        if (peer != null) Say(peer.Uid, v.Text);
                        Log(Who(peer) + ": " + v.Text);
                        break;

                    // A fault is shown centered to the player and, unlike Say, is saved and
                    // broadcast.
                    case VerdictKind.Fault:
                        if (peer != null) Say(peer.Uid, v.Text, true);
                        Log(Who(peer) + " fault: " + v.Text);
                        changed = true;
                        break;

                    case VerdictKind.Stroke:
                        if (peer != null) Say(peer.Uid, v.Text);
                        Log(Who(peer) + " " + v.Text);
                        changed = true;
                        break;

                    // Any other kind, a round start for instance, is announced centered to
                    // everyone and saved.
                    default:
                        Announce(peer, v.Text, PlayerPos(peer), true);
                        changed = true;
                        break;
                }
            }

            // One save and one broadcast per Apply, however many verdicts in the list changed the
            // state.
            if (changed)
            {
                TournamentStore.Save(State, Events);
                Broadcast();
            }
        }

        // ----------------------------------------------------------------- routed RPCs in

        private static Dictionary<string, Action<long, ZPackage>> Handlers() =>
            new Dictionary<string, Action<long, ZPackage>>
            {
                ["SG1_Hello"] = Handle<HelloMsg>("hello", HelloMsg.Read, OnHello),
                ["SG1_Throw"] = Handle<ThrowMsg>("throw", ThrowMsg.Read, OnThrow),
                ["SG1_Pickup"] = Handle<PickupMsg>("pickup", PickupMsg.Read, OnPickup),
                ["SG1_Lost"] = Handle<LostMsg>("lost", LostMsg.Read, (peer, _) => OnLost(peer)),
                ["SG1_TapIn"] = Handle<TapInMsg>("tap-in", TapInMsg.Read, (peer, _) => OnTapIn(peer)),
                ["SG1_Admin"] = Handle<AdminMsg>("admin", AdminMsg.Read, OnAdmin),
                ["SG1_Menu"] = Handle<MenuMsg>("menu", MenuMsg.Read, OnMenu),
            };

        /// <summary>Decode, find the sender as a seat, and catch: a bad payload is one drop and a
        /// log line, never a thrown exception out of a peer's handler.</summary>
        private static Action<long, ZPackage> Handle<T>(string kind, Func<IPacketReader, T> read,
                                                        Action<Seat, T> handle)
        {
            // Each handler closes over its kind label, reader and action, so every RPC gets the
            // same drop, refuse and fail handling.
            return (sender, pkg) =>
            {
                // A sender with no seat is dropped before the payload is read.
                var peer = Seat.By(sender);
                if (peer == null) { Warn(kind + " from " + sender + " dropped: no such player"); return; }

                T msg;
                // A payload that fails to decode is refused with a warning, and the handler does
                // not run.
                try { msg = read(new ZPacket(pkg)); }
                catch (Exception e) { Warn(kind + " from " + Who(peer) + " refused: " + e.Message); return; }

                // Handler failures are logged with the full exception, so the engine's RPC
                // dispatch never receives one.
                try { handle(peer, msg); }
                catch (Exception e) { Plugin.Log.LogError("[ShieldGolf] tournament: " + kind + " from " + Who(peer) + " failed: " + e); }
            };
        }

        private static void OnHello(Seat peer, HelloMsg m)
        {
            // A repeat hello overwrites the stored version; this is the only place peers enter
            // Modded, and Broadcast removes those whose seat is gone.
            Modded[peer.Uid] = m.Version;
            Log("hello from " + Who(peer) + " " + m.Version);
            PushState(peer);
            PushPins(peer);
        }

        private static void OnThrow(Seat peer, ThrowMsg m)
        {
            if (peer.Character == ZDOID.None) return;   // no body to have been thrown from

            // The client's shield id must parse to a ZDO id; anything else is logged and the throw
            // is ignored.
            if (!ShieldZdo.TryParseId(m.Shield, out var shieldZdoId))
            {
                Log("throw " + Who(peer) + ": bad shield id " + m.Shield);
                return;
            }
            // The character ZDO supplies both the throw position and the player id, read once here
            // so later movement does not change them.
            var player = ZDOMan.instance.GetZDO(peer.Character);
            if (player == null) { Log("throw " + Who(peer) + ": no character ZDO"); return; }

            // The thrower's position and player id are read now; the shield is checked once its ZDO is here.
            ZNet.instance.StartCoroutine(JudgeThrow(peer, m.Shield, shieldZdoId, player.GetPosition(), player.GetLong(ZDOVars.s_playerID, 0)));
        }

        /// <summary>Judge a throw once the server knows which shield it was and who threw it. The
        /// ZDO is usually already here when the RPC lands; a few frames if it is not. A shield that
        /// never arrives, or arrives without this player's thrower id, was not theirs: dropped.</summary>
        private static IEnumerator JudgeThrow(Seat peer, string shieldId, ZDOID id, Vector3 at, long playerId)
        {
            // Also handed to the sampler as the throw's start time.
            double started = Now;
            ZDO zdo = null;
            // Polls every 0.1 s while the ZDO is missing, giving up after ShieldZdoWaitSec
            // seconds: with 3 s that is about thirty polls.
            while ((zdo = ZDOMan.instance.GetZDO(id)) == null && Now - started < ShieldZdoWaitSec)
                yield return new WaitForSeconds(0.1f);

            // A missing ZDO or missing thrower field reads as 0, and a mismatch with the player id
            // taken at the RPC drops the throw without touching State.
            long thrower = zdo?.GetLong(ShieldZdo.ThrowerHash, 0) ?? 0;
            if (zdo == null || thrower != playerId)
            {
                Log("throw " + Who(peer) + " shield " + shieldId + ": not their shield (thrower " +
                    thrower + ", player " + playerId + ")" +
                    (zdo == null ? ", no ZDO after " + ShieldZdoWaitSec + " s" : ""));
                yield break;
            }

            try
            {
                string user = peer.UserId;
                // The position is where the player stood when the RPC arrived, not where they
                // stand after the wait.
                var verdicts = State.Throw(user, peer.Name, at.ToV3(), shieldId, Now, playerId);
                string shown = "";
                foreach (var v in verdicts) shown += v.Kind + " ";
                // LastGap is read right after Throw, so the log shows the gap that throw produced.
                Log(Invariant.F("throw {0} shield {1} at {2:F1} gap={3:0.00} -> {4}", Who(peer), shieldId, at, State.LastGap, shown.Trim()));
                Apply(verdicts, peer);

                // Only a Started or Stroke verdict means the throw counted in play; such a throw
                // is followed by the sampler in normal mode.
                bool inPlay = false;
                foreach (var v in verdicts)
                    if (v.Kind == VerdictKind.Started || v.Kind == VerdictKind.Stroke) inPlay = true;
                if (inPlay)
                    ZNet.instance.StartCoroutine(ShieldSampler.Run(user, shieldId, id, started, at, false));
                // Otherwise the throw is sampled only while calibrating.
                else if (Calibrating)
                    ZNet.instance.StartCoroutine(ShieldSampler.Run(user, shieldId, id, started, at, true));
            }
            catch (Exception e) { Plugin.Log.LogError("[ShieldGolf] tournament: judging a throw failed: " + e); }
        }

        private static void OnPickup(Seat peer, PickupMsg m)
        {
            Log("pickup " + Who(peer) + " shield " + m.Shield);
            // Pickup returns no verdicts, so nothing is saved or broadcast here; only the picker
            // gets fresh state.
            State.Pickup(peer.UserId, m.Shield, Now);
            PushState(peer);
        }

        private static void OnTapIn(Seat peer)
        {
            // The tap-in is judged at the position the server sees, not one reported by the
            // client.
            var p = PlayerPos(peer);
            Log(Invariant.F("tap-in {0} at ({1:0.0}, {2:0.0}, {3:0.0})", Who(peer), p.x, p.y, p.z));
            Apply(State.TapIn(peer.UserId, p.ToV3(), Now), peer);
        }

        private static void OnLost(Seat peer)
        {
            Log("lost " + Who(peer));
            Apply(State.Lost(peer.UserId), peer);
        }

        /// <summary>The round menu: what the rounds look like from where the player stands.</summary>
        private static void OnMenu(Seat peer, MenuMsg m)
        {
            // A peer that is not ready gets no reply and no log line.
            if (!peer.Ready) return;
            Log(Invariant.F("menu {0} at {1:0},{2:0},{3:0}", Who(peer), m.X, m.Y, m.Z));
            var pkg = new ZPacket();
            // The position comes from the client's message; the menu is built from it and the
            // player's user id.
            MenuStateMsg.Write(pkg, RoundMenu.Look(State, new V3(m.X, m.Y, m.Z), peer.UserId));
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.Uid, "SG1_MenuState", new object[] { pkg.Pkg });
        }

        /// <summary>Commands from a client's chat console. A command that AdminText marks as
        /// admin-only is refused to a player who is not an admin.</summary>
        private static void OnAdmin(Seat peer, AdminMsg m)
        {
            Log("admin " + Who(peer) + ": " + m.Text);
            var cmd = AdminText.Parse(m.Text);
            // A command that fails to parse is answered with the parse error only; nothing below
            // runs.
            if (cmd.Error != null) { Say(peer.Uid, cmd.Error); return; }

            string user = peer.UserId;
            string refusal = AdminText.AdminOnly(cmd.Kind);
            // A non-null refusal marks the command as admin-only; a non-admin gets it through
            // Done, which logs it and saves nothing.
            if (refusal != null && !peer.IsAdmin) { Done(peer, cmd.Kind, refusal); return; }

            // Kinds without a case do nothing after the parse and the permission check.
            switch (cmd.Kind)
            {
                case AdminKind.Lost:
                    OnLost(peer); return;

                case AdminKind.List:
                    ListRounds(peer); return;

                case AdminKind.Scores:
                    foreach (var line in State.Scores(cmd.Name, user).Split('\n')) Say(peer.Uid, line);
                    return;

                case AdminKind.Create:
                    CreateRound(peer, user, cmd); return;

                case AdminKind.Join:
                    Done(peer, cmd.Kind, JoinRound(peer, user, cmd)); return;

                case AdminKind.Leave:
                    Done(peer, cmd.Kind, LeaveRound(peer, user)); return;

                case AdminKind.Close:
                    CloseRound(peer, user, cmd); return;

                case AdminKind.Tee:
                    Done(peer, cmd.Kind, SetTee(peer, user, cmd, m)); return;

                case AdminKind.Hole:
                    Done(peer, cmd.Kind, SetHole(peer, user, cmd, m)); return;

                case AdminKind.CourseList:
                    ListCourses(peer, user); return;

                case AdminKind.CourseNew:
                    Done(peer, cmd.Kind, NewCourse(peer, user, cmd)); return;

                case AdminKind.CourseEdit:
                    Done(peer, cmd.Kind, EditCourse(peer, user, cmd)); return;

                case AdminKind.CourseRename:
                    Done(peer, cmd.Kind, RenameCourse(peer, cmd)); return;

                case AdminKind.Void:
                    Done(peer, cmd.Kind, VoidCard(peer, cmd)); return;
            }
        }

        private static void Done(Seat peer, AdminKind kind, string err)
        {
            // An error is told and logged with nothing saved; otherwise the state is saved, a
            // non-null result from Save is reported as a failure, and everyone gets a broadcast
            // either way.
            if (err != null) { Say(peer.Uid, err); Log(Who(peer) + " " + kind + ": " + err); return; }
            if (TournamentStore.Save(State, Events) != null) Say(peer.Uid, "saving failed: see the server log");
            Broadcast();
        }

        /// <summary>Completes what is due, then lists the rounds to the player.</summary>
        private static void ListRounds(Seat peer)
        {
            // Rounds due for completion are closed first, each result line announced and followed
            // by its own save, so the list below shows them closed.
            foreach (var line in State.CompleteAll())
            {
                Announce(peer, line, PlayerPos(peer));
                TournamentStore.Save(State, Events);
            }
            foreach (var line in State.List()) Say(peer.Uid, line);
        }

        private static void CreateRound(Seat peer, string user, AdminCommand cmd)
        {
            var mine = State.RoundOf(user);
            // A player holds at most one round; creating another is refused while they are in one.
            if (mine != null) { Done(peer, cmd.Kind, "you are in " + mine.Name + ": finish your round, leave it, or wait for it to close"); return; }

            int courseNumber;
            // A non-null answer is multi-line guidance about the tee, told line by line, and
            // nothing is created.
            string needTee = State.ChooseCourse(PlayerPos(peer).ToV3(), cmd.Course, out courseNumber);
            if (needTee != null)
            {
                foreach (var line in needTee.Split('\n')) Say(peer.Uid, line);
                return;
            }

            string name = cmd.Name;
            // Without a given name, up to 20 random picks are tried until one is unused; after 20
            // taken names the last pick goes to Create as it stands.
            if (name.Length == 0)
            {
                var rnd = new System.Random();
                for (int i = 0; i < 20 && (name.Length == 0 || State.Find(name) != null); i++)
                    name = TournamentNames.Pick(rnd);
            }

            string err = State.Create(user, name, peer.Name, courseNumber, Now);
            if (err == null)
                Announce(peer, "created the scored round " + name + " on " +
                    State.Courses[courseNumber - 1].Name + ": round join " + name, PlayerPos(peer));
            Done(peer, cmd.Kind, err);
        }

        private static string JoinRound(Seat peer, string user, AdminCommand cmd)
        {
            string err = State.Join(user, cmd.Name, peer.Name);
            if (err != null) return err;

            // After a successful Join the player's round is the one just joined, so RoundOf
            // returns it here.
            var t = State.RoundOf(user);
            Announce(peer, "joined " + t.Name, PlayerPos(peer));
            Say(peer.Uid, t.Name + ": throw from tee 1 to start your round", true);
            return null;
        }

        private static string LeaveRound(Seat peer, string user)
        {
            // Read before Leave, while the player still belongs to the round, for its name in the
            // announcement.
            var was = State.RoundOf(user);
            string err = State.Leave(user);
            if (err == null) Announce(peer, "left " + was.Name, PlayerPos(peer));
            return err;
        }

        private static void CloseRound(Seat peer, string user, AdminCommand cmd)
        {
            // First command: the safety check and its confirmation code. Second: the code, and the
            // round closes on a match.
            if (!State.IsCloseCode(user, cmd.Name, Now))
            {
                // The code is a four-digit number from 1000 to 9999, since the upper bound of Next
                // is exclusive; a non-null safety text refuses the request.
                string safety = State.RequestClose(user, cmd.Name, peer.IsAdmin, new System.Random().Next(1000, 10000), Now, out string prompt);
                if (safety != null) { Say(peer.Uid, safety); return; }
                // The code is shown centered to the requester only, to be typed back as the second
                // command.
                Say(peer.Uid, prompt, true);
                return;
            }

            // IsCloseCode has already accepted the text as this player's pending code, so it is
            // parsed as an integer here.
            int n = int.Parse(cmd.Name, CultureInfo.InvariantCulture);
            string err = State.ConfirmClose(user, n, peer.IsAdmin, Now, out string name);
            if (err == null)
            {
                Announce(peer, "closed the scored round " + name, PlayerPos(peer));
                // After closing, every line of the final score table is announced as its own chat
                // line.
                foreach (var line in State.Scores(name, null).Split('\n')) Announce(peer, line, PlayerPos(peer));
            }
            Done(peer, cmd.Kind, err);
        }

        /// <summary>The course a tee or hole command writes to, and the wording when it cannot be
        /// placed.</summary>
        private static string CourseToTag(string user, int number, bool tee, out int course)
        {
            course = 0;
            // Only the picked flag matters here; the course itself comes from EditingOrCreate once
            // the check passes.
            bool picked = Picked(user, out int editing);
            string err = State.TagCourseError(picked, number, tee);
            if (err != null) return err;
            // Runs only after TagCourseError accepted the command, and may create a course when
            // the player picked none.
            course = EditingOrCreate(user);
            return null;
        }

        private static void SayHoleTable(Seat peer, int course)
        {
            // A non-null problem with the course's hole table is told after each tee or hole edit,
            // as a running check.
            string prob = State.HoleTableError(course);
            if (prob != null) Say(peer.Uid, "hole table so far: " + prob);
        }

        private static string SetTee(Seat peer, string user, AdminCommand cmd, AdminMsg m)
        {
            // The client must send at least one floor piece; their union is the tee box.
            if (m.Tees.Count == 0) return "tee: no floor pieces came with the command";
            var box = TeeBox.Union(m.Tees);

            int course;
            string refusal = CourseToTag(user, cmd.Number, true, out course);
            if (refusal != null) return "tee: " + refusal;

            string err = State.SetTee(course, cmd.Number, box);
            if (err != null) return err;

            // Reports the box's width and depth: MinX 0, MaxX 4, MinZ 0 and MaxZ 2 read as 4.0 by
            // 2.0 m.
            Say(peer.Uid, Invariant.F("{0}, hole {1}: tee set ({2:0.0} by {3:0.0} m)",
                State.Courses[course - 1].Name, cmd.Number, box.MaxX - box.MinX, box.MaxZ - box.MinZ));
            SayHoleTable(peer, course);
            return null;
        }

        private static string SetHole(Seat peer, string user, AdminCommand cmd, AdminMsg m)
        {
            if (!m.HasBasket) return "hole: no basket came with the command";
            var b = m.Basket;
            // Only basket designs 1 to 9 are accepted, before any course is chosen or created.
            if (b.Design < 1 || b.Design > BasketDesigns.Count)
                return "hole: no design " + b.Design;

            int course;
            string refusal = CourseToTag(user, cmd.Number, false, out course);
            if (refusal != null) return "hole: " + refusal;

            // The basket id, origin, yaw, design and catch all come from the client's message.
            string err = State.SetBasket(course, cmd.Number, cmd.Par, b.BasketId, b.Origin, b.YawDeg,
                                         b.Design, b.Catch);
            if (err != null) return err;

            // An optional note about the basket id, added after a semicolon in the confirmation.
            string warn = State.SharedNote(course, b.BasketId);
            Say(peer.Uid, string.Format("{0}, hole {1}: basket set, par {2}", State.Courses[course - 1].Name,
                cmd.Number, cmd.Par) + (warn != null ? "; " + warn : ""));
            SayHoleTable(peer, course);
            return null;
        }

        /// <summary>The course list, and to an admin which course disctee writes to right now.</summary>
        private static void ListCourses(Seat peer, string user)
        {
            foreach (var line in State.CourseList()) Say(peer.Uid, line);
            if (peer.IsAdmin)
            {
                // Editing gives 1 without a pick, and the count check skips the line when no
                // course exists.
                int n = Editing(user);
                if (n <= State.Courses.Count) Say(peer.Uid, string.Format("you are editing {0}. {1}", n, State.Courses[n - 1].Name));
            }
        }

        private static string NewCourse(Seat peer, string user, AdminCommand cmd)
        {
            string err = State.AddCourse(cmd.Name, out int number);
            if (err != null) return err;
            // The new course becomes this player's editing course right away.
            _editing[user] = number;
            Say(peer.Uid, string.Format("course {0}. {1} made; disctee and dischole now write to it", number, State.Courses[number - 1].Name));
            return null;
        }

        private static string EditCourse(Seat peer, string user, AdminCommand cmd)
        {
            // Ensures at least one course exists before FindCourse searches by the given name.
            if (State.Courses.Count == 0)
            {
                State.EnsureCourse();
            }
            // FindCourse returns a 1-based number, with 0 for no match.
            int n = State.FindCourse(cmd.Name);
            if (n == 0) return "no course " + cmd.Name + " (course list shows them)";
            _editing[user] = n;
            Say(peer.Uid, string.Format("disctee and dischole now write to {0}. {1}", n, State.Courses[n - 1].Name));
            return null;
        }

        private static string RenameCourse(Seat peer, AdminCommand cmd)
        {
            string err = State.RenameCourse(cmd.Number, cmd.Name);
            // Courses is indexed only when the rename succeeded, so an unknown number never
            // reaches the indexer.
            if (err == null) Say(peer.Uid, string.Format("course {0} is now {1}", cmd.Number, State.Courses[cmd.Number - 1].Name));
            return err;
        }

        private static string VoidCard(Seat peer, AdminCommand cmd)
        {
            Card hit = null;
            // Names are compared ignoring case, and when several playing cards match, the last one
            // in the list is voided.
            foreach (var c in State.Playing())
                if (string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)) hit = c;
            if (hit == null) return "void: no round in play for " + cmd.Name;

            var thrower = Seat.OfUser(hit.UserId);
            // The verdicts go to the thrower's seat when they are online, so their card and
            // messages reach them; otherwise the admin's seat receives them.
            Apply(State.VoidCard(hit.UserId, "voided by " + peer.Name), thrower ?? peer);
            return null;
        }

        // ---------------------------------------------------------------- losing a shield in play

        private static void ForgetWatch()
        {
            // The next tick runs the restart pass again and reads the ZDO table anew.
            _rebaselined = false;
            _characters.Clear();
            _searchedAt.Clear();
            _objects = null;
        }

        /// <summary>The player's shield is gone: the stroke counts and the ball is lost.</summary>
        public static void OnGone(string userId)
        {
            // The peer may be null when the player is offline; Apply then skips per-peer messages
            // and Announce only logs.
            var peer = Seat.OfUser(userId);
            Apply(State.Lost(userId), peer);
        }

        public static void OnSettled(string userId, string shield, V3 point, bool water, V3 lastDry,
                                     bool calibrateOnly = false)
        {
            // May be null; Apply and Announce both accept a null seat.
            var peer = Seat.OfUser(userId);

            // A calibration throw: only where the disc came to rest near the nearest basket is logged.
            if (calibrateOnly)
            {
                // The nearest basket is picked over every course by straight 3D distance from the
                // resting point.
                Hole nearest = null;
                float best = float.MaxValue;
                foreach (var c in State.Courses)
                    foreach (var h in c.Holes.Values)
                        if (h.HasBasket)
                        {
                            float d = (point - h.Origin).Length;
                            if (d < best) { best = d; nearest = h; }
                        }
                if (nearest != null)
                {
                    // Rotating the offset by minus the yaw puts it in the basket's own frame, as
                    // the logged basketSpace coordinates.
                    var l = BasketLayout.RotateY(point - nearest.Origin, -nearest.YawDeg);
                    Log(Invariant.F("calibrate {0} shield {1} at ({2:0.0}, {3:0.0}, {4:0.0}) hole {5} design={6} basketSpace=({7:0.00}, {8:0.00}, {9:0.00}) holds={10}",
                        userId, shield, point.X, point.Y, point.Z, nearest.Number, nearest.Design,
                        l.X, l.Y, l.Z, BasketCatch.Holed(nearest, point)));
                }
                // A calibration settle logs and returns without changing State.
                return;
            }

            string basketLine = "";
            {
                // The basket-space line only enriches the log; it is built when the player has a
                // playing card with a current hole.
                var held = State.RoundOf(userId)?.Cards[userId];
                // The index check keeps Current within the card's holes.
                if (held != null && held.Status == CardStatus.Playing && held.HoleIndex < held.Holes.Count)
                {
                    var h = held.Current;
                    var l = BasketLayout.RotateY(point - h.Origin, -h.YawDeg);
                    basketLine = Invariant.F(" basketSpace=({0:0.00}, {1:0.00}, {2:0.00}) design={3} holds={4}",
                        l.X, l.Y, l.Z, h.Design, BasketCatch.Holed(h, point));
                }
            }

            // lastDry goes along with the water flag for Settle to use when the shield came to
            // rest in water.
            var verdicts = State.Settle(userId, shield, point, water, lastDry, Now);
            string shown = "";
            foreach (var v in verdicts) shown += v.Kind + " ";
            Log(Invariant.F("settle {0} shield {1} at ({2:0.0}, {3:0.0}, {4:0.0}) water={5}{6} -> {7}",
                userId, shield, point.X, point.Y, point.Z, water, basketLine, shown.Length > 0 ? shown.Trim() : "lie"));
            Apply(verdicts, peer);

            // No verdict: the new lie is still worth saving.
            if (verdicts.Count == 0)
            {
                // No verdict still means a new lie, so the state is saved and broadcast anyway.
                TournamentStore.Save(State, Events);
                Broadcast();
            }
        }

        /// <summary>Every two seconds, for each round in play: the shield's position, or an absence
        /// when there is no shield, and where the player stands. Also the boot's re-baseline, once.</summary>
        private static void OnTick()
        {
            // Runs once per boot, before the normal watch on the same tick.
            if (!_rebaselined)
            {
                _rebaselined = true;
                // What changed while the server was down: the rounds are re-baselined, and what
                // is complete is logged and saved now.
                State.Rebaseline(ShieldPos);
                // Each completed round's line is logged, stamped into Events and saved one by one.
                foreach (var line in State.CompleteAll())
                {
                    Log(line);
                    Events.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line);
                    TournamentStore.Save(State, Events);
                }
                // A throw that was open at shutdown: where its shield is now is where it settled; a
                // shield that cannot be found anywhere is lost.
                foreach (var card in State.Playing())
                    if (card.ThrowOpen)
                    {
                        // Prefers the recorded shield when its ZDO is loaded; otherwise searches
                        // by player id at any distance from the lie; with no player id there is no
                        // shield.
                        string shield = ShieldPos(card.Shield).HasValue ? card.Shield
                            : card.PlayerId != 0 ? FindShield(card.PlayerId, card.Lie, float.MaxValue) : null;
                        V3? pos = shield == null ? null : ShieldPos(shield);
                        if (pos.HasValue)
                        {
                            Log(Invariant.F("open throw of {0} after the restart: shield {1} at ({2:0.0}, {3:0.0}, {4:0.0})",
                                card.Name, shield, pos.Value.X, pos.Value.Y, pos.Value.Z));
                            // A shield found by the search replaces the card's recorded id before
                            // the settle.
                            if (shield != card.Shield) State.Relocate(card.UserId, shield);
                            // The shield's present position counts as where it settled, and that
                            // same point is also passed as the last dry spot.
                            OnSettled(card.UserId, shield, pos.Value, ShieldSampler.IsWater(UnityV3.ToUnity(pos.Value)), pos.Value);
                        }
                        else
                        {
                            Log("open throw of " + card.Name + " after the restart: shield not found, lost");
                            // No shield anywhere: the throw is scored as a lost shield.
                            OnGone(card.UserId);
                        }
                    }
            }

            foreach (var card in State.Playing())
            {
                var peer = Seat.OfUser(card.UserId);

                V3? playerAt = null;
                // Stays 1 unless the character is found dead or out of health, or has respawned
                // during an open hole.
                float health = 1f;   // 0 while the player is dead or has respawned
                if (peer != null && peer.Character != ZDOID.None)
                {
                    var z = ZDOMan.instance.GetZDO(peer.Character);
                    if (z != null)
                    {
                        playerAt = z.GetPosition().ToV3();
                        // A missing health value reads as 1, so only a dead flag or a stored
                        // health at or below zero sets it.
                        if (z.GetBool(ZDOVars.s_dead, false) || z.GetFloat(ZDOVars.s_health, 1f) <= 0f) health = 0f;
                    }
                }

                // A shield the server cannot find is searched for by its thrower id within 3 m of
                // the lie, at most once per player every SearchEverySec seconds.
                V3? shieldAt = ShieldPos(card.Shield);
                // The search only runs for a card that has a lie, no throw open, no shield in
                // hand, a known player id and an online player.
                if (shieldAt == null && card.HasLie && !card.ThrowOpen && !card.InHand && !card.NoShield
                    && card.PlayerId != 0 && peer != null)
                {
                    // A player never searched reads as -1e9, so the first search runs at once;
                    // after a search at 100 s, the next waits until past 120 s.
                    if (Now - (_searchedAt.TryGetValue(card.UserId, out double done) ? done : -1e9) > SearchEverySec)
                    {
                        _searchedAt[card.UserId] = Now;
                        // The 3 m radius is measured on the ground plane around the lie.
                        string found = FindShield(card.PlayerId, card.Lie, 3f);
                        if (found != null)
                        {
                            Log("relocated " + card.Name + "'s shield " + card.Shield + " -> " + found + " near the lie");
                            State.Relocate(card.UserId, found);
                            shieldAt = ShieldPos(found);
                        }
                    }
                }

                if (peer != null && peer.Character != ZDOID.None)
                {
                    // A character id different from the last tick means a respawn; during an open
                    // hole it counts as no health to play on.
                    if (_characters.TryGetValue(peer.Uid, out var was) && was != peer.Character && card.HoleOpen)
                        health = 0f;
                    // Recorded every tick, so a respawn is seen only on the first tick after it.
                    _characters[peer.Uid] = peer.Character;
                }

                // The lie before Watch, compared after it; a move of 0.01 or less with no verdicts
                // is neither saved nor broadcast.
                var before = card.Lie;
                var verdicts = State.Watch(card.UserId, shieldAt, playerAt, health, Now);
                // Verdicts are applied to the seat, which may be null when the player is offline.
                if (verdicts.Count > 0) Apply(verdicts, peer);
                else if (card.HasLie && (card.Lie - before).Length > 0.01f)
                {
                    // The lie moved without a verdict: saved and sent only on a change.
                    TournamentStore.Save(State, Events);
                    Broadcast();
                }
            }
        }

        /// <summary>One pass over the loaded ZDOs: the shield belonging to this player within the
        /// radius of a point, measured on the ground plane.</summary>
        private static string FindShield(long playerId, V3 near, float radius)
        {
            try
            {
                // The engine's ZDO table is read by reflection once and cached; a failed read
                // leaves it null and is tried again on the next search.
                if (_objects == null)
                    _objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID")
                        ?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
                if (_objects == null) return null;

                int thrower = ShieldZdo.ThrowerHash;
                // Returns the first matching ZDO in the table's order, not the nearest one inside
                // the radius.
                foreach (var kv in _objects)
                {
                    var z = kv.Value;
                    if (z == null || z.GetLong(thrower, 0) != playerId) continue;
                    var p = z.GetPosition();
                    // Height is ignored: only the x and z offsets count, so a radius of
                    // float.MaxValue accepts any shield of that player.
                    if (new V3(p.x - near.X, 0, p.z - near.Z).Length <= radius) return ShieldZdo.Id(z.m_uid);
                }
            }
            catch (Exception e) { Log("shield search failed: " + e.Message); }
            return null;
        }

        private static V3? ShieldPos(string shield)
        {
            // Null when the id does not parse or its ZDO is not loaded on the server.
            if (!ShieldZdo.TryParseId(shield, out var id)) return null;
            var z = ZDOMan.instance.GetZDO(id);
            return z != null ? z.GetPosition().ToV3() : null;
        }
    }
}
