/*
 * Describes one section of an input form: id, title, a column count that defaults to 2, a label
 * location that is Top unless set, and the fields it lays out.
 */
using System.Runtime.Serialization;

namespace Obrinex.GuiExtensions.GuiDescrptions;


[Serializable]
[DataContract]
public class Section
{
    [DataMember(Order = 1)]
    public string Id { get; set; } = string.Empty;

    [DataMember(Order = 2)]
    public string Title { get; set; } = string.Empty;

    [DataMember(Order = 3)]
    public int Columns { get; set; } = 2;

    [DataMember(Order = 4)]
    public LabelLocation LabelLocation { get; set; }

    [DataMember(Order = 5)]
    public List<Field> Fields { get; set; } = new();
}
