/*
 * Attribute that attaches a source-language text to a constant. TranslatedStringValue looks the
 * text up through Unix.Catalog on every read, so it follows whatever catalog is loaded at that
 * moment.
 */
using System;
using System.Text;

namespace Obrinex.Common.I18n
{
public class I18NConstGetStringAttribute : Attribute
{
    public I18NConstGetStringAttribute(string value)
    {
        OriginStringValue = value;
    }
    
    public string TranslatedStringValue
    {
        get
        {
            return Unix.Catalog.GetString(OriginStringValue);
        }
    }
    
    public string OriginStringValue { get; protected set; }
}
}
