/*
 * Starts the mod in one of two ways. On a dedicated server, Awake binds only the tournament
 * settings, installs the server patches when enabled and then disables the component. On a client,
 * it builds the shield class tables from the default table, binds every setting, clears stale
 * config lines, checks the game version, connects input release to the throw and applies the
 * Harmony patches. Update and OnGUI then drive the per-frame ticks. The static fields are the
 * state that other code reads once Awake has filled them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ShieldGolf.Core;
using ShieldGolf.Server;

namespace ShieldGolf;

/// <summary>
/// The same id string is passed to both Harmony instances created in Awake.
/// </summary>
[BepInPlugin("dorvaza.shieldgolf", "ShieldGolf", "2.2.6")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set at the start of Awake and null before it runs.
    /// </summary>
    public static Plugin Instance;
    public static ManualLogSource Log;

    /// <summary>
    /// These client settings are bound only on the client path of Awake, so on a dedicated server
    /// they stay null and reading their Value there would throw.
    /// </summary>
    public static ConfigEntry<bool> TuningLog;
    public static ConfigEntry<bool> DistanceRingsOn;
    public static ConfigEntry<float> FlightOffsetX;
    public static ConfigEntry<float> HeldOffsetX;
    public static ConfigEntry<bool> FollowCamera;
    public static ConfigEntry<bool> AimReadoutOn;
    public static ConfigEntry<bool> ThrowDistanceOn;
    public static ConfigEntry<bool> ThrowDistanceChatOn;
    /// <summary>
    /// These two are the reverse: they are bound only on the server path, so on a client they stay
    /// null.
    /// </summary>
    public static ConfigEntry<bool> TournamentEnabled;
    public static ConfigEntry<bool> Calibrating;
    public static ConfigEntry<bool> ConfirmCheatsOn;

    public static ConfigEntry<float> BasketDistance;
    public static ConfigEntry<int> BasketDesign;
    public static ConfigEntry<bool> BasketFree;

    public static ConfigEntry<bool> TestRunOn;
    public static ConfigEntry<string> TestCharacter;
    public static ConfigEntry<string> TestWorld;
    public static ConfigEntry<int> TestRepeats;
    public static ConfigEntry<string> TestOnly;

    /// <summary>
    /// Keyed as ClassTable.Build returns it; the startup log counts its entries as shields and its
    /// distinct Name values as classes.
    /// </summary>
    public static Dictionary<string, DiscClass> Classes = new Dictionary<string, DiscClass>();
    /// <summary>
    /// Filled from Classes in Awake; if two classes share a Name, whichever comes later in
    /// enumeration wins.
    /// </summary>
    public static Dictionary<string, DiscClass> ClassByName = new Dictionary<string, DiscClass>();
    public static FlightConstants Flight = FlightConstants.Default;
    public static DiscInputSettings InputSettings = new DiscInputSettings();

    /// <summary>
    /// These readonly values are created once at type initialisation and are not bound to the
    /// config file.
    /// </summary>
    public static readonly Fixed<bool> WindOn = new Fixed<bool>(true);
    public static readonly Fixed<float> MaxTiltWobble = new Fixed<float>(4f);
    public static readonly Fixed<float> MaxYawWobble = new Fixed<float>(2f);
    public static readonly Fixed<float> MetresPerBlock = new Fixed<float>(20f);
    public static readonly Fixed<float> WearPerLanding = new Fixed<float>(1f);
    public static readonly Fixed<float> WearPerHit = new Fixed<float>(3f);

    /// <summary>
    /// Prefab names grouped by basket design, each wrapped through P.
    /// </summary>
    public static readonly Fixed<string> FunnelPole = P("wood_pole_log_4");
    public static readonly Fixed<string> FunnelRoof = P("wood_roof_icorner");
    public static readonly Fixed<string> FunnelCrown = P("woodiron_beam");
    public static readonly Fixed<string> FunnelHanger = P("woodiron_pole");
    public static readonly Fixed<string> FunnelRim = P("wood_wall_log_4x0.5");
    public static readonly Fixed<float> FunnelLow = new Fixed<float>(0.6f);

    public static readonly Fixed<string> TrayPole = P("woodiron_pole");
    public static readonly Fixed<string> TrayTile = P("iron_floor_2x2");
    public static readonly Fixed<string> TrayRim = P("woodiron_beam");
    public static readonly Fixed<string> TrayCrown = P("woodiron_beam");
    public static readonly Fixed<float> TrayHeight = new Fixed<float>(0.8f);
    public static readonly Fixed<int> TrayTiles = new Fixed<int>(2);

    public static readonly Fixed<string> GallowsPost = P("wood_pole_log_4");
    public static readonly Fixed<string> GallowsBeam = P("wood_wall_log_4x0.5");
    public static readonly Fixed<string> GallowsHanger = P("woodiron_pole");
    public static readonly Fixed<string> GallowsTray = P("iron_floor_2x2");
    public static readonly Fixed<string> GallowsRim = P("woodiron_beam");
    public static readonly Fixed<int> GallowsHangers = new Fixed<int>(4);

    public static readonly Fixed<string> BoardPole = P("wood_pole_log");
    public static readonly Fixed<string> BoardPost = P("wood_pole_log_4");
    public static readonly Fixed<string> BoardRoof = P("wood_roof_icorner");
    public static readonly Fixed<string> BoardWall = P("wood_wall_half");
    public static readonly Fixed<string> BoardBeam = P("wood_wall_log_4x0.5");
    public static readonly Fixed<int> BoardRows = new Fixed<int>(2);
    public static readonly Fixed<float> BoardFunnelLow = new Fixed<float>(0.6f);

    public static readonly Fixed<string> WoodPole = P("wood_pole_log_4");
    public static readonly Fixed<string> WoodRoof = P("wood_roof_icorner");
    public static readonly Fixed<string> WoodCrown = P("wood_beam");
    public static readonly Fixed<string> WoodHanger = P("wood_pole2");
    public static readonly Fixed<string> WoodRim = P("wood_wall_log_4x0.5");
    public static readonly Fixed<float> WoodFunnelLow = new Fixed<float>(0.6f);

    public static readonly Fixed<string> RingBeam = P("wood_beam_1");
    public static readonly Fixed<string> RingTile = P("wood_floor_1x1");
    public static readonly Fixed<string> RingHanger = P("wood_pole_log");
    public static readonly Fixed<float> RingTrayLow = new Fixed<float>(0.6f);
    public static readonly Fixed<float> RingSlope = new Fixed<float>(10f);
    public static readonly Fixed<float> RingLean = new Fixed<float>(45f);
    public static readonly Fixed<float> SmallRingOverRim = new Fixed<float>(2f);
    public static readonly Fixed<float> SmallRingLean = new Fixed<float>(30f);
    public static readonly Fixed<string> LightRingChain = P("wood_log_67");

    /// <summary>
    /// One prefab name per class from ClassTable.OnePerClass; the discshields command gives exactly
    /// these.
    /// </summary>
    public static List<string> SpawnPrefabs = new List<string>();
    /// <summary>
    /// Replaced in Awake with the names DefaultTable lists under "ShieldWood".
    /// </summary>
    public static HashSet<string> PuttAlso = new HashSet<string>();

    private static Fixed<string> P(string prefab) => new Fixed<string>(prefab);

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        // Must run before any IsServer check, here and in Update and OnGUI.
        Headless.Detect();

        if (Headless.IsServer)
        {
            TournamentEnabled = Config.Bind("tournament", "enabled", true,
                "Dedicated server only: keep scored rounds' scorecards and announce them. Off, the server ignores the mod's messages.");
            Calibrating = Config.Bind("tournament", "calibrating", false,
                "Developer check: accept dischole for basket designs without a logged real rest position, so the settle lines can calibrate them.");
            Log.LogInfo("ShieldGolf " + ModInfo.Version + ": dedicated server, scored-round plugin " + (TournamentEnabled.Value ? "on" : "off"));
            // Server patches are installed only when the tournament setting is on; otherwise
            // nothing is patched on the server.
            if (TournamentEnabled.Value) TournamentServer.Install(new Harmony("dorvaza.shieldgolf"));
            // A disabled component gets no further Update or OnGUI calls from Unity, so the client
            // setup below never happens on a server.
            enabled = false;
            return;
        }

        // One copy of the default lines is shared by Build and OnePerClass, so both work from the
        // same rows.
        var lines = new List<KeyValuePair<string, string>>(DefaultTable.Lines);
        PuttAlso = DefaultTable.Names("ShieldWood");
        // Problems found while building are logged as warnings rather than stopping startup.
        Classes = ClassTable.Build(lines, w => Log.LogWarning(w));
        // This must run after Build, because it reads the classes Build returned.
        foreach (var c in Classes.Values) ClassByName[c.Name] = c;
        SpawnPrefabs = ClassTable.OnePerClass(lines, Classes);

        // Both are reset to defaults before binding, so the values from the file land on fresh
        // objects rather than on earlier state.
        Flight = FlightConstants.Default;
        InputSettings = new DiscInputSettings();
        // Only the fields marked Feel on DiscInputSettings become settings under "controls".
        BindFloats("controls", InputSettings, feelOnly: true);

        TuningLog = Config.Bind("debug", "tuning_log", false, "Write one [shieldgolf] line per throw to the BepInEx log.");
        DistanceRingsOn = Config.Bind("debug", "distance_rings", false, "In throw mode, draw rings on the ground around the point under the crosshair (look at a basket's pole) at the tap-in range, 10 m and 20 m. Only on your screen.");

        FlightOffsetX = Config.Bind("visual", "flight_offset_x", 0f,
            "Pitch in degrees that lays the thrown (dropped) shield face up. 180 turns it over.");
        HeldOffsetX = Config.Bind("visual", "held_offset_x", 180f,
            "Pitch in degrees that lays the shield in your hand face up in throw mode. The equipped model is the other way up from the dropped one.");
        FollowCamera = Config.Bind("visual", "follow_camera", true,
            "After a throw the camera follows the shield until it has landed.");
        AimReadoutOn = Config.Bind("visual", "aim_readout", true,
            "While the block button is held in throw mode, two lines at the top left show the nose and tilt you are setting.");
        ThrowDistanceOn = Config.Bind("visual", "throw_distance", true,
            "When your thrown shield comes to rest, its distance from where you threw it shows in big letters in the middle of the screen.");
        ThrowDistanceChatOn = Config.Bind("visual", "throw_distance_chat", true,
            "Also shout the throw's length and shield into chat, so every player on the server sees it (players without the mod too).");

        ConfirmCheatsOn = Config.Bind("safety", "confirm_cheats", true,
            "Bring back the game's confirmcheats warning. Vanilla skips it whenever a mod is loaded, so devcommands and then god, tod, spawn... flags the character permanently without a word. On, a cheat command is refused with the game's own warning until you run confirmcheats, which flags the character knowingly, as in an unmodded game.");

        BasketDistance = Config.Bind("basket", "distance", 4f,
            "How far ahead of you /discbasket builds when no distance is given, in metres.");
        BasketDesign = Config.Bind("basket", "design", 5,
            "Design /discbasket builds when no number is given: 1 iron funnel, 2 iron tray, 3 gallows, 4 backboard, 5 wood funnel, 6 wood ring, 7 small wood ring, 8 light wood ring, 9 lowered light wood ring.");
        BasketFree = Config.Bind("basket", "free", false,
            "Baskets cost nothing and refund nothing. This is the game's nocost cheat for baskets: it needs devcommands in a world you host, and the pieces are marked as cheated, as nocost pieces are. Off (the default): a basket costs what building its pieces by hand costs, refunds it when removed, and nothing is marked.");

        TestRunOn = Config.Bind("testrun", "run", false, "Developer check, not for play. Throws every test case when the character and world below are loaded in a world this game hosts, and writes BepInEx/config/shieldgolf/testrun.json: each flight against the simulator's. The run sets Blocking, gives itself shields and god mode and clears a 170 m lane of trees and rocks: only for a throwaway character and world.");
        TestCharacter = Config.Bind("testrun", "character", "jalrodor", "Character name the test run requires.");
        TestWorld = Config.Bind("testrun", "world", "jalrodor", "World name the test run requires.");
        TestRepeats = Config.Bind("testrun", "repeats", 1, "Throws per test case. With wind and release error off the flights are deterministic, so 1 is enough.");
        // This value is matched by words; an empty string means no filter.
        TestOnly = Config.Bind("testrun", "only", "", "Comma-separated words: only the cases whose name contains one of them (\"glance, roller\"). Empty runs every case.");

        // This runs after every Bind on purpose. BepInEx takes a line out of OrphanedEntries once
        // it is bound, so at this point only unbound lines remain.
        DropLockedLines();

        // For example, three shields that all share one class Name give found 3 and defined 1.
        var found = Classes.Count;
        var defined = new HashSet<string>();
        foreach (var c in Classes.Values) defined.Add(c.Name);
        Log.LogInfo($"{ModInfo.Name} {ModInfo.Version}: {found} shields in {defined.Count} classes");

        // A failure here costs only the version warning; the input hook and the patches below are
        // still applied.
        try { WarnIfOtherGameVersion(); }
        catch (Exception e) { Log.LogWarning($"could not read the game version: {e.Message}"); }

        // Input state is reset before the throw handler subscribes to the release event.
        PlayerPatches.ResetInput();
        PlayerPatches.Released += DiscThrow.Throw;
        // PatchAll applies every HarmonyPatch class in this assembly, including the discshields
        // registration. Because a server returns earlier, that command exists only on clients.
        new Harmony("dorvaza.shieldgolf").PatchAll();
        ThrowResult.Install();
    }

    /// <summary>
    /// NoInlining keeps the call to the game's Version out of Awake's own body. If resolving it
    /// fails, the exception is raised at the call, inside the caller's try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WarnIfOtherGameVersion()
    {
        var game = Version.GetVersionString();
        if (!ModInfo.IsBuiltFor(game))
            Log.LogWarning($"ShieldGolf {ModInfo.Version} was built for Valheim {ModInfo.BuiltForValheim}, this is {game}: throws were not checked on this version");
    }

    /// <summary>
    /// Unity can call OnGUI several times per frame, so AimHud.Draw may run more than once per
    /// frame.
    /// </summary>
    void OnGUI()
    {
        if (Headless.IsServer) return;
        AimHud.Draw();
    }

    private void Update()
    {
        // No Player on a dedicated server: nothing below has anything to find.
        if (Headless.IsServer) return;

        // Runs even when there is no local player.
        TournamentClient.Tick();

        var player = Player.m_localPlayer;
        // These three ticks take a player that may be null, so each must handle that case itself.
        DistanceRings.Tick(player);
        LieRing.Tick(player);
        CourseMarks.Tick(player);
        // Only the basket hammer and the throw-mode key need a live player.
        if (player == null) return;
        BasketHammer.Tick(player);
        ThrowModeKey.Tick(player);
    }

    // Every public float field (with feelOnly, only those marked Feel) is bound under its
    // snake_cased name, and the value read from the file replaces the field's default.
    private void BindFloats(string section, object target, bool feelOnly)
    {
        // Only public instance fields are considered; static and private floats are never bound.
        foreach (var f in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            // The field type must be exactly float; double and int fields are skipped.
            if (f.FieldType != typeof(float)) continue;
            if (feelOnly && f.GetCustomAttribute<FeelAttribute>() == null) continue;
            // The field's current value is the default written to the file. The description falls
            // back to the field name when Doc returns null.
            var entry = Config.Bind(section, ConfigNames.Snake(f.Name), (float)f.GetValue(target), (ConfigNames.Doc(f) ?? f.Name) + " Read at game start.");
            // If the file has no line for the key, Bind returns the default, so the field keeps
            // its value.
            f.SetValue(target, entry.Value);
        }
    }

    // Lines left in the config file for settings that are fixed in the mod since 1.10.0
    // are bound by nothing and end up in OrphanedEntries. They are removed from the file,
    // and the list is printed so nothing disappears without a word in the log.
    private void DropLockedLines()
    {
        // OrphanedEntries is read through reflection. If the property cannot be found, the chain
        // yields null and nothing is dropped.
        var entries = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
            as Dictionary<ConfigDefinition, string>;
        if (entries == null) return;

        // ConfigNames.IsLocked decides which orphaned lines count as fixed; every other orphaned
        // line is left as it is.
        var dropped = entries.Keys.Where(d => ConfigNames.IsLocked(d.Section, d.Key, typeof(DiscInputSettings))).ToList();
        if (dropped.Count == 0) return;

        // The lines are removed from the dictionary first, and then Save rewrites the file from
        // what remains.
        foreach (var d in dropped) entries.Remove(d);
        Config.Save();
        Log.LogInfo($"config: {dropped.Count} settings are fixed in the mod since 1.10.0 and were removed from the file: " +
                    string.Join(", ", dropped.Select(d => "[" + d.Section + "] " + d.Key)));
    }
}
