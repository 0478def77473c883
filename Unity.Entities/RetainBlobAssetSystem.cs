/*
 * Supplies the parameter providers for three jobs of a system that runs in the initialization
 * group: BlobOwnerRetainJob, RetainPtrJob and RetainPtrAltJob. In each job,
 * LambdaParameterValueProviders.ScheduleTimeInitialize takes the owning system and passes it to
 * one provider per lambda parameter. PrepareToExecuteWithStructuralChanges takes a system and a
 * query and returns a Runtimes value that holds the prepared entity provider plus one runtime per
 * parameter. BlobOwnerRetainJob works on e, blobOwner and retain, while the two RetainPtr jobs
 * both work on e, retain and retainPtr and match call for call.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    partial class RetainBlobAssetSystem : JobComponentSystem
    {
#pragma warning disable 219
            
            partial struct BlobOwnerRetainJob
            {
                partial struct LambdaParameterValueProviders
                {                           
                        public void ScheduleTimeInitialize(RetainBlobAssetSystem componentSystem)
                        {
                                // Only the e provider gets true here; blobOwner and retain get
                                // false, the same split the RetainPtr jobs use for their two other
                                // parameters.
                                forParameter_e.ScheduleTimeInitialize(componentSystem, true);
                                forParameter_blobOwner.ScheduleTimeInitialize(componentSystem, false);
                                forParameter_retain.ScheduleTimeInitialize(componentSystem, false);

                        }
                        
                        /// <summary>
                        /// The same system and query pair goes to the entity provider and to every
                        /// parameter provider, so all the runtimes in the result describe one
                        /// query.
                        /// </summary>
                        public Runtimes PrepareToExecuteWithStructuralChanges(ComponentSystemBase p0, EntityQuery p1)
                        {
                            // Starts from default, so any Runtimes member not assigned below keeps
                            // its default value.
                            Runtimes result = default;

                            // The entity provider is prepared directly on the result's own field,
                            // while each parameter runtime below is a return value stored into its
                            // runtime_ field.
                            result._entityProvider.PrepareToExecuteWithStructuralChanges(p0, p1);
        
                            result.runtime_e = forParameter_e.PrepareToExecuteWithStructuralChanges(p0, p1);
                            result.runtime_blobOwner = forParameter_blobOwner.PrepareToExecuteWithStructuralChanges(p0, p1);
                            result.runtime_retain = forParameter_retain.PrepareToExecuteWithStructuralChanges(p0, p1);
        
                            return result;
                        }
                }
            }

            partial struct RetainPtrJob
            {
                partial struct LambdaParameterValueProviders
                {                           
                        /// <summary>
                        /// Same pattern as BlobOwnerRetainJob, with retainPtr in place of
                        /// blobOwner; e is again the only provider given true.
                        /// </summary>
                        public void ScheduleTimeInitialize(RetainBlobAssetSystem componentSystem)
                        {
                                forParameter_e.ScheduleTimeInitialize(componentSystem, true);
                                forParameter_retain.ScheduleTimeInitialize(componentSystem, false);
                                forParameter_retainPtr.ScheduleTimeInitialize(componentSystem, false);

                        }
                        
                        /// <summary>
                        /// Fills runtime_e, runtime_retain and runtime_retainPtr in that order,
                        /// after the entity provider is prepared.
                        /// </summary>
                        public Runtimes PrepareToExecuteWithStructuralChanges(ComponentSystemBase p0, EntityQuery p1)
                        {
                            Runtimes result = default;

                            result._entityProvider.PrepareToExecuteWithStructuralChanges(p0, p1);
        
                            result.runtime_e = forParameter_e.PrepareToExecuteWithStructuralChanges(p0, p1);
                            result.runtime_retain = forParameter_retain.PrepareToExecuteWithStructuralChanges(p0, p1);
                            result.runtime_retainPtr = forParameter_retainPtr.PrepareToExecuteWithStructuralChanges(p0, p1);
        
                            return result;
                        }
                }
            }

            partial struct RetainPtrAltJob
            {
                partial struct LambdaParameterValueProviders
                {                           
                        /// <summary>
                        /// Identical to RetainPtrJob's initializer: same three providers, same
                        /// flags, same order.
                        /// </summary>
                        public void ScheduleTimeInitialize(RetainBlobAssetSystem componentSystem)
                        {
                                forParameter_e.ScheduleTimeInitialize(componentSystem, true);
                                forParameter_retain.ScheduleTimeInitialize(componentSystem, false);
                                forParameter_retainPtr.ScheduleTimeInitialize(componentSystem, false);

                        }
                        
                        /// <summary>
                        /// Identical in steps and parameters to RetainPtrJob's version, so a change
                        /// to one should usually be mirrored in the other.
                        /// </summary>
                        public Runtimes PrepareToExecuteWithStructuralChanges(ComponentSystemBase p0, EntityQuery p1)
                        {
                            Runtimes result = default;

                            result._entityProvider.PrepareToExecuteWithStructuralChanges(p0, p1);
        
                            result.runtime_e = forParameter_e.PrepareToExecuteWithStructuralChanges(p0, p1);
                            result.runtime_retain = forParameter_retain.PrepareToExecuteWithStructuralChanges(p0, p1);
                            result.runtime_retainPtr = forParameter_retainPtr.PrepareToExecuteWithStructuralChanges(p0, p1);
        
                            return result;
                        }
                }
            }

#pragma warning restore 219
    }
}
