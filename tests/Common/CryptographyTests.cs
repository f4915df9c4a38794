/*
 * Round-trips an access table through gzip compression and encryption with a file key, and checks
 * that a device's challenge response masks and unmasks that key. Encrypt and Decrypt chain the
 * serializer, gzip and the cryptor streams in mirror order. The test masks the key with one
 * device's response, then unmasks it with a response rebuilt from the stored challenge bytes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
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
            // Serializer output passes through gzip into the encryptor, which writes to file; gzip
            // is disposed first, so its final block reaches the encryptor before the encryptor
            // closes.
            using (var encryptor = new Encryptor(file, key))
            using (var gzip = new GZipStream(encryptor.InStream, CompressionMode.Compress))
            {
                DataSerializer.Write(table, gzip);
            }
            // MemoryStream.ToArray still works after the stream has been closed.
            return file.ToArray();
        }

        static AccessTable Decrypt(byte[] data, CryptorKey key)
        {
            using var decryptor = new Decryptor(new MemoryStream(data), key);
            // The reverse of Encrypt: the decryptor's output feeds gzip decompression, which feeds
            // the serializer.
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
            // XOR with the same response undoes the mask and gives back file_key.
            var table    = Decrypt(edb, stored_key.XorWithResponse(response.Buffer));

            Assert.Equal("access", table.Name);
            Assert.Equal(new[] { 1, 2, 3 }, table.Models);

            // another device's key pad gives another key, which cannot decrypt the file
            var other = stored_key.XorWithResponse(Response.Create(new DeviceKey("SGS-4712").KeyPad, challenge));
            // A different response leaves a wrong key; any exception type is accepted because the
            // failure may surface in decryption, in gzip or in deserialization.
            Assert.ThrowsAny<Exception>(() => Decrypt(edb, other));
        }
    }
}
