/*
 * Passive that hooks the character's attacks and marks a hit as critical when the owner of the
 * struck hitbox carries Terrified entity data. The flag is OR-ed in, so other attack flags stay
 * set.
 */
using ElroMex;
using ElroMex.Components;
using UnityEngine;

namespace ElroMex.Passives
{
    public struct Prisoner_Evasion_Manslayer : IPassiveAbility
    {
        public void Init(PassiveData data)
        {
            
        }

        public void Apply(Character character)
        {
            character.Hooks.OnAttack += delegate(ref HitboxFeeder.ContactData data, ref HitboxManager.AttackFlag attackFlag)
            {
                if(data.TheirHitbox.Owner.HasEntityData<Terrified>()) attackFlag |= HitboxManager.AttackFlag.CRITICAL_HIT;
            };
        }

        public void Remove()
        {
        }
    }
}
