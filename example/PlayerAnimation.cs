using UnityEngine;

namespace ElroMex.Example
{
    // The Unity player's animation system for the player character, as far as the example's input
    // needs it: the stand-in Animator has no transitions and fires no animation events, so this
    // takes the transitions the player's triggers lead to (idle/run, jump, attack) and calls the
    // animation event the jump clip carries (EVENT_JUMP). Run after every frame.
    static class PlayerAnimation
    {
        public static void Step()
        {
            var player = PlayerController.Instance;
            if (player == null || player.Health <= 0f) return;
            var animator = player.Animator;
            int state = player.CurrentAnimatorStateID();
            float time = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
            bool ready = System.Array.IndexOf(Character.State.Ready, state) >= 0;
            bool grounded = animator.GetBool(Character.Property.Boolean.Grounded);

            if (ready && animator.GetBool(Character.Property.Event.Jump))
            {
                animator.ResetTrigger(Character.Property.Event.Jump);
                animator.Play(Character.State.JumpStart);
                player.gameObject.SendMessage("EVENT_JUMP");
                Debug.Log("[frame " + Time.frameCount + "] player: Jump Start, EVENT_JUMP");
            }
            else if (ready && animator.GetBool(Character.Property.Event.Attack))
            {
                animator.ResetTrigger(Character.Property.Event.Attack);
                animator.Play(Character.State.BasicComboAttack1);
                Debug.Log("[frame " + Time.frameCount + "] player: Basic Combo Attack 1");
            }
            else if (state == Character.State.JumpStart && !grounded)
                animator.Play(Character.State.JumpIdle);
            else if (state == 0 || (state == Character.State.JumpIdle && grounded) || (state == Character.State.BasicComboAttack1 && time >= 1f))
                animator.Play(Character.State.Idle);
            else if (ready)
                animator.Play(animator.GetFloat(Character.Property.Float.VelocityX) > 0f ? Character.State.Run : Character.State.Idle);
        }
    }
}
