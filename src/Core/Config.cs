/*
 * Ties settings fields to INI keys: DocAttribute carries a field's help text, FeelAttribute marks
 * the control keys left open, and ConfigNames derives snake_case keys and decides from section and
 * key whether a value is locked.
 */
using System;
using System.Reflection;
using System.Text;

namespace ShieldGolf.Core
{
    // The documentation of a settings field.
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DocAttribute : Attribute
    {
        public readonly string Text;

        public DocAttribute(string text)
        {
            Text = text;
        }
    }

    // Marks a control key the player may change.
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class FeelAttribute : Attribute
    {
    }

    // What an INI key is called, and whether it is locked: every listed section as a whole, and the
    // control keys except those marked [Feel].
    public static class ConfigNames
    {
        public static readonly string[] LockedSections = {
            "physics", "discs", "skill",
            "wear", "basket1", "basket2",
            "basket3", "basket4", "basket5",
        };

        public static bool IsLocked(string section, string key, Type controls)
        {
            if (Array.IndexOf(LockedSections, section) >= 0) return true;
            if (section != "controls") return false;
            // Control keys are found by comparing each public instance field's Snake name with the
            // key, so a key must be written in exactly that lower snake form.
            foreach (var field in controls.GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (Snake(field.Name) == key) return Attribute.GetCustomAttribute(field, typeof(FeelAttribute)) == null;
            // A controls key that matches no field is locked as well.
            return true;
        }

        // MaxTiltDeg to max_tilt_deg.
        public static string Snake(string name)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i > 0 && char.IsUpper(c))
                {
                    char prev = name[i - 1];
                    bool beforeLower = i + 1 < name.Length && char.IsLower(name[i + 1]);
                    // A capital after a lower letter or digit starts a word, and so does the last
                    // capital of a run when a lower letter follows: HTTPServer becomes
                    // http_server, Basket1Low becomes basket1_low.
                    if (char.IsLower(prev) || char.IsDigit(prev) || (char.IsUpper(prev) && beforeLower)) sb.Append('_');
                }
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        public static string Doc(FieldInfo f)
        {
            var doc = f == null ? null : (DocAttribute)Attribute.GetCustomAttribute(f, typeof(DocAttribute));
            return doc != null ? doc.Text : null;
        }
    }
}
