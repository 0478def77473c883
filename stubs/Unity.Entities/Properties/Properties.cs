// Stand-in for Unity.Properties (working): property bags of named, typed properties and their registry.
using System;
using System.Collections.Generic;

namespace Unity.Properties
{
    public abstract class Property<TContainer, TValue>
    {
        /// <summary>
        /// The attributes are stored, but nothing here reads them back, unlike Unity.Properties,
        /// whose Property offers HasAttribute and GetAttribute.
        /// </summary>
        readonly List<Attribute> m_Attributes = new List<Attribute>();

        public abstract string Name { get; }
        public abstract bool IsReadOnly { get; }
        public abstract TValue GetValue(ref TContainer container);
        public abstract void SetValue(ref TContainer container, TValue value);

        protected void AddAttributes(IEnumerable<Attribute> attributes) => m_Attributes.AddRange(attributes);
    }

    public abstract class PropertyBag<TContainer>
    {
        internal readonly List<object> Properties = new List<object>();
    }

    public abstract class ContainerPropertyBag<TContainer> : PropertyBag<TContainer>
    {
        protected void AddProperty<TValue>(Property<TContainer, TValue> property) => Properties.Add(property);
    }

    public static class PropertyBag
    {
        static readonly Dictionary<Type, object> s_Bags = new Dictionary<Type, object>();

        public static void Register<TContainer>(PropertyBag<TContainer> propertyBag) => s_Bags[typeof(TContainer)] = propertyBag;

        internal static PropertyBag<TContainer> GetPropertyBag<TContainer>() => s_Bags.TryGetValue(typeof(TContainer), out var bag) ? (PropertyBag<TContainer>)bag : null;
    }
}
