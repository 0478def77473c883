/*
 * Gives a Character one ability per configured animation clip, with one AbilityData instance per
 * clip shared by all components through a static cache. Each clip registers a loadout-change
 * handler that re-adds its ability if it is missing, then the hook is invoked at once.
 */
using System.Collections.Generic;
using UnityEngine;
using ElroMex.Scriptable;

namespace ElroMex
{
    public class SpecialAttackComponent : MonoBehaviour
    {
        [SerializeField] AnimationClip[]                    m_SpecialAnimation;

        /// <summary>
        /// Static, so entries outlive any single component; 8 is only the starting capacity.
        /// </summary>
        static Dictionary<AnimationClip, AbilityData>        Specials
        {
            get; set;
        } = new Dictionary<AnimationClip, AbilityData>(8);

        void Start()
        {
            Character character = GetComponent<Character>();

            if(character == null)
                return;

            foreach(AnimationClip clip in m_SpecialAnimation)
            {
                if(!Specials.TryGetValue(clip, out AbilityData ability))
                {
                    ability = ScriptableObject.CreateInstance<AbilityData>();

                    ability.Animation   = clip;

                    Specials[clip]  = ability;
                }

                character.Hooks.OnLoadoutChange += delegate()
                {
                    // This check keeps repeated loadout changes from adding the same ability
                    // twice.
                    if(character.Abilities.Contains(ability))
                        return;

                    character.Abilities.Add(ability);
                };

                character.Hooks.OnLoadoutChange();
            }

        }
    }
}
