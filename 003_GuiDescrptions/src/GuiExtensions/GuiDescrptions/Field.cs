/*
 * Describes one input field of a form section: its id and label, which FieldEditor edits it, its
 * grid position, whether it is required or remembers its last value, a default value, optional Min
 * and Max bounds, an optional Unit and a list of Choices. The DataMember orders fix the serialized
 * member order.
 */
using System.Runtime.Serialization;

namespace Obrinex.GuiExtensions.GuiDescrptions;


[Serializable]
[DataContract]
public class Field
{
    [DataMember(Order = 1)]
    public string Id { get; set; } = string.Empty;

    [DataMember(Order = 2)]
    public string Label { get; set; } = string.Empty;

    [DataMember(Order = 3)]
    public FieldEditor Editor { get; set; }

    /// <summary>
    /// Row starts at 1, while Column starts at 0 unless set.
    /// </summary>
    [DataMember(Order = 4)]
    public int Row { get; set; } = 1;

    [DataMember(Order = 5)]
    public int Column { get; set; }

    [DataMember(Order = 6)]
    public bool Required { get; set; }

    [DataMember(Order = 7)]
    public bool RememberLastValue { get; set; }

    [DataMember(Order = 8)]
    public string DefaultValue { get; set; } = string.Empty;

    [DataMember(Order = 9)]
    public double? Min { get; set; }

    [DataMember(Order = 10)]
    public double? Max { get; set; }

    [DataMember(Order = 11)]
    public Unit? Unit { get; set; }

    [DataMember(Order = 12)]
    public List<Choice> Choices { get; set; } = new();
}
