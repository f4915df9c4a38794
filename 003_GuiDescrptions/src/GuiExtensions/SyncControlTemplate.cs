/*
 * Coordinates a GUI update between threads through the IsUpdating flag on the update arguments,
 * with one shared lock guarding every access. One thread calls EnterUpdateGui and then
 * LeaveUpdateGui, while another blocks in WaitForUpdateGuiFinished.
 */
namespace Obrinex.GuiExtensions;

public abstract class SyncControlTemplate<T, U>
    where T : UpdateArgsTemplate<U>
    where U : Dialog.DialogArgsTempleate
{
    public int WaitTimeMilliSeconds { get; set; } = 10;
    private object GuiUpdateAccessSync { get; set; } = new object();

    public void EnterUpdateGui(T args)
    {
        lock (this.GuiUpdateAccessSync)
        {
            args.IsUpdating = true;
            this.RunActionByEnter(args);
        }
    }

    public void LeaveUpdateGui(T args)
    {
        lock (this.GuiUpdateAccessSync)
        {
            args.IsUpdating = false;
        }
    }

    /// <summary>
    /// Checks under the lock, sleeping WaitTimeMilliSeconds (10 by default) between checks. Once
    /// IsUpdating is false it runs RunActionByLeave and returns: at once if the flag was never set,
    /// and never if the flag stays set.
    /// </summary>
    public void WaitForUpdateGuiFinished(T args)
    {
        while (true)
        {
            lock (this.GuiUpdateAccessSync)
            {
                if (args.IsUpdating == false)
                {
                    this.RunActionByLeave(args);
                    break;
                }
            }

            System.Threading.Thread.Sleep(this.WaitTimeMilliSeconds);
        }
    }

    protected abstract void RunActionByEnter(T args);
    protected abstract void RunActionByLeave(T args);
}
