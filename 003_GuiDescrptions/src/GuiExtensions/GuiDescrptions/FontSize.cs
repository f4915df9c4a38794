/*
 * Lists the text sizes a Font can have; Normal is first and the default.
 */
namespace Obrinex.GuiExtensions.GuiDescrptions;

public enum FontSize
{
    Normal,
    Small,
    Large,
}
