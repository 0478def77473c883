/*
 * Turns ECS input data into calls on each character's Enemy component during presentation. First,
 * a thinking pause zeroes the joystick until its duration runs out, and the component is then
 * removed. Next, for characters with a target, the vertical joystick is aimed from the distance
 * and height to that target. Finally, the joystick and input flags are pushed to the Enemy, which
 * handles the input only when the flags change or a repeated jump is allowed. After that the flags
 * are cleared so each input is used once.
 */
using ElroMex.Components;
using System;
using System.Linq;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Component = UnityEngine.Component;

namespace ElroMex
{
    [UpdateInGroup(typeof(PresentationSystemGroup))]
    class VirtualInputSystem : ComponentSystem
    {
        protected override void OnUpdate()
        {
            var delta = Time.DeltaTime;

            if (delta == 0.0f)
                return;

            Entities.ForEach((Entity entity, ref Components.Thinking thinking, ref JoystickData joystick) =>
            {
                // Example: with a duration of 0.3 and a delta of 0.016, the duration drops to
                // 0.284 and the joystick is zeroed again. Once the duration is no more than delta,
                // the removal is deferred until after the ForEach.
                if (thinking.Duration > delta)
                {
                    thinking.Duration -= delta;
                    joystick = new JoystickData();
                }
                else
                {
                    PostUpdateCommands.RemoveComponent<Components.Thinking>(entity);
                }
            });

            // Custom targeting system
            Entities.WithNone<Dead, OverrideControls>().ForEach((Entity entity, ref Components.TargetData target, ref Position position, ref JoystickData joystick, ref Ranged ranged, ref Personality personality) =>
            {
                // Targets that no longer exist are ignored, leaving the joystick unchanged.
                if (!EntityManager.Exists(target.Value))
                    return;

                var targetData = EntityManager.GetComponentData<CharacterData>(target.Value);

                var targetPosition = EntityManager.GetComponentData<Position>(target.Value).Value.xy + new float2(0.0f, targetData.lowToGround * -1.25f);
                // Normalised distance from 0 to 1, over a range of 350 to 500 set by aggression;
                // at aggression 0, a distance of 175 gives 0.5.
                float height = Mathf.InverseLerp(0.0f, math.lerp(350.0f, 500.0f, personality.Aggression), math.distance(position.Value.xy, targetPosition));
                // Adding a scalar to a float2 shifts both coordinates by a quarter of the target's
                // vertical velocity.
                Vector2 dir = ((Vector2)(position.Value.xy - (targetPosition + (targetData.velocity.y * 0.25f)))).normalized;
                // Example: dir.y 0.2, height 0.5 and aggression 0 give 0.2 - 0.5 + 0.025 = -0.275,
                // clamped to the range -1 to 1.
                joystick.Value.y = math.clamp(dir.y - height + math.lerp(0.025f, 0.045f, personality.Aggression), -1.0f, 1.0f);
            });

            Entities.WithNone<Dead, OverrideControls>().ForEach((Entity entity, Enemy character, ref InputData input, ref JoystickData joystick, ref Components.Location location) =>
            {
                // The previous input state is saved before it is overwritten, so a change of flags
                // can be detected below.
                var cachedState = character.InputState;
                character.JoystickInput = joystick.Value;
                character.UpdateDirection();
                character.InputState = input.Value;

                if (input.Value != INPUTFLAG.NONE)
                {
                    // Repeated identical flags are normally ignored. The exception is a repeated
                    // jump, which is passed on only when the entity still has EntryData, is
                    // grounded, its animator base layer is in a Ready state, and its destination
                    // platform differs from its current platform.
                    if (input.Value == cachedState)
                    {
                        // Hack to allow repeated jumping for sloped 
                        if ((input.Value).HasFlag(INPUTFLAG.JUMP))
                        {
                            // There is a lag between the animator completing its jump up and enemy position updating. We need to skip this frame.
                            if (EntityManager.HasComponent<Components.EntryData>(entity))
                            {
                                if (EntityManager.HasComponent<Components.Grounded>(entity))
                                {
                                    if (Character.State.Ready.Contains(character.Animator.GetCurrentAnimatorStateInfo(0).shortNameHash) && 
                                        EntityManager.GetComponentData<Components.EntryData>(entity).destIdx != location.platformId)
                                    {
                                        character.InputListener(input.Value);
                                    }
                                }
                            }
                        }                        
                    }
                    else
                    {
                        character.InputListener(input.Value);
                    }

                    // Clears the flags once this frame's input has been handled, so the same input
                    // is not handled again next frame unless it is set again.
                    input.Value = INPUTFLAG.NONE;
                }
            });
        }
    }
}
