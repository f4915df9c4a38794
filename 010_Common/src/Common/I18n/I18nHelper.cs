/*
 * Finds the translation for a constant's value. It scans a type's public const fields, inherited
 * ones included, for one that carries I18NConstGetStringAttribute.
 */
using System;
using System.Reflection;

namespace Obrinex.Common.I18n
{
public static class I18nHelper
{
    public static string GetI18nConstString(Type type, object value)
    {
        foreach (var fieldInfo in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy))
        {
            // IsLiteral without IsInitOnly selects const fields only, so static readonly fields
            // are skipped.
            if (fieldInfo.IsLiteral && !fieldInfo.IsInitOnly)
            {
                // Values are compared by their string forms, so for a const int 1 either 1 or "1"
                // as value matches. The first matching field wins.
                if ((fieldInfo.GetCustomAttributes(typeof(I18NConstGetStringAttribute), false) is I18NConstGetStringAttribute[] attributes) &&
                    (attributes.Length > 0) &&
                    (fieldInfo.GetValue(null).ToString() == value.ToString()))
                    {
                        return attributes[0].TranslatedStringValue;
                    }
            }
        }
        
        throw new Exception(string.Format("Could not find any translation for given value {0}", value.ToString()));
    }
}
}
