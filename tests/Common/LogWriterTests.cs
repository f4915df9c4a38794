/*
 * Checks the static report log, the rotating console log and the duration forecast. The report-log
 * test initialises the static log, writes a header, one entry per type and a summary, then resets
 * the static log file so later tests start clean. The console-log test runs the writer three times
 * with a 200-byte limit. This fills the first numbered file, moves on to the second, and then
 * restarts the older one. The forecast test captures Console.Out and restores it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Obrinex.Common.LogWriter;
using Xunit;

namespace Obrinex.Tests.Common
{
    /// <summary>The static report log is one per process: its tests run alone.</summary>
    [CollectionDefinition("Report log", DisableParallelization = true)]
    public class ReportLogCollection { }

    [Collection("Report log")]
    public class LogWriterTests
    {
        [Fact]
        public void ReportLogCountsEntriesByType()
        {
            // The logs folder is not created beforehand, so the file can only appear if Init
            // creates it.
            var file = Path.Combine(Directory.CreateTempSubdirectory("reportlog").FullName, "logs", "compiler.log");
            try
            {
                LogWriter.Init(file, true, "Compiler");
                // The value after --password is masked in the header.
                LogWriter.WriteHeader(new[] { "--model-dir", "models", "--password", "secret" });

                LogWriter.AddEntry(LogType.Info, "Initializing model classes ...", fixed_position: false);
                // Extra parts are joined as [id] kind <<action>>:: text, and the newline in the
                // text becomes a space.
                LogWriter.AddEntry(LogType.Warning, "4711", "SampleID", "renamed as", "4712\nchecked");
                LogWriter.AddEntry(LogType.Error, "Cannot read model");
                LogWriter.AddEntry(LogType.Critical, "Substance 12");
                LogWriter.AddEntry(LogType.Debug, "Encrypting ADB ...");
                LogWriter.WriteSummary();
            }
            finally
            {
                // Clears the static log file so later tests do not write into this one.
                LogWriter.Logfile = null;
            }

            var lines = File.ReadAllLines(file);
            Assert.StartsWith("Compiler logfile, ", lines[0]);
            Assert.Contains(lines, l => l.StartsWith("[I] ") && l.Contains("Arguments: --model-dir models --password *****"));
            Assert.Contains(lines, l => l.StartsWith("[W] ") && l.EndsWith("[4711] SampleID <<renamed as>>:: 4712 checked"));
            Assert.Contains(lines, l => l.StartsWith("[E] ") && l.EndsWith(":: Cannot read model"));
            Assert.Contains(lines, l => l.StartsWith("[C] ") && l.EndsWith(":: Substance 12"));
            Assert.Contains(lines, l => l.StartsWith("[D] ") && l.EndsWith(":: Encrypting ADB ..."));
            // The info count is left open because the header writes info lines too; [S] and [A]
            // stay 0 because no entry of those types was written.
            Assert.Matches(@"^Statistics: \[I\] = \d+, \[S\] = 0, \[W\] = 1, \[E\] = 1, \[C\] = 1, \[A\] = 0$", lines.Last());
            // Info entry lines start with "[I] [", so counting them reproduces the info number in
            // the summary.
            Assert.Contains("[I] = " + (lines.Count(l => l.StartsWith("[I] ["))), lines.Last());
        }

        [Fact]
        public void ConsoleCopyIsTimestampedAndRotated()
        {
            var dir  = Directory.CreateTempSubdirectory("serverlog").FullName;
            var log  = Path.Combine(dir, "identserver_logfile.txt");
            var log1 = Path.Combine(dir, "identserver_logfile_1.txt");
            var log2 = Path.Combine(dir, "identserver_logfile_2.txt");
            // 200 bytes expressed in megabytes, the unit the writer takes.
            const double MAX_MB = 200 / (1024.0 * 1024.0);

            using (var writer = new LogWriter(log, MAX_MB))
            {
                writer.WriteLine("Server started on port {0}", 4711);
                writer.Write("Checking software consistency...");
                writer.WriteLine(" done");
            }
            // Output goes to the _1 file rather than to the given name.
            var lines = File.ReadAllLines(log1);
            Assert.Contains(lines, l => l.StartsWith("Application start-up: "));
            // Three start-up lines come first, and each written line gets a millisecond timestamp.
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] Server started on port 4711$", lines[3]);
            // A Write followed by a WriteLine forms a single line with one timestamp.
            Assert.Matches(@"^\[[^\]]+\] Checking software consistency\.\.\. done$", lines[4]);

            // the first file is full: the next run writes the second one
            using (var writer = new LogWriter(log, MAX_MB))
            {
                writer.WriteLine(new string('x', 300));
            }
            // _1 already exceeded 200 bytes, so this run wrote _2.
            Assert.True(File.Exists(log2));

            // both are full: the older one is started anew
            File.SetLastWriteTime(log1, DateTime.Now.AddHours(-1));
            using (var writer = new LogWriter(log, MAX_MB))
            {
                writer.WriteLine("third run");
            }
            // The reused file no longer holds the first run's lines, while _2 keeps its content.
            Assert.DoesNotContain(File.ReadAllLines(log1), l => l.Contains("Server started"));
            Assert.Contains(File.ReadAllLines(log1), l => l.EndsWith("] third run"));
            Assert.Contains(File.ReadAllLines(log2), l => l.EndsWith(new string('x', 300)));
        }
    }

    [Collection("Report log")]
    public class ProcessDurationForecastTests
    {
        [Fact]
        public void ForecastsOnTheConsole()
        {
            // Console.Out is process-wide, so it is saved here and restored in finally.
            var console = Console.Out;
            var output  = new StringWriter();
            Console.SetOut(output);
            try
            {
                var forecast = new Obrinex.Common.ProcessDurationForecast(4, 2, false, false, false, 0);
                for (int i = 0; i < 4; i++)
                {
                    // Four increments take the forecast from 0% to 100%, with a report at 50% in
                    // between.
                    forecast.Increment();
                }
                forecast.WriteSummary();
            }
            finally
            {
                Console.SetOut(console);
            }

            var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("Process (after   0.0%) started at: ", lines[0]);
            Assert.Contains(lines, l => l.StartsWith("Process (after  50.0%) is still running about: "));
            Assert.StartsWith("Process (after 100.0%) ran: ", lines.Last());
        }
    }
}
