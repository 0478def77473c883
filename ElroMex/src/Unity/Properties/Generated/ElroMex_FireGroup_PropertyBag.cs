/*
 * Exposes FireGroup's type, group and length fields to Unity.Properties visitors by name. Each
 * property object reads and writes its field on a container passed by ref, and the two int
 * properties also carry the attributes declared on their fields.
 */
namespace Unity.Properties.Generated
{
    using ElroMex;
    using ElroMex.Components;
    using Unity.Entities;
    using Unity.Collections;
    using Unity.Mathematics;
    using Unity.Properties;
    
    class ElroMex_FireGroup_PropertyBag : ContainerPropertyBag<FireGroup>
    {
        /// <summary>
        /// Registration order sets the order in which visitors meet the fields: type, then group,
        /// then length.
        /// </summary>
        public ElroMex_FireGroup_PropertyBag() : base()
        {
            AddProperty(new type_Property());
            AddProperty(new group_Property());
            AddProperty(new length_Property());
        }
        
        class type_Property : Property<FireGroup, global::ElroMex.FireGroupType>
        {
            public override string Name => "type";
            public override bool IsReadOnly => false;
            
            public override global::ElroMex.FireGroupType GetValue(ref FireGroup container) => container.type;
            public override void SetValue(ref FireGroup container, global::ElroMex.FireGroupType value) => container.type = value;
        }
        
        class group_Property : Property<FireGroup, int>
        {
            public override string Name => "group";
            public override bool IsReadOnly => false;
            /// <summary>
            /// Looks up the public instance field named group by reflection once, when the bag is
            /// built, and attaches its custom attributes to this property so visitors can read
            /// them; the string must stay equal to the field's name.
            /// </summary>
            public group_Property()
            {
                AddAttributes(global::System.Reflection.CustomAttributeExtensions.GetCustomAttributes(typeof(FireGroup).GetField("group", (global::System.Reflection.BindingFlags)(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public))));
            }
            
            public override int GetValue(ref FireGroup container) => container.group;
            public override void SetValue(ref FireGroup container, int value) => container.group = value;
        }
        
        class length_Property : Property<FireGroup, int>
        {
            public override string Name => "length";
            public override bool IsReadOnly => false;
            /// <summary>
            /// Same attribute copy as for group; type_Property has no such constructor, so
            /// attributes on the type field are not passed on.
            /// </summary>
            public length_Property()
            {
                AddAttributes(global::System.Reflection.CustomAttributeExtensions.GetCustomAttributes(typeof(FireGroup).GetField("length", (global::System.Reflection.BindingFlags)(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public))));
            }
            
            public override int GetValue(ref FireGroup container) => container.length;
            public override void SetValue(ref FireGroup container, int value) => container.length = value;
        }
    }
}
