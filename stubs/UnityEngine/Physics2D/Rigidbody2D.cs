// Stand-in for UnityEngine.Rigidbody2D (working): velocity, forces and gravity integrated by Physics2D each fixed step; contacts read from touching boxes.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody2D : Component
    {
        internal Vector2 m_Force, m_StepStartVelocity;
        internal float m_Torque;

        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float gravityScale { get; set; } = 1f;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public RigidbodyType2D bodyType { get; set; }
        public bool simulated { get; set; } = true;
        public RigidbodyInterpolation2D interpolation { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }

        public bool isKinematic
        {
            get => bodyType == RigidbodyType2D.Kinematic;
            set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
        }

        /// <summary>
        /// Here the position reads and writes the Transform at once, keeping its z; in Unity the
        /// body's position is its own, and a new value reaches the Transform only after the next
        /// physics step.
        /// </summary>
        public Vector2 position
        {
            get => transform.position;
            set { Vector3 p = transform.position; transform.position = new Vector3(value.x, value.y, p.z); }
        }

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (mode == ForceMode2D.Impulse) velocity += force / mass;
            else m_Force += force;
        }

        public void AddTorque(float torque) => m_Torque += torque;

        public int GetContacts(ContactFilter2D contactFilter, ContactPoint2D[] contacts)
        {
            var found = new List<ContactPoint2D>();
            Physics2D.CollectContacts(this, contactFilter, found);
            int n = System.Math.Min(found.Count, contacts.Length);
            for (int i = 0; i < n; i++) contacts[i] = found[i];
            return n;
        }

        public int GetContacts(ContactFilter2D contactFilter, Collider2D[] colliders)
        {
            var found = new List<ContactPoint2D>();
            Physics2D.CollectContacts(this, contactFilter, found);
            int n = 0;
            foreach (var contact in found)
            {
                if (n == colliders.Length) break;
                if (System.Array.IndexOf(colliders, contact.collider, 0, n) < 0) colliders[n++] = contact.collider;
            }
            return n;
        }

        internal bool IsLive => this != null && simulated && gameObject.activeInHierarchy;

        void OnEnable() => Physics2D.Register(this);
        void OnDisable() => Physics2D.Unregister(this);
        void OnDestroy() => Physics2D.Unregister(this);
    }
}
