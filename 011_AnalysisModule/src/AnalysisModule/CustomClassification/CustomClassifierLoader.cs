/*
 * Turns a file into an ICustomClassifier by loading a .NET assembly from its bytes and creating
 * the first type in it that implements that interface. Read handles the protected form: it
 * decrypts the file with the given key into memory, gunzips that buffer and hands the decompressed
 * stream to GetInstance(Stream). GetInstance(string) skips both steps and loads the file's bytes
 * directly as an assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.IO.Compression;

using static Obrinex.Common.Cryptography.StandardAes;

namespace Obrinex.AnalysisModule.CustomClassification
{
    public static class CustomClassifierLoader
    {
        /// <summary>
        /// Reads the specified file.
        /// </summary>
        /// <param name="file">File.</param>
        /// <param name="key">Key.</param>
        public static ICustomClassifier Read(string file, CryptorKey key)
        {
            // The decrypted bytes are buffered here so the file stream and decryptor are closed
            // before decompression starts.
            using (MemoryStream memory_stream = new MemoryStream())
            {
                using (Stream input_stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (Decryptor decryptor = new Decryptor(input_stream, key))
                {
                    try
                    {
                        decryptor.OutStream.CopyTo(memory_stream);
                    }
                    catch (Exception ex)
                    when (ex is InvalidDataException || ex is CryptographicException)
                    {
                        // Only decryption and data-format errors are wrapped with the file name;
                        // any other exception passes through unchanged.
                        throw new Exception($"Cannot decrypt file \"{file}\": {ex.Message}", ex);
                    }
                }

                using (GZipStream uncompressed_stream = new GZipStream(memory_stream, CompressionMode.Decompress))
                {
                    // CopyTo left the position at the end of the buffer, so it is rewound before
                    // the first read of the GZip stream.
                    memory_stream.Seek(0, SeekOrigin.Begin);
                    return CustomClassifierLoader.GetInstance(uncompressed_stream);
                }
            }
        }

        public static ICustomClassifier GetInstance(string file)
        {
            using (Stream input_stream = System.IO.File.Open(file, FileMode.Open, FileAccess.Read))
            {
                return CustomClassifierLoader.GetInstance(input_stream);
            }
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <returns>The instance.</returns>
        /// <param name="stream">Stream.</param>
        public static ICustomClassifier GetInstance(Stream stream)
        {
            // The whole stream is turned into a byte array and loaded as an assembly from memory.
            Assembly assembly = System.Reflection.Assembly.Load(Common.IO.FileIOHelper.xToByteArray(stream));
            Type[] types = assembly.GetTypes();

            foreach (Type type in types)
            {
                // Types are checked in the order GetTypes returns them and the first implementer
                // wins; CreateInstance needs a public parameterless constructor on it.
                if (type.GetInterface(typeof(ICustomClassifier).FullName) != null)
                {
                    return (ICustomClassifier)assembly.CreateInstance(type.FullName);
                }
            }

            // Null means the assembly holds no implementing type, so callers must check for it.
            return null;
        }
    }
}
