/*
 * Exposes MovelistData's single Values array to Unity.Properties visitors under the name Values.
 */
namespace Unity.Properties.Generated
{
    using ElroMex;
    using ElroMex.Components;
    using Unity.Entities;
    using Unity.Collections;
    using Unity.Mathematics;
    using Unity.Properties;
    
    class ElroMex_MovelistData_PropertyBag : ContainerPropertyBag<MovelistData>
    {
        public ElroMex_MovelistData_PropertyBag() : base()
        {
            AddProperty(new Values_Property());
        }
        
        class Values_Property : Property<MovelistData, global::ElroMex.AttackData[]>
        {
            public override string Name => "Values";
            public override bool IsReadOnly => false;
            
            /// <summary>
            /// The array is handed out as is, so a visitor that changes its elements changes the
            /// container's moves; SetValue swaps in a whole new array, and null passes through
            /// unchanged.
            /// </summary>
            public override global::ElroMex.AttackData[] GetValue(ref MovelistData container) => container.Values;
            public override void SetValue(ref MovelistData container, global::ElroMex.AttackData[] value) => container.Values = value;
        }
    }
}
