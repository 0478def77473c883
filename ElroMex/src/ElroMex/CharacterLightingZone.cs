/*
 * Trigger zone: whenever a collider with a Character on it or its children enters, that
 * character's default color becomes this zone's serialized color.
 */
using UnityEngine;

namespace ElroMex
{
    [RequireComponent(typeof(BoxCollider2D))]
    public class CharacterLightingZone : MonoBehaviour
    {
        [SerializeField] private Color m_Color;
        [HideInInspector] [SerializeField] private BoxCollider2D m_Collider;

        public Color Color => m_Color;

        private void OnValidate()
        {
            // OnValidate runs in the editor, so the required box collider is cached and forced
            // into a trigger, which OnTriggerEnter2D depends on.
            m_Collider = GetComponent<BoxCollider2D>();
            m_Collider.isTrigger = true;
        }
        private void OnTriggerEnter2D(Collider2D other)
        {
            var character = other.GetComponentInChildren<Character>();
            if (character != null)
            {
                character.SetDefaultColor(m_Color);
            }
        }
    }
}
