using ElroMex.Components;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace ElroMex
{
    // Copy-back helpers for arrays gathered with ToComponentDataArrayAsync: after the dependencies,
    // element i is written to the query's entity i (the order the array was gathered in), and the
    // source array is freed, as a job with DeallocateOnJobCompletion would free it.
    public static class EntityQueryCopyExtensions
    {
        public static JobHandle CopyInputFromComponentDataArrayJob(this EntityQuery query, NativeArray<InputData> source, JobHandle inputDeps)
        {
            return CopyFromComponentDataArray(query, source, inputDeps);
        }

        public static JobHandle CopyJoystickFromComponentDataArrayJob(this EntityQuery query, NativeArray<JoystickData> source, JobHandle inputDeps)
        {
            return CopyFromComponentDataArray(query, source, inputDeps);
        }

        public static JobHandle CopyLocationFromComponentDataArrayJob(this EntityQuery query, NativeArray<Location> source, JobHandle inputDeps)
        {
            return CopyFromComponentDataArray(query, source, inputDeps);
        }

        // Jobs are finished once scheduled, so the copy runs now and the handle passes through.
        static JobHandle CopyFromComponentDataArray<T>(EntityQuery query, NativeArray<T> source, JobHandle inputDeps) where T : struct, IComponentData
        {
            inputDeps.Complete();

            var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var entities = query.ToEntityArray(Allocator.Temp);
            for (int i = 0; i < entities.Length && i < source.Length; i++)
            {
                manager.SetComponentData(entities[i], source[i]);
            }
            entities.Dispose();
            source.Dispose();

            return inputDeps;
        }
    }
}
