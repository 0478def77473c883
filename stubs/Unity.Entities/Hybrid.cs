// Stand-in for the Unity.Entities hybrid layer (working): GameObjectEntity and the ComponentDataWrapper / SharedComponentDataWrapper authoring components.
using UnityEngine;

namespace Unity.Entities
{
    internal interface IComponentDataWrapper
    {
        void UpdateEntity(EntityManager manager, Entity entity);
    }

    // One entity per enabled GameObject: every Component of it is attached as a managed component, each wrapper's Value as data.
    // Components are taken when the entity is made (OnEnable, or the first read of Entity); the entity goes on OnDisable.
    public class GameObjectEntity : MonoBehaviour
    {
        [System.NonSerialized] EntityManager m_Manager;
        [System.NonSerialized] Entity m_Entity;

        public EntityManager EntityManager => m_Manager != null && m_Manager.IsCreated ? m_Manager : World.DefaultGameObjectInjectionWorld?.EntityManager;

        public Entity Entity
        {
            get
            {
                if (m_Entity == Entity.Null && isActiveAndEnabled) Attach();
                return m_Entity;
            }
        }

        internal bool TryGetEntity(out EntityManager manager, out Entity entity)
        {
            manager = m_Manager;
            entity = m_Entity;
            return manager != null && manager.Exists(entity);
        }

        void OnEnable() => Attach();
        void OnDisable() => Detach();
        void OnDestroy() => Detach();

        void Attach()
        {
            var world = World.DefaultGameObjectInjectionWorld;
            if (m_Entity != Entity.Null || world == null || !world.IsCreated) return;
            m_Manager = world.EntityManager;
            m_Entity = m_Manager.CreateEntity();
            foreach (var component in GetComponentsInChildren<Component>())
            {
                if (component == null || component.gameObject != gameObject) continue;
                m_Manager.AddComponentObject(m_Entity, component);
                if (component is IComponentDataWrapper wrapper) wrapper.UpdateEntity(m_Manager, m_Entity);
            }
        }

        void Detach()
        {
            if (m_Manager != null && m_Manager.IsCreated) m_Manager.DestroyEntity(m_Entity);
            m_Manager = null;
            m_Entity = Entity.Null;
        }
    }

    // The authoring components: the serialized Value goes onto the GameObject's entity.
    public abstract class ComponentDataWrapperBase<T> : MonoBehaviour, IComponentDataWrapper where T : struct
    {
        [SerializeField] T m_SerializedData;

        public T Value
        {
            get => m_SerializedData;
            set
            {
                m_SerializedData = value;
                var owner = GetComponent<GameObjectEntity>();
                if (owner != null && owner.TryGetEntity(out var manager, out var entity)) UpdateComponentData(manager, entity);
            }
        }

        protected void UpdateComponentData(EntityManager manager, Entity entity)
        {
            if (manager == null || !manager.Exists(entity)) return;
            Write(manager, entity, m_SerializedData);
        }

        private protected abstract void Write(EntityManager manager, Entity entity, T value);

        void IComponentDataWrapper.UpdateEntity(EntityManager manager, Entity entity) => UpdateComponentData(manager, entity);
    }

    public class ComponentDataWrapper<T> : ComponentDataWrapperBase<T> where T : struct
    {
        private protected override void Write(EntityManager manager, Entity entity, T value) => manager.AddComponentData(entity, value);
    }

    public class SharedComponentDataWrapper<T> : ComponentDataWrapperBase<T> where T : struct
    {
        private protected override void Write(EntityManager manager, Entity entity, T value) => manager.AddSharedComponentData(entity, value);
    }
}
