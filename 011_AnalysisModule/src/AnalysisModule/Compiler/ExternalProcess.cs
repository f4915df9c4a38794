/*
 * Runs an external program to completion with no window and no shell, logging each non-empty line
 * it writes to stdout or stderr. It throws when the exit code is not zero, and it uses the current
 * directory when no working directory is given.
 */
using System;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using System.IO;
using Obrinex.Common.LogWriter;
using Obrinex.Unix;

namespace Obrinex.AnalysisModule.Compiler {
    public static class ExternalProcess {
        public static void Run(string file, string arguments, string working_dir = null) {
            var message = string.Format(Catalog.GetString("Starting {0} {1} ..."), file, arguments);
            LogWriter.AddEntry(LogType.Info, message);

            if (string.IsNullOrEmpty(working_dir)) working_dir = Path.GetFullPath(Directory.GetCurrentDirectory());

            Process process = new Process();
            process.StartInfo.FileName = file;
            process.StartInfo.Arguments = arguments;
            process.EnableRaisingEvents = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = working_dir;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.OutputDataReceived += OnDataRecieved;
            process.ErrorDataReceived += OnDataRecieved;

            process.Start();
            // Async reads can begin only after Start; both streams are drained so the child cannot
            // block on a full pipe.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // WaitForExit without a timeout also waits for the redirected streams to be read to
            // their end, so every line is logged before the exit code is checked.
            process.WaitForExit();
            if (process.ExitCode != 0) {
                message = string.Format(Catalog.GetString("Process '{0}' failed with exit code {1}"), file, process.ExitCode);
                throw new Exception(message);
            }
        }

        private static void OnDataRecieved(object sender, DataReceivedEventArgs e) {
            // Null marks the end of a stream; empty lines are skipped as well.
            if (string.IsNullOrEmpty(e.Data)) return;
            LogWriter.AddEntry(LogType.Info, e.Data);
        }
    }
}
