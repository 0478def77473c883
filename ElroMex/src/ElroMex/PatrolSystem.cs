/*
 * Drives patrolling enemies each frame while the static ShouldRun flag is set. The first pass
 * steers every matching enemy back and forth around its patrol origin by writing its joystick
 * value, pauses it with PausePatrolData and optional speech at each turn, and on throttled frames
 * scans one grid cell ahead of it in StackingSystem.EntityMap for characters to greet or grow
 * suspicious of. Greetings are spawned as separate entities carrying a Greeting and a
 * CooldownData. The second pass counts pauses down, and the third, for greeting entities no longer
 * holding CooldownData, plays the reply, marks both Greeted buffers as responded and destroys the
 * entity. Structural changes go through PostUpdateCommands, so they take effect only after each
 * pass.
 */
using ElroMex.Components;
using ElroMex.Extensions;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using float2 = Unity.Mathematics.float2;
using int2 = Unity.Mathematics.int2;
using quaternion = Unity.Mathematics.quaternion;
using Random = UnityEngine.Random;

namespace ElroMex
{
    [UpdateAfter(typeof(CombatTargetSystem))]
    class PatrolSystem : ComponentSystem
    {
        /// <summary>
        /// Global switch checked at the top of OnUpdate; while false, no pass runs, so pauses and
        /// pending greetings stay frozen.
        /// </summary>
        public static bool ShouldRun
        {
            get;
            set;
        }

        /// <summary>
        /// Spreads the greeting scan across frames; the comparer decides when an earlier Greeted
        /// record still counts as a recent greeting.
        /// </summary>
        FrameCounter           m_Throttle;
        GreetingEqualityComparer m_Comparer;

        protected override void OnCreate()
        {
            base.OnCreate();
            // With a throttle of 5, an entity runs the greeting scan only when the counter matches
            // its Index modulo 5.
            m_Throttle = new FrameCounter(5);
            m_Comparer = new GreetingEqualityComparer();
        }

        protected override void OnUpdate()
        {
            if (!ShouldRun)
                return;

            // Read once so every entity in this update compares against the same value; time is
            // also stored in Greeted records and captured by the greeting pass below.
            var frameId  = m_Throttle.ThrottledIncrementalCount;
            var time     = (float)Time.ElapsedTime;

            if (NavigationDataGenerator.instance == null)
                return;

            var platforms = NavigationDataGenerator.instance.Platforms;

            // Excluding PausePatrolData, Thinking and Objective means that adding any of them
            // below suspends patrol logic for that enemy until it is removed.
            Entities.WithNone<Dead, TargetData, PausePatrolData, Thinking, Objective>().ForEach(
                (Entity entity, Enemy enemy, ref Unity.Entities.Position position, ref PatrolData patrol, ref JoystickData joystick, ref Facing facing, ref Location location) =>
                {
                    var dist = math.distance(position.Value.xy, patrol.origin);
                    // Positive when the enemy stands on the side of the origin its patrol
                    // direction points to, i.e. it is heading away from the origin.
                    var diff = math.dot(new float2(patrol.direction, 0), position.Value.xy - patrol.origin);

                    var originLocation = patrol.originLocation;

                    // A range of zero or less turns patrol into guarding: the enemy holds the
                    // origin and faces the patrol direction instead of walking.
                    var beginPatrol = patrol.range <= 0;
                    
                    // A negative id marks an origin location not resolved yet; the lookup result
                    // is written back through the ref so it runs once, and an origin that still
                    // cannot be resolved drops patrolling entirely.
                    if (originLocation.platformId < 0 || originLocation.tileId < 0)
                    {
                        originLocation = patrol.originLocation = this.NavGetLocation(patrol.origin, location);
                        if (originLocation.platformId < 0 || originLocation.tileId < 0)
                        {
                            PostUpdateCommands.RemoveComponent<PatrolData>(entity);
                            return;
                        }
                    }
                    
        
                    // On another platform the enemy gets a go-to objective to the origin that
                    // breaks on aggro; because Objective is excluded by the query, patrolling
                    // resumes only after that objective is removed.
                    if (originLocation.platformId != location.platformId)
                    {
                        PostUpdateCommands.AddComponent(entity, new Objective
                        {
                            Distance = 3,
                            Location = originLocation,
                            Position = patrol.origin,
                            Type     = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.BREAK_IF_AGGRO
                        });

                        return;
                    }
                    
                    // Turns when past half the range while moving away, or within the end tiles of
                    // the platform. Example: range 10 turns past 5 units out; on a 20-tile
                    // platform, moving right turns at tileId 18 or more, moving left at 1 or less.
                    if (!beginPatrol && 
                        (diff > 0 && dist > patrol.range / 2 || 
                        patrol.direction < 0 && location.tileId <= 1 || 
                        patrol.direction > 0 && location.tileId >= (platforms[location.platformId].tiles.Count - 2)))
                        
                    {
                        var alerted = EntityManager.HasComponent<Alerted>(entity);
                        var suspicious = EntityManager.HasComponent<SightedEnemy>(entity);
                        
                        var direction = patrol.direction;
                        
                        var rand = UnityEngine.Random.Range(0.0f, 1.0f);
                        
                        patrol.direction *= -1;
                        joystick.Value.x = 0;

                        // A calm enemy speaks with 50% chance; any enemy without a VoiceCooldown
                        // speaks with 25% chance. The alerted and suspicious flags pick the
                        // Seeking, Cautious or Idle line.
                        if ((!alerted && !suspicious && rand <= 0.50f) || (rand < 0.25f && !EntityManager.HasComponent<VoiceCooldown>(entity)))
                        {
                           
                            enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data
                            {
                                audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                                eventName = alerted ? "event:/NPC/Speech/Seeking" : suspicious ? "event:/NPC/Speech/Cautious" : "event:/NPC/Speech/Patrol_Idle",
                                attached = true
                            });
                            
                            PostUpdateCommands.AddComponent(entity, new VoiceCooldown {Value = 5.0f});
                        }
                        
                        // Pause lasts 0.5 to 5 seconds; the direction is already flipped, so the
                        // enemy walks back once the pause ends.
                        PostUpdateCommands.AddComponent(entity, new PausePatrolData(Random.Range(0.5f, 5.0f)));
                        return;
                    }
                    
                    if (beginPatrol)
                    {
                        // Guard mode: walk toward origin.x at up to full speed (a difference of -3
                        // clamps to -1); within 0.5 units, nudge at 0.15 until facing matches the
                        // patrol direction, then stop.
                        var wanderDiff = patrol.origin.x - position.Value.x;
                        if (math.abs(wanderDiff) < 0.5f)
                        {
                            if (facing.Value != (int)patrol.direction)
                            {
                                joystick.Value.x = patrol.direction * 0.15f;
                            }
                            else
                            {
                                joystick.Value.x = 0;
                            }
                        }
                        else
                        {
                            joystick.Value.x = math.clamp(wanderDiff, -1.0f, 1.0f);
                        }
                    }
                    else
                    {
                        // Speed is clamped to 0.75..1.0 of the direction. Example: range 10, dist
                        // 4 gives 5-4=1, full speed; dist 4.8 gives 0.2, raised to 0.75.
                        joystick.Value.x = patrol.direction * math.clamp(patrol.range / 2.0f - dist, 0.75f, 1.0f);
                    }

                    var should = EntityManager.HasComponent<RestrictArea>(entity);
                    // permitted stays default without a RestrictArea; it is read only through
                    // should, which short-circuits before IsPermitted is called.
                    var permitted = should ? EntityManager.GetComponentData<RestrictArea>(entity) : default;
                    
                    // Movement above is already set, so the joystick updates every frame while
                    // only the greeting scan is throttled.
                    if (frameId != entity.Index % m_Throttle.Throttle)
                        return;

                    if (EntityManager.HasComponent<Alerted>(entity) || EntityManager.HasComponent<VoiceCooldown>(entity))
                        return;

                    NativeMultiMap<int2, Entity> entityMap = StackingSystem.EntityMap;

                    // Looks up the grid cell 4 units ahead, or 8 inside a restricted area.
                    // Example: x 10.3, y 2.6, facing 1, unrestricted gives (14.3, 2.6), rounded to
                    // (14, 3); an absent cell ends the scan.
                    if (!(entityMap.GetValues((int2)math.round(new float2(position.Value.x + facing.Value * (!should ? 4 : 8 ), position.Value.y)), out var others))) 
                        return;

                    var personality = EntityManager.GetComponentData<Personality>(entity);
                    if (personality.NoGreetings == 1)
                        return;
                    
                    var team        = EntityManager.GetComponentData<Team>(entity);
                    Greeted rec;
                    var      buffer       = EntityManager.GetBuffer<Greeted>(entity);
                    bool     speech = false;
                    bool attacked = false;
                    Entity           alertedBy = Entity.Null;
                    var              identFound   = false;
                    CharacterID      ident        = CharacterID.PRISONER;
                    var              paranoia     = personality.Paranoia;

                    // Skips invisible characters, hounds, anyone greeted recently, alerted
                    // characters and other teams unless disguised as this team; inside a
                    // restricted area, same-facing characters are skipped too.
                    for (int j = 0; j < others.Count; j++)
                    {
                        if (EntityManager.HasComponent<Invisible>(others[j]))
                            continue;
                        
                        var otherTeam   = EntityManager.GetComponentData<Team>(others[j]);
                        var otherFacing = EntityManager.GetComponentData<Facing>(others[j]);
                        var isAlerted   = EntityManager.HasComponent<Alerted>(others[j]);
                        var ch          = EntityManager.GetComponentData<CharacterData>(others[j]);
                        var hasDisguise = EntityManager.HasComponent<DisguiseData>(others[j]);
                        var disguiseData = hasDisguise ? EntityManager.GetComponentData<DisguiseData>(others[j]) : new DisguiseData();
                        rec = new Greeted {When = time, Who = others[j]};

                        if (ch.id == CharacterID.HOUND)
                            continue;

                        // Records appended below are deferred, so this check sees only records
                        // present before the current pass.
                        if (this.Contains(buffer, rec, m_Comparer))
                            continue;

                        if (isAlerted)
                            continue;

                        if (otherTeam.Value != team.Value && disguiseData.Team != team.Value)
                            continue;

                        if (should && otherFacing.Value == facing.Value)
                            continue;

                        identFound = true;

                        ident = ch.id;

                        // Once a permitted character clears should, it stays false for the rest of
                        // the loop. A character not permitted only becomes alertedBy and is
                        // skipped without a Greeted record.
                        should = should && !permitted.IsPermitted(ident);
                        if (should)
                        {
                            alertedBy = others[j];
                            continue;
                        }

                        // Outside guard mode, suspicion fires with chance paranoia * 0.5, e.g. 0.6
                        // paranoia gives 30%.
                        if (!beginPatrol && UnityEngine.Random.Range(0.0f, 1.0f) < paranoia * 0.5f)
                        {
                            speech = true;
                            alertedBy = others[j];
                        }
                        else
                        {
                            // Otherwise a disguised character moving faster than 5 units
                            // horizontally is treated as hostile with chance equal to paranoia.
                            attacked = hasDisguise && math.abs(ch.velocity.x) > 5.0f && UnityEngine.Random.Range(0.0f, 1.0f) < paranoia;
                            if (attacked)
                            {
                                speech = true;
                                alertedBy = others[j];
                            }
                            else
                            {
                                var event1 = PostUpdateCommands.CreateEntity();
                                // Replies are staggered: the first greeter waits 1.25 seconds, the
                                // third (j = 2) waits 2.25.
                                PostUpdateCommands.AddComponent(event1, new CooldownData(1.25f + j * 0.5f));
                                PostUpdateCommands.AddComponent(event1, new Greeting {From = others[j], To = entity});
                            }
                        }
                    
                        PostUpdateCommands.AppendToBuffer(entity, rec);
                    }

                    if (identFound)
                    {
                        if (!beginPatrol && speech)
                        {
                            // High-paranoia enemies (0.8 or more) escalate suspicion into an
                            // attack on a coin flip.
                            attacked |= paranoia >= 0.8f && UnityEngine.Random.Range(0.0f, 1.0f) > 0.5f;
                            
                            PostUpdateCommands.AddComponent(entity, new Thinking {Duration = 1.0f});
                            // The enemy follows the suspect for 120 when attacked, 30 otherwise,
                            // breaking off on aggro or terror.
                            PostUpdateCommands.AddComponent(entity, new Objective
                            {
                                Type     = OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.FOLLOW_FOR_DURATION | OBJECTIVETYPE.BREAK_IF_TERRIFIED,
                                Duration = attacked ? 120 : 30,
                                Entity   = alertedBy,
                                Distance = 3,
                                Position = EntityManager.GetComponentData<Unity.Entities.Position>(alertedBy).Value.xy,
                                Location = EntityManager.GetComponentData<Location>(alertedBy)
                            });

                            if (attacked)
                            {
                                PostUpdateCommands.AddComponent(entity, new Alerted {Duration = 30});
                            }
                        }
                        
                        // Guard-mode enemies still inside a restricted area use the guard line;
                        // suspicion or restriction picks the suspicion line, else the greeting.
                        // The voice cooldown (2 or 4) is added only when the audio event is valid.
                        if (enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data
                        {
                            audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                            eventName = beginPatrol && should ? "event:/NPC/Speech/Patrol_Guard" : speech | should ? "event:/NPC/Speech/Suspicion_Raised" : "event:/NPC/Speech/Patrol_Greet",
                            attached = true
                        }).isValid())
                            PostUpdateCommands.AddComponent(entity, new VoiceCooldown {Value = should ? 2.0f : 4.0f });
                    }
                }
            );

            var delta = Time.DeltaTime;

            // Removing the component once time runs out lets the first pass pick the enemy up
            // again next frame.
            Entities.ForEach((Entity entity, ref PausePatrolData data) =>
            {
                if (data.timeRemaining - delta <= 0)
                {
                    PostUpdateCommands.RemoveComponent<PausePatrolData>(entity);
                    return;
                }
                    data.timeRemaining -= delta;
            });
            
            // Greeting entities are handled only after their CooldownData is gone, then destroyed
            // whether or not both characters still exist.
            Entities.WithNone(typeof(CooldownData)).ForEach((Entity entity, ref Greeting greeting) =>
            {
                if (EntityManager.Exists(greeting.From) && EntityManager.Exists(greeting.To))
                {
                    // The greeter may be an enemy or the player, so the audio source is looked up
                    // as either component object.
                    var player = EntityManager.HasComponent<Enemy>(greeting.From) ? (Character)EntityManager.GetComponentObject<Enemy>(greeting.From) : EntityManager.GetComponentObject<PlayerController>(greeting.From);
                    player.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data
                    {
                        audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                        eventName = "event:/NPC/Speech/Patrol_Greet",
                        attached = true
                    });
                    
                    var buffer = EntityManager.GetBuffer<Greeted>(greeting.To);
                    
                    // Marks every record of the greeter in the greeted entity's buffer as
                    // responded, refreshing its time.
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        if (buffer[i].Who == greeting.From)
                        {
                            buffer[i] = new Greeted
                                {Responded = 1, When = time, Who = greeting.From};
                        }
                    }

                    buffer = EntityManager.GetBuffer<Greeted>(greeting.From);

                    var any = false;

                    for (int i = 0; i < buffer.Length; i++)
                    {
                        if (buffer[i].Who == greeting.To)
                        {
                            buffer[i] = new Greeted
                                {Responded = 1, When = time, Who = greeting.To};
                            any = true;
                        }
                    }
                    
                    // The greeter has no record of the greeted entity yet, so one is appended
                    // already marked responded.
                    if (!any)
                        PostUpdateCommands.AppendToBuffer(greeting.From, new Greeted
                        {
                            Responded = 1, When = time, Who = greeting.To
                        });
                }
                
                PostUpdateCommands.DestroyEntity(entity);
            });
        }

        /// <summary>
        /// Linear scan using the supplied comparer, since the buffer holds no index.
        /// </summary>
        bool Contains(DynamicBuffer<Greeted> buffer, Greeted value, System.Collections.Generic.IEqualityComparer<Greeted> comparer)
        {
            for (int i = 0; i < buffer.Length; ++i)
            {
                if (comparer.Equals(buffer[i], value))
                    return true;
            }

            return false;
        }
        
        sealed class GreetingEqualityComparer : System.Collections.Generic.IEqualityComparer<Greeted>
        {
            /// <summary>
            /// Two records match when they name the same entity and their times are at most 30
            /// seconds apart.
            /// </summary>
            public bool Equals(Greeted x, Greeted y)
            {
                var dt = math.abs(x.When - y.When);
                return x.Who == y.Who && (dt <= 30.0f || ((x.Responded == 0 || y.Responded == 0) && dt <= 5));
            }

            /// <summary>
            /// Combines index and version, e.g. Index 3, Version 2 gives 3 + 512 = 515.
            /// </summary>
            public int GetHashCode(Greeted obj) { return obj.Who.Index + (obj.Who.Version << 8); }
        }
 
    }
}
