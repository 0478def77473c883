/*
 * Hands one instance of each generated property bag to Unity.Properties at startup, so later
 * property visits on those five types use these bags.
 */
namespace Unity.Properties.Generated
{
    using ElroMex;
    using ElroMex.Components;
    using Unity.Entities;
    using Unity.Collections;
    using Unity.Mathematics;
    using Unity.Properties;
    using UnityEngine;
    using UnityEngine.Scripting;

    class PropertyBagRegistry
    {
        /// <summary>
        /// Preserve keeps the method through managed code stripping; AfterAssembliesLoaded runs it
        /// once per startup, before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded), Preserve]
        public static void Initialize()
        {
            PropertyBag.Register(new ElroMex_EntityInstanceRenderer_PropertyBag());
            PropertyBag.Register(new ElroMex_FireGroup_PropertyBag());
            PropertyBag.Register(new ElroMex_LoSRenderData_PropertyBag());
            PropertyBag.Register(new ElroMex_MovelistData_PropertyBag());
            PropertyBag.Register(new ElroMex_AttackData_PropertyBag());
        }
    }
}
