/*
 * Runs an installed analysis server program as a child process for tests. The constructor builds
 * an install directory, copying the program's files into a fresh temp directory unless one is
 * given, and picks a port. Run starts any command line of the program and collects its stdout and
 * stderr in Output. Start launches the server on Port and polls until it answers. Stop sends
 * --stop through a second run and returns the server's exit code. Dispose kills a server that is
 * still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Obrinex.Tests.Server
{
    /// <summary>An analysis server program installed into a temp dir, started as its users start it.</summary>
    public sealed class ServerProcess : IDisposable
    {
        public ServerProcess(string program, string install_dir = null)
        {
            Program    = program;
            // A new temp subdirectory is created only when no install_dir is passed.
            InstallDir = install_dir ?? Directory.CreateTempSubdirectory(program).FullName;
            Port       = FreePort();

            // the server's own files, as an install puts them (an installed module brings its own)
            foreach (var file in install_dir == null ? Directory.GetFiles(AppContext.BaseDirectory) : [])
            {
                var name = Path.GetFileName(file);
                // Takes every .dll next to the test binaries, plus files whose names start with
                // the program name and a dot, such as identserver.dll. For program "identserver" a
                // file "identserver.runtimeconfig.json" matches the second test.
                if (name.EndsWith(".dll") || name.StartsWith(program + "."))
                {
                    File.Copy(file, Path.Combine(InstallDir, name), true);
                }
            }
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS choose an unused loopback port. The listener is
            // stopped at once, so only the number is kept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public Process Run(string arguments, bool debug = true, string lang = null)
        {
            // The program's dll is quoted in case InstallDir contains spaces. Its working
            // directory is the install directory.
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(InstallDir, Program + ".dll")}\" {arguments}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                WorkingDirectory       = InstallDir,
            };
            // HOME points at the install directory, so anything the server resolves from HOME
            // stays inside it.
            info.Environment["HOME"] = InstallDir;
            if (lang != null)
            {
                // LANG and LC_ALL are both set so the child process runs in the given locale.
                info.Environment["LANG"]   = lang;
                info.Environment["LC_ALL"] = lang;
            }
            if (debug)
            {
                info.Environment["IDENTMODULE_DEBUG"]      = "1";
                info.Environment["QUANTIFIERMODULE_DEBUG"] = "1";
            }
            var process = Process.Start(info);
            // Both streams append into the one Output builder from event-handler threads, hence
            // the lock on it.
            process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            process.ErrorDataReceived  += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>Starts the server on Port and waits until the given call answers.</summary>
        public void Start(Func<int, bool> answers, string extra_arguments = "", bool debug = true)
        {
            Server = Run($"--port {Port} {extra_arguments}", debug);
            // Gives up after 60 seconds, or earlier once the server process has exited.
            var until = DateTime.Now.AddSeconds(60);
            while (DateTime.Now < until && !Server.HasExited)
            {
                try
                {
                    // Exceptions from answers, for example while the server is not listening yet,
                    // count as "not yet" and the loop retries.
                    if (answers(Port)) return;
                }
                catch (Exception)
                {
                }
                System.Threading.Thread.Sleep(250);
            }
            // The collected output goes into the exception so a failed start shows what the server
            // printed.
            throw new Exception($"{Program} did not start:\n{Output}");
        }

        /// <summary>Stops the server with --stop; returns its exit code.</summary>
        public int Stop()
        {
            // The --stop command runs as its own process against the same port. Its exit is
            // awaited for up to 30 seconds.
            using var stop = Run($"--stop --port {Port}");
            stop.WaitForExit(30000);
            // If the server is still running after another 30 seconds, it is killed and Stop
            // throws with the collected output.
            if (!Server.WaitForExit(30000))
            {
                Server.Kill();
                throw new Exception($"{Program} did not stop:\n{Output}");
            }
            return Server.ExitCode;
        }

        public void Dispose()
        {
            // Kills only a server started through Start. Processes from Run are disposed by their
            // callers.
            if (Server != null && !Server.HasExited) Server.Kill();
        }

        public string Program { get; }
        public string InstallDir { get; }
        public int Port { get; }
        public Process Server { get; private set; }
        public System.Text.StringBuilder Output { get; } = new();
    }
}
