/*
 * Adds firmware parameters to the Device0_16 command set: reading the acquisition offset, writing
 * the hardware version and LUT, reading and writing a fixed-layout hardware-properties block, and
 * reading and writing the ADC resolution. Each write first calls SetMaintenanceMode with the
 * caller's key. It then builds a Parameter from a static template in the nested Protocol class and
 * fills its payload. Next it calls WriteParameter, sometimes with a longer timeout, and throws
 * SgsException when that returns false. Connect runs the base connection sequence first and then
 * loads the hardware properties.
 */
using System;
using System.Collections.Generic;

using Obrinex.Unix;
using Obrinex.SGS;
using Obrinex.SGS.Common;
using static Obrinex.SGS.Common.Spectrometer;
using Obrinex.SGS.SerialInterface;
using Obrinex.Spectroscopy;

namespace Obrinex.SGS.Sgs1900
{
	internal class Device0_17 : Device0_16
	{
		public Device0_17
			(
			DeviceInfo info,
			VersionInfo version_info
			)
			: base (info, version_info)
		{
		}

		/// <summary>
		/// Reads a signed 32-bit value using the AcquisitionOffset template, which declares four
		/// bytes.
		/// </summary>
		public override int ReadAcquisitionOffset ()
		{
			return this.ReadIntParameter (Protocol.ReadAcquisitionOffset);
		}

		public override void WriteHardwareVersion
			(
			byte[] key,
			byte major,
			byte minor
			)
		{
			// The maintenance-mode call comes before the write, so a rejected key fails before any
			// bytes are sent.
			this.SetMaintenanceMode (key);
			var parameter = new Device0_10.Protocol.Parameter (Protocol.WriteHardwareVersion)
				{
				Count = 2
				};
			// The payload is exactly two bytes, major then minor, which matches the Count of 2 set
			// above.
			byte[] buf =
				{
				major,
				minor,
				};
			parameter.ByteArray = buf;
			// Uses a 5000 ms timeout instead of the default overload.
			if (!this.WriteParameter(parameter, 5000))
				{
				throw new SgsException (Catalog.GetString ("Cannot write hardware version."), this);
				}
		}

		public override void WriteLut
			(
			byte[] key,
			Spectrometer.LUT lut
			)
		{
			this.SetMaintenanceMode (key);
			var parameter = new Device0_10.Protocol.Parameter (Protocol.WriteLut);
			// The payload holds the timestamp ticks as a 64-bit value, then both offsets, then
			// four wavelength fields scaled by 10 into UInt16 (1350.5 becomes 13505), then every
			// data point scaled by 1000 into UInt32 (0.25 becomes 250). Fractions beyond those
			// resolutions are truncated by the casts.
			var data = new List<byte> ();
			data.AddRange (BitConverter.GetBytes (lut.Timestamp.Ticks));
			data.AddRange (BitConverter.GetBytes (lut.Offset));
			data.AddRange (BitConverter.GetBytes (lut.AcquisitionOffset));
			data.AddRange (BitConverter.GetBytes ((UInt16)(lut.MinWavelength * 10)));
			data.AddRange (BitConverter.GetBytes ((UInt16)(lut.MaxWavelength * 10)));
			data.AddRange (BitConverter.GetBytes ((UInt16)(lut.Increment * 10)));
			data.AddRange (BitConverter.GetBytes ((UInt16)(lut.ExtensionRange * 10)));
			foreach (var val in lut.Data)
				{
				data.AddRange (BitConverter.GetBytes ((UInt32)(val * 1000)));
				}

			// The assembled length must equal parameter.Count exactly, and the WriteLut template
			// declares 10028 bytes. A LUT with a different number of data points is rejected
			// before maintenance state or configuration changes go any further.
			if (data.Count != parameter.Count)
				{
				throw new SgsException (Catalog.GetString ("Unexpected LUT length."), this);
				}

			parameter.ByteArray = data.ToArray ();

			// Reference spectrum, dark intensity and wavelength correction in CurrentConfig are
			// cleared before the write is attempted. If WriteParameter fails, they stay cleared.
			this.CurrentConfig.ReferenceSpectrumType = ReferenceSpectrumType.None;
			this.CurrentConfig.ReferenceSpectrum = null;
			this.CurrentConfig.DarkIntensityType = DarkIntensityType.None;
			this.CurrentConfig.DarkIntensity = new DarkIntensity (0, 0);
			this.CurrentConfig.WavelengthCorrection = null;

			if (!this.WriteParameter(parameter, 20000))
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}

			// The cached timestamp is updated only after the device accepted the LUT.
			this.lut_timestamp = lut.Timestamp;

			// write msa factor to module
			try	
				{
				// Runs after the LUT is already written. Missing hardware or firmware support is
				// only logged, and any other exception propagates with the new LUT in place.
				this.WriteScanEngineMsaFactor (key, lut.MsaFactor); 
				}
			catch (NotSupportedException)
				{
				System.Console.WriteLine ("WriteScanEngineMSAFactor() is not supported by hardware.");
				}
			catch (NotImplementedException)
				{
				System.Console.WriteLine ("WriteScanEngineMSAFactor() is not supported by firmware.");
				}
		    }

		protected override void Connect ()
		{
			// The base sequence runs first, so hardware properties are read only once the earlier
			// connection steps succeed.
			base.Connect ();

			this.ReadHardwareProperties ();
		    }

		public override void WriteHardwareProperties
			(
			byte[] key,
			HardwareProperties hardware_properties
			)
		{
			this.SetMaintenanceMode (key);
			var parameter = new Device0_10.Protocol.Parameter (Protocol.WriteHardwareProperties);

			// create byte array for USB packet
			var hardware_version = new Byte[parameter.Count];
			// A one-character type is padded with a space, so "A" is sent as 'A',' '. This
			// assignment modifies the caller's object.
			if (hardware_properties.Type.Length == 1)
				{
				hardware_properties.Type += " ";
				}

			if (hardware_properties.Type.Length == 2)
				{
				hardware_version[0] = (byte)hardware_properties.Type[0];
				hardware_version[1] = (byte)hardware_properties.Type[1];
				}
			else
				{
				// Any type that is not two characters long is written as 0xff 0xff.
				// ReadHardwareProperties treats that as "no type" and leaves its Type unchanged.
				hardware_version[0] = 0xff;
				hardware_version[1] = 0xff;
				}

			Byte[] word = BitConverter.GetBytes ((UInt16)hardware_properties.GridConstant);
			Array.Copy(word, 0, hardware_version, 2, word.Length);

			// Angles are stored in tenths as UInt16, so 12.5 becomes 125.
			word = BitConverter.GetBytes ((UInt16)(hardware_properties.IncidenceAngle * 10));
			Array.Copy(word, 0, hardware_version, 4, word.Length);

			word = BitConverter.GetBytes ((UInt16)(hardware_properties.DiffractionAngle * 10));
			Array.Copy(word, 0, hardware_version, 6, word.Length);

			// Temperatures are signed hundredths, so -5.25 becomes -525 as Int16.
			word = BitConverter.GetBytes ((Int16)(hardware_properties.MinTemperature * 100));
			Array.Copy(word, 0, hardware_version, 8, word.Length);

			word = BitConverter.GetBytes ((Int16)(hardware_properties.MaxTemperature * 100));
			Array.Copy(word, 0, hardware_version, 10, word.Length);

			word = BitConverter.GetBytes ((UInt16)(hardware_properties.SpectralResolution * 10));
			Array.Copy(word, 0, hardware_version, 12, word.Length);

			word = BitConverter.GetBytes ((UInt16)(hardware_properties.WavelengthDrift * 10));
			Array.Copy(word, 0, hardware_version, 14, word.Length);

			word = BitConverter.GetBytes ((UInt32)hardware_properties.Sensitivity);
			Array.Copy(word, 0, hardware_version, 16, word.Length);

			word = BitConverter.GetBytes ((UInt16)hardware_properties.SignalNoiseRatio);
			Array.Copy(word, 0, hardware_version, 20, word.Length);

			word = BitConverter.GetBytes ((UInt16)hardware_properties.DynamicRange);
			Array.Copy(word, 0, hardware_version, 22, word.Length);

			parameter.ByteArray = hardware_version;

			if (!this.WriteParameter(parameter, 20000))
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}
		    }

		/// <summary>
		/// The reply uses the same layout as WriteHardwareProperties for bytes 0 to 23. It then
		/// holds wavelength range, increment, extension and averaging limits up to byte 35, and
		/// optional fields after that. Multi-byte values are decoded in the machine's byte order by
		/// BitConverter.
		/// </summary>
		internal void ReadHardwareProperties ()
		{
			var data = this.ReadByteArrayParameter (Protocol.ReadDeviceProperties);
			// A single-byte reply is a status code, not data. A 0 means the properties are unset,
			// so they are marked invalid with a warning. Any other single byte is treated as an
			// error.
			if (data.Length == 1)
				{
				if (data[0] == 0)
					{
					this.NotifyWarning (Catalog.GetString (
						"Hardware properties are invalid or not set."));
					this.HardwareProperties.SetInvalid ();
					return;
					}
				else
					{
					throw new SgsException (Catalog.GetString ("Invalid device response."), this);
					}
				}

			var t0 = data[0];
			var t1 = data[1];
			if (t0 != 0xff)
				{
				this.HardwareProperties.Type = String.Format ("{0}{1}", (char)t0, (char)t1);
				}

			this.HardwareProperties.GridConstant = BitConverter.ToUInt16 (data, 2);
			// This decoding reverses the write scaling: stored bytes 0x7D,0x00 give 125, which
			// divided by 10 is 12.5.
			this.HardwareProperties.IncidenceAngle = BitConverter.ToUInt16 (data, 4) / 10.0;
			this.HardwareProperties.DiffractionAngle = BitConverter.ToUInt16 (data, 6) / 10.0;
			this.HardwareProperties.MinTemperature = BitConverter.ToInt16 (data, 8) / 100.0;
			this.HardwareProperties.MaxTemperature = BitConverter.ToInt16 (data, 10) / 100.0;
			this.HardwareProperties.SpectralResolution = BitConverter.ToUInt16 (data, 12) / 10.0;
			this.HardwareProperties.WavelengthDrift = BitConverter.ToUInt16 (data, 14) / 10.0;
			this.HardwareProperties.Sensitivity = BitConverter.ToUInt32 (data, 16);
			this.HardwareProperties.SignalNoiseRatio = BitConverter.ToUInt16 (data, 20);
			this.HardwareProperties.DynamicRange = BitConverter.ToUInt16 (data, 22);
			this.HardwareProperties.MinWavelength = BitConverter.ToUInt16 (data, 24) / 10.0;
			this.HardwareProperties.MaxWavelength = BitConverter.ToUInt16 (data, 26) / 10.0;
			this.HardwareProperties.WavelengthIncrement = BitConverter.ToUInt16 (data, 28) / 10.0;
			this.HardwareProperties.WavelengthExtension = BitConverter.ToUInt16 (data, 30) / 10.0;
			this.HardwareProperties.MinAverage = BitConverter.ToUInt16 (data, 32);
			this.HardwareProperties.MaxAverage = BitConverter.ToUInt16 (data, 34);

			// MEMSInfo and AdcConfigurationId are read only when the reply is long enough, 38 and
			// 40 bytes respectively. Shorter replies leave those properties as they were.
			if (data.Length >= 38)
				{
				this.HardwareProperties.MEMSInfo = BitConverter.ToUInt16 (data, 36);
				}

			if (data.Length >= 40)
				{
				this.HardwareProperties.AdcConfigurationId = BitConverter.ToUInt16 (data, 38);
				}
		    }

		public override void WriteAdcResolution
			(
			byte[] key,
			byte bits
			)
		{
			this.SetMaintenanceMode (key);
			var parameter = new Device0_10.Protocol.Parameter (Protocol.WriteAdcResolution)
				{
				ByteValue = bits
				};
			if (!this.WriteParameter(parameter))
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}
		}

		public override byte ReadAdcResolution ()
		{
			return this.ReadByteParameter (Protocol.ReadAdcResolution);
		}

		/// <summary>
		/// Hides the base Protocol and adds this level's templates. Read templates declare a count
		/// of 0, and write templates declare the payload size checked or used by the methods above.
		/// </summary>
		new protected class Protocol : Device0_16.Protocol
			{
			public static readonly Device0_10.Protocol.Parameter ReadAcquisitionOffset = new Device0_10.Protocol.Parameter ('A', 'O', typeof (Int32), 4 );
			public static readonly Device0_10.Protocol.Parameter WriteHardwareVersion   = new Device0_10.Protocol.Parameter ('S', 'V', typeof (Byte[]), 2);
			public static readonly Device0_10.Protocol.Parameter ReadDeviceProperties   = new Device0_10.Protocol.Parameter ('J', 'R', typeof (Byte[]), 0);
			public static readonly Device0_10.Protocol.Parameter WriteHardwareProperties= new Device0_10.Protocol.Parameter ('J', 'W', typeof (Byte[]), 24);

			public static readonly Device0_10.Protocol.Parameter WriteAdcResolution     = new Device0_10.Protocol.Parameter ('O', 'W', typeof (Byte  ), 1);
			public static readonly Device0_10.Protocol.Parameter ReadAdcResolution      = new Device0_10.Protocol.Parameter ('O', 'R', typeof (Byte  ), 0);

			public static readonly Device0_10.Protocol.Parameter WriteLut = new Device0_10.Protocol.Parameter ('L', 'W', typeof (Byte[]), 10028);
			}
		}
	}
