/*
 * Sets where a section places field labels; serialized as "top" or "left".
 */
using System.Runtime.Serialization;

namespace Obrinex.GuiExtensions.GuiDescrptions;


[Serializable]
[DataContract]
public enum LabelLocation
{
    [EnumMember(Value = "top")]
    Top,

    [EnumMember(Value = "left")]
    Left,
}
