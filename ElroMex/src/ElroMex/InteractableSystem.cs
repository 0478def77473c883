/*
 * Ticks down each door's event cooldown once per post-fixed step, removing the cooldown and
 * invoking the door's action once it runs out.
 */
using ElroMex.Components;
using ElroMex.Interactables;
using Unity.Entities;
namespace ElroMex
{
    [UpdateInGroup(typeof(PostFixedSystemGroup))]
    [UpdateBefore(typeof(InteractableJobSystem))]
    public class InteractableSystem : ComponentSystem
    {
        protected override void OnUpdate()
        {
            if (Time.DeltaTime == 0.0f) return;
            float delta = UpdateManager.PostFixedDeltaTime;
            Entities.ForEach((Entity entity, Door door, ref DoorEventCooldown cooldown) =>
            {
                ref float time = ref cooldown.Time;
                // Decrements the component in place through the ref; e.g. 0.05 left with a delta
                // of 0.02 fires on the third step.
                if ((time -= delta) <= 0.0f)
                {
                    PostUpdateCommands.RemoveComponent<DoorEventCooldown>(entity);
                    door.Action?.Invoke();
                }
            });
        }
    }
}
