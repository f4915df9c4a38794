/*
 * Lists the cursor states an update can request: none, busy or normal.
 */
namespace Obrinex.GuiExtensions;

public enum CursorState
{
    None,
    Busy,
    Normal,
}
