/*
 * Turns a console command's argument array into its trimmed words after the command word, dropping
 * blank entries; a null array gives an empty list.
 */
using System.Collections.Generic;

namespace ShieldGolf.Core
{
    public static class CommandArgs
    {
        // Words of a console command, minus the command word itself: `discbasket wide narrow`
        // is {"wide", "narrow"}, not {"discbasket", "wide", "narrow"}.
        public static List<string> Words(string[] args)
        {
            var words = new List<string>();
            if (args == null) return words;
            for (int i = 1; i < args.Length; i++)
                if (!string.IsNullOrWhiteSpace(args[i])) words.Add(args[i].Trim());
            return words;
        }
    }
}
