using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Obrinex.Common.Checksum
{
    /// <summary>
    /// Software consistency check of an installation directory. InitChecksum writes the file "checksum" with the
    /// hash of every file of the directory (one "hash relative/path" line each) and a salted hash of these lines;
    /// Verify checks that the listed files are unchanged. Files added later (ADB, logs) are not checked.
    /// </summary>
    public class Checksum
    {
        private const string FILE_NAME = "checksum";

        private const string SALT = "CHECKSUM_SALT_PLACEHOLDER";

        public void InitChecksum(string dir_path, string salt)
        {
            var body = new StringBuilder();

            // Ordinal sorting gives the same line order on every run and platform, so the salted
            // hash over the lines stays reproducible.
            foreach (string file in Directory.GetFiles(dir_path, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                // Forward slashes keep the lines identical whatever the separator of the platform
                // that wrote them.
                string relative_path = Path.GetRelativePath(dir_path, file).Replace('\\', '/');

                // The checksum file is being rewritten, so it cannot list its own hash.
                if (relative_path == FILE_NAME)
                {
                    continue;
                }

                body.Append(new FileChecksum(BaseChecksum.HashType.SHA256, file).ComputeHash() + " " + relative_path + "\n");
            }

            // The last line is the salted hash of all preceding lines, each of which ends with
            // "\n".
            File.WriteAllText(Path.Combine(dir_path, FILE_NAME), body + SaltedHash(salt, body.ToString()) + "\n", Encoding.UTF8);
        }

        public bool Verify(string dir_path)
        {
            string checksum_file = Path.Combine(dir_path, FILE_NAME);

            if (!File.Exists(checksum_file))
            {
                return false;
            }

            // The byte order mark written by Encoding.UTF8 is consumed here, so it does not become
            // part of the first line.
            List<string> lines = File.ReadAllLines(checksum_file, Encoding.UTF8).ToList();

            if (lines.Count == 0)
            {
                return false;
            }

            // Rebuilds the text exactly as it was written, one "\n" per line, so that the salted
            // hash can match.
            string body = string.Concat(lines.Take(lines.Count - 1).Select(line => line + "\n"));

            // A file with only the hash line has an empty body. If that hash matches, no files are
            // checked and the result is true.
            if (lines[lines.Count - 1] != SaltedHash(SALT, body))
            {
                return false;
            }

            foreach (string line in lines.Take(lines.Count - 1))
            {
                // Splits at the first space, since the hash contains none while the path may
                // contain spaces.
                int    separator = line.IndexOf(' ');
                string file      = Path.Combine(dir_path, line.Substring(separator + 1));

                if (!File.Exists(file) || new FileChecksum(BaseChecksum.HashType.SHA256, file).ComputeHash() != line.Substring(0, separator))
                {
                    return false;
                }
            }

            return true;
        }

        private static string SaltedHash(string salt, string body)
        {
            return new StringChecksum(BaseChecksum.HashType.SHA256, salt + body).ComputeHash();
        }
    }
}
