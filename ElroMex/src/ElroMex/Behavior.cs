using ElroMex.Components;
using Unity.Entities;
using UnityEngine;

namespace ElroMex
{
    /// <summary>
    /// The aim of a summoned creature: the entity it goes after.
    /// </summary>
    public class Behavior : MonoBehaviour
    {
        /// <summary>
        /// The creature's character takes the target as its own. Entity.Null leaves it without
        /// one.
        /// </summary>
        public void SetTarget(Entity target)
        {
            var self = GetComponentInChildren<Character>();
            if (self == null || !self.GetEntity(out _, out var manager))
                return;

            if (target != Entity.Null && manager.Exists(target))
                self.UpdateEntityData(new TargetData(target));
            else
                self.RemoveEntityData<TargetData>();
        }
    }
}
