/*
 * Builds the one-line HUD prompt from the server's latest StateMsg, the player's shield and the
 * player's position. Checks run from the broadest down: no reply, a version mismatch, no round or
 * card, then the card's status. Only a card in play gets the hole, the stroke, the lie and the
 * running total.
 */
namespace ShieldGolf.Core
{
    /// What the HUD prompt says each cycle, read from the player's own state in the
    /// server's reply. Null means no prompt — the game stays silent before the server's
    /// first reply.
    public static class LieLock
    {
        public static string Status(StateMsg s, bool noServer, bool holdsOwnShield, V3 player)
        {
            if (s == null) return noServer ? "no scored-round server" : null;
            // Versions must match as exact strings.
            if (s.ServerVersion != ModInfo.Version)
                return "scored-round server runs ShieldGolf " + s.ServerVersion + ", you run " + ModInfo.Version;
            Card me = s.Mine;
            if (string.IsNullOrEmpty(s.Tournament) || me == null)
                return "casual play · round create, or join one from round list";
            string round = s.Tournament;
            switch (me.Status)
            {
                case CardStatus.Finished: return round + " · round finished";
                case CardStatus.Void: return round + " · round void: " + me.Why;
                case CardStatus.Playing: break;
                default: return round + " · throw from tee 1 to start your round";
            }
            // The hole number comes from the card's hole list when the index is within it, else
            // from index + 1.
            int num = me.HoleIndex < me.Holes.Count ? me.Holes[me.HoleIndex].Number : me.HoleIndex + 1;
            // The total appears only once a score exists, and it ends every in-play line.
            string total = me.Scores.Count > 0
                ? string.Format(" · total {0} ({1})", Scorecard.Total(me.Scores), Scorecard.ToParText(Scorecard.ToPar(me.Scores, me.Pars())))
                : "";
            if (!me.HoleOpen)
                return round + " · hole " + num + " · from the tee" + total;
            const string how = " · beside the basket, your lie";
            string line = round + " · hole " + num + " · stroke " + me.Strokes;
            // Lie guidance shows only when the card has a lie and the player holds their own
            // shield.
            if (me.HasLie && holdsOwnShield)
            {
                // Distance is flat, over X and Z, and is shown in whole metres, so 23.6 gives
                // "24". Outside the lie area, more than 20 m away switches to the walk-back
                // wording.
                float dist = V3.DistXz(player, me.Lie);
                if (Tournament.InLieArea(me, player, Tournament.LockRadius(me), Tournament.ForwardLimit(me)))
                    line += me.LieOnBasket ? how : " · on your lie";
                else
                    line += dist > 20f
                        ? string.Format(" · hole {0} is not finished: walk back to your lie, {1} m", num, dist.ToString("0", System.Globalization.CultureInfo.InvariantCulture))
                        : " · walk to your lie, " + dist.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m";
            }
            return line + total;
        }
    }
}
