using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// Watches over the life of a summoned creature: it dies when its lifetime runs out or when it
    /// receives the InvokeDeath message, and its body is then eaten. A lifetime of zero lasts
    /// until the creature is killed.
    /// </summary>
    public class TrackingService : MonoBehaviour
    {
        Character m_Character;

        public void SetLifetime(float lifetime)
        {
            CancelInvoke(nameof(InvokeDeath));
            if (lifetime > 0f)
                Invoke(nameof(InvokeDeath), lifetime);
        }

        public void InvokeDeath()
        {
            if (m_Character == null)
                m_Character = GetComponentInChildren<Character>();
            if (m_Character == null)
                m_Character = GetComponentInParent<Character>();

            if (m_Character == null || m_Character.Health <= 0f)
                return;

            m_Character.OnHitReceived(9999f, 0f, Vector2.zero, m_Character);
            m_Character.StartDelayedConsumption(1f);
        }
    }
}
