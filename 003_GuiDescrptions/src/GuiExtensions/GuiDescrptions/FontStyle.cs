/*
 * Lists the text styles a Font can have; Normal is first and the default.
 */
namespace Obrinex.GuiExtensions.GuiDescrptions;

public enum FontStyle
{
    Normal,
    Italic,
    Bold,
}
