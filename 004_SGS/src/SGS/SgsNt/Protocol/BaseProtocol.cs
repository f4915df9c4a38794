/*
 * Builds and checks frames of the SGS-NT transfer protocol and defines the packed payload layouts
 * they carry. A Command starts from a fixed-size frame, gets its payload through one of its typed
 * setters, and needs UpdateChecksum before its buffer is sent. The frame read back is wrapped in a
 * Response, whose Check validates length, CRC and the echoed address and command before the typed
 * getters are used. TransferStruct converts between payload bytes and the one-byte-packed
 * structures below. The finder status structures write temperatures and lamp state into the
 * caller's objects.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using Obrinex.SGS.Benchtop.LightSourceControl;
using Obrinex.SGS.Benchtop.TemperatureControl;
using Obrinex.SGS.Common;
using Obrinex.Unix;

namespace Obrinex.SGS.SgsNt.Protocol
{
	/// <summary>
	/// SGS-NT transfer protocol.
	/// </summary>
	/// <remarks>
	/// Frame: 8 byte header, payload (at most 17408 bytes), 4 byte CRC-32 trailer over header and payload.
	/// Header: [0] address, [1] reserved, [2..3] errno, [4] command character 1, [5] command character 2, [6..7] payload length.
	/// All numbers are little endian. A response echoes address and command of its request.
	/// </remarks>
	public class BaseProtocol
	{
		#region Constants

		public const int HEADER_LENGTH = 8;
		public const int TRAILER_LENGTH = 4;
		/// <summary>
		/// Largest payload a Command accepts, so a frame is at most 8 + 17408 + 4 = 17420 bytes.
		/// </summary>
		public const int MAX_PAYLOAD_LENGTH = 17408;

		/// <summary>
		/// Offsets into the header. Byte 1 has no constant and stays zero in every Command built
		/// here.
		/// </summary>
		public const int OFFSET_ADDRESS = 0;
		public const int OFFSET_ERRNO = 2;
		public const int OFFSET_CMD1 = 4;
		public const int OFFSET_CMD2 = 5;
		public const int OFFSET_PAYLOAD_LENGTH = 6;

		/// <summary>
		/// Number of values of a spectrum and of a lookup table.
		/// </summary>
		public const int SPECTRUM_LENGTH = 2800;

		/// <summary>
		/// Sizes of the fixed arrays in KeyData and ChallengeData. Shorter input is zero padded and
		/// longer input is cut.
		/// </summary>
		public const int KEY_LENGTH = 320;
		public const int CHALLENGE_LENGTH = 32;

		/// <summary>
		/// Intensity and status commands are addressed to the device itself.
		/// </summary>
		protected const AddressType IN_INTENSITY = AddressType.DEV_ADDRESS;

		#endregion Constants

		#region Enums

		/// <summary>
		/// Receiver of a command.
		/// </summary>
		public enum AddressType : byte
		{
			DEV_ADDRESS = 0x00,
			Peripheral = 0x01,
			Splitter = 0x02
		}

		/// <summary>
		/// Acquisition channel.
		/// </summary>
		[Flags]
		public enum ChannelType : byte
		{
			/// <summary>
			/// Flags combine into one mask, e.g. Channel1 | Channel3 = 0x05. ReverseScan uses the
			/// high bit and can be added to any mask.
			/// </summary>
			Channel1 = 0x01,
			Channel2 = 0x02,
			Channel3 = 0x04,
			Channel4 = 0x08,
			ReverseScan = 0x80
		}

		/// <summary>
		/// Error number of a response.
		/// </summary>
		public enum Errno : ushort
		{
			/// <summary>
			/// Read from header bytes 2 and 3 of a response. Response.Check returns the value
			/// without throwing.
			/// </summary>
			Success = 0x0000,
			ChecksumError = 0x0001,
			UnknownCommand = 0x0002,
			InvalidLength = 0x0003,
			InvalidParameter = 0x0004,
			AccessDenied = 0x0005,
			NoSuchDevice = 0x0006,
			NotProgrammed = 0x0007
		}

		/// <summary>
		/// Key slot.
		/// </summary>
		public enum KeyIndex : byte
		{
			General = 0x00,
			Individual = 0x01
		}

		#endregion Enums

		#region Frame

		/// <summary>
		/// Marks the packed structures that are transferred as payload.
		/// </summary>
		public interface ITransferStruct
		{
		}

		/// <summary>
		/// CRC-32 over header and payload of a frame.
		/// </summary>
		/// <param name="frame">Frame</param>
		/// <returns>Trailer bytes</returns>
		public static byte[] ComputeChecksum(byte[] frame)
		{
			// Hashes everything before the trailer, so the argument must be a whole frame
			// including its trailer. For a 12-byte frame with an empty payload, only the first 8
			// bytes are hashed.
			using (Crc32 crc = new Crc32())
			{
				return crc.ComputeHash(frame, 0, frame.Length - TRAILER_LENGTH);
			}
		}

		/// <summary>
		/// Throws an exception if the error number is not success.
		/// </summary>
		/// <param name="throw_on_error">Only check if true</param>
		/// <param name="errno">Error number</param>
		/// <param name="message">Message of the exception</param>
		/// <param name="device">Device</param>
		public static void CheckErrnoIsSuccessOrThrowEx(bool throw_on_error, Errno errno, string message, IDevice device)
		{
			// Nothing is thrown when throw_on_error is false, so the caller can inspect a failed
			// errno itself.
			if (throw_on_error && errno != Errno.Success)
			{
				throw new SgsException(message, device);
			}
		}

		/// <summary>
		/// Request frame.
		/// </summary>
		public class Command
		{
			readonly byte[] buffer;

			/// <summary>
			/// Definition of a command.
			/// </summary>
			/// <param name="addr">Receiver</param>
			/// <param name="cmd1">Command character 1</param>
			/// <param name="cmd2">Command character 2</param>
			/// <param name="request_data_type">Type of the payload</param>
			/// <param name="payload_length">Payload length</param>
			/// <param name="response_data_type">Type of the response payload</param>
			public Command(AddressType addr, char cmd1, char cmd2, Type request_data_type, ushort payload_length, Type response_data_type)
			{
				// The limit is checked only here. Afterwards the buffer length is fixed, and
				// payload setters can fill it but never grow it.
				if (payload_length > MAX_PAYLOAD_LENGTH)
				{
					throw new ArgumentException(string.Format(Catalog.GetString("Payload length exceeds transfer limit: {0} > {1}"), payload_length, MAX_PAYLOAD_LENGTH));
				}

				// The new array is zeroed, so the reserved byte, errno and payload start as zero.
				// A payload length of 4 gives a 16-byte buffer.
				buffer = new byte[HEADER_LENGTH + payload_length + TRAILER_LENGTH];
				buffer[OFFSET_ADDRESS] = (byte) addr;
				buffer[OFFSET_CMD1] = (byte) cmd1;
				buffer[OFFSET_CMD2] = (byte) cmd2;
				BitConverter.GetBytes(payload_length).CopyTo(buffer, OFFSET_PAYLOAD_LENGTH);

				RequestDataType = request_data_type;
				ResponseDataType = response_data_type;
			}

			/// <summary>
			/// Copy of a command definition.
			/// </summary>
			/// <param name="cmd">Command</param>
			public Command(Command cmd)
			{
				// Cloning the buffer lets a shared definition serve as a template: payload and
				// checksum written into the copy leave the source unchanged.
				buffer = (byte[]) cmd.buffer.Clone();
				RequestDataType = cmd.RequestDataType;
				ResponseDataType = cmd.ResponseDataType;
			}

			public AddressType Address
			{
				get { return (AddressType) buffer[OFFSET_ADDRESS]; }
			}

			public char PayloadCmd1
			{
				get { return (char) buffer[OFFSET_CMD1]; }
			}

			public char PayloadCmd2
			{
				get { return (char) buffer[OFFSET_CMD2]; }
			}

			public ushort PayloadLength
			{
				get { return BitConverter.ToUInt16(buffer, OFFSET_PAYLOAD_LENGTH); }
			}

			public Type RequestDataType { get; }

			public Type ResponseDataType { get; }

			/// <summary>
			/// Complete frame.
			/// </summary>
			public byte[] Buffer
			{
				// Returned without copying, so changes by the caller alter the frame itself and
				// need UpdateChecksum afterwards.
				get { return buffer; }
			}

			public byte ByteValue
			{
				// The byte goes into the first payload byte, and the rest of the payload is
				// zeroed.
				set { SetPayload(new byte[] { value }); }
			}

			/// <summary>
			/// Payload bytes; null keeps the payload zeroed.
			/// </summary>
			public byte[] ByteArrayValue
			{
				set
				{
					// A null value skips SetPayload, so the payload keeps whatever it held before;
					// on a fresh command that is all zeros.
					if (value != null)
					{
						SetPayload(value);
					}
				}
			}

			public ushort UInt16Value
			{
				set { SetPayload(BitConverter.GetBytes(value)); }
			}

			public int Int32Value
			{
				set { SetPayload(BitConverter.GetBytes(value)); }
			}

			public string StringValue
			{
				// Null is sent as an empty string, which clears the payload to zeros.
				set { SetPayload(Encoding.UTF8.GetBytes(value ?? string.Empty)); }
			}

			public byte[] TransferStructValue
			{
				set { SetPayload(value); }
			}

			void SetPayload(byte[] data)
			{
				// Data longer than the fixed payload length throws. Shorter data ends up zero
				// padded because the whole payload area is cleared first: UInt16Value on a 4-byte
				// payload fills two bytes and leaves two zero bytes.
				if (data.Length > PayloadLength)
				{
					throw new ArgumentException(string.Format(Catalog.GetString("Parameter of command '{0}{1}' is too long: {2} > {3}"), PayloadCmd1, PayloadCmd2, data.Length, PayloadLength));
				}

				Array.Clear(buffer, HEADER_LENGTH, PayloadLength);
				Array.Copy(data, 0, buffer, HEADER_LENGTH, data.Length);
			}

			/// <summary>
			/// Writes the checksum of header and payload into the trailer.
			/// </summary>
			public void UpdateChecksum()
			{
				// The setters never touch the trailer, so this must run after the last payload
				// change and before the buffer is sent.
				ComputeChecksum(buffer).CopyTo(buffer, buffer.Length - TRAILER_LENGTH);
			}

			public override string ToString()
			{
				return string.Format("{0} '{1}{2}' ({3} bytes)", Address, PayloadCmd1, PayloadCmd2, PayloadLength);
			}
		}

		/// <summary>
		/// Response frame.
		/// </summary>
		public class Response
		{
			readonly byte[] buffer;

			/// <summary>
			/// Response frame as read from the device.
			/// </summary>
			/// <param name="frame">Header, payload and trailer</param>
			/// <param name="response_data_type">Type of the payload</param>
			public Response(byte[] frame, Type response_data_type)
			{
				// The frame array is kept as given, not copied; every getter reads straight from
				// it.
				buffer = frame;
				ResponseDataType = response_data_type;
			}

			public Type ResponseDataType { get; }

			public AddressType Address
			{
				get { return (AddressType) buffer[OFFSET_ADDRESS]; }
			}

			public char PayloadCmd1
			{
				get { return (char) buffer[OFFSET_CMD1]; }
			}

			public char PayloadCmd2
			{
				get { return (char) buffer[OFFSET_CMD2]; }
			}

			public Errno HeaderErrno
			{
				get { return (Errno) BitConverter.ToUInt16(buffer, OFFSET_ERRNO); }
			}

			public ushort PayloadLength
			{
				get { return BitConverter.ToUInt16(buffer, OFFSET_PAYLOAD_LENGTH); }
			}

			/// <summary>
			/// Checks length and checksum of the frame and that it answers the command.
			/// </summary>
			/// <param name="cmd">Request</param>
			/// <returns>Error number of the response</returns>
			/// <exception cref="ChecksumException">Frame is corrupt</exception>
			public Errno Check(Command cmd)
			{
				// The first test makes a frame shorter than 12 bytes throw before its length field
				// is read. The total must then match that field, so a payload length of 4 requires
				// exactly 16 bytes.
				if (buffer.Length < HEADER_LENGTH + TRAILER_LENGTH || buffer.Length != HEADER_LENGTH + PayloadLength + TRAILER_LENGTH)
				{
					throw new ChecksumException(string.Format(Catalog.GetString("Unexpected frame length: {0}"), buffer.Length));
				}

				// The CRC is recomputed over header and payload and compared byte by byte with the
				// last four bytes of the frame.
				byte[] checksum = ComputeChecksum(buffer);
				if (!buffer.Skip(buffer.Length - TRAILER_LENGTH).SequenceEqual(checksum))
				{
					throw new ChecksumException(Catalog.GetString("Checksum of the device response is wrong."));
				}

				// An answer to a different address or command throws a plain Exception, which a
				// handler for ChecksumException does not catch.
				if (Address != cmd.Address || PayloadCmd1 != cmd.PayloadCmd1 || PayloadCmd2 != cmd.PayloadCmd2)
				{
					throw new Exception(string.Format(Catalog.GetString("Unexpected device response '{0}{1}' to command '{2}{3}'."), PayloadCmd1, PayloadCmd2, cmd.PayloadCmd1, cmd.PayloadCmd2));
				}

				// The errno is returned, not checked. Pass it to CheckErrnoIsSuccessOrThrowEx to
				// turn a failure into an exception.
				return HeaderErrno;
			}

			/// <summary>
			/// Payload bytes.
			/// </summary>
			public byte[] PayloadData
			{
				get
				{
					// Each call allocates a new copy of the payload, so changing the result leaves
					// the frame unchanged.
					byte[] data = new byte[PayloadLength];
					Array.Copy(buffer, HEADER_LENGTH, data, 0, data.Length);
					return data;
				}
			}

			public byte ByteValue
			{
				get { return buffer[HEADER_LENGTH]; }
			}

			public byte[] ByteArrayValue
			{
				get { return PayloadData; }
			}

			public ushort UInt16Value
			{
				get { return BitConverter.ToUInt16(buffer, HEADER_LENGTH); }
			}

			public ushort[] UInt16ArrayValue
			{
				get
				{
					// An odd payload length drops the last byte, e.g. 5 bytes give 2 values.
					// Values are copied in host byte order.
					ushort[] values = new ushort[PayloadLength / 2];
					System.Buffer.BlockCopy(buffer, HEADER_LENGTH, values, 0, values.Length * 2);
					return values;
				}
			}

			/// <summary>
			/// Payload as text up to the first zero byte.
			/// </summary>
			public string StringValue
			{
				get
				{
					byte[] data = PayloadData;
					// Text ends at the first zero byte or, if there is none, at the end of the
					// payload: bytes 'A', 'B', 0, 0 give "AB".
					int end = Array.IndexOf(data, (byte) 0);
					return Encoding.UTF8.GetString(data, 0, end < 0 ? data.Length : end);
				}
			}

			public byte[] TransferStructValue
			{
				get { return PayloadData; }
			}

			public override string ToString()
			{
				return string.Format("{0} '{1}{2}' errno {3} ({4} bytes)", Address, PayloadCmd1, PayloadCmd2, HeaderErrno, PayloadLength);
			}
		}

		/// <summary>
		/// Conversion between payload bytes and packed structures.
		/// </summary>
		public static class TransferStruct
		{
			/// <summary>
			/// Reads a structure from the start of a payload.
			/// </summary>
			/// <param name="buffer">Payload</param>
			/// <param name="type">Structure type</param>
			/// <returns>Structure</returns>
			public static object FromBuffer(byte[] buffer, Type type)
			{
				// Marshal.SizeOf gives the packed unmanaged size, e.g. 7 bytes for
				// FirmwareInfoReadData. A longer buffer is accepted and its extra bytes are
				// ignored.
				int size = Marshal.SizeOf(type);
				if (buffer == null || buffer.Length < size)
				{
					throw new ArgumentException(string.Format(Catalog.GetString("Payload too short for {0}: {1} < {2}"), type.Name, buffer?.Length ?? 0, size));
				}

				// The bytes are staged in unmanaged memory so PtrToStructure can build the
				// structure, fixed-size arrays included. The finally block frees that memory even
				// when marshaling throws.
				IntPtr ptr = Marshal.AllocHGlobal(size);
				try
				{
					Marshal.Copy(buffer, 0, ptr, size);
					return Marshal.PtrToStructure(ptr, type);
				}
				finally
				{
					Marshal.FreeHGlobal(ptr);
				}
			}

			/// <summary>
			/// Packs a structure.
			/// </summary>
			/// <param name="data">Structure</param>
			/// <returns>Payload bytes</returns>
			public static byte[] GetBytes(object data)
			{
				// The result is exactly the packed size of the structure. StructureToPtr is told
				// not to free old contents, since the block was just allocated.
				int size = Marshal.SizeOf(data);
				byte[] buffer = new byte[size];

				IntPtr ptr = Marshal.AllocHGlobal(size);
				try
				{
					Marshal.StructureToPtr(data, ptr, false);
					Marshal.Copy(ptr, buffer, 0, size);
				}
				finally
				{
					Marshal.FreeHGlobal(ptr);
				}

				return buffer;
			}
		}

		#endregion Frame

		#region Device data

		/// <summary>
		/// Pack = 1 removes padding here and in every structure below, so field order and sizes
		/// alone define the layout: 1 + 1 + 1 + 4 = 7 bytes here.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FirmwareInfoReadData : ITransferStruct
		{
			public byte Major;
			public byte Minor;
			public byte Patch;
			public uint Build;
		}

		/// <summary>
		/// 4 bytes: the temperature in 1/100 °C, where 2512 means 25.12 °C, then a 16-bit error
		/// flag. StatusReadDataFullError has the same layout with a 32-bit flag, 6 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct StatusReadData : ITransferStruct
		{
			/// <summary>Temperature [1/100 °C]</summary>
			public short Temperature;
			public ushort ErrorFlag;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct StatusReadDataFullError : ITransferStruct
		{
			/// <summary>Temperature [1/100 °C]</summary>
			public short Temperature;
			public uint ErrorFlag;
		}

		/// <summary>
		/// A fixed part of 2 + 1 + 4 + 4 + 4 = 15 bytes plus 2800 floats of 4 bytes, 11215 bytes in
		/// all, which fits in one payload.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct IntensityReadData : ITransferStruct
		{
			public ushort Average;
			public byte AcquisitionChannelMask;
			/// <summary>MEMS frequency [Hz]</summary>
			public float MemsFrequency;
			/// <summary>Temperature [°C]</summary>
			public float Temperature;
			public float DarkIntensity;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = SPECTRUM_LENGTH)]
			public float[] Intensities;
		}

		/// <summary>
		/// Intensity data followed by the same fields as FinderReadDataStatus, in the same order,
		/// so one answer carries both spectrum and finder status.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct IntensityReadDataExtended : ITransferStruct
		{
			public ushort Average;
			public byte AcquisitionChannelMask;
			public float MemsFrequency;
			public float Temperature;
			public float DarkIntensity;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = SPECTRUM_LENGTH)]
			public float[] Intensities;

			public short finder_temp;
			public ushort error_flag;
			public short scan_engine_temp;
			public byte finder_status;
			/// <summary>
			/// This 7-byte capsule block is the only difference from
			/// IntensityReadDataExtendedWithoutCapsule, and it shifts every later field.
			/// </summary>
			public CapsuleHeaterReadData Capsule;
			public DetectorStateReadData DetectorState;
			public DetectorHeaterReadData Detector;
			public EnvironmentReadData Environment;
			public LightSourceStateReadData LightSourceState;
			public LightSourceOperatingTimeData LightSourceOperatingTime;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct IntensityReadDataExtendedWithoutCapsule : ITransferStruct
		{
			public ushort Average;
			public byte AcquisitionChannelMask;
			public float MemsFrequency;
			public float Temperature;
			public float DarkIntensity;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = SPECTRUM_LENGTH)]
			public float[] Intensities;

			public short finder_temp;
			public ushort error_flag;
			public short scan_engine_temp;
			public byte finder_status;
			public DetectorStateReadData DetectorState;
			public DetectorHeaterReadData Detector;
			public EnvironmentReadData Environment;
			public LightSourceStateReadData LightSourceState;
			public LightSourceOperatingTimeData LightSourceOperatingTime;
		}

		/// <summary>
		/// 2800 floats (11200 bytes) followed by 32 bytes of range data and metadata, 11232 bytes
		/// in all.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct LutReadData : ITransferStruct
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = SPECTRUM_LENGTH)]
			public float[] Data;
			public float MinWavelength;
			public float MaxWavelength;
			public float Increment;
			public float ExtensionRange;
			public uint SkipCount;
			/// <summary>Ticks of the creation time</summary>
			public ulong Timestamp;
			public uint DarkIntensityEndpoint;
		}

		/// <summary>
		/// Same layout as LutReadData with one extra channel mask byte at the end, 11233 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct LutWriteData : ITransferStruct
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = SPECTRUM_LENGTH)]
			public float[] Data;
			public float MinWavelength;
			public float MaxWavelength;
			public float Increment;
			public float ExtensionRange;
			public uint SkipCount;
			public ulong Timestamp;
			public uint DarkIntensityEndpoint;
			public byte AcquisitionChannelMask;

			public LutWriteData(Spectrometer.LUT lut)
			{
				// The array is always full length: a shorter LUT leaves the remaining values 0,
				// and a longer one is cut at 2800.
				Data = new float[SPECTRUM_LENGTH];
				Array.Copy(lut.Data, Data, Math.Min(lut.Data.Length, SPECTRUM_LENGTH));
				MinWavelength = lut.MinWavelength;
				MaxWavelength = lut.MaxWavelength;
				Increment = lut.Increment;
				ExtensionRange = lut.ExtensionRange;
				SkipCount = lut.SkipCount;
				// Stored as the Ticks of lut.Timestamp, the unit LutReadData.Timestamp documents.
				Timestamp = (ulong) lut.Timestamp.Ticks;
				DarkIntensityEndpoint = lut.DarkIntensityEndpoint;
				AcquisitionChannelMask = lut.AcquisitionChannelMask;
			}
		}

		/// <summary>
		/// Hardware properties in the units of the device (see DeviceNt1_1.ReadHardwareProperties).
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct HwPropertyData : ITransferStruct
		{
			public byte Type1;
			public byte Type2;
			public ushort GridConstant;
			public ushort IncidenceAngle;
			public ushort DiffractionAngle;
			public short MinTemperature;
			public short MaxTemperature;
			public ushort SpectralResolution;
			public ushort WavelengthDrift;
			public uint Sensitivity;
			public ushort SignalNoiseRatio;
			public ushort DynamicRange;
			public ushort MinWavelength;
			public ushort MaxWavelength;
			public ushort WavelengthIncrement;
			public ushort WavelengthExtension;
			public ushort MinAverage;
			public ushort MaxAverage;
			public ushort MEMSInfo;
			public ushort AdcConfigurationId;

			public HwPropertyData(HardwareProperties properties)
			{
				// Without at least two type characters, both type bytes become 0xFF. Otherwise
				// each of the first two characters is cast to one byte.
				bool has_type = properties.Type != null && properties.Type.Length >= 2;
				Type1 = has_type ? (byte) properties.Type[0] : (byte) 0xFF;
				Type2 = has_type ? (byte) properties.Type[1] : (byte) 0xFF;
				// Values are scaled to device units and rounded with Math.Round, which rounds
				// halves to even. Angles, resolution, drift and wavelengths are in 1/10 (12.34
				// gives 123, 12.25 gives 122); temperatures are in 1/100 (-5.5 gives -550).
				GridConstant = (ushort) Math.Round(properties.GridConstant);
				IncidenceAngle = (ushort) Math.Round(properties.IncidenceAngle * 10.0);
				DiffractionAngle = (ushort) Math.Round(properties.DiffractionAngle * 10.0);
				MinTemperature = (short) Math.Round(properties.MinTemperature * 100.0);
				MaxTemperature = (short) Math.Round(properties.MaxTemperature * 100.0);
				SpectralResolution = (ushort) Math.Round(properties.SpectralResolution * 10.0);
				WavelengthDrift = (ushort) Math.Round(properties.WavelengthDrift * 10.0);
				Sensitivity = (uint) Math.Round(properties.Sensitivity);
				SignalNoiseRatio = (ushort) Math.Round(properties.SignalNoiseRatio);
				DynamicRange = (ushort) Math.Round(properties.DynamicRange);
				MinWavelength = (ushort) Math.Round(properties.MinWavelength * 10.0);
				MaxWavelength = (ushort) Math.Round(properties.MaxWavelength * 10.0);
				WavelengthIncrement = (ushort) Math.Round(properties.WavelengthIncrement * 10.0);
				WavelengthExtension = (ushort) Math.Round(properties.WavelengthExtension * 10.0);
				// These four are taken over by a plain cast, without scaling or rounding.
				MinAverage = (ushort) properties.MinAverage;
				MaxAverage = (ushort) properties.MaxAverage;
				MEMSInfo = (ushort) properties.MEMSInfo;
				AdcConfigurationId = (ushort) properties.AdcConfigurationId;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct KeyData : ITransferStruct
		{
			public KeyIndex Index;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = KEY_LENGTH)]
			public byte[] Key;

			/// <summary>
			/// Copies at most 320 key bytes and zero pads a shorter key. A null key throws when its
			/// length is read.
			/// </summary>
			public KeyData(KeyIndex index, byte[] key)
			{
				Index = index;
				Key = new byte[KEY_LENGTH];
				Array.Copy(key, Key, Math.Min(key.Length, KEY_LENGTH));
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ChallengeData : ITransferStruct
		{
			public KeyIndex Index;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = CHALLENGE_LENGTH)]
			public byte[] Challenge;

			/// <summary>
			/// Same padding and cutting as KeyData with 32 bytes; the payload is 33 bytes including
			/// the index.
			/// </summary>
			public ChallengeData(KeyIndex index, byte[] challenge)
			{
				Index = index;
				Challenge = new byte[CHALLENGE_LENGTH];
				Array.Copy(challenge, Challenge, Math.Min(challenge.Length, CHALLENGE_LENGTH));
			}
		}

		/// <summary>
		/// 4 bytes: version, control value, and target temperature in 1/100 °C.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct TcrtlInfoData : ITransferStruct
		{
			public byte Version;
			public byte ControlValue;
			/// <summary>Target temperature [1/100 °C]</summary>
			public short TargetTemperature;

			/// <summary>
			/// The target goes to 1/100 °C and is rounded, so 37.5 gives 3750.
			/// </summary>
			public TcrtlInfoData(byte version, byte control_value, double target_temperature)
			{
				Version = version;
				ControlValue = control_value;
				TargetTemperature = (short) Math.Round(target_temperature * 100.0);
			}
		}

		#endregion Device data

		#region Peripheral data

		/// <summary>
		/// Nine single bytes; VersionBytes returns them in field order.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct PeripheralInfoReadData : ITransferStruct
		{
			public byte Board;
			public byte ReferenceWheel;
			public byte LightSource;
			public byte Casing;
			public byte ProtocolMajor;
			public byte ProtocolMinor;
			public byte FirmwareMajor;
			public byte FirmwareMinor;
			public byte Peripheral;

			/// <summary>
			/// Layout of the FinderVersion constructor.
			/// </summary>
			public byte[] VersionBytes
			{
				get { return new byte[] { Board, ReferenceWheel, LightSource, Casing, ProtocolMajor, ProtocolMinor, FirmwareMajor, FirmwareMinor, Peripheral }; }
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct HardwarePcbData : ITransferStruct
		{
			public byte Board;
			public byte FinderPosition;
			public byte LightSource;
			public byte Casing;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct StepperSpeedWriteData : ITransferStruct
		{
			public uint StepperSpeed;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SamplePositionDetectionData : ITransferStruct
		{
			/// <summary>Sensor levels of the sample holder positions</summary>
			public ushort UpperThreshold;
			public ushort CenterThreshold;
			public ushort LowerThreshold;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct PositionDetectionSensorReadData : ITransferStruct
		{
			/// <summary>SampleHolderPosition</summary>
			public byte Position;
			public ushort Sensor1;
			public ushort Sensor2;
		}

		#endregion Peripheral data

		#region Light source data

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct LightSourceConfigWriteData : ITransferStruct
		{
			public LampSelection LampActSelection;
			/// <summary>[mV]</summary>
			public ushort LampSetVoltage;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct LightSourceStateReadData : ITransferStruct
		{
			public LampSelection LampActSelection;
			public LightSourceState State;
			/// <summary>[mV]</summary>
			public ushort LampSetVoltage;
			/// <summary>[mV]</summary>
			public ushort LampActVoltage;
			/// <summary>[mA]</summary>
			public float LampCurrent;
		}

		/// <summary>
		/// 8 bytes. The lamp voltages and the reserved value are taken from the settings unchanged.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct LightSourceVoltage : ITransferStruct
		{
			public ushort Lamp1Voltage;
			public ushort Lamp2Voltage;
			public ushort Lamp3Voltage;
			public ushort Reserve;

			public LightSourceVoltage(LightSourceSettings settings)
			{
				Lamp1Voltage = settings.Lamp1Voltage_mV;
				Lamp2Voltage = settings.Lamp2Voltage_mV;
				Lamp3Voltage = settings.Lamp3Voltage_mV;
				Reserve = settings.Reserved;
			}
		}

		/// <summary>
		/// Operating times [s] and switch cycles of the lamps.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct LightSourceOperatingTimeData : ITransferStruct
		{
			public uint Lamp1OperatingTime;
			public uint Lamp1SwitchedCycles;
			public uint Lamp2OperatingTime;
			public uint Lamp2SwitchedCycles;
			public uint Lamp3OperatingTime;
			public uint Lamp3SwitchedCycles;
			public uint SystemOperatingTime;

			/// <summary>
			/// Copies seconds and cycle counts one to one and adds the write cycle count, which
			/// this 28-byte block does not hold.
			/// </summary>
			public LightSourceOperatingTimes ToOperatingTimes(uint write_cycle_count)
			{
				return new LightSourceOperatingTimes
				{
					Lamp1OperatingTimeSeconds = Lamp1OperatingTime,
					Lamp1SwitchedCycles = Lamp1SwitchedCycles,
					Lamp2OperatingTimeSeconds = Lamp2OperatingTime,
					Lamp2SwitchedCycles = Lamp2SwitchedCycles,
					Lamp3OperatingTimeSeconds = Lamp3OperatingTime,
					Lamp3SwitchedCycles = Lamp3SwitchedCycles,
					SystemOperatingTimeSeconds = SystemOperatingTime,
					WriteCycleCount = write_cycle_count
				};
			}
		}

		/// <summary>
		/// The 28-byte operating time block followed by the write cycle count, 32 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct LightSourceOperatingTimeCounterAndWriteCycleCount : ITransferStruct
		{
			public LightSourceOperatingTimeData OperatingTimes;
			public uint WriteCycleCount;

			public LightSourceOperatingTimes GetLightSourceOperatingTimesAndWriteCycleCount()
			{
				return OperatingTimes.ToOperatingTimes(WriteCycleCount);
			}
		}

		#endregion Light source data

		#region Temperature data

		/// <summary>
		/// 5 bytes. Hysteresis and set temperature are in 1/100 °C, so 40 °C is sent as 4000.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CapsuleHeaterWriteData : ITransferStruct
		{
			/// <summary>[1/100 °C]</summary>
			public ushort Hysteresis;
			/// <summary>[1/100 °C]</summary>
			public ushort SetTemperature;
			/// <summary>CapsuleTemperature.ModeAsBitMask</summary>
			public byte Mode;
		}

		/// <summary>
		/// The read order differs from CapsuleHeaterWriteData: set temperature comes before
		/// hysteresis, then mode and the signed actual temperature.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CapsuleHeaterReadData : ITransferStruct
		{
			public ushort SetTemperature;
			public ushort HysteresisTemperature;
			public byte Mode;
			public short ActTemperature;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct DetectorPIDWriteData : ITransferStruct
		{
			public float ProportionalComponent;
			public float IntegralComponent;
			public float DerivativeComponent;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct DetectorHeaterWriteData : ITransferStruct
		{
			public ushort SetTemperature;
			public byte Enable;
			public byte Reset;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct DetectorSensorWriteData : ITransferStruct
		{
			public DetectorSensorType DestinationSensor;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct DetectorStateReadData : ITransferStruct
		{
			public HeaterState State;
			public DetectorSensorType Sensor;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct DetectorHeaterReadData : ITransferStruct
		{
			public ushort SetTemperature;
			public short TransistorTemperature;
			public short AmplifierTemperature;
			public float ProportionalComponent;
			public float IntegralComponent;
			public float DerivativeComponent;
		}

		/// <summary>
		/// The two board temperatures are divided by 100 in UpdateTemperatures, so 2350 gives 23.5.
		/// Pressure and humidity are used unchanged.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct EnvironmentReadData : ITransferStruct
		{
			/// <summary>[1/100 °C]</summary>
			public float PeripheralBoardTemperature;
			/// <summary>[1/100 °C]</summary>
			public float TouchBoardTemperature;
			/// <summary>[hPa]</summary>
			public float AtmosphericPressure;
			/// <summary>[%]</summary>
			public float Humidity;
		}

		/// <summary>
		/// Status of the finder (temperatures in 1/100 °C). Starts like StatusReadData.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FinderReadDataStatus : ITransferStruct
		{
			public short finder_temp;
			public ushort error_flag;
			public short scan_engine_temp;
			public byte finder_status;
			public CapsuleHeaterReadData Capsule;
			public DetectorStateReadData DetectorState;
			public DetectorHeaterReadData Detector;
			public EnvironmentReadData Environment;
			public LightSourceStateReadData LightSourceState;
			public LightSourceOperatingTimeData LightSourceOperatingTime;

			/// <summary>
			/// Capsule values are applied only to a non-null instance that supports a capsule: a
			/// set temperature of 4000 becomes 40.0, and the actual temperature is added as one new
			/// reading. The other groups follow in UpdateTemperatures, which returns null for null
			/// input.
			/// </summary>
			public DeviceTemperatures GetUpdatedDeviceTemperatures(DeviceTemperatures temperatures)
			{
				if (temperatures != null && temperatures.SupportsCapsule)
				{
					temperatures.Capsule.SetTemperature = Capsule.SetTemperature / 100.0;
					temperatures.Capsule.SetHysteresisTemperature = Capsule.HysteresisTemperature / 100.0;
					temperatures.Capsule.ConvertToMode(Capsule.Mode);
					temperatures.Capsule.ActualTemperature.Add(Capsule.ActTemperature / 100.0);
				}

				return UpdateTemperatures(temperatures, finder_temp, scan_engine_temp, DetectorState, Detector, Environment);
			}

			public LightSourceQuery GetNewLightSourceQuery()
			{
				return NewLightSourceQuery(LightSourceState);
			}

			public LightSourceOperatingTimes GetNewLightSourceOperatingTimes(uint write_cycle_count)
			{
				return LightSourceOperatingTime.ToOperatingTimes(write_cycle_count);
			}
		}

		/// <summary>
		/// Status of a finder without capsule heater.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct FinderReadDataStatusWithoutCapsule : ITransferStruct
		{
			public short finder_temp;
			public ushort error_flag;
			public short scan_engine_temp;
			public byte finder_status;
			public DetectorStateReadData DetectorState;
			public DetectorHeaterReadData Detector;
			public EnvironmentReadData Environment;
			public LightSourceStateReadData LightSourceState;
			public LightSourceOperatingTimeData LightSourceOperatingTime;

			/// <summary>
			/// Same as FinderReadDataStatus minus the capsule step, since this layout has no
			/// capsule block.
			/// </summary>
			public DeviceTemperatures GetUpdatedDeviceTemperatures(DeviceTemperatures temperatures)
			{
				return UpdateTemperatures(temperatures, finder_temp, scan_engine_temp, DetectorState, Detector, Environment);
			}

			public LightSourceQuery GetNewLightSourceQuery()
			{
				return NewLightSourceQuery(LightSourceState);
			}

			public LightSourceOperatingTimes GetNewLightSourceOperatingTimes(uint write_cycle_count)
			{
				return LightSourceOperatingTime.ToOperatingTimes(write_cycle_count);
			}
		}

		/// <summary>
		/// Updates the caller's object in place and returns it. Each group is written only when its
		/// Supports flag is set, so unsupported groups keep their previous values.
		/// </summary>
		static DeviceTemperatures UpdateTemperatures(DeviceTemperatures temperatures, short finder_temp, short scan_engine_temp,
		                                             DetectorStateReadData detector_state, DetectorHeaterReadData detector, EnvironmentReadData environment)
		{
			if (temperatures == null)
			{
				return null;
			}

			if (temperatures.SupportsDetector)
			{
				temperatures.Detector.State = detector_state.State;
				temperatures.Detector.Sensor = detector_state.Sensor;
				// Set and measured temperatures arrive in 1/100 °C, so 2512 becomes 25.12.
				// Measured values are added as new readings, while the set value and PID
				// components are replaced.
				temperatures.Detector.SetTemperature = detector.SetTemperature / 100.0;
				temperatures.Detector.TransisitorTemperature.Add(detector.TransistorTemperature / 100.0);
				temperatures.Detector.AmplifierTemperature.Add(detector.AmplifierTemperature / 100.0);
				temperatures.Detector.PidControl.ProportionalComponent = detector.ProportionalComponent;
				temperatures.Detector.PidControl.IntegralComponent = detector.IntegralComponent;
				temperatures.Detector.PidControl.DerivativeComponent = detector.DerivativeComponent;
			}

			if (temperatures.SupportsFinder)
			{
				temperatures.Finder.Add(finder_temp / 100.0);
			}

			if (temperatures.SupportsScanEngine)
			{
				temperatures.ScanEngine.Add(scan_engine_temp / 100.0);
			}

			if (temperatures.SupportsEnvironment)
			{
				temperatures.Environment.PeripheralBoardTemperature.Add(environment.PeripheralBoardTemperature / 100.0);
				temperatures.Environment.TouchBoardTemperature.Add(environment.TouchBoardTemperature / 100.0);
				// Pressure and humidity replace the previous values rather than being added as
				// readings.
				temperatures.Environment.AtmosphericPressure = environment.AtmosphericPressure;
				temperatures.Environment.Humidity = environment.Humidity;
			}

			return temperatures;
		}

		static LightSourceQuery NewLightSourceQuery(LightSourceStateReadData state)
		{
			// Copies the lamp state into a new query; voltages stay in mV and the current stays in
			// mA.
			return new LightSourceQuery
			{
				LampSelection = state.LampActSelection,
				State = state.State,
				SetLampVoltage_mV = state.LampSetVoltage,
				ActLampVoltage_mV = state.LampActVoltage,
				ActLampCurrent_mA = state.LampCurrent
			};
		}

		#endregion Temperature data
	}
}
