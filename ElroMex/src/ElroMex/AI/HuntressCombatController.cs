/*
 * Chooses combat inputs for an Enemy in two loadouts: 0 uses the initial attack set, and any other
 * value uses a reduced set with wider combat ranges. The controller never acts directly; it writes
 * InputData, objectives and target data to the character's entity. Awake wires the hit and guard
 * hooks. It starts Hook, which copies the AttackData buffer once it exists and then applies the
 * loadout, and BecomeAssassin, which retargets every 8 seconds. UpdateMe runs each frame through
 * UpdateManager while enabled. It reads target distance and animator state, sharing
 * m_KnockbackCheck, m_CanDodgeSwitch and m_ThinkTimer with the hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ElroMex.Components;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex.AI
{
    public class HuntressCombatController : MonoBehaviour, UpdaterInterface
    {
        /// <summary>
        /// Copied into m_Character.Abilities by OnChangeLoadout when the loadout is 0.
        /// </summary>
        [SerializeField] private AbilityData[] m_SwordAbilities;
        /// <summary>
        /// Copied into m_Character.Abilities by OnChangeLoadout for any loadout other than 0.
        /// </summary>
        [SerializeField] private AbilityData[] m_CrossbowAbilities;
        /// <summary>
        /// Filled once by Hook with every entry of the entity's first AttackData buffer;
        /// OnChangeLoadout copies it back into the buffer for loadout 0.
        /// </summary>
        private List<AttackData> m_SwordAttacks = new List<AttackData>(4);
        /// <summary>
        /// Filled by Hook with only the initial entries whose input is exactly DOWN, plus one added
        /// BASICATTACK entry.
        /// </summary>
        private List<AttackData> m_CrossbowAttacks = new List<AttackData>(4);
        private Enemy m_Character;

        /// <summary>
        /// Set to 6 on a loadout-0 hit and lowered by one in each UpdateMe that has a live target,
        /// so the knockback follow-up is tried only on the sixth such update, when it equals
        /// exactly 0.
        /// </summary>
        private int m_KnockbackCheck;

        /// <summary>
        /// Captured in Awake so OnChangeLoadout can restore the ranges after loadout 1 has
        /// overwritten them.
        /// </summary>
        private float m_DefaultCombatRange;
        private float m_DefaultFlankRange;
        private float m_ThinkTimer;
        /// <summary>
        /// Seconds until the loadout-1 close-range move may use ABILITY2 or DOWN|RIGHT; it is
        /// zeroed on a loadout change and held at 1.5 while Special 2 plays.
        /// </summary>
        private float m_KickupCooldown;
        /// <summary>
        /// Lets a dodge trigger its follow-up once; it is cleared when the follow-up is handled and
        /// set again on a later update outside the dodge.
        /// </summary>
        private bool m_CanDodgeSwitch;

        /// <summary>
        /// Only UpdateMe has a body, matching these three flags.
        /// </summary>
        public bool m_UseUpdate => true;
        public bool m_UseFixedUpdate => false;
        public bool m_UseLateUpdate => false;

        private PlayerController Player { get; set; }
        /// <summary>
        /// Grows while no hero or monster is targeted; when it reaches 20, UpdateMe sends the
        /// character to the player's current position.
        /// </summary>
        private float LastSeenPlayer { get; set; }

        private void Awake()
        {
            m_Character = GetComponent<Enemy>();
            m_DefaultCombatRange = m_Character.m_CombatDistance;
            m_DefaultFlankRange = m_Character.m_FlankCombatDistance;
            
            // Disabling also runs OnDisable, which takes this component out of UpdateManager, so a
            // dead character stops deciding.
            m_Character.OnDeath += (arg0) =>
            {
                enabled = false;
            };
            
            m_Character. Hooks.OnLoadoutChange += OnChangeLoadout;

            // On a landed hit, loadout 1 follows up with ABILITY1 only when the victim is in
            // Recover or within 4 units. Either way it skips the melee follow-ups below.
            m_Character.Hooks.OnAttackHit += (Character victim) =>
            {
                if (m_Character.CurrentLoadout == 1)
                {

                    AnimatorStateInfo info = victim.Animator.GetCurrentAnimatorStateInfo(0);
                    if (info.shortNameHash == Character.State.Recover || Vector2.Distance(victim.Transform.position, m_Character.Transform.position) <= 4)
                    {
                        m_Character.UpdateEntityData(new InputData { Value = INPUTFLAG.ABILITY1 });
                    }
                    
                    return;
                }
                
                // Arms the knockback follow-up that UpdateMe checks six updates later.
                m_KnockbackCheck = 6;

                AnimatorStateInfo attackAnimation = m_Character.Animator.GetCurrentAnimatorStateInfo(0);
                // After the third combo hit, the queued heavy trigger is cancelled and each
                // HEAVYATTACK entry gets a cooldown of 1, so the heavy attack is not picked
                // straight away.
                if(attackAnimation.shortNameHash == Character.State.BasicComboAttack3)
                {
                    m_Character.Animator.ResetTrigger(Character.Property.Event.HeavyAttack);
                    DelayHeavy(m_Character.GetEntityBuffer<AttackData>());
                }
                else if(attackAnimation.shortNameHash == Character.State.BasicComboAttack1 || attackAnimation.shortNameHash == Character.State.BasicComboAttack2) 
                {
                    // Continues the combo with LEFT 75% of the time and RIGHT 25%.
                    m_Character.UpdateEntityData(new InputData{ Value = UnityEngine.Random.Range(0f, 1f) < 0.75f ? INPUTFLAG.LEFT : INPUTFLAG.RIGHT});
                }
            };

            // Runs when an attack is guarded; loadout 1 ignores it. First there is a 25% chance to
            // try a slide, and a successful AttemptSlide ends the handler.
            m_Character.Hooks.OnGuard += () =>
            {
                AnimatorStateInfo attackAnimation = m_Character.Animator.GetCurrentAnimatorStateInfo(0);
                if (m_Character.CurrentLoadout == 1)
                {
                    return;
                }
                
                if (UnityEngine.Random.Range(0f, 1f) < 0.25f)
                {
                    if (m_Character.AttemptSlide(true))
                    {
                        return;
                    }
                }

                if (attackAnimation.shortNameHash == Character.State.BasicComboAttack1)
                {
                    // Overall odds after a blocked first combo hit: heavy 33%, then UP 0.67 × 0.33
                    // ≈ 22% and LEFT ≈ 45%.
                    if (UnityEngine.Random.Range(0f, 1f) < 0.33f)
                    {
                        m_Character.UpdateEntityData(new InputData { Value = INPUTFLAG.HEAVYATTACK });
                        return;
                    }
                    m_Character.UpdateEntityData(new InputData { Value = UnityEngine.Random.Range(0f, 1f) < 0.33f ? INPUTFLAG.UP : INPUTFLAG.LEFT });
                    return;
                }

                if (attackAnimation.shortNameHash == Character.State.BasicComboAttack2)
                {
                    // After a blocked second hit: heavy 50%, UP 25%, LEFT 25%.
                    if (UnityEngine.Random.Range(0f, 1f) < 0.5f)
                    {
                        m_Character.UpdateEntityData(new InputData { Value = INPUTFLAG.HEAVYATTACK });
                        return;
                    }
                    m_Character.UpdateEntityData(new InputData { Value = UnityEngine.Random.Range(0f, 1f) < 0.5f ? INPUTFLAG.UP : INPUTFLAG.LEFT });
                    return;
                }

                if (attackAnimation.shortNameHash == Character.State.BasicComboAttack3)
                {
                    // After a blocked third hit: heavy 50%, otherwise dodge.
                    if (UnityEngine.Random.Range(0f, 1f) < 0.5f)
                    {
                        m_Character.UpdateEntityData(new InputData { Value = INPUTFLAG.HEAVYATTACK });
                        return;
                    }
                    m_Character.UpdateEntityData(new InputData { Value = INPUTFLAG.DODGE });
                }
            };

            StartCoroutine(Hook());
            StartCoroutine(BecomeAssassin());
            // Looked up once; UpdateMe reads it whenever LastSeenPlayer reaches 20.
            Player = FindObjectOfType<PlayerController>();
        }

        /// <summary>
        /// Polls once per frame, always waiting one frame first, until the entity's AttackData
        /// buffer is created. Exceptions are logged and the poll retries on the next frame. It then
        /// copies the buffer into both lists and applies the current loadout.
        /// </summary>
        private IEnumerator Hook()
        {
            bool gottem = false;
            do
            {
                yield return null;
                try
                {
                    DynamicBuffer<AttackData> attacks = m_Character.GetEntityBuffer<AttackData>();
                    if (attacks.IsCreated)
                    {
                        foreach (AttackData attackData in attacks)
                        {
                            m_SwordAttacks.Add(attackData);
                            if (attackData.input == INPUTFLAG.DOWN)
                            {
                                m_CrossbowAttacks.Add(attackData);
                            }
                        }
                        // Added entry: duration 1, cooldown drawn within 0.5–2, usable from 1 to
                        // 50 units.
                        m_CrossbowAttacks.Add(new AttackData { input = INPUTFLAG.BASICATTACK, attackDuration = 1, minCooldown = 0.5f, maxCooldown = 2, minDistance = 1, maxDistance = 50 });
                        gottem = true;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            } while (!gottem);
            OnChangeLoadout();
        }

        /// <summary>
        /// Rebuilds the character's abilities, ranges and AttackData buffer for the current
        /// loadout. Each entry is copied with cooldown 0, so the new set is usable at once. A
        /// failure while writing the buffer is logged and the ability and range changes still
        /// stand.
        /// </summary>
        private void OnChangeLoadout()
        {
            if (m_Character.CurrentLoadout == 0)
            {
                m_Character.m_CombatDistance = m_DefaultCombatRange;
                m_Character.m_FlankCombatDistance = m_DefaultFlankRange;
                m_Character.Abilities.Clear();
                m_Character.Abilities.AddRange(m_SwordAbilities);

                try
                {
                    DynamicBuffer<AttackData> attacks = m_Character.GetEntityBuffer<AttackData>();
                    if (attacks.IsCreated)
                    {
                        // Cleared first so entries from the previous loadout do not stay alongside
                        // the new ones.
                        attacks.Clear();
                        foreach (AttackData x in m_SwordAttacks)
                        {
                            attacks.Add(new AttackData
                            {
                                cooldown = 0,
                                input = x.input,
                                attackDuration = x.attackDuration,
                                maxCooldown = x.maxCooldown,
                                maxDistance = x.maxDistance,
                                minCooldown = x.minCooldown,
                                minDistance = x.minDistance,
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.Log(e.Message);
                }
            }
            else
            {
                // Same 10/6 ranges that UpdateMe sets for loadout 1 when the target is not too
                // dangerous.
                m_Character.m_CombatDistance = 10;
                m_Character.m_FlankCombatDistance = 6;
                m_Character.Abilities.Clear();
                m_Character.Abilities.AddRange(m_CrossbowAbilities);
                m_KickupCooldown = 0;

                try
                {
                    DynamicBuffer<AttackData> attacks = m_Character.GetEntityBuffer<AttackData>();
                    if (attacks.IsCreated)
                    {
                        attacks.Clear();
                        foreach (AttackData x in m_CrossbowAttacks)
                        {
                            attacks.Add(new AttackData
                            {
                                cooldown = 0,
                                input = x.input,
                                attackDuration = x.attackDuration,
                                maxCooldown = x.maxCooldown,
                                maxDistance = x.maxDistance,
                                minCooldown = x.minCooldown,
                                minDistance = x.minDistance,
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.Log(e.Message);
                }
            }
            
            // Runs after either branch, even when the buffer rewrite failed.
            m_Character.RemoveEntityData<CooldownData>();
        }

        private void OnEnable()
        {
            UpdateManager.AddItem(this);
        }

        private void OnDisable()
        {
            UpdateManager.RemoveItem(this);
        }

        /// <summary>
        /// Each frame it skips everything while the entity has Terrified. It updates the
        /// lost-target timer, then runs the loadout-0 or loadout-1 decisions against the current
        /// target.
        /// </summary>
        public void UpdateMe()
        {
            Entity player;
            EntityManager manager;
            m_Character.GetEntity(out player, out manager);
            if (manager.HasComponent<Terrified>(player))
            {
                return;
            }
            
            bool targeting = m_Character.TryGetEntityData<TargetData>(manager, player, out TargetData target);
            // At 20 the timer resets and the character is given the player's position as last
            // known location. It also gets a GOTO, RUN, SEARCH_AREA objective that waits 1 second
            // within 20 units.
            if (LastSeenPlayer >= 20)
            {
                Location targetLocation = Player.GetEntityData<Location>();
                LastSeenPlayer = 0;
                m_Character.UpdateEntityData(new LastKnownTargetLocationData { Direction = new float2(Player.Facing.Value, 0), Location = targetLocation, Position = (Vector2) Player.Transform.position});
                m_Character.UpdateEntityData(new Objective{Distance = 20, Duration = 1, Location = targetLocation, Position = (Vector2) Player.Transform.position, Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.WAIT_FOR_DURATION | OBJECTIVETYPE.RUN | OBJECTIVETYPE.SEARCH_AREA});
            }
            
            // With no target, or a destroyed one, the timer grows five times faster: from 0 it
            // reaches 20 in 4 seconds.
            if (!targeting || !manager.Exists(target.Value))
            {
                LastSeenPlayer += Time.deltaTime * 5f;
                return;
            }

            float2 universalPosition = manager.GetComponentData<Position>(target.Value).Value.xy;
            float distanceCheck = math.distance(universalPosition, manager.GetComponentData<Position>(player).Value.xy);
            CharacterData targetData = manager.GetComponentData<CharacterData>(target.Value);
            AnimatorStateInfo animatorInfo = m_Character.Animator.GetCurrentAnimatorStateInfo(0);

            // A living target that is neither HERO nor MONSTER lets the timer grow at normal speed
            // (20 seconds); a hero or monster resets it.
            if (targetData.id != CharacterID.HERO && targetData.id != CharacterID.MONSTER)
            {
                LastSeenPlayer += Time.deltaTime;   
            }
            else
            {
                LastSeenPlayer = 0;
            }
            
            m_KnockbackCheck--;
            if (m_Character.CurrentLoadout == 0)
            {
                DynamicBuffer<History> history = manager.GetBuffer<History>(target.Value);
                // Averages the x velocity of History index 0 and the last index, which History.Get
                // treats as now and the oldest sample; for example, 8 and 6 give 7. The History
                // buffer must not be empty.
                float targetSpeed = (history[0].Velocity.x + history[history.Length - 1].Velocity.x) / 2f;
                // Sends TRANSFORM when the target is at least 6 units away, moving at speed 7 or
                // more in the direction this character faces, or when the target is a MONSTER or
                // RIFT_TENDRIL.
                if ((distanceCheck >= 6 && math.abs(targetSpeed) >= 7 && (int) math.sign(targetSpeed) == m_Character.Facing.Value) || TooDangerousToMelee(targetData.id))
                {
                    m_Character.UpdateEntityData(new InputData{ Value = INPUTFLAG.TRANSFORM});
                    return;
                }

                if (m_KnockbackCheck == 0)
                {
                    // The knockback follow-up applies only if this character is in the third combo
                    // attack or a slide on that exact update.
                    if (animatorInfo.shortNameHash == Character.State.BasicComboAttack3 || animatorInfo.shortNameHash == Character.State.Slide)
                    {
                        if(manager.Exists(target.Value))
                        {
                            Character enemy;
                            // The target's Character comes from its PlayerController if it has
                            // one, otherwise from its Enemy component.
                            if (!manager.HasComponent<PlayerController>(target.Value))
                            {
                                enemy = manager.GetComponentObject<Enemy>(target.Value);
                            }
                            else
                            {
                                enemy = manager.GetComponentObject<PlayerController>(target.Value);
                            }
                            
                            int enemyState = enemy.Animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
                            // Continues only while the victim is in a knockback state or Recover.
                            if (enemyState != Character.State.KnockbackStart &&
                                enemyState != Character.State.KnockbackLoop &&
                                enemyState != Character.State.KnockbackLand &&
                                enemyState != Character.State.Recover)
                            {
                                return;
                            }
                                    
                            m_Character.Animator.ResetTrigger(Character.Property.Event.HeavyAttack);
                            // Cancels the queued heavy and sends DOWN with RIGHT when the victim
                            // is 3 or more units away, else with LEFT.
                            m_Character.UpdateEntityData(new InputData{Value = INPUTFLAG.DOWN | (Vector2.Distance(enemy.Transform.position, m_Character.Transform.position) >= 3 ? INPUTFLAG.RIGHT : INPUTFLAG.LEFT)});
                            return;
                        }
                    }
                }

                // On the first dodge update there is a 50% chance to cut into a special: Special 2
                // from 10 units, Special 1 from 4 to 10 units, and nothing under 4.
                if (animatorInfo.shortNameHash == Character.State.Dodge)
                {
                    if (m_CanDodgeSwitch)
                    {
                        if (UnityEngine.Random.Range(0f, 1f) > 0.5f)
                        {
                            if (distanceCheck >= 10)
                            {
                                m_Character.Animator.Play("Specials.Special 2");
                            }
                            else if(distanceCheck >= 4)
                            {
                                m_Character.Animator.Play("Specials.Special 1");
                            }
                        }
                    }
                    m_CanDodgeSwitch = false;
                    return;
                }
                
                // In the air the character attacks: always while JumpIdle, and during JumpStart
                // only within 4 units.
                if (animatorInfo.shortNameHash == Character.State.JumpIdle ||
                    (animatorInfo.shortNameHash == Character.State.JumpStart && distanceCheck <= 4))
                {
                    m_Character.UpdateEntityData(new InputData{Value = INPUTFLAG.BASICATTACK});
                    return;
                }
                
                m_CanDodgeSwitch = true;
                return;
            }

            if (m_Character.CurrentLoadout == 1)
            {
                // MONSTER and RIFT_TENDRIL targets push the preferred ranges out to 20/15 and
                // block the dodge follow-up.
                if (TooDangerousToMelee(targetData.id))
                {
                    m_Character.m_CombatDistance = 20;
                    m_Character.m_FlankCombatDistance = 15;
                    m_CanDodgeSwitch = false;
                }
                else
                {
                    m_Character.m_CombatDistance = 10;
                    m_Character.m_FlankCombatDistance = 6;
                }
                
                // While Special 2 plays, every attack cooldown is zeroed each frame and the
                // kick-up cooldown is held at 1.5; it counts down once Special 2 ends.
                if (animatorInfo.IsName("Specials.Special 2"))
                {
                    ZeroAttackCooldowns(manager.GetBuffer<AttackData>(player));
                    m_KickupCooldown = 1.5f;
                }
                else
                {
                    m_KickupCooldown -= Time.deltaTime;
                }
                
                // The first dodge update zeroes attack cooldowns and, within 6 units, also cuts
                // into Special 1.
                if (animatorInfo.shortNameHash == Character.State.Dodge)
                {
                    if (m_CanDodgeSwitch)
                    {
                        if (distanceCheck <= 6)
                        {
                            m_Character.Animator.Play("Specials.Special 1");
                        }
                        ZeroAttackCooldowns(manager.GetBuffer<AttackData>(player));
                        m_CanDodgeSwitch = false;
                    }
                    return;
                }
                else if ((m_ThinkTimer -= Time.deltaTime) <= 0)
                {
                    m_ThinkTimer = 1;
                    // Within 3 units, a dangerous target gets ABILITY2 once the kick-up cooldown
                    // has run out. Any other target gets DOWN with RIGHT when the cooldown is
                    // ready, else with LEFT.
                    if (targeting && distanceCheck <= 3)
                    {
                        if (TooDangerousToMelee(targetData.id))
                        {
                            if (m_KickupCooldown <= 0)
                            {
                                m_Character.UpdateEntityData(new InputData { Value = INPUTFLAG.ABILITY2 });
                            }
                        }
                        else
                        {
                            m_Character.UpdateEntityData(new InputData{ Value = INPUTFLAG.DOWN | (m_KickupCooldown <= 0 ? INPUTFLAG.RIGHT : INPUTFLAG.LEFT)});
                        }
                        return;
                    }
                }
                else
                {
                    m_CanDodgeSwitch = true;
                }
            }
        }

        /// <summary>
        /// In loadout 0 a true result forces TRANSFORM; in loadout 1 it widens the ranges and swaps
        /// the close-range move for ABILITY2.
        /// </summary>
        private bool TooDangerousToMelee(CharacterID id)
        {
            return id == CharacterID.MONSTER || id == CharacterID.RIFT_TENDRIL;
        }

        /// <summary>
        /// Buffer elements are structs read by value, so each entry is copied, changed and written
        /// back.
        /// </summary>
        private void ZeroAttackCooldowns(DynamicBuffer<AttackData> attacks)
        {
            for (int x = 0;x < attacks.Length;x++)
            {
                AttackData attackData = attacks[x];
                attackData.cooldown = 0;
                attacks[x] = attackData;
            }
        }

        /// <summary>
        /// Matches only entries whose input is exactly HEAVYATTACK; an entry that combines it with
        /// other flags is left alone.
        /// </summary>
        private void DelayHeavy(DynamicBuffer<AttackData> attacks)
        {
            for (int x = 0;x < attacks.Length;x++)
            {
                if (attacks[x].input == INPUTFLAG.HEAVYATTACK)
                {
                    AttackData attackData = attacks[x];
                    attackData.cooldown = 1;
                    attacks[x] = attackData;
                }
            }
        }

        /// <summary>
        /// One static instance is shared by every controller, since the same WaitForSeconds can be
        /// yielded repeatedly.
        /// </summary>
        private static WaitForSeconds m_AssassinWaitPeriod = new WaitForSeconds(8f);
        /// <summary>
        /// Waits 8 seconds, then every 8 seconds while grounded and holding a live target outside
        /// TEAM.MONSTER. It seeks platforms from its own tile index minus 30, clamped at 0; tile 12
        /// becomes 0 and tile 100 becomes 70. It then targets the first HERO or non-Invisible
        /// MONSTER found.
        /// </summary>
        private IEnumerator BecomeAssassin()
        {
            yield return m_AssassinWaitPeriod;

            EntityManager manager;
            Entity entity1;
            m_Character.GetEntity(out entity1, out manager);

            while (true)
            {
                if (m_Character.Grounded)
                {
                    if (m_Character.TryGetEntityData(out TargetData targetData))
                    {
                        if (manager.Exists(targetData.Value))
                        {
                            if (manager.GetComponentData<Team>(targetData.Value).Value != TEAM.MONSTER)
                            {
                                Location loc = m_Character.GetEntityData<Location>();
                                loc.tileId = math.max(0, loc.tileId - 30);
                                if (NavigationSystem.instance.SeekPlatform(loc, 1, 60, out NavigationSystem.SeekResults heroPath, true, false, Allocator.Temp))
                                {
                                    foreach (NavigationSystem.CharacterEntity entity in heroPath.characters)
                                    {
                                        if (entity.data.id == CharacterID.HERO || (entity.data.id == CharacterID.MONSTER && !manager.HasComponent<Invisible>(entity.entity)))
                                        {
                                            m_Character.UpdateEntityData(new TargetData(entity.entity));
                                            break;
                                        }
                                    }

                                    // Disposed only when SeekPlatform succeeded, since the results
                                    // were allocated with Allocator.Temp.
                                    heroPath.Dispose();
                                }
                            }
                        }
                    }
                }

                yield return m_AssassinWaitPeriod;
            }
        }

        public void FixedUpdateMe()
        {
        }

        public void LateUpdateMe()
        {
        }
    }
}
