// Stand-in for Unity's Rigidbody: plain, written from what the mod calls; not the real library.
// A body is a small sphere at its transform's position; Physics.StepWorld moves it once per
// fixed step by its velocity, gravity and the forces added during the step.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Acceleration }

    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }

    public class Rigidbody : Component
    {
        Vector3 _accel;
        /// <summary>Colliders touched in the last step, for Enter versus Stay.</summary>
        internal HashSet<Collider> Touching = new HashSet<Collider>();

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        /// <summary>A kinematic body is not moved by the step; its colliders act as fixed shapes.</summary>
        public bool isKinematic { get; set; }
        /// <summary>When set, the step does not turn the body by its angular velocity.</summary>
        public bool freezeRotation { get; set; }
        /// <summary>Kept only; the step always sweeps the body's path.</summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>Adds an acceleration for the next step (the only mode the mod uses).</summary>
        public void AddForce(Vector3 f, ForceMode m) => _accel += f;

        public void MoveRotation(Quaternion r) => transform.rotation = r;

        /// <summary>Bodies here never fall asleep, so there is nothing to wake.</summary>
        public void WakeUp() { }

        /// <summary>Takes the acceleration added since the last step.</summary>
        internal Vector3 TakeAccel()
        {
            Vector3 a = _accel;
            _accel = Vector3.zero;
            return a;
        }

        /// <summary>
        /// The sphere's radius: the thinnest half-size of the body's own colliders (so a flat
        /// disc rests on its face), 5 cm without one.
        /// </summary>
        internal float Radius(Collider[] own)
        {
            float r = 0f;
            foreach (Collider c in own)
            {
                if (c == null || !c.enabled || c.isTrigger || !c.WorldBox(out _, out Vector3[] h)) continue;
                float m = Mathf.Min(h[0].magnitude, Mathf.Min(h[1].magnitude, h[2].magnitude));
                r = Mathf.Max(r, m);
            }
            return r > 0f ? Mathf.Clamp(r, 0.01f, 0.5f) : 0.05f;
        }
    }
}
