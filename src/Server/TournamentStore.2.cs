using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShieldGolf.Core;

namespace ShieldGolf.Server
{
    /// <summary>
    /// Disk side of the scoring model: where tournament.json goes, how to
    /// write it so a crash cannot leave it half there, and how to read it
    /// back without one bad file taking the course down.
    /// </summary>
    public static class TournamentStore
    {
        // Only the newest events are written to the file.
        private const int KeepEvents = 200;

        public static string Dir => System.IO.Path.Combine(Paths.ConfigPath, "shieldgolf");
        public static string Path => System.IO.Path.Combine(Dir, "tournament.json");

        /// <summary>
        /// Write the tournament through a temporary file, then swap it in.
        /// </summary>
        public static void Save(Tournament t, List<string> events)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var state = TournamentState.From(t);
                if (events != null)
                {
                    // Keeps only the last KeepEvents entries, so a log of 250 events writes
                    // entries 50 to 249. A null list leaves the log as TournamentState.From set
                    // it.
                    state.log = events.Count > KeepEvents
                        ? events.GetRange(events.Count - KeepEvents, KeepEvents)
                        : new List<string>(events);
                }
                // The temporary file sits next to the target, so the swap below happens inside one
                // directory.
                var tmp = Path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(state, Formatting.Indented) + "\n");
                // File.Replace needs the destination to exist already, so the first save moves the
                // file into place instead.
                if (File.Exists(Path))
                {
                    File.Replace(tmp, Path, null);
                }
                else
                {
                    File.Move(tmp, Path);
                }
            }
            catch (Exception e)
            {
                // Every failure is logged and swallowed, so a save never throws into the game. The
                // previous tournament.json stays as it was.
                Plugin.Log.LogError("[ShieldGolf] tournament: writing " + Path + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// Read it back. Anything wrong with the file — unreadable or invalid —
        /// sets the file aside and returns an empty tournament. A schema-1 file
        /// keeps its holes and drops its rounds.
        /// </summary>
        public static Tournament Load(out List<string> events)
        {
            events = new List<string>();
            // A missing file is a normal first start. It returns an empty tournament and moves
            // nothing aside.
            if (!File.Exists(Path))
            {
                return new Tournament();
            }
            try
            {
                var obj = JObject.Parse(File.ReadAllText(Path));
                TournamentState state;
                // The cast gives null when "schema" is absent, so such files take the
                // current-schema path.
                if ((int?)obj["schema"] == 1)
                {
                    Plugin.Log.LogWarning("[ShieldGolf] tournament: " + Path
                        + " is schema 1: keeping its holes, dropping its rounds");
                    state = new TournamentState
                    {
                        holes = obj["holes"]?.ToObject<List<HoleState>>() ?? new List<HoleState>(),
                    };
                }
                else
                {
                    state = obj.ToObject<TournamentState>();
                }
                // ToObject gives null for a JSON null. That case and a failed Validate both end in
                // Refuse.
                var why = state == null ? "empty file" : state.Validate();
                if (why != null)
                {
                    return Refuse(why);
                }
                if (state.log != null)
                {
                    // Events stay empty when the file has no log.
                    events = state.log;
                }
                return state.ToTournament();
            }
            catch (Exception e)
            {
                // Parse errors, read errors and conversion errors all end here, with the message
                // as the reason.
                return Refuse(e.Message);
            }
        }

        /// <summary>
        /// Moves the file aside as evidence and starts an empty tournament.
        /// </summary>
        private static Tournament Refuse(string why)
        {
            // The timestamp has second resolution. If a name is already taken in the same second,
            // Move fails, and that failure is only added to the log line.
            var aside = Path + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            try
            {
                File.Move(Path, aside);
            }
            catch (Exception e)
            {
                why += "; could not move it aside: " + e.Message;
            }
            Plugin.Log.LogWarning("[ShieldGolf] tournament: " + Path + " not read (" + why + "), kept as " + aside
                + ", starting empty");
            // An empty tournament is returned whether or not the file could be moved.
            return new Tournament();
        }
    }
}
