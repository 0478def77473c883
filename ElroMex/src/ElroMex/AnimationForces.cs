using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// Moves a summoned creature the way its animation calls for. Crawl starts the crawl: the
    /// animator plays it and the body is pushed along the way the sprite faces.
    /// </summary>
    public class AnimationForces : MonoBehaviour
    {
        static readonly int CrawlHash = Animator.StringToHash("crawl");

        [SerializeField] float m_CrawlForce = 15f;

        Rigidbody2D m_Body;
        SpriteRenderer m_Renderer;
        Animator m_Animator;
        bool m_Crawling;

        private void Awake()
        {
            m_Body = GetComponentInParent<Rigidbody2D>();
            m_Renderer = GetComponentInChildren<SpriteRenderer>();
            m_Animator = GetComponentInChildren<Animator>();
        }

        public void Crawl()
        {
            m_Crawling = true;
            if (m_Animator != null)
                m_Animator.SetBool(CrawlHash, true);
        }

        private void FixedUpdate()
        {
            if (!m_Crawling || m_Body == null)
                return;

            float facing = m_Renderer != null && m_Renderer.flipX ? -1f : 1f;
            m_Body.AddForce(new Vector2(facing * m_CrawlForce, 0f));
        }
    }
}
