/*
 * Adds a plural source text to the singular one. The plural translation is looked up with a count
 * of 0, so which form comes back depends on the catalog's plural rule for zero.
 */
namespace Obrinex.Common.I18n
{
public class I18NEnumGetPluralStringAttribute : I18NEnumGetStringAttribute
{
    public I18NEnumGetPluralStringAttribute(string value, string plural_value)
    : base(value)
    {
        OriginPluralStringValue = plural_value;
    }
    
    public string TranslatedPluralStringValue { 
        get {
            return Unix.Catalog.GetPluralString(OriginStringValue, OriginPluralStringValue, 0); // singular or plural value is deduced from the Translation File
        } 
    }
    
    public string OriginPluralStringValue { get; protected set; }
}
}
