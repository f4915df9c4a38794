using System;
using System.IO;
using System.Security.Cryptography;

namespace Obrinex.SGS.Common
{
	/// <summary>
	/// CRC-32-Result
	/// </summary>
	public class Crc32 : HashAlgorithm
	{
		/// <summary>
		/// current value
		/// </summary>
		uint current_value;

		/// <summary>
		/// Lookup table
		/// </summary>
		readonly uint[] table = new uint[256];

		// CRC-32 constants. In principle these are parameters for the CRC-32 generator,
		// inasmuch as hash algorithms and CRC generators have much in common.
		const uint GENERATOR_POLYNOMIAL = 0x04C11DB7;
		const uint GENERATOR_SEED = 0xffffffff;
		const uint GENERATOR_XOR_OUT = 0xffffffff;
		const int GENERATOR_HASH_SIZE = 32;

		/// <summary>
		/// Construction.
		/// </summary>
		public Crc32()
		{
			CreateTable();
			// The seed is all ones, so reversing it leaves it unchanged; the register is kept in
			// reflected, low-bit-first order.
			current_value = ReverseBits(GENERATOR_SEED, GENERATOR_HASH_SIZE);
		}

		/// <summary>
		/// Hash size
		/// </summary>
		public override int HashSize
		{
			get { return GENERATOR_HASH_SIZE; }
		}

		/// <summary>
		/// Get table.
		/// </summary>
		/// <returns>Table</returns>
		public uint[] GetTable()
		{
			// Returns a copy, so callers cannot change the table ComputeCrc uses.
			lock (this)
			{
				return (uint[])table.Clone();
			}
		}

		/// <summary>
		/// Initialize.
		/// </summary>
		public override void Initialize()
		{
			lock (this)
			{
				current_value = ReverseBits(GENERATOR_SEED, GENERATOR_HASH_SIZE);
			}
		}

		/// <summary>
		/// Calculate hash from buffer
		/// </summary>
		/// <param name="buffer">Data</param>
		/// <returns>Hash</returns>
		public new byte[] ComputeHash(byte[] buffer)
		{
			// Only calls through a Crc32-typed reference take this lock; base.ComputeHash runs
			// HashCore, HashFinal and Initialize on current_value as one locked sequence.
			lock (this)
			{
				return base.ComputeHash(buffer);
			}
		}

		/// <summary>
		/// Calculate hash from stream
		/// </summary>
		/// <param name="stream">Stream</param>
		/// <returns>Hash</returns>
		public new byte[] ComputeHash(Stream stream)
		{
			lock (this)
			{
				return base.ComputeHash(stream);
			}
		}

		/// <summary>
		/// Core hash.
		/// </summary>
		/// <param name="array"></param>
		/// <param name="ibStart"></param>
		/// <param name="cbSize"></param>
		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			// Can run several times per hash, carrying current_value across blocks.
			current_value = ComputeCrc(current_value, array, ibStart, cbSize);
		}

		/// <summary>
		/// Hash final.
		/// </summary>
		/// <returns>Hash</returns>
		protected override byte[] HashFinal()
		{
			// Final XOR with all ones, output big-endian on any platform; the bytes "123456789"
			// give CB F4 39 26.
			return ToBigEndianBytes(current_value ^ GENERATOR_XOR_OUT);
		}

		/// <summary>
		/// Compute CRC
		/// </summary>
		/// <param name="init">Init</param>
		/// <param name="data">Data</param>
		/// <param name="offset">Offset</param>
		/// <param name="length">Length</param>
		/// <returns>Current value</returns>
		uint ComputeCrc(uint init, byte[] data, int offset, int length)
		{
			uint crc = init;

			// offset + length past the array end throws IndexOutOfRangeException.
			for (int i = offset; i < (offset + length); ++i)
			{
				// The low byte of crc XOR data selects the entry, then the register shifts right
				// by 8.
				crc = (table[(crc ^ data[i]) & 0xff] ^ (crc >> 8));
			}

			return crc;
		}

		/// <summary>
		/// Create CRC-32 table (LU table).
		/// </summary>
		void CreateTable()
		{
			for (int i = 0; i < table.Length; ++i)
			{
				table[i] = CreateTableEntry(i);
			}
		}

		/// <summary>
		/// Create CRC-32 table entry.
		/// </summary>
		/// <param name="index"></param>
		/// <returns>Table value</returns>
		uint CreateTableEntry(int index)
		{
			uint tmp = (uint)index;
			// Reversing the index puts its byte at the top of the word, so the loop below can use
			// the unreflected polynomial.
			tmp = ReverseBits(tmp, GENERATOR_HASH_SIZE);
			uint topBit = 0x80000000;

			// Eight steps, one per bit of the index byte.
			for (int i = 0; i < 8; ++i)
			{
				if ((tmp & topBit) != 0)
				{
					tmp = (tmp << 1) ^ GENERATOR_POLYNOMIAL;
				}
				else
				{
					tmp <<= 1;
				}
			}

			// Reversing back gives the entry in reflected form, the same as using the reflected
			// polynomial 0xEDB88320.
			tmp = ReverseBits(tmp, GENERATOR_HASH_SIZE);
			return tmp;
		}

		/// <summary>
		/// Reverse bits.
		/// </summary>
		/// <param name="val">Value</param>
		/// <param name="len">Length</param>
		/// <returns>Reversed bits</returns>
		static uint ReverseBits(uint val, int len)
		{
			uint bits = 0;

			for (int i = len - 1; i >= 0; --i)
			{
				// Bit k of val moves to bit len-1-k, e.g. ReverseBits(1, 32) = 0x80000000.
				bits |= ((val & 1) << i);
				val >>= 1;
			}

			return bits;
		}

		/// <summary>
		/// Convert from unsigned 32 bit integer to big endian byte array.
		/// </summary>
		/// <param name="val">Value</param>
		/// <returns>Big endian byte array</returns>
		static byte[] ToBigEndianBytes(uint val)
		{
			byte[] buffer = BitConverter.GetBytes(val);

			// GetBytes follows machine order, so reversing only on little-endian gives big-endian
			// everywhere.
			if (BitConverter.IsLittleEndian)
			{
				Array.Reverse(buffer);
			}

			return buffer;
		}

		/// <summary>
		/// Convert from byte array (in big-endian) to unsigned 32 bit integer
		/// </summary>
		/// <param name="buffer">Buffer with big-endian representation</param>
		/// <param name="start">Position to start conversion</param>
		/// <returns>Corresponding unsigned 32 bit integer</returns>
		static uint FromBigToUInt32(byte[] buffer, int start)
		{
			// buffer must hold at least start + 4 bytes.
			return ((uint)buffer[start] << 24 |
					(uint)buffer[start + 1] << 16 |
					(uint)buffer[start + 2] << 8 |
					(uint)buffer[start + 3]);
		}

		/// <summary>
		/// Convert from hash (in big-endian) to unsigned 32 bit integer
		/// </summary>
		/// <param name="hash">Hash with big-endian representation</param>
		/// <returns>Corresponding unsigned 32 bit integer</returns>
		static uint ToUInt32(byte[] hash)
		{
			return FromBigToUInt32(hash, 0);
		}

		/// <summary>
		/// Convert from big endian to unsigned 32 bit integer.
		/// </summary>
		/// <param name="hash">Hash</param>
		/// <returns>Unsigned 32 bit integer</returns>
		public static uint FromBigEndian(byte[] hash)
		{
			uint number = 0;

			for (int i = 0; i < 4; ++i)
			{
				// Shifts are 24, 16, 8, 0, the same as FromBigToUInt32 at offset 0; hash needs at
				// least 4 bytes.
				number |= ((uint)hash[i] << (GENERATOR_HASH_SIZE - 8 * (i + 1)));
			}

			return number;
		}
	}
}
