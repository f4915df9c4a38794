/*
 * Describes a printable section: an optional title field and its fields; HasTitle reports whether
 * Title is non-null.
 */
using System.Runtime.Serialization;

namespace Obrinex.GuiExtensions.GuiDescrptions;

[DataContract]
public class PrintSection
{
    [DataMember(Order = 1)]
    public PrintField? Title { get; set; }

    [DataMember(Order = 2)]
    public List<PrintField> Fields { get; set; } = new();

    public bool HasTitle => this.Title != null;
}
