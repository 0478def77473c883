/*
 * Relays 2D collisions on this object to the Character on it or on a child.
 */
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex.Behaviours
{
    public class ForwardCollisionToCharacter : MonoBehaviour
    {
        Character m_Character;
        void Start()
        {
            if (!(m_Character = GetComponentInChildren<Character>()))
            {
                // Without a Character, this component removes itself.
                Destroy(this);
            }
        }
        void OnCollisionEnter2D(Collision2D other)
        {
            m_Character.OnCollisionEnter2D(other);
        }
    }
}
