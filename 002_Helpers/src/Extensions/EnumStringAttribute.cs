using System;

namespace VallaTix.Extensions
{
    /// <summary>The display string of an enum value.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class EnumStringAttribute : Attribute
    {
        public EnumStringAttribute(string value) => Value = value;

        public string Value { get; }
    }
}
