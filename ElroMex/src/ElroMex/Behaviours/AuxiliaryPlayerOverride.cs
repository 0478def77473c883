/*
 * Hands control of an Enemy to a second player once the shared InputHistory first reports input.
 * Awake registers ActivateOverride, which unsubscribes itself, marks the enemy with
 * OverrideControls, routes input to the enemy's own listeners, labels both characters and starts a
 * coroutine. That coroutine rewrites the enemy's joystick and input state from player input every
 * frame until its health reaches zero, then clears every label and tip it spawned.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ElroMex.Components;
using ElroMex.Extensions;
using ElroMex.Interactables;
using FMODUnity;
using UnityEngine;
using UnityEngine.Events;
using Unity.Mathematics;
using UnityEngine.UI;

namespace ElroMex.Behaviours
{
    public class AuxiliaryPlayerOverride : MonoBehaviour
    {
        InputHistory Input { get; set; }
        Enemy Owner { get; set; }
        void Awake()
        {
            Owner = GetComponent<Enemy>();
            Input = GetComponentInParent<InputHistory>();
            // The same handler fills both callback slots and removes both on its first run, so the
            // takeover happens once.
            Input.Subscribe(ActivateOverride, ActivateOverride);
        }
        void ActivateOverride(INPUTFLAG _)
        {
            // Don't bother to add the override if the enemy is already dead
            if (Owner.Health <= 0f)
                return;

            // Stop responding to initial input
            Input.Unsubscribe(ActivateOverride, ActivateOverride);

            // Put enemy in permanent override mode
            Owner.AddEntityData(new OverrideControls());
            // From here on, input goes to the enemy's InputListener and InputChanged instead of
            // ActivateOverride.
            Input.Subscribe(Owner.InputListener, Owner.InputChanged);

            // Show labels above characters
            TutorialTip P1Label = null;
            TutorialTip P2Label = Owner.SpawnTutorialTip ( - 1.5f
                                                         , "<color=cyan>P2</color>"
                                                         , 0
                                                         , float.MaxValue
                                                         , true
                                                         );
            
            // P1 is labelled only when an InputHistory instance exists and has a PlayerController
            // child; otherwise P1Label stays null and cleanup skips it.
            if (InputHistory.Instance != null)
            {
                if (InputHistory.Instance.GetComponentInChildren<Character>() is PlayerController P1)
                {
                    P1Label = P1.SpawnTutorialTip ( - 1.5f
                                                  , "<color=red>P1</color>"
                                                  , 0
                                                  , float.MaxValue
                                                  , true
                                                  );
                }
            }

            Owner.HitFlash();

            // Start replacing AI inputs with inputs from the player
            StartCoroutine(ReplaceInputs());
            
            IEnumerator ReplaceInputs()
            {
                // Set before the loop, so the snap-to-±1 branches below only run if CanStalk is
                // turned off while this runs.
                Owner.CanStalk = true;
                
                // We override with player input until the enemy dies
                IInteractable PreviousInteractableC = null;
                TutorialTip PreviousInteractableTip = null;
                while (Owner.Health > 0f)
                {
                    float2 C_Joystick = Owner.JoystickInput;

                    // Replace movement input, if player gives any
                    float Movement_x = Input.Movement.x;
                    // Signs are compared with zero counted as positive. If the player's x and the
                    // current x agree, or the current x is 0, the player's value wins; opposite
                    // directions give 0. For example, current 0.5 with player -0.8 gives 0, and
                    // current -0.3 with player -0.9 gives -0.9.
                    C_Joystick.x = (Movement_x < 0f == C_Joystick.x < 0f)
                                   ? Movement_x
                                   : (C_Joystick.x == 0f)
                                   ? Movement_x
                                   : 0f;
                    // Vertical input is inverted relative to InputHistory.Movement.
                    C_Joystick.y = - Input.Movement.y;
                    
                    // Taken before the deadzone, so SwapStalk still sees the raw magnitude when x
                    // has been zeroed.
                    float An_abs_x = math.abs(C_Joystick.x);

                    // deadzone clamping
                    if (An_abs_x < 0.15f)
                        C_Joystick.x = 0f;
                    
                    if (Owner.CanStalk)
                    {
                         // Passes true for a push of at most 0.75 or while SPECIAL is held; a
                         // stronger push without SPECIAL passes false.
                         Owner.SwapStalk ( An_abs_x <= 0.75f
                                         || Input.CurrentState.HasFlag (INPUTFLAG.SPECIAL)
                                         );
                    }
                    else if (C_Joystick.x > 0.15f)
                    {
                        C_Joystick.x = 1f;
                    }
                    else if (C_Joystick.x < -0.15f)
                    {
                        C_Joystick.x = -1f;
                    }
                    
                    // Clamp movement speed while stalking
                    if (Owner.IsStalking)
                    {
                        // Scales, then caps symmetrically. With multiplier 0.5 and cap 0.4, x 0.6
                        // becomes 0.3, and x 1 becomes 0.5, clamped to 0.4.
                        C_Joystick.x = math.clamp ( C_Joystick.x * Owner.StalkSpeedMultiplier
                                                  , Owner.StalkSpeedCap * -1f
                                                  , Owner.StalkSpeedCap
                                                  );
                    }
                    // Joystick and input state are both in place before UpdateDirection runs.
                    Owner.JoystickInput = C_Joystick;
                    
                    // Replace input state
                    Owner.InputState = Input.CurrentState;

                    // Update direction
                    Owner.UpdateDirection();

                    // Tutorial tip for interaction
                    if (Owner.CurrentInteractable != PreviousInteractableC)
                    {
                        // A tip is spawned only when the interactable changes, not every frame,
                        // and the old one is cleared first.
                        PreviousInteractableC = Owner.CurrentInteractable;
                        if (PreviousInteractableTip != null)
                        {
                            PreviousInteractableTip.Clear();
                        }
                        if (PreviousInteractableC != null)
                        {
                            // The new tip is kept in PreviousInteractableTip so the next change,
                            // or the end of the loop, can clear it.
                            PreviousInteractableTip = Owner.SpawnTutorialTip ( 2.5f
                                                                             , PreviousInteractableC.Label
                                                                             , 8388608
                                                                             , float.MaxValue
                                                                             , false
                                                                             );
                        }
                    }
                    
                    yield return null;
                }

                // Clean tutorial tips if needed
                if (PreviousInteractableTip != null)
                {
                    // Reached once health drops to zero or below; nothing spawned here is left
                    // over the dead enemy.
                    PreviousInteractableTip.Clear();
                }
                
                if (P1Label != null)
                {
                    P1Label.Clear();
                }
                
                if (P2Label != null)
                {
                    P2Label.Clear();
                }
            }
        }

    }
}
