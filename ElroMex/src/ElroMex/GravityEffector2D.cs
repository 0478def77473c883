using System.Collections.Generic;
using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// Pulls the bodies inside its trigger toward its centre, except those whose colliders it was
    /// told to ignore, such as the one of the character that summoned it.
    /// </summary>
    public class GravityEffector2D : MonoBehaviour
    {
        [SerializeField] float m_Strength = 20f;

        readonly List<Collider2D> m_Ignored = new List<Collider2D>();

        public void IgnoreCollider(Collider2D collider)
        {
            if (collider != null && !m_Ignored.Contains(collider))
                m_Ignored.Add(collider);
        }

        private void OnTriggerStay2D(Collider2D other)
        {
            if (m_Ignored.Contains(other))
                return;

            var body = other.attachedRigidbody;
            if (body == null || body.gameObject == gameObject)
                return;

            Vector2 pull = (Vector2)transform.position - body.position;
            if (pull.sqrMagnitude > 0.0001f)
                body.AddForce(pull.normalized * m_Strength);
        }
    }
}
