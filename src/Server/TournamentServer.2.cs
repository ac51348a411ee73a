using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;
using Event = ShieldGolf.Core.Event;
using Logger = UnityEngine.Debug;

namespace ShieldGolf.Server
{
    // Runs only where ZNet is the server: it holds the tournament state and judges throws.
    public static class TournamentServer
    {
        public static Tournament State = new Tournament();
        public static readonly List<string> Events = new List<string>();

        // Peers running the mod, and the version each one reported in its hello.
        public static readonly Dictionary<long, string> Modded = new Dictionary<long, string>();
        private static readonly Dictionary<long, ZDOID> _characters = new Dictionary<long, ZDOID>();

        // When each player's missing shield was last searched for, so the search
        // runs at most once per interval.
        private static readonly Dictionary<string, double> _searchedAt = new Dictionary<string, double>();
        private const double SearchEverySec = 20;

        private static bool _installed;
        private static ZRoutedRpc _bootedOn;
        private const float ShieldZdoWaitSec = 3f;

        public static void Install(Harmony harmony)
        {
            if (_installed) return;
            _installed = true;
            harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Awake)),
                postfix: new HarmonyMethod(typeof(TournamentServer), nameof(OnZNetAwake)));
            RoutedGuard.Install(harmony);
        }

        public static void Log(string line)
        {
            Logger.Log("[ShieldGolf] tournament: " + line);            // the log file
            Plugin.Log.LogMessage("tournament: " + line);
        }

        private static void OnZNetAwake(ZNet __instance)
        {
            try
            {
                // Clients also run ZNet.Awake, and they return here without starting the boot.
                if (__instance == null || !ZNet.instance.IsServer()) return;
                __instance.StartCoroutine(Boot(__instance));
            }
            catch (Exception e) { Plugin.Log.LogError("[ShieldGolf] tournament: server hook failed: " + e); }
        }

        // Waits for the routed RPC system, then loads the saved state and registers
        // the handlers; a failure is logged and stops the boot.
        private static System.Collections.IEnumerator Boot(ZNet znet)
        {
            while (ZRoutedRpc.instance == null) yield return null;
            // The instance is checked only after the wait. A second ZNet.Awake on the same routed
            // RPCs therefore cannot register the handlers twice or start a second clock, even when
            // two boots were waiting at the same time; a new world's new instance boots afresh.
            if (_bootedOn == ZRoutedRpc.instance) yield break;
            _bootedOn = ZRoutedRpc.instance;
            // A new world starts from its own file: no events of the last one, a first tick that
            // rebaselines, and a shield search in the new ZDOMan's table.
            Events.Clear();
            _rebaselined = false;
            _objects = null;
            try
            {
                State = TournamentStore.Load(out List<string> events);
                Events.AddRange(events);
                var rpc = ZRoutedRpc.instance;
                rpc.Register<ZPackage>("SG1_Hello", (sender, pkg) => OnHello(sender, pkg));
                rpc.Register<ZPackage>("SG1_Throw", (sender, pkg) => OnThrow(sender, pkg));
                rpc.Register<ZPackage>("SG1_Pickup", (sender, pkg) => OnPickup(sender, pkg));
                rpc.Register<ZPackage>("SG1_Lost", (sender, pkg) => OnLost(sender, pkg));
                rpc.Register<ZPackage>("SG1_TapIn", (sender, pkg) => OnTapIn(sender, pkg));
                rpc.Register<ZPackage>("SG1_Admin", (sender, pkg) => OnAdmin(sender, pkg));
                Log($"server ready, {State.Holes.Count} holes, {State.Open().Count} open tournament(s), {State.Playing().Count} rounds in play");
                // The loaded state is written back at once, so the save file matches what this
                // session starts from.
                TournamentStore.Save(State, Events);
            }
            catch (Exception e) { Plugin.Log.LogError("[ShieldGolf] tournament: boot failed: " + e); yield break; }
            // The clock starts only after a boot that succeeded. A failed boot returns inside the
            // catch, so no tick ever runs.
            znet.StartCoroutine(Tick());
        }

        // A failing tick is logged and the clock keeps running; the catch sits
        // inside the loop so one bad tick does not end the coroutine.
        private static System.Collections.IEnumerator Tick()
        {
            var wait = new WaitForSeconds(2);
            while (true)
            {
                yield return wait;
                try { OnTick(); }
                catch (Exception e) { Plugin.Log.LogError("[ShieldGolf] tournament: tick failed: " + e); }
            }
        }

        // ---- Identity ---------------------------------------------------------

        // A player is known by their socket's host name.
        public static string UserId(ZNetPeer p)
        {
            if (p == null) return "";
            // A peer without a socket gets an empty id, the same as a null peer.
            string key = p.m_socket?.GetHostName() ?? "";
            return key;
        }

        // ---- Sending ----------------------------------------------------------

        public static StateMsg StateFor(ZNetPeer peer)
        {
            var state = new StateMsg { ServerVersion = "2.2.6" };
            state.Holes.AddRange(State.Holes.Values);
            Event mine = State.EventOf(UserId(peer));
            // The event found for this player is expected to hold a round under the same id,
            // because the indexer throws otherwise.
            if (mine != null) { state.Tournament = mine.Name; state.Mine = mine.Rounds[UserId(peer)]; }
            return state;
        }

        public static void PushState(ZNetPeer peer)
        {
            // A peer that is not ready receives nothing. The next Broadcast or hello sends it the
            // state again.
            if (peer == null || !peer.IsReady()) return;
            var pkg = new ZPacket();
            StateFor(peer).Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "SG1_State", pkg.Pkg);
        }

        public static void Broadcast()
        {
            // A peer that has left keeps its Modded entry until here: prune it
            // instead of sending to a peer that no longer exists.
            foreach (long uid in new List<long>(Modded.Keys))
            {
                var peer = Peer(uid);
                // The keys are copied first, because entries are removed while looping.
                if (peer == null) Modded.Remove(uid); else PushState(peer);
            }
        }

        // One public line, posted as the player: mod peers get it as a say message,
        // and everyone gets it as an ordinary chat message under the player's name.
        public static void Announce(ZNetPeer speaker, string text, Vector3 at, bool center = false)
        {
            if (speaker == null)
            {
                // A player's hole ended while they were offline. There is nobody to
                // post as, and the event must not be dropped - the log keeps it.
                Events.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " (offline) " + text);
                // Offline lines still go to the event record so that the saved log keeps them.
                Log("(player offline) " + text);
                return;
            }
            var rpc = ZRoutedRpc.instance;
            var pkg = new ZPacket();
            new SayMsg { Text = speaker.m_playerName + ": " + text, Center = center }.Write(pkg);

            // The chat message carries the speaker's user info, taken from the
            // player list entry of their character.
            UserInfo info = null;
            foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                if (pi.m_characterID == speaker.m_characterID && speaker.m_characterID != ZDOID.None)
                    info = new UserInfo { Name = pi.m_userInfo.m_displayName, UserId = pi.m_userInfo.m_id };

            // Without the info no chat message is sent, so only mod peers get the line.
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (!p.IsReady()) continue;
                if (Modded.ContainsKey(p.m_uid)) rpc.InvokeRoutedRPC(p.m_uid, "SG1_Say", pkg.Pkg);
                // The chat message is sent from the given position with message type 1, under the
                // speaker's user info.
                if (info != null) rpc.InvokeRoutedRPC(p.m_uid, "ChatMessage", at, 1, info, text);
            }
            string line = speaker.m_playerName + ": " + text;
            Events.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " " + line);
            Log(line + (info == null ? " (no player info: mod peers only)" : ""));
        }

        private static ZNetPeer Peer(long sender) => ZNet.instance.GetPeer(sender);

        private static ZNetPeer PeerOf(string userId)
        {
            foreach (var p in ZNet.instance.GetPeers()) if (UserId(p) == userId) return p;
            return null;
        }

        private static string Who(ZNetPeer p) => p != null ? $"{p.m_playerName} ({p.m_socket.GetHostName()})" : "?";

        // One line to a single peer's mod.
        public static void Say(long uid, string text, bool center = false)
        {
            var pkg = new ZPacket();
            new SayMsg { Text = text, Center = center }.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "SG1_Say", pkg.Pkg);
        }

        // ZNet.ListContainsId is private and its signature differs between versions,
        // so call it by reflection; the admin list is the field behind it.
        private static bool IsAdmin(ZNetPeer peer)
        {
            if (peer == null) return false;
            try
            {
                // Match by the player's user id first, with no private method involved.
                foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                    if (pi.m_characterID == peer.m_characterID && peer.m_characterID != ZDOID.None
                        && ZNet.instance.PlayerIsAdmin(pi.m_userInfo.m_id)) return true;
                // The fallback checks the admin list by the peer's host name when no player-list
                // entry matched.
                var list = AccessTools.Method(typeof(ZNet), "ListContainsId");
                object admins = AccessTools.Field(typeof(ZNet), "m_adminList")?.GetValue(ZNet.instance);
                if (list != null && admins != null)
                    return (bool)list.Invoke(ZNet.instance, new[] { admins, peer.m_socket.GetHostName() });
            }
            catch (Exception e) { Log("admin check failed: " + e.Message); }
            return false;
        }

        // ---- Judging ----------------------------------------------------------

        internal static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        // The position of the player's own character, or their reference position
        // when the character's ZDO is not known.
        private static Vector3 PlayerPos(ZNetPeer peer)
        {
            if (peer == null || peer.m_characterID == ZDOID.None) return Vector3.zero;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo?.GetPosition() ?? peer.m_refPos;
        }

        // The id travels as "userId:uid"; anything else is refused.
        public static bool TryParseId(string shield, out ZDOID id)
        {
            id = ZDOID.None;
            if (string.IsNullOrEmpty(shield)) return false;
            int colon = shield.LastIndexOf(':');
            // A colon at index 0 or no colon at all is refused. LastIndexOf lets a negative user
            // part such as "-12:7" parse to user -12 and uid 7.
            if (colon <= 0) return false;
            if (!long.TryParse(shield.Substring(0, colon), out long user) ||
                !uint.TryParse(shield.Substring(colon + 1), out uint uid)) return false;
            id = new ZDOID(user, uid);
            return true;
        }

        public static void Apply(List<Verdict> verdicts, ZNetPeer peer)
        {
            bool changed = false, finished = false;
            // Finished is found before any verdict is applied. That way a Card verdict earlier in
            // the list already knows whether this hole ended the round.
            foreach (Verdict v in verdicts) if (v.Kind == VerdictKind.Finished) finished = true;
            foreach (Verdict v in verdicts)
                switch (v.Kind)
                {
                    case VerdictKind.Card:
                        // The public line says what happened; the player's mod also gets
                        // the card for the hole just played.
                        Announce(peer, v.Text, PlayerPos(peer));
                        Round mine = State.LastRound(v.UserId, out _);
                        if (peer != null && mine != null)
                        {
                            List<int> pars = mine.Pars();
                            int last = mine.Card.Count - 1;
                            var pkg = new ZPacket();
                            new CardMsg {
                                // If the card is longer than the hole list, the hole number falls
                                // back to its position. For example, a fifth entry with four holes
                                // reads as hole 5.
                                Hole = last < mine.Holes.Count ? mine.Holes[last].Number : last + 1,
                                Strokes = last >= 0 ? mine.Card[last] : 0,
                                Par = last < pars.Count ? pars[last] : 3,
                                Total = Scorecard.Total(mine.Card),
                                ToPar = Scorecard.ToPar(mine.Card, pars),
                                Finished = finished,
                            }.Write(pkg);
                            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "SG1_Card", pkg.Pkg);
                        }
                        changed = true;
                        break;
                    case VerdictKind.Finished:
                    {
                        Announce(peer, v.Text, PlayerPos(peer));

                        // The finished card goes to the player directly.
                        string card = State.FinishText(v.UserId);
                        if (peer != null && card != null) Say(peer.m_uid, card, center: true);

                        // When that round closed the event, the winner is announced and
                        // every player's mod gets the scoreboard.
                        State.LastRound(v.UserId, out Event ev);
                        // Complete returns null unless the event has just finished. Only then are
                        // the winner line and the scoreboard sent.
                        string won = State.Complete(ev);
                        if (won != null)
                        {
                            Announce(peer, won, PlayerPos(peer));
                            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                                if (p.IsReady() && Modded.ContainsKey(p.m_uid)) Say(p.m_uid, won, center: true);
                            foreach (string line in State.Scores(ev.Name, null).Split('\n'))
                                foreach (ZNetPeer p in ZNet.instance.GetPeers())
                                    if (p.IsReady() && Modded.ContainsKey(p.m_uid)) Say(p.m_uid, line);
                        }
                        changed = true;
                        break;
                    }
                    case VerdictKind.Casual:
                        // Only the thrower hears about a casual throw.
                        if (peer != null) Say(peer.m_uid, v.Text.StartsWith("casual throw") ? v.Text : "casual throw: " + v.Text);
                        Log(Who(peer) + " casual: " + v.Text);
                        break;
                    case VerdictKind.Say:
                        if (peer != null) Say(peer.m_uid, v.Text);    // a quiet scoring answer
                        Log(Who(peer) + ": " + v.Text);
                        break;
                    case VerdictKind.Fault:
                        if (peer != null) Say(peer.m_uid, v.Text, center: true);
                        Log(Who(peer) + " fault: " + v.Text);
                        changed = true;
                        break;
                    case VerdictKind.Stroke:
                        // A stroke is a personal line only; no public say here.
                        if (peer != null) Say(peer.m_uid, v.Text);
                        Log(Who(peer) + " " + v.Text);
                        changed = true;
                        break;
                    default:
                        Announce(peer, v.Text, PlayerPos(peer), center: true);
                        changed = true;
                        break;
                }
            // All verdicts in the batch are applied first, then saved and broadcast once rather
            // than once per verdict.
            if (changed) { TournamentStore.Save(State, Events); Broadcast(); }
        }

        // ---- RPC handlers -------------------------------------------------------

        private static void OnHello(long sender, ZPackage pkg)
        {
            try
            {
                var hello = HelloMsg.Read(new ZPacket(pkg));
                Modded[sender] = hello.Version;
                Log("hello from " + Who(Peer(sender)) + " " + hello.Version);
                PushState(Peer(sender));
            }
            catch (Exception e) { Log("hello from " + Who(Peer(sender)) + " refused: " + e.Message); }
        }

        private static void OnThrow(long sender, ZPackage pkg)
        {
            try
            {
                var msg = ThrowMsg.Read(new ZPacket(pkg));
                ZNetPeer peer = Peer(sender);
                if (peer == null || peer.m_characterID == ZDOID.None) return;

                if (!TryParseId(msg.Shield, out ZDOID id))
                { Log("throw " + Who(peer) + ": bad shield id " + msg.Shield); return; }

                ZDO thrower = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (thrower == null) { Log("throw " + Who(peer) + ": no character ZDO"); return; }
                // The thrower's position and player id are taken now, when the message arrives.
                // The judging below waits, and by then the player may have moved.
                ZNet.instance.StartCoroutine(JudgeThrow(peer, msg.Shield, id, thrower.GetPosition(),
                    thrower.GetLong(ZDOVars.s_playerID, 0)));
            }
            catch (Exception e) { Log("throw from " + Who(Peer(sender)) + " refused: " + e.Message); }
        }

        // The shield's ZDO may not have reached the server yet when the throw
        // message arrives, so wait for it, but no longer than ShieldZdoWaitSec.
        private static System.Collections.IEnumerator JudgeThrow(
            ZNetPeer peer, string shieldId, ZDOID id, Vector3 at, long mine)
        {
            double started = Now;
            ZDO shield = null;
            // The ZDO is polled every 0.1 s, so at most about 30 polls fit in the 3 s limit.
            while ((shield = ZDOMan.instance.GetZDO(id)) == null && Now - started < ShieldZdoWaitSec)
                yield return new WaitForSeconds(0.1f);

            // A shield that never showed up, or that was thrown by someone else,
            // is not judged.
            long shieldPlayer = shield?.GetLong(TournamentClient.ThrowerHash, 0) ?? 0;
            // The thrower hash on the shield's ZDO must equal the player id read from the
            // thrower's character. A shield carrying another player's id is not scored for this
            // peer.
            if (shield == null || shieldPlayer != mine)
            {
                Log($"throw {Who(peer)} shield {shieldId}: not their shield " +
                    $"(thrower {shieldPlayer}, player {mine})" +
                    (shield == null ? ", no ZDO after " + ShieldZdoWaitSec + " s" : ""));
                yield break;
            }
            try
            {
                var msg = new ThrowMsg { Shield = shieldId };
                string userId = UserId(peer);
                // The throw is judged at the position captured when the message arrived, not where
                // the player stands after the wait.
                List<Verdict> verdicts = State.Throw(userId, peer.m_playerName, at.ToV3(), msg.Shield, Now, mine);
                string say = "";
                foreach (Verdict v in verdicts) say += v.Kind + " ";
                Log($"throw {Who(peer)} shield {msg.Shield} at {at:F1} gap={State.LastGap:0.00} -> {say.Trim()}");
                Apply(verdicts, peer);

                // A throw the scorer judged (started a round or banked a stroke) wants
                // its shield followed to rest; a casual or refused one does not.
                bool judged = false;
                foreach (Verdict v in verdicts)
                    if (v.Kind == VerdictKind.Started || v.Kind == VerdictKind.Stroke) judged = true;
                if (judged)
                    ZNet.instance.StartCoroutine(ShieldSampler.Run(userId, msg.Shield, id, started, at));
                else if (Plugin.Calibrating != null && Plugin.Calibrating.Value)
                    ZNet.instance.StartCoroutine(ShieldSampler.Run(userId, msg.Shield, id, started, at, calibrateOnly: true));
            }
            catch (Exception e) { Plugin.Log.LogError("[ShieldGolf] tournament: judging a throw failed: " + e); }
        }

        private static void OnPickup(long sender, ZPackage pkg)
        {
            try
            {
                var msg = PickupMsg.Read(new ZPacket(pkg));
                ZNetPeer peer = Peer(sender);
                Log("pickup " + Who(peer) + " shield " + msg.Shield);
                Apply(State.Pickup(UserId(peer), msg.Shield, Now), peer);
                PushState(peer);
            }
            catch (Exception e) { Log("pickup from " + Who(Peer(sender)) + " refused: " + e.Message); }
        }

        // A tap-in is judged where the player stands, not where the shield is.
        private static void OnTapIn(long sender, ZPackage pkg)
        {
            try
            {
                TapInMsg.Read(new ZPacket(pkg));
                ZNetPeer peer = Peer(sender);
                if (peer == null) return;
                Vector3 at = PlayerPos(peer);
                Log($"tap-in {Who(peer)} at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0})");
                Apply(State.TapIn(UserId(peer), at.ToV3(), Now), peer);
            }
            catch (Exception e) { Log("tap-in from " + Who(Peer(sender)) + " refused: " + e.Message); }
        }

        private static void OnLost(long sender, ZPackage pkg)
        {
            try
            {
                LostMsg.Read(new ZPacket(pkg));
                ZNetPeer peer = Peer(sender);
                Log("lost " + Who(peer));
                Apply(State.Lost(UserId(peer)), peer);
            }
            catch (Exception e) { Log("lost from " + Who(Peer(sender)) + " refused: " + e.Message); }
        }

        private static void OnAdmin(long sender, ZPackage pkg)
        {
            try
            {
                var msg = AdminMsg.Read(new ZPacket(pkg));
                ZNetPeer peer = Peer(sender);
                Log($"admin {Who(peer)}: {msg.Text}");
                AdminCommand cmd = AdminText.Parse(msg.Text);
                if (cmd.Error != null) { Say(sender, cmd.Error); return; }

                string userId = UserId(peer);
                string refusal = null;

                bool notable = true;
                switch (cmd.Kind)
                {
                    case AdminKind.Lost:
                        Apply(State.Lost(userId), peer);
                        // Returning here skips the save and broadcast at the end of the method,
                        // because Apply has already done both.
                        return;   // Apply does the public line and the save

                    // Events that have completed are announced before the list is sent.
                    case AdminKind.List:
                        foreach (string won in State.CompleteAll())
                        {
                            Announce(peer, won, PlayerPos(peer));
                            // Each completed event is saved as soon as it is announced. A failure
                            // on a later one then does not lose the earlier announcement.
                            TournamentStore.Save(State, Events);
                        }
                        foreach (string line in State.List()) Say(sender, line);
                        return;

                    case AdminKind.Scores:
                        foreach (string line in State.Scores(cmd.Name, userId).Split('\n'))
                            Say(sender, line);
                        return;

                    case AdminKind.Create:
                    {
                        // Without a name of their own, pick a generated one not yet in use.
                        string name = cmd.Name;
                        // An empty name means the command gave none.
                        if (name.Length == 0)
                        {
                            var rng = new System.Random();
                            // There are at most 20 draws. If every draw is already in use, the
                            // last one is passed on and Create decides whether to refuse it.
                            for (int t = 0; t < 20 && (name.Length == 0 || State.Find(name) != null); t++)
                                name = TournamentNames.Pick(rng);
                        }
                        refusal = State.Create(name, userId, peer.m_playerName, Now);
                        if (refusal == null)
                            Announce(peer, "created the scored round " + name + ": round join " + name,
                                     PlayerPos(peer));
                        break;
                    }

                    case AdminKind.Join:
                        refusal = State.Join(userId, cmd.Name, peer.m_playerName);
                        if (refusal == null)
                        {
                            Event joined = State.EventOf(userId);
                            Announce(peer, "joined " + joined.Name, PlayerPos(peer));
                            // Only the joiner gets the centred start hint.
                            Say(sender, joined.Name + ": throw from tee 1 to start your round", center: true);
                        }
                        break;

                    case AdminKind.Leave:
                    {
                        Event was = State.EventOf(userId);
                        refusal = State.Leave(userId);
                        // was is read before Leave, since afterwards the player has no event.
                        if (refusal == null) Announce(peer, "left " + was.Name, PlayerPos(peer));
                        break;
                    }

                    case AdminKind.Close:
                        if (State.IsCloseCode(userId, cmd.Name, Now))
                        {
                            // The confirmation code closes the event; the one among the
                            // open events that is now closed is the one announced.
                            string cname = null;
                            // IsCloseCode has already accepted cmd.Name as a code. If the text is
                            // not an integer, Parse throws and the outer catch refuses the
                            // command.
                            int code = int.Parse(cmd.Name, System.Globalization.CultureInfo.InvariantCulture);
                            // The open list is taken before the close is confirmed. The event in
                            // it that reads Closed afterwards is the one this code closed.
                            List<Event> open = State.Open();
                            refusal = State.ConfirmClose(userId, code, Now, IsAdmin(peer));
                            if (refusal == null)
                            {
                                foreach (Event e in open) if (e.Closed) cname = e.Name;
                                Announce(peer, "closed the scored round " + cname, PlayerPos(peer));
                                foreach (string line in State.Scores(cname, null).Split('\n'))
                                    Announce(peer, line, PlayerPos(peer));
                            }
                        }
                        else
                        {
                            // Next(1000, 10000) excludes its upper bound, so the code always has
                            // four digits, from 1000 to 9999.
                            string prompt = State.RequestClose(userId, cmd.Name, IsAdmin(peer), Now, new System.Random().Next(1000, 10000));
                            // The prompt or the refusal belongs to the player who asked;
                            // only an actual close is on the public record.
                            Say(sender, prompt, center: prompt.StartsWith("Close "));
                            notable = false;
                        }
                        break;

                    case AdminKind.Tee:
                        if (!IsAdmin(peer)) refusal = "tees are set by admins (adminlist.txt)";
                        else if (msg.Tees.Count == 0) refusal = "tee: no floor pieces came with the command";
                        else
                        {
                            TeeBox laid = TeeBox.Union(msg.Tees);
                            refusal = State.SetTee(cmd.Number, laid);
                            if (refusal == null)
                                Say(sender, $"hole {cmd.Number}: tee set ({laid.MaxX - laid.MinX:0.0} by {laid.MaxZ - laid.MinZ:0.0} m)");
                        }
                        break;

                    case AdminKind.Hole:
                        if (!IsAdmin(peer)) refusal = "baskets are set by admins (adminlist.txt)";
                        else if (!msg.HasBasket) refusal = "hole: no basket came with the command";
                        else if (msg.Basket.Design < 1 || msg.Basket.Design >= BasketCatch.Calibrated.Length)
                            refusal = $"hole: no design {msg.Basket.Design}";
                        else if (!BasketCatch.Calibrated[msg.Basket.Design] &&
                                 (Plugin.Calibrating == null || !Plugin.Calibrating.Value))
                            // An uncalibrated design is only accepted while calibrating.
                            refusal = $"hole: design {msg.Basket.Design} is not calibrated for scoring " +
                                      "([tournament] calibrating = true lets it through to log rest positions)";
                        else
                        {
                            refusal = State.SetBasket(cmd.Number, cmd.Par, msg.Basket.BasketId,
                                                      msg.Basket.Origin, msg.Basket.YawDeg, msg.Basket.Design, msg.Basket.Catch);
                            if (refusal == null) Say(sender, $"hole {cmd.Number}: basket set, par {cmd.Par}");
                        }
                        break;

                    case AdminKind.Void:
                    {
                        // An admin can void the round in play of the named player.
                        if (!IsAdmin(peer)) { refusal = "void is for admins (adminlist.txt)"; break; }
                        Round victim = null;
                        foreach (Round r in State.Playing())
                            if (string.Equals(r.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)) victim = r;
                        if (victim == null) { refusal = "void: no round in play for " + cmd.Name; break; }
                        ZNetPeer affected = PeerOf(victim.UserId);
                        // When the voided player is offline, the lines go through the admin's
                        // peer. Announce would otherwise only log them.
                        Apply(State.VoidRound(victim.UserId, "voided by " + peer.m_playerName), affected ?? peer);
                        break;
                    }

                    default:
                        notable = false;
                        break;
                }

                if (refusal != null)
                {
                    Say(sender, refusal);
                    Log($"{Who(peer)} {cmd.Kind}: {refusal}");
                }
                else if (notable)
                {
                    // After a tee or basket edit the admin is told what the hole table still lacks.
                    string table = State.HoleTableError();
                    // The hole table is reported only after tee and basket edits, even though
                    // every notable command is saved.
                    if (table != null && (cmd.Kind == AdminKind.Tee || cmd.Kind == AdminKind.Hole))
                        Say(sender, "hole table so far: " + table);

                    TournamentStore.Save(State, Events);
                    Broadcast();
                }
            }
            catch (Exception e) { Log("admin from " + Who(Peer(sender)) + " refused: " + e.Message); }
        }

        public static void OnGone(string userId)
        {
            ZNetPeer peer = PeerOf(userId);
            Apply(State.Lost(userId), peer);
        }

        public static void OnSettled(string userId, string shield, V3 point, bool water, V3 lastDry,
                                     bool calibrateOnly = false)
        {
            ZNetPeer peer = PeerOf(userId);

            // Calibrating: nothing is judged, the rest position is logged relative
            // to the nearest basket.
            if (calibrateOnly)
            {
                Hole near = null; float best = float.MaxValue;
                foreach (Hole h in State.Holes.Values)
                    if (h.HasBasket)
                    {
                        // The nearest basket is chosen by full 3D distance between the rest point
                        // and the basket origin.
                        float d = (point - h.Origin).Length;
                        if (d < best) { best = d; near = h; }
                    }
                if (near != null)
                {
                    // Rotating by the negative yaw turns the offset into the basket's own frame.
                    // The logged position is then comparable across baskets placed at different
                    // angles.
                    V3 rel = BasketLayout.RotateY(point - near.Origin, -near.YawDeg);
                    Log($"calibrate {userId} shield {shield} at ({point.X:0.0}, {point.Y:0.0}, {point.Z:0.0}) " +
                        $"hole {near.Number} design={near.Design} " +
                        $"basketSpace=({rel.X:0.00}, {rel.Y:0.00}, {rel.Z:0.00}) holds={BasketCatch.Holed(near, point)}");
                }
                return;
            }

            // The log line describes the rest position against the round's own basket.
            Round mine = State.EventOf(userId)?.Rounds[userId];
            string trail = "";
            if (mine != null && mine.Status == RoundStatus.Playing && mine.HoleIndex < mine.Holes.Count)
            {
                Hole h = mine.Current;
                V3 relCand = BasketLayout.RotateY(point - h.Origin, -h.YawDeg);
                trail = $" basketSpace=({relCand.X:0.00}, {relCand.Y:0.00}, {relCand.Z:0.00})" +
                        $" design={h.Design} holds={BasketCatch.Holed(h, point)}";
            }

            List<Verdict> verdicts = State.Settle(userId, shield, point, water, lastDry, Now);
            string said = "";
            foreach (Verdict v in verdicts) said += v.Kind + " ";
            Log($"settle {userId} shield {shield} at ({point.X:0.0}, {point.Y:0.0}, {point.Z:0.0}) water={water}{trail} -> {(said.Length > 0 ? said.Trim() : "lie")}");
            Apply(verdicts, peer);

            // A settle without verdicts still moved the lie, so save it and send it.
            if (verdicts.Count == 0) { TournamentStore.Save(State, Events); Broadcast(); }
        }

        // ---- The clock ------------------------------------------------------------

        private static bool _rebaselined;

        // ZDOMan's object table, read by reflection, for finding a player's shield
        // by its thrower.
        private static Dictionary<ZDOID, ZDO> _objects;

        private static void OnTick()
        {
            // The first tick refreshes every player's lie and completes events that
            // ended while the server was down.
            if (!_rebaselined)
            {
                _rebaselined = true;
                // The first tick passes the live shield lookup, so lies saved before a restart are
                // checked against where the shields are now.
                State.Rebaseline(Now, ShieldPos);
                foreach (string line in State.CompleteAll())   // an event that closed while nobody was playing
                {
                    Log(line);
                    Events.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " " + line);
                    TournamentStore.Save(State, Events);
                }

                // A throw still open after a restart is settled where its shield now
                // lies, or counted lost when the shield cannot be found.
                foreach (Round r in State.Playing())
                    if (r.ThrowOpen)
                    {
                        // After a restart the search has no radius limit. A shield that took a new
                        // id anywhere in the loaded world can still be matched to its thrower.
                        string id = ShieldPos(r.Shield) != null ? r.Shield
                            : (r.PlayerId != 0 ? FindShield(r.PlayerId, r.Lie, float.MaxValue) : null);
                        V3? at = id != null ? ShieldPos(id) : null;
                        if (at != null)
                        {
                            Log($"open throw of {r.Name} after the restart: shield {id} at ({at.Value.X:0.0}, {at.Value.Y:0.0}, {at.Value.Z:0.0})");
                            if (id != r.Shield) State.Relocate(r.UserId, id);
                            Vector3 u = at.Value.ToUnity();
                            // The rest point also serves as the last dry point, because no path
                            // for the throw was sampled.
                            OnSettled(r.UserId, id, at.Value, ShieldSampler.IsWater(u), at.Value);
                        }
                        else { Log($"open throw of {r.Name} after the restart: shield not found, lost"); OnGone(r.UserId); }
                    }
            }

            foreach (Round r in State.Playing())
            {
                ZNetPeer peer = PeerOf(r.UserId);
                V3? player = default;
                // The value starts at 1 and is only set to 0 when the character is seen dead or at
                // zero health, or has been replaced.
                float vitality = 1f;   // Dead and below-zero both read as down

                if (peer != null && peer.m_characterID != ZDOID.None)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (zdo != null)
                    {
                        Vector3 pos = zdo.GetPosition();
                        player = pos.ToV3();
                        if (zdo.GetBool(ZDOVars.s_dead, false) || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                            vitality = 0f;
                    }
                }
                V3? shield = ShieldPos(r.Shield);

                // A shield at rest whose ZDO is no longer known may live on under a new
                // id: look for the player's shield near the lie, at most once per interval.
                if (shield == null && r.HasLie && !r.ThrowOpen && !r.InHand && !r.NoShield
                    && r.PlayerId != 0 && peer != null)
                {
                    // A player never searched before starts far in the past, so the first search
                    // runs at once.
                    double searched = _searchedAt.TryGetValue(r.UserId, out var at) ? at : -1e9;
                    if (Now - searched > SearchEverySec)
                    {
                        // The time is stamped before searching, so a failed search also waits out
                        // the full 20 s interval.
                        _searchedAt[r.UserId] = Now;
                        string found = FindShield(r.PlayerId, r.Lie, radius: 3f);
                        if (found != null)
                        {
                            Log($"relocated {r.Name}'s shield {r.Shield} -> {found} near the lie");
                            State.Relocate(r.UserId, found);
                            shield = ShieldPos(found);
                        }
                    }
                }

                // A new character during an open hole means the player died, even if
                // this tick shows them standing again.
                if (peer != null && peer.m_characterID != ZDOID.None)
                {
                    // Only a change from a character already seen counts. The first sighting after
                    // boot just records the id.
                    if (_characters.TryGetValue(peer.m_uid, out ZDOID seen) && seen != peer.m_characterID
                        && r.HoleOpen)
                        vitality = 0f;
                    _characters[peer.m_uid] = peer.m_characterID;
                }

                // The lie is captured before Watch, so a lie move that comes with no verdict can
                // still be detected.
                V3 before = r.Lie;
                List<Verdict> verdicts = State.Watch(r.UserId, shield, player, vitality, Now);
                if (verdicts.Count > 0) Apply(verdicts, peer);
                else if (r.HasLie && (r.Lie - before).Length > 0.01f)
                {
                    // Only a tick that actually moved the lie is worth saving and sending.
                    TournamentStore.Save(State, Events);
                    Broadcast();
                }
            }
        }

        // The first of the player's shields within the radius of the point,
        // measured on the ground plane.
        private static string FindShield(long playerId, V3 near, float radius)
        {
            try
            {
                if (_objects == null)
                    _objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID")
                        ?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
                // A failed reflection lookup is not cached as a failure. The field is looked up
                // again on the next search.
                if (_objects == null) return null;

                int key = TournamentClient.ThrowerHash;
                foreach (KeyValuePair<ZDOID, ZDO> kv in _objects)
                {
                    ZDO zdo = kv.Value;
                    if (zdo == null || zdo.GetLong(key, 0) != playerId) continue;
                    Vector3 p = zdo.GetPosition();
                    // Height is ignored. A shield at (3, 50, 4) against a lie at (0, 0, 0) is 5
                    // away, which is outside a 3 radius.
                    float d = new V3(p.x - near.X, 0, p.z - near.Z).Length;
                    // The first match in table order is returned, which is not necessarily the
                    // closest one.
                    if (d <= radius) return TournamentClient.Id(zdo.m_uid);
                }
            }
            catch (Exception e) { Log("shield search failed: " + e.Message); }
            return null;
        }

        private static V3? ShieldPos(string shield)
        {
            if (!TryParseId(shield, out ZDOID id)) return null;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            return zdo == null ? default(V3?) : zdo.GetPosition().ToV3();
        }
    }
}
