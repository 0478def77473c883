/*
 * Destroys this object once it has fallen to y -50 or below. The check runs only on fixed steps
 * where the shared frame counter matches this instance's phase, which spreads the checks across
 * instances.
 */
using UnityEngine;

namespace ElroMex
{
    public class DestroyOffMap : MonoBehaviour, UpdaterInterface
    {
        FrameCounter m_Counter = new FrameCounter(10);
        static int UID { get; set; }

        int ID { get; set; }
        Transform Transform { get; set; }

        void Awake()
        {
            // The static UID gives each instance the next sequential ID.
            ID = UID++;
            Transform = transform;
        }

        void OnEnable()
        {
            UpdateManager.AddItem(this);
        }

        void OnDisable()
        {
            UpdateManager.RemoveItem(this);
        }

        //Update Funcs
        public bool m_UseUpdate => false;
        public bool m_UseFixedUpdate => true;
        public bool m_UseLateUpdate => false;

        public void UpdateMe()
        {
        }

        public void FixedUpdateMe()
        {
            // With throttle 10, an instance with ID 23 checks only when ThrottledIncrementalCount
            // equals 3.
            if (m_Counter.ThrottledIncrementalCount == ID % m_Counter.Throttle &&
                Transform.position.y <= -50)
            {
                Destroy(gameObject);
            }
        }

        public void LateUpdateMe()
        {
        }
    }
}
