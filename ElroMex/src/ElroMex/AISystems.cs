/*
 * Steers enemy characters with four component systems that share the same pattern: each one
 * queries entities, reads other entities through EntityManager, and queues structural changes on
 * PostUpdateCommands, so those changes land only after the system's update. FollowTargetSystem
 * turns a target's recorded history into a horizontal joystick value, sometimes switching to a
 * nearer living hostile on the follower's row, and then stops guard-platform characters at
 * platform edges. ChaseSystem counts allies and enemies on both sides of each chaser and, when
 * enough allies chase the same target, queues a GOTO objective to cut the target off or to hold an
 * exit. MinionSystem pulls minions back toward their master and moves their patrol origin with the
 * master. LoadoutSystem sets the TRANSFORM input flag so an enemy swaps loadout when it moves
 * between calm patrol and an alerted or targeting state.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;

using HF = Unity.Mathematics.math;

namespace ElroMex {
	using Extensions;
	using Components;

	//////////////////////////////////////////////////////////////////////////
	[UpdateBefore(typeof(CombatTargetSystem))]
	class FollowTargetSystem : ComponentSystem {
		/// <summary>
		/// Built with 30; its Throttle and ThrottledIncrementalCount choose which entities run the
		/// retargeting scan on a given update.
		/// </summary>
		FrameCounter m_Counter;
		
		protected override void OnCreate () {
			base.OnCreate();
			m_Counter = new FrameCounter(30);
		}
		
		/// <summary>
		/// Sets the component when it is already present and adds it otherwise, so the queued
		/// command matches the entity's current layout and the pause timer restarts at the given
		/// time either way.
		/// </summary>
		void PausePatrol (Entity e, float time) 
		{
			if (EntityManager.HasComponent<PausePatrolData>(e))
				PostUpdateCommands.SetComponent<PausePatrolData>(e, new PausePatrolData(time));
			else
				PostUpdateCommands.AddComponent(e, new PausePatrolData(time));
		}
		
		/// <summary>
		/// Reads the target's History buffer and returns the entry that History.Get selects for the
		/// follower's ReactionTime, so followers with different personalities can act on different
		/// samples of the same target.
		/// </summary>
		Components.History GetTargetPosition (Entity targetEnt, Components.Personality personality)
		{
			var buffer = EntityManager.GetBuffer<Components.History>(targetEnt);
			return Components.History.Get(ref buffer, personality.ReactionTime);
		}
		
		
		protected override void OnUpdate () 
		{
			// A zero delta time skips all steering, so joystick values keep whatever they last
			// held.
			if (Time.DeltaTime == 0f) return;
			
			// An entity runs the scan only when entity.Index % IdSkip equals frameId, which
			// spreads the scans over successive updates.
			var IdSkip = m_Counter.Throttle;
			var frameId = m_Counter.ThrottledIncrementalCount;
			var positionMap = StackingSystem.EntityMap;
			
			//final approach to our target
			Entities.WithNone<Components.TravelData, 
							  Components.EntryData, 
							  Components.Dead>()
			        .ForEach(
			        (Entity entity, 
			         Enemy enemy, 
			         ref Team teamData,
			         ref Components.TargetData targetData,
			         ref JoystickData joystick, 
			         ref Position positionData, 
			         ref Components.Facing facing) =>
			{

				var targetEnt = targetData.Value;
                
				// A missing or dead target clears the shuffle state, queues removal of TargetData
				// and pauses patrol for 3 seconds.
				if (!EntityManager.Exists(targetEnt)) {
					enemy.Shuffle = false;
					enemy.Mirror = false;
					PostUpdateCommands.RemoveComponent<Components.TargetData>(entity);
					PausePatrol(entity, 3f);
					return;
				}
                
				var charData = EntityManager.GetComponentData<CharacterData>(targetEnt);
				if (charData.health <= 0) {
					enemy.Shuffle = false;
					enemy.Mirror = false;
					PostUpdateCommands.RemoveComponent<Components.TargetData>(entity);
					PausePatrol(entity, 3f);
					return;
				}
                

				var personality = EntityManager.GetComponentData<Components.Personality>(entity);
				
				var history = GetTargetPosition(targetEnt, personality);

				var targetPos = history.Position;
				var targetFacing = history.Facing;

				
				var targetIsGrounded = EntityManager.HasComponent<Components.Grounded>(targetEnt);
				// Under a cooldown the predicted velocity is zero. Otherwise history velocity is
				// doubled, clamped to ±10 per axis and scaled by lerp(0.334, 1, Aggression): an x
				// velocity of 3 becomes 6, and at Aggression 0.5 the factor of 0.667 gives about
				// 4.
				var hasCooldown = EntityManager.HasComponent<AttackCooldown>(entity);
				
				
				//predict where the target will end up
				var targetVelocity = hasCooldown ? float2.zero : math.clamp(history.Velocity * 2f, -10f, 10f) * math.lerp(0.334f, 1f, personality.Aggression);
				
				
				
				var pos = positionData.Value.xy;
				
				// The scan needs a non-empty position map, because it reads grid cells from
				// StackingSystem.EntityMap.
				if (frameId == entity.Index % IdSkip && positionMap.bucketCount > 0)
				{
					TEAM team = teamData.Value;
					
					// Positions are rounded to grid cells, and the scan walks x one cell at a time
					// from the follower's cell toward the target's column, staying on the
					// follower's row and stopping before the target column itself.
					var startingPosition = (int2)math.round(pos);
					var targetPosition = (int2)math.round(targetPos);
					
					if (startingPosition.x != targetPosition.x)
					{
						var travelDist = targetPosition.x - startingPosition.x;
						// The enclosing check guarantees travelDist is non-zero, so direction is
						// exactly +1 or -1.
						var direction = (travelDist) / math.abs(travelDist);
						var findEnemy = targetEnt;
						
						var start = startingPosition.x;
						while (start != targetPosition.x)
						{
							var foundEnemies = false;
							List<Entity> entitiesInPosition;
							// Cells with no entry in the map are stepped over without any checks.
							if (positionMap.GetValues(new int2(start,startingPosition.y), out entitiesInPosition))
							{
								// Entities listed in the SwornEnemy buffer count as hostile
								// whatever their team.
								var swornEnemies = EntityManager.HasComponent<Components.SwornEnemy>(entity);
								DynamicBuffer<Components.SwornEnemy> swornBuffer = default;
								if (swornEnemies)
									swornBuffer = EntityManager.GetBuffer<Components.SwornEnemy>(entity);
								
								for (var i = 0; i < entitiesInPosition.Count; i++)
								{
									var enFound = entitiesInPosition[i];
									var foundTeam = EntityManager.GetComponentData<Team>(enFound).Value;
									// When an entity has no disguise, its disguise team defaults
									// to INVALID. A hostile disguised as the follower's team fails
									// the second test and is passed over.
									var foundDisguise = EntityManager.HasComponent<Components.DisguiseData>(enFound) ? EntityManager.GetComponentData<Components.DisguiseData>(enFound) : new Components.DisguiseData{Team = TEAM.INVALID};
									if ((swornEnemies && Components.SwornEnemy.IndexOf(ref swornBuffer, enFound) >= 0) || (foundTeam != team && foundDisguise.Team != team))
									{
										var data = EntityManager.GetComponentData<CharacterData>(entitiesInPosition[i]);
										// Only living hostiles are chosen; the first one found in
										// walk order wins.
										if (data.health > 0f)
										{
											findEnemy = enFound;
											foundEnemies = true;
											break;
										}
									}
								}
							}
							
							if (foundEnemies)
								break;
							
							start += direction;
						}
						
						// A switch is queued through the command buffer and steering is skipped
						// this update; finding the current target again changes nothing.
						if (findEnemy != targetEnt)
						{
							PostUpdateCommands.SetComponent(entity, new Components.TargetData(findEnemy));
							return;
						}
					}
				}
				
				
				// Vertical gaps count 1.5 times against a grounded target and half against an
				// airborne one; this changes distanceToTarget below but not the facing sign.
				if (targetIsGrounded)
				{
					pos.y *= 1.5f;
					targetPos.y *= 1.5f;
				}
				else
				{
					pos.y /= 2f;
					targetPos.y /= 2f;
				}
				
				// A moving target is led: a velocity x of 2 moves the aim point by +3, and -0.5
				// moves it by -1.5. Speeds of 0.334 or less add no lead.
				if (HF.abs(targetVelocity.x) > 0.334f)
					targetPos.x += (targetVelocity.x + HF.sign(targetVelocity.x));
				
				// CombatSize comes from the PlayerController when the target has one, otherwise
				// from its Enemy object.
				var combatData = EntityManager.HasComponent<PlayerController>(targetEnt) ? (Character)EntityManager.GetComponentObject<PlayerController>(targetEnt) : (Character)EntityManager.GetComponentObject<Enemy>(targetEnt);
				
				// When both are in the same column the sign is 0, so the follower's own facing is
				// used instead.
				var toTargetFacing = HF.sign(targetPos.x - pos.x); 
				if (toTargetFacing == 0f)
					toTargetFacing = facing.Value;
				
				// True when both face the same way and the follower faces the target, which means
				// the follower stands behind it. It then uses half the combat size and the flank
				// stance offset, so it stands closer.
				var matchedFacings = targetFacing.Value == facing.Value && (int)toTargetFacing == facing.Value;
				
				var targetSideOffset = matchedFacings ? combatData.CombatSize / 2f : combatData.CombatSize;
				var targetSide = (matchedFacings ? enemy.FlankStanceOffset : enemy.StanceOffset) + targetSideOffset;
				
				var allowRetreat = enemy.CanRetreat;
				var distanceToTarget = HF.distance(pos, targetPos);
				// Gap beyond the wanted spacing, clamped to [0,1], or to [-1,1] when retreat is
				// allowed. With targetSide 2.5, a distance of 4 gives 1, and a distance of 2 gives
				// -0.5 (or 0 without retreat).
				var distance = HF.clamp(distanceToTarget - targetSide, allowRetreat ? -1f : 0f, 1f);
				
				// A positive distance moves toward the target and a negative one moves away;
				// multiplying by the sign of the direction to the target turns this into a
				// joystick direction.
				var output = toTargetFacing * distance;
				
				var distToSpot = HF.sign(output);
				
				// Outer edge of the combat zone; dist is positive while the follower is inside it.
				var amx = (matchedFacings ? enemy.m_FlankCombatDistance : enemy.m_CombatDistance) + enemy.m_ShuffleDistance + targetSide;
				var dist = amx - distanceToTarget;
				
				// Shuffling needs retreat to be permitted, the follower to be inside the zone and
				// the target to be slower than 4. Ranged units shuffle only during a cooldown or
				// when deeper than a quarter of the zone.
				var shuffle = !enemy.m_NoRetreat && dist >= 0 && (!EntityManager.HasComponent<Components.Ranged>(entity) || (hasCooldown || dist < (amx * 0.75f))) && HF.abs(targetVelocity.x) <= 4f;
				// Mirror is set when a shuffling follower is not pushing toward the target, which
				// includes standing still at zero output.
				var mirror = shuffle && distToSpot != toTargetFacing;
				
				
				//end shuffle sets
				enemy.Shuffle = shuffle;
				enemy.Mirror = mirror;
				
				
				// Standing on the spot without shuffling while facing away from the target: the
				// joystick pushes against the current facing so the character turns around.
				if (output == 0f && !shuffle && toTargetFacing != facing.Value)
				{
					joystick.Value.x = -facing.Value;
				}
				else
				{
					// Athleticism scales the -1..1 output into the final stick strength.
					joystick.Value.x = output * personality.Athleticism;
				}
			});
			
			
			// This second pass runs after the steering above and only when navigation data exists.
			if (NavigationDataGenerator.instance != null) {
				Entities.WithNone <Components.TravelData, 
								   Components.EntryData, 
								   Components.Dead>()
						.WithAllReadOnly <Components.GuardPlatform>()
						.ForEach((Entity entity, ref Components.Location location, ref JoystickData joystick) => 
				{
					try {
						
						// No horizontal input, or an unknown platform or tile, leaves the joystick
						// alone.
						if (joystick.Value.x == 0f || location.platformId < 0 || location.tileId < 0) return;
						
						// Moving left on tiles 0–1, or right on the last two tiles, zeroes x and
						// keeps y. Any exception, such as from a bad platform index, leaves that
						// entity's joystick unchanged.
						if (location.tileId <= 1 && joystick.Value.x < 0f)
							joystick.Value = new float2(0f, joystick.Value.y);
						else if (location.tileId >= (NavigationDataGenerator.instance.Platforms[location.platformId].tiles.Count - 2) && joystick.Value.x > 0f)
							joystick.Value = new float2(0f, joystick.Value.y);
					
					} catch (System.Exception) {
						
					}
				});
			}
		}
	}
	
	
	
	
	//////////////////////////////////////////////////////////////////////////
	class ChaseSystem : ComponentSystem {
		/// <summary>
		/// Built with 15; the whole update runs only when its count is 0.
		/// </summary>
		FrameCounter m_Counter;
		/// <summary>
		/// Built with 5; spreads chasers across the updates that pass the first gate.
		/// </summary>
		FrameCounter m_ThinkCounter;
		/// <summary>
		/// Scratch list reused by each chaser that picks an exit.
		/// </summary>
		List<NavigationSystem.Exit> m_SafeExits;
		/// <summary>
		/// Per-update caches keyed by target, so several chasers of one target share a single
		/// computation. Both are cleared at the end of OnUpdate.
		/// </summary>
		Dictionary<Entity, float> m_Velocity;
		Dictionary<Entity, (NavigationSystem.SeekResults, NavigationSystem.SeekResults)> m_TargetSurroundings;
		
		protected override void OnCreate () {
			base.OnCreate();
			m_Counter = new FrameCounter(15);
			m_ThinkCounter = new FrameCounter(5);
			m_SafeExits = new List<NavigationSystem.Exit>(32);
			m_Velocity = new Dictionary<Entity, float>(10);
			m_TargetSurroundings = new Dictionary<Entity, (NavigationSystem.SeekResults, NavigationSystem.SeekResults)>(10);
		}
		
		
		protected override void OnUpdate () 
		{
			if (m_Counter.ThrottledIncrementalCount != 0) return;
			if (Time.DeltaTime == 0f) return;
			
			var IdSkip = m_ThinkCounter.Throttle;
			var frameId = m_ThinkCounter.ThrottledIncrementalCount;
			
			
			Entities.WithNone <Components.TravelData, 
							   Components.EntryData, 
							   Components.Dead,
			                   Components.Objective,
			                   Components.Terrified>()
					.ForEach((Entity entity, Enemy enemy, ref Team teamData, ref Components.TargetData targetData, ref Position positionData, ref Components.Location location, ref Components.Facing facing) => 
			{
				// Only chasers whose index modulo the throttle matches this count run on this
				// update.
				if (entity.Index % IdSkip != frameId) return;
				
				var targetEnt = targetData.Value;
                
				// Unlike FollowTargetSystem, losing the target here only queues removal of
				// TargetData.
				if (!EntityManager.Exists(targetEnt)) {
					PostUpdateCommands.RemoveComponent <Components.TargetData> (entity);
					return;
				}
                
				var charData = EntityManager.GetComponentData<CharacterData>(targetEnt);
				if (charData.health <= 0) {
					PostUpdateCommands.RemoveComponent <Components.TargetData> (entity);
					return;
				}
				
				// Looks 15 units ahead and 10 units behind. The results are disposed at the end of
				// the lambda, only for searches that returned true.
				var visible = NavigationSystem.instance.SeekPlatform(location, facing.Value, 15f, out var escorts, true, true, Allocator.Temp);
				var invisible = NavigationSystem.instance.SeekPlatform(location, -facing.Value, 10f, out var surprise, true, true, Allocator.Temp);
				if (visible && invisible)
				{
					var visibleEnemies = 0; var invisibleEnemies = 0;
					var visibleAllies = 0; var invisibleAllies = 0;
					// Counts every character of another team as an enemy. A teammate counts as an
					// ally only if it is not terrified, has no objective and targets the same
					// entity.
					for (var i = 0; i < escorts.characters.Length; i++)
					{
						var esc = escorts.characters[i];
						if (esc.team.Value != teamData.Value) 
							visibleEnemies ++;
						else if (!EntityManager.HasComponent<Components.Terrified>(esc.entity))
						{
							if (!EntityManager.HasComponent<Components.Objective>(esc.entity))
							{
								if (EntityManager.HasComponent<Components.TargetData>(esc.entity))
								{
									if (EntityManager.GetComponentData<Components.TargetData>(esc.entity).Value == targetEnt)
										visibleAllies ++;
								}
							}
						}
					}
					
					for (var i = 0; i < surprise.characters.Length; i++)
					{
						var esc = surprise.characters[i];
						if (esc.team.Value != teamData.Value) 
							invisibleEnemies ++;
						else if (!EntityManager.HasComponent<Components.Terrified>(esc.entity))
						{
							if (!EntityManager.HasComponent<Components.Objective>(esc.entity))
							{
								if (EntityManager.HasComponent<Components.TargetData>(esc.entity))
								{
									if (EntityManager.GetComponentData<Components.TargetData>(esc.entity).Value == targetEnt)
										invisibleAllies ++;
								}
							}
						}
					}
					
					// The 0.01 terms keep the divisions finite. For example, 0 allies behind and 2
					// ahead give allyRatio 0.01/2.01 ≈ 0.005.
					var allyRatio = (invisibleAllies + 0.01f) / (visibleAllies + 0.01f);
					var enemyRatio = (visibleAllies + invisibleAllies + 0.01f) / (visibleEnemies + invisibleEnemies + 0.01f);
					
					// Coordinated moves need at least 5 allies on the same target and at least 1.5
					// times as many allies as enemies: 6 allies against 3 enemies gives about 2.0.
					if (visibleAllies + invisibleAllies >= 5 && enemyRatio >= 1.5f)
					{
						var personality = EntityManager.GetComponentData<Components.Personality>(entity);
						var targetLocation = EntityManager.GetComponentData<Components.Location>(targetEnt);

						NavigationSystem.SeekResults invisibleTarget, visibleTarget;
						// Item1 searches left and Item2 right. They use Persistent allocation
						// because they stay cached past this lambda; their return values are
						// ignored, so isValid is checked below.
						if (!m_TargetSurroundings.TryGetValue(targetEnt, out var targetSurroundings))
						{
							NavigationSystem.instance.SeekPlatform(targetLocation, 1, 15f, out var rightTarget, true, true, Allocator.Persistent);
							NavigationSystem.instance.SeekPlatform(targetLocation, -1, 15f, out var leftTarget, true, true, Allocator.Persistent);
							targetSurroundings = (leftTarget, rightTarget);
							m_TargetSurroundings[targetEnt] = targetSurroundings;
						}
						// The chaser's facing decides which side of the target is near and which
						// is far. Allies on the near side go into visibleTargetAllies and allies
						// on the far side into invisibleTargetAllies.
						invisibleTarget = facing.Value < 0 ? targetSurroundings.Item2 : targetSurroundings.Item1;
						visibleTarget = facing.Value < 0 ? targetSurroundings.Item1 : targetSurroundings.Item2;
						
						var visibleTargetAllies = 0;
						var invisibleTargetAllies = 0;
						if (invisibleTarget.isValid) {
							for (var i = 0; i < invisibleTarget.characters.Length; i ++)
							{
								var esc = invisibleTarget.characters[i];
								if (esc.team.Value == teamData.Value) 
									visibleTargetAllies ++;
							}
						}
						
						if (visibleTarget.isValid) {
							for (var i = 0; i < visibleTarget.characters.Length; i ++)
							{
								var esc = visibleTarget.characters[i];
								if (esc.team.Value == teamData.Value) 
									invisibleTargetAllies ++;
							}
						}
						
						// A value of 0.5 or less means the far side of the target holds at most
						// half as many allies as the near side.
						var tAllyRatio = (invisibleTargetAllies + 0.01f) / (visibleTargetAllies + 0.01f);
						
						var facingExits = visibleTarget;
						
						// Averages the target's history x velocity once per target per update.
						if (!m_Velocity.TryGetValue(targetEnt, out var estimatedVelocity))
						{
							var history = EntityManager.GetBuffer<Components.History>(targetEnt);
							estimatedVelocity = 0f;
							for (var i = 0; i < history.Length; i++)
							{
								estimatedVelocity += history[i].Velocity.x;
							}
							estimatedVelocity /= history.Length;
							m_Velocity.Add(targetEnt, estimatedVelocity);
						}
						
						if (!facingExits.isValid)
						{
							return;
						}
						
						// Slow target, thin far side and an aggressive chaser: it runs to a tile
						// past the target. Random.Range(1,4) gives 1–3, so with facing 1 and
						// velocity 2.4 the offset is 3–5 tiles, clamped to the platform.
						if (math.abs(estimatedVelocity) <= 5f && tAllyRatio <= 0.5f && personality.Aggression >= 0.5f)
						{
							var offset = facing.Value * UnityEngine.Random.Range(1, 4) + UnityEngine.Mathf.RoundToInt(estimatedVelocity);
							var farPoint = new Components.Location(targetLocation.platformId, math.clamp(targetLocation.tileId + offset, 0, facingExits.maxTileID));

							
							Goto(entity, farPoint, Components.OBJECTIVETYPE.RUN);
							Cooldown(entity, 0.5f);
						}
						else if (allyRatio >= 0.75f && facingExits.exits.Length > 0 && personality.Aggression >= 0.5f)
						{
							
							// Used when allyRatio is at least 0.75: the chaser picks a random
							// guardable exit on the far side of the target.
							m_SafeExits.Clear();
							
							if (facingExits.exits.IsCreated && facingExits.exits.Length > 0) {
								for (var i = 0; i < facingExits.exits.Length; i++) {
									if (ShouldGuardExit(facingExits.exits[i], teamData.Value, facingExits.maxTileID))
										m_SafeExits.Add(facingExits.exits[i]);
								}
							}
							
							
							if (m_SafeExits.Count > 0)
								Goto(entity, m_SafeExits[UnityEngine.Random.Range(0, m_SafeExits.Count)].destination, Components.OBJECTIVETYPE.WITH_HASTE  | Components.OBJECTIVETYPE.GUARD_PLATFORM);
						}
						else
						{
							// Otherwise it chooses among guardable exits both behind and ahead of
							// the chaser; if none qualify, no objective is queued.
							m_SafeExits.Clear();
							
							if (surprise.exits.IsCreated && surprise.exits.Length > 0) {
								for (var i = 0; i < surprise.exits.Length; i++) {
									if (ShouldGuardExit(surprise.exits[i], teamData.Value, surprise.maxTileID))
										m_SafeExits.Add(surprise.exits[i]);
								}
							}
							
							if (escorts.exits.IsCreated && escorts.exits.Length > 0) {
								for (var i = 0; i < escorts.exits.Length; i++) {
									if (ShouldGuardExit(escorts.exits[i], teamData.Value, escorts.maxTileID))
										m_SafeExits.Add(escorts.exits[i]);
								}
							}
							
							if (m_SafeExits.Count > 0)
								Goto(entity, m_SafeExits[UnityEngine.Random.Range(0, m_SafeExits.Count)].destination, Components.OBJECTIVETYPE.WITH_HASTE  | Components.OBJECTIVETYPE.GUARD_PLATFORM);
						}
					}
				}
				
				if (visible) escorts.Dispose();
				if (invisible) surprise.Dispose();
			});
			
			// Runs after every chaser has been handled; disposing each cached pair frees the
			// Persistent allocations before the caches are cleared.
			m_Velocity.Clear();
			foreach (var surroundings in m_TargetSurroundings.Values)
			{
				var leftTarget = surroundings.Item1;
				var rightTarget = surroundings.Item2;
				leftTarget.Dispose();
				rightTarget.Dispose();
			}
			m_TargetSurroundings.Clear();
		}
		
		
		
		/// <summary>
		/// Rejects exits with a vertical distance of 9 or more and no entry method. It then
		/// searches 5 units rightward from two tiles before the destination, counting at most 3
		/// allies. It returns true only when that search succeeds and finds fewer than 3 allies.
		/// </summary>
		bool ShouldGuardExit (NavigationSystem.Exit exit, TEAM ally, int maxTileID) {
			
			if (exit.distance.y >= 9f && exit.method == NavigationDataGenerator.Entry.Method.NONE) return false;
			
			var location = new Components.Location(exit.destination.platformId, math.clamp(exit.destination.tileId - 2, 0, maxTileID));
			
			if (NavigationSystem.instance.SeekPlatform(location, 1, 5f, out var nearbyFactions, true, false, Allocator.Temp))
			{
				var allies = 0;
				for (var i = 0; i < nearbyFactions.characters.Length && allies < 3; i++) {
					if (nearbyFactions.characters[i].team.Value == ally) 
						allies ++;
				}
				
				nearbyFactions.Dispose();
				
				//too many allies means not enough players for us to be useful
				if (allies < 3)
					return true;
			}
			
			return false;
		}
		
		
		/// <summary>
		/// Always includes the GOTO flag and aims one unit above the tile's position, with a random
		/// FloatValue from 1 to 8. It uses AddComponent because the chase query excludes entities
		/// that already have an Objective.
		/// </summary>
		void Goto (Entity character, Components.Location location, Components.OBJECTIVETYPE additionalObjectives) {
			this.NavGetTile(location, out var tile);
			
			PostUpdateCommands.AddComponent(character, new Components.Objective{
				Distance = 2f,
				Location = location,
				Position = tile.Position + (float2)UnityEngine.Vector2.up,
				FloatValue = UnityEngine.Random.Range(1f, 8f),
				Type = Components.OBJECTIVETYPE.GOTO | additionalObjectives
			});
		}
		
		/// <summary>
		/// Queues a Thinking component that lasts for the given duration.
		/// </summary>
		void Think (Entity character, float duration) {
			PostUpdateCommands.AddComponent(character, new Components.Thinking{
				Duration = duration
			});
		}
		
		/// <summary>
		/// Does nothing when a cooldown already exists, so an existing cooldown is never shortened
		/// or extended.
		/// </summary>
		void Cooldown (Entity character, float duration) {
			if (!EntityManager.HasComponent<CooldownData>(character))
				PostUpdateCommands.AddComponent(character, new CooldownData(duration));
		}
	}
	
	
	[UpdateBefore(typeof(FollowTargetSystem))]
	class MinionSystem : ComponentSystem
	{
		protected override void OnUpdate () 
		{
			if (Time.DeltaTime == 0f) return;
			
			Entities.WithNone <Components.Dead, 
							   Components.TargetData>()
					.ForEach((Entity entity, Enemy enemy, ref MinionData minionData, ref Position positionData) => 
			{
				// A minion whose master no longer exists is left untouched.
				if (!EntityManager.Exists(minionData.Master)) return;
				
				{
					var masterPosition = EntityManager.GetComponentData<Position>(minionData.Master);
					var pos = masterPosition.Value.xy;
					
					var position = positionData.Value.xy;
					// Beyond MaxRange, the minion gets a GOTO to the master's position with a
					// 3-unit tolerance, but only when the master's location is known. Set replaces
					// an existing objective and Add creates a new one.
					if (math.distance(pos, position) > minionData.MaxRange)
					{
						var location = EntityManager.GetComponentData<Components.Location>(minionData.Master);
						if (location.platformId >= 0 && location.tileId >= 0) {
							
							if (EntityManager.HasComponent<Components.Objective>(entity))
								PostUpdateCommands.SetComponent(entity, new Components.Objective{
									Distance = 3f,
									Position = pos,
									Location = location,
									Type = Components.OBJECTIVETYPE.GOTO
								});
							else
								PostUpdateCommands.AddComponent(entity, new Components.Objective{
									Distance = 3f,
									Position = pos,
									Location = location,
									Type = Components.OBJECTIVETYPE.GOTO
								});
						}
					}
				}
			});
			
			// This pass also covers minions that have a target or are dead, and keeps the patrol
			// origin and location on the master.
			Entities.ForEach((ref MinionData minionData, ref PatrolData patrol) => 
			{
				if (!EntityManager.Exists(minionData.Master)) return;
				
				{
					var masterPosition = EntityManager.GetComponentData<Position>(minionData.Master);
					patrol.origin = masterPosition.Value.xy;
					
					patrol.originLocation = EntityManager.GetComponentData<Components.Location>(minionData.Master);
				}
			});
		}
	}
	
	
	class LoadoutSystem : ComponentSystem {
		
		protected override void OnUpdate () 
		{
			if (Time.DeltaTime == 0f) return;
			
			Entities.WithAllReadOnly <Components.Alerted>()
					.WithNone <CooldownData,
							   Components.TargetData,
							   Components.Dead>()
					.ForEach((Entity entity, Enemy enemy, ref Components.PatrolLoadout loadout, ref InputData input) => 
			{
				// Alerted with no target while still in the patrol loadout: press TRANSFORM. All
				// three queries exclude CooldownData, so the 0.25 cooldown keeps the entity out of
				// every pass while it remains.
				if (enemy.CurrentLoadout == loadout.Value) {
					input.Value |= INPUTFLAG.TRANSFORM;
					PostUpdateCommands.AddComponent(entity, new CooldownData(0.25f));
				}
			});
			
			Entities.WithAllReadOnly <Components.TargetData>()
					.WithNone <CooldownData,
							   Components.Dead>()
					.ForEach((Entity entity, Enemy enemy, ref Components.PatrolLoadout loadout, ref InputData input) => 
			{
				// Having a target triggers the same switch away from the patrol loadout.
				if (enemy.CurrentLoadout == loadout.Value) {
					input.Value |= INPUTFLAG.TRANSFORM;
					PostUpdateCommands.AddComponent(entity, new CooldownData(0.25f));
				}
			});
			
			Entities.WithAllReadOnly <PatrolData>()
					.WithNone <Components.TargetData,
							   CooldownData,
							   PausePatrolData,
							   Components.Alerted,
							   Components.Dead>()
					.ForEach((Entity entity, Enemy enemy, ref Components.PatrolLoadout loadout, ref InputData input) => 
			{
				// Calm patrol while in a different loadout: press TRANSFORM to return to the
				// patrol one.
				if (enemy.CurrentLoadout != loadout.Value) {
					input.Value |= INPUTFLAG.TRANSFORM;
					PostUpdateCommands.AddComponent(entity, new CooldownData(0.25f));
				}
			});
		}
	}
}
