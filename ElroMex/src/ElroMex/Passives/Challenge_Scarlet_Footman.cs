/*
 * Turns the player into a footman commander with an escort of summoned minions. Apply puts the
 * player on the neutral team, swaps in the footman loadout, a cloned palette and fixed health and
 * armor, summons shield footmen and archers, and replaces every ability slot with six order
 * commands. Orders arrive through OnCustomAbilityCast and either edit minion entity data directly
 * or set locals (followMode, volleyOrderActive) that two coroutines read every tick:
 * FollowPlayerRoutine keeps minions in formation and GuardRoutine relays guarding and volleys. The
 * local rageProgress, shared by all closures, scales damage, knockback, attack speed, battle cries
 * and a red palette tint. Init must run before Apply, because Apply reads the fields Init fills.
 */
using System.Collections;
using Unity.Mathematics;
using UnityEngine;
using Unity.Entities;
using Unity.Collections;
using ElroMex.Components;

namespace ElroMex.Passives
{
    /// <summary>
    /// Assets come from PassiveData.ObjectParameters in a fixed order, indexes 0 to 6, so the data
    /// asset must list them in exactly that order or the casts in Init throw.
    /// </summary>
    public struct Challenge_Scarlet_Footman : IPassiveAbility
    {
        LoadoutData m_Loadout;
        /// <summary>
        /// Holds a copy of the palette whose texture is also copied, so tinting pixels during rage
        /// changes only this player's colors and not the shared asset.
        /// </summary>
        SpritePalette m_Palette;
        GameObject m_Shield;
        AbilityData m_Rally;
        GameObject m_FootmanShield;
        GameObject m_Archer;
        AnimationClip m_DodgeAnimation;

        /// <summary>
        /// Hash of the passive's name, used as the key for this passive's attack-strength
        /// multiplier, which OnLateUpdate sets again every frame.
        /// </summary>
        int m_ID;

        public void Init(PassiveData data)
        {
            m_Loadout = (LoadoutData)data.ObjectParameters[0];
            m_Palette = Object.Instantiate((SpritePalette)data.ObjectParameters[1]);
            // The texture is cloned after the palette, so the clone's Texture reference is
            // replaced rather than the original asset's.
            m_Palette.Texture = Object.Instantiate(m_Palette.Texture);
            m_Shield = (GameObject)data.ObjectParameters[2];
            m_Rally = (AbilityData)data.ObjectParameters[3];
            m_FootmanShield = (GameObject)data.ObjectParameters[4];
            m_Archer = (GameObject)data.ObjectParameters[5];
            m_DodgeAnimation = (AnimationClip)data.ObjectParameters[6];

            m_ID = Animator.StringToHash("Challenge_Scarlet_Footman");
        }

        /// <summary>
        /// Builds a throwaway ability asset for one command: zero AP cost, ground only, cast
        /// through the hooked custom-ability event, with CastValue pointing back at itself. Its
        /// name is the key that the OnCustomAbilityCast switch matches on, so the strings passed in
        /// Bind must match the case labels exactly.
        /// </summary>
        static AbilityData Simulated_ExecutCommand(string commandName, AnimationClip animation)
        {
            var ability = ScriptableObject.CreateInstance<AbilityData>();
            ability.name = ability.DisplayName = commandName;
            ability.APCost = 0;
            ability.CastConditions = AbilityData.CONDITIONS.GROUND_ONLY;
            ability.CastMethod = "EVENT_CUSTOM_ABILITY_HOOKED";
            ability.CastValue = ability;
            ability.Animation = animation;
            return ability;
        }

        public void Apply(Character character)
        {
            // An explicit cast, so applying this passive to a character that is not a
            // PlayerController throws InvalidCastException.
            var player = (PlayerController)character;
            // Rage level in the range 0 to 1, where 0 means not raging. It is captured by every
            // lambda and local function below, so they all see the same value.
            float rageProgress = 0f;

            player.gameObject.layer = (int)ElroMex.Layer.Neutral;
            player.EVENT_SET_TEAM(0);
            player.GetComponent<HitboxManager>().EnableCollisions(TEAM.NEUTRAL);
            player.CreateObject(m_Shield, player.SpriteTransform).name = "Shield";

            // Both loadout slots get the same kit, so switching loadouts keeps the footman
            // moveset. The refresh and SetLoadout calls come after ChangeCharacterID.
            player.m_Loadouts[0] = player.m_Loadouts[1] = m_Loadout;
            player.ChangeCharacterID(CharacterID.FOOTMAN);
            player.RefreshLoadouts();
            player.SetLoadout(0, true);
            player.SetPalette(m_Palette);

            // Adds knockback and damage that grow with rage. With facing 1 and rage 0.5, force
            // gains (+250, -125) and damage is multiplied by 3. At rage 0 damage is still doubled
            // and force is unchanged.
            player.Hooks.OnAttack += (ref HitboxFeeder.ContactData data, ref HitboxManager.AttackFlag flags) =>
            {
                data.Force += new Vector2(player.Facing.Value * 500f * rageProgress, -250f * rageProgress);
                data.Damage *= math.lerp(2f, 4f, rageProgress);
            };

            player.CanStalk = true;
            player.VolatileArmor = 0;
            player.m_MaxArmor = 200;
            // Armor is refilled after the maximum is raised, and ReseedLifebar runs only after
            // health and max health are both set.
            player.Armor = player.m_MaxArmor;
            player.Health = player.MaxHealth = 250f;
            player.ReseedLifebar();
            
            player.Summon(m_FootmanShield, 3, 2f);
            player.Summon(m_Archer, 3, 2f);
            
            // Battle barks on hits. The early return passes a hit only when a 0..1 roll is at most
            // rageProgress*2. At rage 0.25 that is about half the hits, from rage 0.5 upward
            // almost every hit, and at rage 0 almost none.
            player.Hooks.OnAttackHit += (victim) =>
            {
                if (victim == null || UnityEngine.Random.Range(0f, 1f) > rageProgress * 2f)
                    return;

                bool isBreakable = victim is Breakable;
                // About one roll in three counts as important. Breakable victims pass only on an
                // important roll, which also picks the battle-scream event at priority 3.
                bool isImportant = UnityEngine.Random.Range(0f, 1f) > 0.66f;

                if (isBreakable && !isImportant)
                    return;

                player.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data()
                {
                    attached = true,
                    alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE,
                    audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                    audioPriority = isImportant ? 3 : 1,
                    isSuspicious = true,
                    willAlert = true,
                    staticAlertRange = 12f,
                    eventName = isImportant ? "event:/NPC/Speech/Monster_BattleScream" : (victim.CharacterID == CharacterID.MONSTER || victim.CharacterID == CharacterID.FOOTMAN ? "event:/NPC/Speech/Monster_Damage_Dealt" : "event:/NPC/Speech/Damage_Dealt"),
                });
                // The low-health condition flag is added only when the victim's health fraction is
                // below 0.66 and a second roll is above 0.33. Otherwise 0 is ORed in and only the
                // two line-of-sight flags remain.
                player.CastMoraleEvent(5f, ElroMex.Components.MoraleEvent.CONDITION.NEED_LOS | ElroMex.Components.MoraleEvent.CONDITION.DIRECT_LOS_TO_SOURCE | (victim.Health / victim.MaxHealth < 0.66f && UnityEngine.Random.Range(0f, 1f) > 0.33f ? ElroMex.Components.MoraleEvent.CONDITION.BELOW_33_PERCENT_HEALTH : 0), 20f);
            };

            // Clips are copied into locals because lambdas and local functions inside a struct
            // cannot reach instance fields through this. Bind needs them after Apply returns.
            var clip = m_Rally.Animation;
            var dodgeClip = m_DodgeAnimation;

            // Re-running Bind on every OnBindAbilities keeps the command set in place whenever the
            // game rebinds abilities. The direct call installs the commands now.
            player.Hooks.OnBindAbilities += Bind;
            Bind();

            // followMode 1 makes FollowPlayerRoutine issue formation objectives, and 0 stops it.
            // guardOrderActive is written only by FollowPlayerRoutine. volleyOrderActive is a
            // one-shot flag that GuardRoutine clears after use.
            int followMode = 1;
            bool guardOrderActive = false;
            bool volleyOrderActive = false;

            // Both coroutines keep running only while the minion list is non-null and non-empty,
            // so they stop once every summon is gone.
            player.StartCoroutine(FollowPlayerRoutine());
            player.StartCoroutine(GuardRoutine());

            player.GetEntity(out var playerEntity, out var playerEntityManager);

            player.Hooks.OnCustomAbilityCast += (ability) =>
            {
                switch(ability.name)
                {
                    // Removing SearchPlan makes minions drop their current search so the new order
                    // takes over. Each minion then draws its own aggression between 0.4 and 0.6.
                    case "Follow Me":
                        for(int i = 0; i < player.Minions.Count; i++)
                        {
                            player.Minions[i].Character.RemoveEntityData<SearchPlan>();
                        }
                        
                        SetPersonalityAggressionRandom(0.4f, 0.6f);
                        followMode = 1;
                        return;
                    case "Hold Position":
                        for(int i = 0; i < player.Minions.Count; i++)
                        {
                            player.Minions[i].Character.RemoveEntityData<SearchPlan>();
                        }

                        SetPersonalityAggressionRandom(0.25f, 0.5f);
                        // With followMode 0, FollowPlayerRoutine stops sending objectives and
                        // guard propagation, so minions stay at their last formation target.
                        followMode = 0;
                        return;
                    case "Charge":
                        var location = player.GetEntityData<ElroMex.Components.Location>();
                        
                        // Following is turned off even when the seek below fails, so a failed
                        // Charge leaves the minions holding position.
                        followMode = 0;

                        // The seek looks up to 20 ahead in the facing direction. It is tried only
                        // when both navigation singletons exist and the player's location has
                        // valid platform and tile ids.
                        if(NavigationSystem.instance != null && NavigationDataGenerator.instance != null && location.platformId >= 0 && location.tileId >= 0 && NavigationSystem.instance.SeekPlatform(location, player.Facing.Value, 20f, out var result))
                        {
                            var objective = new Objective()
                            {
                                Location = result.destination,
                                Position = NavigationDataGenerator.instance.GetTile(result.destination).point,
                                Distance = 4f,
                                Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.RUN | OBJECTIVETYPE.SEARCH_AREA | OBJECTIVETYPE.BREAK_IF_TERRIFIED
                            };

                            // Disposed once its destination and tile point have been copied into
                            // the objective.
                            result.Dispose();
                            SetPersonalityAggressionRandom(0.5f, 0.8f);
                            // Each minion of the matching type receives the objective only after
                            // its own reaction time, through CharacterToBeOrdered.
                            CharacterToBeOrdered(CharacterID.ARCHER, objective);
                            CharacterToBeOrdered(CharacterID.FOOTMAN, objective);
                        }

                        break;
                    case "Watch Out":
                        CharacterToBeOrdered(CharacterID.ARCHER, new Objective() { Inputs = INPUTFLAG.DODGE, Type = OBJECTIVETYPE.USE_INPUTS });
                        CharacterToBeOrdered(CharacterID.FOOTMAN, new Objective() { Inputs = INPUTFLAG.DODGE, Type = OBJECTIVETYPE.USE_INPUTS });
                        break;
                    case "Flee":
                        for (int i = 0; i < player.Minions.Count; i++)
                        {
                            // Shuffle is turned off before the minions are made to flee.
                            player.Minions[i].Character.Shuffle = false;
                            player.Minions[i].Character.RemoveEntityData<SearchPlan>();
                        }

                        SetPersonalityAggressionRandom(0.125f, 0.33f);

                        for (int i = 0; i < player.Minions.Count; i++)
                        {
                            player.Minions[i].Character.Shuffle = false;
                            // Morale drops to 50 and Terrified lasts 15. Terrified minions are
                            // skipped by FollowPlayerRoutine, and the Objective types used here
                            // break off while terrified.
                            player.Minions[i].Character.UpdateEntityData(new Morale { Value = 50f });
                            player.Minions[i].Character.UpdateEntityData(new Terrified { Duration = 15f });
                            player.Minions[i].Character.GetEntity(out var entity, out var entityManager);
                            // The overhead marker stays up until the minion dies or loses
                            // Terrified.
                            player.Minions[i].Character.SpawnOverhead(13, true, new WaitWhile(() => !entityManager.HasComponent<Dead>(entity) && entityManager.HasComponent<Terrified>(entity)));
                        }
                        break;
                    case "Volley Fire":
                        // GuardRoutine consumes this flag on its next frame.
                        volleyOrderActive = true;
                        break;
                }
            };

            // OnLateUpdate does its per-state work only when the animator state differs from the
            // last one seen. The starting value of 0 makes the first real state count as a change.
            int currentAnimState = 0;
            var paletteTex = m_Palette.Texture;
            // The untinted colors of palette pixels 8, 9 and 10 in row 0 are saved before any rage
            // tint, so ActivateRageMode can restore them exactly.
            var baseColorA = m_Palette.Texture.GetPixel(8, 0);
            var baseColorB = m_Palette.Texture.GetPixel(9, 0);
            var baseColorC = m_Palette.Texture.GetPixel(10, 0);
            // A local copy of m_ID, for the same struct-capture reason as the clips.
            int id = m_ID;

            player.Hooks.OnLateUpdate += () =>
            {
                // Runs every frame, before the state-change check, so attack strength follows rage
                // smoothly from 1 to 3.
                player.Stats.AttackStrengthBonus.SetMultiplier(id, math.lerp(1, 3, rageProgress));

                var animState = player.Animator.GetInteger(Character.Property.Integer.CurrentState);

                if(animState == currentAnimState)
                    return;

                // Speed is reset to 1 first, so any state that is neither attacking nor dodge
                // loses earlier rage speed. At rage 0.5, attacks play at 1.175 and dodges at
                // 1.125.
                player.PlaybackSpeed = 1f;

                for(int i = 0; i < Character.State.Attacking.Length; i++)
                {
                    if(animState == Character.State.Attacking[i])
                    {
                        player.PlaybackSpeed = math.lerp(1.1f, 1.25f, rageProgress);
                        break;
                    }
                }

                if(animState == Character.State.Dodge)
                {
                    player.PlaybackSpeed = math.lerp(1f, 1.25f, rageProgress);
                }

                currentAnimState = animState;

                // On Intro or Outro, any pending Loadout trigger is cleared and Special 1 is
                // forced. Update(0) applies the new state at once without advancing time.
                if(animState == Character.State.Intro || animState == Character.State.Outro)
                {
                    player.Animator.ResetTrigger(Character.Property.Event.Loadout);
                    player.Animator.Play("Specials.Special 1");
                    player.Animator.Update(0f);

                    var result = player.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data()
                    {
                        attached = true,
                        eventName = "event:/NPC/Speech/Monster_BattleScream",
                        audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                        alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE,
                        audioPriority = 15,
                        staticAlertRange = 20f,
                        isSuspicious = true,
                        willAlert = true,
                    });

                    // The morale event is cast only when the scream actually produced a valid
                    // audio instance.
                    if(result.isValid())
                    {
                        player.CastMoraleEvent(100f, MoraleEvent.CONDITION.NEED_LOS | MoraleEvent.CONDITION.SHARE_TEAM, 25f);
                    }

                    // A new rage run starts only when rageProgress is exactly 0, so a second intro
                    // during rage does not start a parallel coroutine.
                    if(rageProgress == 0f)
                        player.StartCoroutine(ActivateRageMode());
                }
            };

            // Rage runs in three phases. First it ramps rageProgress from 0 to 1 over about half a
            // second, tinting the three palette pixels up to 30 percent toward red. Then it holds
            // at 1 for one frame. After that it follows CurrentXP against m_XpToTransform while
            // draining XP at 50 per second, so 100 XP lasts about two seconds. Finally it restores
            // the base colors and sets rage back to 0.
            IEnumerator ActivateRageMode()
            {
                float time = 0f;

                // Time advances at twice the frame time, so the loop ends after roughly 0.5
                // seconds of frames.
                while((time += Time.deltaTime * 2f) < 1f)
                {
                    paletteTex.SetPixel(8, 0, Color.Lerp(baseColorA, Color.red, time * 0.3f));
                    paletteTex.SetPixel(9, 0, Color.Lerp(baseColorB, Color.red, time * 0.3f));
                    paletteTex.SetPixel(10, 0, Color.Lerp(baseColorC, Color.red, time * 0.3f));
                    paletteTex.Apply();

                    rageProgress = time;

                    yield return null;
                }

                // The loop exits before drawing time 1, so the full 30 percent tint is set
                // explicitly here.
                paletteTex.SetPixel(8, 0, Color.Lerp(baseColorA, Color.red, 0.3f));
                paletteTex.SetPixel(9, 0, Color.Lerp(baseColorB, Color.red, 0.3f));
                paletteTex.SetPixel(10, 0, Color.Lerp(baseColorC, Color.red, 0.3f));
                paletteTex.Apply();

                rageProgress = 1f;

                yield return null;

                // If CurrentXP is already 0 or below, this loop is skipped and rage ends right
                // after the ramp.
                while(player.CurrentXP > 0)
                {
                    rageProgress = math.clamp(player.CurrentXP / player.m_XpToTransform, 0f, 1f);

                    float progress = rageProgress;
                    
                    paletteTex.SetPixel(8, 0, Color.Lerp(baseColorA, Color.red, progress * 0.3f));
                    paletteTex.SetPixel(9, 0, Color.Lerp(baseColorB, Color.red, progress * 0.3f));
                    paletteTex.SetPixel(10, 0, Color.Lerp(baseColorC, Color.red, progress * 0.3f));
                    paletteTex.Apply();
                    
                    yield return null;

                    // XP is drained after the yield, so each frame's tint reflects the XP that was
                    // present before that frame's drain.
                    player.CurrentXP -= Time.deltaTime * 50f;
                }

                paletteTex.SetPixel(8, 0, baseColorA);
                paletteTex.SetPixel(9, 0, baseColorB);
                paletteTex.SetPixel(10, 0, baseColorC);
                paletteTex.Apply();

                rageProgress = 0f;
            }

            // Each minion gets its own random aggression in [min, max]. The Personality component
            // is read, changed and written back, so its other fields keep their values.
            void SetPersonalityAggressionRandom(float min, float max)
            {
                for (int i = 0; i < player.Minions.Count; i++)
                {
                    var p = player.Minions[i].Character.GetEntityData<Personality>();
                    p.Aggression = UnityEngine.Random.Range(min, max);
                    player.Minions[i].Character.UpdateEntityData(p);
                }
            }
            
            // Starts a delayed order coroutine on each minion whose CharacterID matches type, and
            // returns at once when there is no minion list.
            void CharacterToBeOrdered(CharacterID type, Objective objective)
            {
                if(player.Minions == null)
                    return;

                for (int i = 0; i < player.Minions.Count; i++)
                {
                    if (player.Minions[i].Character.CharacterID != type)
                        continue;

                    player.Minions[i].Character.StartCoroutine(CharacterToBeOrderedRoutine(player.Minions[i].Character));
                }

                // Waits at least one frame, then until the minion's ReactionTime has elapsed,
                // before writing the objective. A reaction time of 0.3 at 60 fps takes about 18
                // frames.
                IEnumerator CharacterToBeOrderedRoutine(Character characterToBeOrdered)
                {
                    float time = characterToBeOrdered.GetEntityData<Personality>().ReactionTime;

                    do
                    {
                        yield return null;
                    }
                    while((time -= Time.deltaTime) > 0f);
                    
                    characterToBeOrdered.UpdateEntityData(objective);
                }
            }

            // Runs once per physics step after the navigation system exists. Each step, it gives
            // every non-terrified minion a GOTO objective beside a delayed snapshot of the player,
            // and it sets guardOrderActive.
            IEnumerator FollowPlayerRoutine()
            {
                var fixedWait = new WaitForFixedUpdate();

                while (NavigationSystem.instance == null)
                {
                    yield return null;
                }
                
                while (player.Minions != null && player.Minions.Count > 0)
                {
                    yield return fixedWait;

                    // Cleared on every step and set again only while following with a valid
                    // location, so Hold Position, Charge or an invalid tile stops footmen from
                    // being forced to guard.
                    guardOrderActive = false;
                    
                    if(followMode != 0)
                    {
                        var location = player.GetEntityData<ElroMex.Components.Location>();

                        if(location.tileId >= 0 && location.platformId >= 0)
                        {
                            // The seek runs 5 behind the player (negative facing). It is used here
                            // only for maxTileID, which bounds the formation tile indexes below.
                            NavigationSystem.instance.SeekPlatform(location, -player.Facing.Value, 5f, out var seekResult, false, false);
                            
                            var buffer = player.GetEntityBuffer<History>();

                            int footmanEven = 0, archerEven = 0;
                            guardOrderActive = player.IsGuarding;

                            for (int i = 0; i < player.Minions.Count; i++)
                            {
                                Character.Minion minion = player.Minions[i];

                                if (minion.Character.HasEntityData<Terrified>())
                                    continue;

                                // Uses the player's recorded history from ReactionTime ago, so
                                // each minion reacts to where the player was and which way they
                                // faced, not to the current frame.
                                var looker = History.Get(ref buffer, minion.Character.GetEntityData<Personality>().ReactionTime);
                                int looksAtFacingValue = looker.Facing.Value;
                                float2 playerPos = looker.Position;
                                float2 offsetPos = float2.zero;

                                if(minion.Character.CharacterID == CharacterID.FOOTMAN)
                                {
                                    // The n-th footman's Footing is clamp((n-1)*2, -1.5, 1.5), so
                                    // n=0 gives -1.5, n=1 gives 0, and n=2 or more gives 1.5. The
                                    // sorting order then becomes 9, 7 and 5 respectively.
                                    minion.Character.Footing = math.clamp((footmanEven - 1) * 2, -1.5f, 1.5f);
                                    minion.Character.SortingOrder = 7 - (int)math.round(math.clamp(minion.Character.Footing * 2f, -2f, 2f));
                                    footmanEven++;
                                    // Footmen target one unit and one tile behind the snapshot
                                    // position, relative to its facing.
                                    minion.Character.UpdateEntityData(new Objective
                                    {
                                        Distance = 2f,
                                        Duration = 120f,
                                        Location = new ElroMex.Components.Location(location.platformId, math.clamp(location.tileId - looksAtFacingValue, 0, seekResult.maxTileID)),
                                        Position = offsetPos = playerPos - new float2(looksAtFacingValue, 0),
                                        Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.WAIT_FOR_DURATION | OBJECTIVETYPE.BREAK_IF_TERRIFIED,
                                    });
                                }
                                else if(minion.Character.CharacterID == CharacterID.ARCHER && player.IsGuarding)
                                {
                                    // While the player guards, archers take slots three units
                                    // behind and start shuffling once they are within 3 of their
                                    // slot.
                                    minion.Character.Footing = math.clamp((archerEven - 1) * 2, -1.5f, 1.5f);
                                    minion.Character.SortingOrder = 7 - (int)math.round(math.clamp(minion.Character.Footing * 2f, -2f, 2f));
                                    archerEven++;
                                    minion.Character.UpdateEntityData(new Objective
                                    {
                                        Distance = 2f,
                                        Duration = 120f,
                                        Location = new ElroMex.Components.Location(location.platformId, math.clamp(location.tileId - looksAtFacingValue * 3, 0, seekResult.maxTileID)),
                                        Position = offsetPos = playerPos - new float2(looksAtFacingValue * 3, 0),
                                        Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.WAIT_FOR_DURATION | OBJECTIVETYPE.BREAK_IF_TERRIFIED,
                                    });

                                    if(math.distance(offsetPos, minion.Character.GetEntityData<Position>().Value.xy) < 3f)
                                    {
                                        minion.Character.Shuffle = true;
                                    }
                                }
                                else if(minion.Character.CharacterID == CharacterID.ARCHER)
                                {
                                    // Same slot as the guarding branch, without the shuffle check.
                                    minion.Character.Footing = math.clamp((archerEven - 1) * 2, -1.5f, 1.5f);
                                    minion.Character.SortingOrder = 7 - (int)math.round(math.clamp(minion.Character.Footing * 2f, -2f, 2f));
                                    archerEven++;
                                    minion.Character.UpdateEntityData(new Objective
                                    {
                                        Distance = 2f,
                                        Duration = 120f,
                                        Location = new ElroMex.Components.Location(location.platformId, math.clamp(location.tileId - looksAtFacingValue * 3, 0, seekResult.maxTileID)),
                                        Position = offsetPos = playerPos - new float2(looksAtFacingValue * 3, 0),
                                        Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.WAIT_FOR_DURATION | OBJECTIVETYPE.BREAK_IF_TERRIFIED,
                                    });
                                }

                                // When the player is not guarding, minions shuffle near their slot
                                // while stalking. Otherwise a shuffling minion with no target
                                // stops shuffling.
                                if(!player.IsGuarding)
                                {
                                    if(player.IsStalking)
                                    {
                                        if(math.distance(offsetPos, minion.Character.GetEntityData<Position>().Value.xy) < 3f)
                                        {
                                            minion.Character.Shuffle = true;
                                        }
                                    }
                                    else if(minion.Character.Shuffle && !minion.Character.HasEntityData<TargetData>())
                                    {
                                        minion.Character.Shuffle = false;
                                    }
                                }
                            }
                            
                            // The seek result is disposed only inside the valid-location branch,
                            // after every minion has used maxTileID.
                            seekResult.Dispose();
                        }
                    }
                }
            }

            // Runs every frame. While guardOrderActive is set, it holds the guard input on every
            // footman, both on the character and in its InputData.
            IEnumerator GuardRoutine()
            {
                while (player.Minions != null && player.Minions.Count > 0)
                {
                    if (guardOrderActive)
                    {
                        for (int i = 0; i < player.Minions.Count; i++)
                        {
                            if (player.Minions[i].Character.CharacterID != CharacterID.FOOTMAN)
                                continue;

                            player.Minions[i].Character.IsGuarding = true;
                            player.Minions[i].Character.InputState |= INPUTFLAG.GUARD;
                            player.Minions[i].Character.UpdateEntityData(new InputData()
                            {
                                Value = INPUTFLAG.GUARD,
                            });
                        }
                    }

                    // The volley fires once: each archer gets an attack trigger and joystick input
                    // in the player's facing direction, then the flag is cleared.
                    if (volleyOrderActive)
                    {
                        for (int i = 0; i < player.Minions.Count; i++)
                        {
                            if (player.Minions[i].Character.CharacterID != CharacterID.ARCHER)
                                continue;

                            player.Minions[i].Character.Animator.SetTrigger(Character.Property.Event.Attack);
                            player.Minions[i].Character.JoystickInput = new float2(player.Facing.Value, 0);
                            player.Minions[i].Character.UpdateEntityData(new JoystickData()
                            {
                                Value = new float2(player.Facing.Value, 0),
                            });
                        }

                        volleyOrderActive = false;
                    }
                    
                    yield return null;
                }
            }

            // Clears every ability slot, maps the placeholder special animation to the rally clip,
            // and fills slots 0 to 5 with freshly built command assets. Slot 3 uses the dodge clip
            // instead.
            void Bind()
            {
                for (int i = 0; i < player.Abilities.Count; i++)
                {
                    player.SetAbility(i, null);
                }

                player.ReplaceAnimation("Placeholder_Special_01", clip);

                player.SetAbility(0, Simulated_ExecutCommand("Follow Me", clip));
                player.SetAbility(1, Simulated_ExecutCommand("Hold Position", clip));
                player.SetAbility(2, Simulated_ExecutCommand("Charge", clip));
                player.SetAbility(3, Simulated_ExecutCommand("Watch Out", dodgeClip));
                player.SetAbility(4, Simulated_ExecutCommand("Flee", clip));
                player.SetAbility(5, Simulated_ExecutCommand("Volley Fire", clip));
            }
        }

        public void Remove()
        {
        }
    }
}
