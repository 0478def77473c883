/*
 * Lets scent trackers pick up a nearby enemy scent and turn it into a movement objective through
 * two cooperating systems. ScentTrackingSystem runs first. It completes the jobs from the previous
 * frame, applies the Command results they wrote, and then queues the eligible trackers into
 * ScentTrackingSystemScheduler. The scheduler runs one Burst job per queued tracker over shared
 * snapshots of the Scent and Stench data. Each job appends one Command when a scent qualifies. The
 * combined job handle is handed back to ScentTrackingSystem, which completes it before reading
 * commands on its next update. The static ShouldRun flag gates both systems.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using ElroMex.Components;

namespace ElroMex
{
	[UpdateBefore(typeof(ScentTrackingSystemScheduler))]
	[AlwaysUpdateSystem]
	class ScentTrackingSystem : ComponentSystem
	{
		/// <summary>
		/// Result of one tracker job; Accuse is Entity.Null when no stench owner was close enough.
		/// </summary>
		public struct Command
		{
			public Entity Entity;
			public Entity Accuse;
			public Components.Objective Objective;
		}

		ScentTrackingSystemScheduler m_System;
		/// <summary>
		/// Filled by scheduler jobs through GetWriter and drained each update; jobs use
		/// AddNoResize, so pending commands must fit the 1024 capacity set here.
		/// </summary>
		NativeList<Command> m_Commands;
		FrameCounter m_Counter;
		/// <summary>
		/// Accumulates every producer handle passed in through AddJobHandleForProducer; it must be
		/// completed before m_Commands is read or disposed.
		/// </summary>
		JobHandle m_Dependencies;

		public static bool ShouldRun { get; set; }

		protected override void OnCreate()
		{
			base.OnCreate();

			m_System = World.GetOrCreateSystem<ScentTrackingSystemScheduler>();
			m_Commands = new NativeList<Command>(1024, Allocator.Persistent);
			m_Counter = new FrameCounter(120);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			m_Dependencies.Complete();
			m_Commands.Dispose();
		}

		public void AddJobHandleForProducer(JobHandle producerJob)
		{
			m_Dependencies = JobHandle.CombineDependencies(m_Dependencies, producerJob);
		}

		public NativeList<Command>.ParallelWriter GetWriter()
		{
			return m_Commands.AsParallelWriter();
		}

		protected override void OnUpdate()
		{
			var delta = Time.DeltaTime;
			if (delta == 0 || !ShouldRun)
				return;

			// Waits for the scent jobs from the scheduler's previous update before reading what
			// they wrote.
			m_Dependencies.Complete();
			for (int i = 0, c = m_Commands.Length; i < c; i++)
			{
				// Entities can be destroyed between the job writing a command and this read, so
				// such commands are skipped.
				if (EntityManager.Exists(m_Commands[i].Entity))
				{
					if (EntityManager.HasComponent<Components.Objective>(m_Commands[i].Entity))
					{
						PostUpdateCommands.SetComponent(m_Commands[i].Entity, m_Commands[i].Objective);
					}
					else
					{
						PostUpdateCommands.AddComponent(m_Commands[i].Entity, m_Commands[i].Objective);
					}

					// Removing Thinking together with installing the new Objective keeps the two
					// from applying at once.
					if (EntityManager.HasComponent<Thinking>(m_Commands[i].Entity)) PostUpdateCommands.RemoveComponent<Thinking>(m_Commands[i].Entity);

					if (m_Commands[i].Accuse != Entity.Null)
					{
						// An accusation lasts 1 unit of Duration and replaces any existing one.
						var accuse = new Accuse { Value = m_Commands[i].Accuse, Duration = 1f };
						if (EntityManager.HasComponent<Components.Accuse>(m_Commands[i].Entity))
						{
							PostUpdateCommands.SetComponent(m_Commands[i].Entity, accuse);
						}
						else
						{
							PostUpdateCommands.AddComponent(m_Commands[i].Entity, accuse);
						}
					}
				}
			}
			m_Commands.Clear();

			var incCount = m_Counter.IncrementalCount;

			Entities
				.WithNone<Dead,
						Terrified,
						TargetData>()
				.ForEach((
					Entity entity,
					ref Components.ScentTracker tracker,
					ref Team team,
					ref Unity.Entities.Position position,
					ref Components.Location location) =>
				{
					var isAlert = EntityManager.HasComponent<Alerted>(entity);
					var hasObjective = EntityManager.HasComponent<Objective>(entity);
					// Alerted trackers that already hold an objective are re-evaluated twice as
					// often as calm ones.
					var counter = isAlert ? 60 : 120;

					var issuer = OBJECTIVEISSUER.UNKNOWN;
					var objective = new Objective();
					// Trackers with no objective are queued on every update; ones with an
					// objective are staggered by entity index, so with counter 120 an entity of
					// index 250 runs when the incremental count modulo 120 equals 10.
					if (hasObjective)
					{
						if ((entity.Index % counter) != (incCount % counter))
							return;

						objective = EntityManager.GetComponentData<Objective>(entity);
						issuer = objective.Issuer;

						// Only objectives this tracker can safely overwrite pass: a progressive
						// scent-tracker objective, or one issued by searching.
						if ((issuer != OBJECTIVEISSUER.SCENT_TRACKER || !objective.Type.HasFlag(OBJECTIVETYPE.PROGRESSIVE)) && issuer != OBJECTIVEISSUER.SEARCHING)
						{
							return;
						}
					}

					m_System.AddTracker(new ScentTrackingSystemScheduler.ScentTrackJob.TrackerStruct
					{
						Entity = entity,
						Team = team,
						Location = location,
						Position = position,
						Data = tracker,
						IsAlert = isAlert,
						hasObjective = hasObjective,
						Objective = objective,
					});
				});
		}
	}

	[AlwaysUpdateSystem]
	[UpdateBefore(typeof(FollowTargetSystem))]
	class ScentTrackingSystemScheduler : JobComponentSystem
	{
		/// <summary>
		/// Matches every scent entity; its arrays are indexed in parallel inside the job, so
		/// Scent[i], Position[i] and Location[i] describe the same entity.
		/// </summary>
		EntityQuery m_ScentQuery;
		EntityQuery m_StenchQuery;
		ScentTrackingSystem m_System;

		/// <summary>
		/// Filled by ScentTrackingSystem.AddTracker during its update, consumed and cleared in this
		/// system's OnUpdate.
		/// </summary>
		NativeList<ScentTrackJob.TrackerStruct> m_Trackers;

		public void AddTracker(ScentTrackJob.TrackerStruct tracker)
		{
			m_Trackers.Add(tracker);
		}

		protected override void OnCreate()
		{
			base.OnCreate();

			m_System = World.GetOrCreateSystem<ScentTrackingSystem>();

			m_ScentQuery = GetEntityQuery(new EntityQueryDesc
			{
				All = new ComponentType[] {
                        ComponentType.ReadOnly<Components.Scent>(),
						ComponentType.ReadOnly<Components.Location>(),
						ComponentType.ReadOnly<Unity.Entities.Position>()
                }
			});

			m_StenchQuery = GetEntityQuery(new EntityQueryDesc
			{
				All = new ComponentType[] {
                        ComponentType.ReadOnly<Components.Stench>(),
						ComponentType.ReadOnly<Unity.Entities.Position>()
				}
			});

			m_Trackers = new NativeList<ScentTrackJob.TrackerStruct>(128, Allocator.Persistent);

		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			lastDeps.Complete();

			m_Trackers.Dispose();
		}

		[BurstCompile]
		public struct ScentTrackJob : IJob
		{
			public struct TrackerStruct
			{
				public Entity Entity;
				public Components.ScentTracker Data;
				public Components.Objective Objective;
				public Components.Location Location;
				public Unity.Entities.Position Position;
				public Team Team;
				public bool IsAlert;
				public bool hasObjective;
			}

			public TrackerStruct Tracker;

			public NativeList<ScentTrackingSystem.Command>.ParallelWriter Commands;

			/// <summary>
			/// The same arrays are handed to several jobs at once; OnUpdate orders those jobs one
			/// after another and disposes the arrays only after all of them.
			/// </summary>
			[ReadOnly, NativeDisableContainerSafetyRestriction]
			public NativeArray<Components.Scent> Scent;

			[ReadOnly, NativeDisableContainerSafetyRestriction]
			public NativeArray<Unity.Entities.Position> Position;

			[ReadOnly, NativeDisableContainerSafetyRestriction]
			public NativeArray<Components.Location> Location;

			[ReadOnly, NativeDisableContainerSafetyRestriction]
			public NativeArray<ArchetypeChunk> StenchChunks;

			[ReadOnly] public ArchetypeChunkEntityType EntityType;
			[ReadOnly] public ArchetypeChunkComponentType<Unity.Entities.Position> PositionType;
			[ReadOnly] public ArchetypeChunkComponentType<Components.Objective> ObjectiveType;
			[ReadOnly] public ArchetypeChunkComponentType<Components.Invisible> InvisibleType;

			public void Execute()
			{
				// Tracks the best candidate so far: highest Lifetime among other-team scents
				// within 6 units (distance squared under 36).
				var last = 0f;
				var distSq = 0f;
				var bestScentIndex = 0;
				for (int i = 0, c = Scent.Length; i < c; i++)
				{
					var scent = Scent[i];

					// The comparison is strict against a start of 0, so a scent needs positive
					// Lifetime; if none qualifies, last stays 0 and no command is written.
					if (scent.Team != Tracker.Team.Value && scent.Lifetime > last)
					{
						var candidateDistSq = math.distancesq(Position[i].Value.xy, Tracker.Position.Value.xy);
						if (candidateDistSq < 36f)
						{
							distSq = candidateDistSq;
							last = scent.Lifetime;
							bestScentIndex = i;
						}
					}
				}

				var accuse = false;
				var isClose = false;

				var scentOwner = Scent[bestScentIndex].Owner;
				if (scentOwner != Entity.Null)
				{
					var stillSearching = true;
					// Linear scan of visible stench chunks for the scent's owner; invisible owners
					// can never be accused.
					for (int i = 0, c = StenchChunks.Length; i < c && stillSearching; i++)
					{
						if (!StenchChunks[i].Has(InvisibleType))
						{
							var entities = StenchChunks[i].GetNativeArray(EntityType);

							for (int j = 0, cc = StenchChunks[i].Count; j < cc; j++)
							{
								if (entities[j] == scentOwner)
								{

									var checkScent = true;
									// A tracker already holding an objective only re-measures the
									// owner if that objective is scent-issued or progressive.
									if (Tracker.hasObjective)
									{
										checkScent &= Tracker.Objective.Issuer == OBJECTIVEISSUER.SCENT_TRACKER ||
											(Tracker.Objective.Type & OBJECTIVETYPE.PROGRESSIVE) == OBJECTIVETYPE.PROGRESSIVE;
									}

									if (checkScent)
									{
										var dist = math.distance(Tracker.Position.Value.xy, StenchChunks[i].GetNativeArray(PositionType)[j].Value.xy);

										// For example, an owner 7 units away gives accuse true and
										// isClose false, while one 3 units away sets both.
										accuse = dist < 10f;
										isClose = dist < 4f;
									}

									stillSearching = false;
									break;
								}
							}
						}
					}
				}
				if (last > 0f)
				{
					// Three outcomes: accused but not close chases the owner entity for 10 s;
					// close owner, or scent within 2 units, goes to the scent and heavy-attacks;
					// otherwise a progressive trail-following step toward the scent.
					Commands.AddNoResize(new ScentTrackingSystem.Command
					{
						Entity = Tracker.Entity,
						Accuse = accuse ? Scent[bestScentIndex].Owner : Entity.Null,
						Objective = accuse && !isClose ?
							new Components.Objective
							{
								Type = Components.OBJECTIVETYPE.GOTO | Components.OBJECTIVETYPE.USE_INPUTS | Components.OBJECTIVETYPE.BREAK_IF_SPOTS | Components.OBJECTIVETYPE.BREAK_IF_SEARCHING | Components.OBJECTIVETYPE.BREAK_IF_INVESTIGATING | Components.OBJECTIVETYPE.BREAK_IF_BERSERK | Components.OBJECTIVETYPE.BREAK_IF_TARGETS | (Tracker.IsAlert ? Components.OBJECTIVETYPE.RUN : 0),
								Distance = 2f,
								FloatValue = 1f,
								Duration = 10f,
								Inputs = Tracker.Data.Input,
								Position = Position[bestScentIndex].Value.xy,
								Location = Location[bestScentIndex],
								Entity = Scent[bestScentIndex].Owner,
								Issuer = Components.OBJECTIVEISSUER.SCENT_TRACKER
							}
						:
						distSq < 4f || isClose ?
							new Components.Objective
							{
								Type = Components.OBJECTIVETYPE.GOTO | Components.OBJECTIVETYPE.USE_INPUTS | Components.OBJECTIVETYPE.BREAK_IF_AGGRO | Components.OBJECTIVETYPE.BREAK_IF_TERRIFIED,
								Distance = 5f,
								FloatValue = 7.5f,
								Inputs = INPUTFLAG.HEAVYATTACK,
								Position = Position[bestScentIndex].Value.xy,
								Location = Location[bestScentIndex],
								Issuer = Components.OBJECTIVEISSUER.SCENT_TRACKER
							} :
							new Components.Objective
							{
								Type = Components.OBJECTIVETYPE.GOTO | Components.OBJECTIVETYPE.USE_INPUTS | Components.OBJECTIVETYPE.BREAK_IF_SPOTS | Components.OBJECTIVETYPE.BREAK_IF_SEARCHING | Components.OBJECTIVETYPE.BREAK_IF_INVESTIGATING | Components.OBJECTIVETYPE.BREAK_IF_BERSERK | Components.OBJECTIVETYPE.PROGRESSIVE | Components.OBJECTIVETYPE.BREAK_IF_AGGRO | (Tracker.IsAlert ? Components.OBJECTIVETYPE.RUN : 0),
								Distance = 2.5f,
								IntValue = 11,
								FloatValue = 1f,
								Inputs = Tracker.Data.Input,
								Position = Position[bestScentIndex].Value.xy,
								Location = Location[bestScentIndex],
								Issuer = Components.OBJECTIVEISSUER.SCENT_TRACKER
							}

					});
				}
			}
		}

		/// <summary>
		/// Handle of all work scheduled last update, including the disposals; completed at the
		/// start of the next update and in OnDestroy.
		/// </summary>
		JobHandle lastDeps;

		protected override JobHandle OnUpdate(JobHandle inputDeps)
		{
			var delta = Time.DeltaTime;
			if (delta == 0 || !ScentTrackingSystem.ShouldRun)
				return inputDeps;

			// Ensures the previous frame's snapshot arrays are disposed and its jobs are finished
			// before new ones are built.
			lastDeps.Complete();

			// With no scent at all there is nothing to track. Trackers collected this frame are
			// dropped; they are collected again next frame.
			if (m_ScentQuery.CalculateEntityCount() <= 0)
			{
				m_Trackers.Clear();
				return inputDeps;
			}

			var dependency = inputDeps;

			bool initialized = false;

			NativeArray<Components.Location> locations = default;
			NativeArray<Unity.Entities.Position> positions = default;
			NativeArray<Components.Scent> scent = default;
			NativeArray<ArchetypeChunk> stenchChunks = default;
			NativeList<JobHandle> handles = default;

			for (int i = 0, c = m_Trackers.Length; i < c; i++)
			{
				var dep = inputDeps;
				var job = new ScentTrackJob
				{
					Tracker = m_Trackers[i],
					Commands = m_System.GetWriter(),
					EntityType = GetArchetypeChunkEntityType(),
					InvisibleType = GetArchetypeChunkComponentType<Components.Invisible>(true),
					ObjectiveType = GetArchetypeChunkComponentType<Components.Objective>(true),
					PositionType = GetArchetypeChunkComponentType<Unity.Entities.Position>(true),
				};
				// Only the first tracker gathers the async snapshots; later trackers reuse the
				// same arrays.
				if (!initialized)
				{
					JobHandle h1, h2, h3, h4;
					job.Location = locations = m_ScentQuery.ToComponentDataArrayAsync<Components.Location>(Allocator.TempJob, out h1);
					job.Position = positions = m_ScentQuery.ToComponentDataArrayAsync<Unity.Entities.Position>(Allocator.TempJob, out h2);
					job.Scent = scent = m_ScentQuery.ToComponentDataArrayAsync<Components.Scent>(Allocator.TempJob, out h3);
					job.StenchChunks = stenchChunks = m_StenchQuery.CreateArchetypeChunkArrayAsync(Allocator.TempJob, out h4);

					handles = new NativeList<JobHandle>(4, Allocator.TempJob);
					// The first handle in the list is the gather itself, so every later job waits
					// for the snapshots.
					handles.Add(dep = JobHandle.CombineDependencies(JobHandle.CombineDependencies(inputDeps, h1, h2), h3, h4));
					initialized = true;
				}
				else
				{
					// Each later job depends on all handles so far, making the jobs run one after
					// another and never append to the command list at the same time.
					dep = JobHandle.CombineDependencies(handles.AsArray());
					job.Location = locations;
					job.Position = positions;
					job.Scent = scent;
					job.StenchChunks = stenchChunks;
				}
				handles.Add(job.Schedule(dep));
			}
			m_Trackers.Clear();

			if (initialized)
			{
				dependency = JobHandle.CombineDependencies(handles.AsArray());
				// Disposals are chained after every job; the handles list is released last, once
				// all the arrays are freed.
				handles.Dispose(stenchChunks.Dispose(locations.Dispose(scent.Dispose(positions.Dispose(dependency)))));
			}

			// Handed to ScentTrackingSystem so its next update completes these jobs before reading
			// their commands.
			m_System.AddJobHandleForProducer(lastDeps = dependency);

			return lastDeps;
		}
	}
}
