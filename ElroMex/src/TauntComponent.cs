/*
 * Gives a character a taunt ability built from an animation clip and records which ability input
 * triggers it. AbilityData instances are cached per clip in a static map, so characters that use
 * the same clip share one instance. A handler on OnLoadoutChange adds the ability if it is
 * missing, maps the resulting ability count to an ABILITY input flag and pushes the Taunt data to
 * the entity. The handler also runs once right after it subscribes.
 */
using ElroMex;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

public class TauntComponent : ComponentDataWrapper<Taunt>
{
	private static Dictionary<AnimationClip, AbilityData> Taunts { get; set; } = new Dictionary<AnimationClip, AbilityData>(8);
	[SerializeField] private AnimationClip m_TauntAnimation;

	private void Start()
    {
		Character character = GetComponent<Character>();
		// Without a Character, no taunt ability is set up.
		if (character == null)
			return;

		if (!Taunts.TryGetValue(m_TauntAnimation, out AbilityData ability))
		{
			ability = ScriptableObject.CreateInstance<AbilityData>();
			ability.Animation = m_TauntAnimation;
			Taunts[m_TauntAnimation] = ability;
		}

		System.Action onLoadoutChange = () => {
			// If the ability is already present, the handler exits early and Value stays as it
			// was.
			if (character.Abilities.Contains(ability))
				return;

			character.Abilities.Add(ability);

            int numAbilities = character.Abilities.Count;
			// The slot is the new count; for example, two existing abilities plus the taunt give
			// ABILITY3. Counts above 8 leave Value unchanged.
			switch (numAbilities)
            {
				case 1:
					Value = new Taunt { Input = INPUTFLAG.ABILITY1 };
					break;
				case 2:
					Value = new Taunt { Input = INPUTFLAG.ABILITY2 };
					break;
				case 3:
					Value = new Taunt { Input = INPUTFLAG.ABILITY3 };
					break;
				case 4:
					Value = new Taunt { Input = INPUTFLAG.ABILITY4 };
					break;
				case 5:
					Value = new Taunt { Input = INPUTFLAG.ABILITY5 };
					break;
				case 6:
					Value = new Taunt { Input = INPUTFLAG.ABILITY6 };
					break;
				case 7:
					Value = new Taunt { Input = INPUTFLAG.ABILITY7 };
					break;
				case 8:
					Value = new Taunt { Input = INPUTFLAG.ABILITY8 };
					break;
			}

			character.UpdateEntityData(Value);
		};
		character.Hooks.OnLoadoutChange += onLoadoutChange;
		onLoadoutChange();
	}
}
