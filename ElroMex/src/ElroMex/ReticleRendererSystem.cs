/*
 * Creates, positions and draws aiming reticles for ranged players and for entities with an
 * ActiveReticle. Each frame it first gives a reticle entity to any ranged living player without
 * one. It fades out reticles whose owner died or is no longer a ranged player. It then moves
 * passive reticles to a point set by facing and joystick tilt, and moves active reticles along a
 * clamped aim line that a 2D linecast may shorten. Last, it copies translations into render
 * matrices and draws plain reticles, trajectory dots and sprite-sheet reticles through one shared
 * MaterialPropertyBlock, which ends each frame white again.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using ElroMex.Components;
using UnityEngine;
using static Unity.Mathematics.math;
using Unity.Mathematics;
using Unity.Transforms;

namespace ElroMex
{
    [UpdateInGroup(typeof(LightingSystemGroup))]
    class ReticleRendererSystem : ComponentSystem
    {
        /// <summary>
        /// Shared hit buffer for both linecasts; at most 16 hits are reported per cast.
        /// </summary>
        RaycastHit2D[] m_RaycastResult = new RaycastHit2D[16];

        /// <summary>
        /// Set by LightingSystemsRunner.Awake; while it is null, matrices still update but the
        /// plain reticles and dots are not drawn.
        /// </summary>
        public static Camera            camera;
        /// <summary>
        /// Archetype of every reticle entity: render matrix, translation, alpha, parent link,
        /// reticle tag and tint.
        /// </summary>
        public static EntityArchetype   Archetype;

        HaloLightConfig     m_Config;
        MaterialPropertyBlock m_Block;
        Color m_HaloColor;
        /// <summary>
        /// Throttle of 2 for target-tracking reticles; only entities whose Index modulo Throttle
        /// equals the current count are moved in a given frame.
        /// </summary>
        FrameCounter m_Counter;
        protected override void OnCreate()
        {
            InitEntityQueryCache( 15 );
            base.OnCreate();

            m_Counter   = new FrameCounter( 2 );
            // The explicit cast throws if the "ReticleConfig" asset is of another type.
            m_Config    = (HaloLightConfig)Resources.Load( "ReticleConfig" );
            Archetype = EntityManager.CreateArchetype(
                typeof( RenderLight ),
                typeof( Translation ),
                typeof( Alpha ),
                typeof( Parent ),
                typeof( IsReticle ),
                typeof( RenderColor )
                );
            
            m_Block = new MaterialPropertyBlock();
            // White is the block's resting color; each tinted draw below puts it back afterwards.
            m_Block.SetColor( MaterialProperty.Color, m_HaloColor = Color.white );
        }

        protected override void OnUpdate()
        {
            // If any PlayerController has its HUD hidden, the whole update returns early and no
            // reticle is created, moved or drawn.
            bool shouldReturn = false;
            Entities.WithAll<PlayerController>().ForEach( ( PlayerController player ) =>
            {
                if( !player.HUDVisible )
                    shouldReturn = true;
            } );
            if( shouldReturn )
                return;
            // Creation goes through PostUpdateCommands, so the reticle and its PassiveReticle link
            // exist only after OnUpdate; the new reticle is first positioned next frame.
            Entities.WithAll<PlayerController, Ranged>().WithNone<Dead, PassiveReticle>().ForEach
                ( ( Entity entity, ref Position position ) =>
                {
                    var reticle = PostUpdateCommands.CreateEntity( Archetype );
                    PostUpdateCommands.SetComponent( reticle,
                        new RenderLight
                        {
                            Matrix = Unity.Mathematics.float4x4.TRS( position.Value, Unity.Mathematics.quaternion.identity, m_Config.Scale.Value )
                        } );
                    PostUpdateCommands.SetComponent( reticle, new Alpha { Value = 1.0f } );
                    PostUpdateCommands.SetComponent( reticle, new Parent { Value = entity } );
                    // The PassiveReticle link keeps this query from matching the player again, so
                    // each player gets one reticle.
                    PostUpdateCommands.AddComponent( entity, new PassiveReticle { Value = reticle } );

                } );
            // When the owner dies the reticle is handed to FadeLightAndDestroy starting at 0, and
            // the link is removed so this runs once.
            Entities.WithAllReadOnly<Dead>().ForEach( ( Entity entity, ref PassiveReticle reticle ) =>
            {
                PostUpdateCommands.AddComponent( reticle.Value, new FadeLightAndDestroy {Value = 0f} );
                PostUpdateCommands.RemoveComponent<PassiveReticle>( entity );
            } );
            // Same fade for owners that have neither PlayerController nor Ranged.
            Entities.WithNone<PlayerController, Ranged>().ForEach( ( Entity entity, ref PassiveReticle reticle ) =>
            {
                PostUpdateCommands.AddComponent( reticle.Value, new FadeLightAndDestroy {Value = 0f} );
                PostUpdateCommands.RemoveComponent<PassiveReticle>( entity );
            } );

            // Passive reticle sits 4 units ahead along facing, rotated by -90 × facing × y·|y| of
            // the joystick; e.g. y = 0.5 gives 0.25, so -22.5 for facing 1, giving finer aim near
            // the stick's center.
            Entities.WithNone<Dead>().ForEach( ( ref PassiveReticle reticle, ref Position position, ref JoystickData joystick, ref Facing facing ) =>
            {
                EntityManager.SetComponentData( reticle.Value,
                    new Translation
                    {
                        Value = position.Value + float3( ( new Vector2( 4.0f * facing.Value, 0.0f ) ).Rotate( (-90.0f * facing.Value) * dot( float2( joystick.Value.x, joystick.Value.y * abs( joystick.Value.y ) ), float2( 0.0f, 1.0f ) ) ), 0.0f )
                    } );
            } );
            // Active reticle with no target: aim angle comes from joystick y·|y|, clamped to
            // Angle.x..Angle.y, at full Range.
            Entities.WithNone<Dead, TargetData>().ForEach( ( ref ActiveReticle reticle, ref Position position, ref JoystickData joystick, ref Facing facing ) =>
           {
               float angle = clamp( -90.0f * dot( float2( joystick.Value.x, joystick.Value.y * abs( joystick.Value.y ) ), float2( 0.0f, 1.0f ) ), reticle.Angle.x, reticle.Angle.y );
               float range = reticle.Range;
               // dir is the line's end point, not a direction.
               float2 dir = position.Value.xy + (float2)( new Vector2( range * facing.Value, 0.0f ) ).Rotate( facing.Value * angle );
               if( reticle.RaycastType != ACTIVERETICLERAYCAST.NONE )
               {
                   // The trigger setting is saved, set from the reticle for the cast, and then put
                   // back.
                   bool hitTrigger = Physics2D.queriesHitTriggers;
                   // Physics2D.queriesHitTriggers is global, so it is saved, set from the reticle
                   // for this cast only, then restored.
                   Physics2D.queriesHitTriggers = reticle.RaycastHitTriggers == RaycastHitTriggers.Yes;
                   int raycastCount = Physics2D.LinecastNonAlloc( position.Value.xy, dir, m_RaycastResult, reticle.Layermask );
                   Physics2D.queriesHitTriggers = hitTrigger;
                   if ( raycastCount > 0 )
                   {
                       switch( reticle.RaycastType )
                       {
                           case ACTIVERETICLERAYCAST.FIRST:
                           {
                               // FIRST stops just past the hit at index 0: a hit at 3.0 gives
                               // range 3.25.
                               range = m_RaycastResult[0].distance + 0.25f;
                               break;
                           }
                           case ACTIVERETICLERAYCAST.LAST:
                           {
                               // LAST uses the last hit the cast filled in.
                               range = m_RaycastResult[raycastCount - 1].distance + 0.25f;
                               break;
                           }
                           default:break;
                       }
                       // End point recomputed with the shortened range and the same angle.
                       dir = position.Value.xy + (float2)( new Vector2( range * facing.Value, 0.0f ) ).Rotate( facing.Value * angle );
                   }
               }
               EntityManager.SetComponentData( reticle.Value,
                   new Translation
                   {
                       Value = new float3( dir.x, dir.y, 2f )
                   } );
           } );

            // Shared by every entity this frame; each is tested against it by its Index.
            var currentFrame = m_Counter.ThrottledIncrementalCount;

            Entities.WithNone<Dead>().ForEach( ( Entity entity, ref ActiveReticle reticle, ref Position position, ref JoystickData joystick, ref Facing facing, ref TargetData target, ref Personality personality ) =>
          {
              // Skipped as well when the target entity no longer exists, so GetComponentData on it
              // below is not reached.
              if ( entity.Index % m_Counter.Throttle != currentFrame || !EntityManager.Exists( target.Value ) )
                  return;

              // Here joystick y is used linearly: y = 0.5 gives -45 before clamping.
              float angle = clamp( -90.0f * dot( float2( joystick.Value.x, joystick.Value.y ), float2( 0.0f, 1.0f ) ), reticle.Angle.x, reticle.Angle.y );
              // Reach is the distance to the target plus the owner's Aggression, so a higher value
              // aims past the target.
              float range = distance( position.Value.xy, EntityManager.GetComponentData<Position>( target.Value ).Value.xy ) + personality.Aggression;

              float2 dir = position.Value.xy + (float2)( new Vector2( range * facing.Value, 0.0f ) ).Rotate( facing.Value * angle );
              if( reticle.RaycastType != ACTIVERETICLERAYCAST.NONE )
              {
                  bool hitTrigger = Physics2D.queriesHitTriggers;
                  Physics2D.queriesHitTriggers = reticle.RaycastHitTriggers == RaycastHitTriggers.Yes;
                  int raycastCount = Physics2D.LinecastNonAlloc( position.Value.xy, dir, m_RaycastResult, reticle.Layermask );
                  Physics2D.queriesHitTriggers = hitTrigger;
                  if ( raycastCount > 0 )
                  {
                      switch( reticle.RaycastType )
                      {
                          case ACTIVERETICLERAYCAST.FIRST:
                          {
                              range = m_RaycastResult[0].distance + 0.25f;
                              break;
                          }
                          case ACTIVERETICLERAYCAST.LAST:
                          {
                              range = m_RaycastResult[raycastCount - 1].distance + 0.25f;
                              break;
                          }
                          default:break;
                      }
                      dir = position.Value.xy + (float2)( new Vector2( range * facing.Value, 0.0f ) ).Rotate( facing.Value * angle );
                  }
              }
              EntityManager.SetComponentData( reticle.Value,
                  new Translation
                  {
                      Value = new float3( dir.x, dir.y, 2f )
                  } );
          } );

      
            // Copies each reticle's translation into column c3 of its render matrix, keeping the
            // scale; this must run before the draws below read Matrix.
            Entities.WithAll<IsReticle>().ForEach(
                ( ref Translation translation, ref RenderLight light ) =>
                {
                    light.Matrix.c3 = new float4( translation.Value, 1.0f );
                } );

            if( camera == null )
                return;
            // Tracks the alpha now in the block so the color is reset only when it changes between
            // reticles.
            var m_LastAlpha = 1.0f;
            
            
            var color = m_HaloColor;
            // Plain reticles only; ones with SheetAnimation are drawn later with AltMaterial.
            Entities.WithNone<SheetAnimation>().WithAny<IsReticle>().ForEach(
                ( ref RenderLight reticle, ref Alpha alpha ) =>
                {
                    if( m_LastAlpha != alpha.Value )
                    {
                        // A zero-alpha reticle is skipped and the block keeps its last alpha,
                        // since m_LastAlpha is never set to 0.
                        if( alpha.Value == 0.0f )
                            return;

                        color.a = m_LastAlpha = alpha.Value;
                        m_Block.SetColor( MaterialProperty.Color, color );
                    }
                    Graphics.DrawMesh( m_Config.Renderer.mesh, reticle.Matrix, m_Config.Renderer.material, m_Config.Renderer.layer,
                        camera, 0, m_Block, false, false, false );
                } );
            // Restores white if any reticle changed the alpha.
            if( m_LastAlpha != 1.0f )
            {
                m_Block.SetColor( MaterialProperty.Color, m_HaloColor );
                m_LastAlpha = 1.0f;
            }

            // Dots are 1/32 scale; only their translation column changes per dot.
            float4x4 dotMatrix = Unity.Mathematics.float4x4.Scale( new float3( 0.03125f, 0.03125f, 1.0f ) );
            Entities.WithNone<Dead, Enemy>().ForEach(
                ( ref ActiveReticle reticle, ref Position position, ref Facing facing ) =>
                {
                    // Draws min(Range, 6) - 1 dots on each edge of the angle range, so Range below
                    // 2 draws none.
                    for(int i = 1; i < min((int) reticle.Range, 6); i++ )
                    {
                        // Far dots are more opaque: with Range 4, i = 1 gives t = 0.75 and alpha 1
                        // - 0.75 × 0.75 = 0.4375; i = 3 gives 0.8125.
                        m_Block.SetColor( MaterialProperty.Color, Color.Lerp(Color.white, new Color(1.0f,1.0f,1.0f, 0.25f), 1.0f - (float)i/(float)(min((int)reticle.Range, 6))) );
                        // frac(time × 3) slides every dot forward one spacing three times a
                        // second, then wraps; this row uses Angle.x with Offset.y.
                        dotMatrix.c3 = new float4( position.Value + float3( 0.0f, reticle.Offset.y * facing.Value, 0.0f ) + (float3)(Vector3)( new Vector2( i * facing.Value + (float)frac(Time.ElapsedTime * 3.0f) * facing.Value, 0.0f ) ).Rotate( reticle.Angle.x ), 1.0f );
                        Graphics.DrawMesh( m_Config.Renderer.mesh, dotMatrix, m_Config.Renderer.material, m_Config.Renderer.layer,
                            camera, 0, m_Block, false, false, false );
                        // Second row uses Angle.y with Offset.x.
                        dotMatrix.c3 = new float4( position.Value + float3( 0.0f, reticle.Offset.x * facing.Value, 0.0f ) + (float3)(Vector3)( new Vector2( i * facing.Value + (float)frac(Time.ElapsedTime * 3.0f) * facing.Value, 0.0f ) ).Rotate( reticle.Angle.y ), 1.0f );
                        Graphics.DrawMesh( m_Config.Renderer.mesh, dotMatrix, m_Config.Renderer.material, m_Config.Renderer.layer,
                            camera, 0, m_Block, false, false, false );
                    }
                } );

            Entities.WithAny<IsReticle>().ForEach(
                ( ref RenderLight reticle,  ref SheetAnimation sheet, ref Alpha alpha, ref RenderColor rColor ) =>
                {   
                    m_Block.SetColor( MaterialProperty.Color, new Color( rColor.R, rColor.G, rColor.B, alpha.Value ) );
                    // Sprite sheet frame: scale 1/NumSprites; with NumSprites 4, FPS 8 and time
                    // 1.3, floor(10.4) = 10, 10 % 4 = 2, offset 0.5.
                    m_Config.AltMaterial.mainTextureScale = new Vector2( 1.0f / sheet.NumSprites, 1 );
                    m_Config.AltMaterial.mainTextureOffset = new Vector2( 1.0f / sheet.NumSprites * ( Mathf.FloorToInt( ( float )Time.ElapsedTime * sheet.FPS ) % sheet.NumSprites ), 0.0f );
                    // A null camera draws to every camera, on layer 1, using the tint and alpha
                    // from RenderColor and Alpha.
                    Graphics.DrawMesh( m_Config.Renderer.mesh, reticle.Matrix, m_Config.AltMaterial, 1,
                            null, 0, m_Block, false, false, false );
                } );
            // Leaves the block white for the next frame.
            m_Block.SetColor( MaterialProperty.Color, m_HaloColor );
        }
    }
}
