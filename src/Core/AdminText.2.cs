/*
 * Turns one admin command line into an AdminCommand: the first word, lower-cased, picks the kind,
 * and the words after it become a name or numbers. Blank input and unknown first words give an
 * Unknown command carrying the usage text as its Error. A command missing a required argument
 * keeps its own kind but carries an Error showing the expected form, so callers should check Error
 * before acting.
 */
using System;
using System.Globalization;

namespace ShieldGolf.Core
{
    public static class AdminText
    {
        public const string Usage = "round create [name] | join <name or number> | leave | list | close [name or number] | scores [name or number] | lost | void <player>";

        public static AdminCommand Parse(string text)
        {
            // Shared reply for blank input and for unrecognised first words.
            AdminCommand bad = new AdminCommand { Kind = AdminKind.Unknown, Error = Usage };
            if (string.IsNullOrWhiteSpace(text))
            {
                return bad;
            }
            // The text is non-blank and trimmed, so at least one word exists and words[0] is safe;
            // only spaces separate words, so a tab stays inside a word.
            var words = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var word = words[0].ToLowerInvariant();
            // The rest of the line as one string, so names may hold spaces.
            var rest = words.Length > 1 ? String.Join(" ", words, 1, words.Length - 1) : "";
            switch (word)
            {
                case "create":
                    // create, close and scores also accept no name, which leaves Name as an empty
                    // string.
                    return new AdminCommand { Kind = AdminKind.Create, Name = rest };
                case "join":
                    return rest.Length > 0
                        ? new AdminCommand { Kind = AdminKind.Join, Name = rest }
                        : new AdminCommand { Kind = AdminKind.Join, Error = "join needs a scored round's name or number: round join 1" };
                case "leave":
                    return new AdminCommand { Kind = AdminKind.Leave };
                case "list":
                    return new AdminCommand { Kind = AdminKind.List };
                case "close":
                    return new AdminCommand { Kind = AdminKind.Close, Name = rest };
                case "scores":
                    return new AdminCommand { Kind = AdminKind.Scores, Name = rest };
                case "lost":
                    return new AdminCommand { Kind = AdminKind.Lost };
                case "tee":
                {
                    int number;
                    // Only the second word is read: "tee 2 x" gives Number 2, while "tee 0" or
                    // "tee x" give the error.
                    return words.Length >= 2
                        && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                        && number >= 1
                        ? new AdminCommand { Kind = AdminKind.Tee, Number = number }
                        : new AdminCommand { Kind = AdminKind.Tee, Error = "tee needs a hole number: tee 1" };
                }
                case "hole":
                {
                    int number;
                    // Par stays 3 when no third word is given: "hole 4" gives Par 3, "hole 4 5"
                    // gives Par 5, and "hole 4 x" gives the error.
                    int par = 3;
                    return words.Length >= 2
                        && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                        && number >= 1
                        && (words.Length < 3 || int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out par))
                        ? new AdminCommand { Kind = AdminKind.Hole, Number = number, Par = par }
                        : new AdminCommand { Kind = AdminKind.Hole, Error = "hole needs a hole number and an optional par: hole 1 3" };
                }
                case "void":
                    return rest.Length > 0
                        ? new AdminCommand { Kind = AdminKind.Void, Name = rest }
                        : new AdminCommand { Kind = AdminKind.Void, Error = "void needs a player name: void Olaf" };
                default:
                    return bad;
            }
        }
    }
}
