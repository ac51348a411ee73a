// Stand-in for Unity's colliders (Collider, BoxCollider, CapsuleCollider, MeshCollider): plain, written
// from what the mod calls; not the real library. Every shape is handled as a box in its own
// transform's space: a box collider exactly, a capsule and a mesh collider as their local bounds.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or the nearest parent, or null.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The world-space axis-aligned box around the collider.</summary>
        public virtual Bounds bounds
        {
            get
            {
                if (!WorldBox(out Vector3 c, out Vector3[] h)) return new Bounds(transform.position, Vector3.zero);
                Vector3 e = new Vector3(
                    Mathf.Abs(h[0].x) + Mathf.Abs(h[1].x) + Mathf.Abs(h[2].x),
                    Mathf.Abs(h[0].y) + Mathf.Abs(h[1].y) + Mathf.Abs(h[2].y),
                    Mathf.Abs(h[0].z) + Mathf.Abs(h[1].z) + Mathf.Abs(h[2].z));
                return new Bounds(c, e * 2f);
            }
        }

        /// <summary>The shape as a box in the collider's own transform space; false when it has none.</summary>
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size)
        {
            center = size = Vector3.zero;
            return false;
        }

        /// <summary>
        /// The shape as a world box: its centre and three half-axis vectors (rotated and scaled by
        /// the transform).
        /// </summary>
        internal bool WorldBox(out Vector3 center, out Vector3[] halves)
        {
            halves = null;
            center = Vector3.zero;
            if (!LocalBox(out Vector3 c, out Vector3 size)) return false;
            Transform t = transform;
            center = t.TransformPoint(c);
            halves = new[]
            {
                t.TransformVector(new Vector3(size.x * 0.5f, 0f, 0f)),
                t.TransformVector(new Vector3(0f, size.y * 0.5f, 0f)),
                t.TransformVector(new Vector3(0f, 0f, size.z * 0.5f)),
            };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = size;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The long axis: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            float d = 2f * radius, h = Mathf.Max(height, d);
            s = direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = s = Vector3.zero;
            if (sharedMesh == null) return false;
            Bounds b = sharedMesh.bounds;
            c = b.center;
            s = b.size;
            return true;
        }
    }

    /// <summary>
    /// The ground's collider: the object named "Terrain" on the "terrain" layer that ground hits
    /// report. Its shape is StandIn.World.GroundHeight, handled apart from the boxes.
    /// </summary>
    internal sealed class GroundCollider : Collider
    {
        public override Bounds bounds => new Bounds(Vector3.zero, new Vector3(1e6f, 1e4f, 1e6f));
    }
}
