// Stand-in for UnityEngine 2D physics values (working): RaycastHit2D, ContactFilter2D, ContactPoint2D, Collision2D, PhysicsMaterial2D, RelativeJoint2D (plain) and the body enums.
namespace UnityEngine
{
    public enum ForceMode2D { Force = 0, Impulse = 1 }
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    public enum RigidbodyInterpolation2D { None = 0, Interpolate = 1 }
    public enum CollisionDetectionMode2D { Discrete = 0, Continuous = 1 }

    public struct RaycastHit2D
    {
        internal Collider2D m_Collider;
        internal Vector2 m_Point, m_Normal;
        internal float m_Distance, m_Fraction;

        public Collider2D collider => m_Collider;
        public Vector2 point => m_Point;
        public Vector2 normal => m_Normal;
        public float distance => m_Distance;
        public float fraction => m_Fraction;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody2D rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        public static implicit operator bool(RaycastHit2D hit) => hit.m_Collider != null;
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask, useNormalAngle;
        public LayerMask layerMask;
        public float minNormalAngle, maxNormalAngle;

        public void SetLayerMask(LayerMask layerMask) { this.layerMask = layerMask; useLayerMask = true; }

        internal bool Passes(Collider2D collider, Vector2 normal)
        {
            if (!useTriggers && collider.isTrigger) return false;
            if (useLayerMask && (layerMask.value & (1 << collider.gameObject.layer)) == 0) return false;
            if (!useNormalAngle) return true;
            float angle = System.MathF.Atan2(normal.y, normal.x) * 57.29578f;
            if (angle < 0f) angle += 360f;
            return angle >= minNormalAngle && angle <= maxNormalAngle;
        }
    }

    public struct ContactPoint2D
    {
        internal Collider2D m_Collider, m_OtherCollider;
        internal Vector2 m_Point, m_Normal, m_RelativeVelocity;
        internal float m_NormalImpulse;

        public Collider2D collider => m_Collider;
        public Collider2D otherCollider => m_OtherCollider;
        public Vector2 point => m_Point;
        public Vector2 normal => m_Normal;
        public Vector2 relativeVelocity => m_RelativeVelocity;
        public float normalImpulse => m_NormalImpulse;
    }

    public class Collision2D
    {
        internal ContactPoint2D m_Contact;

        public Collider2D collider => m_Contact.m_Collider;
        public Collider2D otherCollider => m_Contact.m_OtherCollider;
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Vector2 relativeVelocity => m_Contact.m_RelativeVelocity;
        /// <summary>
        /// This stub holds a single contact, so any index but 0 throws; Unity's Collision2D can
        /// carry several contacts, counted by contactCount.
        /// </summary>
        public ContactPoint2D GetContact(int index)
        {
            if (index != 0) throw new System.ArgumentOutOfRangeException(nameof(index));
            return m_Contact;
        }
    }

    public class PhysicsMaterial2D : Object
    {
        public float friction { get; set; } = 0.4f;
        public float bounciness { get; set; }
    }

    public class RelativeJoint2D : Behaviour
    {
        public Vector2 linearOffset { get; set; }
    }
}
