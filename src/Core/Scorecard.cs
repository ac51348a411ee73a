/*
 * Static helpers that turn lists of strokes into totals, to-par figures and text lines, and keep
 * no state. ToPar matches each stroke to the par at the same index. Leaderboard ranks finished
 * cards and cards under way separately. It then appends the best score on each hole, using the
 * helpers above.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ShieldGolf.Core
{
    // Pure totals and messages for a card of strokes against the per-hole pars. A card may cover
    // only the holes played so far: totals and to-par use just the holes the card holds.
    public static class Scorecard
    {
        public const string InLine = "IN the basket! ";

        public static string ToParText(int toPar)
        {
            // Examples: 0 gives "E", 2 gives "+2", and -1 gives "-1", with the minus sign coming
            // from ToString.
            return toPar == 0 ? "E" : (toPar > 0 ? "+" + toPar.ToString(CultureInfo.InvariantCulture)
                                                 : toPar.ToString(CultureInfo.InvariantCulture));
        }

        // "Hole 4: 5 (par 4) +1".
        public static string Line(int hole, int strokes, int par)
        {
            return Invariant.F("Hole {0}: {1} (par {2}) {3}", hole, strokes, par, ToParText(strokes - par));
        }

        public static int Total(IList<int> card)
        {
            int t = 0;
            // An empty card totals 0.
            foreach (int s in card) t += s;
            return t;
        }

        // To par of a card against the course pars at the card's own length.
        public static int ToPar(IList<int> card, IList<int> pars)
        {
            int toPar = 0;
            for (int i = 0; i < card.Count; i++)
            {
                // A stroke past the end of pars counts against par 0. Example: card [4, 5] with
                // pars [4] gives 0 + 5 = 5.
                toPar += card[i] - (i < pars.Count ? pars[i] : 0);
            }
            return toPar;
        }

        public static string FinishLine(IList<int> card, IList<int> pars)
        {
            return Invariant.F("finished: {0} ({1})", Total(card), ToParText(ToPar(card, pars)));
        }

        // Leaderboard of finished cards only.
        public static string Leaderboard(IEnumerable<CardSummary> finished, IList<int> pars)
        {
            // With no cards under way, no "Playing:" line is written.
            return Leaderboard(finished, new CardSummary[0], pars);
        }

        // The finished cards ranked by total, then the cards under way ranked by to-par over the
        // holes played so far, then the best score on each hole across all cards.
        public static string Leaderboard(IEnumerable<CardSummary> finished, IEnumerable<CardSummary> playing, IList<int> pars)
        {
            List<CardSummary> order = new List<CardSummary>(finished);
            List<CardSummary> under = new List<CardSummary>(playing);
            if (order.Count == 0 && under.Count == 0) return "No finished rounds yet.";
            order.Sort(delegate(CardSummary a, CardSummary b)
            {
                // Lower total ranks first, with ties broken by ordinal name. Ranks always count
                // up, so two players on 54 come out as "1. Ann 54" and "2. Bob 54".
                int byScore = Total(a.Scores).CompareTo(Total(b.Scores));
                return byScore != 0 ? byScore : string.CompareOrdinal(a.Name, b.Name);
            });
            StringBuilder sb = new StringBuilder();
            // When only cards under way exist, this header still comes before the Playing line.
            if (order.Count == 0) sb.Append("No finished rounds yet.\n");
            for (int i = 0; i < order.Count; i++)
            {
                sb.Append(Invariant.F("{0}. {1} {2} ({3})\n",
                    i + 1, order[i].Name, Total(order[i].Scores), ToParText(ToPar(order[i].Scores, pars))));
            }
            if (under.Count > 0)
            {
                // Cards with nothing scored yet come after every played one; ties fall back to the name.
                under.Sort(delegate(CardSummary a, CardSummary b)
                {
                    // An empty card sorts after any card with a score. Among two empty cards,
                    // ToPar is 0 for both, so the name decides.
                    if ((a.Scores.Count == 0) != (b.Scores.Count == 0)) return a.Scores.Count == 0 ? 1 : -1;
                    int byScore = ToPar(a.Scores, pars).CompareTo(ToPar(b.Scores, pars));
                    return byScore != 0 ? byScore : string.CompareOrdinal(a.Name, b.Name);
                });
                List<string> names = new List<string>();
                foreach (CardSummary c in under)
                {
                    // Examples: "Cy 9 after 2 (+1)" for a card with scores, and "Dee on hole 1"
                    // for an empty one.
                    names.Add(c.Scores.Count == 0
                        ? c.Name + " on hole 1"
                        : Invariant.F("{0} {1} after {2} ({3})", c.Name, Total(c.Scores), c.Scores.Count,
                            ToParText(ToPar(c.Scores, pars))));
                }
                sb.Append("Playing: ").Append(string.Join(", ", names.ToArray())).Append('\n');
            }
            sb.Append("Best per hole:");
            List<CardSummary> every = new List<CardSummary>(order);
            every.AddRange(under);
            // Only as many holes as pars holds are reported. The strict < keeps the first holder
            // on a tie, finished cards in rank order first. A hole no card has reached is left
            // out.
            for (int i = 0; i < pars.Count; i++)
            {
                int best = int.MaxValue;
                string holder = null;
                foreach (CardSummary c in every)
                {
                    if (i < c.Scores.Count && c.Scores[i] < best)
                    {
                        best = c.Scores[i];
                        holder = c.Name;
                    }
                }
                if (holder != null)
                {
                    sb.Append(Invariant.F(" {0}:{1} ({2})", i + 1, best, holder));
                }
            }
            return sb.ToString();
        }
    }
}
