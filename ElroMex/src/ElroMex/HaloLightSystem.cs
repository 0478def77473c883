/*
 * Gives each living, non-breakable entity with a low enough visibility a halo light entity and
 * fades that light's alpha up or down with the visibility. When the owner gets Dead, the light
 * fades out over at most one second and is destroyed. Each frame, positions are copied into the
 * lights' render matrices, and every visible light is drawn with a shared MaterialPropertyBlock
 * whose colour alpha tracks the light. Entity creation and component add/remove go through
 * PostUpdateCommands, so they apply after OnUpdate and the loops see them only on the next frame.
 */
using ElroMex.Components;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// Holds the cached shader property ID for "_Color", so the draw loop does not hash the name on
    /// every call.
    /// </summary>
    internal static class MaterialProperty
    {
        internal static readonly int Color = Shader.PropertyToID("_Color");
    }

    [UpdateInGroup(typeof(LightingSystemGroup), OrderLast = true)]
    internal class HaloLightSystem : ComponentSystem
    {
        private static HaloLightSystem m_Instance;
        /// <summary>
        /// The static camera that halos are drawn to; while it is null, every halo is still updated
        /// but none is drawn.
        /// </summary>
        public static Camera camera;

        private EntityArchetype m_HaloArchetype;
        private HaloLightConfig m_Config;
        private MaterialPropertyBlock m_Block;
        /// <summary>
        /// The material's base colour, read once in OnCreate; the draw loop changes only its alpha.
        /// </summary>
        private Color m_HaloColor;

        protected override void OnCreate()
        {
            m_Instance = this;
            base.OnCreate();
            m_Config = HaloLightConfig.Instance;
            m_HaloArchetype = EntityManager.CreateArchetype(typeof(RenderLight), typeof(Translation), typeof(Alpha), typeof(Parent));
            m_Block = new MaterialPropertyBlock();
            m_Block.SetColor(MaterialProperty.Color, m_HaloColor = m_Config.Renderer.material.GetColor(MaterialProperty.Color));
        }

        protected override void OnDestroy()
        {
            if (m_Instance == this)
            {
                m_Instance = null;
            }

            base.OnDestroy();
        }

        protected override void OnUpdate()
        {
            Entities.WithNone<Dead, HaloLight, Breakable>().ForEach((Entity entity, ref Position position, ref Visibility visibility) =>
            {
                // Visibility is compared as an int, so owners at 2 or above get no halo until that
                // changes.
                if ((int)visibility.Value >= 2) return;
                Entity lightEntity = PostUpdateCommands.CreateEntity(m_HaloArchetype);
                // A scale matrix with the owner's position in c3 and no rotation; scale (2,2,1) at
                // position (3,4,0) gives diagonal 2,2,1 and c3 (3,4,0,1).
                PostUpdateCommands.SetComponent(lightEntity, new RenderLight
                {
                    Matrix = new float4x4
                    {
                        c0 = new float4(m_Config.Scale.Value.x, 0, 0, 0),
                        c1 = new float4(0, m_Config.Scale.Value.y, 0, 0),
                        c2 = new float4(0, 0, m_Config.Scale.Value.z, 0),
                        c3 = new float4(position.Value, 1)
                    }
                });
                PostUpdateCommands.SetComponent(lightEntity, new Parent { Value = entity });
                // Tagging the owner with HaloLight keeps the first query from giving it a second
                // light.
                PostUpdateCommands.AddComponent(entity, new HaloLight { Value = lightEntity });
            });

            Entities.WithAllReadOnly<Dead>().ForEach((Entity entity, ref HaloLight light) =>
            {
                // The fade starts at 1 minus the current alpha, so a light at alpha 0.4 starts at
                // fade 0.6 and fades on from 0.4 without jumping.
                PostUpdateCommands.AddComponent(light.Value, new FadeLightAndDestroy
                {
                    Value = 1f - EntityManager.GetComponentData<Alpha>(light.Value).Value
                });
                PostUpdateCommands.RemoveComponent<HaloLight>(entity);
            });

            Entities.ForEach((Entity entity, ref FadeLightAndDestroy fade, ref Alpha alpha) =>
            {
                // The fade grows by frame time, so it takes at most one second to reach 1.
                fade.Value += Time.DeltaTime;

                if (fade.Value >= 1f)
                {
                    alpha.Value = 0;
                    PostUpdateCommands.DestroyEntity(entity);
                    return;
                }

                // The max keeps alpha at or below 1 if the fade is ever negative.
                alpha.Value = 1f - math.max(0, fade.Value);
            });

            // WithNone<Dead> skips owners whose HaloLight removal is still queued from the loop
            // above.
            Entities.WithNone<Dead>().ForEach((ref HaloLight light, ref Position position, ref Visibility visibility) =>
            {
                EntityManager.SetComponentData(light.Value, new Translation { Value = position.Value });
                // Lights that are fading out ignore visibility.
                if (EntityManager.HasComponent<FadeLightAndDestroy>(light.Value)) return;

                var alpha = EntityManager.GetComponentData<Alpha>(light.Value);
                // The fraction is the sign of visibility minus 1.5: -1 for 0 or 1, so alpha rises
                // by frame time, and +1 for 2 or more, so it falls. The int cast keeps the divisor
                // from being zero.
                var delta = Time.DeltaTime * (((int)visibility.Value - 1.5f) / math.abs((int)visibility.Value - 1.5f));
                EntityManager.SetComponentData(light.Value, new Alpha { Value = math.clamp(alpha.Value - delta, 0f, 1f) });
            });

            // Copies this frame's Translation, set just above, into the matrix column that holds
            // position.
            Entities.WithNone<IsReticle>().ForEach((ref Translation translation, ref RenderLight light) =>
            {
                light.Matrix.c3 = new float4(translation.Value, 1);
            });

            if (camera == null) return;

            // m_LastAlpha tracks the alpha now in m_Block; it starts at 1 because the block ends
            // each frame holding the full colour.
            var m_LastAlpha = 1f;
            var color = m_HaloColor;

            Entities.WithNone<IsReticle>().ForEach((ref RenderLight light, ref Alpha alpha) =>
            {
                if (m_LastAlpha != alpha.Value)
                {
                    // Lights at alpha 0 are skipped before m_LastAlpha changes, so they are never
                    // drawn.
                    if (alpha.Value == 0) return;
                    color.a = m_LastAlpha = alpha.Value;
                    m_Block.SetColor(MaterialProperty.Color, color);
                }
                // Drawn for the given camera only, with no shadows cast or received and no light
                // probes.
                Graphics.DrawMesh(m_Config.Renderer.mesh, light.Matrix, m_Config.Renderer.material, m_Config.Renderer.layer, camera, 0, m_Block, false, false, false);
            });

            // Puts back the full colour so that next frame's starting value of 1 for m_LastAlpha
            // still holds.
            if (m_LastAlpha != 1f)
            {
                m_Block.SetColor(MaterialProperty.Color, m_HaloColor);
            }
        }
    }
}
