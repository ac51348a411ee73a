/*
 * BepInEx entry point. Awake detects a headless server, binds the scored-round settings and
 * installs the server patches when they are enabled. On a dedicated server it logs, checks the
 * game version and disables itself. On a client it builds the shield class table from the built-in
 * lines, binds every setting, removes stale config lines, hooks the throw handler and applies the
 * Harmony patches. Update then drives the per-frame parts in a fixed order, and OnGUI draws the
 * aim HUD. The public static fields are the settings and tables the rest of the code reads.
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
using ShieldGolf.Core;
using ShieldGolf.Server;

namespace ShieldGolf
{
    [BepInPlugin("dorvaza.shieldgolf", ModInfo.Name, ModInfo.Version)]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        public static ManualLogSource Log;
        public static ConfigEntry<bool> TuningLog;
        public static ConfigEntry<bool> DistanceRingsOn;
        public static ConfigEntry<float> FlightOffsetX;
        public static ConfigEntry<float> HeldOffsetX;
        public static ConfigEntry<bool> FollowCamera;
        public static ConfigEntry<bool> AimReadoutOn;
        public static ConfigEntry<bool> ThrowDistanceOn;
        public static ConfigEntry<bool> ThrowDistanceChatOn;
        public static ConfigEntry<bool> TournamentEnabled;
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
        /// These are replaced in Awake on a client; on a dedicated server they keep their empty
        /// starting values.
        /// </summary>
        public static Dictionary<string, DiscClass> Classes = new Dictionary<string, DiscClass>();
        public static readonly FlightConstants Flight = FlightConstants.Default;
        /// <summary>
        /// BindFloats overwrites this object's Feel-marked float fields with the values in the
        /// config file.
        /// </summary>
        public static readonly DiscInputSettings InputSettings = new DiscInputSettings();
        public static List<string> SpawnPrefabs = new List<string>();
        public static HashSet<string> PuttAlso = new HashSet<string>();

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Detection must come before Headless.IsServer is read, here and in Update and OnGUI.
            Headless.Detect();

            TournamentEnabled = Config.Bind("tournament", "enabled", true, "Scored rounds: keep scorecards and announce them, on a dedicated server or in a world this game hosts. Off, this game offers none (players see \"no scored-round server\"); a joined player's setting changes nothing.");
            ConfigEntry<bool> calibrating = Config.Bind("tournament", "calibrating", false, "Developer check: log where practice throws settle in the nearest basket's frame, to calibrate a new basket design.");
            // The server patches go in on dedicated servers and clients alike, so a world this
            // game hosts can keep scored rounds. The lambda reads the calibrating entry on every
            // call, so later changes to it are seen.
            if (TournamentEnabled.Value)
                TournamentServer.Install(new Harmony("dorvaza.shieldgolf"), () => calibrating.Value);

            if (Headless.IsServer)
            {
                Log.LogInfo("[shieldgolf] " + ModInfo.Name + " " + ModInfo.Version + ": dedicated server, scored-round plugin " + (TournamentEnabled.Value ? "on" : "off"));
                try
                {
                    // A failure while reading the version only logs a warning, so startup carries
                    // on.
                    WarnIfOtherGameVersion();
                }
                catch (Exception e)
                {
                    Log.LogWarning("[shieldgolf] could not read the game version: " + e.Message);
                }
                // Disabling the component stops Unity calling Update and OnGUI. The client setup
                // below never runs, so those settings stay unbound on a server.
                enabled = false;
                return;
            }

            // Both ClassTable calls get this copy of the built-in lines. Classes is built first
            // because OnePerLine takes it.
            List<KeyValuePair<string, string>> lines = new List<KeyValuePair<string, string>>(DefaultTable.Lines);
            PuttAlso = DefaultTable.Names("ShieldWood");
            // Problems found while building the table are logged as warnings and do not stop
            // loading.
            Classes = ClassTable.Build(lines, w => Log.LogWarning("[shieldgolf] " + w));
            SpawnPrefabs = ClassTable.OnePerLine(lines, Classes);
            BindFloats("controls", InputSettings, true);

            TuningLog = Config.Bind("debug", "tuning_log", false, "Write one [shieldgolf] line per throw to the BepInEx log.");
            DistanceRingsOn = Config.Bind("debug", "distance_rings", false, "In throw mode, draw rings on the ground around the point under the crosshair (look at a basket's pole) at the tap-in range, 10 m and 20 m. Only on your screen.");
            FlightOffsetX = Config.Bind("visual", "flight_offset_x", 0f, "Pitch in degrees that lays the thrown (dropped) shield face up. 180 turns it over.");
            HeldOffsetX = Config.Bind("visual", "held_offset_x", 180f, "Pitch in degrees that lays the shield in your hand face up in throw mode. The equipped model is the other way up from the dropped one.");
            FollowCamera = Config.Bind("visual", "follow_camera", true, "After a throw the camera follows the shield until it has landed.");
            AimReadoutOn = Config.Bind("visual", "aim_readout", true, "While the block button is held in throw mode, two lines at the top left show the nose and tilt you are setting.");
            ThrowDistanceOn = Config.Bind("visual", "throw_distance", true, "When your thrown shield comes to rest, its distance from where you threw it shows in big letters in the middle of the screen.");
            ThrowDistanceChatOn = Config.Bind("visual", "throw_distance_chat", true, "Also shout the throw's length and shield into chat, so every player on the server sees it (players without the mod too).");
            ConfirmCheatsOn = Config.Bind("safety", "confirm_cheats", true, "Bring back the game's confirmcheats warning. Vanilla skips it whenever a mod is loaded, so devcommands and then god, tod, spawn... flags the character permanently without a word. On, a cheat command is refused with the game's own warning until you run confirmcheats, which flags the character knowingly, as in an unmodded game.");
            BasketDistance = Config.Bind("basket", "distance", 4f, "How far ahead of you /discbasket builds when no distance is given, in metres.");
            BasketDesign = Config.Bind("basket", "design", 5, "Design /discbasket builds when no number is given: " + BasketDesigns.Names() + ".");
            BasketFree = Config.Bind("basket", "free", false, "Baskets cost nothing and refund nothing. This is the game's nocost cheat for baskets: it needs devcommands in a world you host, and the pieces are marked as cheated, as nocost pieces are. Off (the default): a basket costs what building its pieces by hand costs, refunds it when removed, and nothing is marked.");
            TestRunOn = Config.Bind("testrun", "run", false, "Developer check, not for play. Throws every test case when the character and world below are loaded in a world this game hosts, and writes BepInEx/config/shieldgolf/testrun.json: each flight against the simulator's. The run sets Blocking, gives itself shields and god mode and clears a 200 m lane of trees and rocks: only for a throwaway character and world.");
            TestCharacter = Config.Bind("testrun", "character", "jalrodor", "Character name the test run requires.");
            TestWorld = Config.Bind("testrun", "world", "jalrodor", "World name the test run requires.");
            TestRepeats = Config.Bind("testrun", "repeats", 1, "Throws per test case. With wind and release error off the flights are deterministic, so 1 is enough.");
            TestOnly = Config.Bind("testrun", "only", "", "Comma-separated words: only the cases whose name contains one of them (\"glance, roller\"). Empty runs every case.");
            // It runs after every Bind call, because BepInEx keeps file lines that no setting has
            // claimed as orphaned entries; only then are the orphans exactly the unclaimed lines.
            DropLockedLines();

            // Each entry is one shield, and distinct names count classes: three entries named A, A
            // and B log 3 shields in 2 classes.
            int shields = Classes.Count;
            HashSet<string> classNames = new HashSet<string>();
            foreach (DiscClass discClass in Classes.Values)
                classNames.Add(discClass.Name);
            Log.LogInfo(string.Format("[shieldgolf] {0} {1}: {2} shields in {3} classes", ModInfo.Name, ModInfo.Version, shields, classNames.Count));
            try
            {
                WarnIfOtherGameVersion();
            }
            catch (Exception e)
            {
                Log.LogWarning("[shieldgolf] could not read the game version: " + e.Message);
            }

            // Every shield release that PlayerPatches reports goes to DiscThrow.Throw.
            PlayerPatches.Released += DiscThrow.Throw;
            // PatchAll applies every Harmony patch class in this assembly, on clients only.
            new Harmony("dorvaza.shieldgolf").PatchAll();
            ThrowResult.Install();
        }

        /// <summary>
        /// NoInlining keeps the game's Version call inside this method. A failure to load it then
        /// surfaces when this method is called inside Awake's try blocks, not when Awake itself is
        /// compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WarnIfOtherGameVersion()
        {
            string version = Version.GetVersionString(false);
            if (!ModInfo.IsBuiltFor(version))
                Log.LogWarning("[shieldgolf] " + ModInfo.Name + " " + ModInfo.Version + " was built for Valheim " + ModInfo.BuiltFor + ", this is " + version + ": throws were not checked on this version");
        }

        private void OnGUI()
        {
            if (Headless.IsServer)
                return;
            AimHud.Draw();
        }

        private void Update()
        {
            if (Headless.IsServer)
                return;
            // The tournament state is updated first, so the rings drawn below read this frame's
            // state.
            TournamentClient.Tick();
            Player player = Player.m_localPlayer;
            // The drawers get the player even when it is null, so they can hide their lines.
            // BasketHammer and ThrowModeKey need a player.
            DistanceRings.Tick(player);
            LieRing.Tick(player);
            CourseMarks.Tick(player);
            if (player == null)
                return;
            BasketHammer.Tick(player);
            ThrowModeKey.Tick(player);
        }

        private void BindFloats(string section, object target, bool feelOnly)
        {
            // Only public instance float fields are bound, and with feelOnly only those marked
            // Feel. The key is the snake-case field name and the default is the field's current
            // value; the bound value is then written back to the field.
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.FieldType != typeof(float))
                    continue;
                if (feelOnly && field.GetCustomAttribute<FeelAttribute>() == null)
                    continue;
                ConfigEntry<float> entry = Config.Bind(section, ConfigNames.Snake(field.Name), (float)field.GetValue(target),
                    (ConfigNames.Doc(field) ?? field.Name) + " Read at game start.");
                field.SetValue(target, entry.Value);
            }
        }

        private void DropLockedLines()
        {
            // OrphanedEntries is not public on ConfigFile, so it is read by reflection. If it
            // cannot be found or has another type, nothing is changed.
            Dictionary<ConfigDefinition, string> orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
            if (orphans == null)
                return;
            // ToList builds the list first, so the dictionary is not changed while it is being
            // enumerated.
            List<ConfigDefinition> locked = orphans.Keys
                .Where(d => ConfigNames.IsLocked(d.Section, d.Key, typeof(DiscInputSettings)))
                .ToList();
            if (locked.Count == 0)
                return;
            foreach (ConfigDefinition definition in locked)
                orphans.Remove(definition);
            // The file is saved only when something was removed, and then it no longer holds those
            // lines.
            Config.Save();
            Log.LogInfo(string.Format("[shieldgolf] config: {0} settings are fixed in the mod since 1.10.0 and were removed from the file: ", locked.Count)
                + string.Join(", ", locked.Select(d => "[" + d.Section + "] " + d.Key)));
        }
    }
}
