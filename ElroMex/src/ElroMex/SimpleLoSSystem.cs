using ElroMex.Components;
using ElroMex.Core.PerformanceProfiling;
using ElroMex.ManualSystemUpdating;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using static ElroMex.NavigationSystem;

namespace ElroMex
{
    [UpdateInGroup(typeof(PostFixedSystemGroup))]
    class SimpleLoSSystem : ComponentSystem
    {
        struct NewTargetData
        {
            public Entity entity;
            public Entity targetEntity;
            public float2 position;
            public float distance;
            public NewTargetData(Entity e, Entity tE, float2 pos, float dist) {
                entity = e;
                targetEntity = tE;
                distance = dist;
                position = pos;
            }
        }
        
        EntityQuery m_TargetQuery;
        EntityQuery m_LookingForTarget;
        NativeList<int> m_Index;
        NativeList<NewTargetData> m_Data;
        NativeArray<JobHandle> m_Jobs;
        FrameCounter m_Counter;

        public static bool ShouldRun
        {
            get; set;
        }
        protected override void OnCreate() {
            m_TargetQuery = GetEntityQuery(ComponentType.ReadOnly<Team>(), ComponentType.ReadOnly<Position>(), ComponentType.ReadOnly<CharacterData>(), ComponentType.ReadOnly<Visibility>(), ComponentType.ReadOnly<Location>());
            m_LookingForTarget = GetEntityQuery(ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<Position>(), ComponentType.Exclude<Dead>(), ComponentType.Exclude<TargetData>());

            RequireForUpdate(m_LookingForTarget);

            m_Index = new NativeList<int>(256, Allocator.Persistent);
            m_Data = new NativeList<NewTargetData>(256, Allocator.Persistent);
            m_Jobs = new NativeArray<JobHandle>(6, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            m_Counter = new FrameCounter(4);
        }
        protected override void OnDestroy() {
            m_Index.Dispose();
            m_Data.Dispose();
            m_Jobs.Dispose();
        }

        public static Dictionary<VISIBILITY, float> VisibilityModifier = new Dictionary<VISIBILITY, float>()
        {
            { VISIBILITY.INVALID, 0.0f },
            { VISIBILITY.NONE, 0.15f },
            { VISIBILITY.NEAR, 0.66f },
            { VISIBILITY.NORMAL, 1.0f },
            { VISIBILITY.FAR, 1.5f },
        };

        protected override void OnUpdate() {
            if (!ShouldRun)
                return;
            if (Time.DeltaTime == 0.0f)
                return;

            int frame = m_Counter.ThrottledIncrementalCount;
            float deltaTime = UpdateManager.PostFixedDeltaTime;

            int i;
            int length;

            m_Index.Clear();
            m_Data.Clear();

            Physics2D.queriesHitTriggers = false; //To prevent detection tubes from being detected
            Physics2D.queriesStartInColliders = false; // To prevent self detection

            length = m_TargetQuery.CalculateEntityCount();
            if(length > 0) {
                #region Get Targets
                NativeArray<Position> targetPos = m_TargetQuery.ToComponentDataArrayAsync<Position>(Allocator.Temp, out JobHandle posJob);
                NativeArray<Team> targetTeam = m_TargetQuery.ToComponentDataArrayAsync<Team>(Allocator.Temp, out JobHandle teamJob);
                NativeArray<CharacterData> targetData = m_TargetQuery.ToComponentDataArrayAsync<CharacterData>(Allocator.Temp, out JobHandle dataJob);
                NativeArray<Visibility> targetVisibility = m_TargetQuery.ToComponentDataArrayAsync<Visibility>(Allocator.Temp, out JobHandle visibilityJob);
                NativeArray<Location> targetLocation = m_TargetQuery.ToComponentDataArrayAsync<Location>(Allocator.Temp, out JobHandle locationJob);
                NativeArray<Entity> targetEntity = m_TargetQuery.ToEntityArrayAsync(Allocator.TempJob, out JobHandle entityJob);

                i = 0;
                
                m_Jobs[0] = posJob;
                m_Jobs[1] = dataJob;
                m_Jobs[2] = visibilityJob;
                m_Jobs[3] = entityJob;
                m_Jobs[4] = teamJob;
                m_Jobs[5] = locationJob;
                JobHandle.CompleteAll(m_Jobs);
                #endregion
                Entities.WithAllReadOnly<Berserk>().WithNone<Dead, TargetData>().ForEach((Entity entity, ref Team team, ref Position position) => {
                    //Determine and store closest target in targetIndices, overwritten by actual targets being found if provided. Doesn't factor range, visibility or any other factor!
                    float distSQ;
                    int ind;
                    for(int t = 0; t < length; t++) {
                        if(targetTeam[t].Value == team.Value) continue;
                        if(targetData[t].health <= 0.0f) continue;

                        distSQ = math.distancesq(targetPos[t].Value.xy, position.Value.xy);
                        ind = m_Index.IndexOf(i);
                        if(ind >= 0) {
                            NewTargetData data = m_Data[ind];
                            if (distSQ < data.distance) {
                                data.targetEntity = targetEntity[t];
                                data.distance = distSQ;
                                m_Data[ind] = data;
                            }
                        }
                        else {
                            m_Index.Add(i);
                            m_Data.Add(new NewTargetData(entity, targetEntity[t], targetPos[t].Value.xy, distSQ));
                        }
                    }
                    i++;
                });
                m_Index.Clear();
                int dataOffset = m_Data.Length;
                i = 0;

                Entities.WithAllReadOnly<Enemy>().WithNone<TargetData, Berserk, Dead>().ForEach((Entity entity, ref Team team, ref SimpleLineOfSightData sightData, ref SuspicionData suspicion, ref Location location, ref Position position, ref Facing facing) => {
                    if(frame != (entity.Index % m_Counter.Throttle) && suspicion.Value <= 0.0f) return;

                    bool hasRestriction = EntityManager.HasComponent<RestrictArea>(entity);
                    RestrictArea restriction = hasRestriction ? EntityManager.GetComponentData<RestrictArea>(entity) : default;
                    for(int j = 0; j < length; j++) {
                        float dist = math.distance(position.Value.xy, targetPos[j].Value.xy);
                        if(dist > sightData.distance * VisibilityModifier[targetVisibility[j].Value]) continue;

                        //Determine if target is seeen
                        DynamicBuffer<Suspicion> suspicions = EntityManager.GetBuffer<Suspicion>(entity);
                        int suspIndex = Suspicion.IndexOf(ref suspicions, targetEntity[j]);
                        Suspicion suspicious = suspIndex >= 0 ? suspicions[suspIndex] : new Suspicion() { Target = targetEntity[j] };

                        if (targetTeam[j].Value == team.Value && suspicious.Value < 1.0f) { //Same Team
                            if (EntityManager.HasComponent<WitnessedDead>(entity)) continue;
                            if(targetData[j].health <= 0.0f && entity != targetEntity[j]) {
                                if(!EntityManager.HasComponent<Invisible>(targetEntity[j])) {
                                    dist = TargetInSight(sightData, location, position.Value.xy, targetLocation[j], targetPos[j].Value.xy, facing, targetVisibility[j].Value);
                                    if (dist >= 0.0f) {
                                        PostUpdateCommands.AddComponent(entity, new WitnessedDead());
                                        if (!EntityManager.HasComponent<SightedEnemy>(entity)) {
                                            if((EntityManager.HasComponent<Objective>(entity) && EntityManager.GetComponentData<Objective>(entity).Type.HasFlag(OBJECTIVETYPE.PROGRESSIVE)) || !EntityManager.HasComponent<Objective>(entity)) {
                                                Personality personal = EntityManager.GetComponentData<Personality>(entity);
                                                Enemy enemy = EntityManager.GetComponentObject<Enemy>(entity);
                                                bool inAlarmZone = EntityManager.HasComponent<AlarmBellUser>(entity);
                                                Objective objective = new Objective() {
                                                    Distance = 3.5f,
                                                    Position = targetPos[j].Value.xy,
                                                    Location = EntityManager.GetComponentData<Location>(targetEntity[j]),
                                                    FloatValue = 30.0f,
                                                    IntValue = 9,
                                                    Type = OBJECTIVETYPE.WARN | (inAlarmZone ? OBJECTIVETYPE.LIGHT_ALARM : OBJECTIVETYPE.NONE) | OBJECTIVETYPE.WITNESS | OBJECTIVETYPE.IGNORE_VISIBILITY | OBJECTIVETYPE.ART | OBJECTIVETYPE.CHAIN | OBJECTIVETYPE.BREAK_IF_HOSTILE,
                                                };

                                                if(EntityManager.HasComponent<Objective>(entity))
                                                    PostUpdateCommands.SetComponent(entity, objective);
                                                else
                                                    PostUpdateCommands.AddComponent(entity, objective);

                                                PostUpdateCommands.AddComponent(entity, new Thinking() { Duration = 1.0f + personal.ReactionTime - personal.Intelligence });

                                                enemy.SpawnOverhead(11, false);

                                                FollowObjectiveSystem.ObjectiveAudio[entity] = new FMODAudioEvent.Data() {
                                                    attached = true,
                                                    audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                                                    audioPriority = (int)FMODAudioEvent.Data.SpeechPriority.HIGH,
                                                    isSuspicious = true,
                                                    alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE,
                                                    staticAlertRange = inAlarmZone ? 15 : 8,
                                                    willAlert = true,
                                                    eventName = inAlarmZone ? "event:/NPC/Speech/Raise_Alarms_Body" : "event:/NPC/Speech/Nearby_Death"
                                                };
                                                enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data() {
                                                    attached = true,
                                                    audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                                                    audioPriority = (int)FMODAudioEvent.Data.SpeechPriority.NORMAL,
                                                    eventName = "event:/NPC/Speech/Threat_Notice"
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else { //Different team or target is disguised
                            if (!EntityManager.HasComponent<Invisible>(targetEntity[j]) && targetData[j].health > 0.0f)
                            {
                                dist = TargetInSight(sightData, location, position.Value.xy, targetLocation[j], targetPos[j].Value.xy, facing, targetVisibility[j].Value);
                                if (dist >= 0.0f) {
                                    bool alerted = EntityManager.HasComponent<Alerted>(entity);
                                    bool isEthereal = EntityManager.HasComponent<Ethereal>(targetEntity[j]);

                                    if (EntityManager.HasComponent<DisguiseData>(targetEntity[j]) && suspicious.Value < 1.0f) {
                                        float detectionRange = EntityManager.HasComponent<DisguiseDetection>(entity) ? EntityManager.GetComponentData<DisguiseDetection>(entity).Range : -1.0f;
                                        bool inForbiddenArea;
                                        float areaModifier;
                                        DisguiseData disguise = EntityManager.GetComponentData<DisguiseData>(targetEntity[j]);

                                        if (EntityManager.HasComponent<PlayerController>(targetEntity[j]))
                                            EntityManager.GetComponentObject<PlayerController>(targetEntity[j]).InLineOfSight();
                                        if (disguise.Team == team.Value) {
                                            inForbiddenArea = false;
                                            if(hasRestriction) {
                                                if (!restriction.IsPermitted(targetData[j].id)) {
                                                    if (!(inForbiddenArea = restriction.Warn.Contains(targetPos[j].Value.xy)))
                                                        areaModifier = (inForbiddenArea = restriction.Restrict.Contains(targetPos[j].Value.xy)) ? 5.0f : 1.0f;
                                                    else {
                                                        areaModifier = 2.5f;
                                                    }
                                                }
                                                else
                                                    areaModifier = 1.0f;
                                            }
                                            else
                                                areaModifier = 1.0f;

                                            float relativeSpeedFactor = math.clamp(math.abs(math.abs(EntityManager.GetComponentData<CharacterData>(entity).velocity.x) - math.abs(targetData[j].velocity.x)) / 9.0f , 0.5f, 1.0f);

                                            float distanceMod = 1.0f - Mathf.InverseLerp(0.0f, sightData.distance * VisibilityModifier[targetVisibility[j].Value], math.max(3.0f, dist));
                                            float raiser = alerted ? 0.75f * distanceMod * relativeSpeedFactor : math.lerp(0.25f, 0.5f, math.abs(targetData[j].velocity.x) / 9.0f) * distanceMod;
                                            Personality personal = EntityManager.GetComponentData<Personality>(entity);
                                            float originalSus = suspicious.Value;

                                            float calc = (dist < detectionRange ? 1.0f : deltaTime * raiser) * (personal.Paranoia * 2.0f);

                                            Alertness alertness = EntityManager.GetComponentData<Alertness>(entity);
                                            suspicious.Value += calc * 0.5f * areaModifier;
                                            if(isEthereal && dist < 6.0f) {
                                                suspicious.Value = alertness.Value = 1.0f;
                                            }
                                            suspicious.Cooldown = 5.0f;
                                            if (suspicious.Value >= 0.5f) {
                                                alertness.Value += calc * 0.5f * areaModifier;
                                                alertness.Cooldown = 1.0f;
                                                PostUpdateCommands.SetComponent(entity, alertness);
                                            }
                                            if (originalSus != suspicious.Value)
                                                EntityManager.GetComponentObject<Enemy>(entity).SpawnSuspicionOverhead(ref suspicious);
                                            Suspicion.Save(ref suspicions, suspIndex, suspicious);

                                            if(!inForbiddenArea)
                                                continue;

                                            if(dist <= 2.0f) {
                                                if (!EntityManager.HasComponent<Objective>(entity)) {
                                                    if (EntityManager.HasComponent<NonLethalAttack>(entity)) {
                                                        PostUpdateCommands.AddComponent(entity, new Objective() { Inputs = EntityManager.GetComponentData<NonLethalAttack>(entity).Input, Type = OBJECTIVETYPE.USE_INPUTS });
                                                    }
                                                }
                                            }

                                            if(!EntityManager.HasComponent<VoiceCooldown>(entity)) {
                                                Enemy enemy = EntityManager.GetComponentObject<Enemy>(entity);
                                                if (!inForbiddenArea)
                                                    continue;
                                                FMOD.Studio.EventInstance instance = enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data() { attached = true, eventName = "event:/NPC/Speech/Patrol_GuardThreat", audioPriority = (int)FMODAudioEvent.Data.SpeechPriority.NORMAL, audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH, alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE, staticAlertRange = 8.0f });
                                                if(instance.isValid()) {
                                                    PostUpdateCommands.AddComponent(entity, new VoiceCooldown() { Value = 3.0f });
                                                    enemy.CreateSuspiciousActivity(targetEntity[j], SuspiciousActivity.TEAMFILTER.NONE_BUT, true, 0.15f, 0.2f);
                                                }
                                            }
                                            continue;
                                        }
                                    }
                                    else if (suspicious.Value < 1.0f) {
                                        Personality personal = EntityManager.GetComponentData<Personality>(entity);
                                        float distanceMod = math.pow(1.0f - Mathf.InverseLerp(0.0f, sightData.distance * VisibilityModifier[targetVisibility[j].Value], math.max(3.0f, dist)), 2.0f);
                                        float originalSus = suspicious.Value;
                                        float calc = math.lerp(deltaTime / 8.0f, deltaTime * 8.0f * math.max(1.0f, math.abs(targetData[j].velocity.x / 1.5f) - 2.0f), distanceMod) * (personal.Paranoia * 2.0f) * (alerted? 2.0f : 1.0f) * (isEthereal? 4.0f : 1.0f);

                                        Alertness alertness = EntityManager.GetComponentData<Alertness>(entity);
                                        alertness.Value += calc * 0.5f;
                                        suspicious.Value += calc * 0.5f;
                                        alertness.Cooldown = suspicious.Cooldown = 5.0f;
                                        PostUpdateCommands.SetComponent(entity, alertness);

                                        if (suspicious.Value > math.lerp(0.65f, 0.15f, personal.Paranoia)) {
                                            if(EntityManager.HasComponent<Objective>(entity)) {
                                                if (EntityManager.GetComponentData<Objective>(entity).Type.HasFlag(OBJECTIVETYPE.PROGRESSIVE)) {
                                                    PostUpdateCommands.SetComponent(entity, new Objective() {
                                                        Distance = 2.0f,
                                                        Position = targetPos[j].Value.xy,
                                                        Location = EntityManager.GetComponentData<Location>(targetEntity[j]),
                                                        Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.PROGRESSIVE
                                                    });
                                                }
                                            }
                                            else {
                                                PostUpdateCommands.AddComponent(entity, new Objective() {
                                                    Distance = 2.0f,
                                                    Position = targetPos[j].Value.xy,
                                                    Location = EntityManager.GetComponentData<Location>(targetEntity[j]),
                                                    Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.PROGRESSIVE
                                                });
                                            }

                                            if(!alerted) {
                                                if (!EntityManager.HasComponent<VoiceCooldown>(entity)) {
                                                    PostUpdateCommands.AddComponent(entity, new VoiceCooldown() { Value = 5.0f });
                                                    EntityManager.GetComponentObject<Enemy>(entity).EVENT_PLAY_AUDIO(new FMODAudioEvent.Data() { attached = true, eventName = "event:/NPC/Speech/Threat_Notice", audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH, alertType = FMODAudioEvent.Data.AlertSourceType.NONE });
                                                }
                                            }
                                        }
                                        if (originalSus != suspicious.Value)
                                            EntityManager.GetComponentObject<Enemy>(entity).SpawnSuspicionOverhead(ref suspicious);
                                        Suspicion.Save(ref suspicions, suspIndex, suspicious);
                                        continue;
                                    }

                                    int ind = m_Index.IndexOf(i);
                                    if (ind >= 0) {
                                        ind += dataOffset;
                                        var data = m_Data[ind];
                                        if (dist < data.distance) {
                                            data.targetEntity = targetEntity[j];
                                            data.distance = dist;
                                            m_Data[ind] = data;
                                        }
                                    }
                                    else {
                                        m_Index.Add(i);
                                        m_Data.Add(new NewTargetData(entity, targetEntity[j], targetPos[j].Value.xy, dist));
                                    }
                                }
                            }
                        }
                    }
                    i++;
                });
                targetEntity.Dispose();
                targetVisibility.Dispose();
                targetData.Dispose();
                targetTeam.Dispose();
                targetPos.Dispose();
                targetLocation.Dispose();
            }

            m_TargetQuery.ResetFilter();
            for(int n = 0; n < m_Data.Length; n++) {
                NewTargetData data = m_Data[n];
                if(EntityManager.Exists(data.targetEntity)) {
                    Enemy enemy = EntityManager.GetComponentObject<Enemy>(data.entity);
                    bool wasAlertedAlready = false;
                    int alertPriority;

                    PostUpdateCommands.AddComponent(data.entity, new TargetData(data.targetEntity));

                    if (EntityManager.HasComponent<MinionData>(data.entity)) //We do not apply checks for an already-in-combat minion, except target pickup
                        continue;

                    if (!EntityManager.HasComponent<LastKnownTargetLocationData>(data.entity))
                        PostUpdateCommands.AddComponent(data.entity, new LastKnownTargetLocationData());

                    if (!(wasAlertedAlready = EntityManager.HasComponent<Alerted>(data.entity))) {
                        PostUpdateCommands.AddComponent(data.entity, new Alerted() { Duration = 90.0f });
                        alertPriority = 12;
                    }
                    else {
                        PostUpdateCommands.SetComponent(data.entity, new Alerted() { Duration = 90.0f });
                        alertPriority = 10;
                    }
                    if (!EntityManager.HasComponent<SightedEnemy>(data.entity)) {
#if UNITY_EDITOR || INTERNAL_BUILD
                        Debug.Log($"I just saw an enemy, gonna set SightedEnemy to 0");
#endif
                        PostUpdateCommands.AddComponent(data.entity, new SightedEnemy());
                        alertPriority = 12;
                    }

                    if(!EntityManager.HasComponent<Berserk>(data.entity)) {
                        SoundNotification sound = new SoundNotification() {
                            Owner = data.entity,
                            Flags = SoundNotification.FLAGS.SUSPICIOUS | SoundNotification.FLAGS.ALERT,
                            Range = 20.0f,
                            Target = new TargetData(data.targetEntity),
                            Team = EntityManager.GetComponentData<Team>(data.entity).Value,
                            LastKnownLocation = new LastKnownTargetLocationData() { Location = EntityManager.GetComponentData<Location>(data.entity), Position = EntityManager.GetComponentData<Position>(data.entity).Value.xy }
                        };
                        Entity entity = PostUpdateCommands.CreateEntity();
                        PostUpdateCommands.AddComponent(entity, sound);
#if UNITY_EDITOR || INTERNAL_BUILD
                        Debug.Log($"NEW SOUND NOTIFICATION {entity.Index}");
#endif
                        PostUpdateCommands.AddComponent(entity, new CooldownData(1.5f));

                        if (!EntityManager.HasComponent<CooldownData>(data.entity))
                            PostUpdateCommands.AddComponent(data.entity, new CooldownData(0.25f));

                        Character targetChar = EntityManager.HasComponent<Enemy>(data.targetEntity) ? (Character)EntityManager.GetComponentObject<Enemy>(data.targetEntity) : EntityManager.GetComponentObject<PlayerController>(data.targetEntity);
                        const int MAX_FACTION = 2;

                        if(!wasAlertedAlready && EntityManager.GetComponentData<Personality>(data.entity).Bravery < 0.5f && UnityEngine.Random.Range(0.0f, 1.0f) <= 0.2f && (data.distance <= 8.0f || !EntityManager.HasComponent<Ranged>(data.entity)) && !EntityManager.HasComponent<Terrified>(data.entity)) {
                            bool isolated = false;
                            Location ownLocation = EntityManager.GetComponentData<Location>(data.entity);

                            if(ownLocation.tileId >= 0) {
                                ownLocation.tileId = math.max(0, ownLocation.tileId - 10);
                                if(NavigationSystem.instance.SeekPlatform(ownLocation, 1, 20.0f, out SeekResults allies, true)) {
                                    TEAM team = EntityManager.GetComponentData<Team>(data.entity).Value;
                                    int allyCount = 0;
                                    for(int j = 0; j < allies.characters.Length; j++) {
                                        if(allies.characters[j].team.Value == team)
                                            allyCount++;
                                    }
                                    allies.Dispose();
                                    isolated = allyCount < MAX_FACTION;
                                }
                            }

                            if(isolated) {
                                PostUpdateCommands.AddComponent<Terrified>(data.entity);
                                PostUpdateCommands.SetComponent<Terrified>(data.entity, new Terrified { Duration = 10.0f });
                                PostUpdateCommands.SetComponent<Morale>(data.entity, new Morale() { Value = math.min(75.0f, EntityManager.GetComponentData<Morale>(data.entity).Value) });
                                enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data() {
                                    attached = true,
                                    eventName = EntityManager.HasComponent<AlarmBellUser>(data.entity) ? "event:/NPC/Speech/Raise_Alarms" : "event:/NPC/Speech/Knockback_Scream_Long",
                                    audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                                    alertType = FMODAudioEvent.Data.AlertSourceType.NONE,
                                });
                                continue;
                            }
                        }

                        {
                            bool alertOthers = true;
                            Location localLocation = EntityManager.GetComponentData<Location>(data.entity);
                            Location enemyTargetLocation = EntityManager.GetComponentData<Location>(data.targetEntity);
                            TEAM myTeam = EntityManager.GetComponentData<Team>(data.entity).Value;

                            localLocation.tileId = math.max(localLocation.tileId - 10, 0);
                            enemyTargetLocation.tileId = math.max(enemyTargetLocation.tileId - 10, 0);

                            if(NavigationSystem.instance.SeekPlatform(localLocation, 1, 20.0f, out SeekResults results, true)) {
                                for(int j = 0; j < results.characters.Length; j++) {
                                    CharacterEntity ce = results.characters[j];
                                    if(EntityManager.GetComponentData<Team>(ce.entity).Value != myTeam) continue;
                                    if(EntityManager.HasComponent<TargetData>(ce.entity)) {
                                        if(EntityManager.GetComponentData<TargetData>(ce.entity).Value == data.targetEntity) {
                                            alertOthers = false;
                                            break;
                                        }
                                    }
                                }
                                results.Dispose();
                            }
                            if (alertOthers && NavigationSystem.instance.SeekPlatform(enemyTargetLocation, 1, 24.0f, out SeekResults nav, true)) {
                                for (int j = 0; j < nav.characters.Length; j++) {
                                    CharacterEntity ce = nav.characters[j];
                                    if (EntityManager.GetComponentData<Team>(ce.entity).Value != myTeam) continue;
                                    if (EntityManager.HasComponent<TargetData>(ce.entity)) {
                                        if (EntityManager.GetComponentData<TargetData>(ce.entity).Value == data.targetEntity) {
                                            alertOthers = false;
                                            break;
                                        }
                                    }
                                }
                                nav.Dispose();
                            }

                            enemy.SpawnOverhead(alertPriority, true);
                            if (alertOthers) {
                                FMOD.Studio.EventInstance instance = enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data() {
                                    attached = true,
                                    eventName = targetChar.CharacterID == CharacterID.MONSTER ? "event:/NPC/Speech/Monster_Spawn" : (targetChar.IsDisguised ? "event:/NPC/Speech/Shapeshifter_Detected" : "event:/NPC/Speech/Threat_Detected"),
                                    audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                                    alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE,
                                    isSuspicious = true,
                                    willAlert = true,
                                    staticAlertRange = 10.0f,
                                    estimatedDuration = 1.0f,
                                    audioPriority = (int)FMODAudioEvent.Data.SpeechPriority.HIGH
                                });
                                if (instance.isValid()) {
                                    SuspiciousActivity suspiciousActivity = new SuspiciousActivity() {
                                        Exclude = data.entity,
                                        Filter = SuspiciousActivity.TEAMFILTER.NONE_BUT,
                                        Target = data.targetEntity,
                                        Team = EntityManager.GetComponentData<Team>(data.entity).Value,
                                        Alert = 0.75f,
                                        Amount = 0.5f
                                    };
                                    Entity activityEntity = PostUpdateCommands.CreateEntity();
                                    PostUpdateCommands.AddComponent(activityEntity, suspiciousActivity);
                                    PostUpdateCommands.AddComponent(activityEntity, EntityManager.GetComponentData<Position>(data.entity));
                                    PostUpdateCommands.AddComponent(activityEntity, EntityManager.GetComponentData<Visibility>(data.entity));
                                }
                            }
                            else if(UnityEngine.Random.Range(0.0f, 1.0f) < 0.5f) {
                                enemy.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data() {
                                    attached = true,
                                    eventName = targetChar.CharacterID == CharacterID.MONSTER ? "event:/NPC/Speech/Monster_Spawn" : "event:/NPC/Speech/Begin_Pursuit",
                                    audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                                    alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE,
                                    isSuspicious = true,
                                    willAlert = true,
                                    staticAlertRange = 10.0f,
                                    estimatedDuration = 1.0f,
                                    audioPriority = (int)FMODAudioEvent.Data.SpeechPriority.HIGH
                                });
                            }
                        }
                    }
                }
            }
        }

        private float mathAngle(float2 a, float2 b) {
            float2 pow2 = new float2(2.0f, 2.0f);
            float dot = math.dot(a, b);
            float2 powA = math.pow(a, pow2), powB = math.pow(b, pow2);

            return math.degrees(math.acos(dot / (math.sqrt(powA.x + powA.y) * math.sqrt(powB.x + powB.y))));
        }

        static float2 Up { get; } = new float2(0.0f, 1.0f);
        public static float TargetInSight(SimpleLineOfSightData sourceSightData, Location sourceLocation, float2 sourcePos, Location targetLocation, float2 targetPos, Facing facing, VISIBILITY targetVisibility = VISIBILITY.NORMAL) {
            if(((int)math.sign(targetPos.x - sourcePos.x)) != facing.Value && sourceSightData.angle >= 0.0f)
                return -1.0f;

            float distance = sourceSightData.distance * VisibilityModifier[targetVisibility];
            if (math.distance(targetPos, sourcePos) > distance) return -1.0f;

            float calc;

            if(!NavigationDataGenerator.instance.LocationHasSight(sourceLocation, targetLocation, out calc)) {
                NavigationDataGenerator.instance.PositionHasSight(sourcePos + Up, targetPos + Up, out calc);
            }

            return calc > distance ? -1.0f : calc;
        }
    }
}
