using System.Collections.Generic;
using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// Lands a summoned creature's body by casting down ahead of its fall and stopping it on the
    /// first solid collider. Colliders set as triggers with SetTrigger, such as the summoner's
    /// body, are fallen through.
    /// </summary>
    public class RayCastController : MonoBehaviour
    {
        [SerializeField] int m_CollisionMask = Physics2D.DefaultRaycastLayers;

        readonly List<Collider2D> m_Triggers = new List<Collider2D>();
        readonly RaycastHit2D[] m_Hits = new RaycastHit2D[8];
        Rigidbody2D m_Body;

        private void Awake()
        {
            m_Body = GetComponentInParent<Rigidbody2D>();
        }

        public void SetTrigger(Collider2D collider, bool isTrigger)
        {
            if (!isTrigger)
                m_Triggers.Remove(collider);
            else if (collider != null && !m_Triggers.Contains(collider))
                m_Triggers.Add(collider);
        }

        private void FixedUpdate()
        {
            if (m_Body == null || m_Body.velocity.y >= 0f)
                return;

            float fall = -m_Body.velocity.y * Time.fixedDeltaTime;
            int count = Physics2D.RaycastNonAlloc(m_Body.position, Vector2.down, m_Hits, fall, m_CollisionMask);
            for (int i = 0; i < count; i++)
            {
                var other = m_Hits[i].collider;
                if (other == null || other.isTrigger || m_Triggers.Contains(other) || other.attachedRigidbody == m_Body)
                    continue;

                m_Body.position = new Vector2(m_Body.position.x, m_Hits[i].point.y);
                m_Body.velocity = new Vector2(m_Body.velocity.x, 0f);
                return;
            }
        }
    }
}
