/*
 * Describes EntityInstanceRenderer's four fields to Unity.Properties, so visitors such as
 * serializers and inspectors can read and write them by name. The bag's constructor registers one
 * property object per field, and each object reaches its field through the container passed by
 * ref.
 */
namespace Unity.Properties.Generated
{
    using ElroMex;
    using ElroMex.Components;
    using Unity.Entities;
    using Unity.Collections;
    using Unity.Mathematics;
    using Unity.Properties;
    
    class ElroMex_EntityInstanceRenderer_PropertyBag : ContainerPropertyBag<EntityInstanceRenderer>
    {
        /// <summary>
        /// Properties are added in this order, which is the order visitors walk them in; a field
        /// left out of this list is not exposed to property visitors at all.
        /// </summary>
        public ElroMex_EntityInstanceRenderer_PropertyBag() : base()
        {
            AddProperty(new subMesh_Property());
            AddProperty(new order_Property());
            AddProperty(new castShadows_Property());
            AddProperty(new receiveShadows_Property());
        }
        
        class subMesh_Property : Property<EntityInstanceRenderer, int>
        {
            public override string Name => "subMesh";
            public override bool IsReadOnly => false;
            
            /// <summary>
            /// The container comes by ref, so SetValue writes into the caller's instance even when
            /// it is a struct, instead of into a copy.
            /// </summary>
            public override int GetValue(ref EntityInstanceRenderer container) => container.subMesh;
            public override void SetValue(ref EntityInstanceRenderer container, int value) => container.subMesh = value;
        }
        
        class order_Property : Property<EntityInstanceRenderer, int>
        {
            public override string Name => "order";
            public override bool IsReadOnly => false;
            
            public override int GetValue(ref EntityInstanceRenderer container) => container.order;
            public override void SetValue(ref EntityInstanceRenderer container, int value) => container.order = value;
        }
        
        /// <summary>
        /// The value type is the engine's ShadowCastingMode enum itself, so visitors see its named
        /// members rather than a bare int.
        /// </summary>
        class castShadows_Property : Property<EntityInstanceRenderer, global::UnityEngine.Rendering.ShadowCastingMode>
        {
            public override string Name => "castShadows";
            public override bool IsReadOnly => false;
            
            public override global::UnityEngine.Rendering.ShadowCastingMode GetValue(ref EntityInstanceRenderer container) => container.castShadows;
            public override void SetValue(ref EntityInstanceRenderer container, global::UnityEngine.Rendering.ShadowCastingMode value) => container.castShadows = value;
        }
        
        class receiveShadows_Property : Property<EntityInstanceRenderer, bool>
        {
            public override string Name => "receiveShadows";
            public override bool IsReadOnly => false;
            
            public override bool GetValue(ref EntityInstanceRenderer container) => container.receiveShadows;
            public override void SetValue(ref EntityInstanceRenderer container, bool value) => container.receiveShadows = value;
        }
    }
}
