/*
 * Adds raw EEPROM reads, finder-board commands, system statistics, status and idle or session
 * timers, a retrying finder detection, and an OEM serial number. Most finder operations check
 * IsFinder first. Some throw NotSupportedException when no finder is present, while the idle-time
 * and session-timeout methods silently do nothing. FinderPresent fills finder_version, which
 * IsFinder-dependent code such as Connect relies on to set the finder status to Idle after the
 * base connection.
 */
using System;

using Obrinex.Unix;
using Obrinex.SGS;
using Obrinex.SGS.Benchtop;
using Obrinex.SGS.Benchtop.FinderSetup;
using Obrinex.SGS.Common;
using static Obrinex.SGS.Common.Spectrometer;
using Obrinex.SGS.SerialInterface;

namespace Obrinex.SGS.Sgs1900
{
	internal class Device0_20 : Device0_19
	{
		public Device0_20
			(
			DeviceInfo info,
			VersionInfo version_info
			)
			: base (info, version_info)
		{
		}

		internal override byte[] RawReadEEPROM
			(
			byte[] key,
			UInt16 address,
			UInt16 count
			)
		{
			// The query payload is the address in bytes 0 to 1 followed by the count in bytes 2 to
			// 3. Both are 16-bit values in machine byte order.
			var buf = new Byte [4];
			Array.Copy (BitConverter.GetBytes (address), 0, buf, 0, 2);
			Array.Copy (BitConverter.GetBytes (count), 0, buf, 2, 2);

			this.SetMaintenanceMode (key);

			// QueryHasData makes the read request carry this four-byte payload.
			var parameter = new Device0_10.Protocol.Parameter (Protocol.RawReadEEPROM)
				{
				ByteArray = buf,
				QueryHasData = true
				};

			return this.ReadByteArrayParameter (parameter, 0);
		}
		
		public override void WriteFinderPCBCommand
			(
			byte[] command
			)
		{
			if (!this.IsFinder)
				{
				throw new NotSupportedException (Catalog.GetString ("Not supported by the hardware."));
				}

			var parameter = new Device0_10.Protocol.Parameter (Protocol.WriteFinderPCBCommand);
			parameter.Count = (ushort)command.Length;
			parameter.ByteArray = command;
			if (!this.WriteParameter (parameter, 5000))
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}
		    }

		public override SystemStats ReadSystemStats ()
		{
			if (!this.IsFinder)
				{
				throw new NotSupportedException (Catalog.GetString ("Not supported by the hardware."));
				}

			return new SystemStats (
				this.ReadUIntArrayParameter (Protocol.ReadSystemStats)
				);
			}

		public override void ResetSystemOperatingHours
			(
			byte[] key
			)
		{
			if (!this.IsFinder)
				{
				throw new NotSupportedException (Catalog.GetString ("Not supported by the hardware."));
				}

			this.SetMaintenanceMode (key);

			// Operating hours and light-source statistics share the ResetSystemStats command. A
			// byte of 1 selects operating hours and needs the maintenance key, while 2 selects
			// light-source statistics and needs none.
			var parameter = new Device0_10.Protocol.Parameter (Protocol.ResetSystemStats) { ByteValue = 1 };
			if (!this.WriteParameter (parameter))
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}
		}

		public override void ResetLightSourceStats ()
		{
			if (!this.IsFinder)
				{
				throw new NotSupportedException (Catalog.GetString ("Not supported by the hardware."));
				}

			var parameter = new Device0_10.Protocol.Parameter (Protocol.ResetSystemStats) { ByteValue = 2 };
			if (!this.WriteParameter (parameter))
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}
		}

		public override void SetFinderStatus
			(
			FinderStatusType status
			)
		{
			if (!this.IsFinder)
				{
				throw new NotSupportedException (Catalog.GetString ("Not supported by the hardware."));
				}

			var parameter = new Device0_10.Protocol.Parameter (Protocol.SetFinderStatus) { ByteValue = (byte)status };
			if (!this.WriteParameter (parameter))
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}
		}

		/// <summary>
		/// A single non-zero byte means the module has not answered yet, so the read is retried up
		/// to 15 times with 200 ms pauses, roughly 3 seconds at most. If every try still returns
		/// that byte, the length check below throws.
		/// </summary>
		internal override bool FinderPresent ()
		{
			byte[] finder_version = null;

			// retry as long as the module returns "1", which means "no response"
			for (int i = 0; i < 15; ++i) // retry 15 times, 200 ms in between
				{
				finder_version = this.ReadByteArrayParameter (Device0_15.Protocol.FinderPresent);
				if ((finder_version == null) || (finder_version.Length == 0))
					{
					throw new SgsException (Catalog.GetString (
						"Cannot determine finder hardware version: Unexpected device response."), this);
					}

				if ((finder_version.Length == 1) && (finder_version[0] != 0))
					{
					System.Threading.Thread.Sleep(200);
					}
				else
					{
					break;
					}
				}

			// A single zero byte means no finder is attached. Any other reply must be at least 8
			// bytes to be parsed into FinderVersion.
			if ((finder_version.Length == 1) && (finder_version[0] == 0))
				{
				return false;
				}

			if (finder_version.Length < 8)
				{
				throw new SgsException (Catalog.GetString (
					"Cannot determine finder hardware version: Unexpected device response."), this);
				}

			this.finder_version = new FinderVersion (finder_version);

			return true;
			}

		protected override void Connect ()
		{
			base.Connect ();

			// Sets the finder status only after the base connection sequence, and only when a
			// finder was detected.
			if (this.IsFinder)
				{
				this.SetFinderStatus (FinderStatusType.Idle);
				}
		    }

		public override void WriteFinderIdleTime
			(
			uint idle_seconds
			)
		{
			// Without a finder, this method silently returns, unlike the statistics methods, which
			// throw.
			if (!this.IsFinder)
				{
				return;
				}

			var parameter = new Device0_10.Protocol.Parameter (Protocol.WriteFinderIdleTime)
				{
				UIntValue = idle_seconds
				};
			if (!this.WriteParameter (parameter))
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}
		}

		public override uint ReadFinderIdleTime ()
		{
			if (!this.IsFinder)
				{
				// Without a finder, this returns 0 instead of reading.
				return 0;
				}

			return this.ReadUIntParameter (Protocol.ReadFinderIdleTime);
		}

		public override void WriteSessionTimeout
			(
			UInt16 timeout_seconds
			)
		{
			if (!this.IsFinder)
				{
				return;
				}

			var parameter = new Device0_10.Protocol.Parameter (Protocol.WriteSessionTimeout)
				{
				UShortValue = timeout_seconds
				};

			if (!this.WriteParameter (parameter))
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}
		}

		public override double ReadStatus ()
		{
			// Element 0 is the temperature in hundredths and element 1 is the firmware status
			// code.
			var temp_sgs_firmware_status = this.ReadShortArrayParameter (Protocol.ReadStatus);
			if (temp_sgs_firmware_status == null)
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}
			var temperature = temp_sgs_firmware_status [0];
			// The firmware status is stored before the temperature check, so it is updated even
			// when NotSupportedException is thrown.
			this.sgs_firmware_status = (SGSFirmwareStatusType)temp_sgs_firmware_status [1];
			if (temperature == Int16.MaxValue)
				{
				throw new NotSupportedException (Catalog.GetString (
					"Not supported by the hardware."));
				}

			// Divides by 100, so 2345 becomes 23.45, and caches the result in LastTemperature.
			return this.LastTemperature = (double)temperature / 100.0;
		}

		public override void WriteOemSerialNumber
			(
			string serial
			)
		{
			var parameter = new Device0_10.Protocol.Parameter (Protocol.WriteOemSerialNumber);

			// The limit is parameter.Count, which is 20 in the template. Shorter strings are
			// padded with spaces to that length, and ReadOemSerialNumber trims them off again.
			if (serial.Length > parameter.Count)
				{
				throw new SgsException (Catalog.GetString ("The OEM serial string is too long."), this);
				}

			// fill with blanks
			for (int i = serial.Length; i < parameter.Count; ++i)
				{
				serial += " ";
				}

			parameter.StringValue = serial;

			this.WriteParameter (parameter, 5000);
	        }

		public override string ReadOemSerialNumber ()
		{
			return this.ReadStringParameter (Protocol.ReadOemSerialNumber).Trim();
		}

		new protected class Protocol : Device0_19.Protocol
			{
			public static readonly Device0_10.Protocol.Parameter RawReadEEPROM = new Device0_10.Protocol.Parameter ('E', 'L', typeof (Byte[]), 4);
			public static readonly Device0_10.Protocol.Parameter WriteFinderPCBCommand = new Device0_10.Protocol.Parameter ('G', 'F', typeof (Byte[]), 0);
			public static readonly Device0_10.Protocol.Parameter ReadSystemStats = new Device0_10.Protocol.Parameter ('C', 'G', typeof (UInt32[]), 0);
			public static readonly Device0_10.Protocol.Parameter ResetSystemStats = new Device0_10.Protocol.Parameter ('C', 'S', typeof (Byte), 1);
			public static readonly Device0_10.Protocol.Parameter SetFinderStatus = new Device0_10.Protocol.Parameter ('S', 'U', typeof (Byte), 1);
			public static readonly Device0_10.Protocol.Parameter WriteFinderIdleTime = new Device0_10.Protocol.Parameter ('S', 'I', typeof (UInt32), 4);
			public static readonly Device0_10.Protocol.Parameter ReadFinderIdleTime = new Device0_10.Protocol.Parameter ('G', 'I', typeof (UInt32), 0);
			public static readonly Device0_10.Protocol.Parameter WriteSessionTimeout = new Device0_10.Protocol.Parameter ('A', 'T', typeof (UInt16), 2);

			public static readonly Device0_10.Protocol.Parameter WriteOemSerialNumber = new Device0_10.Protocol.Parameter ('Q', 'W', typeof (string), 20);
			public static readonly Device0_10.Protocol.Parameter ReadOemSerialNumber = new Device0_10.Protocol.Parameter ('Q', 'R', typeof (string), 20);
			public static readonly Device0_10.Protocol.Parameter ReadStatus = new Device0_10.Protocol.Parameter ('S', 'T', typeof (Int16[]), 0);
			}
		}
	}
