/*
 * Creates closed line loops and lays them just above the ground. New makes a hidden, persistent,
 * world-space renderer in a given colour. Drape then sets its points, lifting each one to the
 * terrain height or to the first surface found by a short downward raycast.
 */
using ShieldGolf.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShieldGolf
{
    public static class GroundLine
    {
        private const float AboveGround = 0.05f;
        /// <summary>
        /// Built on the first Drape; 0 means it has not been built yet.
        /// </summary>
        private static int _groundMask;

        public static LineRenderer New(string name, Color c, float width)
        {
            // If neither shader is found, no material is set and only the line's start and end
            // colours apply.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            GameObject go = new GameObject(name);
            // The object survives scene loads, so renderers kept in static fields stay valid.
            Object.DontDestroyOnLoad(go);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            // Loop joins the last point to the first, so ring point lists need not repeat their
            // first point.
            lr.loop = true;
            lr.widthMultiplier = width;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            if (shader != null)
                lr.material = new Material(shader) { color = c };
            lr.startColor = lr.endColor = c;
            // Created hidden; callers enable the line after draping it.
            lr.enabled = false;
            return lr;
        }

        public static void Drape(LineRenderer lr, V3[] pts, float y0, bool terrain)
        {
            if (_groundMask == 0)
                _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain");
            Vector3[] positions = new Vector3[pts.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                float height;
                // The terrain height is used only when requested, when a ZoneSystem exists and
                // when it reports a height; otherwise the raycast below is used.
                if (terrain && ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGroundHeight(new Vector3(pts[i].X, y0, pts[i].Z), out height))
                {
                    // Each point is lifted 0.05 m so the line sits above the surface it lies on.
                    positions[i] = new Vector3(pts[i].X, height + AboveGround, pts[i].Z);
                }
                else
                {
                    RaycastHit hit;
                    // The ray starts 1.5 m above y0 and reaches 6 m, so with y0 = 10 it finds
                    // surfaces from 11.5 down to 5.5. On a miss the point stays at y0.
                    float y = Physics.Raycast(new Vector3(pts[i].X, y0 + 1.5f, pts[i].Z), Vector3.down, out hit, 6f, _groundMask, QueryTriggerInteraction.Ignore)
                        ? hit.point.y
                        : y0;
                    positions[i] = new Vector3(pts[i].X, y + AboveGround, pts[i].Z);
                }
            }
            lr.positionCount = positions.Length;
            lr.SetPositions(positions);
        }
    }
}
