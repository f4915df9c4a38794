/*
 * Carries the data for one update: optional dialog arguments, a cursor state, and the IsUpdating
 * flag that the sync control polls.
 */
using Obrinex.GuiExtensions.Dialog;

namespace Obrinex.GuiExtensions;

public abstract class UpdateArgsTemplate<T>
    where T : DialogArgsTempleate
{
    public T? DialogArgs { get; set; }
    public CursorState CursorState { get; set; } = CursorState.None;
    public bool IsUpdating { get; set; }
}
