/*
 * Adds two things on top of Device0_17. The first feeds a caller-supplied ADC buffer to the device
 * and then acquires a single spectrum from it. The second reads a temperature history during
 * Connect and prints it to the console after the base connection steps complete.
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
	internal class Device0_18 : Device0_17
	{
		public Device0_18
			(
			DeviceInfo info,
			VersionInfo version_info
			)
			: base (info, version_info)
		{
		}

		public override Spectrum AcquireAdcBufferSpectrum
			(
			byte[] key,
			ushort[] buf
			)
		{
			// Each ushort becomes two bytes, so the 10000-byte template accepts exactly 5000
			// samples, and any other count throws.
			this.SetMaintenanceMode (key);
			var parameter = new Device0_10.Protocol.Parameter (Protocol.WriteAdcBuffer);
			var data = new List<byte> ();
			foreach (var val in buf)
				{
				data.AddRange (BitConverter.GetBytes (val));
				}

			if (data.Count != parameter.Count)
				{
				throw new SgsException (Catalog.GetString ("Unexpected ADC buffer length."), this);
				}

			parameter.ByteArray = data.ToArray ();

			if (!this.WriteParameter (parameter, 30000))
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}

			// The spectrum is acquired only after the buffer write succeeded, which can take up to
			// 30000 ms.
			return this.Single ();
		}

		protected override void Connect ()
		{
			base.Connect ();

			// The history is read and printed on every connect, after the base steps including
			// hardware properties.
			this.ReadTemperatureHistory ();
			System.Console.WriteLine (this.TemperatureHistory.ToString ());
		  }

		internal void ReadTemperatureHistory ()
		{
			var data = this.ReadByteArrayParameter (Protocol.ReadTemperatureHistory);
			// A single zero byte means no history is available, so the existing
			// temperature_history value is kept.
			if (data.Length == 1 && data[0] == 0)
				{
				return;
				}

			if (data.Length < 2 || data.Length % 2 != 0)
				{
				throw new SgsException (Catalog.GetString ("Invalid device response."), this);
				}

			// The first 16-bit word is the start value. Every following word is a temperature in
			// hundredths, so 2100 becomes 21.0.
			var start = BitConverter.ToUInt16 (data, 0);
			var t = new List<double> ();

			for (int i = 2; i < data.Length; i += 2)
				{
				var temp = BitConverter.ToUInt16 (data, i);
				t.Add ((double)temp / 100.0);
				}

			this.temperature_history = new TemperatureHistory (start, t.ToArray ());
		}

		new protected class Protocol : Device0_17.Protocol
			{
			public static readonly Device0_10.Protocol.Parameter WriteAdcBuffer = new Device0_10.Protocol.Parameter ('I', 'M', typeof (Byte[]), 10000);
			public static readonly Device0_10.Protocol.Parameter ReadTemperatureHistory = new Device0_10.Protocol.Parameter ('T', 'G', typeof (Byte[]), 0);
			}
		}
	}
