/*
 * Commands a boss unit and the archer and halberdier squads it spawns against the player. Start
 * adds two rally abilities and launches BeginThink, which spawns both squads and strips the
 * halberdiers' basic attacks. It then starts the BraceSoldiers and DelegateOrders coroutines,
 * waits for a target and hands control to the Think loop, which respawns depleted squads, launches
 * archer volleys and queues morale buffs. Each LateUpdateMe reacts to the player's charge or
 * hellfire, lays both squads out in ranks behind delayed commander positions, and fires the
 * commander's own spear attacks. HandleHalberds rebuilds m_FrontRank every frame, and
 * BraceSoldiers reads it. m_ArcherAssaultRoutine keeps volleys and archer respawns from
 * overlapping.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using ElroMex.Components;
using Unity.Entities;
using Unity.Collections;
using System;
using ElroMex.TeamBased;
using System.Linq;

namespace ElroMex
{
    public class CommanderController : MasterController
    {
        /// <summary>
        /// Refreshed from the player's entity data on every LateUpdateMe that runs.
        /// </summary>
        private Location m_PlayerLocation;
        /// <summary>
        /// Resolved once in Start from the archer post's world position.
        /// </summary>
        private Location m_ArcherPostLocation;

        /// <summary>
        /// Both rally abilities are appended to the commander's ability list in Start.
        /// </summary>
        [SerializeField]
        private AbilityData m_Rally1;
        [SerializeField]
        private AbilityData m_Rally2;

        [SerializeField] private GameObject m_FootmanShield;
        [SerializeField] private GameObject m_Footman;
        /// <summary>
        /// Each squad's prefab and its full size: the initial spawn uses that size, and Think tops
        /// a squad back up to it once it falls to half.
        /// </summary>
        [SerializeField] private GameObject m_Archer;
        [SerializeField] private int m_NumArchers;
        [SerializeField] private GameObject m_Halberdier;
        [SerializeField] private int m_NumHalberdiers;
        /// <summary>
        /// Archer respawns appear 6 units above this post.
        /// </summary>
        [SerializeField] private Transform m_ArcherPost;

        public override bool m_UseLateUpdate => true;

        /// <summary>
        /// Filled and laid out only by HandlePersonalGuards, split into left and right halves.
        /// </summary>
        private List<Character> m_PersonalGuards = new List<Character>();
        private List<Character> m_Archers = new List<Character>();
        private List<Character> m_Halberdiers = new List<Character>();
        /// <summary>
        /// UniqueIDs of non-terrified halberdiers whose list index is 3 or more (file above zero).
        /// It is cleared and refilled by HandleHalberds every frame, and BraceSoldiers checks it
        /// before letting a unit block.
        /// </summary>
        private List<uint> m_FrontRank = new List<uint>();

        /// <summary>
        /// Non-null only while Assault_ArcherVolley runs. LaunchArcherAssault and the archer
        /// respawn both wait until it is null.
        /// </summary>
        private Coroutine m_ArcherAssaultRoutine;
        private Coroutine m_GuardAssaultRoutine;

        /// <summary>
        /// Starting at -30 means Think's "more than 30 seconds since the last spawn" test already
        /// passes once game time exceeds zero.
        /// </summary>
        private float m_LastArcherSpawn = -30f;
        /// <summary>
        /// Ticks down every frame. When it reaches zero, Think launches a volley, and each volley
        /// resets it to a random 10 to 30 seconds.
        /// </summary>
        private float m_ArcherAssaultCooldown = 30f;

        private float m_LastFootmanSpawn = -30f;

        private bool m_WantGuards = false;

        /// <summary>
        /// Seconds a stampede or hellfire must last before the commander braces. It only counts
        /// down while one is seen, and it is restored to 0.1 only in the reset branch in
        /// LateUpdateMe.
        /// </summary>
        private float m_BraceReactionTime = 0.1f;

        /// <summary>
        /// Interval between the fear broadcasts sent after the commander dies.
        /// </summary>
        private float m_TerrifyTimer = 2.5f;

        /// <summary>
        /// Stops Think from queueing a second morale-buff order before the first one's callback has
        /// run.
        /// </summary>
        private bool m_MoraleBuffInQueue = false;

        /// <summary>
        /// While true, HandleAttacks holds back spear attacks, and LateUpdateMe may reset the brace
        /// timer.
        /// </summary>
        private bool m_BraceInQueue = false;

        /// <summary>
        /// Can go negative while no attack range matches, so a strike fires the first frame a range
        /// does match.
        /// </summary>
        private float m_SpearCooldown = 0f;

        protected override void Start()
        {
            base.Start();

            m_AI.Abilities.Add(m_Rally1);
            m_AI.Abilities.Add(m_Rally2);
            StartCoroutine(BeginThink());

            m_ArcherPostLocation = NavigationDataGenerator.instance.GetLocation((float2)(Vector2)(m_ArcherPost.transform.position), new Location(-1, -1));
        }

        public override void LateUpdateMe()
        {
            base.LateUpdateMe();
            // This keeps counting down during a volley, but Think only reads it when no volley is
            // running.
            m_ArcherAssaultCooldown -= Time.deltaTime;
            m_PlayerLocation = m_Player.GetEntityData<Location>();

            // Runs before the formation passes below, which take each unit's rank and file from
            // its list index.
            ClearDead(m_Archers, m_Halberdiers);

            // Once the commander is dead, a -100 morale event is cast every 2.5 seconds. Returning
            // here skips the formations, the attacks and the morale pin.
            if (m_AI.Health <= 0f)
            {
                if ((m_TerrifyTimer -= Time.deltaTime) <= 0f)
                {
                    m_AI.CastMoraleEvent(-100f, MoraleEvent.CONDITION.TRIGGER_TEST | MoraleEvent.CONDITION.COMMANDER_LOST | MoraleEvent.CONDITION.SHARE_TEAM, 40f);
                    m_TerrifyTimer = 2.5f;
                }
                return;
            }

            if (m_AI.HasEntityData<TargetData>())
            {
                // Squared distance, so 600 is about 24.5 units and 350 about 18.7.
                float distance = math.distancesq((float2)(Vector2)(m_Player.Transform.position), (float2)(Vector2)(m_AI.Transform.position));
                bool braced = false;

                // Stampede bracing needs the same platform, range, and the player closing in: the
                // distance after adding one velocity step must be smaller than the current one.
                if ((m_Player.IsPlayingAnimation("Player_Monster_Stampede_Intro") || m_Player.IsPlayingAnimation("Player_Monster_Stampede_Loop")) && m_AI.GetEntityData<Location>().platformId == m_Player.GetEntityData<Location>().platformId
                    && distance < 600f
                    && distance > math.distancesq((float2)(Vector2)(m_Player.Transform.position) + (float2)m_Player.Velocity, (float2)(Vector2)(m_AI.Transform.position)))
                {
                    if ((m_BraceReactionTime -= Time.deltaTime) <= 0f)
                    {
                        // Input follows the player's horizontal velocity, clamped to ±1.3; a
                        // velocity x of -4 gives -1.3.
                        m_AI.JoystickInput = new float2(math.clamp(m_Player.Velocity.x, -1.3f, 1.3f), 0f);
                        m_AI.UpdateDirection();
                        braced = true;
                    }
                }

                if (!braced && m_Player.IsPlayingAnimation("Player_Monster_Hellfire"))
                {
                    if ((m_BraceReactionTime -= Time.deltaTime) <= 0f && distance < 350f)
                    {
                        // The offset is multiplied by 1000, which turns it into a near-sign value
                        // pointing away from the player. With the commander 2 units to the right,
                        // 2000 clamps to 1.3.
                        m_AI.JoystickInput = new float2(math.clamp((m_AI.Transform.position.x - m_Player.Transform.position.x) * 1000f, -1.3f, 1.3f), 0f);
                        m_AI.UpdateDirection();
                        braced = true;
                    }
                }

                // The timer is re-armed only when no brace happened this frame and a brace was
                // flagged as queued.
                if (!braced && m_BraceInQueue)
                {
                    m_BraceInQueue = false;
                    m_BraceReactionTime = 0.1f;
                }
            }

            // 4 is the base horizontal gap between the commander and the nearest halberdier slot.
            HandleHalberds(Vector2.zero, 4f);
            HandleArchers(m_ArcherPost);
            HandleTerror(m_Archers, m_Halberdiers);
            HandleAttacks();
            // Pinned every living frame, so the commander's own morale never stays below 100.
            m_AI.UpdateEntityData<Morale>(new Morale { Value = 100f });
            m_AI.RemoveEntityData<TravelData>();
            m_AI.RemoveEntityData<EntryData>();
        }

        /// <summary>
        /// Runs every frame while the commander and the player are both alive. Each living,
        /// non-terrified halberdier with an Objective either braces (blocks and guards with a 0.5 s
        /// cooldown) or drops its guard. When the loop ends, guard and block are cleared on every
        /// halberdier.
        /// </summary>
        private System.Collections.IEnumerator BraceSoldiers()
        {
            while (m_AI.Health > 0f && m_Player.Health > 0f)
            {
                float2 commanderPos = m_AI.GetEntityData<Position>().Value.xy;
                foreach (var character in m_Halberdiers)
                {
                    if (character.Health > 0f && !character.HasEntityData<Terrified>() && character.HasEntityData<Objective>())
                    {
                        Objective objectivedata = character.GetEntityData<Objective>();
                        float2 unitpos = character.GetEntityData<Position>().Value.xy;
                        float2 playerpos = m_Player.GetEntityData<Position>().Value.xy;
                        float dir = (playerpos.x - unitpos.x);
                        // The sign of dir is compared with Facing. Player at x=10, unit at x=4:
                        // dir=6, sign 1, and a Facing of 1 gives a difference of 0, which counts
                        // as facing.
                        bool facing = math.abs(math.clamp(dir / math.abs(dir), -1f, 1f) - character.Facing.Value) < 0.5f;
                        // Bracing needs all of these: facing the player, listed in m_FrontRank,
                        // within 1 unit of its objective's x, within about 27.4 units of the
                        // player, and the player more than about 4.5 units from the commander.
                        if (facing && m_FrontRank.Contains(character.UniqueID) && math.distancesq(objectivedata.Position.x, unitpos.x) < 1f && math.distancesq(playerpos, unitpos) < 750f && math.distancesq(playerpos, commanderPos) > 20f)
                        {
                            character.CanBlock = true;
                            character.IsGuarding = true;
                            character.UpdateEntityData(new CooldownData(0.5f));
                        }
                        else
                        {
                            if (!facing && character.Shuffle)
                            {
                                // A float2 built from one value fills both components, so this
                                // steers the unit opposite to its current facing.
                                character.JoystickInput = new float2(character.Facing.Value * -1f);
                                character.UpdateDirection();
                            }
                            character.CanBlock = false;
                            character.IsGuarding = false;
                        }
                    }
                }
                yield return null;
            }
            foreach (var character in m_Halberdiers)
            {
                character.IsGuarding = false;
                character.CanBlock = false;
            }
            yield return null;
        }

        /// <summary>
        /// Uses the commander's target, predicted one velocity step ahead, to choose a spear
        /// attack. Without a target the method returns before the cooldown is decremented, so the
        /// cooldown stays frozen.
        /// </summary>
        private void HandleAttacks()
        {
            if (!m_AI.TryGetEntityData<TargetData>(out TargetData targetdata))
            {
                return;
            }

            m_AI.GetEntity(out Entity ai, out EntityManager entityManager);
            if (!entityManager.Exists(targetdata.Value))
            {
                return;
            }

            float2 target = entityManager.GetComponentData<Position>(targetdata.Value).Value.xy + entityManager.GetComponentData<CharacterData>(targetdata.Value).velocity;
            float2 pos = (float2)(Vector2)(m_AI.Transform.position);
            float distance = math.distance(target, pos);
            // The cooldown is decremented before the brace flag is checked, so it keeps ticking
            // even while a brace is queued.
            if ((m_SpearCooldown -= Time.deltaTime) <= 0f && !m_BraceInQueue)
            { 
                // Heavy attack when the target is 3 to 6 units away and more than 1 unit above the
                // commander; the cooldown becomes 3 seconds.
                if (distance > 3f && distance < 6f && (target.y - pos.y) > 1f)
                {
                    Command_Input(m_AI, INPUTFLAG.HEAVYATTACK);
                    m_SpearCooldown = 3f;
                    return;
                }

                // Basic attack when the target is 1 to 3 units away and level within 0.25 units;
                // the cooldown becomes 0.5 seconds.
                if (distance > 1f && distance < 3f && math.abs(target.y - pos.y) < 0.25f)
                {
                    Command_Input(m_AI, INPUTFLAG.BASICATTACK);
                    m_SpearCooldown = 0.5f;
                }
            }
        }

        /// <summary>
        /// Startup order: archers, then halberdiers, one frame, then attack edits. Bracing and
        /// order delegation start before the commander has a target, and squad targets sync only
        /// once it has one.
        /// </summary>
        private IEnumerator BeginThink()
        {
            yield return Spawn(m_Archers, m_Archer, (Vector2)(transform.position), m_NumArchers, false, false);
            yield return Spawn(m_Halberdiers, m_Halberdier, (Vector2)(transform.position), m_NumHalberdiers, false, false);

            yield return null;
            ResetHalberdAttacks(m_Halberdiers);

            StartCoroutine(BraceSoldiers());
            StartCoroutine(DelegateOrders());

            // Yielding false just waits one frame per check.
            while (!m_AI.HasEntityData<TargetData>())
                yield return false;

            SyncTargets(m_Archers);
            SyncTargets(m_Halberdiers);

            m_AI.UpdateEntityData<Thinking>(new Thinking { Duration = 10f });

            // After a short pause, the sighting order with the banner wave is pushed and awaited
            // before the first volley is launched.
            yield return new WaitForSeconds(0.9f);
            yield return PushOrderAndYield(new Order(CALLUNIT.NONE, ORDERANIMATION.WAVE_BANNER, "event:/NPC/Speech/Captain/Captain_Monster_Sighted", 4f));

            LaunchArcherAssault();
            yield return Think();
        }

        /// <summary>
        /// A cycle lasts at least 5 seconds: two 2.5-second waits. absoluteTime is taken before the
        /// first wait, so recorded spawn times are earlier than the real ones.
        /// </summary>
        private IEnumerator Think()
        {
            WaitForSeconds wait = new WaitForSeconds(2.5f);
            while (m_Player.Health > 0f && m_AI.Health > 0f)
            {
                float absoluteTime = Time.time;
                SyncTargets(m_Archers);
                SyncTargets(m_Halberdiers);

                yield return wait;

                // After a spawn, continue re-checks both squads. That squad's spawn time was just
                // stamped, so its branch cannot fire twice in one cycle.
                while (true)
                {
                    // With 6 halberdiers, a respawn triggers at 3 or fewer and adds 6 minus the
                    // current count.
                    if (m_Halberdiers.Count <= (m_NumHalberdiers / 2f) && absoluteTime - m_LastFootmanSpawn > 30f)
                    {
                        yield return PushOrderAndYield(new Order(CALLUNIT.NONE, ORDERANIMATION.NONE, "event:/NPC/Speech/Captain/Captain_Summon_Halberdiers", 1.5f));
                        yield return Spawn(m_Halberdiers, m_Halberdier, (Vector2)(transform.position), m_NumHalberdiers - m_Halberdiers.Count, false, true, null, true);
                        ResetHalberdAttacks(m_Halberdiers);
                        m_LastFootmanSpawn = absoluteTime;
                        continue;
                    }

                    // Archers are not refilled during a volley. With fewer than 2 left, the
                    // emergency line plays instead.
                    if (m_Archers.Count <= (m_NumArchers / 2f) && absoluteTime - m_LastArcherSpawn > 30f && m_ArcherAssaultRoutine == null)
                    {
                        yield return PushOrderAndYield(new Order(CALLUNIT.NONE, ORDERANIMATION.NONE, m_Archers.Count < 2f ? "event:/NPC/Speech/Captain/Captain_Summon_Emergency" : "event:/NPC/Speech/Captain/Captain_Summon_Archers", 1.5f));
                        yield return Spawn(m_Archers, m_Archer, m_ArcherPost.transform.position + Vector3.up * 6f, m_NumArchers - m_Archers.Count, false, true, null, true);
                        ResetArcherAttacks(m_Archers);
                        m_LastArcherSpawn = absoluteTime;
                        continue;
                    }
                    break;
                }

                if (m_ArcherAssaultCooldown <= 0f && m_ArcherAssaultRoutine == null)
                {
                    LaunchArcherAssault();
                }

                // m_Terrified comes from the base controller. The buff's callback clears the queue
                // flag, lifts Terrified from those units and resets both squads to full morale.
                if (m_Terrified.Count > 2 && !m_MoraleBuffInQueue)
                {
                    PushOrder(new Order(CALLUNIT.NONE, ORDERANIMATION.WAVE_BANNER, "event:/NPC/Speech/Captain/Captain_Order_MoraleBuff", 1f, () =>
                    {
                        m_MoraleBuffInQueue = false;
                        foreach (var character in m_Terrified)
                        {
                            character.RemoveEntityData<Terrified>();
                        }
                        foreach (var character in m_Archers)
                        {
                            character.UpdateEntityData(new Morale { Value = 100f });
                        }
                        foreach (var character in m_Halberdiers)
                        {
                            character.UpdateEntityData(new Morale { Value = 100f });
                        }
                    }));
                    m_MoraleBuffInQueue = true;
                }
                yield return wait;
            }
        }

        /// <summary>
        /// Starts a volley only if none is running, keeping at most one active.
        /// </summary>
        private void LaunchArcherAssault()
        {
            if (m_ArcherAssaultRoutine == null)
                m_ArcherAssaultRoutine = StartCoroutine(Assault_ArcherVolley());
        }

        /// <summary>
        /// Sets every archer to fire at the player: zero cooldown, up to 0.25 s between shots,
        /// range 1 to 50, and the volley fire group. The volley holds for up to 10 seconds while
        /// more than 3 archers remain. Afterwards the normal attacks come back, with staggered
        /// cooldowns and a new 10 to 30 second wait.
        /// </summary>
        private IEnumerator Assault_ArcherVolley()
        {
            yield return PushOrderAndYield(new Order(CALLUNIT.ARCHERS, ORDERANIMATION.WAVE_SWORD, "event:/NPC/Speech/Captain/Captain_Order_Attack", 0.5f));

            m_Player.GetEntity(out Entity player, out _);

            foreach (var archer in m_Archers)
            {
                DynamicBuffer<AttackData> buffer = archer.GetEntityBuffer<AttackData>();
                if (buffer.IsCreated)
                {
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        var attack = buffer[i];
                        if (attack.input == INPUTFLAG.BASICATTACK)
                        {
                            attack.cooldown = 0f;
                            attack.minCooldown = 0f;
                            attack.maxCooldown = 0.25f;
                            attack.minDistance = 1f;
                            attack.maxDistance = 50f;
                            buffer[i] = attack;
                        }
                    }
                }

                archer.RemoveEntityData<CooldownData>();
                archer.UpdateEntityData(new TargetData { Value = player });
                archer.UpdateEntityData(new SimpleLineOfSightData { angle = 180f, distance = 50f });
                archer.UpdateSharedEntityData(new FireGroup { type = FireGroupType.VOLLEY }, false);
            }

            float time = 0f;
            while ((time += Time.deltaTime) < 10f && m_Archers.Count > 3)
                yield return null;

            // The release order is skipped when one archer or none is left.
            if (m_Archers.Count > 1)
                yield return PushOrderAndYield(new Order(CALLUNIT.ARCHERS, ORDERANIMATION.WAVE_BANNER, "event:/NPC/Speech/Captain/Captain_Order_ReleaseAtWill", 2f));

            ResetArcherAttacks(m_Archers);

            foreach (var archer in m_Archers)
            {
                // Random cooldowns of 3 to 10 seconds spread the archers' next shots apart.
                archer.UpdateEntityData(new CooldownData(UnityEngine.Random.Range(3f, 10f)));
            }
            m_ArcherAssaultRoutine = null;
            m_ArcherAssaultCooldown = UnityEngine.Random.Range(10f, 30f);
        }

        /// <summary>
        /// Restores the normal archer basic attack: 2.5 s initial cooldown, 3 to 10 s between
        /// shots, range 0 to 50, and no fire group.
        /// </summary>
        private void ResetArcherAttacks(List<Character> characters)
        {
            foreach (Character character in characters)
            {
                DynamicBuffer<AttackData> buffer = character.GetEntityBuffer<AttackData>();
                if (buffer.IsCreated)
                {
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        var attack = buffer[i];
                        if (attack.input == INPUTFLAG.BASICATTACK)
                        {
                            attack.cooldown = 2.5f;
                            attack.minCooldown = 3f;
                            attack.maxCooldown = 10f;
                            attack.minDistance = 0f;
                            attack.maxDistance = 50f;
                            buffer[i] = attack;
                        }
                    }
                }

                character.UpdateSharedEntityData(new FireGroup { type = FireGroupType.NONE }, false);
                character.UpdateEntityData(new SimpleLineOfSightData { angle = 180f, distance = 50f });
            }
        }

        /// <summary>
        /// Removes every basic attack entry. Decrementing i makes the next check look at the entry
        /// that shifted into the freed slot, so [BASIC, BASIC, HEAVY] ends as [HEAVY].
        /// </summary>
        private void ResetHalberdAttacks(List<Character> characters)
        {
            foreach (Character character in characters)
            {
                var attacks = character.GetEntityBuffer<AttackData>();
                if (attacks.IsCreated)
                {
                    for (int i = 0; i < attacks.Length; i++)
                    {
                        var attack = attacks[i];
                        if (attack.input == INPUTFLAG.BASICATTACK)
                        {
                            attacks.RemoveAt(i--);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Archers form behind the commander on the side away from the player. Both positions are
        /// read from history, delayed by each archer's reaction time. Terrified archers are skipped
        /// but keep their index slot.
        /// </summary>
        private void HandleArchers(Transform target)
        {
            DynamicBuffer<History> aiHistory = m_AI.GetEntityBuffer<History>();
            DynamicBuffer<History> playerHistory = m_Player.GetEntityBuffer<History>();
            bool hasTarget = m_AI.HasEntityData<TargetData>();
            float distance = 2.5f;
            for (int i = 0; i < m_Archers.Count; i++)
            {
                Character c = m_Archers[i];
                if (c.HasEntityData<Terrified>())
                    continue;

                Personality personality = c.GetEntityData<Personality>();
                float2 controllerPos = History.Get(ref aiHistory, personality.ReactionTime).Position;
                // Without a target, the player is assumed to be 6 units to the right, so the
                // archers form to the left.
                float2 playerPos = (hasTarget ? History.Get(ref playerHistory, personality.ReactionTime).Position : (controllerPos + new float2(6f, 0f)));
                const int ranks = 3;
                int rank = i % ranks;
                int file = Mathf.FloorToInt((float)i / ranks);

                // For i=4, rank is 1 and file is 1, so the gap is 2.5 + 0.2 + 1.5 = 4.2 units.
                float rankDistance = distance + rank * 0.2f + file * 1.5f;
                // The large factor turns the offset into a sign of ±1 unless the two x positions
                // nearly coincide.
                float2 shift = new float2(math.clamp((controllerPos.x - playerPos.x) * 1000000f, -1f, 1f), 0f);

                float2 archerPos = controllerPos + (shift * rankDistance);

                Command_HoldPosition(c, archerPos);

                // Ranks 0, 1 and 2 get footing -1.75, 0 and 1.75, which gives sorting orders 9, 7
                // and 5.
                c.Footing = math.lerp(-1.75f, 1.75f, rank / (ranks - 1f));
                c.SortingOrder = 7 - (int)math.round(math.clamp(c.Footing * 2f, -2f, 2f));
            }
        }

        /// <summary>
        /// Halberdiers form between the commander and the player, each slot holding 4 + 0.2·rank +
        /// 2·file units from the delayed commander position.
        /// </summary>
        private void HandleHalberds(float2 targetPos, float distance)
        {
            DynamicBuffer<History> aiHistory = m_AI.GetEntityBuffer<History>();
            DynamicBuffer<History> playerHistory = m_Player.GetEntityBuffer<History>();
            bool hasTarget = m_AI.HasEntityData<TargetData>();
            m_FrontRank.Clear();
            for (int i = 0; i < m_Halberdiers.Count; i++)
            {
                Character c = m_Halberdiers[i];
                if (c.HasEntityData<Terrified>())
                    continue;

                Personality personality = c.GetEntityData<Personality>();
                float2 controllerPos = History.Get(ref aiHistory, personality.ReactionTime).Position;
                float2 playerPos = (hasTarget ? History.Get(ref playerHistory, personality.ReactionTime).Position : (controllerPos + new float2(6f, 0f)));
                int rank = i % 3;
                int file = Mathf.FloorToInt((float)i / 3f);
                float2 actualpos = (float2)(Vector2)(c.Transform.position);
                // The sign is opposite to the archers' shift, so halberdiers stand on the player's
                // side.
                float2 shift = new float2(math.clamp((playerPos.x - controllerPos.x) * 1000000f, -1f, 1f), 0f);

                float2 endPos = controllerPos + (shift * (distance + rank * 0.2f + file * 2f));
                float disttotarg = math.distancesq(endPos, actualpos);
                float disttoorder = math.distancesq(playerPos, actualpos);

                Command_HoldPosition(c, endPos);

                // The unit shuffles while within 2 units of its slot or within 5 units of the
                // player, since both values are squared distances.
                c.UpdateEntityData(new OverrideData { Type = OVERRIDETYPE.SHUFFLE, Shuffle = (int)(disttotarg <= 4f || disttoorder < 25f ? 1 : 0) });
                if (file > 0f)
                    m_FrontRank.Add(c.UniqueID);
                // Ranks 0, 1 and 2 get footing -1.5, 0 and 1.5, which gives sorting orders 9, 7
                // and 5.
                c.Footing = math.lerp(-1.5f, 1.5f, rank / 2f);
                c.SortingOrder = 7 - (int)math.round(math.clamp(c.Footing * 2f, -2f, 2f));
            }
        }

        /// <summary>
        /// After SortGuardShields, the first ceil(n/2) guards line up to the left of targetPos and
        /// the rest to the right. The middle rank stands `point` further out. With 5 guards,
        /// indices 0 to 2 go left and 3 to 4 go right.
        /// </summary>
        private void HandlePersonalGuards(Vector2 targetPos, float distance, float point = 1f)
        {
            SortGuardShields(m_PersonalGuards);
            int header = Mathf.CeilToInt(m_PersonalGuards.Count / 2f);
            for (int i = 0; i < header; i++)
            {
                Character c = m_PersonalGuards[i];
                if (c.HasEntityData<Terrified>())
                    continue;

                int rank = i % 3;
                int file = Mathf.FloorToInt((float)i / 3f);
                // With distance 2 and point 1, guard 1 (rank 1) stands 3 units left of targetPos.
                Vector2 archerPos = targetPos + Vector2.left * ((rank == 1 ? distance + point : distance) + file * 2f);
                float disttotarg = math.distancesq(archerPos, (float2)(Vector2)(c.Transform.position));

                Command_HoldPosition(c, (float2)archerPos);

                c.UpdateEntityData(new OverrideData { Type = OVERRIDETYPE.SHUFFLE, Shuffle = (int)(disttotarg <= 3f ? 1 : 0) });
                // Ranks 0, 1 and 2 give footing -1.5, 0 and 1.5.
                c.Footing = math.clamp((rank - 1) * 2f, -1.5f, 1.5f);
                c.SortingOrder = 7 - (int)math.round(math.clamp(c.Footing * 2f, -2f, 2f));
            }

            for (int i = header; i < m_PersonalGuards.Count; i++)
            {
                Character c = m_PersonalGuards[i];
                if (c.HasEntityData<Terrified>())
                    continue;

                // Rank uses the full index while file uses the offset from header, so with header
                // 3, guard 3 gets rank 0 and file 0.
                int rank = i % 3;
                int file = Mathf.FloorToInt((float)(i - header) / 3f);
                Vector2 archerPos = targetPos + Vector2.right * ((rank == 1 ? distance + point : distance) + file * 2);
                float disttotarg = math.distancesq(archerPos, (float2)(Vector2)(c.Transform.position));


                Command_HoldPosition(c, (float2)archerPos);

                c.UpdateEntityData(new OverrideData { Type = OVERRIDETYPE.SHUFFLE, Shuffle = (int)(disttotarg <= 3f ? 1 : 0) });
                c.Footing = math.clamp((rank - 1) * 2f, -1.5f, 1.5f);
                c.SortingOrder = 7 - (int)math.round(math.clamp(c.Footing * 2f, -2f, 2f));
            }
        }
    }
}
