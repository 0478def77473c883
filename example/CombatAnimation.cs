using System.Collections.Generic;
using UnityEngine;

namespace ElroMex.Example
{
    // The Unity player's animation system for the fighters' hitboxes, as far as the example's input needs it: the
    // stand-in Animator feeds no frame data, so this does what the clips' hitbox frames would. Every living fighter's
    // frames carry its body box, and each attack state carries an attack box in front of it for the middle of the
    // swing (the heavy attack's reaches farther): the player's first combo attack a blow that kills an unaware target from behind, the others a plain blow.
    // Only the attack boxes fed here are taken back here. Logs the fighters' health as it changes. Run after every frame.
    static class CombatAnimation
    {
        static readonly HitboxManager.InternalFrameData Blow = new HitboxManager.InternalFrameData
        {
            damage = 5f,
            strength = 2f,
            apgain = 0.25f,
            hitfxuid = 3,
            force = new Vector2(200f, 300f),
            direction = new HitboxManager.Vector2Pair { x = new Vector2(1f, 0.25f), y = new Vector2(1f, 0.5f) },
        };
        static readonly HitboxManager.InternalFrameData Swing = FromBehind(Blow);
        static int s_Swing = 1000;
        static readonly Dictionary<Character, float> s_Health = new Dictionary<Character, float>();
        static readonly HashSet<HitboxFeeder> s_Fed = new HashSet<HitboxFeeder>();

        static HitboxManager.InternalFrameData FromBehind(HitboxManager.InternalFrameData data)
        {
            data.attackflags = HitboxManager.AttackFlag.CRITICAL_FROM_BEHIND;
            return data;
        }

        // The frames of one character's current state.
        public static void Step(Character character)
        {
            var manager = character.GetComponent<HitboxManager>();
            if (manager == null || manager.Hitboxes.Length <= Scenes.AttackBox) return;
            var body = manager.Hitboxes[Scenes.BodyBox];
            if (s_Health.TryGetValue(character, out var health) && health != character.Health)
                Debug.Log("[frame " + Time.frameCount + "] " + character.Transform.name + ": health " + health + " -> " + character.Health);
            s_Health[character] = character.Health;
            if (character.Health > 0f && !body.Collider.enabled)
                body.Feed(new Vector2(1f, 2.5f), new Vector2(0f, 0.25f), Scenes.BodyBox, 1, HitboxManager.HitboxType.TRIGGER, default);

            var attack = manager.Hitboxes[Scenes.AttackBox];
            int state = character.CurrentAnimatorStateID();
            float time = Mathf.Abs(character.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime);
            bool swinging = character.Health > 0f && System.Array.IndexOf(Character.State.Attacking, state) >= 0 && time >= 0.3f && time < 0.6f;
            if (swinging && s_Fed.Add(attack))
            {
                var data = character is PlayerController && state == Character.State.BasicComboAttack1 ? Swing : Blow;
                float reach = state == Character.State.HeavyAttack0 ? 2.75f : 1.5f;
                attack.Feed(new Vector2(reach, 1.5f), new Vector2(character.Facing.Value * (reach / 2f + 0.25f), 0.25f), Scenes.AttackBox, ++s_Swing, HitboxManager.HitboxType.HURT, data);
                Debug.Log("[frame " + Time.frameCount + "] " + character.Transform.name + ": attack box fed");
            }
            else if (!swinging && s_Fed.Remove(attack))
                attack.Disable();
        }
    }
}
