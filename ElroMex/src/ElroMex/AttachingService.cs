using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// Binds a summoned creature's sprite to the sprite of its summoner: it stays on the
    /// summoner's sprite and faces the same way for as long as the summoner exists.
    /// </summary>
    public class AttachingService : MonoBehaviour
    {
        public SpriteRenderer m_Renderer;

        SpriteRenderer m_Target;

        private void Awake()
        {
            if (m_Renderer == null)
                m_Renderer = GetComponentInChildren<SpriteRenderer>();
        }

        public void Attach(SpriteRenderer target)
        {
            m_Target = target;
            Follow();
        }

        private void LateUpdate()
        {
            Follow();
        }

        void Follow()
        {
            if (m_Renderer == null || m_Target == null)
                return;

            m_Renderer.transform.position = m_Target.transform.position;
            m_Renderer.flipX = m_Target.flipX;
        }
    }
}
