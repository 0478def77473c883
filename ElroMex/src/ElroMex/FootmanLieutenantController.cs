/*
 * Runs a lieutenant enemy that keeps a squad of personal guards around itself, sends more when the
 * squad thins, restores their morale and now and then sends them to charge the player. BeginThink
 * spawns the full squad once, waits for the lieutenant to get a target, then starts the inherited
 * DelegateOrders loop and runs Think. Think pushes orders onto the shared stack and waits on them
 * through PushOrderAndYield. LateUpdateMe removes dead guards, counts down the assault cooldown
 * and places the guards in a two-sided formation. The formation forms around the lieutenant or the
 * player, depending on m_WantGuards, which Assault_FootmanSwarm switches.
 */
using ElroMex.Components;
using System.Collections;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ElroMex
{
    [RequireComponent(typeof(Enemy))]
    public class FootmanLieutenantController : MasterController
    {
        /// <summary>
        /// Full squad size: with 16, reinforcements start at 8 guards or fewer, and an assault ends
        /// at 4 or fewer.
        /// </summary>
        [SerializeField] private int m_NumGuards = 16;
        /// <summary>
        /// Minimum seconds between reinforcement waves, measured from the time sampled before
        /// Think's 2.5 second wait.
        /// </summary>
        [SerializeField] private float m_SpawnCooldown = 30.0f;
        [SerializeField] private GameObject m_FootmanShield;
        /// <summary>
        /// Alternate template that reinforcement waves use on every odd spawn index; the opening
        /// squad uses m_FootmanShield only.
        /// </summary>
        [SerializeField] private GameObject m_Footman;
        [SerializeField] private AbilityData m_Rally;
        /// <summary>
        /// True while guards form up around the lieutenant; Assault_FootmanSwarm clears it so the
        /// same formation code closes around the player.
        /// </summary>
        private bool m_WantGuards = true;
        private List<Character> m_PersonalGuards = new List<Character>();
        /// <summary>
        /// Starts at -30 so the first reinforcement check isn't blocked: at time 5, 5 - (-30) = 35,
        /// which is over 30.
        /// </summary>
        private float m_LastFootmanSpawn = -30.0f;
        /// <summary>
        /// Counts down in LateUpdateMe; Think starts an assault once it reaches zero and no assault
        /// is running.
        /// </summary>
        private float m_AssaultCooldown = 10.0f;
        /// <summary>
        /// Non-null while an assault runs, which stops a second one from starting.
        /// </summary>
        private Coroutine m_GuardAssaultRoutine;
        /// <summary>
        /// Keeps at most one morale order on the stack until its action runs.
        /// </summary>
        private bool m_MoraleBuffInQueue = false;

        public override bool m_UseLateUpdate => true;

        protected override void Start()
        {
            base.Start();

            m_AI.Abilities.Add(m_Rally);
            StartCoroutine(BeginThink());
        }

        IEnumerator BeginThink()
        {
            yield return null;
            // Spawns the whole squad at the lieutenant's position in one frame, with no spawners
            // and no alternate template.
            yield return Spawn(m_PersonalGuards, m_FootmanShield, transform.position, m_NumGuards, false, false, null, false);

            // Yielding false just resumes on the next frame, so thinking waits here frame by frame
            // until a target exists.
            while (!m_AI.HasEntityData<TargetData>())
            {
                yield return false;
            }

            // DelegateOrders must run alongside Think, because Think's PushOrderAndYield calls
            // finish only when that loop executes their orders.
            StartCoroutine(DelegateOrders());
            yield return Think();
        }

        IEnumerator Think()
        {
            WaitForSeconds wait = new WaitForSeconds(2.5f);
            Invoke("LaunchFootmanSwarm", 5.0f);

            while (m_Player.Health > 0f && m_AI.Health > 0f)
            {
                // Sampled before the wait, so both the cooldown check and the stored spawn time
                // are 2.5 seconds behind real time.
                float absoluteTime = Time.time;
                yield return wait;

                // Storing absoluteTime in m_LastFootmanSpawn makes the difference zero, so the
                // body runs at most once per pass. Example with 16 guards and 6 left: 6 <= 8
                // holds, the footmen are summoned and 10 more are spawned.
                while (m_PersonalGuards.Count <= m_NumGuards / 2f && absoluteTime - m_LastFootmanSpawn > m_SpawnCooldown)
                {
                    yield return PushOrderAndYield(new Order(CALLUNIT.NONE, ORDERANIMATION.WAVE_BANNER, m_PersonalGuards.Count < 4 ? "event:/NPC/Speech/Captain/Captain_Summon_Emergency" : "event:/NPC/Speech/Captain/Captain_Summon_Footman", 1.5f));
                    // Reinforcements come from unseen spawners, one per frame, alternating shield
                    // and plain footmen.
                    yield return Spawn(m_PersonalGuards, m_FootmanShield, transform.position, m_NumGuards - m_PersonalGuards.Count, false, true, m_Footman, true);
                    m_LastFootmanSpawn = absoluteTime;
                }

                if (m_Terrified.Count > 2 && !m_MoraleBuffInQueue)
                {
                    // The action runs when DelegateOrders executes the order, not now. The next
                    // HandleTerror pass drops the calmed characters from m_Terrified.
                    PushOrder(new Order(CALLUNIT.NONE, ORDERANIMATION.WAVE_BANNER, "event:/NPC/Speech/Captain/Captain_Order_MoraleBuff", 1f, () =>
                    {
                        m_MoraleBuffInQueue = false;

                        foreach (Character terrified in m_Terrified)
                        {
                            terrified.RemoveEntityData<Terrified>();
                        }

                        foreach (Character personalGuard in m_PersonalGuards)
                        {
                            personalGuard.UpdateEntityData<Morale>(new Morale()
                            {
                                Value = 100.0f
                            });
                        }
                    }));

                    m_MoraleBuffInQueue = true;
                }

                if (m_AssaultCooldown <= 0.0f && m_GuardAssaultRoutine == null)
                {
                    LaunchFootmanSwarm();
                }

                // Second wait of the pass, so each pass lasts about five seconds.
                yield return wait;
            }
        }

        void LaunchFootmanSwarm()
        {
            if (m_GuardAssaultRoutine == null)
            {
                m_GuardAssaultRoutine = StartCoroutine(Assault_FootmanSwarm());
            }
        }

        IEnumerator Assault_FootmanSwarm()
        {
            // Blocks until the charge order has run, including its one-second footmen call-out.
            yield return PushOrderAndYield(new Order(CALLUNIT.FOOTMEN, ORDERANIMATION.WAVE_BANNER, "event:/NPC/Speech/Captain/Captain_Order_Charge", 0.5f));

            m_WantGuards = false;

            foreach (Character guard in m_PersonalGuards)
            {
                guard.UpdateEntityData<CooldownData>(new CooldownData(2.5f));
            }

            yield return new WaitForSeconds(2.5f);

            float time = 0f;

            // time gains one frame's delta for every two yielded frames, so at a steady frame rate
            // the limit of 8 covers about 16 seconds.
            while (time < 8f && m_Player.Health > 0f && m_PersonalGuards.Count > m_NumGuards / 4f)
            {
                foreach (Character guard in m_PersonalGuards)
                {
                    // Only guards within 5 units (25 squared) of the player are told to attack.
                    if (math.distancesq(m_Player.Transform.position, guard.Transform.position) < 25f)
                    {
                        Command_Input(guard, INPUTFLAG.BASICATTACK);
                    }
                }
                time += Time.deltaTime;
                yield return null;
                yield return null;
            }

            if (m_PersonalGuards.Count > 0)
                yield return PushOrderAndYield(new Order(CALLUNIT.FOOTMEN, ORDERANIMATION.WAVE_BANNER, "event:/NPC/Speech/Captain/Captain_Order_OnMe", 0.5f));

            m_WantGuards = true;
            // Clearing the handle last lets LaunchFootmanSwarm start the next assault, due 10 to
            // 30 seconds later.
            m_AssaultCooldown = Random.Range(10.0f, 30.0f);
            m_GuardAssaultRoutine = null;
        }

        public override void LateUpdateMe()
        {
            base.LateUpdateMe();
            // Dead guards leave the list first, so the formation code never positions a dead
            // character.
            ClearDead(m_PersonalGuards);

            m_AssaultCooldown -= Time.deltaTime;

            if (m_AI.Health <= 0f)
                return;

            // Guards stand 2 units from the lieutenant. Around the player they stand 3.5 units
            // out, or 6 while the player is airborne, and point -1 brings the middle columns one
            // unit closer instead of pushing them out.
            if (m_WantGuards)
                HandlePersonalGuards(m_AI.Transform.position, 2f);
            else
                HandlePersonalGuards(m_Player.Transform.position, m_Player.Grounded ? 3.5f : 6f, -1f);

            HandleTerror(m_PersonalGuards);

            // Reapplied every late update, so the lieutenant's morale stays at 100 and any travel
            // or entry data is removed again.
            m_AI.UpdateEntityData<Morale>(new Morale() { Value = 100f });
            m_AI.RemoveEntityData<TravelData>();
            m_AI.RemoveEntityData<EntryData>();
        }

        /// <summary>
        /// Places the offense half to the target's left and the defense half to its right, in rows
        /// of four. Each guard aims at where the target was ReactionTime ago, plus half of its
        /// velocity at that moment.
        /// </summary>
        void HandlePersonalGuards(Vector2 _targetPos, float distance, float point = 1.0f)
        {
            // Runs first so the shield order is settled before indices become slots.
            SortGuardShields(m_PersonalGuards);

            /// OFFENSE
            DynamicBuffer<History> targetHistory = m_WantGuards ? m_AI.GetEntityBuffer<History>() : m_Player.GetEntityBuffer<History>();
            // Offense takes the larger half: with 7 guards, indices 0 to 3 are offense and 4 to 6
            // defense, the same split SortGuardShields uses.
            int offenseGroup = Mathf.CeilToInt(m_PersonalGuards.Count / 2.0f);
            for (int i = 0; i < offenseGroup; i++)
            {
                Character character = m_PersonalGuards[i];
                if (character.HasEntityData<Terrified>())
                    continue;

                Personality personality = character.GetEntityData<Personality>();
                History history = History.Get(ref targetHistory, personality.ReactionTime);
                Vector2 seekPosition = (Vector2)(history.Position + history.Velocity / 2f);

                // Column is i mod 4, and each row of four sits 1.5 units further out. With
                // distance 2 and point 1, i 0 stands 2 left, i 1 stands 3 left, and i 5 stands 3 +
                // 1.5 = 4.5 left.
                int xPosition = i % 4;
                int depthIndex = Mathf.FloorToInt(i / 4f);
                Vector2 destination = seekPosition + Vector2.left * (((xPosition == 1 || xPosition == 2) ? distance + point : distance) + (depthIndex * 1.5f));

                // USING THE DIFFERENCE IN THE TRANSITION TO TWEAK PROCESSING NEEDS
                float difference = math.distancesq((float2)(destination / new Vector2(1f, 3f)), (float2)((Vector2)character.Transform.position / new Vector2(1f, 3f)));
                Command_HoldPosition(character, destination);
                character.UpdateEntityData<OverrideData>(new OverrideData { Type = OVERRIDETYPE.SHUFFLE, Shuffle = difference <= 3f ? 1 : 0 });
                // Columns 0 to 3 give footings -1.75, -0.58, 0.58 and 1.75, which the next line
                // turns into sorting orders 9, 8, 6 and 5.
                character.Footing = math.lerp(-1.75f, 1.75f, (xPosition / 3f));
                character.SortingOrder = 7 - (int)math.round(math.clamp(character.Footing * 2f, -2f, 2f));
            }

            /// DEFENSE
            for (int i = offenseGroup; i < m_PersonalGuards.Count; i++)
            {
                Character character = m_PersonalGuards[i];
                if (character.HasEntityData<Terrified>())
                    continue;

                Personality personality = character.GetEntityData<Personality>();
                History history = History.Get(ref targetHistory, personality.ReactionTime);
                Vector2 seekPosition = (Vector2)(history.Position + history.Velocity / 2f);

                int xPosition = i % 4;
                // Depth counts from the start of the defense half, while the column still comes
                // from the overall index.
                int depthIndex = Mathf.FloorToInt((i - offenseGroup) / 4.0f);
                Vector2 destination = seekPosition + Vector2.right * (((xPosition == 1 || xPosition == 2) ? distance + point : distance) + (depthIndex * 1.5f));
                float difference = math.distancesq((float2)(destination / new Vector2(1f, 3f)), (float2)((Vector2)character.Transform.position / new Vector2(1f, 3f)));
                Command_HoldPosition(character, destination);
                character.UpdateEntityData<OverrideData>(new OverrideData { Type = OVERRIDETYPE.SHUFFLE, Shuffle = difference <= 3f ? 1 : 0 });
                character.Footing = math.lerp(-1.75f, 1.75f, (xPosition / 3f));
                character.SortingOrder = 7 - (int)math.round(math.clamp(character.Footing * 2f, -2f, 2f));
            }
        }
    }
}
