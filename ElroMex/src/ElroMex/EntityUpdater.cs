/*
 * Each frame, after the rest of the presentation group, this system ticks timed armor
 * regeneration, copies player and enemy controller state into CharacterData, applies queued target
 * assignments, fades entities into and out of invisibility, and removes dead or missing targets
 * from suspicion and sworn-enemy buffers. Structural changes go through PostUpdateCommands, which
 * play back after OnUpdate, so later passes in the same frame still see the component layout from
 * the start of the frame. Separately, every entity in the world is destroyed whenever any scene
 * unloads.
 */
using ElroMex.Components;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine.SceneManagement;

namespace ElroMex
{
    [UpdateInGroup(typeof(PresentationSystemGroup), OrderLast = true)]
    public class EntityUpdater : ComponentSystem
    {
        protected override void OnCreate()
        {
            base.OnCreate();

            InitEntityQueryCache(24);
            
            // This fires for every unloaded scene, not just one, so the entire world is cleared
            // each time.
            SceneManager.sceneUnloaded += scene =>
            {
                try
                {
                    // Destroy all entities
                    var allEntities = EntityManager.GetAllEntities();
                    foreach (var entity in allEntities)
                    {
                        EntityManager.DestroyEntity(entity);
                    }
                    allEntities.Dispose();
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            };
        }
        
        protected override void OnUpdate()
        {
            float delta = Time.DeltaTime;
            // With zero elapsed time the whole update is skipped, including the target, pruning
            // and cooldown passes below.
            if(delta == 0)
                return;
            
            Entities.ForEach((Entity entity, PlayerController component, ref ArmorRegen regen) =>
            {
                // Armor is granted once each time Duration crosses a whole number: 2.3 minus 0.5
                // gives 1.8, floors 2 and 1 differ, so Value is added; 1.8 to 1.3 adds nothing. A
                // delta spanning several integers still adds only once, and Value is truncated by
                // the int cast.
                float previousDuration = math.floor(regen.Duration);
                regen.Duration -= delta;

                if (previousDuration != math.floor(regen.Duration))
                {
                    component.Armor += (int)regen.Value;
                }

                // The removal is deferred, so the component remains until the command buffer plays
                // back.
                if (regen.Duration <= 0)
                    PostUpdateCommands.RemoveComponent<ArmorRegen>(entity);
            });

            Entities.ForEach((PlayerController component, ref CharacterData data) =>
            {
                data.health = component.Health;
                data.stamina = component.Stamina;
                data.combatSize = component.CombatSize;
                data.velocity = component.Velocity;
                data.id = component.CharacterID;
                // Stored as 1 or 0; players also count as low while sliding, which the enemy pass
                // does not check.
                data.lowToGround = component.KnockedDown || data.id == CharacterID.HOUND 
                       || component.CurrentAnimatorStateID() == Character.State.Slide 
                       ? 1 : 0;
            });
            
            Entities.ForEach((Entity entity, Enemy component, ref ArmorRegen regen) =>
            {
                float previousDuration = math.floor(regen.Duration);
                regen.Duration -= delta;

                if (previousDuration != math.floor(regen.Duration))
                    component.Armor += (int)regen.Value;

                if (regen.Duration <= 0)
                    PostUpdateCommands.RemoveComponent<ArmorRegen>(entity);
            });
            
            // Dead enemies are excluded, so their CharacterData keeps its last copied values.
            Entities.WithNone<Dead>().ForEach((Enemy component, ref CharacterData data) =>
            {
                data.health = component.Health;
                data.stamina = component.Stamina;
                data.combatSize = component.CombatSize;
                data.velocity = component.Velocity;
                data.id = component.CharacterID;
                data.lowToGround = component.KnockedDown || data.id == CharacterID.HOUND ? 1 : 0;
            });

            Entities.ForEach((Entity entity, ref SetTargetData data) =>
            {
                // Each SetTargetData is a one-shot request: its Value is set on, or added to, the
                // target's TargetData, and the request entity is then destroyed.
                if(EntityManager.HasComponent(data.target, typeof(TargetData)))
                    PostUpdateCommands.SetComponent(data.target, data.Value);
                else
                    PostUpdateCommands.AddComponent(data.target, data.Value);
                
               PostUpdateCommands.DestroyEntity(entity);
            });
            
            Entities.WithNone<Dead, TargetData, Components.Invisible>().ForEach((Entity entity, ref HideOutOfCombat hideData) =>
            {
                // With TimeToHide 2 and delta 0.5, Progress rises by 0.25 a frame and Invisible is
                // added on the fourth frame; a TimeToHide of zero gives infinity, which min clamps
                // to 1 for an immediate hide.
                hideData.Progress = math.min(hideData.Progress + delta / hideData.TimeToHide, 1);

                if (hideData.Progress >= 1)
                {
                    PostUpdateCommands.AddComponent<ElroMex.Components.Invisible>(entity);
                }
            });
            
            Entities.WithNone<Dead>().WithAll<Invisible, TargetData>().ForEach((Entity entity, ref HideOutOfCombat hideData) =>
            {
                // Once an invisible entity has a target, Progress drains by delta over
                // TimeToReveal and Invisible is removed at zero.
                hideData.Progress = math.max(hideData.Progress - delta / hideData.TimeToReveal, 0);

                if (hideData.Progress <= 0)
                {
                    PostUpdateCommands.RemoveComponent<Invisible>(entity);
                }
            });

            Entities.WithNone<Dead>().ForEach((DynamicBuffer<Suspicion> suspicion) =>
            {
                // RemoveAt shifts later items down, so both the index and the cached length step
                // back to recheck the slot.
                for (int i = 0, length = suspicion.Length; i < length; i++)
                {
                    if (!EntityManager.Exists(suspicion[i].Target) || EntityManager.HasComponent<Dead>(suspicion[i].Target))
                    {
                        suspicion.RemoveAt(i);
                        i--;
                        length--;
                    }
                }
            });
            
            Entities.WithNone<Dead>().ForEach((DynamicBuffer<SwornEnemy> swornEnemies, ref Team team) =>
            {
                // Length is reread each pass here, so only the index steps back after a removal.
                for (int i = 0; i < swornEnemies.Length; i++)
                {
                    if (!EntityManager.Exists(swornEnemies[i].Target.Value))
                    {
                        swornEnemies.RemoveAt(i--);
                        continue;
                    }
                    
                    if (EntityManager.HasComponent<Dead>(swornEnemies[i].Target.Value))
                    {
                        swornEnemies.RemoveAt(i--);
                    }
                }
            });

            // Dead entities lose their CooldownData.
            Entities.WithAll<Dead, CooldownData>().ForEach((Entity entity) =>
            {
                PostUpdateCommands.RemoveComponent<CooldownData>(entity);
            });
        }
    }
}
