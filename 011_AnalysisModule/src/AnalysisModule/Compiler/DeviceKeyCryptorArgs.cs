// Stand-in for the SGS key library behind StandardAes.CryptorArgs: the device key pads are
// the DeviceKey files of the SGS key directory (master.key for the master key pad, <SERIAL>.key for a device).
using System;
using System.IO;
using System.Security.Cryptography;
using Obrinex.AnalysisModule.Access;
using Obrinex.Common.Cryptography;
using Obrinex.Unix;
using static Obrinex.Common.Cryptography.StandardAes;

namespace Obrinex.AnalysisModule.Compiler {
    /// <summary>
    /// Builds the CryptorArgs for compiling. The master key and every key-masking callback come
    /// from key pads read out of args.SgsDir.
    /// </summary>
    public static class DeviceKeyCryptorArgs {
        public const string MASTER_KEY_FILE = "master.key";
        public const string MASTER_KEY_SET_FILE = "vectors.dll";

        public static CryptorArgs Create(ArgsTemplate args) {
            string sgs_dir = args.SgsDir;
            bool dynamic = args.DynamicMasterKey;
            byte[] master_key_pad = ReadKeyPad(sgs_dir, MASTER_KEY_FILE);
            // MD5 of the pad gives the 16-byte IV and SHA-256 the 32-byte key, so the same pad
            // always yields the same master key. With dynamic set, a new key is made instead.
            CryptorKey master_key = dynamic ? new CryptorKey() : new CryptorKey(MD5.HashData(master_key_pad), SHA256.HashData(master_key_pad));

            var cryptor_args = new CryptorArgs {
                MasterKey = master_key,
                SgsDir = sgs_dir,
                UseDynamicMasterKey = dynamic
            };
            // The device pad <serial>.key is read on every call, from the dir passed in.
            cryptor_args.EncryptIndividualKey = (serial, challenge, key, dir) =>
                key.XorWithResponse(Response.Create(ReadKeyPad(dir, serial + ".key"), challenge));
            // Masks the master key chosen above with the master pad's response to the given
            // challenge.
            cryptor_args.EncryptMasterKey = (challenge, is_dynamic) =>
                master_key.XorWithResponse(Response.Create(master_key_pad, challenge));
            cryptor_args.CreateMaterKeyDll = (output_dir, is_dynamic) => {
                // A new challenge is made on each call, so the written file pairs this challenge
                // with the key masked for it.
                var challenge = new Challenge(ChallengeType.RestrictedKeypad);
                AdbMasterKeySet.Write(Path.Combine(output_dir, MASTER_KEY_SET_FILE), challenge, cryptor_args.EncryptMasterKey(challenge, is_dynamic));
            };
            return cryptor_args;
        }

        private static byte[] ReadKeyPad(string sgs_dir, string file_name) {
            // ?? string.Empty only keeps Path.Combine from throwing, so the message can show the
            // path; the check below still rejects a null or empty dir.
            string file = Path.Combine(sgs_dir ?? string.Empty, file_name);
            if (string.IsNullOrEmpty(sgs_dir) || !File.Exists(file)) {
                throw new FileNotFoundException(string.Format(Catalog.GetString("Cannot find device key file {0}."), file));
            }
            return DeviceKey.Read(file).KeyPad;
        }
    }
}
