using System.Collections.Generic;
using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// Spawns the visual effects (hit sparks, guard flashes, overhead markers) by id. The effect
    /// prefabs are set on the spawner object of the scene, indexed by id. Requests are queued and
    /// spawned in the late update, each once its wait instruction, if any, has finished.
    /// </summary>
    public class EffectSpawner : MonoBehaviour, UpdaterInterface
    {
        struct Request
        {
            public int Id;
            public Vector3 Position;
            public int SortingOrder;
            public bool FlipX;
            public Renderer Renderer;
            public Transform Anchor;
            public bool Anchored;
            public CustomYieldInstruction Wait;
        }

        [SerializeField] GameObject[] m_Effects;

        static EffectSpawner m_Instance;
        static readonly List<Request> m_Queue = new List<Request>(16);

        public bool m_UseUpdate => false;
        public bool m_UseFixedUpdate => false;
        public bool m_UseLateUpdate => true;

        private void Awake()
        {
            m_Instance = this;
        }

        private void OnEnable()
        {
            UpdateManager.AddItem(this);
        }

        private void OnDisable()
        {
            UpdateManager.RemoveItem(this);
        }

        private void OnDestroy()
        {
            if (m_Instance == this)
            {
                m_Instance = null;
                m_Queue.Clear();
            }
        }

        /// <summary>
        /// With an anchor the position is local to it and the effect follows it; without one it is
        /// a world position. The renderer is handed to effects that work on one (IEffectComponent),
        /// which get the anchor too. Without a spawner in the scene nothing is shown.
        /// </summary>
        public static void QueueEffect(int id, Vector3 position, int sortingOrder, bool flipX, Renderer renderer = null, Transform anchor = null, CustomYieldInstruction wait = null)
        {
            if (m_Instance == null)
                return;

            m_Queue.Add(new Request
            {
                Id = id,
                Position = position,
                SortingOrder = sortingOrder,
                FlipX = flipX,
                Renderer = renderer,
                Anchor = anchor,
                Anchored = anchor != null,
                Wait = wait
            });
        }

        public void UpdateMe() { }

        public void FixedUpdateMe() { }

        public void LateUpdateMe()
        {
            for (int i = 0; i < m_Queue.Count; i++)
            {
                var request = m_Queue[i];
                if (request.Wait != null && request.Wait.keepWaiting)
                    continue;

                m_Queue.RemoveAt(i--);
                Spawn(request);
            }
        }

        void Spawn(Request request)
        {
            if (m_Effects == null || request.Id < 0 || request.Id >= m_Effects.Length || m_Effects[request.Id] == null)
                return;

            // An effect whose anchor is gone has nothing left to show on.
            if (request.Anchored && request.Anchor == null)
                return;

            var effect = Instantiate(m_Effects[request.Id]);
            if (request.Anchored)
            {
                effect.transform.SetParent(request.Anchor, false);
                effect.transform.localPosition = request.Position;
            }
            else
            {
                effect.transform.position = request.Position;
            }

            foreach (var renderer in effect.GetComponentsInChildren<SpriteRenderer>())
            {
                renderer.sortingOrder = request.SortingOrder;
                renderer.flipX = request.FlipX;
            }

            var component = effect.GetComponent<IEffectComponent>();
            if (component != null)
            {
                component.Anchor = request.Anchor;
                component.Renderer = request.Renderer != null ? request.Renderer : effect.GetComponent<Renderer>();
                component.SpawnEffect();
            }
        }
    }
}
