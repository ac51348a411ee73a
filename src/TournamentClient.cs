/*
 * Client side of a scored round. On the local player's spawn it registers the server's handlers,
 * resets its state and sends a hello. Until a state message arrives it plays casually, and after
 * HelloWaitSec without a reply it sets NoServer. Every incoming message must pass the peer-id
 * check before it is parsed and handled, while throw, pickup, tap-in, menu and admin messages go
 * out through Send. State, HoldsOwn and LastThrown are shared with the guards, the sign UI and the
 * throw code, and Tick must run every frame.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using ShieldGolf.Core;
using TMPro;
using UnityEngine;

namespace ShieldGolf
{
    public static class TournamentClient
    {
        public static StateMsg State;                 // null until the server answers the hello
        public static bool NoServer;                  // no answer to the hello: casual mode, silently
        public const float HelloWaitSec = 5f;

        /// <summary>
        /// A chat line that repeats what the server said within this many seconds is swallowed, see
        /// Duplicate.
        /// </summary>
        private const float DuplicateWindowSec = 2f;
        private const float TapInAimDeg = 30f;        // how far the camera may look off the spot
        private const float TapInResendSec = 2f;      // covers a lost reply
        private static ZRoutedRpc _registeredOn;      // re-register after a scene/RPC re-creation
        /// <summary>
        /// -1 means no hello has been sent yet, which keeps Tick's timeout from firing before the
        /// first spawn.
        /// </summary>
        private static float _helloAt = -1f;
        private static string _lastSay;
        /// <summary>
        /// Starting far in the past means no line counts as a duplicate at start.
        /// </summary>
        private static float _lastSayAt = -100f;
        public static bool HoldsOwn;                  // I took my card's shield; falls away on throw
        private static bool _tapInShown;
        /// <summary>
        /// Far in the past, so the first tap-in can be offered at once.
        /// </summary>
        private static float _tapInSentAt = -100f;
        public static ZDOID LastThrown = ZDOID.None;  // the shield the local player released
        /// <summary>
        /// True only when the server peer id, read through reflection, equals the sender; if the
        /// method was not found or the call throws, every message is refused.
        /// </summary>
        private static bool FromServer(long sender)
        {
            try
            {
                return ServerPeerId != null && (long)ServerPeerId.Invoke(ZRoutedRpc.instance, null) == sender;
            }
            catch { return false; }
        }

        public static bool On
        {
            // Scoring is on only with a non-empty tournament name and a server version equal to
            // the one this client sends in its hello; any other version leaves the round off, as
            // in casual play.
            get { return State != null && !string.IsNullOrEmpty(State.Tournament) && State.ServerVersion == ModInfo.Version; }
        }

        private static Card Mine { get { return State == null ? null : State.Mine; } }

        public static bool ShieldOut
        {
            get { return On && Mine != null && Mine.Status == CardStatus.Playing && Mine.ThrowOpen; }
        }

        /// <summary>
        /// True when the local player has picked their own shield back up while a playing card
        /// records a lie; OnLie then tests the position against the core's lock area.
        /// </summary>
        public static bool HoldsLie
        {
            get { return On && HoldsOwn && Mine != null && Mine.Status == CardStatus.Playing && Mine.HasLie; }
        }

        public static bool OnLie(Player p)
        {
            return p != null && HoldsLie && Tournament.InLockArea(Mine, UnityV3.ToV3(p.transform.position));
        }

        // the throw is the server's, this only OFFERS it: not refused by the
        // rules, and the camera square on the spot
        public static bool TapInOffered(Player p)
        {
            if (p == null || !On || Mine == null) return false;
            // For two seconds after a tap-in is sent nothing is offered, so the reply can arrive
            // and a second click sends nothing.
            if (Time.time - _tapInSentAt < TapInResendSec) return false;
            // Any refusal text from the core rules blocks the offer.
            if (Tournament.TapInRefusal(Mine, UnityV3.ToV3(p.transform.position), HoldsOwn) != null) return false;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return false;
            // Both vectors are flattened onto the ground plane, so only the heading counts: a spot
            // straight ahead with the camera pitched down still gives 0 degrees.
            Vector3 toSpot = UnityV3.ToUnity(Mine.Current.Origin) - cam.position;
            toSpot.y = 0f;
            Vector3 fwd = cam.forward;
            fwd.y = 0f;
            // Near-zero vectors, such as a camera right over the spot or looking straight down,
            // give no offer; otherwise the heading must be within 30 degrees.
            return toSpot.sqrMagnitude > 0.01f && fwd.sqrMagnitude > 0.01f
                && Vector3.Angle(toSpot, fwd) <= TapInAimDeg;
        }

        public static void SendTapIn()
        {
            // Stamped before sending, so TapInOffered stays quiet for the resend window.
            _tapInSentAt = Time.time;
            Send("SG1_TapIn", (IPacketWriter w) => { new TapInMsg().Write(w); });
        }

        public static string Status(Player p)
        {
            // LieLock builds the base line; the tap-in hint is added only when there is a line and
            // the offer stands.
            string s = LieLock.Status(State, NoServer, HoldsOwn, p == null ? V3.Zero : UnityV3.ToV3(p.transform.position));
            if (s == null || !TapInOffered(p)) return s;
            return s + " · TAP IN: click";
        }

        public static void OnThrown(ZDOID shield)
        {
            // Cleared in casual play too; HoldsOwn turns true again only when the player picks up
            // their own shield.
            HoldsOwn = false;
            LastThrown = shield;
            if (State == null) return;                 // casual play stays byte-for-byte unchanged
            Send("SG1_Throw", (IPacketWriter w) =>
            {
                new ThrowMsg { Shield = ShieldZdo.Id(shield) }.Write(w);
            });
        }

        private static void OnPickedUp(string shield)
        {
            HoldsOwn = true;
            if (State == null) return;                 // casual play unchanged
            Send("SG1_Pickup", (IPacketWriter w) => { new PickupMsg { Shield = shield }.Write(w); });
        }

        // the refusal is shown once each time it starts
        public static void NoteRefusal(bool refused)
        {
            // The message shows only when the refusal goes from off to on; callers pass the
            // current state every time, and false re-arms it.
            if (refused && !_refusalShown)
                Notify.Refusal("Your shield is still out: pick it up first, or /round lost");
            _refusalShown = refused;
        }
        private static bool _refusalShown;

        // the round menu: asks the server what to offer at this sign
        public static void AskMenu(Vector3 signPos)
        {
            Send("SG1_Menu", (IPacketWriter w) =>
            {
                new MenuMsg { X = signPos.x, Y = signPos.y, Z = signPos.z }.Write(w);
            });
        }

        public static void SendAdmin(string text)
        {
            Send("SG1_Admin", (IPacketWriter w) => { new AdminMsg { Text = text }.Write(w); });
        }

        // trust is pinned to the server's peer id, not a mutable flag
        private static void FromServer<T>(long sender, ZPackage pkg, string what,
            Func<IPacketReader, T> read, Action<T> handle)
        {
            if (!FromServer(sender)) return;           // only the server speaks, by its peer id
            T msg;
            // A parse error refuses the message with a warning and the handler never runs; handler
            // errors are logged and go no further.
            try { msg = read(new ZPacket(pkg)); }
            catch (Exception ex) { Plugin.Log.LogWarning("[shieldgolf] " + what + " refused: " + ex.Message); return; }
            try { handle(msg); }
            catch (Exception ex) { Plugin.Log.LogError("[shieldgolf] " + what + " failed: " + ex); }
        }

        private static void OnMenuState(long sender, ZPackage pkg)
        {
            // Menu and pin messages go straight to the UI once the sender is verified.
            FromServer(sender, pkg, "round menu", MenuStateMsg.Read, RoundMenuGui.Show);
        }

        private static void OnPins(long sender, ZPackage pkg)
        {
            FromServer(sender, pkg, "map pins", PinsMsg.Read, m => CourseMap.Show(m.Pins));
        }

        // the per-frame clock: tap-in hint, menu and map
        public static void Tick()
        {
            bool tapIn = TapInOffered(Player.m_localPlayer);
            if (tapIn && !_tapInShown) Notify.Mode("Tap in: click");
            _tapInShown = tapIn;
            RoundMenuGui.Tick();
            CourseMap.Tick();

            // no answer within the window: casual, silently (the logged line)
            if (!NoServer && State == null && _helloAt >= 0f && Time.time - _helloAt > HelloWaitSec)
            {
                // Set only once per wait: this check skips once NoServer is set, and a state that
                // arrives later clears it again in OnState.
                NoServer = true;
                Plugin.Log.LogInfo("[shieldgolf] tournament: no answer from the server, playing casually");
            }
        }

        private static void OnState(long sender, ZPackage pkg)
        {
            FromServer(sender, pkg, "tournament state", StateMsg.Read, m =>
            {
                // The whole state is replaced; On then decides whether scoring applies, so a state
                // with a mismatched version is stored but played as casual.
                State = m;
                NoServer = false;
                // HoleIndex starts at zero and is printed plus one: index 2 shows as hole 3.
                Plugin.Log.LogInfo(string.Format("[shieldgolf] tournament state: {0}, {1} holes, server {2}",
                    m.Tournament.Length > 0 ? m.Tournament : "none", m.Holes.Count, m.ServerVersion)
                    + (m.Mine == null ? "" : string.Format(", my round: {0} hole {1} strokes {2}",
                        m.Mine.Status, m.Mine.HoleIndex + 1, m.Mine.Strokes)));
            }); // malformed payload or ServerVersion mismatch: same as casual
        }

        private static void OnCard(long sender, ZPackage pkg)
        {
            FromServer(sender, pkg, "tournament card", CardMsg.Read, c =>
            {
                Plugin.Log.LogInfo(string.Format("[shieldgolf] tournament card: hole {0} {1} (par {2}) total {3}",
                    c.Hole, c.Strokes, c.Par, c.Total));
                Notify.Result("IN the basket! " + Scorecard.Line(c.Hole, c.Strokes, c.Par)
                              + " · total " + c.Total + " (" + Scorecard.ToParText(c.ToPar) + ")");
            });
        }

        private static void OnSay(long sender, ZPackage pkg)
        {
            FromServer(sender, pkg, "tournament say", SayMsg.Read, m =>
            {
                // Remembered with its time so Duplicate can swallow the echo; the text is also
                // added to the chat window under ShieldGolf, and skipped if there is no chat
                // instance.
                _lastSay = m.Text;
                _lastSayAt = Time.time;
                ((Terminal)Chat.instance)?.AddString("ShieldGolf", m.Text, global::Talker.Type.Normal, false);
                RoundMenuGui.ClickSay(m.Text);            // a tapped answer is its own feedback
                if (m.Center)                              // centered messages pop in the middle too
                {
                    // Only the part after the first ": " pops up, so "Course: Hole 3" shows "Hole
                    // 3"; with no separator, or one at the start, the whole text shows.
                    int sep = m.Text.IndexOf(": ", StringComparison.Ordinal);
                    Notify.Result(sep > 0 ? m.Text.Substring(sep + 2) : m.Text);
                }
            });
        }

        private static bool Duplicate(string text)
        {
            // True when the last server line, said less than two seconds ago, ends with ": " plus
            // this text; for example, "Course: Ready" swallows a chat line "Ready".
            return _lastSay != null && Time.time - _lastSayAt < DuplicateWindowSec
                && _lastSay.EndsWith(": " + text, StringComparison.Ordinal);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        private static class PickupPatch
        {
            private static ItemDrop.ItemData _picked;   // found by the hook, equipped by the postfix
            private static bool Prefix(Humanoid __instance, GameObject go, out string __state)
            {
                // __state carries the shield id to the postfix and stays null for any pickup that
                // is not the player's own thrown shield.
                __state = null;
                try
                {
                    if (go == null || __instance == null) return true;
                    if (__instance != Player.m_localPlayer) return true;
                    var zdo = go.GetComponent<ZNetView>()?.GetZDO();
                    if (zdo == null) return true;
                    // A thrower of 0 means nothing recorded, an ordinary item.
                    long thrower = zdo.GetLong(ShieldZdo.ThrowerHash, 0L);
                    long me = ((Player)__instance).GetPlayerID();
                    // Own shield: the pickup goes ahead in casual and scored play alike.
                    if (thrower == me)
                    {
                        __state = ShieldZdo.Id(zdo.m_uid);
                        _picked = go.GetComponent<ItemDrop>()?.m_itemData;
                        return true;
                    }
                    // Another player's thrown shield is blocked only while scoring is on; in
                    // casual play anyone may take it.
                    if (thrower != 0L && On)
                    {
                        Notify.Refusal("That is another player's shield: leave it where it lies");
                        return false;
                    }
                }
                catch (Exception ex) { Plugin.Log.LogError("[shieldgolf] pickup hook failed: " + ex); }
                // Every other case, and a failing hook, lets the game pick the item up.
                return true;
            }

            private static void Postfix(Humanoid __instance, bool __result, string __state)
            {
                // Cleared first, so the item never carries over into the next pickup, even when
                // this one failed.
                ItemDrop.ItemData picked = _picked;
                _picked = null;
                // Only a successful pickup of one's own shield counts; OnPickedUp sets HoldsOwn
                // and reports to the server only when a state exists.
                if (!__result || __state == null) return;
                OnPickedUp(__state);

                // the pickup leaves the shield in the inventory UNEQUIPPED:
                // equip it. Casual or scored, the thrower wields it again.
                try
                {
                    // The shield is equipped only if it is really in the inventory and not already
                    // worn.
                    if (picked != null && __instance.GetInventory().ContainsItem(picked) && !__instance.IsItemEquiped(picked))
                        __instance.EquipItem(picked, true);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[shieldgolf] could not equip the picked-up shield: " + ex.Message); }
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class OnSpawnedPatch
        {
            private static void Postfix(Player __instance)
            {
                try { OnSpawned(__instance); }
                catch (Exception ex) { Plugin.Log.LogError("[shieldgolf] tournament hello failed: " + ex); }
            }
        }

        [HarmonyPatch(typeof(Chat), nameof(Chat.OnNewChatMessage))]
        private static class OnNewChatMessagePatch
        {
            private static bool Prefix(string text)
            {
                try
                {
                    return !Duplicate(text);   // a repeat of the text this client just said exactly: swallowed
                }
                catch { return true; }          // hook failure never eats a legitimate line
            }
        }

        private static void OnSpawned(Player p)
        {
            if (p != Player.m_localPlayer) return;     // fires for every spawn: only the local player counts
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;

            // register before the hello goes out: the server's reply is on its
            // way the moment this routes
            if (!ReferenceEquals(_registeredOn, rpc))  // once per RPC instance
            {
                _registeredOn = rpc;
                rpc.Register<ZPackage>("SG1_State", OnState);
                rpc.Register<ZPackage>("SG1_Card", OnCard);
                rpc.Register<ZPackage>("SG1_Say", OnSay);
                rpc.Register<ZPackage>("SG1_MenuState", OnMenuState);
                rpc.Register<ZPackage>("SG1_Pins", OnPins);
                // Reset runs only for a new RPC instance, so a respawn in the same session keeps
                // the round, while a new session starts clean.
                Reset();
            }

            // The hello goes out on every local spawn and restarts the wait timer.
            Send("SG1_Hello", (IPacketWriter w) => { new HelloMsg { Version = ModInfo.Version }.Write(w); });
            _helloAt = Time.time;
        }

        private static void Reset()
        {
            // UI caches are cleared as well, so nothing from a previous server lingers.
            State = null;
            NoServer = false;
            HoldsOwn = false;
            LastThrown = ZDOID.None;
            _refusalShown = false;
            _tapInShown = false;
            _tapInSentAt = -100f;
            _lastSay = null;
            _lastSayAt = -100f;
            RoundMenuGui.ForgetClick();
            RoundMenuGui.ForgetCards();
            CourseMap.Clear();
        }

        public static void Send(string name, Action<IPacketWriter> write)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // With no RPC instance the message is dropped without notice.
            if (rpc == null) return;
            ZPacket p = new ZPacket();
            write(p);
            rpc.InvokeRoutedRPC(name, p.Pkg);
        }

        // the anchor for the peer-id pin, reflected once: every message on the
        // tournament channels from a sender that is not the server is refused
        private static readonly MethodInfo ServerPeerId =
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
    }
}
