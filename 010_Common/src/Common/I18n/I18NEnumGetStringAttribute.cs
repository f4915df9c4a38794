/*
 * Attribute that gives an enum member a source text, translated through Unix.Catalog on each read
 * of TranslatedStringValue. xGetI18nString and xParseToI18nEnum read it by reflection.
 */
using System;

namespace Obrinex.Common.I18n
{
public class I18NEnumGetStringAttribute : Attribute
{
    public I18NEnumGetStringAttribute(string value)
    {
        OriginStringValue = value;
    }
    
    public string TranslatedStringValue {
        get {
            return Unix.Catalog.GetString(OriginStringValue);
        } 
    }
    
    public string OriginStringValue { get; protected set; }
}
}
