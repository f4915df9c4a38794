using System;
using System.IO;
using System.Linq;

namespace Obrinex.Common
{
    /// <summary>
    /// Writes debug lines to the console, but only while Debug is set.
    /// </summary>
    public class DebugWriter
    {
        public DebugWriter(bool write_to_standard_error)
        {
            WriteToStandardError = write_to_standard_error;
        }

        public bool Debug { get; set; }

        /// <summary>
        /// Exceptions among the arguments are written with their message only, without the stack trace.
        /// </summary>
        public bool WriteShortException { get; set; }

        public void WriteLine(string format, params object[] args)
        {
            if (!Debug)
            {
                return;
            }

            if (WriteShortException)
            {
                // Only Exception arguments are replaced by their Message. All other arguments pass
                // through unchanged.
                args = args.Select(arg => arg is Exception exception ? exception.Message : arg).ToArray();
            }

            // The target is resolved on every call, so a later redirect of Console.Out or
            // Console.Error takes effect.
            TextWriter writer = WriteToStandardError ? Console.Error : Console.Out;
            // Without arguments the format is written literally, so braces in it need no escaping
            // and cannot make string.Format throw.
            writer.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }

        private bool WriteToStandardError { get; }
    }
}
