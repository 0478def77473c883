/*
 * Job that carries an int array of hits, its length, an owner entity and a concurrent command
 * buffer; Execute has an empty body.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace ElroMex
{
    internal struct CheckCollisionResults : IJob
    {
        /// <summary>
        /// The array is freed automatically once the job completes.
        /// </summary>
        [DeallocateOnJobCompletion, ReadOnly] public NativeArray<int> targetHit;
        public int length;
        public Entity owner;

        public EntityCommandBuffer.Concurrent commandBuffer;

        public void Execute()
        {
        }
    }
}
