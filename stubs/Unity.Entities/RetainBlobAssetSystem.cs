// Stand-in for the missing half of Unity.Entities.RetainBlobAssetSystem (working) and the CodeGeneratedJobForEach parameter providers its other half, Unity.Entities/RetainBlobAssetSystem.cs, calls.
using System.Collections.Generic;
using Unity.Entities.CodeGeneratedJobForEach;
using Unity.Jobs;

namespace Unity.Entities
{
    // A blob asset that an entity owns (shared by the entities of one owner).
    internal struct BlobAssetOwner : ISharedComponentData
    {
        public object BlobAsset;
    }

    // Keeps an owner's blob alive for a few frames after the owner is gone.
    internal struct RetainBlobAssets : IComponentData
    {
        public int FramesToRetainBlobAssets;
    }

    // The blob retained on behalf of the entity.
    internal struct RetainBlobAssetPtr : IComponentData
    {
        public object BlobAsset;
    }

    partial class RetainBlobAssetSystem
    {
        EntityQuery m_OwnerQuery, m_OrphanQuery;

        protected override void OnCreate()
        {
            m_OwnerQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { typeof(BlobAssetOwner), typeof(RetainBlobAssets) },
                None = new ComponentType[] { typeof(RetainBlobAssetPtr) }
            });
            m_OrphanQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { typeof(RetainBlobAssets), typeof(RetainBlobAssetPtr) },
                None = new ComponentType[] { typeof(BlobAssetOwner) }
            });
        }

        // Owners that retain their blob get the pointer; once the owner is gone the pointer is kept for
        // FramesToRetainBlobAssets updates, then released.
        protected override JobHandle OnUpdate(JobHandle inputDeps)
        {
            new BlobOwnerRetainJob().Run(this, m_OwnerQuery);
            new RetainPtrJob().Run(this, m_OrphanQuery);
            new RetainPtrAltJob().Run(this, m_OrphanQuery);
            return inputDeps;
        }

        partial struct BlobOwnerRetainJob
        {
            internal void Run(RetainBlobAssetSystem system, EntityQuery query)
            {
                var providers = new LambdaParameterValueProviders();
                providers.ScheduleTimeInitialize(system);
                var runtimes = providers.PrepareToExecuteWithStructuralChanges(system, query);
                foreach (var e in runtimes.runtime_e.Entities)
                {
                    if (!query.Matches(system.EntityManager.ArchetypeOf(e))) continue;
                    system.EntityManager.AddComponentData(e, new RetainBlobAssetPtr { BlobAsset = runtimes.runtime_blobOwner.For(e).BlobAsset });
                }
            }

            partial struct LambdaParameterValueProviders
            {
                LambdaParameterValueProvider_Entity forParameter_e;
                LambdaParameterValueProvider_ISharedComponentData<BlobAssetOwner> forParameter_blobOwner;
                LambdaParameterValueProvider_IComponentData<RetainBlobAssets> forParameter_retain;

                public struct Runtimes
                {
                    public LambdaParameterValueProvider_Entity _entityProvider;
                    public LambdaParameterValueProvider_Entity.Runtime runtime_e;
                    public LambdaParameterValueProvider_ISharedComponentData<BlobAssetOwner>.Runtime runtime_blobOwner;
                    public LambdaParameterValueProvider_IComponentData<RetainBlobAssets>.Runtime runtime_retain;
                }
            }
        }

        partial struct RetainPtrJob
        {
            // Counts down the frames the pointer is still retained for.
            internal void Run(RetainBlobAssetSystem system, EntityQuery query)
            {
                var providers = new LambdaParameterValueProviders();
                providers.ScheduleTimeInitialize(system);
                var runtimes = providers.PrepareToExecuteWithStructuralChanges(system, query);
                foreach (var e in runtimes.runtime_e.Entities)
                {
                    if (!query.Matches(system.EntityManager.ArchetypeOf(e))) continue;
                    var retain = runtimes.runtime_retain.For(e);
                    retain.FramesToRetainBlobAssets--;
                    runtimes.runtime_retain.Write(e, retain);
                }
            }

            partial struct LambdaParameterValueProviders
            {
                LambdaParameterValueProvider_Entity forParameter_e;
                LambdaParameterValueProvider_IComponentData<RetainBlobAssets> forParameter_retain;
                LambdaParameterValueProvider_IComponentData<RetainBlobAssetPtr> forParameter_retainPtr;

                public struct Runtimes
                {
                    public LambdaParameterValueProvider_Entity _entityProvider;
                    public LambdaParameterValueProvider_Entity.Runtime runtime_e;
                    public LambdaParameterValueProvider_IComponentData<RetainBlobAssets>.Runtime runtime_retain;
                    public LambdaParameterValueProvider_IComponentData<RetainBlobAssetPtr>.Runtime runtime_retainPtr;
                }
            }
        }

        partial struct RetainPtrAltJob
        {
            // Releases the pointer once no frame is left.
            internal void Run(RetainBlobAssetSystem system, EntityQuery query)
            {
                var providers = new LambdaParameterValueProviders();
                providers.ScheduleTimeInitialize(system);
                var runtimes = providers.PrepareToExecuteWithStructuralChanges(system, query);
                foreach (var e in runtimes.runtime_e.Entities)
                {
                    if (!query.Matches(system.EntityManager.ArchetypeOf(e)) || runtimes.runtime_retain.For(e).FramesToRetainBlobAssets > 0) continue;
                    system.EntityManager.RemoveComponent<RetainBlobAssetPtr>(e);
                    system.EntityManager.RemoveComponent<RetainBlobAssets>(e);
                }
            }

            partial struct LambdaParameterValueProviders
            {
                LambdaParameterValueProvider_Entity forParameter_e;
                LambdaParameterValueProvider_IComponentData<RetainBlobAssets> forParameter_retain;
                LambdaParameterValueProvider_IComponentData<RetainBlobAssetPtr> forParameter_retainPtr;

                public struct Runtimes
                {
                    public LambdaParameterValueProvider_Entity _entityProvider;
                    public LambdaParameterValueProvider_Entity.Runtime runtime_e;
                    public LambdaParameterValueProvider_IComponentData<RetainBlobAssets>.Runtime runtime_retain;
                    public LambdaParameterValueProvider_IComponentData<RetainBlobAssetPtr>.Runtime runtime_retainPtr;
                }
            }
        }
    }
}

namespace Unity.Entities.CodeGeneratedJobForEach
{
    // Supplies the Entity parameter: a snapshot of the query's entities.
    public struct LambdaParameterValueProvider_Entity
    {
        public void ScheduleTimeInitialize(ComponentSystemBase jobComponentSystem, bool isReadOnly) { }

        public Runtime PrepareToExecuteWithStructuralChanges(ComponentSystemBase componentSystem, EntityQuery query) =>
            new Runtime { Entities = query.MatchingEntities() };

        public struct Runtime
        {
            internal List<Entity> Entities;
        }
    }

    // Supplies a component parameter, read from and written to the entity.
    public struct LambdaParameterValueProvider_IComponentData<T> where T : struct, IComponentData
    {
        EntityManager m_Manager;

        /// <summary>
        /// isReadOnly is ignored here, so Write works whatever the parameter was declared as,
        /// unlike Unity, where a read-only parameter gets a read-only type handle.
        /// </summary>
        public void ScheduleTimeInitialize(ComponentSystemBase jobComponentSystem, bool isReadOnly) => m_Manager = jobComponentSystem.EntityManager;

        public Runtime PrepareToExecuteWithStructuralChanges(ComponentSystemBase componentSystem, EntityQuery query) =>
            new Runtime { Manager = m_Manager ?? componentSystem.EntityManager };

        public struct Runtime
        {
            internal EntityManager Manager;
            internal T For(Entity entity) => Manager.GetComponentData<T>(entity);
            internal void Write(Entity entity, T value) => Manager.SetComponentData(entity, value);
        }
    }

    // Supplies a shared-component parameter (by value).
    public struct LambdaParameterValueProvider_ISharedComponentData<T> where T : struct, ISharedComponentData
    {
        EntityManager m_Manager;

        public void ScheduleTimeInitialize(ComponentSystemBase jobComponentSystem, bool isReadOnly) => m_Manager = jobComponentSystem.EntityManager;

        public Runtime PrepareToExecuteWithStructuralChanges(ComponentSystemBase componentSystem, EntityQuery query) =>
            new Runtime { Manager = m_Manager ?? componentSystem.EntityManager };

        public struct Runtime
        {
            internal EntityManager Manager;
            internal T For(Entity entity) => Manager.GetSharedComponentData<T>(entity);
        }
    }
}
