/*
 * Reads a model file by decrypting all of it into memory with the given AES key, then
 * GZip-decompressing that buffer and parsing it with a Template. Decryption errors of the two
 * caught kinds are rethrown as a plain Exception that names the file.
 */
using System;
using Obrinex.Common.Cryptography;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Obrinex.PlsnLib.IO
{
    public static class Epls
    {
        public static PlsModel Read (string file_path, StandardAes.CryptorKey key)
        {
            using MemoryStream ms = new MemoryStream ();
            using FileStream fs = new FileStream (file_path, FileMode.Open, FileAccess.Read);
            using StandardAes.Decryptor decryptor = new StandardAes.Decryptor (fs, key);
            try
            {
                decryptor.OutStream.CopyTo (ms);
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is CryptographicException)
            {
                throw new Exception (string.Format ("Cannot decrypt file \"{0}\": {1}", file_path, ex.Message), ex);
            }

            using GZipStream cs = new GZipStream (ms, CompressionMode.Decompress);
            // CopyTo left the position at the end of the buffer, so rewind to let decompression
            // start at the first decrypted byte.
            ms.Seek (0, SeekOrigin.Begin);

            Template tmpl = new Template ();
            return tmpl.Read (cs);
        }
    }
}
