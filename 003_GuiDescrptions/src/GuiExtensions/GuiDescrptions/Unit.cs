/*
 * Describes a unit attached to a field, with its own id, required flag, default value and choices,
 * serialized in that order.
 */
using System.Runtime.Serialization;

namespace Obrinex.GuiExtensions.GuiDescrptions;


[Serializable]
[DataContract]
public class Unit
{
    [DataMember(Order = 1)]
    public string Id { get; set; } = string.Empty;

    [DataMember(Order = 2)]
    public bool Required { get; set; }

    [DataMember(Order = 3)]
    public string DefaultValue { get; set; } = string.Empty;

    [DataMember(Order = 4)]
    public List<Choice> Choices { get; set; } = new();
}
