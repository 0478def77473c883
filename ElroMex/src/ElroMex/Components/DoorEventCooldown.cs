/*
 * Component holding a remaining time, set from the constructor's duration.
 */
using Unity.Entities;

namespace ElroMex.Components
{
    struct DoorEventCooldown : IComponentData
    {
        public float Time;

        public DoorEventCooldown(float duration)
        {
            Time = duration;
        }
    }
}
