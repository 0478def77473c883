/*
 * Builds platform entities from the loaded scene's navigation data, then each frame maps positions
 * onto platform and tile locations and steers enemies from one platform to the next. A nested
 * fixed-step system creates one entity per platform with tile and connection buffers. It then
 * schedules jobs that locate characters and objects, drop scent entities and fill a shared
 * multi-hash map of characters keyed by location. The outer system completes that job before
 * reading locations, picks a route with a short recursive search, attaches TravelData, swaps it
 * for EntryData once the exit tile is reached, and drives joystick and input until the next
 * platform is entered. A second nested system recomputes a throttled slice of visibility values
 * from tile visibility and nearby modifiers, while main-thread structural changes go through
 * PostUpdateCommands and take effect after the update that queued them.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using System.Collections.Generic;
using Unity.Jobs;
using Unity.Burst;
using ElroMex.Components;

namespace ElroMex
{
    /// <summary>
    /// NavigationSystem
    /// 
    /// This system handles the generating of navigation data from an authored scene. 
    /// It also updates character locations and travel data used for AI decision making.
    /// 
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    internal class NavigationSystem : ComponentSystem
    {
        #region Public Declarations

        /// <summary>
        /// Entity whose NavChild buffer lists every platform entity. It is set when the gathering
        /// system builds navigation entities and reset to Entity.Null when that system stops
        /// running, so readers should check it before use.
        /// </summary>
        public static Entity Singleton { get; private set; }
        /// <summary>
        /// Output of SeekPlatform: the clamped destination tile, whether it lies at either end of
        /// the platform, the exits found in range and the characters standing in between. The
        /// caller owns the lists and must call Dispose, which frees only the lists this value
        /// created.
        /// </summary>
        public struct SeekResults
        {
            public NativeList<CharacterEntity> characters;
            public NativeList<Exit> exits;
            public Location destination;
            public bool endOfPlatform;
            public bool isValid;

            /// <summary>
            /// Highest tile index of the searched platform, that is its tile count minus one.
            /// </summary>
            public int maxTileID;

            /// <summary>
            /// Ownership flags, x for characters and y for exits. Dispose frees a list only when
            /// its flag is set and then clears the flag, so a second Dispose, or Dispose on a
            /// default value, does nothing.
            /// </summary>
            private bool2 created;

            /// <summary>
            /// Allocates both lists with the Temp allocator and marks both as owned; unlike Create,
            /// it also resets maxTileID and isValid.
            /// </summary>
            public SeekResults(int capacity)
            {
                characters = new NativeList<CharacterEntity>(capacity, Allocator.Temp);
                exits = new NativeList<Exit>(capacity, Allocator.Temp);
                destination = Location.Null;
                endOfPlatform = false;
                maxTileID = 0;
                isValid = false;

                created = new bool2(true, true);
            }

            /// <summary>
            /// Re-initialises in place, allocating only the requested lists with the given
            /// allocator. The ownership flags are replaced outright, so a list created earlier but
            /// not requested now would no longer be freed by Dispose.
            /// </summary>
            public void Create(bool wantCharacters = true, bool wantExits = true, int capacity = 32, Allocator allocator = Allocator.Temp)
            {
                if(wantCharacters)
                    characters = new NativeList<CharacterEntity>(capacity, allocator);

                if(wantExits)
                    exits = new NativeList<Exit>(capacity, allocator);

                destination = Location.Null;
                endOfPlatform = false;
                created = new bool2(wantCharacters, wantExits);
            }

            /// <summary>
            /// Frees the owned lists. On the default value returned by an early SeekPlatform exit
            /// both flags are false, so nothing is touched.
            /// </summary>
            public void Dispose()
            {
                if (created.x)
                {
                    characters.Dispose();
                    created.x = false;
                }
                if (created.y)
                {
                    exits.Dispose();
                    created.y = false;
                }
            }
        }

        /// <summary>
        /// Most recently created NavigationSystem; OnDestroy clears it only while it still points
        /// at the system being destroyed.
        /// </summary>
        public static NavigationSystem instance { get; private set; }
        /// <summary>
        /// Entry stored in the location buckets. Team and CharacterData are copied when the
        /// character is bucketed, so they hold the values from the step the gathering job ran.
        /// </summary>
        public struct CharacterEntity
        {
            public Entity entity;
            public Team team;
            public CharacterData data;
        }
        /// <summary>
        /// An exit found by SeekPlatform: the platform and tile it lands on, the per-axis gap
        /// between its two ends and its connection method.
        /// </summary>
        public struct Exit
        {
            public Location destination;
            public float2 distance;
            public NavigationDataGenerator.Entry.Method method;
        }
        #endregion

        /// <summary>
        /// Handle of the latest location-gathering work. It is static so the nested gathering
        /// system can store it and the outer system can complete it before touching locations or
        /// buckets.
        /// </summary>
        private static JobHandle m_LocationJob;
        /// <summary>
        /// Navigation data shared by all three systems here; each one re-fetches it from
        /// NavigationDataGenerator.instance while it is null and skips that frame.
        /// </summary>
        private static NavigationDataGenerator NavData;
        /// <summary>
        /// Throttles per-entity work: in a given frame only entities whose Index modulo Throttle
        /// equals ThrottledCount are processed, and Increment moves on to the next slice.
        /// </summary>
        private FrameCounter m_Counter;
        /// <summary>
        /// Characters keyed by the tile they stand on, with several allowed per key. The gathering
        /// job rebuilds it every fixed step and SeekPlatform reads it.
        /// </summary>
        private static NativeMultiHashMap<Location, CharacterEntity> m_LocationBuckets;

        protected override void OnCreate()
        {
            base.OnCreate();
            
            // Pre-sizes the cache of entity queries that Entities.ForEach creates inside this
            // system.
            InitEntityQueryCache(15);
            // The persistent allocation outlives every frame and is released in OnDestroy.
            m_LocationBuckets = new NativeMultiHashMap<Location, CharacterEntity>(1024, Allocator.Persistent);
            m_Counter = new FrameCounter(8);
            instance = this;
        }

        protected override void OnStartRunning()
        {
            NavData = NavigationDataGenerator.instance;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The gathering job may still be writing the buckets, so it is completed before they
            // are disposed.
            m_LocationJob.Complete();
            m_LocationBuckets.Dispose();

            if(instance == this)
                instance = null;
        }

        protected override void OnUpdate()
        {
            // Without navigation data nothing can be located, so the data is fetched and the rest
            // of this frame is skipped.
            if (NavData == null)
            {
                NavData = NavigationDataGenerator.instance;
                return;
            }

            // The gathering job writes Location components and the buckets; completing it here
            // makes their values final before the steps below read them.
            m_LocationJob.Complete();

            // A zero delta means the simulation is paused, and no travel state changes then.
            if (Time.DeltaTime == 0f)
                return;

            // Order matters. TravelData and EntryData added through PostUpdateCommands are applied
            // only after this update, so a route assigned here is first followed on the next
            // frame, and EntryData created by ProcessTravelData is first acted on the frame after
            // it is added.
            AssignTravelData();
            ProcessTravelData();
            ProcessEntryData();

            // Advances the throttle slice for the next frame.
            m_Counter.Increment();
        }

        /// <summary>
        /// Restarts the patrol pause with the given time, or adds it if absent. The command buffer
        /// is used because this is called from inside a ForEach, where structural changes cannot
        /// run directly.
        /// </summary>
        private void PausePatrol(Entity e, float time)
        {
            if (EntityManager.HasComponent<PausePatrolData>(e))
                PostUpdateCommands.SetComponent(e, new PausePatrolData(time));
            else
                PostUpdateCommands.AddComponent(e, new PausePatrolData(time));
        }

        #region Location System (FixedSystemGroup)

        /// <summary>
        /// Runs at the fixed step after positions are copied, so locations come from this step's
        /// positions.
        /// </summary>
        [UpdateInGroup(typeof(FixedSystemGroup))]
        [UpdateAfter(typeof(CopyPositionSystem))]
        private class LocationGatheringSystem : JobComponentSystem
        {
            /// <summary>
            /// Living players and enemies; these are bucketed and may leave scents.
            /// </summary>
            EntityQueryDesc characterDesc = new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Position>(),
                    ComponentType.ReadWrite<Location>(),
                    ComponentType.ReadOnly<Team>(),
                    ComponentType.ReadOnly<CharacterData>()
                },
                Any = new ComponentType[]
                {
                    typeof(PlayerController),
                    typeof(Enemy),
                },
                None = new ComponentType[]
                {
                    typeof(Dead)
                }
            };

            /// <summary>
            /// Every other positioned entity that has a Location. OffMap is excluded, and
            /// LocateObjectJob adds OffMap to anything not found on a tile, so such an entity is
            /// not located again while it carries that tag.
            /// </summary>
            EntityQueryDesc objectDesc = new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Position>(),
                    ComponentType.ReadWrite<Location>()
                },
                None = new ComponentType[]
                {
                    typeof(PlayerController),
                    typeof(Enemy),
                    typeof(Dead),
                    typeof(OffMap)
                }
            };

            private EntityQuery m_NonCharacters;
            private EntityQuery m_Characters;
            private EntityQuery m_NavQuery;

            private EntityArchetype m_ScentArchetype;
            private EntityArchetype m_NavArchetype;
            private EntityArchetype m_PlatArchetype;

            protected override void OnCreate()
            {
                base.OnCreate();

                m_NonCharacters = GetEntityQuery(objectDesc);
                m_Characters = GetEntityQuery(characterDesc);

                // Platform entities created by CreateNavEntities; both location jobs read their
                // chunks.
                m_NavQuery = GetEntityQuery( ComponentType.ReadOnly<NavTile>(), ComponentType.ReadOnly<NavPlatform>(), ComponentType.ReadOnly<NavConnection>() );
                m_NavArchetype = EntityManager.CreateArchetype(typeof(NavTile), typeof(NavConnection), typeof(NavPlatform));
                // Archetype of the single entity that holds the NavChild list of all platforms.
                m_PlatArchetype = EntityManager.CreateArchetype(typeof(NavChild));
                // Archetype of the scent markers a character leaves when it changes tile.
                m_ScentArchetype = EntityManager.CreateArchetype(typeof(Scent), typeof(Location), typeof(Position));

                // Scene loads and unloads re-run start and stop, so navigation entities are
                // rebuilt for each loaded scene.
                SceneManager.sceneLoaded += (arg0, mode) => OnStartRunning();
                SceneManager.sceneUnloaded += (arg0) => OnStopRunning();
            }

            /// <summary>
            /// Guards against starting twice, because both the ECS and the sceneLoaded hook call
            /// OnStartRunning.
            /// </summary>
            private bool IsRunning { get; set; }
            protected override void OnStartRunning()
            {
                if (IsRunning) return;

                base.OnStartRunning();
                NavData = NavigationDataGenerator.instance;

                // If navigation data is not ready, IsRunning stays false so a later start or scene
                // load tries again. The dependent AI systems are switched on only after platform
                // entities exist.
                if (NavData != null)
                {
                    CreateNavEntities();

                    IsRunning = true;
                    SimpleLoSSystem.ShouldRun = true;
                    MoraleSystem.ShouldRun = true;
                    PatrolSystem.ShouldRun = true;
                    SuspiciousActivitySystem.ShouldRun = true;
                    ScentTrackingSystem.ShouldRun = true;
                }
            }
            protected override void OnStopRunning()
            {
                // Only undoes a successful start: it switches the dependent systems off and clears
                // Singleton, so nothing reads the previous scene's platform list.
                if (IsRunning)
                {
                    base.OnStopRunning();

                    SimpleLoSSystem.ShouldRun = false;
                    MoraleSystem.ShouldRun = false;
                    PatrolSystem.ShouldRun = false;
                    SuspiciousActivitySystem.ShouldRun = false;
                    ScentTrackingSystem.ShouldRun = false;
                    NavigationSystem.Singleton = Entity.Null;

                    IsRunning = false;
                }
            }
            /// <summary>
            /// Builds one entity per platform, with a NavTile buffer of its tiles, a NavConnection
            /// buffer of its outgoing links and a NavPlatform holding its index and bounds. All
            /// platform entities are then collected into the NavChild buffer of a new Singleton
            /// entity.
            /// </summary>
            private void CreateNavEntities()
            {
                if(NavigationSystem.NavData == null)
                    return;

                // Indexed by platform, so slot i holds the entity for platform i.
                var platformChildBuffer = new NativeArray<NavChild>(NavigationSystem.NavData.Platforms.Count, Allocator.Temp, NativeArrayOptions.ClearMemory);
                for (int i = 0; i < NavigationSystem.NavData.Platforms.Count; i++)
                {
                    var plat = NavigationSystem.NavData.Platforms[i];
                    var e = EntityManager.CreateEntity(m_NavArchetype);

                    // Local function that captures e, so each converted tile points at the
                    // platform entity created in this iteration.
                    NavTile GetNavFromTile(NavigationDataGenerator.Tile tile) => new NavTile
                    {
                        Index = tile.index,
                        Platform = e,
                        Height = tile.height,
                        Position = tile.point,
                        Visibility = tile.visibility,
                        IsLedge = tile.ledge ? 1 : 0,
                        IsPassable = tile.passable ? 1 : 0,
                        IsSlope = tile.slope ? 1 : 0
                    };

                    var tileBuffer = EntityManager.GetBuffer<NavTile>(e);
                    var connectionBuffer = EntityManager.GetBuffer<NavConnection>(e);
                    
                    // Starts inverted so the first tile sets every edge: x and y track the minimum
                    // x and y, z and w track the maximum x and y.
                    float4 bounds = new float4(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
                    for (int t = 0, n = plat.tiles.Count; t < n; t++)
                    {
                        var navTile = GetNavFromTile(plat.tiles[t]);
                        // Overwrites the generator's index with the buffer position, so a
                        // Location.tileId can index the tile buffer directly, as GetPosition does.
                        navTile.Index = t;

                        // Bounds pad one unit on each side and six units above the tiles. For
                        // example, tiles at (3, 0) and (7, 2) give (2, 0, 8, 8). GetLocation uses
                        // this box as a coarse test before checking tiles one by one.
                        bounds.x = math.min(bounds.x, navTile.Position.x - 1f);
                        bounds.y = math.min(bounds.y, navTile.Position.y);
                        bounds.z = math.max(bounds.z, navTile.Position.x + 1f);
                        bounds.w = math.max(bounds.w, navTile.Position.y + 6f);
                        tileBuffer.Add(navTile);
                    }
                    // Connection tiles keep the generator's own index, because GetNavFromTile does
                    // not rewrite it.
                    for (int c = 0, n = plat.adjacent.Count; c < n; c++)
                    {
                        var origin = GetNavFromTile(plat.adjacent[c].origin);
                        var destination = GetNavFromTile(plat.adjacent[c].destination);
                        connectionBuffer.Add(new NavConnection
                        {
                            Method = plat.adjacent[c].method,
                            Destination = destination,
                            Origin = origin
                        });
                    }

                    EntityManager.SetComponentData(e, new NavPlatform
                    {
                        Index = i,
                        Bounds = bounds
                    });

                    platformChildBuffer[i] = new NavChild { Value = e };
                }

                // Published only after every platform entity exists.
                Singleton = EntityManager.CreateEntity(m_PlatArchetype);
                EntityManager.GetBuffer<NavChild>(Singleton).AddRange(platformChildBuffer);
            }

            /// <summary>
            /// Chains the work: gather nav chunks, locate characters chunk by chunk, locate other
            /// objects in parallel, copy their locations back, then free the temporary arrays. The
            /// final handle is stored statically and returned.
            /// </summary>
            protected override JobHandle OnUpdate(JobHandle inputDeps)
            {
                if (NavigationSystem.NavData == null)
                {
                    NavigationSystem.NavData = NavigationDataGenerator.instance;

                    return inputDeps;
                }

                // The previous step's jobs must finish before the buckets are cleared and reused.
                NavigationSystem.m_LocationJob.Complete();

                if (Time.DeltaTime == 0f)
                    return inputDeps;

                // Scent creation and OffMap tagging are recorded into buffers from this system and
                // played back at the end of simulation.
                var sys = World.GetOrCreateSystem<EndSimulationEntityCommandBufferSystem>();

                // character locations
                var buildCharacterArrayJob = new LocateCharacterChunkJob
                {
                    Buckets = NavigationSystem.m_LocationBuckets.AsParallelWriter(),
                    CommandBuffer = sys.CreateCommandBuffer().ToConcurrent(),
                    EntityType = EntityManager.GetArchetypeChunkEntityType(),
                    LocationType = EntityManager.GetArchetypeChunkComponentType<Location>(false),
                    PositionType = EntityManager.GetArchetypeChunkComponentType<Position>(true),
                    StenchType = EntityManager.GetArchetypeChunkComponentType<Stench>(true),
                    TeamType = EntityManager.GetArchetypeChunkComponentType<Team>(true),
                    CharacterDataType = EntityManager.GetArchetypeChunkComponentType<CharacterData>(true),
                    NavPlatformType = EntityManager.GetArchetypeChunkComponentType<NavPlatform>(true),
                    NavTileType = EntityManager.GetArchetypeChunkBufferType<NavTile>(true),
                    ScentArchetype = m_ScentArchetype,
                    NavChunks = m_NavQuery.CreateArchetypeChunkArrayAsync(Allocator.TempJob, out var navDep)
                };

                // always-accessible locations
                var buildLocationArrayJob = new LocateObjectJob
                {
                    m_ObjectEntity = m_NonCharacters.ToEntityArrayAsync(Allocator.TempJob, out var entitiesDep),
                    m_ObjectPositions = m_NonCharacters.ToComponentDataArrayAsync<Position>(Allocator.TempJob, out var positionsDep),
                    m_ObjectLocations = m_NonCharacters.ToComponentDataArrayAsync<Location>(Allocator.TempJob, out var locationsDep),
                    m_CommandBuffer = sys.CreateCommandBuffer().ToConcurrent(),
                    NavChunks = buildCharacterArrayJob.NavChunks,
                    NavPlatformType = buildCharacterArrayJob.NavPlatformType,
                    NavTileType = buildCharacterArrayJob.NavTileType
                };

                // clear location "net"
                NavigationSystem.m_LocationBuckets.Clear();

                // The character job waits on the entity, position, location and nav chunk arrays
                // as well as inputDeps. The object job runs after it in batches of 4, so the two
                // jobs never overlap on the shared NavChunks.
                var characterHandle = buildCharacterArrayJob.Schedule(m_Characters, JobHandle.CombineDependencies(positionsDep, locationsDep, JobHandle.CombineDependencies(entitiesDep, navDep, inputDeps)));
                var objectHandle = buildLocationArrayJob.Schedule(m_NonCharacters.CalculateEntityCount(), 4, characterHandle);
                // Writes the computed object locations back into their Location components.
                var copyHandle = m_NonCharacters.CopyLocationFromComponentDataArrayJob(buildLocationArrayJob.m_ObjectLocations, objectHandle);

                // The temporary arrays are disposed only after the copy has finished, chained on
                // the same handle.
                NavigationSystem.m_LocationJob = buildCharacterArrayJob.NavChunks.Dispose(buildLocationArrayJob.m_ObjectEntity.Dispose(buildLocationArrayJob.m_ObjectPositions.Dispose(copyHandle)));

                // Makes the command buffer system wait for this work before it plays back scent
                // and OffMap commands.
                sys.AddJobHandleForProducer(NavigationSystem.m_LocationJob);

                // The same handle is kept in m_LocationJob so the outer system and the next step
                // can complete it.
                return NavigationSystem.m_LocationJob;
            }

            #region Jobs

            // retrieves locations for characters and sorts them into location buckets
            [BurstCompile]
            private struct LocateCharacterChunkJob : IJobChunk
            {
                /// <summary>
                /// Many chunks write the map at once through its parallel writer, and the container
                /// safety check on that writer is switched off here.
                /// </summary>
                [NativeDisableContainerSafetyRestriction]
                public NativeMultiHashMap<Location, CharacterEntity>.ParallelWriter Buckets;

                public EntityCommandBuffer.Concurrent CommandBuffer;
                public EntityArchetype ScentArchetype;

                [ReadOnly] public ArchetypeChunkEntityType EntityType;
                [ReadOnly] public ArchetypeChunkComponentType<Position> PositionType;

                public ArchetypeChunkComponentType<Location> LocationType;
                [ReadOnly] public ArchetypeChunkComponentType<CharacterData> CharacterDataType;
                [ReadOnly] public ArchetypeChunkComponentType<Team> TeamType;
                [ReadOnly] public ArchetypeChunkComponentType<Stench> StenchType;

                [ReadOnly] public ArchetypeChunkComponentType<NavPlatform> NavPlatformType;
                [ReadOnly] public ArchetypeChunkBufferType<NavTile> NavTileType;
                [ReadOnly] public NativeArray<ArchetypeChunk> NavChunks;

                /// <summary>
                /// For each character in the chunk, replaces Location with the tile under its
                /// position and adds the character to the buckets under that location. Chunks that
                /// have Stench also spawn a scent entity on the tile just left.
                /// </summary>
                public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
                {
                    // grab all required component arrays
                    NativeArray<Position> chunkPositions = chunk.GetNativeArray(PositionType);
                    NativeArray<Location> chunkLocations = chunk.GetNativeArray(LocationType);
                    NativeArray<Entity> chunkEntity = chunk.GetNativeArray(EntityType);
                    NativeArray<CharacterData> chunkCharData = chunk.GetNativeArray(CharacterDataType);
                    NativeArray<Team> chunkTeams = chunk.GetNativeArray(TeamType);

                    // iterate each component for the given type
                    if (chunk.Has(StenchType))
                    {
                        for (int j = 0, n = chunk.Count; j < n; j++)
                        {
                            // The previous location is kept so a change of tile can be detected.
                            var prevLoc = chunkLocations[j];
                            chunkLocations[j] = GetLocation(chunkPositions[j].Value.xy);

                            // leave a scent when the character moves to another tile
                            if (prevLoc != chunkLocations[j] && !prevLoc.IsNull())
                            {
                                // chunkIndex is the sort key, so commands recorded from different
                                // worker threads play back in a consistent order.
                                var scent = CommandBuffer.CreateEntity(chunkIndex, ScentArchetype);
                                CommandBuffer.SetComponent(chunkIndex, scent, prevLoc);
                                // The scent is placed at the position of the tile that was left,
                                // looked up by platform and tile index.
                                CommandBuffer.SetComponent(chunkIndex, scent, new Position(GetPosition(prevLoc)));
                                // Direction is the tile step: moving from tile 4 to tile 5 gives
                                // (1, 0). Lifetime is 10 × 60 = 600.
                                CommandBuffer.SetComponent(chunkIndex, scent, new Scent
                                {
                                    Team = chunkTeams[j].Value,
                                    Owner = chunkEntity[j],
                                    ID = chunkCharData[j].id,
                                    Radius = 4,
                                    Direction = new Vector2Int(chunkLocations[j].tileId - prevLoc.tileId, 0),
                                    Lifetime = 10f * 60f
                                });
                            }

                            // bucket char
                            Buckets.Add(chunkLocations[j], new CharacterEntity
                            {
                                entity = chunkEntity[j],
                                team = chunkTeams[j],
                                data = chunkCharData[j]
                            });
                        }
                    }
                    else
                    {
                        // iterate each component for the given type
                        for (int j = 0, n = chunk.Count; j < n; j++)
                        {
                            // Characters without Stench are only relocated and bucketed.
                            chunkLocations[j] = GetLocation(chunkPositions[j].Value.xy);

                            // bucket char
                            Buckets.Add(chunkLocations[j], new CharacterEntity
                            {
                                entity = chunkEntity[j],
                                team = chunkTeams[j],
                                data = chunkCharData[j]
                            });
                        }
                    }
                }
                /// <summary>
                /// Returns the first tile that contains the point. A platform is skipped unless the
                /// point lies inside its padded bounds. A tile matches when the point is within 0.5
                /// of it horizontally and between its base and its base plus the lesser of
                /// TILE_HEIGHT and its height. With a tile at (10, 2) and a cap of 1, (10.3, 2.5)
                /// matches but (10.6, 2.5) does not. Returns Location.Null when no tile matches.
                /// </summary>
                private Location GetLocation(float2 position)
                {
                    for (int n = 0, c = NavChunks.Length; n < c; n++)
                    {
                        var chunk = NavChunks[n];
                        var chunkPlats = chunk.GetNativeArray(NavPlatformType);
                        var chunkTiles = chunk.GetBufferAccessor(NavTileType);

                        for (int i = 0, m = chunk.Count; i < m; i++)
                        {
                            var bounds = chunkPlats[i].Bounds;

                            if (position.x >= bounds.x && position.x <= bounds.z && position.y >= bounds.y && position.y <= bounds.w)
                            {
                                var buffer = chunkTiles[i];
                                for (int j = 0, o = buffer.Length; j < o; j++)
                                {
                                    // point in world-space vs. world-space navigation tile
                                    if (math.abs(position.x - buffer[j].Position.x) <= 0.5f &&
                                        position.y >= buffer[j].Position.y && position.y <= buffer[j].Position.y + math.min(NavigationDataGenerator.TILE_HEIGHT, buffer[j].Height))
                                        return new Location { platformId = chunkPlats[i].Index, tileId = buffer[j].Index };
                                }
                            }
                        }
                    }

                    return Location.Null;
                }
                /// <summary>
                /// Returns the world position of a location's tile. It finds the platform whose
                /// NavPlatform.Index matches and indexes that platform's buffer with tileId, which
                /// relies on CreateNavEntities storing buffer positions as tile indices. Null,
                /// negative or out-of-range tiles give float2.zero.
                /// </summary>
                private float2 GetPosition(Location location)
                {
                    if (location == Location.Null || location.tileId < 0)
                        return float2.zero;

                    for (int n = 0, c = NavChunks.Length; n < c; n++)
                    {
                        var chunk = NavChunks[n];
                        var chunkPlats = chunk.GetNativeArray(NavPlatformType);
                        var chunkTiles = chunk.GetBufferAccessor(NavTileType);

                        for (int i = 0, m = chunk.Count; i < m; i++)
                        {
                            if ( chunkPlats[i].Index == location.platformId )
                            {
                                var buffer = chunkTiles[i];

                                // An index past the end of the buffer stops the scan of this
                                // chunk; other chunks are still searched before falling back to
                                // zero.
                                if (location.tileId >= buffer.Length)
                                    break;

                                return buffer[location.tileId].Position;
                            }
                        }
                    }

                    return float2.zero;
                }
            }
            /// <summary>
            /// One iteration per non-character entity, in query order, so index i refers to the
            /// same entity in the entity, position and location arrays.
            /// </summary>
            [BurstCompile]
            private struct LocateObjectJob : IJobParallelFor
            {
                /// <summary>
                /// Safety checks are off so parallel iterations can write the shared arrays; each
                /// iteration touches only its own index.
                /// </summary>
                [NativeDisableContainerSafetyRestriction]
                public NativeArray<Entity> m_ObjectEntity;

                [NativeDisableContainerSafetyRestriction]
                public NativeArray<Position> m_ObjectPositions;

                [NativeDisableContainerSafetyRestriction]
                public NativeArray<Location> m_ObjectLocations;
                public EntityCommandBuffer.Concurrent m_CommandBuffer;

                [ReadOnly] public ArchetypeChunkComponentType<NavPlatform> NavPlatformType;
                [ReadOnly] public ArchetypeChunkBufferType<NavTile> NavTileType;
                [ReadOnly] public NativeArray<ArchetypeChunk> NavChunks;

                public void Execute(int i)
                {
                    // for every thing that can have a location, assign it "the hard way" / expensive way
                    m_ObjectLocations[i] = GetLocation(m_ObjectPositions[i].Value.xy);

                    // Objects found on no tile are tagged OffMap at the end of simulation, which
                    // drops them from the object query from then on.
                    if (m_ObjectLocations[i] == Location.Null)
                        m_CommandBuffer.AddComponent<OffMap>(i, m_ObjectEntity[i]);
                }
                /// <summary>
                /// Same search as the character version, except that the vertical span is the
                /// tile's full Height, with no TILE_HEIGHT cap.
                /// </summary>
                private Location GetLocation(float2 position)
                {
                    for (int n = 0, c = NavChunks.Length; n < c; n++)
                    {
                        var chunk = NavChunks[n];
                        var chunkPlats = chunk.GetNativeArray(NavPlatformType);
                        var chunkTiles = chunk.GetBufferAccessor(NavTileType);

                        for (int i = 0, m = chunk.Count; i < m; i++)
                        {
                            var bounds = chunkPlats[i].Bounds;

                            if (position.x >= bounds.x && position.x <= bounds.z && position.y >= bounds.y && position.y <= bounds.w)
                            {
                                var buffer = chunkTiles[i];
                                for (int j = 0, o = buffer.Length; j < o; j++)
                                {
                                    // point in world-space vs. world-space navigation tile
                                    if (math.abs(position.x - buffer[j].Position.x) <= 0.5f &&
                                        position.y >= buffer[j].Position.y && position.y <= buffer[j].Position.y + buffer[j].Height)
                                        return new Location { platformId = chunkPlats[i].Index, tileId = buffer[j].Index };
                                }
                            }
                        }
                    }

                    return Location.Null;
                }
            }

            #endregion
        }
        #endregion
        #region Visibility System (PostFixedSystemGroup)

        /// <summary>
        /// Runs last in the post-fixed group, after this step's locations have been copied back.
        /// </summary>
        [UpdateInGroup(typeof(PostFixedSystemGroup), OrderLast = true)]
        private class VisibilitySystem : ComponentSystem
        {
            /// <summary>
            /// Spreads the per-entity visibility work across frames, like the outer system's
            /// counter.
            /// </summary>
            private FrameCounter m_Counter;

            protected override void OnCreate()
            {
                base.OnCreate();
                m_Counter = new FrameCounter(8);
            }

            /// <summary>
            /// Picks up navigation data when the system starts; OnUpdate keeps retrying while it is
            /// still null.
            /// </summary>
            protected override void OnStartRunning()
            {
                NavigationSystem.NavData = NavigationDataGenerator.instance;
            }
            protected override void OnUpdate()
            {
                if(NavigationSystem.NavData == null)
                {
                    NavigationSystem.NavData = NavigationDataGenerator.instance;
                    return;
                }

                if (Time.DeltaTime == 0f)
                    return;

                // update any characters who are entering or exiting
                int skipIdx = m_Counter.Throttle;
                // Read once before the loop, so every entity this frame is tested against the same
                // slice.
                int frameSkip = m_Counter.ThrottledCount;

                Entities.WithAllReadOnly<Location, Position>().WithAll<Visibility>().ForEach((Entity entity, ref Visibility data, ref Position pos, ref Location location) =>
                {
                    // Only this frame's slice is processed; all other entities keep their last
                    // visibility.
                    if (entity.Index % skipIdx != frameSkip)
                        return;

                    // An entity that is not on a tile keeps its current value as the starting
                    // point; otherwise the tile's visibility is used.
                    NavigationDataGenerator.Tile tile = NavigationSystem.NavData.GetTile(location);
                    VISIBILITY visibility = tile == null ? data.Value : tile.visibility;
                    float2 position = pos.Value.xy;

                    // additional visibility modifiers
                    Entities.WithAllReadOnly<VisibilityModifierData, Position>().ForEach((Entity modifierEntity, ref VisibilityModifierData modifier, ref Position modifierPos) =>
                    {
                        // Every modifier is checked against this entity in query order. Each one
                        // that passes starts from the value the previous one left, so their
                        // effects chain.
                        var modifierLoc = modifierPos.Value.xy;
                        float distance = math.distance(position, modifierLoc);

                        // determine modifier visibility based on distance
                        var postModifiedVisibility = visibility;

                        // Negative modifiers pick a level from distance alone, with inclusive
                        // bounds. With near 2, normal 4 and far 6, a distance of 1 gives NEAR, 3
                        // gives NORMAL, 5 gives FAR and 7 leaves the value as it was.
                        if (modifier.Conditions.HasFlag(VISIBILITYMODIFIERCONDITIONS.NEGATIVE))
                        {
                            if (distance <= modifier.NearVisibilityDistance)
                                postModifiedVisibility = VISIBILITY.NEAR;
                            else if (distance <= modifier.NormalVisibilityDistance)
                                postModifiedVisibility = VISIBILITY.NORMAL;
                            else if (distance <= modifier.FarVisiblityDistance)
                                postModifiedVisibility = VISIBILITY.FAR;
                        }
                        else
                        {
                            // Other modifiers only step up from the current level through nested
                            // tests, so reaching a higher level also requires passing every lower
                            // threshold. With the same 2, 4 and 6 and a NONE start, distance 1
                            // gives FAR while distance 3 stays NONE. From NEAR, distance 3 gives
                            // FAR. Levels not listed are left unchanged.
                            switch (postModifiedVisibility)
                            {
                                case VISIBILITY.NONE:
                                    if (distance < modifier.NearVisibilityDistance) { postModifiedVisibility = VISIBILITY.NEAR;
                                    if (distance < modifier.NormalVisibilityDistance) { postModifiedVisibility = VISIBILITY.NORMAL;
                                    if (distance < modifier.FarVisiblityDistance) postModifiedVisibility = VISIBILITY.FAR; } }
                                    break;
                                case VISIBILITY.NEAR:
                                    if (distance < modifier.NormalVisibilityDistance) { postModifiedVisibility = VISIBILITY.NORMAL;
                                    if (distance < modifier.FarVisiblityDistance) postModifiedVisibility = VISIBILITY.FAR; }
                                    break;
                                case VISIBILITY.NORMAL:
                                    if (distance < modifier.FarVisiblityDistance) postModifiedVisibility = VISIBILITY.FAR;
                                    break;
                            }
                        }

                        // A change is applied only if the line from the modifier to the entity
                        // hits nothing on the Default and Foreground layers; a hit skips only this
                        // modifier. Modifiers that require facing and have a Facing component also
                        // need the entity on the side they face.
                        if (visibility != postModifiedVisibility && modifier.Conditions.HasFlag(VISIBILITYMODIFIERCONDITIONS.LINE_OF_SIGHT))
                        {
                            if (Physics2D.Linecast(modifierLoc, position, LayerMask.GetMask("Default", "Foreground")).transform != null)
                                return;

                            if (modifier.Conditions.HasFlag(VISIBILITYMODIFIERCONDITIONS.FACING))
                            {
                                if (EntityManager.HasComponent<Facing>(modifierEntity))
                                {
                                    var facing = EntityManager.GetComponentData<Facing>(modifierEntity);
                                    // The signs must agree. Facing 1 with the entity at a greater
                                    // x passes; with the entity at a smaller x the modifier is
                                    // skipped. A facing of 0 matches only an entity directly above
                                    // or below.
                                    if (math.sign(facing.Value) != math.sign(position.x - modifierLoc.x))
                                        return;
                                }
                            }
                        }

                        visibility = postModifiedVisibility;
                    });

                    // Writes the final chained level back to the component.
                    data.Value = visibility;
                });

                // Moves to the next slice before the wait below.
                m_Counter.Increment();

                // wait for throttled jobs this frame prior to exiting
                InteractableJobSystem.JobHandle.Complete();
            }
        }
        #endregion

        /// <summary>
        /// Recursion limit for FindBestPath. Depths 0, 1 and 2 each add one connection, so routes
        /// of up to three links are considered.
        /// </summary>
        private readonly int MAX_DEPTH = 2;
        #region ECS Routines
        /// <summary>
        /// Main-thread form of the location pass. It relocates non-characters through
        /// NavData.GetLocation, passing the current location along, then clears the buckets and
        /// refills them with every living player and enemy at its new location.
        /// </summary>
        private void CollectLocationData()
        {
            // non-character locations
            Entities.WithNone<Dead, Enemy, PlayerController>().ForEach((ref Location location, ref Position position) =>
            {
                location = NavData.GetLocation(position.Value.xy, location);
            });

            // Cleared after the object pass and before characters are added, so the buckets hold
            // only this pass's characters.
            m_LocationBuckets.Clear();

            // character locations, sorted into buckets
            Entities.WithAny<PlayerController, Enemy>().WithNone<Dead>().ForEach((Entity entity, ref Location location, ref Position position, ref Team team, ref CharacterData data) =>
            {
                location = NavData.GetLocation(position.Value.xy, location);
                m_LocationBuckets.Add(location, new CharacterEntity
                {
                    entity = entity,
                    team = team,
                    data = data
                });
            });
        }
        /// <summary>
        /// Same throttled visibility pass as VisibilitySystem, except that the facing test reads an
        /// Enemy's FlipX instead of a Facing component.
        /// </summary>
        private void AssignVisibility()
        {
            int skipIdx = m_Counter.Throttle;
            int frameSkip = m_Counter.ThrottledCount;

            Entities.WithAllReadOnly<Location, Position>().WithAll<Visibility>().ForEach((Entity entity, ref Visibility data, ref Position pos, ref Location location) =>
            {
                if (entity.Index % skipIdx != frameSkip)
                    return;

                NavigationDataGenerator.Tile tile = NavData.GetTile(location);
                VISIBILITY visibility = tile == null ? data.Value : tile.visibility;
                float2 position = pos.Value.xy;

                // additional visibility modifiers
                Entities.WithAllReadOnly<VisibilityModifierData, Position>().ForEach((Entity modifierEntity, ref VisibilityModifierData modifier, ref Position modifierPos) =>
                {
                    var modifierLoc = modifierPos.Value.xy;
                    float distance = math.distance(position, modifierLoc);

                    // determine modifier visibility based on distance
                    var postModifiedVisibility = visibility;

                    if (modifier.Conditions.HasFlag(VISIBILITYMODIFIERCONDITIONS.NEGATIVE))
                    {
                        if (distance <= modifier.NearVisibilityDistance)
                            postModifiedVisibility = VISIBILITY.NEAR;
                        else if (distance <= modifier.NormalVisibilityDistance)
                            postModifiedVisibility = VISIBILITY.NORMAL;
                        else if (distance <= modifier.FarVisiblityDistance)
                            postModifiedVisibility = VISIBILITY.FAR;
                    }
                    else
                    {
                        switch (postModifiedVisibility)
                        {
                            case VISIBILITY.NONE:
                                if (distance < modifier.NearVisibilityDistance) { postModifiedVisibility = VISIBILITY.NEAR;
                                if (distance < modifier.NormalVisibilityDistance) { postModifiedVisibility = VISIBILITY.NORMAL;
                                if (distance < modifier.FarVisiblityDistance) postModifiedVisibility = VISIBILITY.FAR; } }
                                break;
                            case VISIBILITY.NEAR:
                                if (distance < modifier.NormalVisibilityDistance) { postModifiedVisibility = VISIBILITY.NORMAL;
                                if (distance < modifier.FarVisiblityDistance) postModifiedVisibility = VISIBILITY.FAR; }
                                break;
                            case VISIBILITY.NORMAL:
                                if (distance < modifier.FarVisiblityDistance) postModifiedVisibility = VISIBILITY.FAR;
                                break;
                        }
                    }

                    if (visibility != postModifiedVisibility && modifier.Conditions.HasFlag(VISIBILITYMODIFIERCONDITIONS.LINE_OF_SIGHT))
                    {
                        if (Physics2D.Linecast(modifierLoc, position, LayerMask.GetMask("Default", "Foreground")).transform != null)
                            return;

                        if (modifier.Conditions.HasFlag(VISIBILITYMODIFIERCONDITIONS.FACING))
                        {
                            if (EntityManager.HasComponent<Enemy>(modifierEntity))
                            {
                                var modifierEnemy = EntityManager.GetComponentObject<Enemy>(modifierEntity);
                                // With FlipX true, an entity to the right is skipped; with FlipX
                                // false, an entity to the left is skipped.
                                if ((modifierEnemy.FlipX && position.x > modifierLoc.x) || (!modifierEnemy.FlipX && position.x < modifierLoc.x))
                                    return;
                            }
                        }
                    }

                    visibility = postModifiedVisibility;
                });

                data.Value = visibility;
            });
        }
        /// <summary>
        /// Starts routes for idle enemies in this frame's slice: first those chasing a TargetData
        /// entity, then those with an Objective. Entities already travelling or entering a platform
        /// are excluded, so a route is chosen only when none is in progress.
        /// </summary>
        private void AssignTravelData()
        {
            int skipIdx = m_Counter.Throttle;
            int frameSkip = m_Counter.ThrottledCount;

            // persistent target enemy
            Entities.WithNone<TravelData, EntryData, Dead, Objective, GuardPlatform>().ForEach((Entity entity, Enemy enemy, ref Position position, ref Location location, ref TargetData targetData) =>
            {
                // Throttled to one slice of entities per frame.
                if (entity.Index % skipIdx != frameSkip)
                    return;

                var targetEntity = targetData.Value;
                // A destroyed target leaves TargetData in place, and nothing is planned for it
                // this frame.
                if (!EntityManager.Exists(targetEntity))
                    return;

                // load target position
                float2 targetPosition;
                Location targetLocation;
                {
                    var targetPos = EntityManager.GetComponentData<Position>(targetEntity);
                    targetPosition = targetPos.Value.xy;
                    targetLocation = EntityManager.GetComponentData<Location>(targetEntity);
                    
                    // determine which platform we should travel toward
                    if (!AssignTravelData(enemy, entity, position.Value.xy, targetPosition, location, targetLocation, true))
                    {
                        // No route to the target exists, so the target is dropped and a new plan
                        // is requested.
                        PostUpdateCommands.RemoveComponent<TargetData>(entity);
                        PostUpdateCommands.AddComponent<NeedPlan>(entity);
                    }
                }
            });

            // 'persistent' objective, no longer requires a known location for the platform
            Entities.WithNone<TravelData, EntryData, Dead, Thinking>().ForEach((Entity entity, Enemy enemy, ref Position position, ref Location location, ref Objective objective) =>
            {
                if (entity.Index % skipIdx != frameSkip)
                    return;

                // Objectives carry their own position and location, so no entity lookup is needed,
                // and the in-sight hold does not apply.
                if (!AssignTravelData(enemy, entity, position.Value.xy, objective.Position, location, objective.Location))
                {
                    var economy = EntityManager;
                    // An existing cooldown is left untouched; otherwise a cooldown of 1 is added.
                    if (!economy.HasComponent<VoiceCooldown>(entity))
                        PostUpdateCommands.AddComponent<VoiceCooldown>(entity, new VoiceCooldown { Value = 1f });

                    // The objective is abandoned, and its audio entry is removed along with the
                    // component.
                    FollowObjectiveSystem.ObjectiveAudio.Remove(entity);
                    PostUpdateCommands.RemoveComponent<Objective>(entity);
                }
            });
        }
        /// <summary>
        /// Decides whether the enemy can keep its current goal. It returns true when no travel is
        /// needed, the goal's platform is unknown, the enemy may hold position or a TravelData was
        /// queued. It returns false when no path exists, and the caller then drops the goal.
        /// </summary>
        private bool AssignTravelData(Character character, Entity entity, float2 position, float2 targetPosition, Location location, Location targetLocation, bool stayInSight = false)
        {
            // A negative platform id means the location is unknown.
            var myIdx = location.platformId;
            var targetIdx = targetLocation.platformId;

            // unknown destination, assume we are in the right platform
            if (targetIdx < 0)
                return true;

            // failsafe if somehow we get out of sync in previous frame: only persist while airborne
            if (myIdx < 0 || location.tileId < 0 || location.tileId >= NavData.Platforms[myIdx].tiles.Count)
                return !EntityManager.HasComponent<Grounded>(entity);

            // Reached only with a valid tile index, so this lookup stays in range. It also
            // refreshes the character's ledge flag every time the check runs.
            var tile = NavData.Platforms[myIdx].tiles[location.tileId];
            if (tile != null)
                character.m_OnLedge = tile.ledge;

            // we're already at that platform!
            if (myIdx == targetIdx)
                return true;

            // if we were at the target and had to plan a path, stay in our position if we have line of sight
            if(stayInSight && EntityManager.HasComponent<Ranged>(entity))
            {
                // If the tiles have line of sight, the tile check supplies the squared distance;
                // otherwise a position check is tried. The enemy holds position only when the
                // result is positive and at most m_CombatDistance × 1.25.
                float sqrDistance;
                if (!NavData.LocationHasSight(location, targetLocation, out sqrDistance))
                    NavData.PositionHasSight(position, targetPosition, out sqrDistance);

                // has line of sight, within reasonable range
                if (sqrDistance > 0f && sqrDistance <= (character.m_CombatDistance * 1.25f))
                    return true;
            }

            // platformIdx packs the from and to platforms as x and y.
            var result = FindBestPath(new int2(myIdx, targetIdx), position, targetPosition);
            var bestPath = result.Item1;
            // At depth 0 FindBestPath always returns a tuple, but its entry can still be null when
            // the fallback table has no link.
            if (bestPath == null)
            {
                Debug.Log("WARNING: NO PATH TO TARGET! myIdx: " + myIdx + " targetIdx: " + targetIdx);
                return false;
            }

            character.Shuffle = false;
            character.Mirror = false;
            // Origin is the exit tile on this platform and dest is the landing tile of the first
            // link. On a multi-link route the next link is chosen once this travel ends on the
            // next platform and AssignTravelData runs again.
            PostUpdateCommands.AddComponent(entity, new TravelData
            {
                origin = new Location(myIdx, bestPath.origin.index),
                dest = new Location(bestPath.platformIdx, bestPath.destination.index),
                method = bestPath.method
            });

            return true;
        }
        /// <summary>
        /// Returns the first connection to take from platform x toward platform y, together with
        /// the estimated route length. A direct link costs me→exit + exit→landing + landing→target,
        /// so with me at (0, 0), exit (3, 0), landing (3, 4) and target (6, 4) the cost is 3 + 4 +
        /// 3 = 10. Without a direct link, each neighbour is searched recursively from its landing
        /// point and the cheapest is kept.
        /// </summary>
        private Tuple<NavigationDataGenerator.Entry, float> FindBestPath(int2 platformIdx, float2 myPos, float2 targetPos, int depth = 0)
        {
            var platform = NavData.Platforms[platformIdx.x];
            NavigationDataGenerator.Entry bestPath = null;
            float bestDist = float.MaxValue;

            for (int i = 0; i < platform.adjacent.Count; i++)
            {
                var entry = platform.adjacent[i];
                if (entry.platformIdx == platformIdx.y)
                {
                    float distance = math.distance(myPos, (Vector2)entry.origin.point) + math.distance((Vector2)entry.origin.point, (Vector2)entry.destination.point) + math.distance((Vector2)entry.destination.point, targetPos);
                    if (distance < bestDist)
                    {
                        bestDist = distance;
                        bestPath = entry;
                    }
                }
            }

            // Recurses only when no direct link exists, so a direct link wins even when a chain of
            // links would be shorter.
            if (bestPath == null && depth < MAX_DEPTH)
            {
                for (int i = 0; i < platform.adjacent.Count; i++)
                {
                    var entry = platform.adjacent[i];
                    var path = FindBestPath(new int2(entry.platformIdx, platformIdx.y), (Vector2)entry.destination.point, targetPos, depth + 1);

                    // The recursive cost covers only the remainder from this link's landing point;
                    // the leg onto the chosen link is added once the best one is picked.
                    if (path != null && path.Item2 < bestDist)
                    {
                        bestDist = path.Item2;
                        bestPath = entry;
                    }
                }

                if (bestPath != null)
                    bestDist += math.distance(myPos, (Vector2)bestPath.origin.point) + math.distance((Vector2)bestPath.origin.point, (Vector2)bestPath.destination.point);
            }

            // Inner calls that found nothing return null so the parent ignores that branch. The
            // top call instead falls back to the precomputed pathTo entry for the target, with the
            // cost left at float.MaxValue.
            if (bestPath != null)
                return new Tuple<NavigationDataGenerator.Entry, float>(bestPath, bestDist);
            else if (depth != 0)
                return null;

            return new Tuple<NavigationDataGenerator.Entry, float>(NavData.Platforms[platformIdx.x].pathTo[platformIdx.y], bestDist);
        }

        /// <summary>
        /// Moves each traveller toward the exit tile of its route and swaps TravelData for
        /// EntryData on arrival. The three variants differ in where the target location comes from:
        /// a TargetData entity, a last-known location or an Objective.
        /// </summary>
        private void ProcessTravelData()
        {
            Entities.WithNone<EntryData, Dead, Objective>().ForEach((Entity entity, ref TravelData travel, ref JoystickData joystick, ref Position pos, ref Location myLocation, ref TargetData target, ref Personality personality) =>
            {
                Entity targetEntity = target.Value;
                // Without a living target the route is dropped.
                if (!EntityManager.Exists(targetEntity))
                {
                    PostUpdateCommands.RemoveComponent<TravelData>(entity);
                    return;
                }

                // load target location, cull failed travel to prevent oscillation
                Location targetLocation = EntityManager.GetComponentData<Location>(targetEntity);
                // The route ends when the target's platform or the route's destination platform is
                // the one the enemy stands on, each only when known. This stops a finished route
                // from pulling the enemy back across.
                if ( (targetLocation.platformId == myLocation.platformId && targetLocation.platformId >= 0) ||
                    (travel.dest.platformId == myLocation.platformId && travel.dest.platformId >= 0) )
                {
                    PostUpdateCommands.RemoveComponent<TravelData>(entity);
                    return;
                }
                if(targetLocation.platformId >= 0)
                {
                    // The route also ends when the enemy is on neither the origin nor the
                    // destination platform, for example after falling off; AssignTravelData plans
                    // a new route later.
                    if (targetLocation.platformId == myLocation.platformId ||
                       (myLocation.platformId != travel.origin.platformId && myLocation.platformId != travel.dest.platformId))
                    {
                        PostUpdateCommands.RemoveComponent<TravelData>(entity);
                        return;
                    }
                }

                // grab origin tile
                var originTile = NavData.GetTile(travel.origin.platformId, travel.origin.tileId);
                if (originTile == null)
                {
                    // bad platform value, disable component and let the system reassign travel data
                    PostUpdateCommands.RemoveComponent<TravelData>(entity);
                    return;
                }
                // While the enemy is between tiles, its platform is taken to be the origin,
                // written through the ref into the Location component.
                if (myLocation.platformId < 0)
                    myLocation.platformId = travel.origin.platformId;

                // determine directional state
                float2 myPosition = pos.Value.xy;
                // Points toward the origin tile, and is -1 when the x values are equal.
                float facing = (originTile.point.x - myPosition.x > 0) ? 1f : -1f;

                // we've reached our origin tile with the correct plan
                if (myLocation.tileId != -1 && travel.origin.platformId == myLocation.platformId && travel.origin.tileId == myLocation.tileId)
                {
                    // The destination tile is read without a null check. EntryData stores both
                    // tile points for ProcessEntryData to steer between.
                    var destinationTile = NavData.GetTile(travel.dest.platformId, travel.dest.tileId);

                    // apply entry data
                    PostUpdateCommands.RemoveComponent<TravelData>(entity);
                    PostUpdateCommands.AddComponent(entity, new EntryData
                    {
                        originIdx = travel.origin.platformId,
                        destIdx = travel.dest.platformId,
                        destPosition = destinationTile.point,
                        originPosition = originTile.point,
                        method = travel.method
                    });
                }

                // maintain "natural" patrolling direction
                joystick.Value.x = facing * personality.Athleticism;
            });

            // 'persistent' character listening for a target via voice
            Entities.WithNone<EntryData, Dead, TargetData, Objective>().ForEach((Entity entity, ref TravelData travel, ref JoystickData joystick, ref Position pos, ref Location myLocation, ref LastKnownTargetLocationData target, ref Personality personality) =>
            {
                // The remembered target location is resolved through NavData every frame, with the
                // stored one passed along.
                Location targetLocation = NavData.GetLocation(target.Position, target.Location);

                // determine which platform we should travel toward
                if ((targetLocation.platformId == myLocation.platformId && targetLocation.platformId >= 0) ||
                    (travel.dest.platformId == myLocation.platformId && travel.dest.platformId >= 0))
                {
                    PostUpdateCommands.RemoveComponent<TravelData>(entity);
                    return;
                }
                if (targetLocation.platformId >= 0)
                {
                    if (targetLocation.platformId == myLocation.platformId ||
                        (myLocation.platformId != travel.origin.platformId && myLocation.platformId != travel.dest.platformId))
                    {
                        PostUpdateCommands.RemoveComponent<TravelData>(entity);
                        return;
                    }
                }

                // grab origin tile
                var originTile = NavData.GetTile(travel.origin.platformId, travel.origin.tileId);
                if (originTile == null)
                {
                    PostUpdateCommands.RemoveComponent<TravelData>(entity);
                    return;
                }

                if (myLocation.platformId < 0)
                    myLocation.platformId = travel.origin.platformId;

                // determine directional state
                float2 myPosition = pos.Value.xy;
                float facing = (originTile.point.x - myPosition.x > 0) ? 1f : -1f;

                // we've reached our origin tile, start entering the destination platform
                if (myLocation.tileId != -1 && travel.origin.platformId == myLocation.platformId && travel.origin.tileId == myLocation.tileId)
                {
                    var destinationTile = NavData.GetTile(travel.dest.platformId, travel.dest.tileId);

                    PostUpdateCommands.RemoveComponent<TravelData>(entity);
                    PostUpdateCommands.AddComponent(entity, new EntryData
                    {
                        originIdx = travel.origin.platformId,
                        destIdx = travel.dest.platformId,
                        destPosition = destinationTile.point,
                        originPosition = originTile.point,
                        method = travel.method
                    });
                }

                // maintain "natural" patrolling direction
                joystick.Value.x = facing * personality.Athleticism;
            });

            // 'persistent' objective, no longer requires a known location for the platform
            Entities.WithNone<EntryData, Dead>().ForEach((Entity entity, ref TravelData travel, ref JoystickData joystick, ref Position pos, ref Location myLocation, ref Objective objective, ref Personality personality) =>
            {
                // The objective stores its location directly.
                Location targetLocation = objective.Location;

                // determine which platform we should travel toward
                if ((targetLocation.platformId == myLocation.platformId && targetLocation.platformId >= 0) ||
                    (travel.dest.platformId == myLocation.platformId && travel.dest.platformId >= 0))
                {
                    PostUpdateCommands.RemoveComponent<TravelData>(entity);
                    return;
                }
                if (targetLocation.platformId >= 0)
                {
                    if (targetLocation.platformId == myLocation.platformId ||
                        (myLocation.platformId != travel.origin.platformId && myLocation.platformId != travel.dest.platformId))
                    {
                        PostUpdateCommands.RemoveComponent<TravelData>(entity);
                        return;
                    }
                }

                // grab origin tile
                var originTile = NavData.GetTile(travel.origin.platformId, travel.origin.tileId);
                if (originTile == null)
                {
                    PostUpdateCommands.RemoveComponent<TravelData>(entity);
                    return;
                }

                if (myLocation.platformId < 0)
                    myLocation.platformId = travel.origin.platformId;

                // determine directional state
                float2 myPosition = pos.Value.xy;
                // math.sign gives 0 when the x values are exactly equal, so the joystick goes
                // neutral, unlike the ±1 of the other two variants.
                float facing = math.sign(originTile.point.x - myPosition.x);

                // we've reached our origin tile, start entering the destination platform
                if (myLocation.tileId != -1 && travel.origin.platformId == myLocation.platformId && travel.origin.tileId == myLocation.tileId)
                {
                    var destinationTile = NavData.GetTile(travel.dest.platformId, travel.dest.tileId);

                    PostUpdateCommands.RemoveComponent<TravelData>(entity);
                    PostUpdateCommands.AddComponent(entity, new EntryData
                    {
                        originIdx = travel.origin.platformId,
                        destIdx = travel.dest.platformId,
                        destPosition = destinationTile.point,
                        originPosition = originTile.point,
                        method = travel.method
                    });
                }

                // maintain "natural" patrolling direction
                joystick.Value.x = facing * personality.Athleticism * (objective.Type.HasFlag(OBJECTIVETYPE.WITH_HASTE) ? 1.334f : 1f);
            });
        }
        /// <summary>
        /// Steers an enemy across the link in its EntryData until it arrives. The goal comes from
        /// Objective first, then TargetData, then LastKnownTargetLocationData; with none of these,
        /// the entry is dropped with a warning.
        /// </summary>
        private void ProcessEntryData()
        {
            Entities.WithAllReadOnly<Position, EntryData, Location>().WithAll<Enemy, JoystickData, InputData>().WithNone<Dead>()
                .ForEach((Entity entity, Enemy enemy, ref JoystickData joystick, ref InputData input, ref Position position, ref Location location, ref EntryData entry) =>
            {
                Location targetLocation = default;
                // True for Objective and TargetData goals only; a last-known location counts as
                // having no target.
                bool hasTarget = false;
                bool atTargetPlatform = false;

                // grab target locations
                if (EntityManager.HasComponent<Objective>(entity))
                {
                    targetLocation = EntityManager.GetComponentData<Objective>(entity).Location;
                    hasTarget = true;
                }
                else if(EntityManager.HasComponent<TargetData>(entity)) {

                    var targetEntity = EntityManager.GetComponentData<TargetData>(entity).Value;
                    // A destroyed target ends the entry but leaves TargetData in place.
                    if (!EntityManager.Exists(targetEntity))
                    {
                        PostUpdateCommands.RemoveComponent<EntryData>(entity);
                        return;
                    }

                    targetLocation = EntityManager.GetComponentData<Location>(targetEntity);
                    hasTarget = true;
                }
                else if (EntityManager.HasComponent<LastKnownTargetLocationData>(entity))
                {
                    var targetLocationData = EntityManager.GetComponentData<LastKnownTargetLocationData>(entity);
                    targetLocation = NavData.GetLocation(targetLocationData.Position, targetLocationData.Location);
                }
                else
                {
                    Debug.LogWarning("No valid target to complete navigation entry, removing component...");
                    PostUpdateCommands.RemoveComponent<EntryData>(entity);
                    return;
                }

                int myPlatform = location.platformId;
                int targetPlatform = targetLocation.platformId;
                var method = entry.method;

                // entered our target platform, or left the travel route
                if (method != NavigationDataGenerator.Entry.Method.LADDER && targetPlatform >= 0 && myPlatform >= 0)
                {
                    // Ends the entry once the enemy is on the target platform or off the route.
                    // Ladders skip this test, so a climb ends only on reaching its height.
                    // Arriving at a last-known location makes the enemy think for 0.5 to 2 and
                    // pauses patrolling for 5.
                    if ((atTargetPlatform = targetPlatform == myPlatform) || (myPlatform != entry.originIdx && myPlatform != entry.destIdx))
                    {
                        PostUpdateCommands.RemoveComponent<EntryData>(entity);

                        // idle for a moment
                        if (!hasTarget && atTargetPlatform)
                        {
                            PostUpdateCommands.AddComponent(entity, new Thinking { Duration = UnityEngine.Random.Range(0.5f, 2f) });
                            PausePatrol(entity, 5f);
                        }

                        return;
                    }
                }

                // climb toward the destination
                if (method == NavigationDataGenerator.Entry.Method.LADDER)
                {
                    // Measures from a point one unit below the position. With destination y 5 and
                    // position y 5.6 the gap is 0.4 upward, and the joystick is the gap × 4
                    // clamped to ±1, here 1.
                    float vDistance = math.abs(entry.destPosition.y - (position.Value.y - 1f));
                    float direction = (entry.destPosition.y - (position.Value.y - 1f)) > 0f ? 1f : -1f;

                    joystick.Value.y = Mathf.Clamp(direction * vDistance * 4f, -1f, 1f);

                    // DOWN is set whenever the gap is not positive, including exactly zero.
                    if (direction == 1f) input.Value |= INPUTFLAG.UP; else input.Value |= INPUTFLAG.DOWN;

                    if (vDistance <= 0.25f)
                    {
                        // The climb ends within 0.25 of the target height, and clearing IsClimbing
                        // releases the ladder.
                        enemy.IsClimbing = false;
                        PostUpdateCommands.RemoveComponent<EntryData>(entity);
                    }
                }
                else
                {
                    // The horizontal direction comes from the link itself, not from where the
                    // enemy stands. The remaining distance is measured along that direction and
                    // turns negative once the enemy passes the landing x.
                    var destination = entry.destPosition - entry.originPosition;
                    float facing = destination.x > 0f ? 1f : -1f;
                    // Links narrower than one unit allow a negative joystick, so the enemy can
                    // back up onto the landing; wider links only push forward.
                    bool shortDist = math.abs(destination.x) < 1f;

                    float distance = (entry.destPosition.x - position.Value.x) * facing;
                    // JUMP sets the jump flag on every frame of the entry. A NONE link taken from
                    // its origin platform holds DOWN instead.
                    if (method == NavigationDataGenerator.Entry.Method.JUMP)
                    {
                        // The jump aims along the link, lifted by a fifth of any upward rise and
                        // kept between 0.3 and 1.1. A link of (4, 3) normalises to (0.8, 0.6),
                        // then 0.6 + 0.6 = 1.2 is clamped to 1.1.
                        Vector2 jumpVector = ((Vector2)destination).normalized;
                        float verticalComp = math.max(0f, destination.y);
                        jumpVector.y = math.clamp(jumpVector.y + verticalComp / 5f, 0.3f, 1.1f);

                        enemy.JumpVector = jumpVector;
                        input.Value |= INPUTFLAG.JUMP;
                    }
                    else if(method == NavigationDataGenerator.Entry.Method.NONE && myPlatform == entry.originIdx)
                        input.Value |= INPUTFLAG.DOWN;

                    // The joystick is the remaining distance × 4, clamped to ±1, so it eases off
                    // within 0.25 of the landing.
                    joystick.Value.x = Mathf.Clamp(facing * (shortDist ? distance : math.max(0f, distance)) * 4f, -1f, 1f);
                    // The entry is done only when the enemy is within 0.1 and grounded, so a jump
                    // is not cut off in mid-air.
                    if (distance <= 0.1f && enemy.Grounded)
                        PostUpdateCommands.RemoveComponent<EntryData>(entity);
                }
            });
        }

        /// <summary>
        /// Looks along the current platform from the current tile, distance tiles in the facing
        /// direction. The destination is clamped to the platform, exits whose origin tile lies in
        /// the range are collected, and characters on tiles strictly between the start and the
        /// destination are read from the buckets. It returns false with default results on a null
        /// location, a negative tile or zero facing, and returns false after logging if an
        /// exception is thrown.
        /// </summary>
        public bool SeekPlatform(Location currentLocation, int facing, float distance, out SeekResults results, bool wantCharacterResults = true, bool wantExitResults = true, Allocator allocator = Allocator.Temp)
        {
            results = default;
            if (currentLocation == Location.Null || currentLocation.tileId < 0 || facing == 0)
                return false;

            // Only the sign of facing matters: 3 becomes 1 and -7 becomes -1.
            facing = math.clamp(facing, -1, 1);
            // Rounded to whole tiles, so 3.4 gives 3 and 3.6 gives 4.
            int tileDistance = Mathf.RoundToInt(distance);
            results.Create(wantCharacterResults, wantExitResults, 32, allocator);

            try
            {
                var platform = NavData.Platforms[currentLocation.platformId];
                int lastTile = platform.tiles.Count - 1;
                // For example, tile 5 with facing 1 and distance 3 on a 21-tile platform gives 8,
                // while facing -1 with distance 9 clamps to 0.
                int destTile = math.clamp(currentLocation.tileId + tileDistance * facing, 0, lastTile);
                results.maxTileID = lastTile;

                // Reaching either end tile, including through clamping, sets endOfPlatform.
                if (destTile == 0)
                {
                    results.destination = new Location(currentLocation.platformId, 0);
                    results.endOfPlatform = true;
                }
                else if (destTile == lastTile)
                {
                    results.destination = new Location(currentLocation.platformId, lastTile);
                    results.endOfPlatform = true;
                }
                else
                {
                    results.destination = new Location(currentLocation.platformId, destTile);
                    results.endOfPlatform = false;
                }

                int tile = currentLocation.tileId;
                int minTile = math.min(tile, destTile);
                int maxTile = math.max(tile, destTile);

                // exits leaving the platform within the sought range
                if (wantExitResults)
                {
                    foreach (var entry in platform.adjacent)
                    {
                        // The range is inclusive of the start and destination tiles, and links
                        // back into the same platform are left out. Distance is the absolute gap
                        // on each axis, so ends at (2, 1) and (5, 4) give (3, 3).
                        if (entry.origin.index >= minTile && entry.origin.index <= maxTile && entry.platformIdx != currentLocation.platformId)
                        {
                            results.exits.Add(new Exit
                            {
                                method = entry.method,
                                destination = new Location(entry.platformIdx, entry.destination.index),
                                distance = new float2(math.distance(entry.destination.point.x, entry.origin.point.x), math.distance(entry.destination.point.y, entry.origin.point.y))
                            });
                        }
                    }
                }

                // characters standing between the current and destination tiles
                if (wantCharacterResults && tile != destTile)
                {
                    // Steps before comparing, so both the starting tile and the destination tile
                    // are excluded: going from 5 to 8 reads only tiles 6 and 7.
                    while ((tile += facing) != destTile)
                    {
                        // Every character bucketed under a tile is appended, in the order the map
                        // returns them.
                        if (m_LocationBuckets.TryGetFirstValue(new Location(currentLocation.platformId, tile), out var character, out var iterator))
                        {
                            do
                            {
                                results.characters.Add(character);
                            } while (m_LocationBuckets.TryGetNextValue(out character, ref iterator));
                        }
                    }
                }

                // isValid is set only after the whole search has completed.
                results.isValid = true;
            }
            catch (Exception e)
            {
                // The lists created above remain owned by results after a failure, so Dispose
                // still frees them.
                Debug.LogException(e);
                return false;
            }

            return true;
        }

        #endregion
    }
}
