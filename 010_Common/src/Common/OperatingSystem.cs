/*
 * Reports the host operating system as a readable string and toggles Windows sleep prevention for
 * the calling thread. GetDescription dispatches on the platform: on Windows it reads registry
 * values and checks bitness through kernel32; on Linux it runs lsb_release and uname. The Debian
 * helpers also run external commands and read their redirected output. The class's name hides
 * System.OperatingSystem, so platform checks use the fully qualified name. Standby control goes
 * through SetOSThreadExecutionState, which does nothing off Windows.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

using Microsoft.Win32;

namespace Obrinex.Common
{
    public static class OperatingSystem
    {
        /// <summary>
        /// Flag values passed unchanged to the Win32 SetThreadExecutionState call; ES_CONTINUOUS
        /// keeps the set state in force until the next call that includes it.
        /// </summary>
        [Flags]
        public enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32", CharSet=CharSet.Ansi)]
        static extern IntPtr GetProcAddress(
            [In] IntPtr hModule,
            [In, MarshalAs(UnmanagedType.LPStr)] string procName);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool IsWow64Process(IntPtr hProcess, [Out] out bool wow64Process);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a zero result was returned.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern uint SetThreadExecutionState(EXECUTION_STATE esFlags);


        public static string GetDescription()
        {
            // Windows and Linux get detailed strings; macOS gets a fixed label.
            if (System.OperatingSystem.IsWindows())
                return OperatingSystem.GetWindowsVersion();
            else if (System.OperatingSystem.IsMacOS())
                return "macOS/Mac OS X";
            else if (System.OperatingSystem.IsLinux())
                return OperatingSystem.GetUnixVersion();

            // Reached on any other platform, so callers there get an exception rather than a
            // description.
            throw new Exception("Not supported operating system.");
        }

        /// <summary>
        /// Returns the Debian version of the current OS
        /// </summary>
        public static string GetDebianVersion()
        {
            try
            {
                // Runs cat on /etc/debian_version and waits for it before reading the trimmed
                // output.
                var process = Process.Start(new ProcessStartInfo("cat", "/etc/debian_version") { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 });
                process.WaitForExit();
                if (process.ExitCode == 0)
                {
                    return process.StandardOutput.ReadToEnd().Trim();
                }
                // A non-zero exit, for example when the file is absent, yields an empty string
                // rather than an exception.
                return string.Empty;
            }
            catch (Exception e)
            {
                // Only failures to start or wait on the process reach this point; they are wrapped
                // with the original as the inner exception.
                throw new Exception("Operating system is not debian", e);
            }
        }

        /// <summary>
        /// Returns if current OS is debian
        /// </summary>
        public static bool IsDebian()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                try
                {
                    string distributor = string.Empty;
                    var process = Process.Start(new ProcessStartInfo("lsb_release", "-i") { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 });
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                    {
                        // lsb_release -i prints a line such as "Distributor ID:\tDebian", and
                        // removing the label and trimming leaves just the distributor name.
                        distributor = process.StandardOutput.ReadToEnd().Replace("Distributor ID:", string.Empty).Trim();
                    }
                    // The comparison is exact and case-sensitive; an empty distributor after a
                    // failed command gives false.
                    return distributor == "Debian";
                }
                catch
                {
                    // Any failure, such as lsb_release not being installed, is treated as not
                    // Debian.
                    return false;
                }
            }
            else
                return false;
        }

        private static bool Is64BitOperatingSystem()
        {
            // An 8-byte pointer means a 64-bit process, which can only run on a 64-bit OS.
            if (IntPtr.Size == 8)
                return true;
            IntPtr moduleHandle = GetModuleHandle("kernel32");
            if (moduleHandle != IntPtr.Zero)
            {
                // Looks up the IsWow64Process export before calling it, so a kernel32 without it
                // returns false instead of failing on the call.
                IntPtr processAddress = GetProcAddress(moduleHandle, "IsWow64Process");
                if (processAddress != IntPtr.Zero)
                {
                    bool retVal;
                    // A 32-bit process reports true only when it runs under WOW64 on a 64-bit OS;
                    // the non-short-circuit "&" also requires the call itself to succeed.
                    return IsWow64Process(GetCurrentProcess(), out retVal) & retVal;
                }
            }
            return false;
        }


        [SupportedOSPlatform("windows")]
        private static string GetHklmString(string key, string value)
        {
            try
            {
                var rk = Registry.LocalMachine.OpenSubKey(key);
                // A missing key gives an empty string through the null checks; a missing value
                // makes ToString throw, which the catch also turns into an empty string.
                return rk?.GetValue(value).ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }


        [SupportedOSPlatform("windows")]
        private static string GetWindowsVersion()
        {
            var architecture = string.Empty;

            try
            {
                // A failing kernel32 call falls back to the undetermined label instead of aborting
                // the description.
                architecture = Is64BitOperatingSystem() ? "64-bit" : "32-bit";
            }
            catch (Exception)
            {
                architecture = @"32/64-bit (Undetermined)";
            }

            var productName = OperatingSystem.GetHklmString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            var releaseId = OperatingSystem.GetHklmString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId"); // display version
            var csdVersion = OperatingSystem.GetHklmString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion"); // Service Pack (e.g. "Service Pack 1")
            var osBuild = OperatingSystem.GetHklmString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");

            // Optional parts carry their own leading space, so absent ones leave no double spaces
            // in the result.
            releaseId = String.IsNullOrEmpty(releaseId) ? string.Empty : $" {releaseId}";
            csdVersion = String.IsNullOrEmpty(csdVersion) ? string.Empty : $" {csdVersion}";
            osBuild = string.IsNullOrEmpty(osBuild) ? "Unknown" : osBuild;

            // Without a product name the whole description is "Unknown", whatever the other values
            // are.
            if (String.IsNullOrEmpty(productName))
                return "Unknown";

            // For example, product "P", no release or service pack, and build "1234" on 64-bit
            // give "P 64-bit (OS Build 1234)".
            return $"{productName}{releaseId}{csdVersion} {architecture} (OS Build {osBuild})";
        }


        private static string GetUnixVersion()
        {
            var description = "Unknown";
            var kernelVersion = "Unknown";

            try
            {
                // Both processes are started before either is awaited, so they run at the same
                // time.
                var getDescription = Process.Start(new ProcessStartInfo("lsb_release", "-d") { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 });
                var getKernelVersion = Process.Start(new ProcessStartInfo("uname", "-r") { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 });

                getDescription.WaitForExit();
                if (getDescription.ExitCode == 0)
                {
                    // lsb_release -d prints "Description:" and a tab before the distribution text;
                    // the label is removed and the rest is trimmed.
                    description = getDescription.StandardOutput.ReadToEnd().Replace("Description:", string.Empty).Trim();
                }

                getKernelVersion.WaitForExit();
                if (getKernelVersion.ExitCode == 0)
                    kernelVersion = getKernelVersion.StandardOutput.ReadToEnd().Trim();
            }
            catch
            {
                // Any exception discards partial results and returns plain "Unknown", without the
                // kernel part.
                return "Unknown";
            }

            // Each part stays "Unknown" if its command exited non-zero, giving for example
            // "Unknown (Kernel Unknown)".
            return description + " (Kernel " + kernelVersion + ")";
        }

        public static void DisableSystemStandbyForCurrentThread()
        {
            // Keeps the system, and away mode, awake until a later call with ES_CONTINUOUS alone
            // clears it.
            OperatingSystem.SetOSThreadExecutionState( EXECUTION_STATE.ES_CONTINUOUS
                                                      | EXECUTION_STATE.ES_AWAYMODE_REQUIRED
                                                      | EXECUTION_STATE.ES_SYSTEM_REQUIRED);
        }

        public static void EnableSystemStandbyForCurrentThread()
        {
            OperatingSystem.SetOSThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
        }

        private static void SetOSThreadExecutionState(EXECUTION_STATE flags)
        {
            if (!System.OperatingSystem.IsWindows())
                return;

            // A zero return signals failure; the flags and the Win32 error code are logged and no
            // exception is thrown.
            if (OperatingSystem.SetThreadExecutionState(flags) == 0)
            {
                var err = Marshal.GetLastWin32Error();
                Console.WriteLine(Unix.Catalog.GetString("Failed to set thread execution state {0} with error code {1}"), flags, err);
            }
        }
    }
}
