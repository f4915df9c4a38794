/*
 * Forms the top of an input form description: an extension id, a title and an ordered list of
 * sections that hold the fields.
 */
using System.Runtime.Serialization;

namespace Obrinex.GuiExtensions.GuiDescrptions;


[Serializable]
[DataContract]
public class Form
{
    [DataMember(Order = 1)]
    public string ExtensionId { get; set; } = string.Empty;

    [DataMember(Order = 2)]
    public string Title { get; set; } = string.Empty;

    [DataMember(Order = 3)]
    public List<Section> Sections { get; set; } = new();
}
