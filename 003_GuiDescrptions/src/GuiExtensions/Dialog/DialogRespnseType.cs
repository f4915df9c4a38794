/*
 * Lists dialog answers; None is zero and the default Response value.
 */
namespace Obrinex.GuiExtensions.Dialog;

public enum DialogRespnseType
{
    None = 0,
    Ok,
    Yes,
    No,
    Apply,
    DeleteEvent,
    Cancel,
}
