/*
 * Lets Unity.Properties visitors get and set the mesh and material of a LoSRenderData by name, one
 * property object per field, each acting on a container passed by ref.
 */
namespace Unity.Properties.Generated
{
    using ElroMex;
    using ElroMex.Components;
    using Unity.Entities;
    using Unity.Collections;
    using Unity.Mathematics;
    using Unity.Properties;
    
    class ElroMex_LoSRenderData_PropertyBag : ContainerPropertyBag<LoSRenderData>
    {
        public ElroMex_LoSRenderData_PropertyBag() : base()
        {
            // Mesh is registered before material, which is the order visitors walk them in.
            AddProperty(new mesh_Property());
            AddProperty(new material_Property());
        }
        
        class mesh_Property : Property<LoSRenderData, global::UnityEngine.Mesh>
        {
            public override string Name => "mesh";
            public override bool IsReadOnly => false;
            
            /// <summary>
            /// Mesh and Material are engine objects, so get and set move references; the mesh asset
            /// itself is neither copied nor destroyed here.
            /// </summary>
            public override global::UnityEngine.Mesh GetValue(ref LoSRenderData container) => container.mesh;
            public override void SetValue(ref LoSRenderData container, global::UnityEngine.Mesh value) => container.mesh = value;
        }
        
        class material_Property : Property<LoSRenderData, global::UnityEngine.Material>
        {
            public override string Name => "material";
            public override bool IsReadOnly => false;
            
            public override global::UnityEngine.Material GetValue(ref LoSRenderData container) => container.material;
            public override void SetValue(ref LoSRenderData container, global::UnityEngine.Material value) => container.material = value;
        }
    }
}
