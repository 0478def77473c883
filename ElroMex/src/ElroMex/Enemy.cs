using System.Collections;
using ElroMex.Components;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// A character driven by the AI systems: they find it as a component object of its entity,
    /// press its buttons through InputListener and steer it through JoystickInput.
    /// </summary>
    public class Enemy : Character
    {
        /// <summary>
        /// Enemies alive in the level. Each one counts itself when it wakes and uncounts itself
        /// when it dies, or when it goes without dying; minions uncount themselves when they start.
        /// </summary>
        public static int AliveCount;

        /// <summary>
        /// How much farther than its combat distance the enemy keeps while it shuffles.
        /// </summary>
        public float m_ShuffleDistance = 0.5f;

        bool m_Disintegrating;
        bool m_Uncounted;

        protected override void Awake()
        {
            ClassType = CLASSTYPE.ENEMY;
            base.Awake();
            // A PersonalityComponent on the enemy only overwrites this rolled personality.
            this.UpdateEntityData(Personality.Random());

            AliveCount++;
            OnDeath += OnEnemyDeath;
        }

        void OnEnemyDeath(Character character)
        {
            if (!HasEntityData<MinionData>())
                AliveCount--;
            m_Uncounted = true;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (!m_Uncounted && GetComponent<MinionComponent>() == null)
                AliveCount--;
        }

        /// <summary>
        /// Makes the given character this enemy's target at once.
        /// </summary>
        public void SetTarget(Character target)
        {
            if (target != null && target.GetEntity(out var targetEntity, out _))
                this.UpdateEntityData(new TargetData(targetEntity));
        }

        /// <summary>
        /// Adds an attack to the enemy's move list.
        /// </summary>
        public void AddAttack(AttackData attack)
        {
            if (!GetEntity(out var entity, out var manager))
                return;

            var attacks = manager.HasComponent<AttackData>(entity) ? manager.GetBuffer<AttackData>(entity) : manager.AddBuffer<AttackData>(entity);
            attacks.Add(attack);
        }

        /// <summary>
        /// Plans a search from where the target was last seen: watch that spot, go there, then
        /// sweep the platform the way the target went and back. Paranoid enemies repeat the sweep.
        /// With replace the previous plan is dropped, otherwise the steps are added after it.
        /// </summary>
        public void CreateSearchPlan(bool replace, SearchPlan.CONTEXT context)
        {
            if (!GetEntity(out var entity, out var manager) || !manager.HasComponent<LastKnownTargetLocationData>(entity))
                return;

            var lastSeen = manager.GetComponentData<LastKnownTargetLocationData>(entity);
            var personality = GetEntityData<Personality>(manager, entity);
            float sight = manager.HasComponent<SimpleLineOfSightData>(entity) ? manager.GetComponentData<SimpleLineOfSightData>(entity).distance : 10f;

            var plan = manager.HasComponent<SearchPlan>(entity) ? manager.GetBuffer<SearchPlan>(entity) : manager.AddBuffer<SearchPlan>(entity);
            if (replace)
                plan.Clear();

            plan.Add(new SearchPlan
            {
                Objective = Objective.WatchPosition(sight, personality, lastSeen.Location, lastSeen.Position),
                Context = context
            });

            plan.Add(new SearchPlan
            {
                Objective = SearchStep(lastSeen.Position, lastSeen.Location, 2f),
                Context = context
            });

            int direction = lastSeen.Direction.x < 0f ? -1 : 1;
            int repeat = (int)math.round(personality.Paranoia * 2f);

            AddSweep(plan, lastSeen.Location, direction, sight, repeat, context);
            AddSweep(plan, lastSeen.Location, -direction, sight, repeat, context);
        }

        /// <summary>
        /// Adds a walk along the platform to where sight ends or the platform does.
        /// </summary>
        static void AddSweep(DynamicBuffer<SearchPlan> plan, Location from, int direction, float distance, int repeat, SearchPlan.CONTEXT context)
        {
            if (NavigationSystem.instance == null || NavigationDataGenerator.instance == null || from.platformId < 0 || from.tileId < 0)
                return;

            if (NavigationSystem.instance.SeekPlatform(from, direction, distance, out var results, false, false))
            {
                plan.Add(new SearchPlan
                {
                    Objective = SearchStep(NavigationDataGenerator.instance.GetTile(results.destination).point, results.destination, 1.5f),
                    Repeat = repeat,
                    Context = context
                });
            }

            results.Dispose();
        }

        static Objective SearchStep(float2 position, Location location, float distance)
        {
            return new Objective
            {
                Distance = distance,
                Location = location,
                Position = position,
                Issuer = OBJECTIVEISSUER.SEARCHING,
                Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.BREAK_IF_AGGRO
            };
        }

        /// <summary>
        /// Burns the body away: it chars to black, fades out and is removed with its blood. It
        /// cannot be eaten meanwhile.
        /// </summary>
        public IEnumerator Disintegrate()
        {
            if (m_Disintegrating)
                yield break;

            m_Disintegrating = true;
            if (GetEntity(out var entity, out var manager) && !manager.HasComponent<Indigestible>(entity))
                manager.AddComponentData(entity, new Indigestible());

            Color start = m_Renderer.color;
            float time = 0f;
            while (time < 1f)
            {
                time = math.min(1f, time + Time.deltaTime);

                Color color = Color.Lerp(start, Color.black, math.min(1f, time * 2f));
                color.a = math.min(1f, 2f - time * 2f);
                SetColor(color);

                yield return null;

                if (this == null)
                    yield break;
            }

            CleanupBlood();
            Destroy(Transform.gameObject);
        }
    }
}
