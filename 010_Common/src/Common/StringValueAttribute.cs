/*
 * Attribute holding one string, set by its constructor and read through Value.
 */
using System;

namespace Obrinex.Common
{
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            this.Value = value;
        }

        public string Value { get; }
    }
}
