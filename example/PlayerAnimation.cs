using System.Collections.Generic;
using UnityEngine;
using State = ElroMex.Character.State;
using Trigger = ElroMex.Character.Property.Event;

namespace ElroMex.Example
{
    // The Unity player's animation system for every character in the scene, as far as the example's input needs it:
    // the stand-in Animator has no transitions and fires no animation events, so this takes the transitions the
    // triggers lead to from a ready state (jump, attack, heavy attack, loadout), idle/run, the fall, the landing and
    // the ledge catch, and the end of a state that does not loop (back to Idle); and it calls the animation events
    // the clips carry: the jump clip's EVENT_JUMP at its start and the morph clip's EVENT_TRANSFORM_HUD halfway
    // through the Outro. The monster plays the Outro of its sub-state machine (the morph clip in reverse). Then the
    // hitbox frames (CombatAnimation), and a log line when an alarm bell rings. Run after every frame.
    static class PlayerAnimation
    {
        static readonly int[] Looping = { State.Idle, State.Run, State.RunTransition, State.Shuffle, State.JumpIdle, State.GuardIdle, State.GuardWalk, State.LedgeCatch, State.KnockbackLoop };
        static readonly HashSet<Character> s_Morphed = new HashSet<Character>();
        static float s_Rang = MoraleSystem.m_LastAlarmSounded;

        public static void Step()
        {
            foreach (var character in Object.FindObjectsOfType<Character>())
            {
                if (character.Health > 0f && character.Animator != null) Transitions(character);
                CombatAnimation.Step(character);
            }
            if (MoraleSystem.m_LastAlarmSounded != s_Rang)
                Debug.Log("[frame " + Time.frameCount + "] alarm bell rings");
            s_Rang = MoraleSystem.m_LastAlarmSounded;
        }

        static void Transitions(Character character)
        {
            var animator = character.Animator;
            int state = character.CurrentAnimatorStateID();
            float time = Mathf.Abs(animator.GetCurrentAnimatorStateInfo(0).normalizedTime);
            bool ready = System.Array.IndexOf(State.Ready, state) >= 0;
            bool grounded = animator.GetBool(Character.Property.Boolean.Grounded);
            bool ledge = animator.GetBool(Character.Property.Boolean.Ledge);
            string name = "[frame " + Time.frameCount + "] " + character.Transform.name + ": ";

            if (ledge && state != State.LedgeCatch)
                animator.Play(State.LedgeCatch);
            else if (ready && Take(animator, Trigger.Jump))
            {
                animator.Play(State.JumpStart);
                character.gameObject.SendMessage("EVENT_JUMP");
                Debug.Log(name + "Jump Start, EVENT_JUMP");
            }
            else if (ready && Take(animator, Trigger.Attack))
            {
                animator.Play(State.BasicComboAttack1);
                Debug.Log(name + "Basic Combo Attack 1");
            }
            else if (ready && Take(animator, Trigger.HeavyAttack))
            {
                animator.Play(State.HeavyAttack0);
                Debug.Log(name + "Heavy Attack 0");
            }
            else if (ready && Take(animator, Trigger.Loadout))
            {
                animator.Play(character.CharacterID == CharacterID.MONSTER ? Scenes.MonsterOutro : "Outro");
                Debug.Log(name + "Outro");
            }
            else if (state == State.Outro && time >= 0.5f && s_Morphed.Add(character))
                character.gameObject.SendMessage("EVENT_TRANSFORM_HUD", SendMessageOptions.DontRequireReceiver);
            else if (state == State.JumpStart && !grounded)
                animator.Play(State.JumpIdle);
            else if ((state == State.JumpIdle && grounded) || (state == State.LedgeCatch && !ledge)
                || (state != 0 && time >= 1f && System.Array.IndexOf(Looping, state) < 0))
                animator.Play(State.Idle);
            else if (ready)
                animator.Play(animator.GetFloat(Character.Property.Float.VelocityX) > 0f ? State.Run : State.Idle);
            if (character.CurrentAnimatorStateID() != State.Outro) s_Morphed.Remove(character);
        }

        static bool Take(Animator animator, int trigger)
        {
            if (!animator.GetBool(trigger)) return false;
            animator.ResetTrigger(trigger);
            return true;
        }
    }
}
