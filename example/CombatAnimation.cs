using UnityEngine;

namespace ElroMex.Example
{
    // The Unity player's animation system for the fighters' hitboxes, as far as the example's input needs it: the
    // stand-in Animator feeds no frame data, so this does what the clips' hitbox frames would. Every living fighter's
    // frames carry its body box, and the player's first combo attack carries an attack box in front of it for the
    // middle of the swing (a blow that kills an unaware target from behind). Logs the fighters' health as it changes.
    // Run after every frame.
    static class CombatAnimation
    {
        static readonly HitboxManager.InternalFrameData Swing = new HitboxManager.InternalFrameData
        {
            damage = 5f,
            strength = 2f,
            apgain = 0.25f,
            hitfxuid = 3,
            force = new Vector2(200f, 300f),
            direction = new HitboxManager.Vector2Pair { x = new Vector2(1f, 0.25f), y = new Vector2(1f, 0.5f) },
            attackflags = HitboxManager.AttackFlag.CRITICAL_FROM_BEHIND,
        };
        static int s_Swing = 1000;
        static readonly System.Collections.Generic.Dictionary<Character, float> s_Health = new System.Collections.Generic.Dictionary<Character, float>();

        public static void Step()
        {
            foreach (var manager in Object.FindObjectsOfType<HitboxManager>())
            {
                var character = manager.GetComponent<Character>();
                if (character == null || manager.Hitboxes.Length <= Scenes.BodyBox) continue;
                var body = manager.Hitboxes[Scenes.BodyBox];
                if (s_Health.TryGetValue(character, out var health) && health != character.Health)
                    Debug.Log("[frame " + Time.frameCount + "] " + character.transform.parent.name + ": health " + health + " -> " + character.Health);
                s_Health[character] = character.Health;
                if (character.Health > 0f && !body.Collider.enabled)
                    body.Feed(new Vector2(1f, 2.5f), new Vector2(0f, 1.25f), Scenes.BodyBox, 1, HitboxManager.HitboxType.TRIGGER, default);
            }

            var player = PlayerController.Instance;
            if (player == null || player.GetComponent<HitboxManager>() == null) return;
            var attack = player.GetComponent<HitboxManager>().Hitboxes[Scenes.AttackBox];
            bool swinging = player.CurrentAnimatorStateID() == Character.State.BasicComboAttack1;
            float time = player.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
            if (swinging && time >= 0.3f && time < 0.6f && !attack.Collider.enabled)
            {
                attack.Feed(new Vector2(1.5f, 1.5f), new Vector2(player.Facing.Value * 1f, 1.25f), Scenes.AttackBox, ++s_Swing, HitboxManager.HitboxType.HURT, Swing);
                Debug.Log("[frame " + Time.frameCount + "] player: attack box fed");
            }
            else if ((!swinging || time >= 0.6f) && attack.Collider.enabled)
                attack.Disable();
        }
    }
}
