using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// Tracks whether the spawn point is within the camera bounds and tells subscribers when that
    /// changes.
    /// </summary>
    public class Spawner : MonoBehaviour, UpdaterInterface
    {
        // event
        public delegate void VisibilityChange(Spawner spawner, bool visible);

        /// <summary>
        /// Visibility is checked once every STAGGER_RATE frames, with each spawner on its own frame
        /// slot.
        /// </summary>
        protected static readonly uint STAGGER_RATE = 3;

        protected uint m_UID;
        protected static uint m_UIDCounter = 0;

        /// <summary>
        /// Cached transform for other spawners to easily do the output calculation.
        /// </summary>
        public Transform Transform { get; private set; }
        public bool IsVisible { get; private set; }
        public Vector2 Position => Transform.position;

        protected VisibilityChange Listeners { get; set; }


        /// <summary>
        /// Add a listener to the broadcast
        /// </summary>
        /// <param name="listener">The method to call whenever the visibilty changes</param>
        public virtual void Subscribe(VisibilityChange listener)
        {
            // The new listener is called at once with the current state, so it never has to wait
            // for a change; a disabled spawner reports false.
            Listeners += listener;
            listener(this, IsVisible && enabled);
        }


        /// <summary>
        /// Remove a listener to the broadcast
        /// </summary>
        /// <param name="listener">The method to remove from the broadcast list</param>
        public virtual void Unsubscribe(VisibilityChange listener)
        {
            Listeners -= listener;
            // The removed listener gets a final false, so it stops treating this spawner as
            // visible.
            listener(this, false);
        }

        private void Awake()
        {
            Transform = transform;
            // Slots rotate across spawners: with a rate of 3, spawners 0, 1, 2, 3 get slots 0, 1,
            // 2, 0.
            m_UID = (m_UIDCounter++) % STAGGER_RATE;
        }

        private void OnEnable()
        {
            UpdateManager.AddItem(this);

            IsVisible = CheckVisiblity();

            // Listeners hear the state again on re-enable, because it may have changed while
            // updates were stopped.
            Listeners?.Invoke(this, IsVisible);
        }

        private void OnDisable()
        {
            UpdateManager.RemoveItem(this);
        }

        bool CheckVisiblity(bool @default = true)
        {
            // A 12 unit margin is passed in; with no CameraBounds instance the spawner counts as
            // visible.
            return CameraBounds.Instance?.Contains((Vector2)Transform.position, 12f) ?? @default;
        }

        public bool m_UseUpdate => true;
        public void UpdateMe()
        {
            // only check every few frames, staggered per spawner to spread the load
            if ((UpdateManager.FrameCount % STAGGER_RATE) == m_UID)
            {
                var result = CheckVisiblity();
                // Listeners are only invoked when the result differs from the stored state.
                if( IsVisible == false && result != false || IsVisible && result == false)
                {
                    IsVisible = result;

                    Listeners?.Invoke(this, IsVisible);
                }
            }
        }

        public bool m_UseFixedUpdate => false;
        public void FixedUpdateMe()
        {
        }

        public bool m_UseLateUpdate => false;
        public void LateUpdateMe()
        {
        }
    }
}
