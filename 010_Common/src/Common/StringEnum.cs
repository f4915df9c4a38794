using System;
using System.Reflection;

namespace Obrinex.Common
{
    public static class StringEnum
    {
        /// <summary>
        /// Returns the member of the enumeration whose StringValue attribute equals the given text, or null.
        /// </summary>
        public static object Parse(Type type, string string_value)
        {
            // Enum members are the public static fields. The first field whose attribute value
            // equals the text wins, and null means no field matched.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var attribute = field.GetCustomAttribute<StringValueAttribute>();

                if (attribute != null && attribute.Value == string_value)
                {
                    return field.GetValue(null);
                }
            }

            return null;
        }
    }
}
