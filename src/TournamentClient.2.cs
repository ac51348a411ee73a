using HarmonyLib;
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf;

/// <summary>
/// The tournament, as the player sees it. Every client says hello when it spawns; a client that hears nothing back within
/// five seconds plays the course casually. The client reports its throws, pickups and tap-ins, and gets the state, the
/// scorecards and the announcements back from the server.
/// </summary>
public static class TournamentClient
{
    public static StateMsg State;                 // null while we do not know there is a tournament
    public static bool NoServer;                  // we asked, and no one has answered, in time

    private static float _helloAt = -1f;
    private const float HelloWaitSec = 5f;
    private static ZRoutedRpc _registeredOn;
    private static string _lastSay; private static float _lastSayAt = -100f;

    /// <summary>The ZDO key under which a thrown shield carries the player id of its thrower.</summary>
    public const string ThrowerKey = "shieldgolf_thrower";
    /// <summary>
    /// Stable hash, so every peer derives the same key for the ZDO field.
    /// </summary>
    public static readonly int ThrowerHash = StringExtensionMethods.GetStableHashCode(ThrowerKey);

    private static readonly System.Reflection.MethodInfo ServerPeerId =
        AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
    /// <summary>
    /// Only the server's peer id is accepted; any failure to read it counts as not from the server.
    /// </summary>
    private static bool FromServer(long sender)
    {
        try { return ServerPeerId != null && (long)ServerPeerId.Invoke(ZRoutedRpc.instance, null) == sender; }
        catch { return false; }
    }

    public static string Id(ZDOID z) => z.UserID + ":" + z.ID;

    /// <summary>Whether the local player holds a shield they threw: set when picking one up, cleared when throwing.</summary>
    public static bool HoldsOwn;
    private const float TapInAimDeg = 30f;
    private static float _tapInSentAt = -100f;        // no new offer for two seconds after asking

    /// <summary>A tap-in is offered when the round allows one from where the player stands and the camera looks at the
    /// basket within the aim cone.</summary>
    public static bool TapInOffered(Player p)
    {
        // No new offer for two seconds after asking, so one click does not send the tap-in twice.
        if (p == null || !On || !HoldsOwn || Mine is null || Time.time - _tapInSentAt < 2f) return false;
        if (Tournament.TapInRefusal(Mine, UnityV3.ToV3(p.transform.position), HoldsOwn) is not null) return false;
        var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null) return false;
        var toBasket = UnityV3.ToUnity(Mine.Current.Origin) - cam.position; var fwd = cam.forward;
        // The aim cone is judged flat, so looking up or down at the basket does not matter.
        toBasket.y = 0; fwd.y = 0;
        // Both vectors must be non-zero, otherwise the angle is meaningless, as when standing on
        // the basket.
        return toBasket.sqrMagnitude > 0.01f && fwd.sqrMagnitude > 0.01f && Vector3.Angle(toBasket, fwd) <= TapInAimDeg;
    }

    /// <summary>Asks the server for the tap-in.</summary>
    public static void SendTapIn()
    {
        _tapInSentAt = Time.time;
        Send("SG1_TapIn", w => new TapInMsg().Write(w));
    }

    public static string Status(Player p)
    {
        string s = LieLock.Status(State, NoServer, HoldsOwn, p != null ? UnityV3.ToV3(p.transform.position) : V3.Zero);
        return s is not null && TapInOffered(p) ? s + " · TAP IN: click" : s;
    }

    /// <summary>
    /// The tournament counts only when the server speaks exactly the same version this client sends
    /// in its hello.
    /// </summary>
    public static bool On => State is not null && !string.IsNullOrEmpty(State.Tournament) && State.ServerVersion == "2.2.6";
    private static Round Mine => State?.Mine;
    /// <summary>The shield of the round in play has been thrown and not yet picked up.</summary>
    public static bool ShieldOut => On && Mine is { Status: RoundStatus.Playing } && Mine.ThrowOpen;
    /// <summary>Whether the player, holding their lie, stands in the lie's area.</summary>
    public static bool OnLie(Player p)
        => p != null && HoldsLie
            && Tournament.InLieArea(Mine, UnityV3.ToV3(p.transform.position), Tournament.LockRadius(Mine),
                                         Mine.LieOnBasket ? float.MaxValue : 0.5f);
    /// <summary>True while you hold a shield you threw and your round in play has a lie.</summary>
    public static bool HoldsLie => On && HoldsOwn && Mine is { Status: RoundStatus.Playing } && Mine.HasLie;

    public static void OnThrown(ZDOID shield)
    {
        HoldsOwn = false;
        CourseMarks.LastThrown = shield;
        // Without a known tournament nothing is reported, but HoldsOwn and the last thrown shield
        // are still kept.
        if (State is null) return;
        Send("SG1_Throw", w => new ThrowMsg { Shield = Id(shield) }.Write(w));
    }

    private static void OnPickedUp(string shield)
    {
        HoldsOwn = true;
        if (State is null) return;
        Send("SG1_Pickup", w => new PickupMsg { Shield = shield }.Write(w));
    }

    /// <summary>Once per attempting stretch: the throw was refused because a driven shield is still out.</summary>
    public static void NoteRefusal(Player p, bool refused)
    {
        if (refused && !_refusalShown) Notify.Refusal("Your shield is still out: pick it up first, or /round lost");
        // Storing the flag each call means the notice comes back only after a call without
        // refusal.
        _refusalShown = refused;
    }
    private static bool _refusalShown;

    private static void OnSpawned(Player p)
    {
        // only the local player says hello
        if (p != Player.m_localPlayer) return;
        var z = ZRoutedRpc.instance;
        if (z is null) return;
        // Handlers are registered once per ZRoutedRpc instance; a new one, as after reconnecting,
        // also resets all round state.
        if (!ReferenceEquals(_registeredOn, z))
        {
            _registeredOn = z;
            z.Register<ZPackage>("SG1_State", OnState);
            z.Register<ZPackage>("SG1_Card", OnCard);
            z.Register<ZPackage>("SG1_Say", OnSay);
            State = null; NoServer = false; HoldsOwn = false; _refusalShown = false;
            CourseMarks.LastThrown = ZDOID.None;
        }
        // Hello is sent on every spawn, and the reply wait starts again.
        Send("SG1_Hello", w => new HelloMsg { Version = "2.2.6" }.Write(w));
        _helloAt = Time.time;
    }

    public static void Send(string name, System.Action<IPacketWriter> write)
    {
        var z = ZRoutedRpc.instance;
        if (z is null) return;
        var packet = new ZPacket();
        write(packet);
        z.InvokeRoutedRPC(name, packet.Pkg);
    }

    public static void Tick()
    {
        bool offer = TapInOffered(Player.m_localPlayer);
        if (offer && !_tapInShown) Notify.Mode("Tap in: click");
        _tapInShown = offer;
        // NoServer turns on only once, after five seconds with no state since the last hello.
        if (!NoServer && State is null && _helloAt >= 0 && Time.time - _helloAt > HelloWaitSec)
        {
            NoServer = true;
            Plugin.Log.LogInfo("[shieldgolf] tournament: no answer from the server, playing casually");
        }
    }

    private static bool _tapInShown;

    private static void OnState(long sender, ZPackage pkg)
    {
        // State, cards and announcements are accepted only from the server peer; anything else is
        // ignored.
        if (!FromServer(sender)) return;
        try
        {
            State = StateMsg.Read(new ZPacket(pkg));
            NoServer = false;
            Plugin.Log.LogInfo("[shieldgolf] tournament state: " + (State.Tournament.Length > 0 ? State.Tournament : "none")
                + ", " + State.Holes.Count + " holes, server " + State.ServerVersion
                + (State.Mine is not null ? ", my round: " + State.Mine.Status + " hole " + (State.Mine.HoleIndex + 1) + " strokes " + State.Mine.Strokes : ""));
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[shieldgolf] tournament state refused: " + ex.Message); }
    }

    private static void OnCard(long sender, ZPackage pkg)
    {
        if (!FromServer(sender)) return;
        try
        {
            var c = CardMsg.Read(new ZPacket(pkg));
            Plugin.Log.LogInfo("[shieldgolf] tournament card: hole " + c.Hole + " " + c.Strokes + " (par " + c.Par + ") total " + c.Total);
            Notify.Result("IN the basket! " + Scorecard.Line(c.Hole, c.Strokes, c.Par) + " · total " + c.Total + " (" + Scorecard.ToParText(c.ToPar) + ")");
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[shieldgolf] tournament card refused: " + ex.Message); }
    }

    private static void OnSay(long sender, ZPackage pkg)
    {
        if (!FromServer(sender)) return;
        try
        {
            var s = SayMsg.Read(new ZPacket(pkg));
            _lastSay = s.Text; _lastSayAt = Time.time;
            Chat.instance?.AddString("ShieldGolf", s.Text, Talker.Type.Normal, false);
            if (s.Center)
            {
                // A centre announcement drops its leading "name: " part; a colon at position 0 or
                // none keeps the whole text.
                int colon = s.Text.IndexOf(": ", System.StringComparison.Ordinal);
                Notify.Result(colon > 0 ? s.Text.Substring(colon + 2) : s.Text);
            }
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[shieldgolf] tournament say refused: " + ex.Message); }
    }

    private static bool Duplicate(string name, string text)
        => _lastSay != null && Time.time - _lastSayAt < 2f && _lastSay.EndsWith(": " + text, System.StringComparison.Ordinal);

    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    private static class PickupPatch
    {
        /// <summary>
        /// Carries the item from Prefix to Postfix; cleared in Postfix so a later pickup never
        /// equips a stale item.
        /// </summary>
        private static ItemDrop.ItemData _picked;

        private static bool Prefix(Humanoid __instance, GameObject go, out string __state)
        {
            __state = null;
            try
            {
                if (go == null || __instance == null || __instance != Player.m_localPlayer) return true;
                var zdo = go.GetComponent<ZNetView>()?.GetZDO();
                if (zdo is null) return true;
                long thrower = zdo.GetLong(ThrowerHash, 0L);
                long me = ((Player)__instance).GetPlayerID();
                // Your own thrown shield: remember its id so Postfix reports the pickup only if
                // the pickup went through.
                if (thrower == me)
                {
                    __state = Id(zdo.m_uid);
                    _picked = go.GetComponent<ItemDrop>()?.m_itemData;
                    return true;
                }
                // Another player's shield is blocked only during a tournament; unmarked items and
                // casual play pass.
                if (thrower != 0L && On)
                {
                    Notify.Refusal("That is another player's shield: leave it where it lies");
                    return false;
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogError("[shieldgolf] pickup hook failed: " + ex); }
            return true;
        }

        private static void Postfix(Humanoid __instance, bool __result, string __state)
        {
            var picked = _picked;
            _picked = null;
            if (!__result || __state is null) return;
            OnPickedUp(__state);
            try
            {
                // The picked-up shield goes back into the hand unless it is already equipped.
                if (picked is not null && __instance.GetInventory().ContainsItem(picked) && !__instance.IsItemEquiped(picked))
                    __instance.EquipItem(picked, true);
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[shieldgolf] could not equip the picked-up shield: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class OnSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            try { OnSpawned(__instance); }
            catch (System.Exception ex) { Plugin.Log.LogError("[shieldgolf] tournament hello failed: " + ex); }
        }
    }

    [HarmonyPatch(typeof(Chat), "OnNewChatMessage")]
    private static class OnNewChatMessagePatch
    {
        private static bool Prefix(UserInfo sender, string text)
        {
            // Returning false skips the game's own handling of this chat message.
            try { return !Duplicate(sender?.Name, text); }
            catch { return true; }
        }
    }
}
