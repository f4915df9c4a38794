/*
 * Exercises small pieces of the common library: the Polling base class and its restart rule,
 * PollingServer handing an item to an awaiting caller, a repeating timeout, and helpers for
 * rectangles, producer lists, operating system information, file I/O, symlinks and installation
 * checksums. Timing-dependent checks go through WaitUntil, which polls a condition and fails the
 * test if it is still false after ten seconds.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Obrinex.Common;
using Obrinex.Common.Checksum;
using Xunit;

namespace Obrinex.Tests.Common
{
    /// <summary>
    /// Counts each hook of a polling run; the 5 ms interval lets a test see several polls quickly.
    /// </summary>
    class ButtonPolling : Polling
    {
        public int Started, Polled, Finished;

        public ButtonPolling() { PollingTimeIntervallMilliSeconds = 5; }

        protected override void BeforeStartRunning()  => Started++;
        protected override void ExecutePollingEvent() => Interlocked.Increment(ref Polled);
        protected override void AfterFinishRunning()  => Finished++;
    }

    public class UtilitiesTests
    {
        static void WaitUntil(Func<bool> condition)
        {
            // Polls every 5 ms for at most 10 s; the final Assert re-evaluates the condition, so a
            // timeout fails the test instead of passing silently.
            for (var until = DateTime.Now.AddSeconds(10); !condition() && DateTime.Now < until; Thread.Sleep(5)) { }
            Assert.True(condition());
        }

        [Fact]
        public void PollingRunsUntilItsEndAndThenStaysStopped()
        {
            var polling = new ButtonPolling();
            polling.StartPolling();
            WaitUntil(() => polling.Polled >= 3);
            // After at least three polls the test waits for the run to end; the start and finish
            // hooks must each have run exactly once for that run.
            polling.WaitForPollingEnd();
            Assert.Equal(1, polling.Started);
            Assert.Equal(1, polling.Finished);

            int polled = polling.Polled;
            polling.StartPolling();                  // no restart after the end, unless allowed again
            // 50 ms is ten polling intervals, enough for a restarted run to have polled at least
            // once.
            Thread.Sleep(50);
            Assert.Equal(polled, polling.Polled);

            polling.AllowRestartPolling();
            polling.StartPolling();
            // Started reaching 2 proves a second run began once AllowRestartPolling was called.
            WaitUntil(() => polling.Started == 2);
            polling.WaitForPollingEnd();
        }

        [Fact]
        public async Task PollingServerHandsTheNextItemToTheWaiter()
        {
            var server = new PollingServer<int>(default_value: -1);
            var item   = server.WaitForItemAsync();
            await Task.Delay(50);
            // Nothing has been offered yet, so the waiter must not have completed on its own, for
            // instance with the default -1.
            Assert.False(item.IsCompleted);
            for (var until = DateTime.Now.AddSeconds(10); !item.IsCompleted && DateTime.Now < until; await Task.Delay(5))
            {
                server.Item = 7;   // offered until taken
            }
            // The waiter must yield the offered 7, not the default -1 given to the constructor.
            Assert.Equal(7, await item);
        }

        [Fact]
        public void GLibTimeoutRepeatsWhileTheHandlerAsksForIt()
        {
            int calls = 0;
            // Interlocked.Increment returns the new count, so the handler answers true for counts
            // 1 and 2 and false for 3; the timeout must then stop, which the 50 ms wait after
            // reaching 3 confirms.
            Obrinex.Unix.Timeout.Add(1, () => Interlocked.Increment(ref calls) < 3);
            WaitUntil(() => calls == 3);
            Thread.Sleep(50);
            Assert.Equal(3, calls);
        }

        [Fact]
        public void SmallUtilities()
        {
            var crop = new Rectangle(1.5, 2, 30, 40.25);
            // Fractional coordinates must survive the round trip through the Xwt rectangle
            // unchanged.
            Assert.Equal(crop, Rectangle.FromXwtRectangle(crop.ToXwtRectangle()));

            // The producer list is requested in lower case without spaces, so the expected entry
            // is written that way.
            Assert.Contains("henrylamotte", Obrinex.Common.Pharmacy.Producer.GetAsList(to_lower_case: true, without_spaces: true));

            Assert.False(string.IsNullOrEmpty(Obrinex.Common.OperatingSystem.GetDescription()));
            if (File.Exists("/etc/debian_version"))
            {
                // The Debian version is compared only on systems that have this file.
                Assert.Equal(File.ReadAllText("/etc/debian_version").Trim(), Obrinex.Common.OperatingSystem.GetDebianVersion());
            }

            var dir = Directory.CreateTempSubdirectory("fileio").FullName;
            var file = Path.Combine(dir, "list.txt");
            Obrinex.Unix.FileIO.WriteLines(new[] { "a", "b" }, file);
            // Each written line ends in a line break; carriage returns are removed so the check
            // does not depend on the line ending style.
            Assert.Equal("a\nb\n", Obrinex.Unix.FileIO.ReadFileToEnd(file).Replace("\r", ""));
            // symlink follows the POSIX convention of returning 0 on success; the link's target
            // must then name the written file.
            Assert.Equal(0, Obrinex.Unix.Syscall.symlink(file, Path.Combine(dir, "link.txt")));
            Assert.Equal("list.txt", Path.GetFileName(new FileInfo(Path.Combine(dir, "link.txt")).LinkTarget));
        }

        [Fact]
        public void ChecksumOfAnInstallationDetectsChangedFiles()
        {
            var dir = Directory.CreateTempSubdirectory("install").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "lib"));
            File.WriteAllText(Path.Combine(dir, "creatorversion"), "10.0.1");
            File.WriteAllText(Path.Combine(dir, "lib", "server.dll"), "code");

            // InitChecksum records the files present now with the given salt in the install dir;
            // each check uses a fresh Checksum instance, so what is verified is what was written
            // to disk.
            new Checksum().InitChecksum(dir, "CHECKSUM_SALT_PLACEHOLDER");
            Assert.True(new Checksum().Verify(dir));

            File.WriteAllText(Path.Combine(dir, "license.txt"), "added by the installer");   // files added later are not checked
            Assert.True(new Checksum().Verify(dir));

            File.WriteAllText(Path.Combine(dir, "lib", "server.dll"), "patched");
            // Changing the content of a recorded file makes verification fail.
            Assert.False(new Checksum().Verify(dir));

            new Checksum().InitChecksum(dir, "another salt");
            // Re-initialising over the patched files with a different salt still does not verify,
            // so the salt given to InitChecksum matters to Verify.
            Assert.False(new Checksum().Verify(dir));

            File.Delete(Path.Combine(dir, "checksum"));
            // With the checksum file gone, verification fails.
            Assert.False(new Checksum().Verify(dir));

            // MsiCreator makes GUIDs of such MD5 hashes
            Assert.Equal("AD-B3-C6-16-34-B9-1D-C8-AB-62-42-42-3D-CE-BC-EE", new StringChecksum(BaseChecksum.HashType.MD5, "PLSA_001").ComputeHash());
        }
    }
}
