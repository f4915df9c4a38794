using System;
using System.Threading;

using Obrinex.Posix;
using Obrinex.Unix;
using Obrinex.SGS;
using Obrinex.SGS.Benchtop;
using Obrinex.SGS.Benchtop.FinderSetup;
using Obrinex.SGS.Common;
using static Obrinex.SGS.Common.Spectrometer;
using Obrinex.SGS.SerialInterface;
using Obrinex.Spectroscopy;

namespace Obrinex.SGS.Sgs1900
{
	/// <summary>
	/// Protocol 0.19 device. It has its own Open sequence, light source readiness with environment
	/// overrides, and the finder PCB version write.
	/// </summary>
	internal class Device0_19 : Device0_18
	{
		public Device0_19
			(
			DeviceInfo info,
			VersionInfo version_info
			)
			: base (info, version_info)
		{
		}

		public override void Open
			(
			bool auto_init
			)
		{
			// Opening is serialised. Only a Disconnected device is opened; otherwise only the
			// flags in this method and in finally are reset.
			lock (opening_mutex)
				{
				this.IgnoreSgsExceptions = false;
				try
					{
					if (this.GetState() == State.Disconnected)
						{
						try
							{
							this.serial_interface.OpenBySerialNumber (this.info.SerialNumber);
							}
						catch (Grpc.Core.RpcException)
							{
							// RPC failures skip the retry below and propagate unchanged.
							throw;
							}
						catch (Exception e)
							{
							// Only on Windows is the open retried once after 4 s. A second failure
							// propagates.
							var pid = System.Environment.OSVersion.Platform;
							if (pid == PlatformID.Win32NT ||
								pid == PlatformID.Win32S ||
								pid == PlatformID.Win32Windows ||
								pid == PlatformID.WinCE)
								{
								System.Console.WriteLine ("Exception while opening usb device: " + e.Message);
								System.Console.WriteLine  ("\t-> try once more in 4 seconds...");
								Thread.Sleep (4000);
								this.serial_interface.OpenBySerialNumber (this.info.SerialNumber);
								}
							else
								{
								throw;
								}
							}

						// By default, Windows doesn't seem to respect our libusbK's better-than-
						// nothing-attempt to reset the USB device on Open().
						// Then, since the caching code is persistent across reconnects, so many
						// of these attempts have generally accumulated by the time this code
						// runs, causing widespread issues that are perhaps connected to bugs
						// in the CDC serial driver (resulting in Windows sometimes losing the
						// device and freezing for 5s, etc.).

						// This ResetDevice() call has no known downsides on Windows and fixes
						// these issues.
						this.serial_interface.ResetDevice ();

						this.serial_interface.SetTimeouts ();
						this.serial_interface.SetLatency ();

						// read a dummy response here (for possibly not flushed buffer from the device)
						try
							{
							// Drains bytes left over from an earlier session. A timeout means
							// nothing was pending.
							this.serial_interface.ReadBlocking (5000, 10, null);
							}
						catch (System.TimeoutException)
							{
							// nothing to read ...
							}

						this.SetState (State.Idle);
						// Without auto_init the device is Idle but config, versions and finder
						// state are not read.
						if (!auto_init)
							{
							return;
							}

						// Must run before Connect, because Connect overrides check IsFinder.
						this.is_finder = this.FinderPresent ();

						this.Connect ();

						try
							{
							this.current_config = this.ReadConfig ();
							}
						catch (System.TimeoutException)
							{
							// retry
							System.Console.WriteLine ("Exception while ReadConfig() -> try once more");
							// Repeats the link setup once. A second timeout goes to the outer
							// catch.
							this.serial_interface.ResetDevice ();
							this.serial_interface.SetTimeouts ();
							this.serial_interface.SetLatency ();
							this.SetState(State.Idle);
							this.current_config = this.ReadConfig ();
							}

						/* Set low level default values. For example, the default configuration is to low
						 * to trigger external events. Try to fix it here. Higher libraries or user
						 * applications may assume these minimal values ....
						 */

						this.current_config.Samples = 5000;
						// These values are written back to the device, replacing what it had
						// stored.
						this.current_config.Average = 500;
						this.current_config.Collect = false;
						this.WriteConfig (this.CurrentConfig);

						System.Console.WriteLine ("Current config:");
						System.Console.WriteLine ("\tAmplitude:\t\t" + this.current_config.Amplitude.ToString());
						System.Console.WriteLine ("\tDeviation:\t\t" + this.current_config.Deviation.ToString());
						System.Console.WriteLine ("\tLambdaCenter:\t" + this.current_config.LambdaCenter.ToString());

						this.firmware_version = this.ReadFirmwareVersion ();
						this.firmware_revision = this.ReadFirmwareRevision ();
						this.lut_timestamp = this.ReadLutTimestamp ();

						this.clock_frequency = this.ReadClockFrequency ();

						System.Console.WriteLine ("Read system parameter:");
						System.Console.WriteLine ("Firmware version:\t" + this.firmware_version);
						System.Console.WriteLine ("Firmware revision:\t" + this.firmware_revision);
						System.Console.WriteLine ("LUT timestamp:\t" + this.lut_timestamp.ToString());
						System.Console.WriteLine ("Clock frequency:\t" + this.clock_frequency.ToString());
						System.Console.WriteLine ("Is Finder:\t\t" + this.is_finder.ToString());

						// set all IO ports to safe low level
						if (this.IsFinder)
							{
							byte id; byte presence; double temp;
							this.ReadTemperatureControlInfo (out id, out presence, out temp);
							// Ports are driven low only when the temperature control id is 0 or
							// 0xff, or the finder board is older than revision 3.
							if ((id == 0x0) || (id == 0xff) || (this.FinderVersion.Board < 3))
								{
								this.SetFinderPosition (0);
								this.SetFinderLightSource (false);
								}
							}

						System.Console.WriteLine ("Is finder: " + this.is_finder.ToString());
						this.ReadAdcCorrection ();

						if (this.IsFinder)
							{
							this.ReadFinderHardwareVersion ();
							}
						}
					}
				catch (Grpc.Core.RpcException)
					{
					this.SetState (State.Disconnected);
					throw;
					}
				catch (Exception)
					{
					// An unprogrammed device stays open in Unprogrammed state with a default
					// config. Otherwise the link is closed. The exception is always rethrown.
					if (this.IsUnprogrammed)
						{
						this.current_config = new Obrinex.SGS.Common.Spectrometer.Config (this);
						this.firmware_version = this.ReadFirmwareVersion ();
						this.firmware_revision = this.ReadFirmwareRevision ();
						this.SetState (State.Unprogrammed);
						}
					else
						{
						this.SetState (State.Disconnected);
						try { this.serial_interface.Close (); } catch { }
						}

					throw;
					}
				finally
					{
					// Set even when opening failed.
					this.is_initialized = true;
					}
				}
		}

		public override short LightSourceReady ()
		{
			// HCL_SET_LIGHT_SOURCE_ERROR=1 forces -1 without querying the device.
			var check_for_error = System.Environment.GetEnvironmentVariable ("HCL_SET_LIGHT_SOURCE_ERROR");
			if (check_for_error == "1")
				{
				return -1;
				}

			var ready = this.ReadShortParameter(Protocol.LightSourceReady);

			// LightSourceReady never return Stable forever - workaround
			var skip_if_ready = System.Environment.GetEnvironmentVariable ("HCL_SKIP_LIGHT_SOURCE_STABILIZATION");
			// With HCL_SKIP_LIGHT_SOURCE_STABILIZATION=1, positive values report ready (0).
			// Negative values still pass through.
			if ((skip_if_ready == "1") && (ready > 0))
				{
				return 0;
				}

			return ready;
		}

		public override void WriteFinderPcbHardwareVersion
			(
			byte[] key,
			byte[] versions
			)
		{
			// Exactly four version bytes are required.
			if (versions == null || versions.Length != 4)
				{
				throw new ArgumentException (
					Catalog.GetString ("Invalid finder hardware version information."));
				}

			this.SetMaintenanceMode (key);
			var parameter = new Device0_10.Protocol.Parameter (Protocol.WriteFinderPcbHardwareVersion)
				{
				Count = (UInt16)versions.Length,
				ByteArray = versions
				};

			// FinderPresent re-reads and caches the finder version. A missing finder after the
			// write counts as failure.
			if (!this.WriteParameter (parameter, 5000) || !this.FinderPresent ())
				{
				throw new SgsException (Catalog.GetString ("Operation failed."), this);
				}
			}

		new protected class Protocol : Device0_18.Protocol
			{
			public static readonly Device0_10.Protocol.Parameter LightSourceReady = new Device0_10.Protocol.Parameter ('L', 'R', typeof (Int16), 0);
			public static readonly Device0_10.Protocol.Parameter WriteFinderPcbHardwareVersion = new Device0_10.Protocol.Parameter ('F', 'C', typeof (byte[]), 4);
			}
		}
	}
