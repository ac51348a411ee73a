using System;
using System.Collections.Generic;
using System.Globalization;

namespace ShieldGolf.Core
{
    // The disc class config lines as a prefab-name -> DiscClass table. The
    // shipped defaults live in DefaultTable; the same function builds the table
    // from the config file and from them.
    public static class ClassTable
    {
        // One line: "Prefab,Prefab: speed, glide, turn, fade[, diameter cm]".
        public static DiscClass ParseLine(string name, string value, out string[] prefabs)
        {
            prefabs = null;
            // A null or empty line is rejected before any parsing, so prefabs stays null whenever
            // this throws.
            if (string.IsNullOrEmpty(value)) throw new FormatException("class " + name + ": empty line");
            var colon = value.IndexOf(':');
            if (colon < 0) throw new FormatException(
                "class " + name + ": expected 'Prefab,Prefab: speed, glide, turn, fade[, diameter cm]'");

            var list = new List<string>();
            // Blank names between commas are dropped, so "A,,B:" lists two prefabs.
            foreach (var part in value.Substring(0, colon).Split(','))
            {
                var s = part.Trim();
                if (s.Length > 0) list.Add(s);
            }
            if (list.Count == 0) throw new FormatException(
                "class " + name + ": no shield prefabs before ':'");

            // Everything after the first colon is numbers; a second colon makes a field fail to
            // parse.
            var fields = value.Substring(colon + 1).Split(',');
            if (fields.Length != 4 && fields.Length != 5) throw new FormatException(
                "class " + name + ": expected 4 or 5 numbers (speed, glide, turn, fade[, diameter cm]), got "
                + fields.Length);
            var numbers = new float[fields.Length];
            // InvariantCulture keeps "27.3" a decimal whatever the machine's locale, where a comma
            // decimal would clash with the field separator.
            for (var i = 0; i < fields.Length; i++)
                if (!float.TryParse(fields[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
                        out numbers[i]))
                    throw new FormatException("class " + name + ": '" + fields[i].Trim() + "' is not a number");

            // prefabs is only set once every check has passed, so a caller that catches the
            // exception never sees a half-parsed list.
            prefabs = list.ToArray();
            // The optional fifth number is in centimetres and is stored in metres: 27.3 becomes
            // 0.273. Without it Diameter is 0, which FlightModel.Dia reads as the standard disc.
            return new DiscClass {
                Name = name, Speed = numbers[0], Glide = numbers[1], Turn = numbers[2], Fade = numbers[3],
                Diameter = fields.Length == 5 ? numbers[4] / 100f : 0f };
        }

        // Build the prefab -> class table. A bad line is reported through warn
        // and skipped; a prefab in two classes keeps the earlier of those lines.
        public static Dictionary<string, DiscClass> Build(
            IEnumerable<KeyValuePair<string, string>> lines, Action<string> warn)
        {
            // Ordinal comparison: prefab names match case-sensitively and independent of culture.
            var table = new Dictionary<string, DiscClass>(StringComparer.Ordinal);
            foreach (var line in lines)
            {
                DiscClass cls;
                string[] prefabs;
                try { cls = ParseLine(line.Key, line.Value, out prefabs); }
                catch (FormatException e) { warn(e.Message + "; class skipped"); continue; }
                foreach (var p in prefabs)
                {
                    DiscClass earlier;
                    // First line wins, so the order of the lines decides which class a prefab
                    // shared by two classes belongs to.
                    if (table.TryGetValue(p, out earlier))
                        warn(p + " is listed in " + earlier.Name + " and " + cls.Name
                            + "; keeping " + earlier.Name);
                    else table[p] = cls;
                }
            }
            return table;
        }

        // The first prefab of each class that the table maps to that class, in
        // the lines' order.
        public static List<string> OnePerClass(
            IEnumerable<KeyValuePair<string, string>> lines, Dictionary<string, DiscClass> table)
        {
            var list = new List<string>();
            // Classes already given an entry: a later line of the same name passes over the
            // prefabs an earlier line won.
            var taken = new HashSet<DiscClass>();
            foreach (var line in lines)
            {
                string[] prefabs;
                // Lines are parsed again rather than kept from Build; a line Build skipped is
                // skipped here too.
                try { ParseLine(line.Key, line.Value, out prefabs); } catch (FormatException) { continue; }
                foreach (var p in prefabs)
                {
                    DiscClass cls;
                    // A prefab that an earlier class already claimed is passed over, so each entry
                    // really flies as the class it is listed under.
                    if (table.TryGetValue(p, out cls) && cls.Name == line.Key && taken.Add(cls)) { list.Add(p); break; }
                }
            }
            return list;
        }
    }
}
