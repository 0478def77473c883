/*
 * Destroys entities whose Parent component points to an entity that no longer exists, running the
 * check once every sixty counter steps. The entities and their parents are copied asynchronously
 * into index-aligned arrays, and the destroy commands are queued rather than applied during the
 * scan.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

using Unity.Transforms;


namespace ElroMex
{
    /// <summary>
    /// Checks entities that have parents to see if the parent exists.
    /// If not, destroys it.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderFirst = true)]
    public class OrphanSystem : ComponentSystem
    {
        private EntityQuery m_Query;
        private FrameCounter m_Counter;

        protected override void OnCreate()
        {
            base.OnCreate();
            m_Query = GetEntityQuery(ComponentType.ReadOnly<Parent>());
            // With 60, the check below passes only when the counter returns to zero.
            m_Counter = new FrameCounter(60);
        }

        protected override void OnUpdate()
        {

            if(m_Counter.ThrottledIncrementalCount != 0) { return; }

            //  Copy ents & parents
            //------------------------
            var t_Ents = m_Query.ToEntityArrayAsync(Allocator.TempJob, out var entHandle);
            var t_Parents = m_Query.ToComponentDataArrayAsync<Parent>(Allocator.TempJob, out var parentHandle);

            // Both copy jobs must finish before either array is read.
            JobHandle.CompleteAll(ref entHandle, ref parentHandle);

            //  Try destroying entity if parent does not exist
            //-----------------------------------------------
            for (var i = 0; i < t_Ents.Length; i++)
            {
                // t_Parents[i] is the parent of t_Ents[i] because both arrays come from the same
                // query.
                if (!EntityManager.Exists(t_Parents[i].Value))
                {
                    // Destruction is queued through PostUpdateCommands and happens after the
                    // update, so the loop never sees a structural change mid-scan.
                    PostUpdateCommands.DestroyEntity(t_Ents[i]);
                }

            }

            t_Ents.Dispose();
            t_Parents.Dispose();
        }
    }
}
