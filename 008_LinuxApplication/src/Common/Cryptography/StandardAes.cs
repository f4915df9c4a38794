using System;
using System.IO;
using System.Linq;
using System.Text;

using System.Security.Cryptography;
using System.Threading;
using System.Runtime.Serialization;

using Obrinex.Unix;

namespace Obrinex.Common.Cryptography
{
    public static class StandardAes
    {
        /// <summary>
        /// 16 bytes is the AES block size, which CBC requires as IV length. 32 key bytes select
        /// AES-256.
        /// </summary>
        public const int IV_LENGTH  = 16;
        public const int KEY_LENGTH = 32;

        public const int KEY_PAD_SIZE = 320;

        public abstract class Cryptor : IDisposable
        {
            protected Aes Aes { get; set; } = Aes.Create();

            public Cryptor(CryptorKey file_key)
            {
                // With PKCS7 in CBC mode, ciphertext is always a whole number of 16-byte blocks. A
                // 20-byte plaintext becomes 32 bytes, and a 32-byte plaintext becomes 48 because a
                // full padding block is added.
                Aes.Padding = PaddingMode.PKCS7;
                Aes.Mode    = CipherMode.CBC;
                // IV and key travel as Base64 and are decoded back to raw bytes here. The Aes
                // setters throw CryptographicException for lengths AES does not accept.
                Aes.IV      = Convert.FromBase64String(file_key.IVAsBase64);
                Aes.Key     = Convert.FromBase64String(file_key.KeyAsBase64);
            }

            ~Cryptor()
            {
                Dispose();
            }

            public virtual void Dispose()
            {
                this.Aes?.Dispose();
                // Nulling Aes lets the ?. above skip it when the finalizer runs after an explicit
                // Dispose.
                this.Aes = null;
            }

            public string FileName { get; protected set; }
        }

        /// <summary>
        /// Arguments containing the key and methods needed for creating a dynamic master key 
        /// </summary>
        public class CryptorArgs
        {
            public CryptorKey MasterKey { get; set; }

            /// <summary>
            /// A method to encrypt a single device key; see EncryptIndividualDeviceKey
            /// </summary>
            public EncryptIndividualDeviceKey EncryptIndividualKey { get; set; }

            /// <summary>
            /// A method to calculate a device key for a dynamic master key; see EncryptMasterDeviceKey
            /// </summary>
            public EncryptMasterDeviceKey EncryptMasterKey { get; set; }

            /// <summary>
            /// A method to create the master key files; see CreateMaterKeyDll
            /// </summary>
            public CreateMaterKeyDll CreateMaterKeyDll { get; set; }

            /// <summary>SGS directory from where to load the libraries needed to create a new master key</summary>
            public string SgsDir { get; set; }

            /// <summary>Whether a dynamic master key is used</summary>
            public bool UseDynamicMasterKey { get; set; }
        }

        /// <summary>
        /// Creates an encrypted device key
        /// </summary>
        /// <param name="serial">serial number of the device whose key shall be created</param>
        /// <param name="challenge">challenge of the device</param>
        /// <param name="key">Cryptor key to be encrypted</param>
        /// <param name="sgs_dir">SGS directory from where to load libraries needed to load the dynamic master key</param>
        /// <returns>Cryptor key containing the encrypted data</returns>
        public delegate CryptorKey EncryptIndividualDeviceKey(string serial, Challenge challenge, CryptorKey key, string sgs_dir);

        /// <summary>
        /// A method to calculate a device key using a master key
        /// </summary>
        /// <param name="dynamic">True if the dynamic master key subroutine must be loaded</param>
        /// <returns>Cryptor key containing the encrypted data</returns>
        public delegate CryptorKey EncryptMasterDeviceKey(Challenge challenge, bool dynamic);

        /// <summary>
        /// A method to create master key files
        /// </summary>
        /// <param name="output_dir">target directory for the created files</param>
        /// <param name="dynamic">True if the dynamic master key subroutine must be created</param>
        public delegate void CreateMaterKeyDll(string output_dir, bool dynamic);

        /// <summary>
        /// Contains the AES cryptography key parameters for being able to encrypt and decrypt files
        /// </summary>
        [Serializable, DataContract]
        public class CryptorKey
        {
            /// <summary>
            /// Constructs a deep copy of a CryptorKey object
            /// </summary>
            /// <param name="cryptor">An AES cryptor object</param>
            public CryptorKey(CryptorKey cryptor)
            {
                    // Copies the arrays rather than sharing them, so XorWithResponse can alter the
                    // copy without touching the source key.
                    IV  = cryptor.IV.ToArray();
                    Key = cryptor.Key.ToArray();
            }

            /// <summary>
            /// Generates a random new cryptography Initialization Vector and
            /// generates a Key
            /// </summary>
            public CryptorKey()
            {
                // Aes.Create defaults to a 256-bit key, so this yields the same 16/32-byte sizes
                // the other constructor enforces.
                using (Aes aes = Aes.Create())
                {
                    aes.GenerateIV();
                    aes.GenerateKey();

                    this.IV  = aes.IV.ToArray();
                    this.Key = aes.Key.ToArray();
                }
            }

            /// <summary>
            /// Construct a CryptorKey object from Initialization Vector an Key
            /// </summary>
            /// <param name="iv">Initialization Vector during cryptography with 128 bits (16 Bytes)</param>
            /// <param name="key">Key for cryptography with 256 bits (32 Bytes)</param>
            public CryptorKey(byte[] iv, byte[] key) : this()
            {
                // Null or wrongly sized arrays are rejected here with a clear message rather than
                // later by the Aes setters.
                if (iv == null || iv.Length != IV_LENGTH)
                    throw new CryptographicException(Catalog.GetString("Invalid cryptographic initialization vector."));
                if (key == null || key.Length != KEY_LENGTH)
                    throw new CryptographicException(Catalog.GetString("Invalid cryptographic key vector."));

                this.IV  = iv.ToArray();
                this.Key = key.ToArray();
            }
            
            /// <summary>
            /// Generates a Cryptor key by xoring the iv and key bytes of this Cryptor key 
            /// with the response bytes
            /// </summary>
            /// <param name="response">Challenge response</param>
            /// <returns>Cryptor with IV and Key bytes xored with response bytes</returns>
            public CryptorKey XorWithResponse(Response response)
                => XorWithResponse(response.Buffer);

            /// <summary>
            /// Generates a Cryptor key by xoring the iv and key bytes of this Cryptor key 
            /// with the response bytes
            /// </summary>
            /// <param name="response">Challenge response as byte array</param>
            /// <returns>Cryptor with IV and Key bytes xored with response bytes</returns>
            public CryptorKey XorWithResponse(byte[] response)
            {
                // Works on a copy, so this key is left unchanged. The response must hold at least
                // 32 bytes or indexing throws. Bytes 0–15 are xored into both IV and key, and
                // bytes 16–31 into the key only. Xoring twice with the same response restores the
                // original, e.g. 0x5A ^ 0x0F = 0x55, and 0x55 ^ 0x0F = 0x5A.
                CryptorKey key_xored = new CryptorKey(this);

                for (int i = 0; i < StandardAes.IV_LENGTH; i++)
                    key_xored.IV[i] = (byte)(key_xored.IV[i] ^ response[i]);

                for (int i = 0; i < StandardAes.KEY_LENGTH; i++)
                    key_xored.Key[i] = (byte)(key_xored.Key[i] ^ response[i]);

                return key_xored;
            }

            public override bool Equals(object obj)
            {
                if (object.ReferenceEquals(this, obj))
                    return true;

                if (obj == null)
                    return false;

                var key = obj as CryptorKey;

                if (key == null)
                    return false;

                // Compares over the fixed lengths, which the constructors guarantee for both
                // arrays.
                for (int i = 0; i < StandardAes.IV_LENGTH; i++)
                {
                    if (IV[i] != key.IV[i])
                        return false;
                }

                for (int i = 0; i < StandardAes.KEY_LENGTH; i++)
                {
                    if (Key[i] != key.Key[i])
                        return false;
                }

                return true;
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder("CryptorKey");

                // Each byte is written as two uppercase hex digits and a space, e.g. 10 becomes
                // "0A ".
                sb.Append("\n => IV:  ");
                for (int i = 0; i < IV.Length; i++)
                    sb.Append(String.Format("{0:X2} ", IV[i]));

                sb.Append("\n => Key: ");
                for (int i = 0; i < Key.Length; i++)
                    sb.Append(String.Format("{0:X2} ", Key[i]));

                return sb.ToString();
            }

            public override int GetHashCode()
            {
                // Hashes the same bytes Equals compares, so equal keys hash alike. Overflow wraps
                // instead of throwing. A first IV byte of 0x01 gives 17 * 31 + 1 = 528.
                int hash = 17;
                foreach (byte b in IV)
                    hash = unchecked(hash * 31 + b);
                foreach (byte b in Key)
                    hash = unchecked(hash * 31 + b);
                return hash;
            }

            public string IVAsBase64
            {
                get
                { 
                    return Convert.ToBase64String(IV);
                }
            }

            public string KeyAsBase64
            {
                get
                {
                    return Convert.ToBase64String(Key);
                }
            }

            /// <summary>
            /// DataContractSerializer writes non-public members marked DataMember. Only IV and Key
            /// are serialized; the Base64 views are recomputed on read.
            /// </summary>
            [DataMember]
            protected byte[] IV  { get; set; }

            [DataMember]
            protected byte[] Key { get; set; }
        }

        public class Decryptor : Cryptor
        {
            private object Sync { get; set; } = new object();

            public Decryptor(Stream instream, CryptorKey cryptor) : base(cryptor)
            {
                // Reading OutStream pulls ciphertext from instream and yields plaintext. Disposing
                // the CryptoStream also closes instream.
                OutStream = new CryptoStream(instream, base.Aes.CreateDecryptor(), CryptoStreamMode.Read);
            }

            ~Decryptor()
            {
                Dispose();
            }

            public override void Dispose()
            {
                // The lock and null check make Dispose run its body once, whether called
                // explicitly, by the finalizer, or both.
                lock (this.Sync)
                {
                    if (this.OutStream == null)
                        return;
                    OutStream.Dispose();
                    OutStream = null;

                    base.Dispose();
                }
            }

            public CryptoStream OutStream { get; private set; }
        }

        public class Encryptor : Cryptor
        {
            private object Mutex { get; set; } = new Mutex();

            public Encryptor(Stream out_stream, CryptorKey cryptor) : base(cryptor)
            {
                // Bytes written to InStream are encrypted into out_stream. The last padded block
                // is written only when InStream is disposed, so dispose before using out_stream's
                // contents.
                InStream = new CryptoStream(out_stream, base.Aes.CreateEncryptor(), CryptoStreamMode.Write);
            }

            ~Encryptor()
            {
                Dispose();
            }

            public override void Dispose()
            {
                // Same run-once pattern as Decryptor.Dispose, here locking on the Mutex instance.
                lock (Mutex)
                {
                    if (InStream == null)
                        return;
                    InStream.Dispose();
                    InStream = null;

                    base.Dispose();
                }
            }

            public CryptoStream InStream { get; private set; }
        }
    }
}
