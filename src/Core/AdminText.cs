/*
 * Turns one console line into an AdminCommand and supplies the reply texts. Parse matches the
 * first word and hands course lines to ParseCourse. A malformed line comes back with its Kind set
 * and an Error to show, and an unrecognised one as Unknown with the usage. AdminOnly gives the
 * refusal text for the admin kinds and null for the rest.
 */
using System;
using System.Globalization;

namespace ShieldGolf.Core
{
    /// The `round` console's vocabulary: the usage text and the parser for it.
    public static class AdminText
    {
        public const string Usage = "round create [course number] [name] | join <name or number> | leave | list | close [name or number] | scores [name or number] | lost | void <player>";
        public const string CourseUsage = "course list | new <name> | edit <number or name> | rename <number> <name>";

        /// The reply a non-admin gets for a command that is for admins only.  Null for
        /// every other command.
        public static string AdminOnly(AdminKind k)
        {
            switch (k)
            {
                case AdminKind.Tee: return "tees are set by admins (adminlist.txt)";
                case AdminKind.Hole: return "baskets are set by admins (adminlist.txt)";
                case AdminKind.CourseNew: return "courses are made by admins (adminlist.txt)";
                case AdminKind.CourseEdit: return "courses are edited by admins (adminlist.txt)";
                case AdminKind.CourseRename: return "courses are renamed by admins (adminlist.txt)";
                case AdminKind.Void: return "void is for admins (adminlist.txt)";
                default: return null;
            }
        }

        public static AdminCommand Parse(string text)
        {
            // Unknown with the round usage is the reply to an empty line and to any unrecognised
            // first word.
            var bad = new AdminCommand { Kind = AdminKind.Unknown, Error = Usage };
            if (string.IsNullOrWhiteSpace(text)) return bad;
            // Runs of spaces collapse because empty entries are dropped, and rest rejoins
            // everything after the first word with single spaces.
            string[] w = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string rest = w.Length > 1 ? string.Join(" ", w, 1, w.Length - 1) : "";
            int n;
            // The first word is matched ignoring case. tee, hole, void and course are recognised
            // too, though Usage names none of them.
            switch (w[0].ToLowerInvariant())
            {
                case "create":
                    // A number first word is the course, the rest the name; any other first
                    // word starts the name.
                    if (w.Length >= 2 && int.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1)
                        return new AdminCommand { Kind = AdminKind.Create, Course = n,
                            Name = w.Length > 2 ? string.Join(" ", w, 2, w.Length - 2) : "" };
                    return new AdminCommand { Kind = AdminKind.Create, Name = rest };
                case "course": return ParseCourse(w, bad);
                case "join":
                    return rest.Length > 0
                        ? new AdminCommand { Kind = AdminKind.Join, Name = rest }
                        : new AdminCommand { Kind = AdminKind.Join, Error = "join needs a scored round's name or number: round join 1" };
                case "leave": return new AdminCommand { Kind = AdminKind.Leave };
                case "list": return new AdminCommand { Kind = AdminKind.List };
                // close and scores take an empty rest as a valid, empty Name.
                case "close": return new AdminCommand { Kind = AdminKind.Close, Name = rest };
                case "scores": return new AdminCommand { Kind = AdminKind.Scores, Name = rest };
                case "lost": return new AdminCommand { Kind = AdminKind.Lost };
                // `tee <n>` / `hole <n>` take a hole number; `hole <n> [par]` takes an
                // optional par, 3 when left out.
                case "tee":
                    // Words after the hole number are ignored.
                    if (w.Length >= 2 && int.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1)
                        return new AdminCommand { Kind = AdminKind.Tee, Number = n };
                    return new AdminCommand { Kind = AdminKind.Tee, Error = "tee needs a hole number: tee 1" };
                case "hole":
                    int par = Tournament.DefaultPar;
                    // par is only overwritten when a third word is present. "hole 4" gives par 3
                    // and "hole 4 5" gives par 5, while a non-number third word is an error. Words
                    // after the par are ignored.
                    if (w.Length >= 2 && int.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1
                        && (w.Length < 3 || int.TryParse(w[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out par)))
                        return new AdminCommand { Kind = AdminKind.Hole, Number = n, Par = par };
                    return new AdminCommand { Kind = AdminKind.Hole, Error = "hole needs a hole number and an optional par: hole 1 3" };
                case "void":
                    return rest.Length > 0
                        ? new AdminCommand { Kind = AdminKind.Void, Name = rest }
                        : new AdminCommand { Kind = AdminKind.Void, Error = "void needs a player name: void Olaf" };
                default:
                    return bad;
            }
        }

        /// The course layer; `w` is the already-split line and `unknown` the reply for a
        /// malformed one.
        private static AdminCommand ParseCourse(string[] w, AdminCommand unknown)
        {
            // Here rest starts at the third word, after "course" and the subcommand.
            string rest = w.Length > 2 ? string.Join(" ", w, 2, w.Length - 2) : "";
            // The Unknown command from Parse is reused with the course usage as its Error, so a
            // bare or unrecognised course line shows CourseUsage.
            unknown.Error = CourseUsage;
            if (w.Length < 2) return unknown;
            switch (w[1].ToLowerInvariant())
            {
                case "list": return new AdminCommand { Kind = AdminKind.CourseList };
                case "new":
                    return rest.Length > 0
                        ? new AdminCommand { Kind = AdminKind.CourseNew, Name = rest }
                        : new AdminCommand { Kind = AdminKind.CourseNew, Error = "course new needs a name: course new Short 9" };
                case "edit":
                    return rest.Length > 0
                        ? new AdminCommand { Kind = AdminKind.CourseEdit, Name = rest }
                        : new AdminCommand { Kind = AdminKind.CourseEdit, Error = "course edit needs a course number or name: course edit 2" };
                case "rename":
                    string name = w.Length > 3 ? string.Join(" ", w, 3, w.Length - 3) : "";
                    int n;
                    // Needs at least four words and a positive number. "course rename 1 Front 9"
                    // gives number 1 and the name "Front 9", while "course rename 1" is an error.
                    return w.Length > 3 && int.TryParse(w[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1
                        ? new AdminCommand { Kind = AdminKind.CourseRename, Number = n, Name = name }
                        : new AdminCommand { Kind = AdminKind.CourseRename, Error = "course rename needs a number and a name: course rename 1 Front 9" };
                default:
                    return unknown;
            }
        }
    }

    /// The commands Parse tells apart; Unknown is an empty or unrecognised line.
    public enum AdminKind
    {
        Unknown,
        Create, Join, Leave, List, Close, Scores, Lost,
        Tee, Hole, Void,
        CourseList, CourseNew, CourseEdit, CourseRename,
    }

    /// One parsed console line. Error is null when the line is well formed; Course, Number and
    /// Par are 0 where the kind takes none.
    public struct AdminCommand
    {
        public AdminKind Kind;
        public string    Name;
        public string    Error;
        public int       Course;
        public int       Number;
        public int       Par;
    }
}
