using System;

namespace ElroMex
{
    // Inspector label for a serialized field.
    [AttributeUsage(AttributeTargets.Field)]
    public class FriendlyNameAttribute : Attribute
    {
        public readonly string Name;

        public FriendlyNameAttribute(string name)
        {
            Name = name;
        }
    }
}
