/*
 * Component holding an armor regeneration rate: the constructor spreads an amount over a duration,
 * so 30 over 3 gives Value 10.
 */
using Unity.Entities;

namespace ElroMex.Components
{
    public struct ArmorRegen : IComponentData
    {
        public float Value;
        public float Duration;

        public ArmorRegen(float amount, float duration)
        {
            Value = amount / duration;
            Duration = duration;
        }
    }
}
