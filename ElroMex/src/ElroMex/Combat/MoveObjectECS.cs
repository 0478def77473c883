using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex.Combat
{
    /// <summary>
    /// Moves scene objects from code that may only write entity commands. MoveObject records the
    /// move as a request entity; MoveObjectSystem carries the requests out on the object whose
    /// transform has the referenced instance id, then deletes them.
    /// </summary>
    public static class MoveObjectECS
    {
        public struct Request : IComponentData
        {
            public int Reference;
            public float3 Delta;
        }

        /// <summary>
        /// Queues a move of the referenced object by delta, in world units. A reference of 0 moves
        /// nothing.
        /// </summary>
        public static void MoveObject(int reference, Vector3 delta, EntityCommandBuffer ecb)
        {
            if (reference == 0)
                return;

            var request = ecb.CreateEntity();
            ecb.AddComponent(request, new Request { Reference = reference, Delta = delta });
        }
    }

    public class MoveObjectSystem : ComponentSystem
    {
        EntityQuery m_Requests;

        protected override void OnCreate()
        {
            base.OnCreate();
            m_Requests = GetEntityQuery(ComponentType.ReadOnly<MoveObjectECS.Request>());
        }

        protected override void OnUpdate()
        {
            if (m_Requests.CalculateEntityCount() == 0)
                return;

            var entities = m_Requests.ToEntityArray(Allocator.Temp);
            var requests = m_Requests.ToComponentDataArray<MoveObjectECS.Request>(Allocator.Temp);

            Entities.ForEach((Transform transform) =>
            {
                int id = transform.GetInstanceID();
                for (int i = 0; i < requests.Length; i++)
                {
                    if (requests[i].Reference == id)
                        transform.position += (Vector3)requests[i].Delta;
                }
            });

            for (int i = 0; i < entities.Length; i++)
                PostUpdateCommands.DestroyEntity(entities[i]);

            entities.Dispose();
            requests.Dispose();
        }
    }
}
