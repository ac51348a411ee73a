// Stand-in for Unity's Physics, RaycastHit, LayerMask and QueryTriggerInteraction: plain, written
// from what the mod calls; not the real library. No solver: one fixed step moves each
// non-kinematic Rigidbody as a small sphere, stops it at the ground (StandIn.World.GroundHeight)
// and at the live colliders (boxes in their transforms' space), removes the velocity into the
// surface with Coulomb friction, and sends OnCollisionEnter/OnCollisionStay. Water is no collider.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only Ignore exists here; Unity's QueryTriggerInteraction also has UseGlobal and Collide.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// This gives the hit collider's own transform; Unity gives the attached Rigidbody's
        /// transform when the collider has one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>Layers by a fixed name table.</summary>
    public struct LayerMask
    {
        /// <summary>
        /// Layer names come only from this fixed table; in Unity they come from the project's layer
        /// settings.
        /// </summary>
        static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["UI"] = 5, ["character"] = 8, ["item"] = 9, ["piece"] = 10, ["terrain"] = 11,
            ["static_solid"] = 12, ["Default_small"] = 13, ["vehicle"] = 14, ["water"] = 15,
        };

        public static int NameToLayer(string n) => n != null && Layers.TryGetValue(n, out int l) ? l : -1;

        public static string LayerToName(int l)
        {
            foreach (var kv in Layers) if (kv.Value == l) return kv.Key;
            return "";
        }

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        /// <summary>Contacts closer than this still count as touching.</summary>
        const float Skin = 0.001f;
        /// <summary>
        /// Every contact uses this one coefficient; Unity takes friction from the colliders' physic
        /// materials.
        /// </summary>
        const float Friction = 0.6f;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();
        static GroundCollider _ground;

        /// <summary>The ground's collider object ("Terrain" on layer "terrain"), made on first use.</summary>
        internal static Collider Ground
        {
            get
            {
                if (_ground == null)
                {
                    var go = new GameObject("Terrain");
                    go.layer = LayerMask.NameToLayer("terrain");
                    _ground = go.AddComponent<GroundCollider>();
                }
                return _ground;
            }
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { Ignored.Add((a, b)); Ignored.Add((b, a)); }
            else { Ignored.Remove((a, b)); Ignored.Remove((b, a)); }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) =>
            Cast(origin, direction, out hit, maxDistance, layerMask, true);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, direction, out hit, maxDistance, layerMask, q != QueryTriggerInteraction.Ignore);

        /// <summary>Colliders whose shape overlaps the rotated box; the ground when the box spans its height at the centre.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            Vector3[] qh = { orientation * new Vector3(halfExtents.x, 0f, 0f), orientation * new Vector3(0f, halfExtents.y, 0f), orientation * new Vector3(0f, 0f, halfExtents.z) };
            var found = new List<Collider>();
            foreach (Collider c in Queryable(layerMask, q != QueryTriggerInteraction.Ignore))
                if (c.WorldBox(out Vector3 cc, out Vector3[] ch) && BoxesOverlap(center, qh, cc, ch)) found.Add(c);
            // The ground counts only when its height under the box's centre lies within the box's
            // vertical reach; Unity tests the box against the terrain's actual surface.
            if (InMask(Ground, layerMask))
            {
                float extY = Mathf.Abs(qh[0].y) + Mathf.Abs(qh[1].y) + Mathf.Abs(qh[2].y);
                float g = StandIn.World.GroundHeight(center.x, center.z);
                if (g >= center.y - extY && g <= center.y + extY) found.Add(Ground);
            }
            return found.ToArray();
        }

        static bool InMask(Collider c, int mask) => (mask & (1 << c.gameObject.layer)) != 0;

        /// <summary>Live, enabled shape colliders (not the ground) on the mask's layers.</summary>
        static IEnumerable<Collider> Queryable(int mask, bool triggers) =>
            StandIn.Engine.Live<Collider>().Where(c => c.enabled && !(c is GroundCollider) && (triggers || !c.isTrigger) && InMask(c, mask)).ToList();

        /// <summary>The one ray query every Raycast overload runs: nearest box or ground hit within maxDistance.</summary>
        static bool Cast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, bool triggers)
        {
            hit = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            Vector3 d = direction.normalized;
            // Rays are cut at 10 km here; Unity's raycast accepts any distance, including
            // infinity.
            float best = Mathf.Min(maxDistance, 1e4f);
            bool any = false;
            foreach (Collider c in Queryable(layerMask, triggers))
            {
                if (!c.WorldBox(out Vector3 bc, out Vector3[] bh)) continue;
                // A ray that starts inside a shape does not hit it.
                if (SweepBox(origin, d * best, bc, bh, 0f, out float frac, out Vector3 n, out _) && frac > 0f)
                {
                    best *= frac;
                    hit = new RaycastHit { point = origin + d * best, normal = n, distance = best, collider = c };
                    any = true;
                }
            }
            if (InMask(Ground, layerMask) && RayGround(origin, d, best, out float gd))
            {
                Vector3 p = origin + d * gd;
                hit = new RaycastHit { point = p, normal = GroundNormal(p.x, p.z), distance = gd, collider = Ground };
                any = true;
            }
            return any;
        }

        /// <summary>Marches the ray in quarter metres until it is below the ground, then bisects.</summary>
        static bool RayGround(Vector3 o, Vector3 d, float max, out float dist)
        {
            dist = 0f;
            if (Below(o)) return false;
            const float step = 0.25f;
            float prev = 0f;
            for (float t = step; ; t += step)
            {
                if (t > max) t = max;
                if (Below(o + d * t))
                {
                    float lo = prev, hi = t;
                    for (int i = 0; i < 16; i++)
                    {
                        float mid = 0.5f * (lo + hi);
                        if (Below(o + d * mid)) hi = mid; else lo = mid;
                    }
                    dist = hi;
                    return true;
                }
                if (t >= max) return false;
                prev = t;
            }
        }

        static bool Below(Vector3 p) => p.y < StandIn.World.GroundHeight(p.x, p.z);

        static Vector3 GroundNormal(float x, float z)
        {
            const float e = 0.25f;
            var h = StandIn.World.GroundHeight;
            float dx = (h(x + e, z) - h(x - e, z)) / (2f * e);
            float dz = (h(x, z + e) - h(x, z - e)) / (2f * e);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        /// <summary>
        /// The segment from o along move against the box (centre c, half-axis vectors h) grown by
        /// r on every side: the fraction of move where it enters and the face normal. A start
        /// inside gives fraction 0 and the push out through the nearest face.
        /// </summary>
        static bool SweepBox(Vector3 o, Vector3 move, Vector3 c, Vector3[] h, float r, out float frac, out Vector3 normal, out Vector3 push)
        {
            frac = 0f;
            normal = Vector3.up;
            push = Vector3.zero;
            float tIn = float.NegativeInfinity, tOut = float.PositiveInfinity;
            float depth = float.PositiveInfinity;
            Vector3 inNormal = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                float len = h[i].magnitude;
                if (len < 1e-6f) return false;
                Vector3 u = h[i] / len;
                float e = len + r;
                float p = Vector3.Dot(o - c, u);
                float q = Vector3.Dot(move, u);
                if (e - Mathf.Abs(p) < depth)
                {
                    depth = e - Mathf.Abs(p);
                    inNormal = p >= 0f ? u : -u;
                }
                if (Mathf.Abs(q) < 1e-9f)
                {
                    if (Mathf.Abs(p) > e) return false;
                    continue;
                }
                float t1 = (-e - p) / q, t2 = (e - p) / q;
                Vector3 n = q > 0f ? -u : u;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tIn) { tIn = t1; normal = n; }
                if (t2 < tOut) tOut = t2;
                if (tIn > tOut) return false;
            }
            if (tOut < 0f || tIn > 1f) return false;
            if (depth > 0f && tIn < 0f)
            {
                normal = inNormal;
                push = inNormal * depth;
                return true;
            }
            frac = Mathf.Max(tIn, 0f);
            return true;
        }

        /// <summary>Separating-axis test of two boxes given as centres and half-axis vectors.</summary>
        static bool BoxesOverlap(Vector3 ca, Vector3[] ha, Vector3 cb, Vector3[] hb)
        {
            var axes = new List<Vector3>(15);
            axes.AddRange(ha);
            axes.AddRange(hb);
            foreach (Vector3 a in ha)
                foreach (Vector3 b in hb)
                    axes.Add(Vector3.Cross(a, b));
            Vector3 d = cb - ca;
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-10f) continue;
                Vector3 l = axis.normalized;
                float ra = 0f, rb = 0f;
                foreach (Vector3 v in ha) ra += Mathf.Abs(Vector3.Dot(v, l));
                foreach (Vector3 v in hb) rb += Mathf.Abs(Vector3.Dot(v, l));
                if (Mathf.Abs(Vector3.Dot(d, l)) > ra + rb) return false;
            }
            return true;
        }

        struct Touch
        {
            public Collider Collider;
            public ContactPoint Contact;
        }

        /// <summary>
        /// One fixed step, called by StandIn.Engine's frame loop after the FixedUpdate messages.
        /// Colliders on moving (non-kinematic) bodies are not obstacles; bodies do not meet each other.
        /// </summary>
        internal static void StepWorld(float dt)
        {
            var shapes = new List<Collider>();
            foreach (Collider c in StandIn.Engine.Live<Collider>())
            {
                if (!c.enabled || c.isTrigger || c is GroundCollider) continue;
                Rigidbody rb = c.attachedRigidbody;
                if (rb == null || rb.isKinematic) shapes.Add(c);
            }
            foreach (Rigidbody rb in StandIn.Engine.Live<Rigidbody>().ToList())
                if (rb != null && !rb.isKinematic) StepBody(rb, dt, shapes);
        }

        static void StepBody(Rigidbody rb, float dt, List<Collider> shapes)
        {
            Transform t = rb.transform;
            Collider[] own = rb.GetComponentsInChildren<Collider>();
            float r = rb.Radius(own);

            Vector3 v = rb.linearVelocity + ((rb.useGravity ? gravity : Vector3.zero) + rb.TakeAccel()) * dt;
            v *= 1f / (1f + rb.linearDamping * dt);
            Vector3 w = rb.angularVelocity * (1f / (1f + rb.angularDamping * dt));
            if (!rb.freezeRotation && w.sqrMagnitude > 1e-10f)
                t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * t.rotation;

            var touches = new List<Touch>();
            Vector3 pos = t.position;
            Vector3 move = v * dt;
            // Up to four hits per step: stop at each, slide the rest of the way along the face.
            for (int i = 0; i < 4; i++)
            {
                Collider hitCol = null;
                float best = float.PositiveInfinity;
                Vector3 hitN = Vector3.up, hitPush = Vector3.zero;
                foreach (Collider s in shapes)
                {
                    if (IgnoredBy(own, s) || !s.WorldBox(out Vector3 bc, out Vector3[] bh)) continue;
                    if (SweepBox(pos, move, bc, bh, r, out float f, out Vector3 n, out Vector3 push) && f < best)
                    {
                        best = f;
                        hitCol = s;
                        hitN = n;
                        hitPush = push;
                    }
                }
                if (hitCol == null)
                {
                    pos += move;
                    break;
                }
                pos += move * best + hitPush + hitN * Skin;
                touches.Add(new Touch { Collider = hitCol, Contact = new ContactPoint(pos - hitN * (r + Skin), hitN) });
                v = Meet(v, hitN);
                Vector3 rest = move * (1f - best);
                float into = Vector3.Dot(rest, hitN);
                move = into < 0f ? rest - hitN * into : rest;
                if (move.sqrMagnitude < 1e-12f) break;
            }

            float g = StandIn.World.GroundHeight(pos.x, pos.z);
            if (pos.y - r <= g + Skin)
            {
                Vector3 n = GroundNormal(pos.x, pos.z);
                if (pos.y - r < g) pos.y = g + r;
                v = Meet(v, n);
                touches.Add(new Touch { Collider = Ground, Contact = new ContactPoint(new Vector3(pos.x, g, pos.z), n) });
            }

            t.position = pos;
            rb.linearVelocity = v;
            rb.angularVelocity = w;
            Report(rb, touches);
        }

        static bool IgnoredBy(Collider[] own, Collider s)
        {
            if (Ignored.Count == 0) return false;
            foreach (Collider c in own)
                if (Ignored.Contains((c, s))) return true;
            return false;
        }

        /// <summary>Removes the velocity into the surface; friction takes off tangential speed in proportion.</summary>
        static Vector3 Meet(Vector3 v, Vector3 n)
        {
            float vn = Vector3.Dot(v, n);
            if (vn >= 0f) return v;
            Vector3 tangent = v - n * vn;
            float speed = tangent.magnitude;
            float loss = Friction * -vn;
            return speed <= loss ? Vector3.zero : tangent * ((speed - loss) / speed);
        }

        /// <summary>OnCollisionEnter for a collider first touched this step, OnCollisionStay for one still touched.</summary>
        static void Report(Rigidbody rb, List<Touch> touches)
        {
            var now = new HashSet<Collider>();
            var sends = new List<(string, Collision)>();
            foreach (var group in touches.GroupBy(x => x.Collider))
            {
                now.Add(group.Key);
                var collision = new Collision(group.Key, group.Select(x => x.Contact).ToArray());
                sends.Add((rb.Touching.Contains(group.Key) ? "OnCollisionStay" : "OnCollisionEnter", collision));
            }
            // Colliders no longer touched are dropped from the set without an OnCollisionExit,
            // which Unity would send.
            rb.Touching = now;
            GameObject go = rb.gameObject;
            foreach (var (message, collision) in sends)
            {
                if (go == null) return;
                // Only the moving body's own object receives the message; Unity also sends it to
                // the object of the collider that was hit.
                StandIn.Engine.Send(go, message, collision);
            }
        }
    }
}
