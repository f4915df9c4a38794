/*
 * Wraps platform services for a Unix-oriented application. These are gettext translation through
 * one shared NGettext catalog, file system calls that can be timed and logged to the console,
 * process naming, Ctrl+C handling, URI opening, symlink creation and errno lookup through
 * reflection over Mono.Posix.NETStandard, and repeating timeouts on either GLib or System.Timers.
 * The file helpers pass through DoTimedFileAccess, which runs the operation directly when the
 * shared threshold is negative and otherwise times it with a Stopwatch and hands the elapsed time
 * to ProcessMeasurement. Catalog.Init must run before translations take effect; until then the
 * lookups return the untranslated text. Reflector is a lazily built singleton whose method handles
 * stay null when the Posix assembly can't be loaded, and Process and Syscall read those handles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using NGettext;

namespace Obrinex.Unix
{
    /// <summary>
    /// This is a static cataloging class.
    /// </summary>
    public static class Catalog
    {
       
        /// <summary>
        /// Shared by every Catalog method; it stays null until Init runs, and while it is null each
        /// lookup falls back to the untranslated text.
        /// </summary>
        static NGettext.Catalog? ngettext_catalog;
       
        public const string LANGUAGE_COUNTRY_MESSAGE_ID = "LANGUAGE_COUNTRY";

        /// <summary>
        /// Only the first call creates the catalog; later calls return early, so a package or
        /// locale directory passed later is ignored.
        /// </summary>
        public static void Init(string package, string? localedir)
        {
            if (ngettext_catalog != null)
                return;

            ngettext_catalog = new NGettext.Catalog(package, localedir);
        }

        public static string? GetString(string text)
        {
            // Empty text is returned as is and never reaches the catalog lookup.
            if (string.IsNullOrEmpty(text) || ngettext_catalog == null)
                return text;

            return ngettext_catalog.GetString(text);
        }

        public static string? GetPluralString(string text, string plural_text, int n)
        {
            // Without a catalog, the form is picked by a simple rule: n of 2 or more gives
            // plural_text, while n of 1, 0 or any negative number gives text. For example, n = 0
            // returns text, not plural_text.
            if (ngettext_catalog == null || string.IsNullOrEmpty(text))
            {
                if (n >= 2)
                    return plural_text;
                
                return text;
            }
             
            // With a catalog loaded, the plural rule of the loaded language decides which form
            // comes back.
            return ngettext_catalog.GetPluralString(text, plural_text, n);
        }
        
        /// <summary>
        /// Loads an XML manifest resource from the assembly that calls this method, translates it,
        /// and returns it as a new in-memory stream.
        /// </summary>
        public static Stream? GetUiResourceStream(string name)
        {
            var document = XDocument.Load(Assembly.GetCallingAssembly().GetManifestResourceStream(name)!);

            // Only elements carrying an attribute named translatable with the value yes are
            // translated; the name is compared as a plain string, so a namespaced attribute would
            // not match.
            foreach (var node in document.Descendants().Where(
                n => n.Attributes().Any(a => 
                    (a.Name.ToString() == "translatable") && (a.Value == "yes"))))
            {
                // Assigning Value replaces all child content of the element with the translated
                // text.
                node.Value = GetString(node.Value)!;
            }

            var stream = new MemoryStream();
            document.Save(stream);
            // Rewinds after Save, so the caller reads the document from its start rather than from
            // the end.
            stream.Position = 0;

            return stream;
        }
    }

    public static class FileIO
    {
        /// <summary>
        /// Adapts an Action to a Func that returns null, so actions can reuse the generic timing
        /// path.
        /// </summary>
        private static Func<string, object?> ToFunc(Action<string> action) => (string param) =>
        {
            action(param);
            return null;
        };

        public static string CacheDir
        {
            get
            {
                string dir = string.Empty;

                // Picks the cache root by platform ID. Platforms other than Unix and the Windows
                // family listed below throw, with the message run through the catalog.
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Unix:
                        dir = "/var/cache";
                        break;

                    case PlatformID.Win32S:
                    case PlatformID.Win32Windows:
                    case PlatformID.Win32NT:
                    case PlatformID.WinCE:
                    case PlatformID.Xbox:
                        dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        break;

                    default:
                        throw new NotSupportedException(string.Format(
                            Catalog.GetString("Platform {0} is not supported."), Environment.OSVersion.Platform));
                }

                return dir;
            }
        }

        /// <summary>
        /// Builds the trimmed stack trace for the threshold message. It has no file information,
        /// starts at the outermost FileIO frame near the top, and stops before the first frame that
        /// mentions System.Threading.
        /// </summary>
        private static string StackTrace
        {
            [EnvironmentPermission(SecurityAction.Demand, Unrestricted = true)]
            get
            {
                // Splitting on each newline character and dropping empty entries keeps CRLF line
                // ends from producing blank lines.
                var lines = new StackTrace(0, false).ToString()
                    .Split(Environment.NewLine.ToCharArray()).Where(s => !string.IsNullOrEmpty(s)).ToArray();

                string typeName = typeof(FileIO).UnderlyingSystemType.FullName!;
                string[] systemNamesWithSuffix =
                [
                    "System.Threading",
                ];

                int start;
                // Starts at index 1 to skip the first line, then walks past every consecutive line
                // containing the FileIO type name; nested types of FileIO match too, because their
                // full names begin with it.
                for (start = 1; lines[start].Contains(typeName); start++)
                {
                }

                // Steps back one line, so the last FileIO frame, which names the measured
                // operation, stays in the output.
                start--;

                int end;
                // The end index stops at the first line naming System.Threading, or at the array
                // length if no line does.
                for (end = start + 1; end < lines.Length && systemNamesWithSuffix.All(name => !lines[end].Contains(name)); end++)
                {
                }

                end = Math.Min(end, lines.Length);

                var subset = lines.Skip(start).Take(end).Select(line => CleanStackTraceLine(line));

                return string.Join(Environment.NewLine, subset);
            }
        }

        private static string CleanStackTraceLine(string line)
        {
            line ??= string.Empty;

            // filter out filepath references
            var path = line.IndexOf(" in ");

            if (path >= 0)
                return line.Remove(path);

            return line;
        }

        /// <summary>
        /// Specifies the threshold t for each file system access: If an operation does not exceed t,
        /// nothing happens; otherwise an error message is printed on the console. Setting this value
        /// to a TimeSpan with a negative value disables the measurement. Default value is -1000ms.
        /// </summary>
        public static TimeSpan file_access_threshold = TimeSpan.FromSeconds(-1);

        /// <summary>
        /// When true, accesses within the threshold are logged as well, and each message carries
        /// the full Environment.StackTrace instead of the trimmed one.
        /// </summary>
        public static bool is_debug = false;

        #region Hidden methods
        [Obsolete("FIXME: Will be removed soon.")]
#pragma warning disable
        private static bool measuring_disabled => file_access_threshold.Duration() != file_access_threshold;
#pragma warning restore

        /// <summary>
        /// Overload for operations without a result; it routes through the generic version with a
        /// null result that is then discarded.
        /// </summary>
        private static void ProcessMeasurement(TimeSpan elapsed, string path)
        {
            // dummy argument and return value
            ProcessMeasurement<object?>(null, elapsed, path);
        }

        private static TResult ProcessMeasurement<TResult>(TResult result, TimeSpan elapsed, string path)
        {
            // The comparison is strict. With a 200 ms threshold, an access taking 350 ms prints
            // the warning, while one taking exactly 200 ms counts as within the threshold and is
            // printed only in debug mode.
            if (elapsed > file_access_threshold)
            {
                Console.WriteLine(
                    "File system access exceeded expected threshold time! Path: '{0}', time: '{1}', threshold: '{2}'{3}{4}",
                    path, elapsed, file_access_threshold, Environment.NewLine, is_debug ? Environment.StackTrace : StackTrace);
            }
            else if (is_debug)
            {
                Console.WriteLine(
                    "File system access within expected threshold time. Path: '{0}', time: '{1}', threshold: '{2}'{3}{4}",
                    path, elapsed, file_access_threshold, Environment.NewLine, is_debug ? Environment.StackTrace : StackTrace);
            }

            // The result passes through untouched, so callers can wrap the measurement around an
            // operation that returns a value.
            return result;
        }

        [Obsolete("FIXME: Will be removed soon.")]
        private static void DoTimedFileAccess(Action<string> file_access, string path)
        {
            DoTimedFileAccess<object?>(ToFunc(file_access), path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        private static TResult DoTimedFileAccess<TResult>(Func<string, TResult> file_access, string path)
        {
            // The path serves both as the operation's input and as the label in the log message.
            return DoTimedFileAccess(file_access, path, path);
        }


        [Obsolete("FIXME: Will be removed soon.")]
        private static TResult DoTimedFileAccess<TInput, TResult>(Func<TInput, TResult> file_access, TInput source, string path)
        {
            // When timing is disabled, the operation runs without a Stopwatch and nothing is
            // logged.
            if (measuring_disabled)
                return file_access(source);

            var watch = new Stopwatch();
            watch.Start();

            // An exception from the operation propagates before the measurement step, so a failed
            // access is not logged.
            var result = file_access(source);

            watch.Stop();
            return ProcessMeasurement(result, watch.Elapsed, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        private static void DoTimedFileAccess(Action<string, string> file_access, string path_source,
            string path_destination)
        {
            if (measuring_disabled)
            {
                file_access(path_source, path_destination);
                return;
            }

            var watch = new Stopwatch();
            watch.Start();

            file_access(path_source, path_destination);

            watch.Stop();

            // One elapsed time is reported against both paths, so a slow copy or move prints two
            // messages.
            var elapsed = watch.Elapsed;
            ProcessMeasurement(elapsed, path_source);
            ProcessMeasurement(elapsed, path_destination);
        }
        #endregion Hidden methods

        #region (Potentially) public measured methods
                #region Directory operations
        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DirectoryInfo CreateDirectory(string path)
        {
            return DoTimedFileAccess(Directory.CreateDirectory, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DirectoryInfo CreateDirectoryIfNotExists(
            string path, FileAttributes attributes)
        {
            // The existence check is itself a timed access. An existing directory is returned
            // without touching its attributes.
            if (ExistsDirectory(path))
            {
                return new DirectoryInfo(path);
            }
            else
            {
                return DoTimedFileAccess(p =>
                {
                    var info = Directory.CreateDirectory(p);
                    // Attributes are applied only to a directory that this call creates.
                    info.Attributes = attributes;
                    return info;
                }, path);
            }
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeleteDirectory(string path, bool recursively)
        {
            DoTimedFileAccess(p => Directory.Delete(p, recursively), path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeleteDirectory(string path, bool recursively, bool quiet)
        {
            // In quiet mode every exception from the delete is swallowed, but the call is still
            // timed.
            DoTimedFileAccess(
                quiet ? new Action<string>(p =>
                {
                    try
                    {
                        Directory.Delete(p, recursively);
                    }
                    catch
                    {
                    }
                }) : p => Directory.Delete(p, recursively), path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ExistsDirectory(string path)
        {
            return DoTimedFileAccess(Directory.Exists, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] GetDirectories(string path)
        {
            return DoTimedFileAccess(Directory.GetDirectories, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] GetDirectories(string path, string search_pattern)
        {
            return DoTimedFileAccess(p => Directory.GetDirectories(p, search_pattern), path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] GetDirectories(string path, string search_pattern, SearchOption search_option)
        {
            return DoTimedFileAccess(p => Directory.GetDirectories(p, search_pattern, search_option), path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] GetFiles(string path)
        {
            return DoTimedFileAccess(Directory.GetFiles, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] GetFiles(string path, string search_pattern)
        {
            return DoTimedFileAccess(p => Directory.GetFiles(p, search_pattern), path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] GetFiles(string path, string search_pattern, SearchOption search_option)
        {
            return DoTimedFileAccess(p => Directory.GetFiles(p, search_pattern, search_option), path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MoveDirectory(string path_source, string path_destination)
        {
            DoTimedFileAccess(Directory.Move, path_source, path_destination);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        public static DirectoryInfo RecreateDirectory(string path, bool only_if = true)
        {
            // With only_if true, an existing directory is deleted recursively and then created
            // again, leaving it empty. With only_if false, nothing is deleted and CreateDirectory
            // returns the existing directory as it is.
            if (only_if && ExistsDirectory(path))
            {
                DeleteDirectory(path, true);
            }

            return CreateDirectory(path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        public static DirectoryInfo RecreateDirectory(string path, FileAttributes attributes, bool only_if = true)
        {
            var info = RecreateDirectory(path, only_if);
            // Unlike CreateDirectoryIfNotExists, this sets the attributes every time, whether or
            // not the directory was recreated.
            info.Attributes = attributes;
            return info;
        }
        #endregion Directory operations

        #region File operations
        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FileStream CreateFile(string path)
        {
            return DoTimedFileAccess(File.Create, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static StreamWriter CreateTextFile(string path)
        {
            return DoTimedFileAccess(File.CreateText, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CopyFile(string path_source, string path_destination, bool replace = false)
        {
            // The replace flag is captured by the lambda; with replace false, File.Copy throws
            // when the destination already exists.
            DoTimedFileAccess((s, d) => File.Copy(s, d, replace), path_source, path_destination);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        public static void DeleteFile(string path)
        {
            // Uses the non-quiet overload, so errors from File.Delete reach the caller.
            DeleteFile(path, false);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeleteFile(string path, bool quiet)
        {
            void AccessQuiet(string p)
            {
                try
                {
                    File.Delete(p);
                }
                catch
                {
                }
            }

            // The cast gives the two branches of the conditional a common delegate type.
            DoTimedFileAccess(quiet ? (Action<string>)AccessQuiet : File.Delete, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ExistsFile(string path)
        {
            return DoTimedFileAccess(File.Exists, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static StreamReader OpenTextFile(string path)
        {
            return DoTimedFileAccess(File.OpenText, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        public static string ReadFileToEnd(string path)
        {
            // UTF-8 is the default encoding here.
            return ReadFileToEnd(path, Encoding.UTF8);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ReadFileToEnd(string path, Encoding encoding)
        {
            // The reader is disposed inside the timed operation, so closing the file counts toward
            // the measured time.
            return DoTimedFileAccess(p => { using (var reader = new StreamReader(p, encoding)) return reader.ReadToEnd(); }, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ReadFileToEndWithEncodingFromBOM(string path)
        {
            // Passing true makes StreamReader detect the encoding from a byte order mark, with
            // UTF-8 used when none is present.
            string access(string p) { using (var reader = new StreamReader(p, true)) return reader.ReadToEnd(); }
            return DoTimedFileAccess((Func<string, string>)access, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] ReadFileAsBytes(string path)
        {
            return DoTimedFileAccess(File.ReadAllBytes, path);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        public static FileStream OpenFile(string path, FileMode mode)
        {
            // The measuring stream is handed out only while timing is enabled; otherwise a plain
            // FileStream is returned and nothing is logged.
            if (!measuring_disabled)
            {
                return new FileStreamWithMeasurement(path, mode);
            }
            
            return new FileStream(path, mode);
        }
        #endregion File operations

        #region Serialisation
        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save(XmlDocument document, string path)
        {
            DoTimedFileAccess(p =>
            {
                // Overwrites any existing file, since append is false, and writes UTF-8. The
                // lambda uses the outer path, which is the same value as p.
                using (var writer = new StreamWriter(path, false, Encoding.UTF8))
                    document.Save(writer);
            }, path);
        }

        /// <summary>
        /// The serializer is built for the runtime type of the object, not for the declared
        /// parameter type.
        /// </summary>
        [Obsolete("FIXME: Will be removed soon.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Serialise(object to_be_serialised, string path)
        {
            DoTimedFileAccess(p =>
            {
                using (var writer = new StreamWriter(path, false, Encoding.UTF8))
                    new XmlSerializer(to_be_serialised.GetType()).Serialize(writer, to_be_serialised);
            }, path);
        }
        #endregion Serialisation

        #region Writing
        [Obsolete("FIXME: Will be removed soon.")]
        public static void Write(string content, string path, bool append, Encoding encoding)
        {
            using FileStreamWriter writer = new FileStreamWriter(path, append, encoding);
            // Goes through FileStreamWriter, so this write is timed on its own; disposing the
            // writer afterwards is not timed.
            writer.Write(content);
        }

        [Obsolete("FIXME: Will be removed soon.")]
        public static void WriteLines(IEnumerable<string> lines, string path)
        {
            using var writer = new FileStreamWriter(path, false, Encoding.UTF8);

            // Each line is a separate timed WriteLine, so a slow file can produce one log message
            // per line.
            foreach (var line in lines)
            {
                writer.WriteLine(line);
            }
        }
        #endregion Writing
        #endregion (Potentially) public measured methods

        /// <summary>
        /// Encapsulates StreamReader that reports file system access as implemented above.
        /// </summary>
        [Obsolete("FIXME: Will be removed soon.")]
        public class FileStreamReader : StreamReader
        {
            /// <summary>
            /// Passing false turns off byte order mark detection, so the given encoding is used as
            /// is.
            /// </summary>
            public FileStreamReader(Stream source, Encoding encoding)
                : base(source, encoding, false)
            {
            }

            /// <summary>
            /// With no encoding given, StreamReader reads UTF-8, and false turns off byte order
            /// mark detection.
            /// </summary>
            public FileStreamReader(Stream source)
                : base(source, false)
            {
            }

            [Obsolete("The constructor without explicit encoding uses UTF-8 without BOM - use that wherever possible! -XYZ 2024-05-31")]
            public FileStreamReader(Stream source, Encoding encoding, bool bom)
                : base(source, encoding, bom)
            {
            }

            [Obsolete("The constructor without explicit encoding uses UTF-8 without BOM - use that wherever possible! -XYZ 2024-05-31")]
            public FileStreamReader(Stream source, bool bom)
                : base(source, bom)
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override string ReadToEnd()
            {
                // Only a FileStream base stream is timed, labelled with its file name; other
                // streams are read without measurement.
                if (BaseStream is FileStream stream)
                {
                    // The lambda ignores its stream argument and calls the base ReadToEnd, so the
                    // measurement covers the whole read.
                    return DoTimedFileAccess(s => base.ReadToEnd(), stream, stream.Name);
                }

                return base.ReadToEnd();
            }
        }

        [Obsolete("FIXME: Will be removed soon.")]
        public class FileStreamWriter : StreamWriter
        {
            /// <summary>
            /// With no encoding given, StreamWriter writes UTF-8 without a byte order mark.
            /// </summary>
            public FileStreamWriter(string path, bool append = false)
                : base(path, append)
            {
            }

            /// <summary>
            /// Use with care! The normal constructor FileStreamWriter(path), i.e. with both append and encoding unspecified,
            /// writes UTF8 without BOM. Use that!
            /// </summary>
            /// <param name="path"></param>
            /// <param name="append"></param>
            /// <param name="encoding"></param>
            [Obsolete("The constructor without explicit encoding uses UTF-8 without BOM - use that wherever possible! -XYZ 2024-05-31")]
            public FileStreamWriter(string path, bool append, Encoding encoding)
                : base(path, append, encoding)
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void Write(string? value)
            {
                // The written text, not a file name, goes in as the path argument, so the log
                // message shows that text as the path.
                DoTimedFileAccess(base.Write, value!);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void WriteLine(string? value)
            {
                DoTimedFileAccess(base.WriteLine, value!);
            }
        }

        /// <summary>
        /// This class reports a warning when the underlying file system access takes suspiciously long.
        /// </summary>
        /// <remarks>
        /// This class is meant to measure what happened during loading our binaries. Usefull for that
        /// is Flush(). It probably isn't usefull to measure the other usual suspects: Read(), Write(),
        /// Close() or Dispose()
        /// </remarks>
        private class FileStreamWithMeasurement : FileStream
        {
            /// <summary>
            /// Started by each read or write and stopped only by Flush or Dispose. Start on a
            /// running Stopwatch has no effect, so the elapsed time spans from the first I/O after
            /// the last reset up to the flush, including idle time between calls.
            /// </summary>
            private Stopwatch watch = new Stopwatch();

            internal FileStreamWithMeasurement(string path, FileMode mode)
                : base(path, mode)
            {
            }

            public override int Read([In, Out] byte[] array, int offset, int count)
            {
                watch.Start();
                return base.Read(array, offset, count);
            }

            public override int ReadByte()
            {
                watch.Start();
                return base.ReadByte();
            }

            public override void Write(byte[] array, int offset, int count)
            {
                watch.Start();
                base.Write(array, offset, count);
            }

            public override void WriteByte(byte value)
            {
                watch.Start();
                base.WriteByte(value);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void Flush()
            {
                // Reports and then resets, so the next interval begins with the next read or
                // write.
                watch.Stop();
                ProcessMeasurement(watch.Elapsed, Name);
                watch.Reset();

                base.Flush();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            protected override void Dispose(bool disposing)
            {
                // Reports once more on disposal without resetting, so the time since the last
                // flush is included.
                watch.Stop();
                ProcessMeasurement(watch.Elapsed, Name);

                base.Dispose(disposing);
            }
        }
    }

    public static class Process
    {
        #region linux stuff
        // import linux stuff
        /// <summary>
        /// set the 'processname'
        /// </summary>
        /// <param name="option">a constant, use PR_SET_NAME</param>
        /// <param name="arg2">null terminated array of bytes</param>
        /// <param name="arg3">use zero</param>
        /// <param name="arg4">use zero</param>
        /// <param name="arg5">use zero</param>
        /// <returns>zero is success, -1 on error</returns>
        [DllImport("libc", EntryPoint = "prctl")]
        private static extern int prctl(int option, byte[] arg2, nint arg3, nint arg4, nint arg5);


        /// <summary>
        /// set the 'processname'
        /// </summary>
        /// <param name="fmt">null terminated array of bytes</param>
        /// <param name="str_arg">null terminated array of bytes</param>
        [DllImport("libc", EntryPoint = "setproctitle")]
        private static extern void setproctitle(byte[] fmt, byte[] str_arg);
        #endregion linux stuff

        /// <summary>
        /// Set the name of the current process, in the OS process id column
        /// </summary>
        public static void SetName(string name)
        {
            // Returns before any native call on Windows, where libc is not available.
            if (OperatingSystem.IsWindows()) return;

            try
            {
                // The name is ASCII-encoded with an explicit terminating NUL because the native
                // call takes a C string. A non-zero return becomes an exception carrying errno,
                // which propagates to the caller, since only EntryPointNotFoundException is
                // caught.
                if (prctl(15, Encoding.ASCII.GetBytes(name + "\0"), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                {
                    throw new ApplicationException("Error setting process name: " + _GetLastError().ToString());
                }
            }
            catch (EntryPointNotFoundException)
            {
                try
                {
                    // Runs when libc has no prctl entry point. Passing "%s" as the format keeps
                    // percent signs in the name from being read as format directives. Failures
                    // here are swallowed.
                    setproctitle(Encoding.ASCII.GetBytes("%s\0"), Encoding.ASCII.GetBytes(name + "\0"));
                }
                catch { }
            }
        }


        /// <summary>
        /// Install a ctrl+c handler that restores sane stty settings
        /// and kills the current process.
        /// </summary>
        public static void SetCtrlCDelegate()
        {
            // Runs stty sane to restore terminal settings, then kills the current process.
            Console.CancelKeyPress += (object _, ConsoleCancelEventArgs _) =>
            {
                System.Diagnostics.Process.Start("/bin/stty", "sane");
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            };
        }

        public static Guid SetCtrlCDelegate(Action on_cancel)
        {
            // Wraps the callback to match the Ctrl+C event signature. Cancel is never set, so the
            // default termination still follows the callback.
            var action = (object sender, ConsoleCancelEventArgs e) => { on_cancel(); };

            var guid = Guid.NewGuid();
            // The handler is stored under a new Guid so that UnsetCtrlCDelegate can remove it.
            // Delegates built from the same lambda compare equal, so removing the stored one
            // detaches the one subscribed below.
            cancel_actions.Add(guid, new ConsoleCancelEventHandler(action));

            Console.CancelKeyPress += new ConsoleCancelEventHandler(action);

            return guid;
        }

        /// <summary>
        /// Maps each registration Guid to its handler; it is a plain Dictionary with no locking.
        /// </summary>
        private static readonly Dictionary<Guid, ConsoleCancelEventHandler> cancel_actions = new Dictionary<Guid, ConsoleCancelEventHandler>();

        /// <summary>
        /// Gets the last error number via the Mono.Posix standard library wrapper.
        /// </summary>
        /// <returns>errno</returns>
        private static int _GetLastError()
        {
            // Invokes the reflected Mono.Posix GetLastError; the handle is null when that assembly
            // or method could not be found.
            return (int)Reflector.Instance.StdlibGetLastErrorMethod!.Invoke(null, null)!;
        }

        public static void UnsetCtrlCDelegate(Guid guid)
        {
            // An unknown or already removed Guid throws KeyNotFoundException from the indexer
            // before anything is unsubscribed.
            Console.CancelKeyPress -= cancel_actions[guid];
            cancel_actions.Remove(guid);
        }

        /// <summary>
        /// Open the URI appropriately, depending on the OS and currently
        /// available programmes.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static System.Diagnostics.Process OpenUri(Uri uri)
        {
            ArgumentNullException.ThrowIfNull(uri, nameof(uri));

            // Outside Unix, the shell opens the URI with its registered handler. On Unix, xdg-open
            // is tried first and then kfmclient, and the URI is passed as a single entry in the
            // argument list, so it is not split on spaces.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return System.Diagnostics.Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true })!;
            }

            if (File.Exists("/usr/bin/xdg-open"))
            {
                return System.Diagnostics.Process.Start("/usr/bin/xdg-open", new[] { uri.ToString() })!;
            }

            if (File.Exists("/usr/bin/kfmclient"))
            {
                return System.Diagnostics.Process.Start("/usr/bin/kfmclient", new[] { uri.ToString() })!;
            }

            // Reached only on Unix, when neither opener exists at its fixed path.
            throw new NotSupportedException("Cannot open URI.");
        }

        /// <summary>
        /// Open the specified URI appropriately, depending on the OS and currently
        /// available programmes.
        /// </summary>
        /// <param name="uri_string"></param>
        /// <returns></returns>
        public static System.Diagnostics.Process OpenUri(string uri_string)
        {
            // The string must parse as an absolute URI; otherwise the Uri constructor throws
            // UriFormatException.
            return OpenUri(new Uri(uri_string));
        }
    }

    internal class Reflector
    {
        /// <summary>
        /// Built once, on first use of Instance, and then shared; the private setter keeps other
        /// code from replacing it.
        /// </summary>
        public static Reflector Instance { get; private set; } = new();

        private Reflector()
        {
            Assembly? assembly;
            try
            {
                // Any load failure leaves both method handles null instead of throwing.
                assembly = Assembly.Load("Mono.Posix.NETStandard");
            }
            catch
            {
                assembly = null;
            }

            if (assembly == null)
            {
                return;
            }

            // Each lookup has its own try, so one missing type or method does not stop the other
            // from resolving.
            InitSyscallMethods(assembly);
            InitStdlibMethods(assembly);
        }

        private void InitSyscallMethods(Assembly assembly)
        {
            try
            {
                // A missing type makes GetType return null, and the following call then throws;
                // the catch turns this into a null handle.
                SyscallsymlinkMethod = assembly.GetType("Mono.Unix.Native.Syscall")!.GetMethod("symlink", BindingFlags.Public | BindingFlags.Static)!;
            }
            catch
            {
                SyscallsymlinkMethod = null;
            }
        }

        private void InitStdlibMethods(Assembly assembly)
        {
            try
            {
                StdlibGetLastErrorMethod = assembly.GetType("Mono.Unix.Native.Stdlib")!.GetMethod("GetLastError", BindingFlags.Public | BindingFlags.Static)!;
            }
            catch
            {
                StdlibGetLastErrorMethod = null;
            }
        }

        public MethodInfo? SyscallsymlinkMethod { get; private set; }
        public MethodInfo? StdlibGetLastErrorMethod { get; private set; }
    }

    public static class Syscall
    {
        /// <summary>
        /// Starts true and flips to false after the first failure. Volatile makes the change
        /// visible to other threads, and nothing sets it back, so every later call throws without
        /// trying.
        /// </summary>
        private static volatile bool is_posix = true;

        public static int symlink(string oldpath, string newpath)
        {
            // Any exception from the reflected call, including one from a null method handle, is
            // swallowed and turned into NotSupportedException. Otherwise the int returned by the
            // reflected method is passed back unchanged.
            try
            {
                if (is_posix)
                {
                    return _symlink(oldpath, newpath);
                }
            }
            catch { }
            is_posix = false;

            throw new NotSupportedException("Creating Symlinks is not supported on the current platform.");
        }

        private static int _symlink(string oldpath, string newpath)
        {
            // The boxed result is unboxed to int. A null handle throws here, and symlink catches
            // that.
            return (int)Reflector.Instance.SyscallsymlinkMethod!.Invoke(null, [oldpath, newpath])!;
        }
    }

    public static class Timeout
    {
        /// <summary>
        /// Probes for GLibSharp by loading it and prints the outcome to the console; any load
        /// failure yields false.
        /// </summary>
        private static bool CheckGlibSharpAssembly()
        {
            try
            {
                Assembly.Load("GLibSharp");
                System.Console.WriteLine("GLibSharp 3 is available.");
                return true;
            }
            catch
            {
                System.Console.WriteLine("GLibSharp is not available.");
                return false;
            }
        }

        /// <summary>
        /// Evaluated once, when the Timeout type is initialized, so the probe and its console
        /// message happen a single time.
        /// </summary>
        public static readonly bool UseGLib = CheckGlibSharpAssembly();

        /// <summary>
        /// Returning true keeps the timeout repeating; returning false stops it.
        /// </summary>
        public delegate bool TimeoutHandler();

        public static void Add(uint interval, TimeoutHandler timer_handler)
        {
            if (UseGLib)
            {
                try
                {
                    // Errors raised while scheduling through GLib, including failure to load its
                    // types, are printed to the console and not rethrown.
                    AddHelper(interval, timer_handler);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e);
                }
            }
            else
            {
                // System.Timers.Timer rejects an interval of zero, so 0 ms becomes 1 ms, and the
                // bumped value is reused for every repeat.
                if (interval == 0)
                {
                    interval = 1;
                }

                // AutoReset false makes each timer fire once; repetition comes from scheduling a
                // new timer.
                var timer = new System.Timers.Timer()
                {
                    Interval = interval,
                    Enabled = true,
                    AutoReset = false
                };

                timer.Elapsed += (s, e) =>
                {
                    // The timer disposes itself before the handler runs, so the same timer cannot
                    // fire again while the handler is still working.
                    timer.Enabled = false;
                    timer.Stop();
                    timer.Dispose();

                    // The handler runs on a thread-pool thread. Returning true calls Add again,
                    // which creates a fresh one-shot timer with the same interval.
                    if (timer_handler())
                    {
                        Add(interval, timer_handler);
                    }
                };

                timer.Start();
            }
        }

        private static void AddHelper(uint interval, TimeoutHandler hndlr)
        {
            // The GLib types live only in this method, so Add can be compiled without GLibSharp.
            // They are resolved when this method is first called, inside the try in Add.
            GLib.Timeout.Add(interval, new GLib.TimeoutHandler(() => hndlr()));
        }
    }
}
