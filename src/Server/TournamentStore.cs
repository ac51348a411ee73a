/*
 * Loads and saves one tournament per world as indented JSON under the BepInEx config folder. Load
 * picks the per-world file, or the old shared file when it should be moved. It upgrades a schema 1
 * file, validates the result and builds the Tournament from it. A file that cannot be read is
 * renamed aside, and play starts from an empty tournament. Save writes a temp file and swaps it
 * in. After a successful legacy read, MoveLegacy saves the courses under the world's name and then
 * renames the shared file, so the next Load skips it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShieldGolf.Core;

namespace ShieldGolf.Server
{
    /// <summary>
    /// The one place the tournament touches the disk. Everything else is pure (<see cref="TournamentState"/>),
    /// so a bad file, a failed write or a disk race is settled here, once, where it can be seen.
    ///
    /// Courses are kept PER WORLD. tournament.json followed the player between worlds, so a new world
    /// inherited a ball played in another one. The file is shieldgolf/tournament-{world}.json now, and the
    /// old one, if still there, is renamed the first time it is needed, so no course vanishes in an update.
    /// </summary>
    public static class TournamentStore
    {
        /// <summary>The events kept with a course, so the list survives a restart without growing forever.</summary>
        const int KeepEvents = 200;

        /// <summary>shieldgolf/, under the BepInEx config folder: the folder every ShieldGolf file lives in.</summary>
        public static string Dir
        {
            // Combined fresh on every read, so it follows the config path BepInEx reports at that
            // moment.
            get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "shieldgolf"); }
        }

        /// <summary>
        /// This world's file, named by TournamentState.FileName from WorldName(); it is worked out
        /// on every read, so it changes once a world loads.
        /// </summary>
        public static string Path
        {
            get { return System.IO.Path.Combine(Dir, TournamentState.FileName(WorldName())); }
        }

        static string LegacyPath
        {
            // The shared file that Load moves into the per-world one.
            get { return System.IO.Path.Combine(Dir, "tournament.json"); }
        }

        /// <summary>The name of the loaded world, or "" when there is none yet: that never matches a saved
        /// file, so the tournament starts empty instead of borrowing another world's.</summary>
        public static string WorldName()
        {
            try {
                // Any exception from the world lookup also yields "", the same as no ZNet instance
                // or a null name.
                return ZNet.instance != null ? ZNet.instance.GetWorldName() ?? "" : "";
            } catch { return ""; }       // no world loaded yet
        }

        /// <summary>The error, or null.</summary>
        public static string Save(Tournament t, List<string> events)
        {
            try {
                // Creates the folder on the first save; it does nothing when the folder already
                // exists.
                System.IO.Directory.CreateDirectory(Dir);
                var state = TournamentState.From(t);
                // Only the newest KeepEvents entries are kept: with 250 events, GetRange(50, 200)
                // keeps entries 50 to 249. A shorter list is copied, so the state does not share
                // the caller's list. A null list leaves the log as TournamentState.From set it.
                if (events != null)
                    state.log = events.Count > KeepEvents ? events.GetRange(events.Count - KeepEvents, KeepEvents)
                                                          : new List<string>(events);

                // Writing to a temp file first means a failed write leaves the previous file as it
                // was.
                var tmp = Path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(state, Formatting.Indented) + "\n");
                // File.Replace needs the target to exist, so the first save of a world moves the
                // temp file in instead.
                if (File.Exists(Path)) File.Replace(tmp, Path, null);
                else File.Move(tmp, Path);
                return null;
            } catch (Exception e) {
                // Failures are logged and returned, not thrown, so callers get the message as the
                // result.
                Plugin.Log.LogError("[ShieldGolf] tournament: writing " + Path + " failed: " + e.Message);
                return e.Message;
            }
        }

        /// <summary>This world's courses, moving the old global file in when there is one. Sets
        /// <paramref name="refused"/> when that old file could not be read and was put aside.</summary>
        public static Tournament Load(out List<string> events, out bool refused)
        {
            // Outputs are set first, so every return path leaves them defined.
            events = new List<string>();
            refused = false;

            var world = Path;
            var legacy = LegacyPath;
            // When the world path and the legacy path are the same file, there is nothing to move.
            // Otherwise TournamentState.ShouldMoveLegacy decides from which of the two files
            // exist.
            bool moveLegacy = world != legacy
                              && TournamentState.ShouldMoveLegacy(File.Exists(world), File.Exists(legacy));
            // When moving, the legacy file is read in place of the world's file.
            var file = moveLegacy ? legacy : world;

            // No file at all is a normal start: an empty tournament, no events, nothing refused.
            if (!File.Exists(file))
                return new Tournament();

            try {
                var root = JObject.Parse(File.ReadAllText(file));
                TournamentState state;
                // A missing schema key casts to null, not 1, so such files go through the normal
                // path below.
                if ((int?) root["schema"] == 1) {
                    // the released file (no phase, no rounds): keep the holes, drop the play
                    TournamentServer.Warn(file + " is schema 1: keeping its holes, dropping its rounds");
                    state = new TournamentState {
                        schema = TournamentState.Schema,
                        holes  = root["holes"]?.ToObject<List<HoleState>>() ?? new List<HoleState>()
                    };
                } else {
                    // Any other schema is taken as the current shape; Validate below decides
                    // whether it is usable.
                    state = root.ToObject<TournamentState>();
                }

                // Validate returns a reason string, or null when the state is usable.
                var why = state == null ? "empty file" : state.Validate();
                if (why != null) {
                    // refused reports only the legacy file. A bad per-world file is still moved
                    // aside, but refused stays false.
                    refused = moveLegacy;
                    return Refuse(file, why);
                }

                // The saved log replaces the empty list only when the file has one.
                if (state.log != null) events = state.log;
                var t = state.ToTournament();

                // The legacy file is moved only after it parsed and validated, so a bad shared
                // file goes through Refuse instead.
                if (moveLegacy)
                    MoveLegacy(t, events, world, legacy);
                return t;
            } catch (Exception e) {
                // Parse and conversion errors take the same way out as a failed validation.
                refused = moveLegacy;
                return Refuse(file, e.Message);
            }
        }

        static void MoveLegacy(Tournament t, List<string> events, string world, string legacy)
        {
            // Save writes to Path, which is this world's file, so the courses exist there before
            // the shared file is renamed.
            Save(t, events);
            // If Save failed, the shared file stays in place, and ShouldMoveLegacy decides on the
            // next Load whether it is read again.
            if (!File.Exists(world)) return;                 // the copy failed and Save logged it
            // The new name carries the world, so a move from each world leaves its own trace.
            var keep = legacy + ".moved-to-" + TournamentState.SafeWorld(WorldName());
            if (File.Exists(keep))                           // an earlier move left one: keep both
                keep += "-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            try {
                File.Move(legacy, keep);
                TournamentServer.Log("tournament.json moved to " + System.IO.Path.GetFileName(world)
                                     + " as " + System.IO.Path.GetFileName(keep)
                                     + " (courses now kept per world)");
            } catch (Exception e) {
                // A failed rename is only warned about; the courses have already been saved to
                // this world's file.
                TournamentServer.Warn("could not rename " + legacy + ": " + e.Message);
            }
        }

        static Tournament Refuse(string file, string why)
        {
            // The timestamp keeps each refused file apart, and moving it off the load path stops
            // the next Load from tripping on it again.
            var bad = file + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            try { File.Move(file, bad); }
            catch (Exception e) { why += "; could not move it aside: " + e.Message; }
            TournamentServer.Warn(file + " not read (" + why + "), kept as " + bad + ", starting empty");
            // The caller always gets a usable empty tournament, never null.
            return new Tournament();
        }
    }
}
