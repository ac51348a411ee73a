/*
 * Draws two kinds of ground outline for the local player: a green outline of the next hole's tee
 * box, and three find rings around the last thrown shield. Tick runs every frame; it keeps the tee
 * outline in step with the scorecard and hides the find rings once their time is up. Find is
 * called on demand: it draws the rings and returns a message for the player. Line renderers are
 * created on first use and reused after that.
 */
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    public static class CourseMarks
    {
        private const float Width = 0.2f;
        /// <summary>
        /// Seconds the find rings stay visible after Find.
        /// </summary>
        private const float FindSec = 30f;
        private const float TeeInset = 0.15f;

        private static readonly Color TeeGreen = new Color(0.1f, 1f, 0.2f);
        /// <summary>
        /// One colour per find ring. The array length sets how many rings are made, so
        /// Rings.FindRadii must supply at least that many radii.
        /// </summary>
        private static readonly Color[] FindColours = new Color[]
        {
            new Color(0.95f, 0.85f, 0.25f),
            new Color(0.95f, 0.6f, 0.2f),
            new Color(0.9f, 0.3f, 0.25f)
        };

        private static LineRenderer _tee;
        private static LineRenderer[] _find;
        /// <summary>
        /// _teeKey holds the tee bounds last drawn, as text. _findUntil is the Time.time after
        /// which the find rings are hidden.
        /// </summary>
        private static string _teeKey;
        private static float _findUntil = -1f;

        public static void Tick(Player p)
        {
            TickTee(p);
            if (_find != null && Time.time > _findUntil)
            {
                foreach (LineRenderer line in _find)
                    line.enabled = false;
            }
        }

        private static void TickTee(Player p)
        {
            Card card = TournamentClient.State?.Mine;
            // The tee shows only while the card is idle, or playing with no hole open. The hole
            // index must also be inside the list and that hole must have a tee; the index check
            // guards the list lookup below.
            bool show = p != null && !p.IsDead() && TournamentClient.On && card != null
                && (card.Status == CardStatus.Idle || card.Status == CardStatus.Playing && !card.HoleOpen)
                && card.HoleIndex < card.Holes.Count && card.Holes[card.HoleIndex].HasTee;
            if (!show)
            {
                if (_tee != null)
                    _tee.enabled = false;
                _teeKey = null;
                return;
            }
            TeeBox tee = card.Holes[card.HoleIndex].Tee;
            // Bounds are rounded to 0.1 in the key, so small shifts do not redraw: a MinX of 12.34
            // and one of 12.31 both give 12.3.
            string key = Invariant.F("{0:0.0},{1:0.0},{2:0.0},{3:0.0}", new object[] { tee.MinX, tee.MinZ, tee.MaxX, tee.MaxZ });
            if (_tee == null)
                _tee = GroundLine.New("shieldgolf_next_tee", TeeGreen, Width);
            if (key != _teeKey)
            {
                _teeKey = key;
                // The tee outline is draped by raycast around the tee's height rather than by
                // terrain height.
                GroundLine.Drape(_tee, Rings.TeeOutline(tee, 0.5f, TeeInset), tee.Y, false);
            }
            _tee.enabled = true;
        }

        public static string Find(Player p)
        {
            Vector3? at = null;
            if (!TournamentClient.LastThrown.IsNone())
            {
                // The thrown shield's live network position is preferred; when GetZDO returns
                // nothing, the scorecard lie below is used instead.
                ZDO zdo = ZDOMan.instance?.GetZDO(TournamentClient.LastThrown);
                if (zdo != null)
                    at = zdo.GetPosition();
            }
            Card card = TournamentClient.State?.Mine;
            if (!at.HasValue && card != null && card.HasLie)
                at = UnityV3.ToUnity(card.Lie);
            if (!at.HasValue)
                return "no thrown shield to find (or it is too far for this game to know)";

            if (_find == null)
            {
                _find = new LineRenderer[FindColours.Length];
                for (int i = 0; i < _find.Length; i++)
                    _find[i] = GroundLine.New("shieldgolf_find_" + i.ToString(), FindColours[i], Width);
            }
            for (int i = 0; i < _find.Length; i++)
            {
                // Each ring is a 24-point circle of radius FindRadii[i], draped on the terrain
                // height.
                GroundLine.Drape(_find[i], Rings.Circle(UnityV3.ToV3(at.Value), Rings.FindRadii[i], 24), at.Value.y, true);
                _find[i].enabled = true;
            }
            // Calling Find again restarts the 30 s window.
            _findUntil = Time.time + FindSec;

            float distance = 0f;
            if (p != null)
            {
                Vector3 pos = p.transform.position;
                // Distance is horizontal only. A player at (0, 50, 0) and a shield at (30, 10, 40)
                // are 50 m apart. Without a player the distance stays 0.
                distance = Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(at.Value.x, 0f, at.Value.z));
            }
            return Invariant.F("your shield is {0:0} m away: rings at 10, 20 and 50 m around it for {1:0} s", new object[] { distance, FindSec });
        }
    }
}
