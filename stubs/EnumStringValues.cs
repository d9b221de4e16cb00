// Stand-in for the EnumStringValues package (not served here): only the attribute constructor that the enum files call.
using System;

namespace EnumStringValues
{
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string stringValue)
        {
        }
    }
}
