using Unity.Entities;
using UnityEngine;

namespace ElroMex
{
    // Systems that run in the fixed step, after the FixedUpdateMe items. Only UpdateManager ticks
    // this group: it stays disabled between its ticks, so the default loop never runs it.
    public class FixedSystemGroup : ComponentSystemGroup
    {
        protected override void OnCreate()
        {
            base.OnCreate();
            Enabled = false;
        }
    }

    // Systems that run once per fixed step after physics; they advance by
    // UpdateManager.PostFixedDeltaTime. Ticked by UpdateManager only, like FixedSystemGroup.
    public class PostFixedSystemGroup : ComponentSystemGroup
    {
        protected override void OnCreate()
        {
            base.OnCreate();
            Enabled = false;
        }
    }

    // Copies each GameObject entity's position into its Position at the start of the fixed step,
    // so the fixed systems read where the objects are. A character's position is that of its root
    // (Character.Transform), as Character seeds it, not that of the sprite that holds the entity.
    [UpdateInGroup(typeof(FixedSystemGroup), OrderFirst = true)]
    public class CopyPositionSystem : ComponentSystem
    {
        protected override void OnUpdate()
        {
            Entities.ForEach((Transform transform, ref Position position) =>
            {
                var character = transform.GetComponent<Character>();
                Vector3 source = character != null && character.Transform != null ? character.Transform.position : transform.position;
                position.Value = source;
            });
        }
    }
}
