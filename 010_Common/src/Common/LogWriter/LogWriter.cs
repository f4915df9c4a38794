/*
 * Offers two independent logging mechanisms in one class. An instance is a TextWriter that copies
 * everything to the console writer captured at construction and to one of two size-limited files,
 * with Timestamper stamping each file line. A lock on the instance serializes writes against the
 * closing and reopening done around archiving and export. The static members keep a separate
 * tagged log: Init sets the file, resets the counters and creates the semaphore, AddEntry appends
 * formatted lines and counts them per type, and WriteSummary and Concat append statistics or other
 * files. Init should run first, since the static writers rely on the semaphore and time format it
 * sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Obrinex.Common.IO;


namespace Obrinex.Common.LogWriter
{
    public sealed class LogWriter : TextWriter, IDisposable
    {
        /// <summary>
        /// Example: "logs/app.log" yields "logs/app_1.log" and "logs/app_2.log"; the path passed in
        /// is itself never written.
        /// </summary>
        public LogWriter (string log_file, double max_size_mb)
        {
            MaxSizeMb = max_size_mb;

            string file_name = Path.GetFileNameWithoutExtension (log_file);
            string extension = Path.GetExtension (log_file);
            string folder_path = Path.GetDirectoryName (log_file);

            string file_name_1 = Path.Combine (folder_path, file_name + "_1" + extension);
            string file_name_2 = Path.Combine (folder_path, file_name + "_2" + extension);

            LogFile_1 = new FileInfo (file_name_1);
            LogFile_2 = new FileInfo (file_name_2);

            // The file must be chosen before the directory check, because that check uses
            // CurrentLogFile.
            GetCurrentLogFile ();
            CreateLogFileDirectory ();

            // Console.Out is captured here, so if this instance is later installed as Console.Out,
            // its console copy still goes to the original writer and not back into itself.
            ConsoleOutput = System.Console.Out;
            OpenFileStream (true);
            // Current holds the most recently constructed instance.
            Current = this;
        }


        private void OpenFileStream (bool add_header)
        {
            lock (this)
            {
                try
                {
                    // The file is opened in append mode, so reopening after CompressLogFiles or
                    // GetLogFiles continues the same file.
                    FileOutput = new Timestamper (CurrentLogFile.FullName, true, Encoding.UTF8);
                    Thread.Sleep (50);
                    FileStreamIsOpen = true;

                    if (add_header)
                    {
                        // Disabled keeps Timestamper from stamping the banner lines. These
                        // WriteLine calls go through this class's Write overrides, so the banner
                        // also reaches the console.
                        FileOutput.Disabled = true;
                        WriteLine ("==========================================================================");
                        WriteLine ("Application start-up: " + DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss"));
                        WriteLine ("==========================================================================");
                        FileOutput.Disabled = false;
                    }

                    return;
                }
                catch (Exception x)
                {
                    Console.WriteLine ("LogWriter: Could not open file stream: {0}", x);
                    // With the flag false, Write sends output to the console only.
                    FileStreamIsOpen = false;
                    return;
                }
            }
        }


        private void CloseFileStream ()
        {
            lock (this)
            {
                try
                {
                    // The flag is cleared before Close, so it is already false if Close throws.
                    FileStreamIsOpen = false;
                    Thread.Sleep (50);
                    FileOutput.Close ();
                    return;
                }
                catch (Exception)
                {
                    FileStreamIsOpen = false;
                    return;
                }
            }
        }


        /// <summary>
        /// Closes the log so the files can be read, hands whichever of the two exist to Zip, and
        /// returns false on any exception. In both cases the finally block reopens the current file
        /// without a new banner.
        /// </summary>
        public bool CompressLogFiles (string archive_name, bool overwrite)
        {
            try
            {
                CloseFileStream ();

                var files = new List<FileInfo> ();

                // Refresh is needed because FileInfo caches existence and size from its first
                // read.
                LogFile_1.Refresh ();

                if (LogFile_1.Exists)
                {
                    files.Add (LogFile_1);
                }

                LogFile_2.Refresh ();

                if (LogFile_2.Exists)
                {
                    files.Add (LogFile_2);
                }

                var zip = new Zip (archive_name, overwrite);
                zip.Add (files);
                zip.Finish ();

                return true;
            }
            catch (Exception x)
            {
                Console.WriteLine ("LogWriter: Could not compress log file: {0}", x);
                return false;
            }
            finally
            {
                OpenFileStream (false);
            }
        }


        /// <summary>
        /// Returns the contents of the existing log files keyed by file name, e.g. "app_1.log". On
        /// an exception it returns whatever was collected so far, possibly nothing, and finally
        /// reopens the log as CompressLogFiles does.
        /// </summary>
        public Dictionary<string, byte[]> GetLogFiles ()
        {
            var log_files = new Dictionary<string, byte[]> ();

            try
            {
                CloseFileStream ();

                var files = new List<FileInfo> ();

                LogFile_1.Refresh ();

                if (LogFile_1.Exists)
                {
                    files.Add (LogFile_1);
                }

                LogFile_2.Refresh ();

                if (LogFile_2.Exists)
                {
                    files.Add (LogFile_2);
                }

                foreach (var file in files)
                {
                    using (var fs = new FileStream (file.FullName, FileMode.Open, FileAccess.Read))
                    {
                        var barr = new byte[fs.Length];
                        fs.Read (barr, 0, (int)fs.Length);
                        log_files.Add (file.Name, barr);
                    }
                }
            }
            catch (Exception x)
            {
                Console.WriteLine ("LogWriter: Could not compress log file: {0}", x);
            }
            finally
            {
                OpenFileStream (false);
            }

            return log_files;
        }


        /// <summary>
        /// Picks _1 if it is missing or under MaxSizeMb, else _2 under the same test; if both are
        /// full, the older one by last write time is deleted and reused. With a 5 MB limit, _1 at 6
        /// MB and _2 at 2 MB selects _2; both at 6 MB with _1 older deletes and selects _1. This
        /// runs only at construction, so the chosen file is not switched as it grows.
        /// </summary>
        private void GetCurrentLogFile ()
        {
            if (!LogFile_1.Exists)
            {
                CurrentLogFile = LogFile_1;
                return;
            }

            // Sizes are compared in MiB: 5,242,880 bytes / (1024 × 1024) = 5.0, which is not below
            // a limit of 5.
            if (LogFile_1.Exists && LogFile_1.Length / (1024.0 * 1024.0) < this.MaxSizeMb)
            {
                CurrentLogFile = LogFile_1;
                return;
            }

            if (!LogFile_2.Exists)
            {
                CurrentLogFile = LogFile_2;
                return;
            }

            if (LogFile_2.Exists && LogFile_2.Length / (1024.0 * 1024.0) < this.MaxSizeMb)
            {
                CurrentLogFile = LogFile_2;
                return;
            }

            if (LogFile_1.Exists && LogFile_2.Exists)
            {
                if (LogFile_1.LastWriteTime < LogFile_2.LastWriteTime)
                {
                    LogFile_1.Delete ();
                    CurrentLogFile = LogFile_1;
                    return;
                }

                LogFile_2.Delete ();
                CurrentLogFile = LogFile_2;
                return;
            }
        }


        private void CreateLogFileDirectory ()
        {
            // Only the directory is created; the file appears when Timestamper opens it.
            if (!CurrentLogFile.Exists)
            {
                Directory.CreateDirectory (CurrentLogFile.DirectoryName);
            }
        }


        public override string ToString ()
        {
            return CurrentLogFile.FullName;
        }


        /// <summary>
        /// TextWriter's base Write and WriteLine overloads end up in these two overrides. So every
        /// write takes the same lock and reaches the console even while the file is closed.
        /// </summary>
        public override void Write (char[] buffer, int index, int count)
        {
            lock (this)
            {
                if (FileStreamIsOpen)
                {
                    FileOutput.Write (buffer, index, count);
                }

                ConsoleOutput.Write (buffer, index, count);
            }
        }


        public override void Write (char value)
        {
            lock (this)
            {
                if (FileStreamIsOpen)
                {
                    FileOutput.Write (value);
                }

                ConsoleOutput.Write (value);
            }
        }


        private FileInfo LogFile_1
        {
            get;
            set;
        }


        private FileInfo LogFile_2
        {
            get;
            set;
        }


        private FileInfo CurrentLogFile
        {
            get;
            set;
        }


        private double MaxSizeMb
        {
            get;
            set;
        }


        private TextWriter ConsoleOutput
        {
            get;
            set;
        }


        private Timestamper FileOutput
        {
            get;
            set;
        }


        private bool FileStreamIsOpen
        {
            get;
            set;
        }


        public static LogWriter Current
        {
            get;
            set;
        }


        #region IDisposable Member

        /// <summary>
        /// This method hides TextWriter.Dispose. Because the class lists IDisposable again, using
        /// blocks reach it, but a call through a TextWriter-typed reference runs only the base
        /// Dispose and leaves the file open. Errors while closing are ignored.
        /// </summary>
        public new void Dispose ()
        {
            try
            {
                this.CloseFileStream ();
            }
            catch (Exception)
            {
            }

            base.Dispose ();
        }

        #endregion


        // ========================================
        // ==                                    ==
        // ==   WRITING NEW-STYLE LOG-ENTRIES    ==
        // ==                                    ==
        // ========================================

        public static bool ConsoleIsRedirected
        {
            // Inspects Console.Out by reflecting on framework-internal type and field names. Any
            // shape it doesn't recognize, including a null Console.Out, counts as redirected; only
            // a StreamWriter over the console stream counts as not redirected.
            get
            {
                var console_out = Console.Out;

                if (console_out == null || console_out.GetType ().FullName != "System.IO.TextWriter+SyncTextWriter")
                {
                    return true;
                }

                var field_info = console_out.GetType ().GetField ("_out", BindingFlags.Instance | BindingFlags.NonPublic);

                if (field_info == null)
                {
                    return true;
                }

                var out_value = field_info.GetValue (console_out) as StreamWriter;

                if (out_value == null)
                {
                    return true;
                }

                return out_value.BaseStream.GetType ().FullName != "System.IO.__ConsoleStream";
            }
        }


        public static void Init (string logfile, bool delete, string log_name)
        {
            Init (new FileInfo (logfile), delete, log_name);
        }


        /// <summary>
        /// Resets every counter and replaces the semaphore, so a second call starts a fresh count.
        /// With delete false, the header is appended to the existing file.
        /// </summary>
        public static void Init (FileInfo file, bool delete, string report_name)
        {
            Logfile = file;
            WriteToStandardErr = false;

            if (Logfile.Exists & delete)
            {
                Logfile.Delete ();
            }

            AbortCount = 0;
            InfoCount = 0;
            ErrorCount = 0;
            WarningCount = 0;
            CriticalCount = 0;
            SkipCount = 0;

            // The directory must exist before the header write below.
            Directory.CreateDirectory (Logfile.Directory.FullName);
            TimeFormat = "yyyy-MM-dd HH:mm:ss";

            Sync = new Semaphore (1, 1);
            Exception inner = null;
            Sync.WaitOne ();

            // A header-write exception is held until the semaphore is released and then rethrown
            // wrapped, so the semaphore is not left taken.
            try
            {
                using (StreamWriter sw = new StreamWriter (Logfile.FullName, true, Encoding.UTF8))
                {
                    sw.WriteLine ("{0} logfile, {1}", report_name, DateTime.Now.ToString (TimeFormat));
                    // The legend letters match the first character of each LogType name, which
                    // AddEntry uses as the tag.
                    sw.WriteLine ("[I] = Info, [S] = Skip, [W] = Warning, [E] = Error, [C] = Critical, [A] = Abort");
                    sw.WriteLine ();
                }
            }
            catch (Exception x)
            {
                inner = x;
            }

            Sync.Release ();

            if (inner != null)
            {
                throw new Exception ("Cannot initialize LogWriter.", inner);
            }
        }


        /// <summary>
        /// Each line is an Info entry and raises InfoCount. The arguments pass through
        /// Misc.MaskPasswords before being joined with spaces.
        /// </summary>
        public static void WriteHeader (IEnumerable<string> arguments)
        {
            var version = Assembly.GetEntryAssembly ().GetName ().Version;
            AddEntry (LogType.Info, $"Assembly version: {version}");
            AddEntry (LogType.Info, "Arguments: " + String.Join (" ", Misc.MaskPasswords (arguments)));
            AddEntry (LogType.Info, "Toolchain Environment: " + (Environment.GetEnvironmentVariable ("TOOLCHAIN_ENV") ?? "n/a"));
            AddEntry (LogType.Info, $"Runtime version: {Environment.Version}");
            AddEntry (LogType.Info, "Hostname: " + Environment.MachineName);
            AddEntry (LogType.Info, "Username: " + Environment.UserName);
            AddEntry (LogType.Info, "Current working directory: " + Directory.GetCurrentDirectory ());

            if (OperatingSystem.IsDebian ())
            {
                AddEntry (LogType.Info, "Debian version: " + OperatingSystem.GetDebianVersion ());
            }
        }


        public static void AddEntry (LogType type, string message)
        {
            AddEntry (type, message, false);
        }


        /// <summary>
        /// fixed_position is passed on as the console argument, so true also echoes the message to
        /// the console.
        /// </summary>
        public static void AddEntry (LogType type, string message, bool fixed_position)
        {
            AddEntry (type, "GLOBAL", null, null, message, fixed_position);
        }


        public static void AddEntry (LogType type, string id, string id_description, string id_explanation, string message)
        {
            AddEntry (type, id, id_description, id_explanation, message, false);
        }


        /// <summary>
        /// Builds one line "[tag] [time]" followed by the non-empty parts. For Warning, id "GLOBAL"
        /// and message "disk low" it writes "[W] [&lt;time&gt;] [GLOBAL]:: disk low", where the
        /// message joins without a space.
        /// </summary>
        public static void AddEntry (LogType type, string id, string id_description, string id_explanation, string message, bool console)
        {
            // With no log file and no console echo, the entry is dropped and not counted. With
            // console true and no file, it is counted and only echoed.
            if (Logfile == null && !console)
            {
                return;
            }

            id = !String.IsNullOrEmpty (id) ? String.Format ("[{0}]", id) : null;
            id_description = !String.IsNullOrEmpty (id_description) ? String.Format ("{0}", id_description) : null;
            id_explanation = !String.IsNullOrEmpty (id_explanation) ? String.Format ("<<{0}>>", id_explanation) : null;
            message = !String.IsNullOrEmpty (message) ? String.Format (":: {0}", message) : null;

            // Before Init, TimeFormat is null, which DateTime.ToString treats as the general
            // format.
            StringBuilder builder = new StringBuilder ($"[{type.ToString ()[0]}] [{DateTime.Now.ToString (TimeFormat)}]");

            if (id != null)
            {
                // Line breaks in each part become spaces, so an entry always takes one line; the
                // id parts are trimmed, the message is not.
                builder.Append ($" {id.Replace ("\n", " ").Trim ()}");
            }

            if (id_description != null)
            {
                builder.AppendFormat (" {0}", id_description.Replace ("\n", " ").Trim ());
            }

            if (id_explanation != null)
            {
                builder.AppendFormat (" {0}", id_explanation.Replace ("\n", " ").Trim ());
            }

            if (message != null)
            {
                builder.AppendFormat ("{0}", message.Replace ("\n", " "));
            }

            // Sync is null until Init, so entries made before Init run without the semaphore.
            Sync?.WaitOne ();

            switch (type)
            {
                case LogType.Abort: {
                    AbortCount++;
                }
                break;

                case LogType.Critical: {
                    CriticalCount++;
                }
                break;

                case LogType.Error: {
                    ErrorCount++;
                }
                break;

                case LogType.Info: {
                    InfoCount++;
                }
                break;

                case LogType.Warning: {
                    WarningCount++;
                }
                break;

                case LogType.Skip: {
                    SkipCount++;
                }
                break;
            }

            try
            {
                if (Logfile != null)
                {
                    using (StreamWriter sw = new StreamWriter (Logfile.FullName, true, Encoding.UTF8))
                    {
                        sw.WriteLine (builder);
                    }
                }
            }
            catch (Exception x)
            {
                // The original exception becomes the inner exception. Finally still releases the
                // semaphore, and the console echo below is skipped.
                throw new Exception (Obrinex.Unix.Catalog.GetString ("Cannot write log entry:") + " " + x.Message, x);
            }
            finally
            {
                Sync?.Release();
            }

            // Abort entries reach the console unless Quiet is set; other types only when console
            // is true.
            if (type == LogType.Abort || console)
            {
                if (!Quiet)
                {
                    if (message == null)
                    {
                        message = String.Empty;
                    }

                    // Strips the ":: " prefix added above so the console shows the bare message; a
                    // null message prints an empty line.
                    if (message.StartsWith (":: ", StringComparison.InvariantCulture))
                    {
                        message = message [3..];
                    }

                    if (WriteToStandardErr)
                    {
                        Console.Error.WriteLine (message.TrimStart (':'));
                    }
                    else
                    {
                        Console.WriteLine (message.TrimStart (':'));
                    }
                }
            }
        }


        /// <summary>
        /// Appends the statistics in the legend's order I, S, W, E, C, A. It does nothing without
        /// Logfile and needs the Sync created by Init.
        /// </summary>
        public static void WriteSummary ()
        {
            if (Logfile == null)
            {
                return;
            }

            Exception inner = null;
            Sync.WaitOne ();

            try
            {
                using (StreamWriter sw = new StreamWriter (Logfile.FullName, true, Encoding.UTF8))
                {
                    sw.WriteLine ();
                    sw.WriteLine ("Statistics: [I] = {0}, [S] = {1}, [W] = {2}, [E] = {3}, [C] = {4}, [A] = {5}",
                                  InfoCount, SkipCount, WarningCount, ErrorCount, CriticalCount, AbortCount);
                }
            }
            catch (Exception x)
            {
                inner = x;
            }

            Sync.Release ();

            if (inner != null)
            {
                throw new Exception (Obrinex.Unix.Catalog.GetString ("Cannot write log summary."), inner);
            }
        }


        /// <summary>
        /// Appends another file line by line under a banner that names it, reading and writing
        /// UTF-8. A missing source file or an unset Logfile is silently ignored.
        /// </summary>
        public static void Concat (string file_path)
        {
            if (Logfile == null)
            {
                return;
            }

            if (!File.Exists (file_path))
            {
                return;
            }

            Exception inner = null;
            Sync.WaitOne ();

            try
            {
                using (StreamWriter sw = new StreamWriter (Logfile.FullName, true, Encoding.UTF8))
                {
                    sw.WriteLine ();
                    sw.WriteLine ();
                    sw.WriteLine ("====== concated logfile: {0} =======", file_path);
                    sw.WriteLine ();

                    string line = null;

                    using (StreamReader sr = new StreamReader (file_path, Encoding.UTF8))
                    {
                        while ((line = sr.ReadLine ()) != null)
                        {
                            sw.WriteLine (line);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                inner = x;
            }

            Sync.Release ();

            if (inner != null)
            {
                throw new Exception ("Cannot concat file.", inner);
            }
        }


        /// <summary>
        /// Setting this directly does not create Sync; WriteSummary and Concat need Init to have
        /// run.
        /// </summary>
        public static FileInfo Logfile
        {
            get;
            set;
        }


        public static bool WriteToStandardErr
        {
            get;
            set;
        }


        private static Semaphore Sync
        {
            get;
            set;
        }


        private static string TimeFormat
        {
            get;
            set;
        }


        /// <summary>
        /// Incremented inside the semaphore by AddEntry and reset only by Init.
        /// </summary>
        public static int InfoCount
        {
            get;
            private set;
        }


        public static int SkipCount
        {
            get;
            private set;
        }


        public static int WarningCount
        {
            get;
            private set;
        }


        public static int CriticalCount
        {
            get;
            private set;
        }


        public static int ErrorCount
        {
            get;
            private set;
        }


        public static int AbortCount
        {
            get;
            private set;
        }


        /// <summary>
        /// Suppresses only console echoes; the file still receives every entry.
        /// </summary>
        public static bool Quiet
        {
            get;
            set;
        }


        public static LogLevelType LogLevel
        {
            get;
            set;
        }


        public override Encoding Encoding
        {
            get
            {
                // Reports the console writer's encoding, not the UTF-8 used for the files.
                return ConsoleOutput.Encoding;
            }
        }
    }
}
