/*
 * Trigger zone that passes its ground type to whatever enters it. A Character gets it as the
 * "GroundType" audio value, and a ProjectileWorldCollider gets it as its surface type. The two
 * lookups are independent, so one object can receive both.
 */
using UnityEngine;

namespace ElroMex
{
    [RequireComponent(typeof(BoxCollider2D))]
    public class FootstepTypeZone : MonoBehaviour
    {
        public enum GROUNDTYPE
        {
            /// <summary>
            /// Numbering starts at 1, so the int sent as "GroundType" is 1 for DIRT, 2 for STONE
            /// and 3 for GRASS.
            /// </summary>
            DIRT=1,
            STONE,
            GRASS
        }

        [SerializeField] private GROUNDTYPE m_Type;
        [HideInInspector][SerializeField] private BoxCollider2D m_Collider;

        public GROUNDTYPE Type => m_Type;

        private void Awake()
        {
            if (gameObject.layer != 24)
            {
                gameObject.layer = 24;
            }
        }

        private void OnValidate()
        {
            // The zone is pinned to layer 24 both in the editor and again at Awake.
            gameObject.layer = 24;
            m_Collider = GetComponent<BoxCollider2D>();
            m_Collider.isTrigger = true;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            other.GetComponentInChildren<Character>()?.AddDynamicAudioValue("GroundType", (int)m_Type);
            other.GetComponentInChildren<ProjectileWorldCollider>()?.SetSurfaceType(m_Type);
        }
    }

}
