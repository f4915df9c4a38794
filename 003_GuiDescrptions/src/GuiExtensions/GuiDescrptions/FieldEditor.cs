/*
 * Names the editor kind for a field; the EnumMember values, such as "decimal", are the serialized
 * names.
 */
using System.Runtime.Serialization;

namespace Obrinex.GuiExtensions.GuiDescrptions;


[DataContract]
[Serializable]
public enum FieldEditor
{
    [EnumMember(Value = "text")]
    Text,

    [EnumMember(Value = "decimal")]
    Decimal,

    [EnumMember(Value = "date")]
    Date,

    [EnumMember(Value = "enumChoice")]
    EnumChoice,
}
