/*
 * Sets the style and size of printed text, both Normal by default; Clone returns a separate Font
 * with the same two values.
 */
using System.Runtime.Serialization;

namespace Obrinex.GuiExtensions.GuiDescrptions;

[DataContract]
public class Font
{
    public Font Clone()
    {
        return new Font()
        {
            Style = this.Style,
            Size = this.Size,
        };
    }

    [DataMember(Order = 1)]
    public FontStyle Style { get; set; } = FontStyle.Normal;

    [DataMember(Order = 2)]
    public FontSize Size { get; set; } = FontSize.Normal;
}
