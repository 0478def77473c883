/*
 * Adds designer-configured abilities to a Character at start and again on each loadout change,
 * giving each one the next free ability input. For every new preset, ApplyPresets adds the ability
 * to the character's list and appends matching AttackData to the entity's buffer. Presets marked
 * to always activate get a coroutine that sends their input on a fixed cycle while the character
 * lives.
 */
using System.Collections;
using UnityEngine;

namespace ElroMex
{
    public class PresetAbilities : MonoBehaviour
    {
        [SerializeField]
        private PresetAbilityData[] m_Presets;

        private Character Owner { get; set; }

        /// <summary>
        /// Eight input slots; the nth ability on the character is bound to the nth flag, so the
        /// character can hold at most eight abilities.
        /// </summary>
        private static INPUTFLAG[] AbilityInputs = new[]
        {
            INPUTFLAG.ABILITY1,
            INPUTFLAG.ABILITY2,
            INPUTFLAG.ABILITY3,
            INPUTFLAG.ABILITY4,
            INPUTFLAG.ABILITY5,
            INPUTFLAG.ABILITY6,
            INPUTFLAG.ABILITY7,
            INPUTFLAG.ABILITY8
        };

        void Start()
        {
            Owner = GetComponent<Character>();

            // Presets are applied again on every loadout change; presets that are already present
            // are skipped with an error log.
            Owner.Hooks.OnLoadoutChange += ApplyPresets;

            ApplyPresets();
        }

        private void ApplyPresets()
        {
            foreach (var preset in m_Presets)
            {
                // The current ability count picks the slot: with 2 abilities, the preset gets
                // ABILITY3.
                var numAbilities = Owner.Abilities.Count;

                if (numAbilities >= AbilityInputs.Length)
                {
                    Debug.LogError($"Cannot assign preset ability: {preset.Ability.DisplayName}, {Owner.Transform.name} is full on abilities!");
                    continue;
                }

                if (Owner.Abilities.Contains(preset.Ability))
                {
                    Debug.LogError($"Cannot assign preset ability: {preset.Ability.DisplayName}, {Owner.Transform.name} already has this ability!");
                    continue;
                }

                // The ability is added before the buffer work, so an exception below leaves it in
                // the list without an AttackData entry.
                Owner.Abilities.Add(preset.Ability);

                var input = AbilityInputs[numAbilities];

                try
                {
                    var attackBuffer = Owner.GetEntityBuffer<AttackData>();

                    if (attackBuffer.IsCreated)
                    {
                        // Vector2 ranges are split as x = minimum and y = maximum for both
                        // cooldown and distance.
                        attackBuffer.Add(new AttackData
                        {
                            cooldown = 0,
                            input = input,
                            attackDuration = preset.Duration,
                            maxCooldown = preset.Cooldown.y,
                            maxDistance = preset.Distance.y,
                            minCooldown = preset.Cooldown.x,
                            minDistance = preset.Distance.x
                        });
                    }
                    else
                    {
                        Debug.LogError($"{Owner.Transform.name}does not have a buffer created to add abilities to!");
                    }

                    if (preset.AlwaysActivateWhenReady)
                    {
                        StartCoroutine(ProcOnActivateReady());
                    }

                    // Cycle: wait the maximum cooldown, send the input to the entity, wait the
                    // attack duration, and repeat until health drops to zero. With a Cooldown.y of
                    // 4 and a Duration of 1, the input fires every 5 seconds.
                    IEnumerator ProcOnActivateReady()
                    {
                        float delay = preset.Cooldown.y;
                        var wait = new WaitForSeconds(delay);
                        var duration = new WaitForSeconds(preset.Duration);

                        while (Owner.Health > 0)
                        {
                            yield return wait;

                            Owner.UpdateEntityData(new InputData { Value = input });

                            yield return duration;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Only the exception message is logged, and the loop moves on to the next
                    // preset.
                    Debug.Log(e.Message);
                }
            }
        }

        [System.Serializable]
        private struct PresetAbilityData
        {
            public AbilityData Ability;
            /// <summary>
            /// x is the minimum cooldown and y the maximum, which is also the auto-activation
            /// delay.
            /// </summary>
            public Vector2 Cooldown;
            /// <summary>
            /// x is the minimum distance and y the maximum, copied into AttackData.
            /// </summary>
            public Vector2 Distance;
            public float Duration;
            public bool AlwaysActivateWhenReady;
        }
    }
}
