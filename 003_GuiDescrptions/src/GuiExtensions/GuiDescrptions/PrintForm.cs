/*
 * Describes a printable form: an optional title field over a list of sections; HasTitle is true
 * when Title is set.
 */
using System.Runtime.Serialization;

namespace Obrinex.GuiExtensions.GuiDescrptions;

[DataContract]
public class PrintForm
{
    [DataMember(Order = 1)]
    public PrintField? Title { get; set; }

    [DataMember(Order = 2)]
    public List<PrintSection> Sections { get; set; } = new List<PrintSection>();

    public bool HasTitle => this.Title != null;
}
