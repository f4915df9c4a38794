#region using directives
using System;
using System.IO;

using Obrinex.Common.Cryptography;

using static Obrinex.Common.Cryptography.StandardAes;
#endregion

namespace Obrinex.AnalysisModule.Access
{
    /// <summary>
    /// The master key set of an access database (vectors.dll): the master challenge and the
    /// master key masked with the device's master response to it.
    /// File layout: challenge length (int32), challenge, IV (16 bytes), key (32 bytes).
    /// </summary>
    public class AdbMasterKeySet
    {
        #region constructors
        /// <summary>
        /// Reads the layout written by Write; the fields must stay in that order.
        /// </summary>
        public AdbMasterKeySet(string file)
        {
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                // The int32 length prefix tells how many bytes belong to the challenge before the
                // IV starts.
                var challenge = reader.ReadBytes(reader.ReadInt32());
                var iv = reader.ReadBytes(IV_LENGTH);
                var key = reader.ReadBytes(KEY_LENGTH);

                this.Challenge = new Challenge(challenge);
                this.Key = new CryptorKey(iv, key);
            }
        }
        #endregion

        #region static methods
        /// <summary>
        /// Writes the master key set file, as read by the constructor.
        /// </summary>
        public static void Write(string file, Challenge challenge, CryptorKey masked_master_key)
        {
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                // The length goes first, as the constructor reads it with ReadInt32; IV and key
                // follow as raw bytes, not Base64 text.
                writer.Write(challenge.Buffer.Length);
                writer.Write(challenge.Buffer);
                writer.Write(Convert.FromBase64String(masked_master_key.IVAsBase64));
                writer.Write(Convert.FromBase64String(masked_master_key.KeyAsBase64));
            }
        }
        #endregion

        #region public properties
        public Challenge Challenge { get; private set; }

        public CryptorKey Key { get; private set; }
        #endregion
    }
}
