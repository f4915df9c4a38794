/*
 * Marks properties for name-based parsing with a name, an order and a readability flag. The
 * reflection helpers collect every tagged property of an instance. They give unnamed attributes a
 * name derived from the property name, filter by readability and return the attributes ordered by
 * Order, mapped to their properties. Attribute equality rests on a Guid drawn per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obrinex.Common
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ParserAttribute : Attribute, IEquatable<ParserAttribute>
    {
        /// <summary>
        /// NO_NAME marks an attribute whose name should be derived from the property name by
        /// GetParserName.
        /// </summary>
        public string Name { get; set; } = NO_NAME;
        public int Order { get; set; } = int.MaxValue;
        public bool Readable { get; set; } = true;
        public const string NO_NAME = "NO_NAME";

        private Guid Guid { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Uppercases every character and inserts "_" before an uppercase character that follows a
        /// non-uppercase one: "MaxValue" gives "MAX_VALUE", "HTTPPort" gives "HTTPPORT", and digits
        /// count as uppercase, so "Value2" gives "VALUE_2".
        /// </summary>
        public static string GetParserName(string name)
        {
            bool lag = false;
            string new_name = string.Empty;

            for (int i = 0; i < name.Length; ++i)
            {
                var cur = name[i].ToString();
                if (cur == cur.ToUpper())
                {
                    // No underscore at the very start, and none inside a run of capitals, because
                    // lag stays true through the run.
                    if (!string.IsNullOrEmpty(new_name) && !lag)
                        new_name += "_";
                    lag = true;
                }
                else
                {
                    lag = false;
                }

                new_name += cur.ToUpper();
            }

            return new_name;
        }

        public bool Equals(ParserAttribute other)
        {
            // Two attributes are equal only when they carry the same Guid, so separately created
            // attributes with identical settings differ.
            return this.Guid == other.Guid;
        }

        public static Dictionary<ParserAttribute, PropertyInfo> GetWritableProperties(object instance)
        {
            return GeProperties(instance, false);
        }

        public static Dictionary<ParserAttribute, PropertyInfo> GetReadableProperties(object instance)
        {
            return GeProperties(instance, true);
        }

        private static Dictionary<ParserAttribute, PropertyInfo> GeProperties(object instance, bool get_readable)
        {
            List<Tuple<ParserAttribute, PropertyInfo>> tuple_prop_attr = new List<Tuple<ParserAttribute, PropertyInfo>>();
            var type = instance.GetType();
            foreach (var property in type.GetProperties())
            {
                var attr = (ParserAttribute)property.GetCustomAttribute(typeof(ParserAttribute));

                if (attr != null)
                {
                    // Fills in the derived name on the attribute object, so the returned key
                    // carries the final name.
                    if (attr.Name == ParserAttribute.NO_NAME)
                        attr.Name = ParserAttribute.GetParserName(property.Name);

                    Tuple<ParserAttribute, PropertyInfo> func = Tuple.Create(attr, property);
                    tuple_prop_attr.Add(func);
                }
            }

            // With get_readable false every tagged property passes; with true only Readable ones
            // do. OrderBy is stable, so properties sharing an Order, including the default
            // int.MaxValue, keep the order GetProperties returned.
            return tuple_prop_attr.Where(t => (t.Item1.Readable == get_readable || get_readable == false)).OrderBy(t => t.Item1.Order)
                .ToDictionary(t => t.Item1, t => t.Item2);
        }
    }
}
