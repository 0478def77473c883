/*
 * Broadcasts queued suspicious activities to nearby observers using parallel jobs. Callers queue
 * (activity, position, visibility) tuples through AddActivity. Each update schedules one chunk job
 * per queued activity over entities with position, facing, team, line-of-sight and personality
 * data. Each job appends the observers that qualify, a personality-scaled copy of the activity and
 * a reaction delay to the collector system's parallel list. The queue is then cleared, and the
 * combined handle is registered here and with the collector.
 */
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
	/// <summary>
	/// Makes OnUpdate run even when the query matches no entities.
	/// </summary>
	[AlwaysUpdateSystem]
	public class SuspiciousActivitySystem : JobComponentSystem
	{
		private SuspiciousActivityCollectorSystem m_System;
		private EntityQuery						  m_AffectedQuery;

		private Unity.Mathematics.Random   m_Random;
		private NativeList<(SuspiciousActivity, Position, Visibility)>	m_Activities;
		private Unity.Jobs.JobHandle			m_Dependencies;

		protected override void OnCreate()
		{
			base.OnCreate();
			// A fixed seed makes the per-job seeds drawn in OnUpdate repeat identically on every
			// run.
			m_Random.InitState(1851936439);
			
			m_System	   = World.GetOrCreateSystem<SuspiciousActivityCollectorSystem>();
			m_AffectedQuery = GetEntityQuery(new EntityQueryDesc
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Position>(),
					ComponentType.ReadOnly<Facing>(),
					ComponentType.ReadOnly<Team>(),
					ComponentType.ReadOnly<SimpleLineOfSightData>(),
					ComponentType.ReadOnly<Personality>(),
				}
			});
			m_Activities = new NativeList<(SuspiciousActivity, Position, Visibility)>(16, Allocator.Persistent);
		}
		protected override void OnDestroy()
		{
			base.OnDestroy();
			m_Activities.Dispose();
		}
		public void AddActivity((SuspiciousActivity, Position, Visibility) data)
		{
			m_Activities.Add( data);
		}

		protected override void OnStopRunning()
		{
			m_Dependencies.Complete();
			base.OnStopRunning();
		}

		/// <summary>
		/// Producers register their handles here so that OnUpdate and OnStopRunning complete them
		/// before the queue is read or the system stops.
		/// </summary>
		public void AddJobHandleForProducer(JobHandle producerJob)
		{
			m_Dependencies = JobHandle.CombineDependencies(m_Dependencies, producerJob);
		}

		public static bool ShouldRun { get; set; }

		private struct FindAffectedJob : IJobChunk
		{
			public 		(SuspiciousActivity, Position, Visibility) 					Activity;
			[ReadOnly]
			public 		ArchetypeChunkEntityType				    EntityType;
			[ReadOnly]
			public	 	ArchetypeChunkComponentType<Position> 	    PositionType;
			[ReadOnly]
			public  	ArchetypeChunkComponentType<Facing> 		FacingType;
			[ReadOnly]
			public  	ArchetypeChunkComponentType<Team> 		    TeamType;
			[ReadOnly]
			public  	ArchetypeChunkComponentType<Personality> 	PersonalityType;
			[ReadOnly]
			public  	ArchetypeChunkComponentType<TargetData> 	TargetType;
			[ReadOnly]
			public  	ArchetypeChunkComponentType<SimpleLineOfSightData>     LosDataType;
			public 		uint 										seed;
			[NativeDisableParallelForRestriction]
			[NativeDisableContainerSafetyRestriction]
			public 		NativeList<((SuspiciousActivity, Position, Visibility), (Entity, Position, Facing, SimpleLineOfSightData), float)>.ParallelWriter   Passed;
			public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
			{
				Unity.Mathematics.Random rand   = new Unity.Mathematics.Random(seed);
				NativeArray<SimpleLineOfSightData> losData = chunk.GetNativeArray(LosDataType);
				NativeArray<Team> teams = chunk.GetNativeArray(TeamType);
				// TargetData is not part of the query, so only some chunks have it. Without it the
				// target check is skipped and the default array is never indexed.
				var hasTargets = chunk.Has(TargetType);
				var targets = hasTargets ? chunk.GetNativeArray(TargetType) : new NativeArray<TargetData>();
				var facings = chunk.GetNativeArray(FacingType);
				var entities = chunk.GetNativeArray(EntityType);
				var positions = chunk.GetNativeArray(PositionType);
				var personalities = chunk.GetNativeArray(PersonalityType);
				for (var i =  0; i < chunk.Count; i++)
				{
					var team = teams[i].Value;
					var a = Activity.Item1;
					// The activity is never reported to its excluded entity or to its own target.
					if (entities[i] == Activity.Item1.Exclude || entities[i] == Activity.Item1.Target)
						continue;
					// ALL_BUT skips the activity's team, and a filter of 0 keeps only that team.
					// Any other value passes both checks.
					if (a.Filter == SuspiciousActivity.TEAMFILTER.ALL_BUT && team == a.Team)
						continue;
					if (a.Filter == 0 && team != a.Team)
						continue;
					var p	  = personalities[i];
					// An observer with a different target notices only with probability
					// Intelligence: an Intelligence of 0.3 skips about 70% of the rolls.
					if (hasTargets && Activity.Item1.Target != Entity.Null && targets[i].Value != Activity.Item1.Target)
					{
						if (rand.NextFloat(0, 1) > p.Intelligence)
							continue;
					}
					var pos = positions[i];
					var pos2 = pos.Value.xy;
					
					// The activity must lie on the side the observer faces. An activity at exactly
					// the same x gives a sign of 0 and therefore needs a Facing of 0.
					if ((int) math.sign(Activity.Item2.Value.x - pos2.x) != facings[i].Value)
						continue;
					// The reach is twice the line-of-sight distance, measured in the xy plane
					// only.
					if (math.distance(Activity.Item2.Value.xy, pos2) > losData[i].distance * 2)
						continue;
					
					// The factor runs from 1 to 2. With Paranoia 0.5, an Amount of 10 becomes 15
					// while -10 becomes about -6.67, and 0 stays 0.
					if (a.Amount > 0)
						a.Amount *= math.lerp(1, 2, p.Paranoia);
					else
						a.Amount /= math.lerp(1, 2, p.Paranoia);
					
					if (a.Alert > 0)
						a.Alert  *= math.lerp(1, 2, p.Paranoia);
					else
						a.Alert  /= math.lerp(1, 2, p.Paranoia);
					
					// The delay is ReactionTime times a factor from 4 down to 1: 0.5 × 2.5 = 1.25
					// when max(Intelligence, Paranoia) is 0.5. AddNoResize never grows the list,
					// so the collector's list must already have room for every match.
					Passed.AddNoResize(((a, Activity.Item2, Activity.Item3), (entities[i], positions[i], facings[i], losData[i]), p.ReactionTime * math.lerp(4, 1, math.max(p.Intelligence, p.Paranoia))));
				}
			}
		}

		protected override JobHandle OnUpdate(JobHandle inputDeps)
		{
			if (!ShouldRun)
				return inputDeps;
			// A paused frame leaves the queue for a later update.
			if (Time.DeltaTime == 0)
				return inputDeps;
			// Finishes the earlier producers and the last update's jobs before the queue is read.
			m_Dependencies.Complete();
			JobHandle h = new JobHandle();
			for (int j = 0, c = m_Activities.Length; j < c; j++)
			{
				// Each activity gets its own job and seed. All jobs depend only on inputDeps and
				// write through the same writer.
				h = JobHandle.CombineDependencies(h, new FindAffectedJob
				{
					Activity  = m_Activities[j],
					EntityType = GetArchetypeChunkEntityType(),
					FacingType = GetArchetypeChunkComponentType<Facing>(true),
					PositionType = GetArchetypeChunkComponentType<Position>(true),
					TeamType 	 = GetArchetypeChunkComponentType<Team>(true),
					LosDataType   = GetArchetypeChunkComponentType<SimpleLineOfSightData>(true),
					PersonalityType = GetArchetypeChunkComponentType<Personality>(true),
					TargetType  = GetArchetypeChunkComponentType<TargetData>(true),
					seed		 = m_Random.NextUInt(),
					Passed	   = m_System.GetParallelWriter()
				}.ScheduleParallel(m_AffectedQuery, inputDeps));
			}

			// Each job holds its own copy of its activity, so the queue can be cleared right after
			// scheduling.
			m_Activities.Clear();
			
			// The next OnUpdate completes this handle, and the collector waits on it before
			// reading the results.
			JobHandle limbo = JobHandle.CombineDependencies(h, inputDeps);
			AddJobHandleForProducer(limbo);
			m_System.AddJobHandleForProducer(limbo);
			return limbo;
		}

	}
}
