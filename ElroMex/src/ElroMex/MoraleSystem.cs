/*
 * Drives how characters react to fear and unsettling events on each post-fixed step. Each update
 * first fires any queued delayed reactions whose timers have run out. It then consumes MoraleEvent
 * entities, which change the morale of nearby characters and queue new reactions. Finally it picks
 * a next move for each terrified character that has nothing to do: ring an alarm, flee, run to an
 * exit, or pause to think. Pending reactions sit in a static list that is shared by every instance
 * and cleared whenever ShouldRun changes. Most structural changes go through PostUpdateCommands,
 * so they only take effect after the update ends.
 */
using ElroMex.Components;
using ElroMex.Extensions;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex
{
	/// <summary>
	/// Runs even when no query matches, because work is gated by ShouldRun instead of by query
	/// contents.
	/// </summary>
	[AlwaysUpdateSystem]
	[UpdateInGroup(typeof(PostFixedSystemGroup))]
	public class MoraleSystem : ComponentSystem
	{
		/// <summary>
		/// Compared against Time.ElapsedTime with a 20 second gap before another alarm may be
		/// started; starting at -20 means the gap is already met once elapsed time passes zero.
		/// </summary>
		public static float m_LastAlarmSounded = -20f;
		/// <summary>
		/// Pending reactions, counted down each update and removed when they fire; static, so they
		/// survive system recreation until Reset clears them.
		/// </summary>
		private static List<DelayedAction> m_Actions = new List<DelayedAction>(64);
		private static bool m_ShouldRun;

		/// <summary>
		/// Scratch list reused by Flee so each call avoids allocating a new list.
		/// </summary>
		private readonly List<NavigationSystem.Exit> m_SafeExits = new List<NavigationSystem.Exit>();

		/// <summary>
		/// One scheduled reaction; the flags choose which effects apply once the delay expires, and
		/// fields that are left unset stay at zero, false or null, which disables them.
		/// </summary>
		private struct DelayedAction
		{
			public Enemy enemy;
			public Entity entity;
			public float2 position;
			public TEAM team;
			public bool terrify;
			public bool incitePanic;
			public bool useVoice;
			public bool needSearch;
			public bool attemptTaunt;
			public string voiceLine;
			/// <summary>
			/// Seconds remaining, reduced by the post-fixed delta time each update.
			/// </summary>
			public float delay;
			/// <summary>
			/// Amount added to both the target's Suspicion entry and the entity's Alertness; zero
			/// skips the suspicion step entirely.
			/// </summary>
			public float raiseSuspicion;
			public Entity raiseSuspicionAgainst;
			public SearchPlan.CONTEXT searchContext;
		}

		protected override void OnUpdate()
		{
			if(!ShouldRun)
				return;
			// While paused, delays do not tick and events stay in place for a later update.
			if(Time.DeltaTime == 0f)
				return;
			float deltaTime = UpdateManager.PostFixedDeltaTime;

			for(int i = 0; i < m_Actions.Count; ++i)
			{
				DelayedAction action = m_Actions[i];
				// The action is a struct copy, so the decremented delay only persists through the
				// write-back in the else branch.
				if((action.delay -= deltaTime) <= 0f)
				{
					// Decrementing i keeps the loop on the element that shifted into this slot;
					// with [A, B] and A due, i goes from 0 to -1 and then back to 0, which is B.
					m_Actions.RemoveAt(i--);
					// A local copy, so a taunt applied along with a successful voice line is not
					// applied a second time below.
					bool useTaunt = action.attemptTaunt;
					// Actions for destroyed or dead entities are dropped silently, since they were
					// already removed from the list.
					if(EntityManager.Exists(action.entity) &&
						action.enemy != null &&
						!EntityManager.HasComponent<Dead>(action.entity))
					{
						if(action.terrify &&
							!EntityManager.HasComponent<Terrified>(action.entity))
						{
							PostUpdateCommands.AddComponent(action.entity, new Terrified { Duration = 10f });
						}
						if(action.incitePanic)
						{
							// Spreads panic by creating a new event entity through the command
							// buffer; it only becomes visible to the event loop in a later update,
							// after playback.
							PostUpdateCommands.AddComponent(PostUpdateCommands.CreateEntity(), new MoraleEvent
							{
								Condition = MoraleEvent.CONDITION.SHARE_TEAM | MoraleEvent.CONDITION.TRIGGER_TEST | MoraleEvent.CONDITION.INCITE_PANIC,
								Delta = -1f,
								Owner = action.entity,
								Position = action.position,
								Range = 10f,
								Team = action.team
							});
						}
						if(action.needSearch)
						{
							// An existing NeedPlan is left untouched, so its context is not
							// overwritten.
							if(!EntityManager.HasComponent<NeedPlan>(action.entity))
							{
								PostUpdateCommands.AddComponent(action.entity, new NeedPlan
								{
									Context = action.searchContext
								});
							}
						}
						if(action.useVoice &&
							!string.IsNullOrWhiteSpace(action.voiceLine))
						{
							var evt = action.enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data
							{
								attached = true,
								eventName = action.voiceLine,
								audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
								audioPriority = 10,
								isSuspicious = true,
								willAlert = true,
								alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE,
								staticAlertRange = 12f
							});
							// The cooldown and the taunt tied to the voice line only apply when
							// the audio event is valid.
							if(evt.isValid())
							{
								if(!EntityManager.HasComponent<VoiceCooldown>(action.entity))
								{
									PostUpdateCommands.AddComponent(action.entity, new VoiceCooldown
									{
										Value = 5f
									});
								}
								if(useTaunt &&
									EntityManager.HasComponent<Taunt>(action.entity))
								{
									EntityManager.SetComponentData(action.entity, new InputData
									{
										Value = EntityManager.GetComponentData<Taunt>(action.entity).Input
									});
									useTaunt = false;
								}
							}
						}
						// Fallback that applies the taunt input when no valid voice line played
						// it, for example when the line was empty or the event was invalid.
						if(useTaunt &&
							EntityManager.HasComponent<Taunt>(action.entity))
						{
							EntityManager.SetComponentData(action.entity, new InputData
							{
								Value = EntityManager.GetComponentData<Taunt>(action.entity).Input
							});
						}
						if(action.raiseSuspicion != 0f)
						{
							if(EntityManager.Exists(action.raiseSuspicionAgainst))
							{
								var a = EntityManager.GetComponentData<Alertness>(action.entity);
								var sl = EntityManager.GetBuffer<Suspicion>(action.entity);
								// IndexOf yields a negative index when there is no entry for this
								// target; a fresh Suspicion is then built, and that index is
								// passed unchanged to Suspicion.Save.
								int index = Suspicion.IndexOf(ref sl, action.raiseSuspicionAgainst);
								var s = index >= 0 ? sl[index] : new Suspicion { Target = action.raiseSuspicionAgainst };
								// Both values are clamped to 0 to 1.1; for example 0.8 plus 0.55
								// gives 1.35, which is stored as 1.1.
								s.Value = math.clamp(s.Value + action.raiseSuspicion, 0f, 1.1f);
								a.Value = math.clamp(a.Value + action.raiseSuspicion, 0f, 1.1f);
								a.Cooldown = s.Cooldown = 5f;
								action.enemy.SpawnSuspicionOverhead(ref s);
								Suspicion.Save(ref sl, index, s);
								EntityManager.SetComponentData(action.entity, a);
								bool hasObjective = EntityManager.HasComponent<Objective>(action.entity);
								// A watch objective is only issued when the entity has no target
								// and its current objective, if any, is progressive or was issued
								// by searching; any other objective is kept.
								if(!EntityManager.HasComponent<TargetData>(action.entity) &&
									(!hasObjective || EntityManager.GetComponentData<Objective>(action.entity).Type.HasFlag(OBJECTIVETYPE.PROGRESSIVE) || EntityManager.GetComponentData<Objective>(action.entity).Issuer == OBJECTIVEISSUER.SEARCHING))
								{
									var slos = EntityManager.GetComponentData<SimpleLineOfSightData>(action.entity);
									// A distance of -1 marks the target as unseen; invisible
									// targets stay at -1, and iloc and pos keep their null
									// defaults because they are only assigned inside the sight
									// call.
									float distance = -1f;
									Location iloc = Location.Null;
									float2 pos = float2.zero;
									if(EntityManager.Exists(action.raiseSuspicionAgainst) &&
										!EntityManager.HasComponent<Invisible>(action.raiseSuspicionAgainst))
									{
										distance = SimpleLoSSystem.TargetInSight(slos, EntityManager.GetComponentData<Location>(action.entity), EntityManager.GetComponentData<Position>(action.entity).Value.xy, iloc = EntityManager.GetComponentData<Location>(action.raiseSuspicionAgainst), (pos = EntityManager.GetComponentData<Position>(action.raiseSuspicionAgainst).Value.xy), EntityManager.GetComponentData<Facing>(action.entity), EntityManager.GetComponentData<Visibility>(action.raiseSuspicionAgainst).Value);
									}
									// Watches the character when 0 <= distance <= the sight
									// distance, otherwise watches action.position.
									var newObjective = distance >= 0f && distance <= slos.distance ? Objective.WatchCharacter(slos.distance, EntityManager.GetComponentData<Personality>(action.entity), iloc, pos, action.raiseSuspicionAgainst) : Objective.WatchPosition(slos.distance, EntityManager.GetComponentData<Personality>(action.entity), iloc, action.position);
									if(hasObjective)
									{
										PostUpdateCommands.SetComponent(action.entity, newObjective);
									}
									else
									{
										PostUpdateCommands.AddComponent(action.entity, newObjective);
									}
								}
							}
						}
					}
				}
				else
				{
					m_Actions[i] = action;
				}
			}

			// Events carrying CooldownData are skipped and left for a later update; every other
			// event is destroyed at the end of its pass.
			Entities.WithNone<CooldownData>().ForEach((Entity eventEntity, ref MoraleEvent data) =>
			{
				// Returns before the destroy call, so the event is retried once navigation data
				// exists.
				if(NavigationDataGenerator.instance == null)
					return;
				var eventData = data;
				var condition = eventData.Condition;
				// OPPOSING_TEAM targets other teams and SHARE_TEAM the event's own team, with
				// OPPOSING_TEAM winning if both are set; with neither set, no other character is
				// affected. teamCondition also doubles the owner's own change further down.
				bool teamCondition = (condition & MoraleEvent.CONDITION.OPPOSING_TEAM) == 0;
				if(!teamCondition || (teamCondition = (condition & MoraleEvent.CONDITION.SHARE_TEAM) != 0))
				{
					Entities.WithNone<Fearless, Dead>().ForEach((Entity entity, Enemy enemy, ref Team team, ref Morale morale, ref SimpleLineOfSightData sight, ref Position position, ref Personality personality) =>
					{
						if((eventData.Team == team.Value) != teamCondition)
							return;
						bool needsLoS = (condition & MoraleEvent.CONDITION.NEED_LOS) != 0;
						float range = needsLoS ? sight.distance : eventData.Range;
						// With NEED_LOS the range becomes the character's sight distance, and the
						// character must face the event's side on x and have navigation sight to
						// it; otherwise only the event's Range applies.
						if((!needsLoS || (int)math.sign(eventData.Position.x - position.Value.x) == enemy.Facing.Value && NavigationDataGenerator.instance.PositionHasSight(eventData.Position, position.Value.xy, out _)) && math.distance(eventData.Position, position.Value.xy) <= range)
						{
							// Losses are scaled by lerp(2, 0, Bravery): bravery 0 doubles the
							// loss, 0.5 keeps it, and 1 cancels it. For example, -1 at bravery
							// 0.25 becomes -1.5. Gains are not scaled, and the result is capped at
							// 100 with no lower bound here.
							morale.Value = math.min(100f, morale.Value + (eventData.Delta >= 0f ? eventData.Delta : eventData.Delta * math.lerp(2f, 0f, personality.Bravery)));
							// The test breaks when the roll exceeds morale, so morale of 50 or
							// more never breaks, and morale 20 breaks with a probability of (50 -
							// 20) / 50 = 60%.
							float chance = UnityEngine.Random.Range(0f, 50f);
							if((condition & MoraleEvent.CONDITION.TRIGGER_TEST) != 0 &&
								chance > morale.Value)
							{
								// An already terrified character only has its 10 second duration
								// refreshed.
								if(EntityManager.HasComponent<Terrified>(entity))
								{
									PostUpdateCommands.SetComponent(entity, new Terrified { Duration = 10f });
									return;
								}
								// Breaking reacts after twice the reaction time and picks its line
								// in order: last man standing for a death with no teammate close
								// by, then commander lost, then a generic break.
								m_Actions.Add(new DelayedAction
								{
									enemy = enemy,
									entity = entity,
									incitePanic = true,
									terrify = true,
									useVoice = true,
									voiceLine = (eventData.Condition & MoraleEvent.CONDITION.DEATH) != 0 && TestForAlone(entity, position.Value.xy, team.Value) ? "event:/NPC/Speech/Last_Man_Standing_Terrified" : (condition & MoraleEvent.CONDITION.COMMANDER_LOST) != 0 ? "event:/NPC/Speech/Commander_Killed" : "event:/NPC/Speech/Morale_Break",
									position = position.Value.xy,
									team = team.Value,
									delay = personality.ReactionTime * 2f
								});
								// A break skips all the chatter and follow-up reactions below.
								return;
							}
							// Without a voice cooldown there is a 20% chance of a spoken reaction,
							// chosen from the first matching case in this order: death, transform,
							// vanish, low morale, taunt.
							if(!EntityManager.HasComponent<VoiceCooldown>(entity) &&
								UnityEngine.Random.Range(0f, 1f) < 0.2f)
							{
								if((eventData.Condition & MoraleEvent.CONDITION.DEATH) != 0)
								{
									m_Actions.Add(new DelayedAction
									{
										enemy = enemy,
										entity = entity,
										useVoice = true,
										voiceLine = TestForAlone(entity, position.Value.xy, team.Value) ? "event:/NPC/Speech/Last_Man_Standing" : "event:/NPC/Speech/Nearby_Death",
										delay = personality.ReactionTime
									});
								}
								else if((eventData.Condition & MoraleEvent.CONDITION.TRANSFORM) != 0)
								{
									m_Actions.Add(new DelayedAction
									{
										enemy = enemy,
										entity = entity,
										useVoice = true,
										voiceLine = "event:/NPC/Speech/Monster_Transform",
										delay = personality.ReactionTime
									});
								}
								else if((eventData.Condition & MoraleEvent.CONDITION.VANISH) != 0)
								{
									m_Actions.Add(new DelayedAction
									{
										enemy = enemy,
										entity = entity,
										useVoice = true,
										needSearch = true,
										voiceLine = "event:/NPC/Speech/Target_Lost",
										delay = personality.ReactionTime,
										searchContext = SearchPlan.CONTEXT.INVISIBLE_TARGET
									});
								}
								else if(eventData.Delta < 0f &&
									morale.Value <= 50f)
								{
									var action = new DelayedAction
									{
										enemy = enemy,
										entity = entity,
										useVoice = true,
										voiceLine = "event:/NPC/Speech/Low_Morale",
										delay = personality.ReactionTime
									};
									// Uses a monster-specific line when the character's current
									// target is one of the listed character ids.
									if(EntityManager.HasComponent<TargetData>(entity))
									{
										var target = EntityManager.GetComponentData<TargetData>(entity);
										if(EntityManager.Exists(target.Value) &&
											EntityManager.HasComponent<CharacterData>(target.Value))
										{
											var id = EntityManager.GetComponentData<CharacterData>(target.Value).id;
											if(id == CharacterID.MONSTER ||
												id == CharacterID.RAVAGER ||
												id == CharacterID.SWARMER ||
												id == CharacterID.IMPALER ||
												id == CharacterID.HIVELORD ||
												id == CharacterID.RIFT_TENDRIL)
											{
												action.voiceLine = "event:/NPC/Speech/Monster_Low_Morale";
											}
										}
									}
									m_Actions.Add(action);
								}
								else if(
									((condition & MoraleEvent.CONDITION.INCITE_TAUNT) != 0 &&
									eventData.Delta > 0f) &&
									morale.Value >= 50f)
								{
									m_Actions.Add(new DelayedAction
									{
										enemy = enemy,
										entity = entity,
										useVoice = true,
										voiceLine = "event:/NPC/Speech/Taunt_Prisoner",
										delay = personality.ReactionTime,
										attemptTaunt = true
									});
								}
							}
							else
							{
								if((eventData.Condition & MoraleEvent.CONDITION.VANISH) != 0)
								{
									m_Actions.Add(new DelayedAction
									{
										enemy = enemy,
										entity = entity,
										needSearch = true,
										delay = personality.ReactionTime,
										searchContext = SearchPlan.CONTEXT.INVISIBLE_TARGET
									});
								}
								if((eventData.Condition & MoraleEvent.CONDITION.RAISE_SUSPICION) != 0)
								{
									m_Actions.Add(new DelayedAction
									{
										enemy = enemy,
										entity = entity,
										delay = personality.ReactionTime,
										raiseSuspicion = 0.55f,
										raiseSuspicionAgainst = eventData.Owner
									});
								}
							}
						}
					});
				}
				// The owner's own morale changes with AFFECT_SELF unless it is Fearless; the owner
				// is expected to have Morale.
				if((condition & MoraleEvent.CONDITION.AFFECT_SELF) != 0 &&
					EntityManager.Exists(eventData.Owner) &&
					!EntityManager.HasComponent<Fearless>(eventData.Owner))
				{
					// Bravery scaling only applies when the owner has a Personality and the delta
					// is negative.
					float delta = EntityManager.HasComponent<Personality>(eventData.Owner) && eventData.Delta < 0f ? eventData.Delta * math.lerp(2f, 0f, EntityManager.GetComponentData<Personality>(eventData.Owner).Bravery) : eventData.Delta;
					// The change is doubled for events aimed at the owner's own team; for example,
					// -1 at bravery 0.5 becomes -2.
					float selfMorale = math.min(100f, EntityManager.GetComponentData<Morale>(eventData.Owner).Value + delta * (teamCondition ? 2f : 1f));
					PostUpdateCommands.SetComponent(eventData.Owner, new Morale { Value = selfMorale });
					// Only Enemy owners that are not already terrified queue a break; this one
					// waits a single reaction time, not twice it.
					if((condition & MoraleEvent.CONDITION.TRIGGER_TEST) != 0 &&
						UnityEngine.Random.Range(0f, 50f) > selfMorale)
					{
						if(EntityManager.HasComponent<Terrified>(eventData.Owner))
						{
							PostUpdateCommands.SetComponent(eventData.Owner, new Terrified { Duration = 10f });
						}
						else if(EntityManager.HasComponent<Enemy>(eventData.Owner))
						{
							m_Actions.Add(new DelayedAction
							{
								enemy = EntityManager.GetComponentObject<Enemy>(eventData.Owner),
								entity = eventData.Owner,
								incitePanic = true,
								terrify = true,
								useVoice = true,
								voiceLine = "event:/NPC/Speech/Morale_Break",
								position = eventData.Position,
								team = eventData.Team,
								delay = EntityManager.GetComponentData<Personality>(eventData.Owner).ReactionTime
							});
						}
					}
				}
				// Destroyed through the command buffer, so the event entity remains valid for the
				// rest of this pass.
				PostUpdateCommands.DestroyEntity(eventEntity);
			});
			var alarms = Entities.WithAllReadOnly<AlarmBellData, Location, Position>().ToEntityQuery();
			int alarmCount = alarms.CalculateEntityCount();
			// Counts living characters that have objectives, then subtracts those without
			// RAISE_ALARM, leaving how many are already heading to an alarm; for example, 5 with
			// objectives, 4 of them not raising the alarm, gives 1.
			var runningQuery = Entities.WithAllReadOnly<Objective>().WithNone<Dead>();
			int runningForAlarmCount = runningQuery.ToEntityQuery().CalculateEntityCount();
			runningQuery.ForEach((ref Objective objective) =>
			{
				if(!objective.Type.HasFlag(OBJECTIVETYPE.RAISE_ALARM))
					--runningForAlarmCount;
			});
			if(NavigationDataGenerator.instance != null &&
				NavigationSystem.instance != null)
			{
				double currentTime = Time.ElapsedTime;
				// The three arrays come from the same query and are aligned by index; they are
				// disposed after the loop.
				var alarmEntities = alarms.ToEntityArray(Unity.Collections.Allocator.TempJob);
				var alarmPosition = alarms.ToComponentDataArray<Position>(Unity.Collections.Allocator.Temp);
				var alarmLocation = alarms.ToComponentDataArray<Location>(Unity.Collections.Allocator.Temp);
				var navInstance = NavigationSystem.instance;
				// Each matching entity leaves with a new Objective or Thinking component, either
				// of which excludes it from this query until it is removed.
				Entities.WithAllReadOnly<Terrified, Enemy>().WithNone<Objective, Dead, Thinking, EntryData, TravelData>().ForEach((Entity entity, Enemy enemy, ref Position position, ref Facing facing, ref Location location, ref Team team, ref Visibility visibility) =>
				{
					// An alarm run needs an alarm user, at least one bell, 20 seconds since the
					// last alarm, and at most 2 characters already running for one.
					if(EntityManager.HasComponent<AlarmBellUser>(entity) &&
						alarmCount > 0 &&
						currentTime - m_LastAlarmSounded > 20d &&
						runningForAlarmCount <= 2)
					{
						int closestValidIndex = -1;
						float closestValidDistance = 30f;
						for(int i = 0; i < alarmCount; ++i)
						{
							// Doubling y makes vertical gaps count twice: a bell 10 right and 10
							// up scores about 22.4 and qualifies under 30, while 10 right and 15
							// up scores about 31.6 and does not.
							float d = math.distance(position.Value.xy * new float2(1f, 2f), alarmPosition[i].Value.xy * new float2(1f, 2f));
							if(d < closestValidDistance)
							{
								closestValidDistance = d;
								closestValidIndex = i;
							}
						}
						if(closestValidIndex >= 0)
						{
							// Off-map bells are reached at their own position; other bells at
							// their tile's position plus one unit up.
							PostUpdateCommands.AddComponent(entity, new Objective
							{
								Distance = 2f,
								Location = alarmLocation[closestValidIndex],
								Position = EntityManager.HasComponent<OffMap>(alarmEntities[closestValidIndex]) ? (float2)alarmPosition[closestValidIndex].Value.xy : (float2)this.NavGetTile(alarmLocation[closestValidIndex]).Position + (float2)Vector2.up,
								Entity = alarmEntities[closestValidIndex],
								FloatValue = 1f,
								Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.THINK | OBJECTIVETYPE.RAISE_ALARM | OBJECTIVETYPE.CLEAR_TERROR | OBJECTIVETYPE.RUN | OBJECTIVETYPE.MUST_BE_READY
							});
							enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data
							{
								attached = true,
								audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
								audioPriority = 4,
								isSuspicious = true,
								alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE,
								staticAlertRange = 15f,
								willAlert = true,
								eventName = "event:/NPC/Speech/Raise_Alarms"
							});
							// The overhead icon lasts while the character is alive and still has a
							// RAISE_ALARM objective.
							EntityManager.GetComponentObject<Enemy>(entity)?.SpawnOverhead(9, false, new WaitWhile(() =>
							{
								return !EntityManager.HasComponent<Dead>(entity) &&
									EntityManager.HasComponent<Objective>(entity) &&
									EntityManager.GetComponentData<Objective>(entity).Type.HasFlag(OBJECTIVETYPE.RAISE_ALARM);
							}));
							// Counted right away, so later terrified characters in the same pass
							// see the updated number; the return skips the flee logic.
							++runningForAlarmCount;
							return;
						}
					}
					// Always 8; the seek ahead covers 8 tiles and the seek behind covers 16.
					int dist = math.max(2, 8);
					NavigationSystem.SeekResults results1;
					NavigationSystem.SeekResults results2;
					// Both seeks always run because both arguments are evaluated, so each
					// successful result is disposed on its own below.
					bool2 ok = new bool2(navInstance.SeekPlatform(location, facing.Value, dist, out results1),
						navInstance.SeekPlatform(location, -facing.Value, dist * 2, out results2));
					if(ok.x && ok.y)
					{
						// Suffix 1 counts what lies ahead and suffix 2 what lies behind; visible
						// enemies count, and so do allies that are neither terrified nor holding a
						// target.
						int allies1 = 0;
						int enemies1 = 0;
						int allies2 = 0;
						int enemies2 = 0;
						var p = EntityManager.GetComponentData<Personality>(entity);
						for(int i = 0; i < results1.characters.Length; ++i)
						{
							var e = results1.characters[i];
							if(e.team.Value != team.Value)
							{
								if(!EntityManager.HasComponent<Invisible>(e.entity))
								{
									++enemies1;
								}
							}
							else if(!EntityManager.HasComponent<Terrified>(e.entity))
							{
								if(!EntityManager.HasComponent<TargetData>(e.entity))
								{
									++allies1;
								}
							}
						}
						for(int i = 0; i < results2.characters.Length; ++i)
						{
							var e = results2.characters[i];
							if(e.team.Value != team.Value)
							{
								if(!EntityManager.HasComponent<Invisible>(e.entity))
								{
									++enemies2;
								}
							}
							else if(!EntityManager.HasComponent<Terrified>(e.entity))
							{
								if(!EntityManager.HasComponent<TargetData>(e.entity))
								{
									++allies2;
								}
							}
						}
						// The ratio is only read in branches that require enemies1 > 0, so a zero
						// divisor never affects the choice.
						var ratio = (float)enemies2 / enemies1;
						if(enemies1 + enemies2 > 0)
						{
							// Flees backward, using results2, when enemies lie ahead and none or
							// at most half as many lie behind; for example 4 ahead and 2 behind
							// gives 0.5 and flees backward.
							if(enemies1 > 0 &&
								(enemies2 <= 0 || ratio <= 0.5f))
							{
								Flee(entity, enemy, ref facing, ref p, ref location, ref results2);
							}
							else if(enemies2 > 0 &&
								enemies1 > 0 &&
								ratio > 0.5f && ratio <= 1.5f)
							{
								if(results1.exits.Length > 0)
								{
									var exit = results1.exits[UnityEngine.Random.Range(0, results1.exits.Length)];
									Goto(entity, exit.destination, OBJECTIVETYPE.RUN | OBJECTIVETYPE.WITH_HASTE);
								}
								else if(results2.exits.Length > 0)
								{
									var exit = results2.exits[UnityEngine.Random.Range(0, results2.exits.Length)];
									Goto(entity, exit.destination, OBJECTIVETYPE.RUN | OBJECTIVETYPE.WITH_HASTE);
								}
								else if(UnityEngine.Random.Range(0f, 1f) > 0.5f)
								{
									Think(entity, math.min(1f, p.ReactionTime / p.Intelligence));
								}
								else
								{
									var r = new Location(results1.destination.platformId, Mathf.RoundToInt(Mathf.Lerp(results1.destination.tileId, results2.destination.tileId, UnityEngine.Random.Range(0f, 1f))));
									Goto(entity, r, OBJECTIVETYPE.RUN | OBJECTIVETYPE.WITH_HASTE);
								}
							}
							else
							{
								Flee(entity, enemy, ref facing, ref p, ref location, ref results1);
							}
						}
						else if(allies1 + allies2 > 0)
						{
							Think(entity, math.min(3f, p.ReactionTime / p.Intelligence));
						}
						else if(UnityEngine.Random.Range(0f, 1f) > 0.5f)
						{
							Think(entity, math.min(3f, p.ReactionTime / p.Intelligence));
						}
						else
						{
							Flee(entity, enemy, ref facing, ref p, ref location, ref results1);
						}
					}
					else
					{
						// If either seek failed, the character pauses for half a second and tries
						// again afterwards.
						Think(entity, 0.5f);
					}
					if(ok.x)
					{
						results1.Dispose();
					}
					if(ok.y)
					{
						results2.Dispose();
					}
					EntityManager.GetComponentObject<Enemy>(entity)?.SpawnOverhead(13, true, new WaitWhile(() =>
					{
						return !EntityManager.HasComponent<Dead>(entity) &&
							EntityManager.HasComponent<Terrified>(entity);
					}));
				});
				alarmPosition.Dispose();
				alarmLocation.Dispose();
				alarmEntities.Dispose();
			}
		}

		/// <summary>
		/// Chooses a destination from one seek result. Exits count as safe when they are not
		/// walked, or when they are walked with a vertical distance below 9.
		/// </summary>
		private void Flee(Entity entity, Character character, ref Facing facing, ref Personality personality, ref Location location, ref NavigationSystem.SeekResults results)
		{
			m_SafeExits.Clear();
			for(int i = 0; i < results.exits.Length; ++i)
			{
				if(results.exits[i].method != NavigationDataGenerator.Entry.Method.WALK ||
					results.exits[i].distance.y < 9f)
				{
					m_SafeExits.Add(results.exits[i]);
				}
			}
			if(results.endOfPlatform)
			{
				var endLocation = results.destination;
				// Pulls the end point back by Index % 3 tiles against the facing, clamped to the
				// platform's tile range, to spread out characters that flee together; for example
				// index 7, facing 1, tile 20 gives tile 19.
				endLocation.tileId = math.clamp(endLocation.tileId - (entity.Index % 3 * (int)facing.Value), 0, results.maxTileID);
				if(m_SafeExits.Count > 0)
				{
					Goto(entity, m_SafeExits[0].destination, OBJECTIVETYPE.RUN | OBJECTIVETYPE.WITH_HASTE);
				}
				else if(personality.Aggression >= 0.65f ||
					(personality.Bravery >= 0.65f &&
					UnityEngine.Random.Range(0f, 1f) <= math.max(personality.Aggression, personality.Bravery) * 0.8f))
				{
					PostUpdateCommands.RemoveComponent<Terrified>(entity);
					PostUpdateCommands.SetComponent(entity, new Morale { Value = 100f });
					if(character.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data
					{
						attached = true,
						eventName = "event:/NPC/Speech/Monster_BattleScream",
						audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
						alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE,
						audioPriority = 15,
						staticAlertRange = 10f,
						isSuspicious = true,
						willAlert = true,
					}, PostUpdateCommands).isValid())
					{
						// The morale event is only cast when the battle scream's audio event is
						// valid.
						character.PostCastMoraleEvent(PostUpdateCommands, 25f, MoraleEvent.CONDITION.NEED_LOS | MoraleEvent.CONDITION.SHARE_TEAM | MoraleEvent.CONDITION.AFFECT_SELF, 10f);
					}
				}
				else
				{
					// The roll beats intelligence only below 0.8; for example, intelligence 0.2
					// succeeds 75% of the time.
					if(m_SafeExits.Count > 0 &&
						UnityEngine.Random.Range(0f, 0.8f) > personality.Intelligence)
					{
						Goto(entity, m_SafeExits[0].destination, OBJECTIVETYPE.RUN);
					}
					else if(endLocation != location)
					{
						Goto(entity, endLocation, OBJECTIVETYPE.NONE);
					}
					else
					{
						Think(entity, math.min(1f, (personality.ReactionTime / personality.Intelligence)));
					}
				}
			}
			else
			{
				// Away from the platform's end, about a third of the time a safe exit is taken;
				// otherwise the character runs to the seek destination.
				if(m_SafeExits.Count > 0 &&
					UnityEngine.Random.Range(0f, 1f) <= 0.334f)
				{
					Goto(entity, m_SafeExits[0].destination, OBJECTIVETYPE.RUN);
				}
				else
				{
					Goto(entity, results.destination, OBJECTIVETYPE.RUN);
				}
			}
		}

		/// <summary>
		/// Adds rather than sets the objective, so callers rely on the entity having no Objective,
		/// as the terrified query guarantees.
		/// </summary>
		private void Goto(Entity character, Location location, OBJECTIVETYPE additionalObjectives)
		{
			PostUpdateCommands.AddComponent(character, new Objective
			{
				Distance = 2f,
				Location = location,
				Position = (float2)this.NavGetTile(location).Position + (float2)Vector2.up,
				Entity = character,
				IntValue = 100,
				Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.BREAK_IF_MORALE_RESTORED | additionalObjectives
			});
		}

		/// <summary>
		/// The added Thinking component keeps the entity out of the terrified decision query until
		/// it is removed.
		/// </summary>
		private void Think(Entity character, float duration)
		{
			PostUpdateCommands.AddComponent(character, new Thinking
			{
				Duration = duration
			});
		}

		/// <summary>
		/// Drops every pending reaction without firing it.
		/// </summary>
		public static void Reset()
		{
			m_Actions.Clear();
		}

		/// <summary>
		/// Scans 14 by 4 stacking-map cells around the truncated position, x from -7 to 6 and y
		/// from -2 to 1, and reports false on the first other entity on the same team; each listed
		/// entity is expected to have a Team.
		/// </summary>
		private bool TestForAlone(Entity entity, float2 pos, TEAM team)
		{
			var map = StackingSystem.EntityMap;
			var mapPos = (int2)pos;
			for(int i = -2; i < 2; ++i)
			{
				for(int x = -7; x < 7; ++x)
				{
					if(map.GetValues(new int2(mapPos.x + x, mapPos.y + i), out var list))
					{
						for(int j = 0; j < list.Count; ++j)
						{
							if(entity == list[j])
								continue;
							if(EntityManager.GetComponentData<Team>(list[j]).Value == team)
							{
								return false;
							}
						}
					}
				}
			}
			return true;
		}

		public static bool ShouldRun
		{
			get
			{
				return m_ShouldRun;
			}
			set
			{
				// Setting the current value again does nothing; a real change first clears the
				// queue, so reactions from an earlier run never fire in the next.
				if(value == m_ShouldRun)
					return;
				Reset();
				m_ShouldRun = value;
			}
		}
	}
}
