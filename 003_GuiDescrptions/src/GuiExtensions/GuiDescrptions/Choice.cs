/*
 * Pairs a Value string with a Label string, serialized as a data contract with Value first.
 */
using System.Runtime.Serialization;

namespace Obrinex.GuiExtensions.GuiDescrptions;

[Serializable]
[DataContract]
public class Choice
{
    [DataMember(Order = 1)]
    public string Value { get; set; } = string.Empty;

    [DataMember(Order = 2)]
    public string Label { get; set; } = string.Empty;
}
