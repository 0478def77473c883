/*
 * Gives Unity.Properties reflection-free accessors for AttackData, so visitors and inspectors can
 * read and write its fields through a property bag. The constructor adds one property object per
 * field in a fixed order. Each nested class names its field, marks it writable, and reads or
 * writes it through a ref to the struct, so writes land in the caller's instance rather than in a
 * copy. Two of the properties also attach the field's custom attributes when constructed, so
 * tooling sees them.
 */
namespace Unity.Properties.Generated
{
    using ElroMex;
    using ElroMex.Components;
    using Unity.Entities;
    using Unity.Collections;
    using Unity.Mathematics;
    using Unity.Properties;
    
    class ElroMex_AttackData_PropertyBag : ContainerPropertyBag<AttackData>
    {
        /// <summary>
        /// Properties are added in this order; a field added to AttackData reaches Unity.Properties
        /// only if a matching property class and AddProperty line are added here too.
        /// </summary>
        public ElroMex_AttackData_PropertyBag() : base()
        {
            AddProperty(new input_Property());
            AddProperty(new minDistance_Property());
            AddProperty(new maxDistance_Property());
            AddProperty(new minCooldown_Property());
            AddProperty(new maxCooldown_Property());
            AddProperty(new attackDuration_Property());
            AddProperty(new cooldown_Property());
        }
        
        /// <summary>
        /// Pattern for the other property classes: Name returns the field's name, and IsReadOnly
        /// false allows SetValue to be used.
        /// </summary>
        class input_Property : Property<AttackData, global::INPUTFLAG>
        {
            public override string Name => "input";
            public override bool IsReadOnly => false;
            
            /// <summary>
            /// global:: reaches INPUTFLAG, which is declared outside any namespace, regardless of
            /// names in the enclosing namespaces.
            /// </summary>
            public override global::INPUTFLAG GetValue(ref AttackData container) => container.input;
            public override void SetValue(ref AttackData container, global::INPUTFLAG value) => container.input = value;
        }
        
        class minDistance_Property : Property<AttackData, float>
        {
            public override string Name => "minDistance";
            public override bool IsReadOnly => false;
            
            public override float GetValue(ref AttackData container) => container.minDistance;
            public override void SetValue(ref AttackData container, float value) => container.minDistance = value;
        }
        
        class maxDistance_Property : Property<AttackData, float>
        {
            public override string Name => "maxDistance";
            public override bool IsReadOnly => false;
            
            public override float GetValue(ref AttackData container) => container.maxDistance;
            public override void SetValue(ref AttackData container, float value) => container.maxDistance = value;
        }
        
        class minCooldown_Property : Property<AttackData, float>
        {
            public override string Name => "minCooldown";
            public override bool IsReadOnly => false;
            
            public override float GetValue(ref AttackData container) => container.minCooldown;
            public override void SetValue(ref AttackData container, float value) => container.minCooldown = value;
        }
        
        class maxCooldown_Property : Property<AttackData, float>
        {
            public override string Name => "maxCooldown";
            public override bool IsReadOnly => false;
            
            public override float GetValue(ref AttackData container) => container.maxCooldown;
            public override void SetValue(ref AttackData container, float value) => container.maxCooldown = value;
        }
        
        class attackDuration_Property : Property<AttackData, float>
        {
            public override string Name => "attackDuration";
            public override bool IsReadOnly => false;
            /// <summary>
            /// Looks up the attackDuration field by its name string and attaches its custom
            /// attributes; if the field is renamed, GetField returns null and the attribute lookup
            /// fails, so the string must track the field.
            /// </summary>
            public attackDuration_Property()
            {
                // Instance | Public limits the lookup to public instance fields, so a private or
                // static field of that name would not be found.
                AddAttributes(global::System.Reflection.CustomAttributeExtensions.GetCustomAttributes(typeof(AttackData).GetField("attackDuration", (global::System.Reflection.BindingFlags)(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public))));
            }
            
            public override float GetValue(ref AttackData container) => container.attackDuration;
            public override void SetValue(ref AttackData container, float value) => container.attackDuration = value;
        }
        
        class cooldown_Property : Property<AttackData, float>
        {
            public override string Name => "cooldown";
            public override bool IsReadOnly => false;
            /// <summary>
            /// Same attribute copy as for attackDuration, applied to the cooldown field.
            /// </summary>
            public cooldown_Property()
            {
                AddAttributes(global::System.Reflection.CustomAttributeExtensions.GetCustomAttributes(typeof(AttackData).GetField("cooldown", (global::System.Reflection.BindingFlags)(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public))));
            }
            
            public override float GetValue(ref AttackData container) => container.cooldown;
            public override void SetValue(ref AttackData container, float value) => container.cooldown = value;
        }
    }
}
