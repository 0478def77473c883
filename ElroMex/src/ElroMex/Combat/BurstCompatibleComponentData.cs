using Unity.Entities;

namespace ElroMex.Combat
{
    public static class BurstCompatibleComponentData
    {
        /// <summary>
        /// Reads a component of an entity when the entity exists and has it; otherwise gives
        /// default data and false.
        /// </summary>
        public static bool TryGet<T>(EntityManager manager, Entity entity, out T data) where T : struct, IComponentData
        {
            if (manager.Exists(entity) && manager.HasComponent<T>(entity))
            {
                data = manager.GetComponentData<T>(entity);
                return true;
            }

            data = default;
            return false;
        }
    }
}
