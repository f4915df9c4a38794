using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Obrinex.Common.Cryptography;
using Obrinex.Common.IO;
using Xunit;
using static Obrinex.Common.Cryptography.StandardAes;

namespace Obrinex.Tests.Common
{
    [DataContract]
    public class AccessTable
    {
        [DataMember] public string Name   { get; set; }
        [DataMember] public int[]  Models { get; set; }
    }

    public class CryptographyTests
    {
        static byte[] Encrypt(AccessTable table, CryptorKey key)
        {
            var file = new MemoryStream();
            using (var encryptor = new Encryptor(file, key))
            using (var gzip = new GZipStream(encryptor.InStream, CompressionMode.Compress))
            {
                DataSerializer.Write(table, gzip);
            }
            return file.ToArray();
        }

        static AccessTable Decrypt(byte[] data, CryptorKey key)
        {
            using var decryptor = new Decryptor(new MemoryStream(data), key);
            using var gzip      = new GZipStream(decryptor.OutStream, CompressionMode.Decompress);
            return DataSerializer.Read<AccessTable>(gzip);
        }

        [Fact]
        public void DeviceOpensWhatTheCompilerEncryptedForIt()
        {
            // compiler: a file key, stored masked with the device's response to a challenge (as in vectors.dll)
            var device     = new DeviceKey("SGS-4711");
            var challenge  = new Challenge(ChallengeType.RestrictedKeypad);
            var file_key   = new CryptorKey();
            var stored_key = file_key.XorWithResponse(Response.Create(device.KeyPad, challenge));
            byte[] edb     = Encrypt(new AccessTable { Name = "access", Models = new[] { 1, 2, 3 } }, file_key);

            // server: unmask the stored key with the response the device gives to the stored challenge
            var response = Response.Create(device.KeyPad, new Challenge(challenge.Buffer));
            var table    = Decrypt(edb, stored_key.XorWithResponse(response.Buffer));

            Assert.Equal("access", table.Name);
            Assert.Equal(new[] { 1, 2, 3 }, table.Models);

            // another device's key pad gives another key, which cannot decrypt the file
            var other = stored_key.XorWithResponse(Response.Create(new DeviceKey("SGS-4712").KeyPad, challenge));
            Assert.ThrowsAny<Exception>(() => Decrypt(edb, other));
        }

        [Fact]
        public void ResponseRule()
        {
            var key_pad = Enumerable.Range(0, KEY_PAD_SIZE).Select(i => (byte)(i * 7)).ToArray();

            // a challenge is solvable if Offset % 320 <= 249; the response is made of the key pad from there on
            var challenge = new Challenge(Enumerable.Repeat((byte)0, 31).Append((byte)249).ToArray());
            var response  = Response.Create(key_pad, challenge);
            Assert.True(response.Buffer.Length >= 32);
            Assert.Equal(key_pad[249], response.Buffer[0]);
            Assert.Equal((byte)(key_pad[249 + 31] ^ 249), response.Buffer[31]);
            Assert.Equal(response.Buffer, Response.Create(key_pad, new Challenge(challenge.Buffer)).Buffer);

            var unsolvable = new Challenge(Enumerable.Repeat((byte)0, 31).Append((byte)250).ToArray());
            Assert.Throws<ArgumentException>(() => Response.Create(key_pad, unsolvable));

            // new challenges (but SOLVABLE ones, which skip the check) are always solvable
            for (int i = 0; i < 200; i++)
            {
                Assert.True(new Challenge(ChallengeType.FullKeypad).Offset % KEY_PAD_SIZE <= 249);
            }
        }

        [Fact]
        public void KeysAndDeviceKeysKeepTheirValues()
        {
            var key      = new CryptorKey();
            var response = RandomNumberGenerator.GetBytes(32);
            Assert.Equal(key, key.XorWithResponse(response).XorWithResponse(response));
            Assert.NotEqual(key, key.XorWithResponse(response));

            Assert.Throws<CryptographicException>(() => new CryptorKey(new byte[15], new byte[KEY_LENGTH]));
            Assert.Throws<CryptographicException>(() => new CryptorKey(new byte[IV_LENGTH], new byte[16]));

            var file   = Path.Combine(Directory.CreateTempSubdirectory("devicekey").FullName, "SGS-4711.xml");
            var device = new DeviceKey("SGS-4711");
            DeviceKey.Write(device, file);
            var read = DeviceKey.Read(file);
            Assert.Equal("SGS-4711", read.Serial);
            Assert.Equal(device.KeyPad, read.KeyPad);
        }
    }
}
