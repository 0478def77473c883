/*
 * Shadow objects are created by Instantiate, which ties each one to a character and hides its
 * renderer. While enabled, a shadow is registered with UpdateManager, and only its late update
 * does any work. That update casts a ray down from the owner against the owner's ground layer,
 * then moves, scales and fades the oval at the ground point.
 */
using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// A dark oval on the ground under a character. It follows the character, shrinks and fades
    /// as the character rises, and hides while the character wants no shadow.
    /// </summary>
    public class BlobShadow : MonoBehaviour, UpdaterInterface
    {
        const float MAX_HEIGHT = 6f;
        const float ALPHA = 0.5f;

        Character m_Owner;
        SpriteRenderer m_Renderer;

        public bool m_UseUpdate => false;
        public bool m_UseFixedUpdate => false;
        public bool m_UseLateUpdate => true;

        public static BlobShadow Instantiate(Character owner)
        {
            var shadow = new GameObject(owner.name + " shadow").AddComponent<BlobShadow>();
            shadow.gameObject.layer = owner.gameObject.layer;
            shadow.m_Owner = owner;
            shadow.m_Renderer = shadow.gameObject.AddComponent<SpriteRenderer>();
            shadow.m_Renderer.color = new Color(0f, 0f, 0f, ALPHA);
            // One below the owner's order puts the shadow behind the owner; an owner without a
            // sprite renderer gets order 0.
            shadow.m_Renderer.sortingOrder = owner.SpriteRenderer != null ? owner.SortingOrder - 1 : 0;
            // Hidden until a late update finds ground under the owner.
            shadow.m_Renderer.enabled = false;
            return shadow;
        }

        private void OnEnable()
        {
            UpdateManager.AddItem(this);
        }

        private void OnDisable()
        {
            UpdateManager.RemoveItem(this);
        }

        public void UpdateMe() { }

        public void FixedUpdateMe() { }

        public void LateUpdateMe()
        {
            if (m_Owner == null)
            {
                // With its owner destroyed, the shadow destroys its own object too.
                Destroy(gameObject);
                return;
            }

            if (m_Owner.m_NoBlobShadow || !m_Owner.isActiveAndEnabled || m_Owner.Transform == null)
            {
                m_Renderer.enabled = false;
                return;
            }

            Vector2 feet = m_Owner.Transform.position;
            // The ray reaches only MAX_HEIGHT, so an owner higher than that above ground shows no
            // shadow.
            var ground = Physics2D.Raycast(feet, Vector2.down, MAX_HEIGHT, m_Owner.m_GroundLayer);
            if (ground.collider == null)
            {
                m_Renderer.enabled = false;
                return;
            }

            // At the ground the shadow is full size; at MAX_HEIGHT above it, it is gone.
            float scale = 1f - (feet.y - ground.point.y) / MAX_HEIGHT;
            // Example: feet 1.5 above ground give scale 1 - 1.5 / 6 = 0.75 and alpha 0.5 * 0.75 =
            // 0.375.
            m_Renderer.enabled = true;
            m_Renderer.color = new Color(0f, 0f, 0f, ALPHA * scale);
            transform.position = new Vector3(ground.point.x, ground.point.y, m_Owner.Transform.position.z);
            transform.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
