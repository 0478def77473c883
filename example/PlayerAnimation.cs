using System.Collections.Generic;
using UnityEngine;
using State = ElroMex.Character.State;
using Trigger = ElroMex.Character.Property.Event;

namespace ElroMex.Example
{
    // The Unity player's animation system for every character in the scene, as far as the example's input needs it:
    // the stand-in Animator has no transitions and fires no animation events, so this takes the transitions the
    // triggers lead to from a ready state (jump, attack, heavy attack, loadout, an ability's special), idle/run, the
    // fall, the landing, the ledge catch and, with upaction, the ledge climb (moving the body as the clip would), and
    // the end of a state that does not loop, played through or in reverse back past its start (back to Idle); and it
    // calls the animation events the clips carry: the jump clip's EVENT_JUMP at its start, and the events of the table
    // below as the playing clip passes their time. The monster plays the Outro of its sub-state machine (the morph
    // clip in reverse). Then the hitbox frames (CombatAnimation), and a log line when an alarm bell rings. Run after
    // every frame.
    static class PlayerAnimation
    {
        static readonly int[] Looping = { State.Idle, State.Run, State.RunTransition, State.Shuffle, State.JumpIdle, State.GuardIdle, State.GuardWalk, State.LedgeCatch, State.KnockbackLoop };
        // The clips' animation events the example's jobs need: clip, event, normalized time.
        static readonly (string Clip, string Name, float Time)[] Events =
        {
            ("Outro", "EVENT_TRANSFORM_HUD", 0.5f),         // the morph clip's HUD event, halfway through
            ("Prisoner_Vanish", "EVENT_GO_INVISIBLE", 0.5f),
            ("Ledge Climb", "EVENT_LEDGE_CLIMB", 0.9f),     // lets go of the ledge once the body is over it
        };
        static readonly HashSet<(Character, int)> s_Fired = new HashSet<(Character, int)>();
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
            var info = animator.GetCurrentAnimatorStateInfo(0);
            float time = Mathf.Abs(info.normalizedTime);
            bool back = info.normalizedTime * info.speed < 0f; // played in reverse back past its start
            bool ready = System.Array.IndexOf(State.Ready, state) >= 0;
            bool grounded = animator.GetBool(Character.Property.Boolean.Grounded);
            bool ledge = animator.GetBool(Character.Property.Boolean.Ledge);
            string name = "[frame " + Time.frameCount + "] " + character.Transform.name + ": ";
            int special = System.Array.FindIndex(Trigger.Specials, animator.GetBool);

            if (ledge && state != State.LedgeCatch && state != State.LedgeClimb)
                animator.Play(State.LedgeCatch);
            else if (ledge && state == State.LedgeCatch && animator.GetBool(Character.Property.Boolean.UpAction))
            {
                animator.Play(State.LedgeClimb);
                Debug.Log(name + "Ledge Climb");
            }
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
            else if (ready && special >= 0 && Take(animator, Trigger.Specials[special]))
            {
                animator.ResetTrigger(Trigger.Special);
                animator.Play("Placeholder_Special_" + (special + 1).ToString("00"));
                Debug.Log(name + "Special " + (special + 1) + " (" + animator.GetCurrentAnimatorClipInfo(0)[0].clip.name + ")");
            }
            else if (state == State.JumpStart && !grounded)
                animator.Play(State.JumpIdle);
            else if ((state == State.JumpIdle && grounded) || (state == State.LedgeCatch && !ledge)
                || (state != 0 && (time >= 1f || back) && System.Array.IndexOf(Looping, state) < 0))
                animator.Play(State.Idle);
            else if (state == State.LedgeClimb)   // the clip's motion: up 1.2 over its first half, then 1.5 onto the ledge
                character.Transform.position += (Vector3)(time < 0.5f ? new Vector2(0f, 2.4f) : new Vector2(character.Facing.Value * 3f, 0f)) * Time.deltaTime / info.length;
            else if (ready)
                animator.Play(animator.GetFloat(Character.Property.Float.VelocityX) > 0f ? State.Run : State.Idle);
            Fire(character, name);
        }

        // The events of the playing clip, each once as the clip passes its time.
        static void Fire(Character character, string name)
        {
            var clips = character.Animator.GetCurrentAnimatorClipInfo(0);
            float time = Mathf.Abs(character.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime);
            for (int i = 0; i < Events.Length; i++)
            {
                if (clips.Length == 0 || clips[0].clip.name != Events[i].Clip) s_Fired.Remove((character, i));
                else if (time >= Events[i].Time && s_Fired.Add((character, i)))
                {
                    character.gameObject.SendMessage(Events[i].Name, SendMessageOptions.DontRequireReceiver);
                    Debug.Log(name + Events[i].Name);
                }
            }
        }

        static bool Take(Animator animator, int trigger)
        {
            if (!animator.GetBool(trigger)) return false;
            animator.ResetTrigger(trigger);
            return true;
        }
    }
}
