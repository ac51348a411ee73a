/*
 * While the local player must play from a lie, draws a ring of the lock radius around the lie,
 * shaped by Rings.LieArc. It is green while the player is inside the lock area and orange outside.
 * Tick rebuilds the points only when the lie moves more than 0.2 m, the radius changes or the ring
 * was hidden. It recolours only when the inside state flips or the ring reappears.
 */
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    public static class LieRing
    {
        private const float Width = 0.15f;
        private const float MoveMetres = 0.2f;

        private static readonly Color Inside = new Color(0.1f, 1f, 0.2f);
        private static readonly Color Outside = new Color(1f, 0.5f, 0.1f);

        private static LineRenderer _ring;
        private static float _radius;
        private static bool _inside;
        /// <summary>
        /// The NaN centre makes the first distance test fail, and the hidden ring forces the first
        /// Build anyway.
        /// </summary>
        private static Vector3 _centre = new Vector3(float.NaN, 0f, 0f);

        public static void Tick(Player p)
        {
            // The code below reads State.Mine without checks, so it relies on HoldsLie being true
            // only when a card exists.
            if (p == null || p.IsDead() || !TournamentClient.HoldsLie)
            {
                Hide();
                return;
            }
            Card card = TournamentClient.State.Mine;
            Vector3 lie = UnityV3.ToUnity(card.Lie);
            float radius = Tournament.LockRadius(card);
            bool inside = Tournament.InLockArea(card, UnityV3.ToV3(p.transform.position));
            if (_ring == null)
                Create();
            // A hidden ring is rebuilt when it reappears, because the lie may have moved while it
            // was off.
            if (!_ring.enabled || (lie - _centre).sqrMagnitude > MoveMetres * MoveMetres || radius != _radius)
                Build(lie, radius);
            // The colour is also reapplied whenever the ring was hidden, since _inside may be
            // stale by then.
            if (inside != _inside || !_ring.enabled)
            {
                _inside = inside;
                Color colour = inside ? Inside : Outside;
                _ring.startColor = _ring.endColor = colour;
                // The material can be absent when GroundLine found no shader.
                if (_ring.material != null)
                    _ring.material.color = colour;
            }
            _ring.enabled = true;
        }

        private static void Build(Vector3 centre, float radius)
        {
            _centre = centre;
            _radius = radius;
            Card card = TournamentClient.State.Mine;
            // Toward and ForwardLimit from the card shape the arc, drawn with 24 segments.
            V3[] pts = Rings.LieArc(UnityV3.ToV3(centre), Tournament.Toward(card), radius, Tournament.ForwardLimit(card), 24);
            // Draped by raycast around the lie's height rather than by terrain height.
            GroundLine.Drape(_ring, pts, centre.y, false);
        }

        private static void Create()
        {
            _ring = GroundLine.New("shieldgolf_lie_ring", Inside, Width);
        }

        private static void Hide()
        {
            if (_ring != null)
                _ring.enabled = false;
        }
    }
}
