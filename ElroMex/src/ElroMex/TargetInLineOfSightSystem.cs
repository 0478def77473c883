/*
 * Decides on each fixed update whether enemies can still see their target. A random subset of
 * enemies with a target is checked, each with three terrain linecasts from a point above it to the
 * target's position and to points above and below it. Any clear line refreshes the last known
 * location, resets the unseen timer and notifies a player target. Otherwise unseen time grows
 * until, at 2, the target is dropped and NeedPlan is added, which PlanDispatchSystem turns into a
 * search plan. Invisible targets are dropped at once.
 */
using UnityEngine;

using Unity.Mathematics;
using Unity.Entities;

namespace ElroMex
{
    [UpdateInGroup(typeof(FixedSystemGroup))]
    class TargetInLineOfSightSystem : ComponentSystem
    {
        /// <summary>
        /// Single-slot hit buffers: only the hit count is read, and reusing them avoids an
        /// allocation per cast.
        /// </summary>
        readonly RaycastHit2D[] m_ResultsA = new RaycastHit2D[1];
        readonly RaycastHit2D[] m_ResultsB = new RaycastHit2D[1];
        readonly RaycastHit2D[] m_ResultsC = new RaycastHit2D[1];

        FrameCounter m_Counter;

        /// <summary>
        /// Only the Default and Foreground layers block sight.
        /// </summary>
        int m_TerrainLayerMask;

        protected override void OnCreate()
        {
            base.OnCreate();

            m_TerrainLayerMask = LayerMask.GetMask("Default", "Foreground");

            m_Counter = new FrameCounter(15);
        }

        /// <summary>
        /// Tries Character, then Enemy, then PlayerController, and returns the first one present. A
        /// null result makes the caller log an error and skip the enemy.
        /// </summary>
        Character GetCharacter(Entity entity)
        {
            if (EntityManager.HasComponent<Character>(entity)) return EntityManager.GetComponentObject<Character>(entity);
            if (EntityManager.HasComponent<Enemy>(entity)) return EntityManager.GetComponentObject<Enemy>(entity);
            if (EntityManager.HasComponent<PlayerController>(entity)) return EntityManager.GetComponentObject<PlayerController>(entity);

            return null;
        }

        /// <summary>
        /// TargetData removal is deferred until commands play back. NeedPlan is added only when
        /// absent, so it is never added twice.
        /// </summary>
        void LoseSightOfTarget(Entity entity, Character character, ElroMex.Components.LastKnownTargetLocationData lktl)
        {
            PostUpdateCommands.RemoveComponent<ElroMex.Components.TargetData>(entity);

            // ASSIGN NEW PLAN
            if(!EntityManager.HasComponent<ElroMex.Components.NeedPlan>(entity)) PostUpdateCommands.AddComponent(entity, new ElroMex.Components.NeedPlan());

            // Stop following character
            character.Shuffle = character.Mirror = false;
        }

        protected override void OnUpdate()
        {
            // Only indices divisible by IdSkip (1 to 7) are checked, since frameId stays 0.
            int IdSkip = UnityEngine.Random.Range(1, 8);
            int frameId = 0;

            // A fixed amount is added per failed check, independent of the frame's real length, so
            // reaching 2 takes about 40 failed checks.
            float delta = 0.05f;

            Entities.ForEach((Entity entity, Enemy enemy, ref Position positionData, ref ElroMex.Components.TargetData target, ref ElroMex.Components.LastKnownTargetLocationData location, ref ElroMex.Components.DurationUnseen unseenData) =>
            {
                // Example: IdSkip 3 checks entities with index 0, 3, 6 and so on this update,
                // while IdSkip 1 checks every entity.
                if (entity.Index % IdSkip != frameId) return;

                Entity targetEntity = target.Value;

                if (!EntityManager.Exists(targetEntity)) return;
                Character targetCharacter = GetCharacter(targetEntity);

                if (targetCharacter == null)
                {
                    Debug.LogError("Unable to get character object for entity: " + targetEntity);
                    return;
                }

                // The collider's half height sets how far the upper and lower sight points sit
                // from the target.
                Bounds targetBounds = targetCharacter.Collider.bounds;

                float2 enemyPosition;
                float2 targetPosition;

                {
                    targetPosition = EntityManager.GetComponentData<Position>(targetEntity).Value.xy;

                    if (EntityManager.HasComponent<ElroMex.Components.Invisible>(targetEntity))
                    {
                        LoseSightOfTarget(entity, enemy, location);
                        return;
                    }

                    // The the position of the attached entiy
                    enemyPosition = positionData.Value.xy + new float2(0, 1);

                    // Do the 3 raycasts
                    if (Physics2D.LinecastNonAlloc(enemyPosition, targetPosition, m_ResultsA, m_TerrainLayerMask) <= 0 ||
                        Physics2D.LinecastNonAlloc(enemyPosition, targetPosition + targetBounds.extents.y * 0.8f * new float2(0f, 1f), m_ResultsB, m_TerrainLayerMask) <= 0 ||
                        Physics2D.LinecastNonAlloc(enemyPosition, targetPosition - targetBounds.extents.y * 0.8f * new float2(0f, 1f), m_ResultsC, m_TerrainLayerMask) <= 0)
                    {
                        // The target counts as seen when any line has no terrain hit. With a half
                        // height of 1, the extra points sit 0.8 above and below the target's
                        // position, and the casts stop at the first clear line. Direction uses the
                        // old stored position, because the initializer runs before the assignment.
                        location = new ElroMex.Components.LastKnownTargetLocationData
                        {
                            Position = targetPosition,
                            Direction = ((Vector2)(targetPosition - location.Position)).normalized,
                            Location = EntityManager.GetComponentData<ElroMex.Components.Location>(targetEntity)
                        };

                        unseenData = new ElroMex.Components.DurationUnseen { Value = 0 };

                        // Only player targets are told they are in sight.
                        if (EntityManager.HasComponent<PlayerController>(targetEntity)) EntityManager.GetComponentObject<PlayerController>(targetEntity).InLineOfSight();

                        return;
                    }

                    // Both ref components are written back, so unseen time carries across checked
                    // updates. Below 2, the enemy keeps its target.
                    if ((unseenData.Value += delta) < 2) return;

                    LoseSightOfTarget(entity, enemy, location);
                }
            });
        }
    }
}
