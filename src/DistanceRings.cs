/*
 * While the option is on and a throw is armed, draws three coloured ground rings around the point
 * under the crosshair, sized from the tap-in range through Rings.Radii. Tick runs every frame and
 * either hides the rings, leaves them as they are, or rebuilds them through Build. Build creates
 * the renderers on first use.
 */
using ShieldGolf.Core;
using UnityEngine;

namespace ShieldGolf
{
    public static class DistanceRings
    {
        private const float Width = 0.08f;
        private const float MoveMetres = 0.2f;

        private static readonly Color[] Colours = new Color[]
        {
            new Color(0.35f, 0.85f, 0.35f),
            new Color(0.95f, 0.85f, 0.25f),
            new Color(0.95f, 0.5f, 0.2f)
        };

        private static LineRenderer[] _rings;
        private static float _radius0;
        /// <summary>
        /// A NaN centre makes any distance test against it fail, so nothing can match it by
        /// accident before the first Build.
        /// </summary>
        private static Vector3 _centre = new Vector3(float.NaN, 0f, 0f);

        public static void Tick(Player p)
        {
            Vector3 aim;
            // The rings are hidden when the option is off, there is no player, the throw is not
            // armed, the player is dead, or no aim point is found.
            if (!(Plugin.DistanceRingsOn.Value && p != null && PlayerPatches.Input.Armed && !p.IsDead())
                || !DiscThrow.TryAimPoint(p.GetLookDir(), out aim))
            {
                Hide();
                return;
            }
            float r0 = Plugin.InputSettings.TapInRange;
            if (_rings != null && _rings[0].enabled)
            {
                // Squared lengths avoid a square root. An aim move of 0.1 m gives 0.01 < 0.04, so
                // nothing is redrawn; a move of 0.3 m gives 0.09, so the rings are rebuilt. A
                // changed tap-in range always rebuilds.
                if ((aim - _centre).sqrMagnitude < MoveMetres * MoveMetres && r0 == _radius0)
                    return;
            }
            Build(aim, r0);
        }

        private static void Build(Vector3 centre, float r0)
        {
            if (_rings == null)
                Create();
            _centre = centre;
            _radius0 = r0;
            // Build reads one radius per ring, so Rings.Radii must return at least as many values
            // as there are colours.
            float[] radii = Rings.Radii(r0);
            for (int i = 0; i < _rings.Length; i++)
            {
                V3[] pts = Rings.Circle(UnityV3.ToV3(centre), radii[i], 24);
                // Rings follow the terrain height, with the aim point's height as the fallback.
                GroundLine.Drape(_rings[i], pts, centre.y, true);
                _rings[i].enabled = true;
            }
        }

        private static void Create()
        {
            _rings = new LineRenderer[Colours.Length];
            for (int i = 0; i < _rings.Length; i++)
                _rings[i] = GroundLine.New("shieldgolf_ring_" + i.ToString(), Colours[i], Width);
        }

        private static void Hide()
        {
            if (_rings == null)
                return;
            foreach (LineRenderer ring in _rings)
            {
                // Unity's null test is also true for destroyed objects, so this skips rings that
                // no longer exist.
                if (ring != null)
                    ring.enabled = false;
            }
        }
    }
}
