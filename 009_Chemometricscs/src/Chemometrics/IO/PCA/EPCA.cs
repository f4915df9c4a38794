/*
 * Loads a PCA model from an encrypted, gzip-compressed file by decrypting it with the key into a
 * memory buffer, rewinding the buffer, decompressing it and passing the stream to PCA.Read.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

using static Obrinex.Common.Cryptography.StandardAes;
using Obrinex.Chemometrics.Method.PCA;
using Obrinex.SGS;

namespace Obrinex.Chemometrics.IO.PCA
{
   public static class EPCA
   {

      public static PcaModel Read(string file_path, CryptorKey key)
      {
         using (var ms = new MemoryStream())
         {
            using (var fs = new FileStream(file_path, FileMode.Open, FileAccess.Read))
            {
               using (var d = new Decryptor(fs, key))
               {
                  try
                  {
                     d.OutStream.CopyTo(ms);
                  }
                  catch (Exception ex) when (ex is InvalidDataException || ex is CryptographicException)
                  {
                     throw new Exception(string.Format("Cannot decrypt file \"{0}\": {1}", file_path, ex.Message), ex);
                  }
               }
            }

            using (var gs = new GZipStream(ms, CompressionMode.Decompress))
            {
               // CopyTo leaves the buffer positioned at its end. The GZipStream reads only on
               // demand, so rewinding after it is built but before PCA.Read is enough.
               ms.Seek(0, SeekOrigin.Begin);
               return PCA.Read(gs, false, true);
            }
         }
      }
   }
}
