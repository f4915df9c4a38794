/*
 * Marks the properties XmlObject writes and reads. On a class or property it can list extra names
 * accepted when reading, while writing always uses the class or property name.
 */
using System;

namespace Obrinex.Common.IO
{
public class XmlSerializationAttribute : Attribute
{
    public XmlSerializationAttribute(params string[] alternative_names)
    {
        AlternativeNames = alternative_names;
    }

    /// <summary>
    /// False both for an attribute without arguments and for a null array.
    /// </summary>
    public bool HasAlternativeNames { get { return AlternativeNames?.Length > 0; }}

    #region Interface fields/properties

    public string[] AlternativeNames { get; set; }

    #endregion
}
}
