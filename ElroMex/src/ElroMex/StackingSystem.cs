/*
 * Arranges enemies that share a target into formation stacks on each update. Every living enemy
 * with a target is bucketed by target, side of the target and rank order, and every living
 * character is mapped to its rounded position for other systems. ExtractKeys sorts the buckets so
 * each target's rank orders come in ascending order and sorts each bucket's enemies by distance.
 * It then gives each enemy a row and column through the formation methods, which set its stance
 * offset, footing and sorting order. Per-side offsets carried between buckets push later ranks
 * behind earlier ones, and fire groups are written to match each stack.
 */
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections;

namespace ElroMex
{
    /// <summary>
    /// Running before FollowTargetSystem means stance offsets and rank data for this update are set
    /// first.
    /// </summary>
    [UpdateBefore(typeof(FollowTargetSystem))]
    class StackingSystem : ComponentSystem
    {
        /// <summary>
        /// Both arrays have one slot per side of the target: index 0 for enemies left of it, and 1
        /// for enemies level with it or to its right. They hold the previous stack's offset and
        /// combat distance on that side.
        /// </summary>
        float[] distanceOffset = new float[2];
        float[] combatDistance = new float[2];

        /// <summary>
        /// Keyed by (target entity index, side as -1 or 1, rank order). Each value pairs an enemy
        /// with its distance to the target.
        /// </summary>
        NativeMultiMap<int3, entfloat> m_TargetMap;
        /// <summary>
        /// Maps living characters by their position rounded to whole units, and is rebuilt every
        /// update.
        /// </summary>
        NativeMultiMap<int2, Entity> m_EntityMap;

        /// <summary>
        /// Set in OnCreate and cleared in OnDestroy; it backs the static EntityMap accessor.
        /// </summary>
        static StackingSystem instance;

        /// <summary>
        /// Gives other code the current map. Without a live system, a default-constructed map is
        /// returned instead.
        /// </summary>
        public static NativeMultiMap<int2, Entity> EntityMap
        {
            get
            {
                if (instance != null) return instance.m_EntityMap;
                return new NativeMultiMap<int2, Entity>();
            }
        }

        protected override void OnCreate()
        {
            base.OnCreate();

            // Persistent allocations outlive frames, so both maps are disposed in OnDestroy.
            m_EntityMap = new NativeMultiMap<int2, Entity>(256, Unity.Collections.Allocator.Persistent);
            m_TargetMap = new NativeMultiMap<int3, entfloat>(1024, Unity.Collections.Allocator.Persistent);

            instance = this;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            m_EntityMap.Dispose();
            m_TargetMap.Dispose();

            instance = null;
        }

        protected override void OnUpdate()
        {
            // With no time passing, the maps keep the last update's contents and no formation
            // changes.
            if (Time.DeltaTime == 0) return;

            // Clear the data
            m_EntityMap.Clear();
            m_TargetMap.Clear();

            // Write all of the enemies and their target to a hash map
            Entities
                .WithNone<ElroMex.Components.Dead>()
                .ForEach((Entity entity, Enemy enemy, ref ElroMex.Components.TargetData targetData, ref RankData rank, ref Position positionData) =>
                {
                    // Enemies whose target no longer exists or has no Position are left out of
                    // every stack.
                    if (!EntityManager.Exists(targetData.Value)) return;
                    if (!EntityManager.HasComponent<Position>(targetData.Value)) return;

                    Entity target = targetData.Value;

                    int order = rank.order;

                    float2 enemyPos = positionData.Value.xy;
                    float2 targetPos = EntityManager.GetComponentData<Position>(target).Value.xy;

                    // Don't add to stacking data if the character is dead.
                    if (enemy.Health <= 0) return;

                    // Side example: an enemy at x 5 with its target at x 3 gives 1, while an enemy
                    // at x 2 gives -1. Equal x counts as 1.
                    m_TargetMap.Add(new int3(target.Index, (enemyPos.x >= targetPos.x ? 1 : -1), order), new entfloat(entity, math.distance(enemyPos, targetPos)));
                });

            Entities.WithNone<ElroMex.Components.Dead>().ForEach((Entity entity, ref CharacterData data, ref Position positionData) =>
            {
                // Example: (2.6, 1.4) rounds to cell (3, 1). Several characters in one cell share
                // a key.
                float2 position = math.round(positionData.Value.xy);
                m_EntityMap.Add((int2) position, entity);
            });

            ExtractKeys();
        }
            
        void ExtractKeys()
        {
            // Get the keys into a list
            NativeList<int3> keys;
            m_TargetMap.GetKeys(out keys);

            int order = 0;

            // sort the keys, so they slot together correctly
            int3[] arrayKeys = keys.ToArray().OrderBy(x => x.x).ThenBy(x => x.z).ToArray();

            // The accumulators start empty and are reset again whenever the target index changes.
            distanceOffset[0] = distanceOffset[1] = combatDistance[0] = combatDistance[1] = 0;

            // work through each target and calculate it's stacks
            for(int i = 0; i < m_TargetMap.bucketCount; i++)
            {
                List<entfloat> values;

                // order holds the target index of the previous key. Because keys are sorted by
                // target, a change means a new target whose stacks start from zero offset on both
                // sides.
                if(order != arrayKeys[i].x)
                {
                    order = arrayKeys[i].x;

                    combatDistance[0] = combatDistance[1] = distanceOffset[0] = distanceOffset[1] = 0;
                }

                if (!m_TargetMap.GetValues(arrayKeys[i], out values)) continue;

                float lastDist = 0;

                // setup default rank data
                RankData prevRank = new RankData(-1, -1, RankFormation.ThreeByThree, arrayKeys[i].z);

                // Sort Character Distances to target
                SortValues(values);

                // order2 is the enemy's position within its current stack and restarts at 0 when a
                // gap splits the list.
                int order2 = 0;

                for (int j = 0; j < values.Count; j++, order2++)
                {
                    Entity entity = values[j].entityValue;
                    Enemy enemy = EntityManager.GetComponentObject<Enemy>(entity);
                    Vector2 speed = enemy.MovementSpeed;
                    RankData rank = EntityManager.GetComponentData<RankData>(entity);
                    bool hasFireGroup = EntityManager.HasComponent<FireGroup>(entity);
                    FireGroup fireGroup = (hasFireGroup) ? EntityManager.GetSharedComponentData<FireGroup>(entity) : default;

                    // check in case one entity is too far away to use this ranking data
                    if(values[j].floatValue - lastDist > 4f)
                    {
                        // A jump of more than 4 from the previous enemy's distance starts a new
                        // stack: distances 2, 3, 8 give stacks {2, 3} and {8}. order2 is 0 for
                        // this enemy because the loop increments it only after the body.
                        prevRank = new RankData(-1, -1, rank.formation, rank.order);
                        order2 = 0;
                    }

                    lastDist = values[j].floatValue;

                    // Only the last enemy in the list, when it is first of its stack, is treated
                    // as standing alone. Its offset and rank are cleared, and the continue keeps
                    // it from updating the side accumulators.
                    if (order2 == 0 && j == values.Count - 1)
                    {
                        Unstack(enemy, speed.x);
                        PostUpdateCommands.SetComponent(entity, new RankData(-1, -1, rank.formation, rank.order));

                        // If in combat and no stack, reset firegroup!
                        if(hasFireGroup && fireGroup.group != 0) PostUpdateCommands.SetSharedComponent(entity, new FireGroup(fireGroup.type, 0, 0));
                        continue;
                    }

                    // The starting offset sits behind the previous stack on this side; clamp maps
                    // side -1 to slot 0 and 1 to slot 1. Example: a previous offset of 2, a
                    // previous combat distance of 3 and this enemy's combat distance of 3 give 2 +
                    // 3 - 1.5 = 3.5. On a fresh side, 0 + 0 - 1.5 is raised to 0.
                    float offset = math.max(0, distanceOffset[math.clamp(arrayKeys[i].y, 0, 1)] + combatDistance[math.clamp(arrayKeys[i].y, 0, 1)] - (enemy.m_CombatDistance - 1.5f));

                    // sort stackings
                    switch (rank.formation)
                    {
                        // 3x3 (Default)
                        case RankFormation.ThreeByThree:
                            {
                                offset = Stack3x(order2, enemy, speed.x, ref rank, prevRank, offset);
                            }
                            break;

                        // 3x2
                        case RankFormation.ThreeByTwo:
                            {
                                offset = Stack5x(order2, enemy, speed.x, ref rank, prevRank, offset);
                            }
                            break;

                        // 2x2
                        case RankFormation.TwoByTwo:
                            {
                                offset = Stack2x(order2, enemy, speed.x, ref rank, prevRank, offset);
                            }
                            break;
                    }

                    // The last enemy's offset and combat distance are saved for this side, so the
                    // next rank order of the same target stacks behind it.
                    if (j == values.Count - 1)
                    {
                        distanceOffset[math.clamp(arrayKeys[i].y, 0, 1)] = offset;
                        combatDistance[math.clamp(arrayKeys[i].y, 0, 1)] = enemy.m_CombatDistance;
                    }

                    // Assign data
                    PostUpdateCommands.SetComponent(entity, prevRank = rank);

                    // Shared components are written only when their values differ, because each
                    // change moves the entity to another chunk. The group number is the key index
                    // i and the length is the stack's list size.
                    if (hasFireGroup)
                    {
                        // If not in combat, but still has a firegroup, reset it!
                        if(fireGroup.type == FireGroupType.STATIC && fireGroup.group != 0)
                        {
                            PostUpdateCommands.SetSharedComponent(entity, new FireGroup(fireGroup.type, 0, 0));
                            // The continue skips the group assignment, so static fire groups stay
                            // at 0.
                            continue;
                        }

                        // Assign new fire group if needed
                        if (fireGroup.group != i || fireGroup.length != values.Count) PostUpdateCommands.SetSharedComponent(entity, new FireGroup(fireGroup.type, i, values.Count));
                    }
                }
            }
        }

        // sort the character distance values
        void SortValues(List<entfloat> input)
        {
            // Adjacent-swap insertion sort, ascending by distance, where each pass walks element
            // i+1 down into place. Example: 3, 1, 2 becomes 1, 3, 2 and then 1, 2, 3. Equal values
            // are not swapped, so ties keep their order.
            for (int i = 0; i < input.Count - 1; i++)
            {
                for (int j = i + 1; j > 0; j--)
                {
                    if (input[j - 1].floatValue > input[j].floatValue)
                    {
                        entfloat temp = input[j - 1];
                        input[j - 1] = input[j];
                        input[j] = temp;
                    }
                }
            }
        }

        // sort the search keys
        void SortKeys(NativeList<int3> input)
        {
            // Uses the same pass structure as SortValues and orders by target index x, then rank
            // order z, which is the order the LINQ sort in ExtractKeys produces.
            for (int i = 0; i < input.Length - 1; i++)
            {
                for (int j = i + 1; j > 0; j--)
                {
                    if (input[j - 1].x == input[j].x)
                    {
                        if (input[j - 1].z > input[j].z)
                        {
                            int3 temp = input[j - 1];
                            input[j - 1] = input[j];
                            input[j] = temp;
                        }
                    }
                    else if (input[j - 1].x > input[j].x)
                    {
                        int3 temp = input[j - 1];
                        input[j - 1] = input[j];
                        input[j] = temp;
                    }
                }
            }
        }

        struct intfloat
        {
            public int intValue;
            public float floatValue;

            public intfloat(int Int, float Float)
            {
                intValue = Int;
                floatValue = Float;
            }
        }

        /// <summary>
        /// Pairs an enemy with its distance to the shared target inside the target map.
        /// </summary>
        struct entfloat
        {
            public Entity entityValue;
            public float floatValue;

            public entfloat(Entity entity, float Float)
            {
                entityValue = entity;
                floatValue = Float;
            }
        }

        /// <summary>
        /// Places an enemy in a three-row formation and returns its stance offset. The column is
        /// index / 3 rounded down, and a row kept from earlier updates is reused; only -1 takes
        /// index % 3. If the previous enemy is in the same column and on the same row, this one
        /// moves to the next row. If the previous enemy is in row 0 and this one is in row 2, this
        /// one moves to row 1. Row 3 wraps to row 0 of the next column.
        /// </summary>
        public float Stack3x(int index, Enemy enemy, float speed, ref RankData rank, RankData prevRank, float offset)
        {
            float footing = 0;
            float off = offset;

            rank.column = (int)math.floor(index / 3f);

            if (rank.row == -1) rank.row = (index % 3);
            if (prevRank.column == rank.column)
            {
                if (prevRank.row == rank.row) rank.row++;
                else if (prevRank.row == rank.row - 2) rank.row--;

                if (rank.row == 3) { rank.row = 0; rank.column++; }
            }

            // Footing by row is 1, 0 and -1.2.
            switch (rank.row)
            {
                case 0:
                    footing = 1;
                    break;
                case 1:
                    footing = 0;
                    break;
                case 2:
                    footing = -1.2f;
                    break;
            }


            // Example: index 4 with row -1 becomes row 1, column 1 and footing 0, so off = offset
            // + 1.5. Row 0 subtracts 0.25, and row 2 adds 0.25 because its footing is clamped to
            // -1 here.
            off += math.clamp(footing, -1, 1) * -0.25f + 1.5f * rank.column;

            enemy.StanceOffset = off;
            // Footing steps toward the row's value by at most |speed|, capped at 1, so an enemy
            // that is not moving keeps its footing.
            enemy.Footing = math.clamp(Mathf.MoveTowards(enemy.Footing, footing, math.clamp(math.abs(speed), -1f, 1f)), -1.2f, 1f);
            // Example: footing 1 gives 5, footing 0 gives 7, and footing -1.2 gives 9 once the
            // doubled value is clamped to -2.
            enemy.SortingOrder = 7 - (int)math.round(math.clamp(enemy.Footing * 2, -2, 2));

            return off;
        }

        /// <summary>
        /// Five-row version used for the ThreeByTwo formation: columns of 5 and column spacing 3.
        /// Rows 3 and 4 get an extra 1.5 offset and footings of 0.51 and -0.51. Example: index 8
        /// with row -1 becomes column 1, row 3 and footing 0.51, so off = offset - 0.1275 + 3 +
        /// 1.5.
        /// </summary>
        public float Stack5x(int index, Enemy enemy, float speed, ref RankData rank, RankData prevRank, float offset)
        {
            float footing = 0;
            float off = offset;
            int formSize = 5;

            rank.column = (int)math.floor(index / (float)formSize);

            if (rank.row == -1) rank.row = (index % formSize);
            if (prevRank.column == rank.column)
            {
                if (prevRank.row == rank.row) rank.row++;
                else if (prevRank.row == rank.row - (formSize - 1)) rank.row--;

                if (rank.row == formSize) { rank.row = 0; rank.column++; }
            }

            float fOff = 0;

            switch (rank.row)
            {
                case 0:
                    footing = 1;
                    break;
                case 1:
                    footing = 0;
                    break;
                case 2:
                    footing = -1.2f;
                    break;
                case 3:
                    fOff = 1.5f;
                    footing = 0.51f;
                    break;
                case 4:
                    fOff = 1.5f;
                    footing = -0.51f;
                    break;
            }


            off += math.clamp(footing, -1, 1) * -0.25f + 3f * rank.column + fOff;

            enemy.StanceOffset = off;
            enemy.Footing = math.clamp(Mathf.MoveTowards(enemy.Footing, footing, math.clamp(math.abs(speed), -1f, 1f)), -1.2f, 1f);
            enemy.SortingOrder = 7 - (int)math.round(math.clamp(enemy.Footing * 2, -2, 2));

            return off;
        }

        /// <summary>
        /// Two-row version: columns of 2 and spacing 1.5, with row 0 taking footing -1 and row 1
        /// taking 1. Example: index 3 with row -1 gives column 1, row 1, so off = offset - 0.25 +
        /// 1.5.
        /// </summary>
        public float Stack2x(int index, Enemy enemy, float speed, ref RankData rank, RankData prevRank, float offset)
        {
            float footing = 0;
            float off = offset;
            int formSize = 2;

            rank.column = (int)math.floor(index / (float)formSize);

            if (rank.row == -1) rank.row = (index % formSize);
            if (prevRank.column == rank.column)
            {
                if (prevRank.row == rank.row) rank.row++;
                else if (prevRank.row == rank.row - (formSize - 1)) rank.row--;

                if (rank.row == formSize) { rank.row = 0; rank.column++; }
            }

            switch (rank.row)
            {
                case 0:
                    footing = -1f;
                    break;
                case 1:
                    footing = 1f;
                    break;
            }


            off += math.clamp(footing, -1, 1) * -0.25f + 1.5f * rank.column;

            enemy.StanceOffset = off;
            enemy.Footing = math.clamp(Mathf.MoveTowards(enemy.Footing, footing, math.clamp(math.abs(speed), -1f, 1f)), -1.2f, 1f);
            enemy.SortingOrder = 7 - (int)math.round(math.clamp(enemy.Footing * 2, -2, 2));

            return off;
        }

        /// <summary>
        /// Puts an enemy back to an unstacked stance, with zero offset and footing easing toward 0.
        /// </summary>
        public void Unstack(Enemy enemy, float speed)
        {
            enemy.StanceOffset = 0;
            // As in the stack methods, the step uses the size of the speed, so footing always
            // moves toward 0.
            enemy.Footing = math.clamp(Mathf.MoveTowards(enemy.Footing, 0, math.clamp(math.abs(speed), -1f, 1f)), -1.2f, 1f);
            // Footing is not doubled here: footing 0 gives 7 and footing 1 gives 6.
            enemy.SortingOrder = 7 - (int)math.round(enemy.Footing);
        }
    }
}
