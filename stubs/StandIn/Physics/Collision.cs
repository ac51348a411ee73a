// Stand-in for Unity's Collision and ContactPoint: plain, written from what the mod calls; not the real library.
namespace UnityEngine
{
    /// <summary>One point where a moving body touches a collider, with the surface normal there.</summary>
    public struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal)
        {
            this.point = point;
            this.normal = normal;
        }

        public Vector3 point { get; }
        public Vector3 normal { get; }
    }

    /// <summary>What OnCollisionEnter/OnCollisionStay receive: the collider touched and the contacts with it.</summary>
    public class Collision
    {
        readonly ContactPoint[] _contacts;

        internal Collision(Collider collider, ContactPoint[] contacts)
        {
            this.collider = collider;
            _contacts = contacts;
        }

        public Collider collider { get; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int i) => _contacts[i];
    }
}
