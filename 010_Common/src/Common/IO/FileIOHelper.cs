/*
 * Collects file-system helpers: stream and byte-array conversions, filename sanitizing, a text
 * check, file comparison, recursive directory copy and lookup of a few fixed folders. Sanitizing
 * first runs RemoveUmlauts and then maps every character outside a whitelist to an underscore. The
 * whitelist is built once, lazily, and shared by all callers. The nested classes resolve a
 * reference folder from fixed platform paths, and a per-profile configuration folder from a
 * machine-level environment variable or the application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;


namespace Obrinex.Common.IO
{
    public static class FileIOHelper
    {
        /// <summary>
        /// Copies from the stream's current position to its end; the source stream is not disposed.
        /// </summary>
        public static byte[] xToByteArray (this Stream stream)
        {
            using (var ms = new MemoryStream ())
            {
                stream.CopyTo (ms);
                return ms.ToArray ();
            }
        }


        public static string MakeSubstanceClassToFileName (string name)
        {
            return ConvertToValidFilename (name);
        }


        /// <summary>
        /// Example: "Größe 1/2" becomes "Groesse_1_2". The ö and ß are spelled out first, then the
        /// space and slash, which are not whitelisted, turn into underscores. Null input yields an
        /// empty string.
        /// </summary>
        public static string ConvertToValidFilename (string name)
        {
            name = RemoveUmlauts (name);
            string result = String.Empty;

            foreach (char c in name)
            {
                if (ValidFileChars.Contains (c))
                {
                    result += c;
                }
                else
                {
                    result += "_";
                }
            }

            return result;
        }


        public static string ConvertToValidPathName (string name)
        {
            name = RemoveUmlauts (name);
            string result = String.Empty;

            foreach (char c in name)
            {
                // Works like ConvertToValidFilename but keeps separators. On Unix only '/'
                // survives, so there "a\b" becomes "a_b".
                if (ValidFileChars.Contains (c) || ValidDirectorySeparators.Contains (c))
                {
                    result += c;
                }
                else
                {
                    result += "_";
                }
            }

            return result;
        }


        public static string ConvertTextContentToUtf8 (string file_path, Encoding source_encoding)
        {
            // The text is decoded with source_encoding, encoded back with it, converted to UTF-8
            // and decoded again. The result is a .NET string, so the UTF-8 step does not show in
            // it.
            string text = File.ReadAllText (file_path, source_encoding);

            byte[] bytes = source_encoding.GetBytes (text);

            Encoding targetEncoding = Encoding.UTF8;

            byte[] converted_bytes = Encoding.Convert (source_encoding, targetEncoding, bytes);

            char[] characters = new char[targetEncoding.GetCharCount (converted_bytes, 0, converted_bytes.Length)];

            targetEncoding.GetChars (converted_bytes, 0, converted_bytes.Length, characters, 0);

            return new string (characters);
        }


        public static string GetTmpDirName ()
        {
            // Only a name is produced and the directory is not created; the random name's
            // extension is stripped.
            return Path.Combine (Path.GetTempPath (), Path.GetFileNameWithoutExtension (Path.GetRandomFileName ()));
        }


        /// <summary>
        /// The Mutex object serves only as the monitor for lock, not as an operating-system mutex
        /// wait.
        /// </summary>
        private static Mutex file_char_mutex = new Mutex ();
        private static List<char> file_chars;

        public static List<char> ValidFileChars
        {
            get
            {
                lock (file_char_mutex)
                {
                    // The list is built on first access, and every caller then gets the same List
                    // instance, so changing it changes the whitelist for all sanitizing calls.
                    if (file_chars == null)
                    {
                        file_chars = new List<char> ();

                        // '-' and '.' are adjacent code points, so this loop adds exactly those
                        // two. The underscore is not in the list, yet it is what rejected
                        // characters become.
                        for (int i = '-'; i <= '.'; i++)
                        {
                            file_chars.Add ((char)i);
                        }

                        for (int i = '0'; i < '9' + 1; i++)
                        {
                            file_chars.Add ((char)i);
                        }

                        for (int i = 'A'; i <= 'Z'; i++)
                        {
                            file_chars.Add ((char)i);
                        }

                        for (int i = 'a'; i <= 'z'; i++)
                        {
                            file_chars.Add ((char)i);
                        }
                    }
                }

                return file_chars;
            }
        }


        public static List<char> ValidDirectorySeparators
        {
            get
            {
                // A new list is created on each call; on non-Unix platforms both separators are
                // accepted.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    return new List<char> (new char[] { '/' });
                }

                return new List<char> (new char[] { '\\', '/' });
            }
        }


        public static string RemoveUmlauts (string text)
        {
            // Null becomes empty, so the sanitizers can iterate the result without a null check.
            text ??= string.Empty;
            // The German umlauts get their two-letter spellings before xRemoveDiacritics runs, so
            // that call never sees them.
            text = text.Replace ("Ä", "Ae");
            text = text.Replace ("Ö", "Oe");
            text = text.Replace ("Ü", "Ue");
            text = text.Replace ("ä", "ae");
            text = text.Replace ("ö", "oe");
            text = text.Replace ("ü", "ue");
            text = text.xRemoveDiacritics ();
            // ß and ẞ are handled separately, as "ss" and "Ss".
            text = text.Replace ("ß", "ss");
            text = text.Replace ("ẞ", "Ss");

            return text;
        }


        public static bool FilesAreEqual (string file_path1, string file_path2)
        {
            // Both files are read fully into memory, and the comparison is byte for byte, so
            // different lengths give false.
            var first = File.ReadAllBytes (file_path1);
            var second = File.ReadAllBytes (file_path2);

            return first.SequenceEqual (second);
        }


        public static Stream ToStream (this byte[] value)
        {
            // The MemoryStream wraps the array, so the stream cannot grow and writes through it
            // change the array.
            return new MemoryStream (value);
        }


        public static void ToFile (this byte[] value, string file_path)
        {
            // FileMode.Create replaces any existing file content.
            using (var file = File.Open (file_path, FileMode.Create))
            {
                file.Write (value, 0, value.Length);
            }
        }


        public static bool IsText (string text)
        {
            var whitespace = new Regex ("\\s");
            var control = new Regex ("\\p{C}");

            text = whitespace.Replace (text ?? string.Empty, string.Empty);

            return !control.Match (text).Success;
        }


        // https://stackoverflow.com/questions/6755985/i-need-a-better-way-to-copy-whole-directory-recursively-when-some-files-may-be
        public static void CopyDirectory (string source_dir_path, string destination_dir_path)
        {
            // Files of the same name in the destination are overwritten, and destination files the
            // source lacks are left alone. Subdirectories are copied by recursion after the files.
            Directory.CreateDirectory (destination_dir_path);

            foreach (string file_name in Directory.GetFiles (source_dir_path))
            {
                string destination_file_name = Path.Combine (destination_dir_path, Path.GetFileName (file_name));
                File.Copy (file_name, destination_file_name, true);
            }

            foreach (string dir_name in Directory.GetDirectories (source_dir_path))
            {
                string destination_file_name = Path.Combine (destination_dir_path, Path.GetFileName (dir_name));
                CopyDirectory (dir_name, destination_file_name);
            }
        }


        public static class ReferenceSet
        {
            // ReSharper disable InconsistentNaming
            const string WINDOWS_DIR = @"L:\produktion\10_Qualification_Standards\10_ReflectanceStandards\Arbeitsdaten\References";
            const string LINUX_DIR = @"/media/produktion/10_Qualification_Standards/10_ReflectanceStandards/Arbeitsdaten/References";
            // ReSharper restore InconsistentNaming

            public static string GetPath (string default_path = null)
            {
                // The fixed platform directory wins whenever it exists; otherwise default_path is
                // returned, which may be null.
                string path = default_path;

                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    if (Directory.Exists (LINUX_DIR))
                    {
                        path = LINUX_DIR;
                    }
                }
                else
                {
                    if (Directory.Exists (WINDOWS_DIR))
                    {
                        path = WINDOWS_DIR;
                    }
                }

                return path;
            }
        }


        public static class QuickStepConfigPath
        {
            // ReSharper disable InconsistentNaming
            public const string DEFAULT_CONFIG_FILE_NAME = "user.config";
            // ReSharper restore InconsistentNaming

            public static string GetDirPath (string profile_name)
            {
                return Path.Combine (ReadFirstPartOfConfigPath (true), GetConfigDirExtension (profile_name));
            }


            static string ReadFirstPartOfConfigPath (bool new_config_file)
            {
                // Only the machine-level variable is read; when it is empty, new_config_file
                // chooses between the roaming and the local application data folder.
                string result = Environment.GetEnvironmentVariable ("QS_CONFIG_DIR", EnvironmentVariableTarget.Machine);

                if (String.IsNullOrEmpty (result))
                {
                    // ReSharper disable ConditionIsAlwaysTrueOrFalse
                    if (new_config_file)
                    {
                        result = Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData);
                    }
                    else
                    {
                        // Suche im alten Ordner.
                        result = Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);
                    }
                    // ReSharper restore ConditionIsAlwaysTrueOrFalse
                }

                return result;
            }


            static string GetConfigDirExtension (string profile_name)
            {
                // A null or empty profile maps to the "quickstep_default" folder.
                if (String.IsNullOrEmpty (profile_name))
                {
                    return Path.Combine ("quickstep_default", "3.0.0.0");
                }

                return Path.Combine ("quickstep_" + profile_name, "3.0.0.0");
            }
        }
    }
}
