using System;
using Unity.Entities;

namespace ElroMex.Combat
{
    /// <summary>
    /// A scene object an entity refers to, held as the instance id of the object's transform,
    /// since Burst-compiled code cannot hold a managed reference. 0 refers to nothing.
    /// </summary>
    [Serializable]
    public struct BurstableObjectReference : IComponentData
    {
        public int Value;
    }
}
