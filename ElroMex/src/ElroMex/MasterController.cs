/*
 * Serves as the base for enemy commanders that give spoken orders to groups of followers. Orders
 * go onto a stack that DelegateOrders pops one at a time. ExecuteOrder runs each one as a
 * call-out, animation input, line, wait and optional action, and PushOrderAndYield lets a
 * coroutine wait for its own order. Other helpers spawn followers, steer them through Objective
 * entity data, track terrified and dead followers, and reorder shield-bearers within a formation.
 * Instances register with UpdateManager while enabled and expose virtual per-frame hooks, with
 * flags that subclasses override.
 */
using ElroMex.Components;
using Obi;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ElroMex
{
    [RequireComponent(typeof(Enemy))]
    public class MasterController : MonoBehaviour, UpdaterInterface
    {
        /// <summary>
        /// ExecuteOrder casts these values straight to INPUTFLAG, so each must be a valid input
        /// flag for the commander.
        /// </summary>
        public enum ORDERANIMATION : int
        {
            NONE = 0,
            WAVE_SWORD = 1088,
            WAVE_BANNER = 1056,
        }

        /// <summary>
        /// Chooses the call-out played before an order; NONE skips both the call-out and its
        /// one-second pause.
        /// </summary>
        public enum CALLUNIT
        {
            NONE,
            FOOTMEN,
            ARCHERS,
            HALBERDIERS
        }

        /// <summary>
        /// A single queued command; Executed becomes true only after the wait and the action, and
        /// PushOrderAndYield polls it.
        /// </summary>
        protected class Order
        {
            public string Audio;
            public float Duration;
            public ORDERANIMATION Animation;
            public CALLUNIT Call;
            public bool Executed;
            public Action Action;

            public Order(CALLUNIT call = CALLUNIT.NONE, ORDERANIMATION animation = ORDERANIMATION.NONE, string audio = null, float duration = 1.0f, Action action = null)
            {
                this.Call = call;
                this.Animation = animation;
                this.Audio = audio;
                this.Duration = duration;
                this.Executed = false;
                this.Action = action;
            }
        }

        /// <summary>
        /// A stack, so the newest order runs next: if A and then B are pushed before DelegateOrders
        /// resumes, B plays first.
        /// </summary>
        protected Stack<Order> m_OrderQueue = new Stack<Order>();
        /// <summary>
        /// Terrified followers whose orders have already been stripped; HandleTerror keeps this
        /// list matched to the Terrified data.
        /// </summary>
        protected List<Character> m_Terrified = new List<Character>();
        protected Enemy m_AI;
        protected PlayerController m_Player;
        /// <summary>
        /// GetInvisibleSpawner checks these in array order and skips null entries.
        /// </summary>
        [SerializeField] private Spawner[] m_SpawnLocations;
        protected NavigationDataGenerator m_NavData;
        /// <summary>
        /// One objective reused by Command_HoldPosition, which overwrites its position and location
        /// before each hand-off.
        /// </summary>
        protected Objective m_StrictOrder = new Objective() { Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.STRICT };
        /// <summary>
        /// Each of these two is passed back into GetLocation with the next position and replaced by
        /// its result; ids of -1 are the starting value.
        /// </summary>
        protected Location m_LastMoveLocation = new Location() { platformId = -1, tileId = -1 };
        protected Location m_LastLocation = new Location() { platformId = -1, tileId = -1 };

        /// <summary>
        /// Countdown for SortGuardShields: the first reorder waits one second, later ones half a
        /// second.
        /// </summary>
        protected float m_LastShieldFormationChange = 1.0f;

        protected float m_LastTerrifyLinePlayed;

        public virtual bool m_UseUpdate => false;
        public virtual bool m_UseFixedUpdate => false;
        public virtual bool m_UseLateUpdate => false;

        protected virtual void Awake()
        {
            m_AI = GetComponent<Enemy>();
            m_Player = FindObjectOfType<PlayerController>();
            m_NavData = NavigationDataGenerator.instance;
        }

        protected virtual void Start()
        {
            m_NavData = NavigationDataGenerator.instance;
            m_AI.UpdateEntityData<Fearless>();
        }

        /// <summary>
        /// Spawns count followers into list, advancing i only after a character exists. With
        /// spawners, it waits two frames at a time until some spawner is not visible, then uses
        /// that spawner's position. With an alternate template, odd indices use it: a count of 5
        /// gives template, alt, template, alt, template.
        /// </summary>
        protected IEnumerator Spawn(List<Character> list, GameObject template, Vector2 position, int count, bool manualAttacks = false, bool throttleSpawnRate = false, GameObject altTemplate = null, bool useSpawners = true)
        {
            bool hasAltTemplate = altTemplate != null;
            for (int i = 0; i < count;)
            {
                Spawner spawner = null;

                if (useSpawners)
                {
                    spawner = GetInvisibleSpawner();
                    while (spawner == null)
                    {
                        yield return null;
                        yield return null;
                        spawner = GetInvisibleSpawner();
                    }
                    position = spawner.Position;
                }

                Character character = Instantiate((hasAltTemplate && i % 2 == 1) ? altTemplate : template, position, Quaternion.identity).GetComponentInChildren<Character>();
                list.Add(character);
                // Each new follower starts alerted for 60 seconds and, if the commander has a
                // target, gets a copy of it.
                character.UpdateEntityData<Alerted>(new Alerted() { Duration = 60f });

                if (m_AI.HasEntityData<TargetData>())
                {
                    character.UpdateEntityData<TargetData>(m_AI.GetEntityData<TargetData>());
                }

                character.m_SkipIntroOnSpawn = true;

                if (manualAttacks)
                {
                    character.UpdateEntityData<CooldownData>(new CooldownData(float.MaxValue));
                }

                // Throttled spawning yields one frame per follower.
                if (throttleSpawnRate)
                {
                    yield return null;
                }
                ++i;
            }
        }

        /// <summary>
        /// Gives the commander's target only to followers that have none; existing targets are
        /// kept.
        /// </summary>
        protected void SyncTargets(List<Character> characters)
        {
            if (m_AI.HasEntityData<TargetData>())
            {
                foreach (Character character in characters)
                {
                    if (!character.HasEntityData<TargetData>())
                    {
                        character.AddEntityData_Unsafe<TargetData>(m_AI.GetEntityData<TargetData>());
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first non-null spawner that is not visible, or null if every spawner is
        /// visible or missing.
        /// </summary>
        protected Spawner GetInvisibleSpawner()
        {
            for (int i = 0; i < m_SpawnLocations.Length; i++)
            {
                if (m_SpawnLocations[i] != null && !m_SpawnLocations[i].IsVisible)
                    return m_SpawnLocations[i];
            }
            return null;
        }

        /// <summary>
        /// Empties the stack, then yields at least one frame and keeps waiting while the commander
        /// is knocked down, so orders pushed in the meantime wait. Stops once the player or the
        /// commander dies.
        /// </summary>
        protected IEnumerator DelegateOrders()
        {
            while (m_Player.Health > 0f && m_AI.Health > 0f)
            {
                while (m_OrderQueue.Count > 0 && m_Player.Health > 0f && m_AI.Health > 0f)
                {
                    yield return ExecuteOrder(m_OrderQueue.Pop());
                }

                do
                {
                    yield return null;
                } while (m_AI.KnockedDown);
            }
        }

        /// <summary>
        /// Example: a FOOTMEN order with duration 0.5 plays the call, waits 1 second, plays its
        /// animation and line, and waits 0.5 seconds. It then runs its action, marks itself
        /// executed and holds 0.5 seconds more before the next order can be popped.
        /// </summary>
        protected IEnumerator ExecuteOrder(Order order)
        {
            if (order.Call != CALLUNIT.NONE)
            {
                switch (order.Call)
                {
                    case CALLUNIT.FOOTMEN:
                        PlayAudio("event:/NPC/Speech/Captain/Captain_Call_Footmen");
                        break;
                    case CALLUNIT.ARCHERS:
                        PlayAudio("event:/NPC/Speech/Captain/Captain_Call_Archers");
                        break;
                    case CALLUNIT.HALBERDIERS:
                        PlayAudio("event:/NPC/Speech/Captain/Captain_Call_Halberdiers");
                        break;
                }
                yield return new WaitForSeconds(1f);
            }

            if (order.Animation != ORDERANIMATION.NONE)
            {
                Command_Input(m_AI, (INPUTFLAG)order.Animation);
            }

            if (!string.IsNullOrEmpty(order.Audio))
            {
                PlayAudio(order.Audio);
            }

            // A duration of zero or less still yields one frame before the action runs.
            if (order.Duration > 0f)
                yield return new WaitForSeconds(order.Duration);
            else
                yield return null;

            order.Action?.Invoke();
            order.Executed = true;
            // The half-second gap comes after Executed is set, so a waiting caller resumes before
            // the next order starts.
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Returns the order so the caller can check Executed later without blocking.
        /// </summary>
        protected Order PushOrder(Order order)
        {
            m_OrderQueue.Push(order);
            return order;
        }

        /// <summary>
        /// Polls every frame until DelegateOrders has run the order; only ExecuteOrder marks it
        /// executed.
        /// </summary>
        protected IEnumerator PushOrderAndYield(Order order)
        {
            m_OrderQueue.Push(order);
            while (!order.Executed)
            {
                yield return null;
            }
        }

        protected void Command_Input(Character character, INPUTFLAG input)
        {
            character.InputListener(input);
        }

        /// <summary>
        /// Removes the override, and removes the objective only when it is a strict hold; plain
        /// GOTO objectives stay.
        /// </summary>
        protected void Command_Release(Character character)
        {
            character.RemoveEntityData<OverrideData>();
            if (character.GetEntityData<Objective>().Type.HasFlag(OBJECTIVETYPE.STRICT))
                character.RemoveEntityData<Objective>();
        }

        /// <summary>
        /// Sets an arrival distance of 2; both overloads update m_LastMoveLocation.
        /// </summary>
        protected void Command_MoveTo(Character character, float2 position)
        {
            character.UpdateEntityData<Objective>(new Objective()
            {
                Type = OBJECTIVETYPE.GOTO,
                Position = (float2)position,
                Location = (m_LastMoveLocation = m_NavData.GetLocation((float2)position, m_LastMoveLocation)),
                Distance = 2f
            });
        }

        /// <summary>
        /// Same move, taken from a transform's position, with WITH_HASTE added when haste is set.
        /// </summary>
        public void Command_MoveTo(Character character, Transform position, bool haste)
        {
            float2 pos = (Vector2)position.position;
            character.UpdateEntityData<Objective>(new Objective()
            {
                Type = OBJECTIVETYPE.GOTO | (haste ? OBJECTIVETYPE.WITH_HASTE : OBJECTIVETYPE.NONE),
                Position = pos,
                Location = (m_LastMoveLocation = m_NavData.GetLocation(pos, m_LastMoveLocation)),
                Distance = 2f
            });
        }

        protected void PlayAudio(string eventName)
        {
            // No speech plays once the commander is dead.
            if (m_AI.Health > 0f)
            {
                m_AI.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data()
                {
                    attached = true,
                    eventName = eventName,
                    audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                    audioPriority = FMODAudioEvent.Data.AudioPriority.GENERAL,
                    alertType = FMODAudioEvent.Data.AlertSourceType.NONE,
                });
            }
        }

        /// <summary>
        /// Public way to queue a line with no action through the same stack.
        /// </summary>
        public void QueueLine(string line, float duration, CALLUNIT call, ORDERANIMATION animation)
        {
            PushOrder(new Order(call, animation, line, duration));
        }

        /// <summary>
        /// Every hold shares m_StrictOrder and m_LastLocation, so each call overwrites what the
        /// previous one set.
        /// </summary>
        protected void Command_HoldPosition(Character character, float2 position)
        {
            m_StrictOrder.Position = position;
            m_StrictOrder.Location = m_LastLocation = m_NavData.GetLocation(position, m_LastLocation);
            character.UpdateEntityData<Objective>(m_StrictOrder);
        }

        /// <summary>
        /// First drops characters that no longer carry Terrified, stepping i back after RemoveAt so
        /// the element moved into that slot gets checked. Then it scans each list for new cases.
        /// Exceptions are logged instead of escaping the update.
        /// </summary>
        protected void HandleTerror(params List<Character>[] characters)
        {
            try
            {
                for (int i = 0; i < m_Terrified.Count; i++)
                {
                    if (!m_Terrified[i].HasEntityData<Terrified>())
                    {
                        m_Terrified.RemoveAt(i--);
                    }
                }

                for (int i = 0; i < characters.Length; i++)
                {
                    CheckTerror(characters[i]);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        protected void CheckTerror(List<Character> characters)
        {
            for (int i = 0; i < characters.Count; i++)
            {
                // Contains stops an already tracked character from being terrified twice.
                if (characters[i].HasEntityData<Terrified>() && !m_Terrified.Contains(characters[i]))
                    Terrify(characters[i]);
            }
        }

        /// <summary>
        /// Strips the objective and override that hold and shuffle commands set, so a terrified
        /// follower no longer holds its slot.
        /// </summary>
        protected void Terrify(Character character)
        {
            character.RemoveEntityData<Objective>();
            character.RemoveEntityData<OverrideData>();
            m_Terrified.Add(character);
        }

        /// <summary>
        /// Removes followers carrying Dead from each list in place; j-- checks the same slot again
        /// after each removal.
        /// </summary>
        protected void ClearDead(params List<Character>[] characters)
        {
            for (int i = 0; i < characters.Length; i++)
            {
                for (int j = 0; j < characters[i].Count; j++)
                {
                    if (characters[i][j].HasEntityData<Dead>())
                    {
                        characters[i].RemoveAt(j--);
                    }
                }
            }
        }

        /// <summary>
        /// Reorders each half of guards, split like HandlePersonalGuards, at most every half
        /// second. Within a half it finds the highest-index guard that can block. Each non-blocker
        /// below that guard then swaps with the nearest blocker beneath it. Example for the half
        /// [B, N, N, B]: the non-blocker at 2 swaps with the blocker at 0, giving [N, N, B, B].
        /// </summary>
        protected void SortGuardShields(List<Character> guards)
        {
            if ((m_LastShieldFormationChange -= Time.deltaTime) > 0f)
                return;

            int half = Mathf.CeilToInt(guards.Count / 2f);

            for (int i = half - 1; i >= 0; i--)
            {
                if (guards[i].CanBlock)
                {
                    // j stops at 1 because a non-blocker at index 0 has nothing below it to swap
                    // with.
                    for (int j = i - 1; j >= 1; j--)
                    {
                        if (!guards[j].CanBlock)
                        {
                            for (int k = j - 1; k >= 0; k--)
                            {
                                if (guards[k].CanBlock)
                                {
                                    ObiUtils.Swap(guards, j, k);
                                    break;
                                }
                            }
                        }
                    }
                    break;
                }
            }

            for (int i = guards.Count - 1; i >= half; i--)
            {
                if (guards[i].CanBlock)
                {
                    // Same pass for the back half, with half as its lower bound.
                    for (int j = i - 1; j >= half + 1; j--)
                    {
                        if (!guards[j].CanBlock)
                        {
                            for (int k = j - 1; k >= half; k--)
                            {
                                if (guards[k].CanBlock)
                                {
                                    ObiUtils.Swap(guards, j, k);
                                    break;
                                }
                            }
                        }
                    }
                    break;
                }
            }

            // The throttle is reset only after a reorder has run.
            m_LastShieldFormationChange = 0.5f;
        }

        /// <summary>
        /// Adds this commander to UpdateManager while enabled; OnDisable removes it.
        /// </summary>
        protected void OnEnable()
        {
            UpdateManager.AddItem(this);
        }

        protected void OnDisable()
        {
            UpdateManager.RemoveItem(this);
        }

        /// <summary>
        /// Empty hooks for subclasses; FootmanLieutenantController overrides LateUpdateMe.
        /// </summary>
        public virtual void UpdateMe()
        {
        }

        public virtual void FixedUpdateMe()
        {
        }

        public virtual void LateUpdateMe()
        {
        }
    }
}
