/*
 * Extension methods that translate enum members through their I18NEnumGetString attributes. In
 * reverse, they find the member whose translated text equals a given string.
 */
using System;
using System.Reflection;

namespace Obrinex.Common.I18n
{
public static class I18NEnumExtension
{
    public static string xGetI18nString(this Enum enumeration, bool plural = false)
    {
        FieldInfo fieldInfo = enumeration.GetType().GetField(enumeration.ToString());
        
        if (!plural)
        {
            // The plural attribute derives from the singular one, so this lookup also finds it and
            // returns its singular translation.
            if (fieldInfo.GetCustomAttributes(typeof(I18NEnumGetStringAttribute), false) is I18NEnumGetStringAttribute[] attributes && attributes.Length > 0)
                return attributes[0].TranslatedStringValue;
        }
        else
        {
            // Only members carrying the plural attribute are found here. A member with just the
            // singular attribute returns NOT_TRANSLATED.
            if (fieldInfo.GetCustomAttributes(typeof(I18NEnumGetPluralStringAttribute), false) is I18NEnumGetPluralStringAttribute[] attributes && attributes.Length > 0)
                return attributes[0].TranslatedPluralStringValue;
        }
        
        // A member without the requested attribute returns this marker instead of throwing.
        return NOT_TRANSLATED;
    }
    
    public static Enum xParseToI18nEnum(this string value, Type enum_type)
    {
        // Members are tried in GetEnumValues order. The first whose singular or plural translation
        // equals value, compared ordinally, wins.
        foreach (Enum type in enum_type.GetEnumValues())
        {
            FieldInfo fieldInfo  = type.GetType().GetField(type.ToString());

            if (fieldInfo.GetCustomAttributes(typeof(I18NEnumGetStringAttribute), false) is I18NEnumGetStringAttribute[] attributes && attributes.Length > 0)
            {
                if (attributes[0].TranslatedStringValue == value)
                    return type;
            }

            if (fieldInfo.GetCustomAttributes(typeof(I18NEnumGetPluralStringAttribute), false) is I18NEnumGetPluralStringAttribute[] att && att.Length > 0)
            {
                if (att[0].TranslatedPluralStringValue == value)
                    return type;
            }
        }
        
        throw new Exception(string.Format(Unix.Catalog.GetString("Cannot parse given i18n-string {0} to enum."), value));
    }
    
    public const string NOT_TRANSLATED = "NOT_TRANSLATED";
}
}
