/*
 * Runs the identserver program as a separate process against a private install dir and checks what
 * the shared command-line and localisation code make of it: translated help text, the culture it
 * reports, its kernel process name, its version line and a bash completion script. The nested
 * Program wraps a ServerProcess, copies the built gettext catalogs into that process's install dir
 * before any start, and exposes the captured output. Each test builds its own Program and disposes
 * it to remove the install dir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Obrinex.Tests.Server;
using Xunit;

namespace Obrinex.Tests.Common
{
    /// <summary>The common code as a program (identserver) uses it: parser built-ins, gettext catalogs, process name.</summary>
    public class ProgramTests
    {
        /// <summary>identserver installed into a temp dir with its gettext catalogs; runs with the given locale.</summary>
        sealed class Program : IDisposable
        {
            readonly ServerProcess server = new ServerProcess("identserver");

            public Program()
            {
                // Each .mo catalog under the build output's Messages folder is copied with its
                // relative path kept, so the started program finds the same folder layout below
                // InstallDir; the server field initialiser runs before this body, so InstallDir is
                // available here.
                foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Messages"), "*.mo", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(InstallDir, Path.GetRelativePath(AppContext.BaseDirectory, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
            }

            public Process Start(string arguments, string lang = "C") => server.Run(arguments, lang: lang);

            public int Run(string arguments, string lang = "C")
            {
                using var process = Start(arguments, lang);
                // The output so far is the failure message, so a hang past 60 s shows what the
                // program printed.
                Assert.True(process.WaitForExit(60000), Output.ToString());
                // Where output is read through asynchronous events, the parameterless wait also
                // waits for those handlers, so Output is complete when the exit code is returned.
                process.WaitForExit();
                return process.ExitCode;
            }

            public bool WaitForOutput(string text)
            {
                // Checks every 100 ms for up to 60 s, reading the builder under a lock on itself
                // while the process may still be writing to it.
                for (var until = DateTime.Now.AddSeconds(60); DateTime.Now < until; Thread.Sleep(100))
                {
                    lock (Output) if (Output.ToString().Contains(text)) return true;
                }
                return false;
            }

            public void Dispose()
            {
                // An IOException while deleting is ignored, so a file still held open does not
                // fail the test.
                try { Directory.Delete(InstallDir, true); } catch (IOException) { }
            }

            public string        InstallDir => server.InstallDir;
            public StringBuilder Output     => server.Output;
        }

        [Fact]
        public void HelpIsTranslatedByTheCatalogOfTheLocale()
        {
            using var program = new Program();
            Assert.Equal(0, program.Run("--help", "de_DE.UTF-8"));
            // Both the option heading and the placeholder name in the option synopsis must come
            // from the German catalog.
            Assert.Contains("Optionen:", program.Output.ToString());
            Assert.Contains("Protokoll in DATEI schreiben", program.Output.ToString());
            Assert.Contains("--log DATEI", program.Output.ToString());

            // A second instance has its own output buffer, so the English check sees none of the
            // German text.
            using var english = new Program();
            Assert.Equal(0, english.Run("-?", "en_US.UTF-8"));
            Assert.Contains("Write logging information in FILE", english.Output.ToString());
        }

        [Fact]
        public void ServerReportsItsLocaleAndProcessName()
        {
            using var program = new Program();
            int port = ServerProcess.FreePort();
            using var server = program.Start($"--port {port}", "pt_BR.UTF-8");
            try
            {
                Assert.True(program.WaitForOutput("Internationalization is set to:"), program.Output.ToString());
                Assert.Contains("Internationalization is set to: pt-BR (Português; CurrentCulture = pt-BR)", program.Output.ToString());
                // /proc/<pid>/comm holds the kernel's short process name for the started process,
                // which must read identserver.
                Assert.Equal("identserver", File.ReadAllText($"/proc/{server.Id}/comm").Trim());
            }
            finally
            {
                // Stopping goes through a second run with --stop on the same port; if the server
                // has not exited 30 s later it is killed, so neither process nor port outlives the
                // test.
                program.Run($"--stop --port {port}");
                if (!server.WaitForExit(30000)) server.Kill();
            }
        }

        [Fact]
        public void VersionAndAutoCompletion()
        {
            using var program = new Program();
            Assert.Equal(0, program.Run("--version"));
            Assert.Contains("identserver, Version=", program.Output.ToString());

            var dir = Path.Combine(program.InstallDir, "completions");
            Assert.Equal(0, program.Run($"--create-auto-completion {dir}"));
            var script = File.ReadAllText(Path.Combine(dir, "identserver"));
            Assert.Contains("complete -o filenames -F _identserver identserver", script);
            Assert.Contains("--port", script);
            Assert.DoesNotContain("--create-auto-completion", script);   // undocumented

            // bash completes the options from it
            var bash = Process.Start(new ProcessStartInfo("bash", new[] { "-c", $"source {Path.Combine(dir, "identserver")}; COMP_WORDS=(identserver --po); COMP_CWORD=1; _identserver; echo ${{COMPREPLY[@]}}" })
            {
                RedirectStandardOutput = true,
            });
            // COMP_WORDS holds the partial word --po at index COMP_CWORD = 1, so the completion
            // function must reply with exactly one candidate, --port; the doubled braces are C#
            // interpolation escapes for the shell's braces.
            Assert.Equal("--port", bash.StandardOutput.ReadToEnd().Trim());
            bash.WaitForExit();
        }
    }
}
