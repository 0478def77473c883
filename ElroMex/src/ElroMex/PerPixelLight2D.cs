using ElroMex.Components;
using Unity.Entities;
using UnityEngine;

namespace ElroMex
{
    // A 2D light with a radius. CullingSystem reads it from the light's entity, together with the
    // Bounding this light keeps there, and sets HasTargets when a sprite lies in its reach.
    public class PerPixelLight2D : MonoBehaviour
    {
        [SerializeField] private float m_Radius = 4f;

        GameObjectEntity m_Entity;

        // Whether some sprite is lit by it this frame.
        public bool HasTargets { get; set; }

        // Its reach on the XY plane, at any depth.
        public Bounds Bounds => new Bounds(transform.position, new Vector3(m_Radius * 2f, m_Radius * 2f, float.PositiveInfinity));

        // Drawn only while enabled and in view.
        public bool WillRender => isActiveAndEnabled && (CameraBounds.Instance == null || CameraBounds.Instance.Intersects(Bounds));

        void Awake()
        {
            m_Entity = GetComponent<GameObjectEntity>();
        }

        void LateUpdate()
        {
            if (m_Entity == null) return;

            var manager = m_Entity.EntityManager;
            var entity = m_Entity.Entity;
            if (manager == null || !manager.Exists(entity)) return;

            var bounding = new Bounding
            {
                Position = transform.position,
                Size = m_Radius,
                SizeSq = m_Radius * m_Radius,
            };
            if (manager.HasComponent<Bounding>(entity))
                manager.SetComponentData(entity, bounding);
            else
                manager.AddComponentData(entity, bounding);
        }
    }
}
