/*
 * Lists dialog icons; None is zero and the default IconType value.
 */
namespace Obrinex.GuiExtensions.Dialog;

public enum IconType
{
    None = 0,
    ApoIdent,
    QuickStep,
}
