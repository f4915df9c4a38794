/*
 * Computes an MD5 or SHA-256 hash over a stream that each subclass supplies. ComputeHash picks the
 * algorithm from Type, asks OpenStream for a fresh stream, hashes it to its end and disposes both.
 * StringChecksum hashes UTF-8 bytes, and FileChecksum hashes file contents read at call time.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Obrinex.Common.Checksum
{
    public abstract class BaseChecksum
    {
        public enum HashType
        {
            MD5,
            SHA256
        }

        protected BaseChecksum(HashType type)
        {
            Type = type;
        }

        public HashType Type { get; }

        protected abstract Stream OpenStream();

        /// <summary>
        /// Returns the hash as hexadecimal byte pairs separated by '-' ("9E-10-7D-...").
        /// </summary>
        public string ComputeHash()
        {
            // Any Type other than MD5 selects SHA-256.
            using (HashAlgorithm algorithm = Type == HashType.MD5 ? MD5.Create() : SHA256.Create())
            using (Stream stream = OpenStream())
            {
                // Gives uppercase hex pairs joined by '-': an MD5 result is 47 characters long (16
                // pairs plus 15 dashes), a SHA-256 result 95.
                return BitConverter.ToString(algorithm.ComputeHash(stream));
            }
        }
    }

    public class StringChecksum : BaseChecksum
    {
        private readonly string text;

        public StringChecksum(HashType type, string text) : base(type)
        {
            this.text = text;
        }

        protected override Stream OpenStream()
        {
            // A null text throws only when ComputeHash runs, not at construction.
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
        }
    }

    public class FileChecksum : BaseChecksum
    {
        private readonly string file_path;

        public FileChecksum(HashType type, string file_path) : base(type)
        {
            this.file_path = file_path;
        }

        protected override Stream OpenStream()
        {
            // The file is opened per call, so a missing file throws from ComputeHash, not from the
            // constructor.
            return File.OpenRead(file_path);
        }
    }
}
