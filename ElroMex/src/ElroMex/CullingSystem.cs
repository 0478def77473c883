/*
 * Marks which per-pixel 2D lights have at least one sprite target inside their bounds, then counts
 * on-screen enemies in one state and writes that count to a music parameter. Each update first
 * copies the light and target queries into parallel arrays and runs a nested loop that sets each
 * rendering light's HasTargets flag. A frame counter then picks which of four enemy states is
 * counted, so the four music parameters are refreshed on different updates. CullJob holds the same
 * light loop in job form, with the arrays passed in as fields.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.SceneManagement;
using ElroMex.Components;

namespace ElroMex
{
    /// <summary>
    /// Flags per-pixel lights that have sprite targets within their bounds
    /// and updates the music parameters for enemies visible on screen.
    /// </summary>
    [UpdateInGroup(typeof(LateSimulationSystemGroup), OrderFirst = true)]
    public class CullingSystem : ComponentSystem
    {
        /// <summary>
        /// Lights that carry both a PerPixelLight2D and a Bounding.
        /// </summary>
        private EntityQuery m_PPLights;
        /// <summary>
        /// Objects that can be lit: positioned sprites that are neither lights themselves nor
        /// interactables.
        /// </summary>
        private EntityQuery m_LightTargets;
        /// <summary>
        /// Drives the switch at the end of OnUpdate, whose cases cover counter values 0 through 3.
        /// </summary>
        private FrameCounter m_Counter = new FrameCounter(4);

        protected override void OnCreate()
        {
            base.OnCreate();

            m_PPLights = GetEntityQuery
            (
                typeof(PerPixelLight2D),
                ComponentType.ReadOnly<Bounding>()
            );

            m_LightTargets = GetEntityQuery
            (
                typeof(Position),
                typeof(SpriteRenderer),
                ComponentType.Exclude<PerPixelLight2D>(),
                ComponentType.Exclude<Interactable>()
            );

            // The system skips its update entirely when no per-pixel lights exist.
            RequireForUpdate(m_PPLights);
        }

        protected override void OnUpdate()
        {

            // With zero delta time nothing is culled or counted, so every flag and music parameter
            // keeps its last value.
            if (Time.DeltaTime == 0) { return; }

            //  Culling light bounds
            //--------------------------------------

            var lights = m_PPLights.ToComponentArray<PerPixelLight2D>();
            // Both arrays come from m_PPLights, so bounds[i] belongs to lights[i]; likewise
            // positions[j] and renderers[j] share the m_LightTargets order.
            var bounds = m_PPLights.ToComponentDataArray<Bounding>(Allocator.TempJob);
            var positions = m_LightTargets.ToComponentDataArray<Position>(Allocator.TempJob);
            var renderers = m_LightTargets.ToComponentArray<SpriteRenderer>();

            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i].WillRender)
                {
                    // The flag is cleared before scanning so a light whose targets have left is
                    // cleared this frame; lights that will not render keep their old value.
                    lights[i].HasTargets = false;

                    for (int j = 0; j < positions.Length; j++)
                    {
                        // A cheap squared-distance check on the xy plane runs before the
                        // sprite-rectangle test; with a target 3,4 away (distance squared 25),
                        // SizeSq 36 passes but SizeSq 16 rejects it.
                        if (math.distancesq(positions[j].Value.xy, bounds[i].Position.xy) <= bounds[i].SizeSq)
                        {
                            if (renderers[j].bounds.Intersects(lights[i].Bounds))
                            {
                                lights[i].HasTargets = true;
                                // One intersecting sprite is enough, so the remaining targets are
                                // skipped.
                                break;
                            }
                        }
                    }
                }
            }

            // TempJob allocations must be freed by hand; the managed component arrays need no
            // disposal.
            bounds.Dispose();
            positions.Dispose();

            // Alerted & Terrified Parameters
            //------------------------------------
            switch (m_Counter.ThrottledIncrementalCount)
            {
                case 0:

                    // Enemies that are alerted but neither terrified nor dead, counted only when
                    // their sprite overlaps the camera bounds.
                    var eosAlert = 0;

                    Entities
                        .WithNone<Dead, Terrified>()
                        .WithAllReadOnly<Enemy, Alerted>()
                        .ForEach((SpriteRenderer renderer) =>
                        {
                            if (CameraBounds.Instance.Intersects(renderer.bounds))
                            {
                                eosAlert++;
                            }
                        });

                    MusicManager.Parameters.EosAlert = eosAlert;

                    break;
                case 1:

                    // Enemies with none of the alerted, terrified or dead tags.
                    var eosUnAlert = 0;

                    Entities
                        .WithNone<Dead, Terrified, Alerted>()
                        .WithAllReadOnly<Enemy>()
                        .ForEach((SpriteRenderer renderer) =>
                        {
                            if (CameraBounds.Instance.Intersects(renderer.bounds))
                            {
                                eosUnAlert++;
                            }
                        });

                    MusicManager.Parameters.EosUnalert = eosUnAlert;

                    break;

                case 2:

                    // Terrified enemies that are still alive, whether or not they are also
                    // alerted.
                    var eosTerrified = 0;

                    Entities
                        .WithNone<Dead>()
                        .WithAllReadOnly<Enemy, Terrified>()
                        .ForEach((SpriteRenderer renderer) =>
                        {
                            if (CameraBounds.Instance.Intersects(renderer.bounds))
                            {
                                eosTerrified++;
                            }
                        });

                    MusicManager.Parameters.EosTerrified = eosTerrified;

                    break;

                case 3:

                    // Dead enemies are counted regardless of any other state tag.
                    var eosDead = 0;

                    Entities
                        .WithAllReadOnly<Enemy, Dead>()
                        .ForEach((SpriteRenderer renderer) =>
                        {
                            if (CameraBounds.Instance.Intersects(renderer.bounds))
                            {
                                eosDead++;
                            }
                        });

                    MusicManager.Parameters.EosDead = eosDead;

                    break;
            }



        }

        private struct CullJob : IJob
        {

            [NativeDisableUnsafePtrRestriction]
            public PerPixelLight2D[] lights;
            [NativeDisableUnsafePtrRestriction][ReadOnly]
            public SpriteRenderer[] renderers;
            /// <summary>
            /// The native arrays are freed automatically when the job finishes, so the caller must
            /// not dispose them.
            /// </summary>
            [ReadOnly][DeallocateOnJobCompletion]
            public NativeArray<Bounding> bounds;
            [ReadOnly][DeallocateOnJobCompletion]
            public NativeArray<Position> positions;

            public void Execute()
            {
                for (int i = 0, n = lights.Length; i < n; i++)
                {
                    if (lights[i].WillRender)
                    {
                        lights[i].HasTargets = false;

                        for (int j = 0; j < positions.Length; j++)
                        {
                            // This version compares full positions rather than only their xy
                            // components.
                            if (math.distancesq(positions[j].Value, bounds[i].Position) <= bounds[i].SizeSq)
                            {
                                if (renderers[j].bounds.Intersects(lights[i].Bounds))
                                {
                                    lights[i].HasTargets = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
