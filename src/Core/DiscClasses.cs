/*
 * Maps shield prefabs to flight classes. Each class line lists prefabs before a colon and four or
 * five numbers after it; ParseLine checks one line, Build folds all lines into a prefab-to-class
 * dictionary where the first line to name a prefab keeps it, and OnePerLine picks one prefab per
 * line from that result. DefaultTable supplies the built-in lines, several sharing one class name,
 * and a helper for comma-separated prefab lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ShieldGolf.Core
{
    // One flight feel for a set of disc prefabs.
    public sealed class DiscClass
    {
        public const string PutterName = "putter";
        public const string DriverName = "driver";

        public string Name;
        public float Speed, Glide, Turn, Fade, Diameter;

        public static bool IsPutter(DiscClass c) { return c != null && c.Name == PutterName; }

        // A member of the putter class, or a prefab listed alongside.
        public static bool CanPutt(DiscClass c, string prefab, System.Collections.Generic.ICollection<string> puttAlso)
        {
            // A null class can never putt, even when its prefab is in puttAlso.
            return c != null && (IsPutter(c) || (prefab != null && puttAlso != null && puttAlso.Contains(prefab)));
        }
    }

    public static class ClassTable
    {
        // A line is 'Prefab,Prefab: speed, glide, turn, fade' and optionally a fifth number: the disc's diameter
        // in centimetres. Unset, the diameter is 0.
        public static DiscClass ParseLine(string name, string value, out string[] prefabs)
        {
            prefabs = null;
            if (string.IsNullOrEmpty(value)) throw new FormatException("class " + name + ": empty line");
            int colon = value.IndexOf(':');
            if (colon < 0) throw new FormatException("class " + name + ": expected 'Prefab,Prefab: speed, glide, turn, fade[, diameter cm]'");
            var prefs = new List<string>();
            // Blank names between commas are dropped: " A,,B " gives A and B.
            foreach (string raw in value.Substring(0, colon).Split(','))
            {
                string p = raw.Trim();
                if (p.Length > 0) prefs.Add(p);
            }
            if (prefs.Count == 0) throw new FormatException("class " + name + ": no shield prefabs before ':'");
            // Every comma splits, so a trailing comma adds an empty field that fails below as not
            // a number.
            var fields = value.Substring(colon + 1).Split(',');
            if (fields.Length != 4 && fields.Length != 5) throw new FormatException("class " + name + ": expected 4 or 5 numbers (speed, glide, turn, fade[, diameter cm]), got " + fields.Length);
            var n = new float[fields.Length];
            for (int i = 0; i < fields.Length; i++)
                if (!float.TryParse(fields[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n[i]))
                    throw new FormatException("class " + name + ": '" + fields[i].Trim() + "' is not a number");
            prefabs = prefs.ToArray();
            // The fifth number is centimetres and is stored in metres: 27.3 becomes 0.273.
            return new DiscClass { Name = name, Speed = n[0], Glide = n[1], Turn = n[2], Fade = n[3], Diameter = fields.Length == 5 ? n[4] / 100f : 0f };
        }

        // Prefab name to its class, first line winning when two lines name the same prefab (a warning names both).
        public static Dictionary<string, DiscClass> Build(IEnumerable<KeyValuePair<string, string>> lines, Action<string> warn)
        {
            // Ordinal keys, so prefab names match case-sensitively.
            var table = new Dictionary<string, DiscClass>(StringComparer.Ordinal);
            foreach (var kv in lines)
            {
                DiscClass c;
                string[] prefabs;
                // A bad line only warns and is skipped; warn is invoked directly, so it must not
                // be null.
                try { c = ParseLine(kv.Key, kv.Value, out prefabs); }
                catch (FormatException e) { warn(e.Message + "; class skipped"); continue; }
                foreach (string prefab in prefabs)
                {
                    DiscClass won;
                    // A prefab repeated within one line also reaches this branch and warns with
                    // the same class named twice.
                    if (table.TryGetValue(prefab, out won)) warn(prefab + " is listed in " + won.Name + " and " + c.Name + "; keeping " + won.Name);
                    else table[prefab] = c;
                }
            }
            return table;
        }

        // The first prefab of each line that won its table entry.
        public static List<string> OnePerLine(IEnumerable<KeyValuePair<string, string>> lines, Dictionary<string, DiscClass> table)
        {
            var names = new List<string>();
            // Each line's class object, once one of its prefabs is taken; a later line of the
            // same name skips the prefabs an earlier line won.
            var taken = new HashSet<DiscClass>();
            foreach (var kv in lines)
            {
                string[] prefabs;
                try { ParseLine(kv.Key, kv.Value, out prefabs); }
                catch (FormatException) { continue; }
                foreach (string p in prefabs)
                {
                    DiscClass c;
                    if (!table.TryGetValue(p, out c) || c.Name != kv.Key || !taken.Add(c)) continue;
                    names.Add(p);
                    break;
                }
            }
            return names;
        }
    }

    // The default class table as lines.
    public static class DefaultTable
    {
        /// <summary>
        /// Read through Names this gives a set holding ShieldWood, a mid in Lines, in the form
        /// CanPutt's puttAlso takes.
        /// </summary>
        public const string PuttAlso = "ShieldWood";

        // Prefab names from a comma-separated list, blanks skipped.
        public static HashSet<string> Names(string list)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (list == null) return set;
            foreach (string p in list.Split(',')) if (p.Trim().Length > 0) set.Add(p.Trim());
            return set;
        }

        /// <summary>
        /// An array of pairs rather than a dictionary because class names repeat as keys; order
        /// matters, since Build keeps the first line that names a prefab.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Lines =
        {
            new KeyValuePair<string, string>(DiscClass.PutterName, "ShieldBronzeBuckler: 3, 3, -1, 1"),
            new KeyValuePair<string, string>(DiscClass.PutterName, "ShieldIronBuckler: 2, 2, 0, 2"),
            new KeyValuePair<string, string>(DiscClass.PutterName, "ShieldCarapaceBuckler: 4, 3, 0, 3"),
            new KeyValuePair<string, string>(DiscClass.PutterName, "ShieldGoldBuckler: 4, 4, 0, 3"),
            new KeyValuePair<string, string>("mid", "ShieldWood: 5, 6, -1, 0"),
            new KeyValuePair<string, string>("mid", "ShieldBanded: 5, 5, 0, 2"),
            new KeyValuePair<string, string>("fairway", "ShieldSilver: 7, 7, -1, 1"),
            new KeyValuePair<string, string>(DiscClass.DriverName, "ShieldBlackmetal: 11, 6, -1, 2"),
            new KeyValuePair<string, string>(DiscClass.DriverName, "ShieldFlametal: 14, 5, -1, 3"),
            new KeyValuePair<string, string>(DiscClass.DriverName, "ShieldGold: 13, 5, 0, 3.5"),
            new KeyValuePair<string, string>("ultimate", "ShieldRoots: 2, 7, -1, 1, 27.3"),
        };
    }
}
