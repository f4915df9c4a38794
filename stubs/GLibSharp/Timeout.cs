// Stand-in for GLib# 3 (glib-sharp; NuGet serves GtkSharp but no usable GLibSharp): GLib.Timeout.Add, the one member
// that Obrinex.Unix.Timeout calls. Without a GLib main loop, the handler runs on the thread pool every `interval`
// milliseconds until it returns false.
using System.Threading;
using System.Threading.Tasks;

namespace GLib
{
    public delegate bool TimeoutHandler();

    public static class Timeout
    {
        private static int last_id;

        public static uint Add(uint interval, TimeoutHandler hndlr)
        {
            Task.Run(async () =>
            {
                do
                {
                    await Task.Delay((int)interval);
                }
                while (hndlr());
            });

            return (uint)Interlocked.Increment(ref last_id);
        }
    }
}
