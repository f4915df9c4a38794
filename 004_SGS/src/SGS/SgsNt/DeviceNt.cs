/*
 * Drives a spectrometer over a serial link using framed commands. Each operation copies a template
 * from the nested Protocol class and fills its payload; WriteCommand sends it, and ReadResponse
 * reads the header, payload and trailer, retrying on checksum errors. Open runs a fixed sequence:
 * MSA factor, the lookup table of the active channel, connect, configuration, firmware info, then
 * the optional finder periphery. Spectra are acquired on the device, their intensities read back
 * and mapped onto a wavelength axis from the cached lookup table. Single, timed and quick-stream
 * acquisitions run on their own threads and coordinate through the device state, the spectrum
 * queue and current_spectrum under its mutex.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Obrinex.Unix;

using Obrinex.Spectroscopy;
using Obrinex.SGS.SgsNt.Protocol;
using Obrinex.SGS.SerialInterface;
using Obrinex.SGS.Common;
using static Obrinex.SGS.Common.Spectrometer;
using Obrinex.SGS.Benchtop;
using Obrinex.SGS.Benchtop.FinderSetup;
using static Obrinex.SGS.SgsNt.Protocol.BaseProtocol;

namespace Obrinex.SGS.SgsNt
{
	/// <summary>
	/// All traffic goes through serial_interface and the State machine of BaseDevice; many methods
	/// send one command and throw SgsException when WriteCommand returns null.
	/// </summary>
	class DeviceNt1_1 : BaseDevice
	{
		#region Public constants

		/// <summary>
		/// Sent by RebootToBootloader as a single raw byte, outside the framed command protocol.
		/// </summary>
		public const byte CMD_REBOOT_BOOTLOADER = 0x03;

		#endregion Public constants

		#region Private constants

		const double		AVERAGING_WINDOW_SIZE	= 5.0; // sec

		/// <summary>
		/// Scales raw device intensity counts for output; a raw value of 52000 becomes 52.0.
		/// </summary>
		const double		INTENSITY_SCALE_FACTOR	= 0.001;
		/// <summary>
		/// Subtracted from the configured timeout before it is sent in AcquireSpectrum, so the
		/// device stops 500 ms before the host gives up waiting; a TimeoutMs of 3000 sends 2500.
		/// </summary>
		const int			TRANSFER_TIMEOUT_OVERHEAD = 500; // ms

		protected const int		TIMOUT_COMMAND_MS	= 2000;
		private const int		TIMOUT_LONGCOMMAND_MS = 5000;
		/// <summary>
		/// Used for the MSA factor and serial number writes.
		/// </summary>
		private const int		TIMOUT_MSA_MS = 8000;

		/// <summary>
		/// Sample count per scan assumed when ReadSpectrumData computes the acquisition rate; also
		/// reported as LutLength.
		/// </summary>
		private const int		LUT_LENGTH				= 2800;
		public override int LutLength { get { return LUT_LENGTH; } }

		#endregion Private constants
		
		#region Public variables

		/// <summary>
		/// NaN until Open reads it from the device; each LUT built by ReadLookupTable captures the
		/// value current at that moment, so it must be read before any table.
		/// </summary>
		protected double			scan_engine_msa_factor = double.NaN;
		/// <summary>
		/// Zero is normal operation; a nonzero factor set by SetOscillationMode switches spectra to
		/// an index axis and multiplies the acquisition timeout.
		/// </summary>
		protected int			oscillation_mode = 0;
		
		/// <summary>
		/// Channel used for acquisition, LUT lookup and WriteLut; Open sets it from
		/// GetDefaultChannel.
		/// </summary>
		protected ChannelType			active_channel = ChannelType.Channel1;
		/// <summary>
		/// Set in Open from an environment variable; when true, spectra keep the unresampled LUT
		/// wavelengths.
		/// </summary>
		protected bool					use_raw_wavelengths = false;
		
		/// <summary>
		/// Lookup tables cached per channel, filled by Open and replaced by WriteLut; ReadSpectrum
		/// throws if the active channel has no entry.
		/// </summary>
		protected readonly Dictionary<ChannelType, LUT>	lookup_tables = new Dictionary<ChannelType, LUT>();
		/// <summary>
		/// Sample count sent with ReadAdcValues; changed only by SetAdcCount.
		/// </summary>
		ushort							adc_single_samples = 160;

		/// <summary>
		/// Channels the hardware accepts for acquisition; GetDefaultChannel rejects any entry of
		/// ALL_CHANNELS not listed here.
		/// </summary>
		private readonly ChannelType[]	ACTIVE_CHANNELS = new ChannelType[]
			{
				ChannelType.Channel1,
				ChannelType.Channel1 | ChannelType.ReverseScan,
				ChannelType.Channel2,
				ChannelType.Channel2 | ChannelType.ReverseScan,
			};

		/// <summary>
		/// Index table for the channel environment variable: indices 0 to 7 in this order, each
		/// forward channel followed by its reverse-scan variant.
		/// </summary>
		private readonly ChannelType[]	ALL_CHANNELS = new ChannelType[]
			{
				ChannelType.Channel1,
				ChannelType.Channel1 | ChannelType.ReverseScan,
				ChannelType.Channel2,
				ChannelType.Channel2 | ChannelType.ReverseScan,
				ChannelType.Channel3,
				ChannelType.Channel3 | ChannelType.ReverseScan,
				ChannelType.Channel4,
				ChannelType.Channel4 | ChannelType.ReverseScan,
			};

		/// <summary>
		/// Last value given to OperationTimeoutMs; compared so that SendOperationTimeout runs only
		/// on a change.
		/// </summary>
		private int						operation_timeout_ms;

		/// <summary>
		/// -1 marks the value as not yet computed; TimeoutLongCommandMs fills it on first use.
		/// </summary>
		protected int					timeout_long_command_ms = -1;

		#endregion Public variables

		#region Private variables

		#endregion Private variables

		#region Constructors

		public DeviceNt1_1(DeviceInfo info, VersionInfo version)
			: base(info, version)
		{
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// False for states in which an acquisition or a light source change owns the link, so
		/// WriteCommand and ReadResponse leave the state alone. Any other state is switched to TxD
		/// or RxD around the transfer and restored afterwards.
		/// </summary>
		private bool StateNeedsUpdate
		{
			get
			{
				State state = GetState();

				switch (state)
				{
					case State.Single:
					case State.Stream:
					case State.QuickStream:
					case State.IdleRequest:
					case State.Waiting:
						return false;
						
					default:
						return true;
				}
			}
		}
		
		#region Intern methods
		
		// Internal communication

		internal Response WriteCommand(Command cmd, int timeout = TIMOUT_COMMAND_MS, IdleTaskHandler idle_task = null, bool throw_on_error = true)
		{
			// Sends a command and returns its parsed response. Any exception during send or
			// receive goes to ExceptionHandler, and if that returns, the method yields null, which
			// is why callers test for null.
			try
			{
				// Set first so that a changed timeout can be forwarded through
				// SendOperationTimeout before the command goes out.
				this.OperationTimeoutMs = timeout;

				// Recomputed here because callers fill the payload after constructing the command.
				cmd.UpdateChecksum();

				// The previous state is captured so it can be restored once the bytes are written;
				// reading the response does its own switch to RxD.
				bool needs_update = this.StateNeedsUpdate;
				State state = GetState();

				if (needs_update)
				{
					if (!SetState(State.TxD))
					{
						throw new SgsException(Catalog.GetString("Device is not ready."), this);
					}
				}

				Console.WriteLine($"Writing {cmd}");
				uint bytes_written = Write(cmd.Buffer);

				// Restored before the length check, so a short write leaves the previous state in
				// place before the exception is raised.
				if (needs_update)
				{
					SetState(state);
				}

				// A partial write counts as a failure and reaches the catch below like any other
				// exception.
				if (bytes_written != cmd.Buffer.Length)
				{
					throw new Exception(Catalog.GetString("Transmission interrupted."));
				}

				// The reply is awaited with the same timeout that was set for the device
				// operation.
				return this.ReadResponse(timeout, cmd, idle_task, throw_on_error);
			}
			catch (Exception exception)
			{
				ExceptionHandler(Catalog.GetString("Cannot transmit parameter:") + " " + exception.Message, exception);
				return null;
			}
		}
		
		/// <summary>
		/// Reads one framed reply: an 8-byte header, then payload_length plus 4 more bytes,
		/// combined into a Response that is checked against the command. For a 100-byte payload,
		/// 104 bytes follow the header and the Response receives 112 bytes.
		/// </summary>
		protected Response ReadResponse(int timeout_ms, Command cmd, IdleTaskHandler idle_task, bool throw_on_error = true)
		{
			State state = GetState();
			bool needs_update = this.StateNeedsUpdate;

			if (needs_update)
			{
				if (!SetState(State.RxD))
				{
					throw new SgsException(Catalog.GetString("Device is not ready."), this);
				}
			}
			
			// Header layout used below: error number as UInt16 at offset 2 and payload length as
			// UInt16 at offset 6, both in the host byte order of BitConverter.
			byte[] buffer = ReadBlocking(8, timeout_ms, idle_task);

			Errno errno = (Errno) BitConverter.ToUInt16(buffer, 2);
			Console.WriteLine("Response '{0}' '{1}' ERRNO: {2}", cmd.PayloadCmd1, cmd.PayloadCmd2, errno);
			
			ushort payload_length = BitConverter.ToUInt16(buffer, 6);
			// Lengths above 17408 are rejected before reading, so a corrupt header cannot start a
			// huge blocking read.
			if (payload_length > 17408)
			{
				throw new Exception(string.Format(Catalog.GetString("Payload length exceeds transfer limit: {0} > {1}"), payload_length, 17408));
			}
				
			int length_without_header = payload_length + 4;

			// On a checksum failure the header is kept and only the body is read again; the sixth
			// consecutive failure rethrows.
			int retry = 0;
			while (true)
			{
				try
				{
					Response response = new Response(buffer.Concat(ReadBlocking((uint)length_without_header, timeout_ms, idle_task)).ToArray(), cmd.ResponseDataType);
					Console.WriteLine("Reading {0}", response);
					// Check runs before the errno test, so a damaged frame is retried rather than
					// reported as a device error.
					response.Check(cmd);

					// With throw_on_error false the caller gets the Response even on a device
					// error and must inspect HeaderErrno itself, as ReadPeripheralInfo and
					// SetFinderStatus do.
					if (throw_on_error && errno != Errno.Success)
					{
						throw new SgsException(string.Format(Catalog.GetString("Device returned error {0} ({1})."), errno, (int) errno), this);
					}

					if (needs_update)
					{
						SetState(state);
					}
								
					return response;
				}
				catch (ChecksumException exception)
				{
					if (++retry > 5)
						throw;

					Console.WriteLine(string.Format(Catalog.GetString("Cannot read device response (try again): {0}"), exception.Message));

					continue;
				}
			}
		}

		/// <summary>
		/// The setter forwards only changed values, so repeated commands with the same timeout
		/// cause no extra traffic.
		/// </summary>
		protected int OperationTimeoutMs
		{
			get
			{
				return this.operation_timeout_ms;
			}

			set
			{
				if (this.operation_timeout_ms != value)
				{
					this.operation_timeout_ms = value;
					SendOperationTimeout(value);
				}
			}
		}

		/// <summary>
		/// Does nothing in this class; a derived device can override it to send the timeout to the
		/// hardware.
		/// </summary>
		protected virtual void SendOperationTimeout(int operation_timeout_ms)
		{
		}

		/// <summary>
		/// Opens and, when auto_init is set, initializes the device under opening_mutex; it does
		/// nothing unless the state is Disconnected.
		/// </summary>
		public override void Open(bool auto_init)
		{
			lock(opening_mutex) {
			IgnoreSgsExceptions = false;

			try
			{
				if (GetState() == State.Disconnected)
				{
					serial_interface.OpenBySerialNumber(this.info.SerialNumber);
					SetState(State.Idle);

					// Without auto_init the device stays Idle and no command is sent;
					// is_initialized is still set in finally.
					if (!auto_init)
					{
						return;
					}

					// Read before the lookup table because ReadLookupTable embeds this factor in
					// the LUT it builds.
					this.scan_engine_msa_factor = ReadScanEngineMsaFactor();

					try
					{
						this.use_raw_wavelengths = Environment.GetEnvironmentVariable("HCL_SGSNT_USE_RAW_WAVELENGTHS") == "1";
						this.oscillation_mode = 0;
						
						// Throws for unparsable or unsupported channel numbers. That exception is
						// not an SgsException, so it bypasses the catch below and reaches the
						// outer handler, which closes the port.
						this.active_channel = GetDefaultChannel();

						// A table already cached for this channel is not read again, so a reopen
						// reuses it.
						if (!this.lookup_tables.ContainsKey(this.active_channel))
						{
							var lut = ReadLookupTable(this.active_channel); 
							this.lookup_tables.Add(this.active_channel, lut);

							// The limits span all cached tables. Connect below runs
							// ReadHardwareProperties, which replaces both values when the device
							// returns full properties.
							this.HardwareProperties.MinWavelength = this.lookup_tables.Values.Select(l => l.MinWavelength).Min();
							this.HardwareProperties.MaxWavelength = this.lookup_tables.Values.Select(l => l.MaxWavelength).Max();
						}
					}
					catch (SgsException ex)
					{
						Console.WriteLine("Exception while reading LUT: " + ex.ToString());
						// An unreadable LUT marks the device Unprogrammed; later steps check this
						// state to skip periphery setup.
						SetState(State.Unprogrammed);
					}

					try
					{
						// On failure the device is reset through the serial interface and
						// connected once more; a second failure propagates to the outer handler.
						this.Connect();
					}
					catch (Exception ex)
					{
						Console.WriteLine("Cannot connect device: {0}", ex.Message);
						Console.WriteLine("Trying to reset and reopen device...");
						this.serial_interface.ResetDevice();
						this.Connect();
					}

					try
					{
						// A failed configuration read also marks the device Unprogrammed but does
						// not stop the open.
						this.current_config = ReadConfig();
					}
					catch (Exception ex)
					{
						Console.WriteLine("Exception while reading Config: " + ex.ToString());
						SetState(State.Unprogrammed);
					}

					// Firmware info is read even on an Unprogrammed device; a failure here aborts
					// the open through the outer handler.
					var info = ReadFirmwareInfo();
					this.firmware_version = $"{info.Major}.{info.Minor}.{info.Patch}";
					this.firmware_revision = $"{info.Build}";

					// The LUT timestamp is taken only in Idle, since an Unprogrammed device may
					// have no cached table and First would throw on an empty collection.
					if (GetState() == State.Idle)
						lut_timestamp = lookup_tables.Values.First().Timestamp;

					if (GetState() != State.Unprogrammed)
					{
						InitPeriphery();

						Console.WriteLine("Read system parameter:");
						Console.WriteLine("Firmware version:\t" + this.firmware_version);
						Console.WriteLine("Firmware revision:\t" + this.firmware_revision);
						Console.WriteLine("LUT timestamp:\t" + this.lut_timestamp.ToString());

						InitHeaters();
					}
				}
			}
			catch (Grpc.Core.RpcException)
			{
				// RPC errors only reset the state and rethrow; this path does not close the serial
				// interface.
				SetState(State.Disconnected);
				throw;
			}
			catch (Exception)
			{
				// Any other failure resets the state and closes the port, ignoring errors from the
				// close, then rethrows the original exception.
				SetState(State.Disconnected);
				
				try
				{
					serial_interface.Close();
				} 
				catch
				{
				}
				
				throw;
			}
			finally
			{
				// Runs on every exit path, including the early return and failures.
				this.is_initialized = true;
			}
			} // end lock
		}

		protected FirmwareInfoReadData ReadFirmwareInfo()
		{
			Response response = WriteCommand(new Command(Protocol.ReadFirmwareInfo), this.current_config.TimeoutMs);
			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot read firmware info."), this);
			}

			// The response struct is decoded with TransferStruct; Open joins Major, Minor and
			// Patch into the firmware version string.
			return (FirmwareInfoReadData) TransferStruct.FromBuffer(response.TransferStructValue, typeof(FirmwareInfoReadData));
		}

		public override void SetMaintenanceMode(byte[] key)
		{
			// Sends the caller's key with the maintenance command, whose template declares a
			// 20-byte payload; each maintenance write below calls this first.
			Command cmd = new Command(Protocol.SetMaintenanceMode);
			cmd.ByteArrayValue = key;

			if (this.WriteCommand(cmd, this.current_config.TimeoutMs) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot set maintenance mode."), this);
			}
		}

		public override void SetExtendedSpectrumMode(byte[] key)
		{
			// Only sets a host-side flag that ReadSpectrumData consumes for the next spectrum;
			// nothing is sent to the device.
			this.IsExtendedSpectrumMode = true;
		}
		
		/// <summary>
		/// The factor is stored locally before the command is sent. The local value switches
		/// ReadSpectrumData to index output and scales the acquisition timeout.
		/// </summary>
		public override void SetOscillationMode(byte[] key, ushort factor)
		{
			this.SetMaintenanceMode(key);

			this.oscillation_mode = factor;
			
			Command cmd = new Command(Protocol.OscillationMode);
			cmd.UInt16Value = factor;

			this.WriteCommand(cmd, this.TimeoutLongCommandMs);
		}

		public override void SetTestMode(byte[] key, byte mode, ushort param)
		{
			this.SetMaintenanceMode(key);

			// The payload is the mode byte followed by param in the host byte order of
			// BitConverter, three bytes as the TestMode template expects.
			byte[] param_buffer = new byte[] { mode };
			param_buffer = param_buffer.Concat(BitConverter.GetBytes(param)).ToArray();

			Command cmd = new Command(Protocol.TestMode);
			cmd.ByteArrayValue = param_buffer;

			this.WriteCommand(cmd, this.TimeoutLongCommandMs);
		}
		
		public override double ReadScanEngineMsaFactor()
		{
			Command cmd = new Command(Protocol.ReadMsaFactor);
			Response response = this.WriteCommand(cmd, current_config.TimeoutMs);

			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot set read Scan Engine MSA factor."), this);
			}
			
			// The device stores the factor times 10000; a raw 12345 gives 1.2345.
			return response.UInt16Value / 10000.0;
		}

		public override void WriteScanEngineMsaFactor(byte[] key, double msa_factor)
		{
			this.SetMaintenanceMode(key);

			Command cmd = new Command(Protocol.WriteMsaFactor);
			// Inverse of the read scaling: 1.2345 becomes 12345. Values above 6.5535 do not fit
			// the 16-bit field.
			cmd.UInt16Value = (ushort) Math.Round(msa_factor * 10000.0);

			if (this.WriteCommand(cmd, TIMOUT_MSA_MS) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write Scan Engine MSA factor."), this);
			}
		}
		
		protected LUT ReadLookupTable(ChannelType channel, IdleTaskHandler idle_task = null)
		{
			Command cmd = new Command(Protocol.ReadLookupTable);
			// The channel flags are sent as one byte, and the device returns the table for that
			// channel.
			cmd.ByteValue = (byte) channel;
			
			Response response = this.WriteCommand(cmd, this.current_config.TimeoutMs, idle_task);
			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot read lookup table."), this);
			}

			var lut_read_data = (LutReadData) TransferStruct.FromBuffer(response.TransferStructValue, typeof(LutReadData));

			// The timestamp is the device value taken as DateTime ticks. The LUT also captures the
			// current firmware and scan engine versions and the MSA factor.
			return new LUT(lut_read_data.Data, scan_engine_msa_factor,
			               new DateTime((long) lut_read_data.Timestamp), new global::Obrinex.SGS.Common.Version(FirmwareVersion),
			               ScanEngineVersion, (byte)channel, lut_read_data.SkipCount,
			               lut_read_data.MinWavelength, lut_read_data.MaxWavelength, lut_read_data.Increment,
			               lut_read_data.ExtensionRange, lut_read_data.DarkIntensityEndpoint);
		}
		
		private void WriteLookupTable(byte[] key, LutWriteData lut_write_data, IdleTaskHandler idle_task = null)
		{
			this.SetMaintenanceMode(key);
			
			Command cmd = new Command(Protocol.WriteLookupTable);
			cmd.TransferStructValue = TransferStruct.GetBytes(lut_write_data);
			
			if (this.WriteCommand(cmd, TIMOUT_COMMAND_MS, idle_task) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write lookup table."), this);
			}
		}

		public override void Close()
		{
			// Disconnect runs outside the lock and only for connected states, so closing an
			// Unknown or Disconnected device sends nothing.
			switch (GetState())
			{
				case State.Disconnected:
				case State.Unknown:
					break;

				default:
					Disconnect();
					break;
			}

			lock (opening_mutex)
			{
			// A running stream is asked to stop before the state is forced to Disconnected.
			switch (GetState())
			{
				case State.Continuous:
				case State.Stream:
				case State.QuickStream:
					StopStream();
					break;

				default:
					break;
			}

			if(GetState() != State.Disconnected)
			{
				try
				{
					// Errors while unsharing are ignored, so the state still reaches Disconnected
					// and the port is closed.
					if(IsShared)
						Unshare ();
				}
				catch { }
				SetState(State.Disconnected);
			}
				
			try
			{
				serial_interface.Close();
			}
			catch
			{}
		}
		}

		protected override void Connect()
		{
			if (this.WriteCommand(new Command(Protocol.Connect), TIMOUT_COMMAND_MS) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot connect USB device."), this);
			}

			// Hardware properties are refreshed on every connect.
			ReadHardwareProperties();
		}		

		protected override void Disconnect()
		{
			try
			{
				// The light goes off first, while exceptions are still reported. Then
				// IgnoreSgsExceptions is raised, so a failing write no longer forces the state to
				// Unknown.
				SetFinderLightSource(false, null);
				
				this.IgnoreSgsExceptions = true;
				
				NotifyBeforeDisconnect();
				
				this.WriteCommand(new Command(Protocol.Disconnect), TIMOUT_COMMAND_MS);
			}
			catch (Exception exception)
			{
				// Failures are only logged, so Close always continues.
				Console.WriteLine("Cannot disconnect device: " + exception.Message);
			}
		}

			/// <summary>
			/// Starts an acquisition and returns the channel byte the device reports. The 6-byte
			/// argument holds the average (two bytes), the device timeout (two bytes), the channel
			/// and the trigger mode; with a TimeoutMs of 3000 the device timeout is 2500.
			/// </summary>
			internal ChannelType AcquireSpectrum(Config config, ChannelType channel, IdleTaskHandler idle_task = null)
		{
			Command cmd = new Command(Protocol.AcquireSpectrum);
			
			byte[] cmd_args = BitConverter.GetBytes(config.Average);
			cmd_args = cmd_args.Concat(BitConverter.GetBytes((ushort) (config.TimeoutMs - TRANSFER_TIMEOUT_OVERHEAD))).ToArray();
			cmd_args = cmd_args.Concat(new byte[] { (byte) channel }).ToArray();
			cmd_args = cmd_args.Concat(new byte[] { (byte) config.TriggerMode }).ToArray();				
			cmd.ByteArrayValue = cmd_args;
			
			// The host wait uses CurrentConfig rather than the config argument; with oscillation
			// factor 4 and 3000 ms it waits 12000 ms.
			int acquisition_timeout_ms = CurrentConfig.TimeoutMs;
			
			if (oscillation_mode > 0)
			{
				acquisition_timeout_ms *= oscillation_mode;
			}
				
			Response response = WriteCommand(cmd, acquisition_timeout_ms, idle_task);			
			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot acquire spectrum."), this);
			}
			
			return (ChannelType) response.ByteValue;
		}
		
		internal IntensityReadData ReadIntensity(ChannelType channel, IdleTaskHandler idle_task = null)
		{
			Command cmd = new Command(Protocol.ReadIntensity);
			cmd.ByteValue = (byte) channel;

			// Called after AcquireSpectrum in ReadSpectrum, for the same channel.
			Response response = WriteCommand(cmd, TIMOUT_COMMAND_MS, idle_task);
			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot read intensity."), this);
			}
			
			return (IntensityReadData) TransferStruct.FromBuffer(response.TransferStructValue, typeof(IntensityReadData));
		}

		internal override Config ReadConfig(bool throw_if_invalid)
		{
			serial_interface.Purge();

			Config config = new Config(this);

			// Copy infos that could not be stored on the device
			config.AutoTimeout = CurrentConfig.AutoTimeout;
			config.TimeoutMs = CurrentConfig.TimeoutMs;	
			config.Name = ReadDeviceName();

			if (lookup_tables.Count == 0)
				config.LambdaCenter = 65535.0;

			if (!config.IsValid && throw_if_invalid)
			{
				throw new SgsException(Catalog.GetString("Device configuration is invalid."), this);
			}

			// A configuration is marked initialized even when invalid, as long as throw_if_invalid
			// is false.
			config.IsInitialized = true;

			return config;
		}
		
		internal override void WriteConfig(Config config)
		{
			// Go immediately to idle mode.
			SetState(State.Idle);

			// Only the device name is written; other Config fields stay on the host.
			WriteDeviceName(config.Name);
		}

		public override void WriteEEPROM()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Stored for the next ReadAdcValues call; no command is sent.
		/// </summary>
		public override void SetAdcCount(byte[] key, ushort samples)
		{
			adc_single_samples = samples;
		}
		
		public override ushort[] ReadAdcValues(byte[] key)
		{
			SetMaintenanceMode(key);
				
			Command cmd = new Command(Protocol.ReadAdcValues);
			
			// The payload is a leading byte 0x01 followed by the sample count as two bytes, three
			// in total, as the template declares.
			byte[] arg = new byte[] { 0x01 };
			arg = arg.Concat(BitConverter.GetBytes(adc_single_samples)).ToArray();
			cmd.ByteArrayValue = arg;

			Response response = this.WriteCommand(cmd, TIMOUT_COMMAND_MS);
			return response.UInt16ArrayValue;
		}
		
		protected ChannelType GetDefaultChannel()
		{
			// An unset variable means index 0, which is Channel1. int.Parse throws on non-numeric
			// text, a negative index throws on the array access, and 8 or more falls back to
			// Channel1. Indices 4 to 7 are valid but fail the ACTIVE_CHANNELS check; 3 yields
			// Channel2 with ReverseScan.
			string ch = Environment.GetEnvironmentVariable("HCL_SGSNT_DEFAULT_ACQUISITION_CHANNEL");
			if (ch == null)
				ch = "0";
			
			ChannelType channel = ChannelType.Channel1;
			int channelnumber = int.Parse(ch);
			if (channelnumber < ALL_CHANNELS.Length)
				channel = ALL_CHANNELS[channelnumber];
			
			if (!ACTIVE_CHANNELS.Contains(channel))
				throw new Exception(string.Format(Catalog.GetString("Nnnel '{0}' not supported by hardware."), channel));

			return channel;
		}
		
		/// <summary>
		/// Resamples onto a grid bounded by the first and last LUT wavelengths paired with data.
		/// The start is moved up by one and truncated, so 1350.4 to 2549.8 gives 1351 to 2549.
		/// </summary>
		protected void ConvertSpectrumLambdaExtendedRange(IntensityReadData read_data, LUT lut, out double[] lambdas, out double[] intensities)
		{
			DataSet spectrum = new DataSet(lut.Data.Take(read_data.Intensities.Length), read_data.Intensities);

			// Determine the start and the end of the wavelength axis.
			int start_lambda = (int) (spectrum.X.First() + 1.0);
			int end_lambda = (int) spectrum.X.Last();
			
			DataSet result_spectrum = GetRangeOfRawIntensities(start_lambda, end_lambda, lut.Increment, spectrum);
			
			// Copy the values into the output arrays.
			lambdas = result_spectrum.X.ToArray();
			intensities = result_spectrum.Y.ToArray();
		}
		
		protected void ConvertSpectrumLambda(IntensityReadData read_data, LUT lut, out double[] lambdas, out double[] intensities)
		{
			DataSet spectrum = new DataSet(lut.Data.Take(read_data.Intensities.Length), read_data.Intensities);
			
			// Grid bounds are the LUT limits widened by ExtensionRange and rounded with
			// round-half-to-even; limits 1350 and 2550 with extension 10 give 1340 to 2560.
			int start_lambda = (int) Math.Round(lut.MinWavelength - lut.ExtensionRange);
			int end_lambda = (int) Math.Round(lut.MaxWavelength + lut.ExtensionRange);
			
			DataSet result_spectrum = GetRangeOfRawIntensities(start_lambda, end_lambda, lut.Increment, spectrum);
			
			lambdas = result_spectrum.X.ToArray();
			intensities = result_spectrum.Y.ToArray();
		}
		
		/// <summary>
		/// Builds an evenly spaced grid and sets each point to the mean of the raw samples within
		/// 2.5 on either side, scaled by INTENSITY_SCALE_FACTOR.
		/// </summary>
		protected DataSet GetRangeOfRawIntensities(double start_lambda, double end_lambda, double lambda_step, DataSet raw_intensities)
		{
			// Define the output data set.
			
			double epsilon = 0.001;
			
			List<double> lambdas = new System.Collections.Generic.List<double>();
			// lambda_step must be positive for the loop to end. The 0.001 tolerance keeps the end
			// point despite accumulated floating-point error; from 1340 to 2560 in steps of 2 this
			// gives 611 points.
			for (double l = start_lambda; l < end_lambda + epsilon; l += lambda_step)
			{
				lambdas.Add(l);
			}
			
			DataSet result_spectrum = new DataSet(lambdas, 0.0);
				
			// Collect all raw intensity values that fall into the current wavelength window.
			
			try
			{
				for (int i = 0; i < result_spectrum.Count; i++)
				{
					double lambda = result_spectrum.X[i];

					// Windows are 5 wide regardless of step, so with a step below 5 neighbouring
					// points share samples. Samples at 1338.0, 1340.5 and 1342.4 all fall inside
					// the window (1337.5, 1342.5) of point 1340. A point with no sample in its
					// window makes Average throw InvalidOperationException, which is wrapped
					// below.
					result_spectrum.Y[i] = (raw_intensities.AsEnumerable().Where(v => v.Item1 > lambda - 2.5 && v.Item1 < lambda + 2.5).Average(v => v.Item2) * INTENSITY_SCALE_FACTOR);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("ConvertSpectrumLambda: Intensities cannot be filled: " + ex.Message, ex);
			}
				
			return result_spectrum;
		}

		protected void ConvertSpectrumLambdaRaw(IntensityReadData read_data, LUT lut, out double[] lambdas, out double[] intensities)
		{
			var original_lambdas   = new DataSet(lut.Data.Take(read_data.Intensities.Length), read_data.Intensities);
			// Keeps the LUT wavelengths inside the extended range, bounds included, without
			// resampling, so the axis is irregular and its length depends on the table.
			var lambdas_and_counts = original_lambdas.AsEnumerable().Where(v => v.Item1 >= lut.MinWavelength-lut.ExtensionRange &&
			                                                                    v.Item1 <= lut.MaxWavelength+lut.ExtensionRange).ToList();

			lambdas     = lambdas_and_counts.Select(l => l.Item1)                          .ToArray();
			intensities = lambdas_and_counts.Select(l => l.Item2 * INTENSITY_SCALE_FACTOR) .ToArray();
		}
		
		protected void ConvertSpectrumIndex(IntensityReadData read_data, out double[] lambdas, out double[] intensities)
		{
			// The axis is the sample index, 0 to n-1.
			lambdas     = Enumerable.Range(0, read_data.Intensities.Length)                                        .Select(x => (double)x).ToArray();
			intensities = read_data.Intensities                                                                    .Select(d => d * INTENSITY_SCALE_FACTOR).ToArray(); 
		}

		/// <summary>
		/// Acquires one spectrum on the active channel and converts it. Without a cached LUT for
		/// that channel, KeyNotFoundException is thrown before anything is sent.
		/// </summary>
		protected virtual void ReadSpectrum(out double[] lambdas, out double[] intensities, out uint[] add_data, 
		                                    out LUT lut, out ushort average, IdleTaskHandler idle_task)
		{
			if (!this.lookup_tables.ContainsKey(this.active_channel))
			{
				throw new KeyNotFoundException(string.Format(Catalog.GetString("Cannot find Lookup Table for acquisition channel {0}."), this.active_channel));
			}

			lut = this.lookup_tables[this.active_channel];

			AcquireSpectrum(this.CurrentConfig, this.active_channel, idle_task);
			IntensityReadData read_data = ReadIntensity(this.active_channel, idle_task);
			ReadSpectrumData(read_data, lut, out lambdas, out intensities, out add_data, out average);
		}
		
		protected void ReadSpectrumData(IntensityReadData read_data, LUT lut,
		                                out double[] lambdas, out double[] intensities, out uint[] add_data, out ushort average)
		{
			// Selection order: a nonzero oscillation mode always gives an index axis; otherwise
			// raw wavelengths win over extended mode, which wins over the normal resampled axis.
			if (this.oscillation_mode == 0)
			{
				if (this.use_raw_wavelengths)
				{
					ConvertSpectrumLambdaRaw(read_data, lut, out lambdas, out intensities);
				}
				else if (this.IsExtendedSpectrumMode)
				{
					// The extended flag is cleared when used, so SetExtendedSpectrumMode affects
					// only the next spectrum; while raw wavelengths are on, the flag stays set.
					this.IsExtendedSpectrumMode = false;
					ConvertSpectrumLambdaExtendedRange(read_data, lut, out lambdas, out intensities);
				}
				else
				{
					ConvertSpectrumLambda(read_data, lut, out lambdas, out intensities);
				}
			}
			else
			{
				ConvertSpectrumIndex(read_data, out lambdas, out intensities);
			}

			average = read_data.Average;
			// Extra values are packed as integers: frequency times 1e6, temperature and dark
			// intensity times 100, then the channel mask. A temperature of 23.456 becomes 2346.
			add_data = new uint[] { (uint) Math.Round(read_data.MemsFrequency * 1e6), (uint) Math.Round(read_data.Temperature * 100), (uint) Math.Round(read_data.DarkIntensity * 100), read_data.AcquisitionChannelMask };

			double frequency = read_data.MemsFrequency;
			int samples = LUT_LENGTH;
			// With a frequency of 0.5 the rate is 2800 × 0.5 × 2 = 2800.
			double acquisition_rate = samples * frequency * 2; // Acquisitions per second. Account for bidirectional scanning (x2).

			// frequency
			lock (this)
			{
				// These fields are shared with other threads, so they are updated under
				// lock(this), the same lock SetFinderLightSource and DoRunTimed take.
				this.LastTemperature	= read_data.Temperature;
				this.acquisition_info	= new AcquisitionInfo(frequency, samples, acquisition_rate);

				// NaN or infinite frequencies are not added to the time series, which is keyed by
				// seconds since creation_time.
				if (!double.IsInfinity(frequency) && !double.IsNaN(frequency))
				{
					TimeSpan time_diff = DateTime.Now - this.creation_time;
					this.frequency.Add(time_diff.TotalSeconds, frequency);
				}
				this.state_changed = true;
			}
		}

		public override void StartSingle(bool auto_finder_light)
		{
			// The flag is boxed and unpacked by DoRunSingle on the new thread; the caller does not
			// wait for the result.
			Thread thread = new Thread(this.DoRunSingle);
			thread.Start(auto_finder_light);
		}

		public override Spectrum Single(bool auto_finder_light, IdleTaskHandler idle_task)
		{
			try
			{
				// The stopwatch times only the device read; the result is appended to the comment
				// when HCL_LOG_ACQUISITION_PERIOD is 1.
				System.Diagnostics.Stopwatch info_stopwatch = new System.Diagnostics.Stopwatch();

				Spectrum spectrum = null;
				ushort	 average = this.CurrentConfig.Average;
				State state = GetState();

				switch (state)
				{
					// While streaming, the latest published spectrum is copied instead of starting
					// an acquisition, polling every 50 ms until one exists; average then keeps the
					// configured value.
					case State.Continuous:
					case State.Stream:
					case State.QuickStream:
						while (spectrum == null)
						{
							lock (this.current_spectrum_mutex)
							{
								if (this.current_spectrum != null) spectrum = new Spectrum(this.current_spectrum);
							}
							Thread.Sleep(50);
						}
						break;

					default:
						// The finder light is switched on only when the device has a finder and
						// auto_finder_light is set; it is switched off again after the spectrum is
						// built.
						if (this.is_finder & auto_finder_light)
						{
							SetFinderLightSource(true, idle_task);
						}
						// SetState can refuse the transition, in which case nothing is read.
						if (!SetState(State.Single))
						{
							throw new Exception(Catalog.GetString("Device is not ready."));
						}
						info_stopwatch.Start();
						ReadSpectrum(out double[] lambdas, out double[] intensities, out uint[] add_data, out LUT lut, out average, idle_task);
						info_stopwatch.Stop();
						SetState(State.Idle);

						// A spectrum with fewer than two points or mismatched arrays is reported
						// through ExceptionHandler and null is returned; the state is already back
						// at Idle.
						if (lambdas.Length < 2 || lambdas.Length != intensities.Length)
						{
							Console.WriteLine("Read spectrum is not valid");
							ExceptionHandler(Catalog.GetString("Read spectrum is invalid."), null);
							return null;
						}

						// A single acquisition always carries number 1.
						this.SpectrumCount = 1;

						WavelengthLimits wavelength_limits = new WavelengthLimits(lut.MinWavelength, lut.MaxWavelength);

						spectrum = new Spectrum(new DataSet(lambdas, intensities), wavelength_limits);
						spectrum.AddData = add_data;

						if (this.is_finder & auto_finder_light)
						{
							SetFinderLightSource(false, idle_task);
						}
						break;
				}

				DateTime now = DateTime.Now;

				spectrum.Serial							= this.info.SerialNumber;
				spectrum.FirmwareVersion				= this.FirmwareVersion;
				spectrum.FirmwareRevision				= this.FirmwareRevision;
				spectrum.LutTimestamp					= LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
				spectrum.SpectralResolution				= this.HardwareProperties.SpectralResolution;
				spectrum.AverageCount					= average;
				spectrum.SpectrumType					= SpectrumType.Single;
				if (this.IsFinder)
				{
					spectrum.ProbeType					= GetFinderProbeType();
				}
				spectrum.Timestamp						= now;
				// The id combines a 1_ prefix, the local timestamp and the serial number.
				spectrum.Id								= "1_" + now.ToString("yyyy-MM-dd_HH-mm-ss_") + this.info.SerialNumber;
				spectrum.Label							= now.ToString() + " " + this.CurrentConfig.Name;
				spectrum.DefaultLabel					= true;
				spectrum.Comment						= this.CurrentConfig.DefaultComment;
				spectrum.IsFromFile						= false;
				spectrum.Number							= (long) this.SpectrumCount;
	            spectrum.LimitBandwidth					= this.LimitBandwith;
				spectrum.HardwareInfo					= this.FinderVersion.ToArray();

				if (this.CurrentConfig.HasAdcCorrection)
				{
					spectrum.AdcCorrection = this.CurrentConfig.AdcCorrection;
				}

				if (Environment.GetEnvironmentVariable("HCL_LOG_ACQUISITION_PERIOD") == "1")
				{
					spectrum.Comment += "Spectrum acquisition period: " + info_stopwatch.Elapsed.ToString();
				}

				// Listeners get a clone, so their changes do not affect the returned spectrum.
				if (this.StateNotification)
				{
					this.NewSingleNotify(spectrum.Clone());
				}

				return spectrum;
			}
			catch (Exception exception)
			{
				// For invalid spectra the state returns to Idle only when internal handling is
				// disabled or SgsExceptions are ignored. ExceptionHandler sees every exception,
				// and null is returned if it does not throw.
				if (exception is InvalidSpectrumException)
				{
					if (DisableInternalExceptionHandling || this.IgnoreSgsExceptions) 
					{
						SetState(State.Idle);
					} 
				} 

				ExceptionHandler(
					Catalog.GetString("Cannot read single spectrum:") + " " + exception.Message,
					exception);
				return null;
			}
		}

		public override void StartQuickStream()
		{
			Thread thread = new Thread(this.DoRunQuick);
			thread.Start();
		}

		public override void StartStream()
		{
			// Cleared before the thread starts, so StopStream takes the StreamType branch.
			quick_stream_running = false;
			
			switch (this.CurrentConfig.StreamType)
			{
				case StreamType.Continuous:
					Thread thread1 = new Thread(this.DoRunContinuous);
					thread1.Start();
					break;

				case StreamType.Timed:
					Thread thread2 = new Thread(this.DoRunTimed);
					thread2.Start();
					break;

				default:
					throw new Exception("Unknown StreamType");
			}
		}

		public override void StopStream()
		{
			// Quick and timed streams are both stopped by requesting IdleRequest; the stream loops
			// poll GetState and exit once it leaves their streaming state.
			if (quick_stream_running)
			{
				SetState(State.IdleRequest);
				return;
			}
			
			switch (this.CurrentConfig.StreamType)
			{
				case StreamType.Continuous:
					throw new NotImplementedException();

				case StreamType.Timed:
					SetState(State.IdleRequest);
					break;

				default:
					throw new Exception("Unknown StreamType");
			}
		}

		/// <summary>
		/// The table is stamped with the active channel before it is written, then cached under
		/// that channel so later spectra use it without a reread.
		/// </summary>
		public override void WriteLut(byte[] key, LUT lut)
		{
			/* Write the LUT to the Channel that is currently used for acquisition.*/
			lut.AcquisitionChannelMask = (byte)this.active_channel;
			WriteLookupTable(key, new LutWriteData(lut));

			// Update the current lut list.
			this.lookup_tables[(ChannelType) lut.AcquisitionChannelMask] = lut;
		}

		public override void WriteSerialNumber(byte[] key, string serial)
		{
			Console.WriteLine("Saving serial number \"{0}\".", serial);

			this.SetMaintenanceMode(key);

			Command cmd = new Command(Protocol.WriteSerialNumber);
			cmd.StringValue = serial;

			if (this.WriteCommand(cmd, TIMOUT_MSA_MS) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write serial number."), this);
			}
		}

		public override string ReadSerialNumber()
		{
			Command cmd = new Command(Protocol.ReadSerialNumber);
			Response response = this.WriteCommand(cmd, TIMOUT_COMMAND_MS);

			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write serial number."), this);
			}
			
			return response.StringValue;
		}
		
		public override byte[] ReadStepperMotorParameters()
		{
			// Returns eight zero bytes without querying the device.
			return new byte[8];
		}

		public override void WriteHardwareVersion(byte[] key, byte major, byte minor)
		{
			this.SetMaintenanceMode(key);

			Command cmd = new Command(Protocol.WriteHardwareVersion);

			// The buffer size comes from the template's payload length, two bytes here: major,
			// then minor.
			byte[] buffer = new byte[cmd.PayloadLength];
			buffer[0] = major;
			buffer[1] = minor;

			cmd.ByteArrayValue = buffer;

			if (this.WriteCommand(cmd, TIMOUT_COMMAND_MS) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write hardware version."), this);
			}
		}

		public override void WriteTemperatureControlInfo(byte[] key, byte version, byte control_value, double target_temperature)
		{
			// Only finder devices support this command.
			if (!this.IsFinder)
			{
				throw new NotSupportedException(Catalog.GetString("Not supported by the hardware."));
			}

			this.SetMaintenanceMode(key);

			TcrtlInfoData data = new TcrtlInfoData(version, control_value, target_temperature);

			Command cmd = new Command(Protocol.WriteTemperatureControlInfo);
			cmd.TransferStructValue = TransferStruct.GetBytes(data);

			if (this.WriteCommand(cmd, TIMOUT_COMMAND_MS) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write temperature control value."), this);
			}
		}

		public override void ReadTemperatureControlInfo(out byte version, out byte control_value, out double target_temperature)
		{
			if (!this.IsFinder)
			{
				throw new NotSupportedException(Catalog.GetString("Not supported by the hardware."));
			}

			// With throw_on_error false the reply arrives even on a device error, so the errno is
			// checked explicitly with a specific message.
			Response response = this.WriteCommand(new Command(Protocol.ReadTemperatureControlInfo), current_config.TimeoutMs, null, false);

			Protocol.CheckErrnoIsSuccessOrThrowEx(true, response.HeaderErrno, Catalog.GetString("Cannot read temperature control info."), this);
			TcrtlInfoData data = (TcrtlInfoData) TransferStruct.FromBuffer(response.TransferStructValue, typeof(TcrtlInfoData));
			
			version = data.Version;
			control_value = data.ControlValue;
			// The temperature is sent in hundredths: 3550 becomes 35.5.
			target_temperature = data.TargetTemperature / 100.0;
		}

		public override string ReadSystemLog(byte[] key)
		{
			this.SetMaintenanceMode(key);

			Command cmd = new Command(Protocol.ReadSystemLog);
			Response response = this.WriteCommand(cmd, TimeoutLongCommandMs);

			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot read spectrometer system log."), this);
			}
			
			return response.StringValue;
		}

		public override void WriteUsbProductId(byte[] key, ushort pid)
		{
			this.SetMaintenanceMode(key);

			Command cmd = new Command(Protocol.WriteUsbPid);
			cmd.UInt16Value = pid;

			if (this.WriteCommand(cmd, TIMOUT_COMMAND_MS) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write USB PID."), this);
			}
		}
		
		public override void WriteHardwareProperties(byte[] key, HardwareProperties device_properties)
		{
			this.SetMaintenanceMode(key);
			
			HwPropertyData data = new HwPropertyData(device_properties);
			
			Command cmd = new Command(Protocol.WriteHardwareProperties);
			cmd.TransferStructValue = TransferStruct.GetBytes(data);
			
			if (this.WriteCommand(cmd, TIMOUT_COMMAND_MS) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write hardware properties."), this);
			}
		}

		internal void ReadHardwareProperties()
		{
			Command cmd = new Command(Protocol.ReadHardwareProperties);
			Response response = this.WriteCommand(cmd, TIMOUT_COMMAND_MS);
			
			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot read hardware properties."), this);
			}

			// A one-byte payload of 0 means no stored properties, and any other single byte is an
			// error. Longer payloads are parsed with the fixed layout below and need at least 36
			// bytes.
			byte[] byte_array = response.PayloadData;

			if (byte_array.Length == 1)
			{
				if (byte_array[0] == 0) 
				// Set a warning notification if there is no device configuration
				{
					this.NotifyWarning(
						Catalog.GetString("Hardware properties are invalid or not set."));
					 
					this.HardwareProperties.SetInvalid();
					return;
				} 
				
				throw new SgsException (Catalog.GetString ("Invalid device response."), this);
			}
			else
			{
				byte c1 = byte_array[0];
				byte c2 = byte_array[1];
				
				// 0xFF in the first byte leaves the type unchanged; otherwise both bytes are read
				// as characters.
				if (c1 != 0xFF)
				{
					this.HardwareProperties.Type = String.Format("{0}{1}", (char) c1, (char) c2);
				}
				
				// Angles, resolution, drift and wavelengths are stored in tenths and temperatures
				// as signed hundredths. A raw 13500 at offset 24 gives a minimum wavelength of
				// 1350.0.
				this.HardwareProperties.GridConstant = BitConverter.ToUInt16(byte_array, 2);
				this.HardwareProperties.IncidenceAngle = BitConverter.ToUInt16(byte_array, 4)/10.0;
				this.HardwareProperties.DiffractionAngle = BitConverter.ToUInt16(byte_array, 6)/10.0;

				this.HardwareProperties.MinTemperature = BitConverter.ToInt16(byte_array, 8)/100.0;		
				this.HardwareProperties.MaxTemperature = BitConverter.ToInt16(byte_array, 10)/100.0;
				this.HardwareProperties.SpectralResolution = BitConverter.ToUInt16(byte_array, 12) / 10.0;
				this.HardwareProperties.WavelengthDrift = BitConverter.ToUInt16(byte_array, 14) / 10.0;
				
				this.HardwareProperties.Sensitivity = BitConverter.ToUInt32(byte_array, 16);
				this.HardwareProperties.SignalNoiseRatio = BitConverter.ToUInt16(byte_array, 20);
				this.HardwareProperties.DynamicRange = BitConverter.ToUInt16(byte_array, 22);
				
				this.HardwareProperties.MinWavelength = BitConverter.ToUInt16(byte_array, 24)/10.0;
				this.HardwareProperties.MaxWavelength = BitConverter.ToUInt16(byte_array, 26)/10.0;				
				this.HardwareProperties.WavelengthIncrement = BitConverter.ToUInt16(byte_array, 28)/10.0;
				this.HardwareProperties.WavelengthExtension = BitConverter.ToUInt16(byte_array, 30)/10.0;
				
				this.HardwareProperties.MinAverage = BitConverter.ToUInt16(byte_array, 32);
				this.HardwareProperties.MaxAverage = BitConverter.ToUInt16(byte_array, 34);
				
				// Later fields are optional: MEMS info needs 38 bytes and the ADC configuration id
				// needs 40, so shorter replies keep the previous values.
				if (byte_array.Length >= 38)
				{
					this.HardwareProperties.MEMSInfo = BitConverter.ToUInt16(byte_array, 36);
				}
				
				if (byte_array.Length >= 40)
				{
					this.HardwareProperties.AdcConfigurationId = BitConverter.ToUInt16(byte_array, 38);
				}

			}
			
		}

		public override void WriteMasterKey(byte[] maintenance_key, byte[] key)
		{
			this.SetMaintenanceMode(maintenance_key);

			Command cmd = new Command(Protocol.WriteKey);

			// WriteMasterKey and WriteIndividualKey share the WriteKey command and differ only in
			// the key index.
			KeyData data = new KeyData(KeyIndex.General, key);
			cmd.TransferStructValue = TransferStruct.GetBytes(data);

			if (this.WriteCommand(cmd, TIMOUT_COMMAND_MS) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write master key."), this);
			}
		}
		
		public override byte[] ReadMasterKey(byte[] challenge)
		{
			Command cmd = new Command(Protocol.ReadKey);

			// The challenge is sent with the key index, and the returned bytes are passed on
			// unchanged.
			ChallengeData data = new ChallengeData(KeyIndex.General, challenge);
			cmd.TransferStructValue = TransferStruct.GetBytes(data);

			Response response = this.WriteCommand(cmd, TIMOUT_COMMAND_MS);

			return response.ByteArrayValue;
		}

		public override void WriteIndividualKey(byte[] maintenance_key, byte[] key)
		{
			this.SetMaintenanceMode(maintenance_key);

			Command cmd = new Command(Protocol.WriteKey);

			KeyData data = new KeyData(KeyIndex.Individual, key);
			cmd.TransferStructValue = TransferStruct.GetBytes(data);

			if (this.WriteCommand(cmd, TIMOUT_COMMAND_MS) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write individual key."), this);
			}
		}
		
		public override byte[] ReadIndividualKey(byte[] challenge)
		{
			Command cmd = new Command(Protocol.ReadKey);

			ChallengeData data = new ChallengeData(KeyIndex.Individual, challenge);
			cmd.TransferStructValue = TransferStruct.GetBytes(data);

			Response response = this.WriteCommand(cmd, TIMOUT_COMMAND_MS);

			return response.ByteArrayValue;
		}
		
		internal virtual bool ReadKeyIsProgrammed()
		{
			// Only a positive result is cached; while false, each call asks the device again. A
			// reply byte of 0 counts as programmed.
			if (!this.key_is_programmed)
			{
				this.key_is_programmed = (this.WriteCommand(new Command(Protocol.KeyIsProgrammed), TIMOUT_COMMAND_MS).ByteValue == 0);
			}
			return this.key_is_programmed;
		}
		
		public override bool HasKeyPad
		{
			get
			{
				return ReadKeyIsProgrammed();
			}
		}

		public override double ReadStatus()
		{
			Response response = this.WriteCommand(new Command(Protocol.ReadStatus), TIMOUT_COMMAND_MS);

			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot read status."), this);
			}

			StatusReadData data = (StatusReadData) TransferStruct.FromBuffer(response.TransferStructValue, typeof(StatusReadData));

			// The error flag is reinterpreted as a signed 16-bit value before the enum cast.
			this.sgs_firmware_status = (SGSFirmwareStatusType) (short) data.ErrorFlag;

			// The temperature arrives in hundredths; it is stored as LastTemperature and returned.
			return this.LastTemperature = data.Temperature / 100.0;
		}

		public override void WriteOemSerialNumber(string serial)
		{
			Command cmd = new Command(Protocol.WriteOemSerialNumber);
			cmd.StringValue = serial;

			if (this.WriteCommand(cmd, TIMOUT_COMMAND_MS) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write oem serial."), this);
			}
		}

		public override string ReadOemSerialNumber()
		{
			Command cmd = new Command(Protocol.ReadOemSerialNumber);
			Response response = this.WriteCommand(cmd, current_config.TimeoutMs);

			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot read oem serial."), this);
			}

			// Surrounding whitespace is trimmed from the stored string.
			return response.StringValue.Trim();
		}

		internal override void WriteDeviceName(string name)
		{
			Console.WriteLine("Saving device name \"{0}\".", name);
			
			Command cmd = new Command(Protocol.WriteDeviceName);
			cmd.StringValue = name;

			if (this.WriteCommand(cmd, TIMOUT_COMMAND_MS) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write device name."), this);
			}
		}

		internal override string ReadDeviceName()
		{
			Command cmd = new Command(Protocol.ReadDeviceName);
			Response response = this.WriteCommand(cmd, current_config.TimeoutMs);

			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot read device name."), this);
			}
			
			string name = response.StringValue;

			// Null or empty names are returned as they are, before the whitespace check below.
			if (String.IsNullOrEmpty(name))
				return name;

			Console.WriteLine("Read device name: \"{0}\"", name);
			
			// Info says: The serial number can be read, but not changed.
			// So we use this to ensure we return the serial number if an empty
			// device name is stored.
			if (name.Trim().Length == 0) 
			{
				return this.Info.SerialNumber;
			}
			
			return name.Trim();
		}

		public override int ReadAcquisitionOffset()
		{
			// Always 0 for this device.
			return 0;
		}

		public override string ReadVersionString()
		{
			Command cmd = new Command(Protocol.ReadVersionString);
			Response response = this.WriteCommand(cmd, TIMOUT_COMMAND_MS);

			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot read version."), this);
			}
			
			return response.StringValue;

		}
		
		public override uint ReadCpuFrequency()
		{
			Command cmd = new Command(Protocol.ReadCpuFrequency);
			Response response = this.WriteCommand(cmd, TIMOUT_COMMAND_MS);

			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot start bootloader."), this);
			}
			
			// The payload is decoded directly as a uint rather than through TransferStructValue.
			return (uint) TransferStruct.FromBuffer(response.PayloadData, typeof(uint));
		}
		#endregion Intern methods

		#region Thread run methods

		/// <summary>
		/// Runs a timed stream. Each pass acquires, publishes and queues a spectrum, then waits for
		/// the next multiple of TimedSpan seconds from the start. It ends after TimedCount spectra
		/// or when the state leaves Stream.
		/// </summary>
		void DoRunTimed()
		{
			try
			{
				// A running quick stream is stopped first, waiting up to five timeouts for Idle,
				// and StartStream is called again on a fresh thread.
				if (GetState() == State.QuickStream)
				{
					StopStream();
					WaitForIdle(5 * this.CurrentConfig.TimeoutMs);
					StartStream();
					return;
				}

				// The lamp follows the last known lamp selection, or is switched on when none is
				// known. SetFinderLightSource ends in Idle, which is why Stream is set afterwards.
				if (this.CurrentLightSourceState != null)
				{
					SetFinderLightSource((byte) this.CurrentLightSourceState.LampSelection != 0, null);
				}
				else
				{
					SetFinderLightSource(true, null);
				}

				if (!SetState(State.Stream))
				{
					throw new Exception(Catalog.GetString("Device is not ready."));
				}

				DateTime start_time = DateTime.Now;
				this.SpectrumCount = 0;

				// A TimedCount of 0 means no limit.
				while (GetState() == State.Stream && (this.current_config.TimedCount == 0 || this.SpectrumCount < this.CurrentConfig.TimedCount))
				{
					try
					{
						Spectrum spectrum = ReadStreamSpectrum();
						
						if (this.IsFinder)
						{
							spectrum.ProbeType					= GetFinderProbeType();
						}
						spectrum.Id 							= "5_stream" + this.info.SerialNumber;
						spectrum.Label 							= Enum.GetName(typeof(State), State.Stream) + " " + this.CurrentConfig.Name;
						spectrum.DefaultLabel 					= true;
						spectrum.Comment						= this.CurrentConfig.DefaultComment;
						spectrum.IsFromFile						= false;
						// The count is incremented before use, so timed spectra are numbered from
						// 1.
						spectrum.Number							= (long) ++this.SpectrumCount;
						spectrum.LimitBandwidth					= this.LimitBandwith;
						spectrum.HardwareInfo					= this.FinderVersion.ToArray();
						
						if (this.CurrentConfig.HasAdcCorrection)
						{
							spectrum.AdcCorrection = this.CurrentConfig.AdcCorrection;
						}
						
						if (this.StateNotification)
						{
							this.NewStreamNotify(spectrum.Clone());
						}

						// Each spectrum is queued and also published as current_spectrum under its
						// mutex for Single callers.
						this.spectrum_queue.Enqueue(spectrum);

						lock (this.current_spectrum_mutex)
						{
							this.current_spectrum = spectrum;
						}
					}
					catch (Exception exception)
					{
						if (exception is InvalidSpectrumException)
						{
							if (DisableInternalExceptionHandling || IgnoreSgsExceptions) 
							{
								SetState(State.Idle);
							} 
						}

						ExceptionHandler(Catalog.GetString("Cannot read in timed mode:") + " " + exception.Message, exception);
						// Any error ends the stream loop; the cleanup below still runs.
						break;
					}

					ulong new_pos;
					// last_frac_pos restarts at 0 for each wait, so the wait ends when the
					// position within the period wraps around.
					ulong last_frac_pos = 0;
					ulong timed_span_ms = this.CurrentConfig.TimedSpan * 1000;
					bool lamp_on = true;

					while (GetState() == State.Stream)
					{
						// A TimedSpan of 0 means back-to-back acquisitions; the check also keeps
						// the modulo below from dividing by zero.
						if (this.CurrentConfig.TimedSpan == 0) 
						{
							break;
						}
							
						TimeSpan time_diff = DateTime.Now - start_time;
						// With a 10 s span, an elapsed 19950 ms gives position 9950. At 20010 ms
						// the position is 10, smaller than before, so the next acquisition starts.
						new_pos = (ulong) time_diff.TotalMilliseconds % timed_span_ms;

						if (new_pos < last_frac_pos) 
						{
							break;
						}
							
						last_frac_pos = new_pos;
						
						if (this.CurrentConfig.TimedCount != 0 && this.SpectrumCount >= this.CurrentConfig.TimedCount) 
						{
							break;
						}
							
						// disable light source during waiting
						// but only if waiting time greater than finder startup time
						if (this.IsFinder & lamp_on && (timed_span_ms - new_pos) > 3500)
						{
							Console.WriteLine("Next acquisition in {0} ms.", timed_span_ms - new_pos);
							// The lamp call is wrapped in Idle and Stream because
							// SetFinderLightSource returns in Idle, which would end the loops that
							// test for Stream.
							lock (this)
							{
								SetState(State.Idle);
								SetFinderLightSource(false, null);
								SetState(State.Stream);
							}
							lamp_on = false;
						}
						
						Thread.Sleep(50);
					}
					
					// The lamp is switched back on only if another spectrum will be taken, so its
					// LightSourceDelay passes before the next acquisition.
					if (!lamp_on && GetState() == State.Stream)
					{
						if (this.SpectrumCount < this.CurrentConfig.TimedCount || this.CurrentConfig.TimedCount == 0)
						{
							lock (this)
							{
								SetState(State.Idle);
								SetFinderLightSource(true, null);
								SetState(State.Stream);
							}
						}
					}
				}

				Console.WriteLine("Queue contains still " + this.spectrum_queue.Count.ToString() + " spectra.");
				State state = GetState();

				// Unknown exits without touching the lamp; Disconnected keeps its state; any other
				// state becomes Idle before the lamp is switched off.
				switch(state)
				{
					case State.Unknown:
						return;
					
					case State.Disconnected:
						break;

					default:
						SetState(State.Idle);
						break;
				}
				
				SetFinderLightSource(false, null);
			}
			catch (Exception exception)
			{
				ExceptionHandler(Catalog.GetString("Cannot read in timed mode:") + " " + exception.Message, exception);
			}
		}
		
		/// <summary>
		/// The metadata set here is completed by DoRunTimed with id, label and number.
		/// </summary>
		protected virtual Spectrum ReadStreamSpectrum()
		{
			this.ReadSpectrum(out double[] lambdas, out double[] intensities, out uint[] add_data, out LUT lut, out ushort average, null);
			WavelengthLimits wavelenth_limits = new WavelengthLimits(lut.MinWavelength, lut.MaxWavelength);
			
			return new Spectrum(new DataSet(lambdas, intensities), wavelenth_limits)
			{
				Timestamp				= DateTime.Now, 
				Serial					= this.Info.SerialNumber, 
				FirmwareVersion			= this.FirmwareVersion, 
				LutTimestamp			= this.LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz"),
				SpectralResolution		= this.HardwareProperties.SpectralResolution, 
				AverageCount			= average, 
				SpectrumType			= SpectrumType.Stream,
				AddData					= add_data
			};
		}

		void DoRunQuick()
		{
			try
			{
				State state = GetState();
				// A running timed or continuous stream is stopped, and this method is restarted on
				// a new thread after waiting up to one timeout for Idle.
				if(state == State.Continuous || state == State.Stream)
				{
					StopStream();
					WaitForIdle(this.CurrentConfig.TimeoutMs);
					StartQuickStream();
					return;
				}

				Console.WriteLine("Write QuickStream config");
                // The configuration is copied so it can be restored after the quick stream;
                // Average and Samples are then replaced by their quick values.
                this.old_config = new Config(this.CurrentConfig);

                this.CurrentConfig.Average = this.CurrentConfig.QuickAverage;
				this.CurrentConfig.Samples = this.CurrentConfig.QuickSamples;

                // Set before WriteConfig and the state change, so from now on a StopStream call
                // from another thread requests IdleRequest.
                this.quick_stream_running = true;
                // WriteConfig sets Idle and writes the device name.
                WriteConfig(this.CurrentConfig);

				SetFinderLightSource(true, null);
				
				if (!SetState(State.QuickStream))
				{
					throw new Exception(Catalog.GetString("Device is not ready."));
				}

				while (GetState() == State.QuickStream)
				{
					try
					{
						Spectrum spectrum = this.ReadQuickStreamSpectrum();

						if (this.CurrentConfig.HasAdcCorrection)
						{
						    spectrum.AdcCorrection = this.CurrentConfig.AdcCorrection;
						}

						if (this.StateNotification)
						{
							this.NewQuickStreamNotify(spectrum.Clone());
						}

						this.spectrum_queue.Enqueue(spectrum);

						lock (this.current_spectrum_mutex)
						{
							this.current_spectrum = spectrum;
						}
					}
					catch(Exception exception)
					{
						if (exception is InvalidSpectrumException)
						{
							if (DisableInternalExceptionHandling || IgnoreSgsExceptions) 
							{
								SetState(State.Idle);
							} 
						} 

						ExceptionHandler(Catalog.GetString("Cannot read in quick-stream mode:") + " " + exception.Message, exception);
						break;
					}
				}

				Console.WriteLine("Queue contains still " + spectrum_queue.Count.ToString() + " spectra.");
				state = GetState();

				switch(state)
				{
					case State.Unknown:
						return;
					
					case State.Disconnected:
						break;

					default:
						SetState(State.Idle);
						break;
				}
				
				SetFinderLightSource(false, null);

                // The saved configuration is put back and written.
                this.CurrentConfig = this.old_config;
                this.old_config = null;
                WriteConfig(this.CurrentConfig); 
			}
			catch(Exception exception)
			{
				// On failure, the saved configuration is restored through RestoreOldConfig.
				this.RestoreOldConfig();
				ExceptionHandler(Catalog.GetString("Cannot read in quick-stream mode:") + " " + exception.ToString(), exception);
			}
		}

		/// <summary>
		/// Unlike ReadStreamSpectrum, all metadata including id and label is set here, since
		/// DoRunQuick adds only the ADC correction.
		/// </summary>
		protected virtual Spectrum ReadQuickStreamSpectrum()
		{
			this.ReadSpectrum(out double[] lambdas, out double[] intensities, out uint[] add_data, out LUT lut, out ushort average, null);
			WavelengthLimits wavelenth_limits = new WavelengthLimits(lut.MinWavelength, lut.MaxWavelength);
			
			return new Spectrum(new DataSet(lambdas, intensities), wavelenth_limits)
			{
				Timestamp				= DateTime.Now, 
				Serial					= this.Info.SerialNumber, 
				FirmwareVersion			= this.FirmwareVersion, 
				LutTimestamp			= this.LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz"),
				SpectralResolution		= this.HardwareProperties.SpectralResolution, 
				AverageCount			= average,
				SpectrumType			= SpectrumType.QuickStream,
				Id						= "5_stream" + this.info.SerialNumber,
				Label					= Enum.GetName(typeof(State), State.QuickStream) + " " + this.CurrentConfig.Name,
				DefaultLabel			= true,
				Comment					= this.CurrentConfig.DefaultComment,
				IsFromFile				= false, 
	            LimitBandwidth			= this.LimitBandwith,
				HardwareInfo			= this.FinderVersion.ToArray(),
				AddData					= add_data
			};
		}

		void DoRunSingle(object o)
		{
			// Unboxes the flag passed by StartSingle; a null spectrum is not queued.
			bool auto_finder_light = (bool) o;

			try
			{
				Spectrum spectrum = Single(auto_finder_light);
				if (spectrum != null) this.spectrum_queue.Enqueue(spectrum);
			}
			catch(Exception exception)
			{
				ExceptionHandler(Catalog.GetString("Cannot read single spectrum:") + " " + exception.Message, exception);
			}
		}

		void DoRunContinuous()
		{
			throw new NotImplementedException();
		}

		#endregion Thread run methods

		#endregion Properties

		#region Public methods

		public override void RebootToBootloader()
		{
			// Written raw, with no framing, checksum or state change, and no response is read.
			byte[] cmd_buffer = new byte[] { CMD_REBOOT_BOOTLOADER };

			Write(cmd_buffer);
		}
		#endregion Public methods
		
		#region Private methods

		#endregion Private methods

		#region Internal classes ==============================================

		/// <summary>
		/// Command templates, each giving the two command characters, the request payload type and
		/// length, and the expected response type. Methods copy a template and fill the payload, so
		/// the declared lengths must match what they build: 6 bytes for AcquireSpectrum, 3 for
		/// ReadAdcValues and TestMode.
		/// </summary>
		protected class Protocol : BaseProtocol
		{
			internal Protocol()
			{
			}

			public static readonly Command Connect = new Command(
				AddressType.DEV_ADDRESS, 'S', 'C', null, 0, null);
			
			public static readonly Command Disconnect = new Command(
				AddressType.DEV_ADDRESS, 'D', 'C', null, 0, null);
			
			public static readonly Command AcquireSpectrum = new Command(
				AddressType.DEV_ADDRESS, 'A', 'S', typeof(byte[]), 6, typeof (byte));

			public static readonly Command ReadIntensity = new Command(
				AddressType.DEV_ADDRESS, 'R', 'I', typeof(byte), 1, typeof(IntensityReadData));

			public static readonly Command SetMaintenanceMode = new Command(
				AddressType.DEV_ADDRESS, 'M', 'M', typeof(byte[]), 20, null);

			public static readonly Command ReadLookupTable = new Command(
				AddressType.DEV_ADDRESS, 'R', 'L', typeof(byte), 1, typeof(LutReadData));
			
			/// <summary>
			/// Struct payload lengths follow the marshalled size of the struct.
			/// </summary>
			public static readonly Command WriteLookupTable = new Command(
				AddressType.DEV_ADDRESS, 'L', 'W', typeof(LutWriteData), (ushort) Marshal.SizeOf(typeof(LutWriteData)), null);

			public static readonly Command ReadMsaFactor = new Command(
				AddressType.DEV_ADDRESS, 'S', 'Y', null, 0, typeof(ushort));

			public static readonly Command WriteMsaFactor = new Command(
				AddressType.DEV_ADDRESS, 'S', 'X', typeof(ushort), 2, null);

			public static readonly Command ReadFirmwareInfo = new Command(
				AddressType.DEV_ADDRESS, 'V', 'R', null, 0, typeof(FirmwareInfoReadData));

			public static readonly Command WriteSerialNumber = new Command(
				AddressType.DEV_ADDRESS, 'S', 'W', typeof(string), 8, null);
			
			public static readonly Command ReadSerialNumber = new Command(
				AddressType.DEV_ADDRESS, 'S', 'R', null, 0, typeof(string));
			
			public static readonly Command WriteDeviceName = new Command(
				AddressType.DEV_ADDRESS, 'N', 'W', typeof(string), 20, null);
			
			public static readonly Command ReadDeviceName = new Command(
				AddressType.DEV_ADDRESS, 'N', 'R', null, 0, typeof(string));
			
			public static readonly Command WriteHardwareProperties = new Command(
				AddressType.DEV_ADDRESS, 'J', 'W', typeof(HwPropertyData), (ushort) Marshal.SizeOf(typeof(HwPropertyData)), null);

			public static readonly Command ReadHardwareProperties = new Command(
				AddressType.DEV_ADDRESS, 'J', 'R', null, 0, typeof(HwPropertyData));

			public static readonly Command WriteUsbPid = new Command(
				AddressType.DEV_ADDRESS, 'P', 'I', typeof(ushort), 2, null);
			
			public static readonly Command WriteKey = new Command(
				AddressType.DEV_ADDRESS, 'K', 'W', typeof(KeyData), (ushort) Marshal.SizeOf(typeof(KeyData)), null);
			
			public static readonly Command ReadKey = new Command(
				AddressType.DEV_ADDRESS, 'K', 'R', typeof(ChallengeData), (ushort) Marshal.SizeOf(typeof(ChallengeData)), typeof(byte[]));
			
			public static readonly Command KeyIsProgrammed = new Command(
				AddressType.DEV_ADDRESS, 'K', 'P', typeof(byte), 1, typeof(byte));

			public static readonly Command ReadStatus = new Command(
				AddressType.DEV_ADDRESS, 'S', 'T', null, 0, typeof(StatusReadData));
			
			public static readonly Command ReadSystemLog = new Command(
				AddressType.DEV_ADDRESS, 'R', 'M', null, 0, typeof(string));

			public static readonly Command WriteHardwareVersion = new Command(
				AddressType.DEV_ADDRESS, 'S', 'V', typeof(byte[]), 2, null);

			public static readonly Command WriteTemperatureControlInfo = new Command(
				AddressType.DEV_ADDRESS, 'H', 'W', typeof(TcrtlInfoData), (ushort) Marshal.SizeOf(typeof(TcrtlInfoData)), null);
			
			public static readonly Command ReadTemperatureControlInfo = new Command(
				AddressType.DEV_ADDRESS, 'H', 'R', null, 0, typeof(TcrtlInfoData));
			
			public static readonly Command ReadAdcValues = new Command(
				AddressType.DEV_ADDRESS, 'A', 'V', typeof(byte[]), 3, typeof(ushort[]));
			
			public static readonly Command WriteOemSerialNumber = new Command(
				AddressType.DEV_ADDRESS, 'Q', 'W', typeof(string), 20, null);

			public static readonly Command ReadOemSerialNumber = new Command(
				AddressType.DEV_ADDRESS, 'Q', 'R', null, 0, typeof(string));
			
			public static readonly Command OscillationMode = new Command(
				AddressType.DEV_ADDRESS, 'O', 'M', typeof(ushort), 2, null);
			
			public static readonly Command TestMode = new Command(
				AddressType.DEV_ADDRESS, 'E', 'V', typeof(byte[]), 3, null);
			
			public static readonly Command DetectPeripheral = new Command(
				AddressType.DEV_ADDRESS, 'F', 'D', null, 0, typeof(PeripheralInfoReadData));
			
			public static readonly Command PeripheralSetFinderPosition = new Command(
				AddressType.DEV_ADDRESS, 'F', 'P', typeof(byte), 1, null);
			
			public static readonly Command PeripheralSetLightSource = new Command(
				AddressType.DEV_ADDRESS, 'F', 'L', typeof(byte), 1, null);

			public static readonly Command WriteFinderPcbHardwareVersion = new Command(
				AddressType.DEV_ADDRESS, 'F', 'C', typeof(HardwarePcbData), (ushort) Marshal.SizeOf(typeof(HardwarePcbData)), null);

			public static readonly Command ReadFinderStatus = new Command(
				AddressType.DEV_ADDRESS, 'F', 'T', null, 0, typeof(StatusReadData));
				
			public static readonly Command FinderButton = new Command(
				AddressType.DEV_ADDRESS, 'F', 'S', null, 0, typeof(byte));
				
			public static readonly Command FinderStatusLED = new Command(
				AddressType.DEV_ADDRESS, 'F', 'B', typeof(byte), 1, null);
				
			public static readonly Command SetFinderStatus = new Command(
				AddressType.DEV_ADDRESS, 'S', 'U', typeof(byte), 1, null);
				
			public static readonly Command ReadVersionString = new Command(
				AddressType.DEV_ADDRESS, 'R', 'V', null, 0, typeof(string));

			public static readonly Command ReadCpuFrequency = new Command(
				AddressType.DEV_ADDRESS, 'P', 'T', null, 0, typeof(uint));
		}
		
		#endregion Internal classes

		/// <summary>
		/// Set by SetExtendedSpectrumMode and cleared when ReadSpectrumData uses it.
		/// </summary>
		protected bool IsExtendedSpectrumMode { get; set; }

		#region Temperature stabilization
		#endregion  Temperature stabilization

		/// <summary>
		/// Does nothing here; Open calls it on programmed devices after periphery setup, and
		/// derived devices can override it.
		/// </summary>
		public virtual void InitHeaters()
		{
		}

		#region Periphery
		protected virtual void InitPeriphery()
		{
			// A detected peripheral marks the device as a finder, homes it to position 0 and
			// switches its lamp off. NoSuchDevice leaves is_finder false; other errors propagate
			// to Open.
			var res = ReadPeripheralInfo();
			if(res != null)
			{
				this.is_finder = true;
				this.FinderVersion = new FinderVersion (res.Value.VersionBytes);
				SetFinderPosition(0, null, false);
				SetFinderLightSource(false, null);
			}
			else
				this.is_finder = false;
		}

		public override void SetFinderLightSource(bool state, IdleTaskHandler idle_task)
		{
			// Returns quietly when there is no finder or the link state is Unknown.
			if(!this.IsFinder || GetState() == State.Unknown)
				return;

			Command cmd = new Command(Protocol.PeripheralSetLightSource);
			cmd.ByteValue = (state == true ? (byte) 1 : (byte) 0);

			// Waiting is one of the states for which WriteCommand does not switch to TxD, so the
			// state stays Waiting during the command.
			SetState(State.Waiting);

			if(this.WriteCommand (cmd, TimeoutLongCommandMs, idle_task) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot set light source."), this);
			}

			this.FinderLightSourceState = state;
			lock (this)
			{
				this.state_changed = true;
			}
			// The idle task runs once after the command, before the settling delay.
			if(idle_task != null)
				idle_task();

			// Only switching on waits LightSourceDelay.
			if(state)
				Thread.Sleep((int) LightSourceDelay);	// wait till spectra are stable
			this.FinderLightSourceState = state;
			// read state to cache it
			ReadLightSourceState();

			// Always ends in Idle, whatever state the caller was in; the stream loops restore
			// their own state.
			SetState (State.Idle);
		}

		public override void SetFinderPosition(int position, IdleTaskHandler idle_task, bool no_wait = false)
		{
			if(!this.IsFinder)
				return;

			Command cmd = new Command(Protocol.PeripheralSetFinderPosition);
			cmd.ByteValue = (byte) position;

			// FinderPosition holds Int32.MaxValue-1 from here until the move is confirmed, and
			// state_changed lets observers see the change.
			this.FinderPosition = Int32.MaxValue-1;
			lock (this)
			{
				this.state_changed = true;
			}
			
			// Position 0 gets 20 s; other positions use the fixed 5 s constant, not
			// TimeoutLongCommandMs.
			int timeout = position == 0 ? 20000 : TIMOUT_LONGCOMMAND_MS;

			if (this.WriteCommand(cmd, timeout, idle_task) == null)
			{
				throw new SgsException(Catalog.GetString("Cannot set Reference Wheel."), this);
			}

			this.FinderPosition = position;

			if(idle_task != null)
				idle_task();
		}

		public override void SetFinderFanSpeed(bool on)
		{
		}

		public override double ReadFinderTemperature()
		{
			Response response = this.WriteCommand(new Command(Protocol.ReadFinderStatus), TIMOUT_COMMAND_MS);

			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot read status."), this);
			}

			StatusReadData data = (StatusReadData) TransferStruct.FromBuffer(response.TransferStructValue, typeof(StatusReadData));

			return data.Temperature / 100.0;
		}
		
		public override byte[] ReadFinderHardwareVersion()
		{
			throw new NotSupportedException("Not supported by hardware.");
		}

		public override byte ReadDimmerParameter()
		{
			return 0;
		}
		
		public override void WriteDimmerParameter(byte[] key, byte val)
		{
		}

		public override bool FinderButtonPressed()
		{
			// Queried only when a finder is present and the device is idle, so streams are not
			// interrupted; a reply byte of 1 means pressed.
			if(!this.is_finder || !this.IsIdle)
				return false;

			Command cmd = new Command(Protocol.FinderButton);
			return (this.WriteCommand(cmd, TIMOUT_COMMAND_MS).ByteValue == 1);
		}

		public override void SwitchFinderStatusLED(bool green)
		{
			// Skips the command when the cached LED state already matches; the cache is updated
			// after sending.
			if(!this.IsFinder || this.AssumedFinderLEDState == green)
				return;

			Command cmd = new Command(Protocol.FinderStatusLED);
			cmd.ByteValue = (byte) (green == true ? 1 : 0);

			this.WriteCommand(cmd, TIMOUT_COMMAND_MS);
			this.assumed_finder_led_state = green;
		}

		protected PeripheralInfoReadData? ReadPeripheralInfo()
		{
			Command cmd = new Command(Protocol.DetectPeripheral);

			// Device errors are handled here: Success yields the data, NoSuchDevice means no
			// finder, and any other errno throws.
			Response response = this.WriteCommand(cmd, current_config.TimeoutMs, null, false);
			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot read peripheral info."), this);
			}

			if (response.HeaderErrno == Errno.Success)
			{
				return (PeripheralInfoReadData) TransferStruct.FromBuffer(response.TransferStructValue, typeof(PeripheralInfoReadData));
			}
			else if (response.HeaderErrno == Errno.NoSuchDevice)
			{
				return null;
			}
			else
			{
				throw new SgsException(Catalog.GetString("Cannot read peripheral info."), this);
			}
		}

		public override void WriteFinderPcbHardwareVersion(byte[] key, byte[] versions)
		{
			// Exactly four bytes are required: board, finder position, light source and casing.
			if (versions == null || versions.Length != 4)
			{
				throw new ArgumentException(Catalog.GetString("Invalid finder hardware version information."));
			}

			this.SetMaintenanceMode(key);

			HardwarePcbData version = default(HardwarePcbData);
			version.Board = versions[0];
			version.FinderPosition = versions[1];
			version.LightSource = versions[2];
			version.Casing = versions[3];

			Command cmd = new Command(Protocol.WriteFinderPcbHardwareVersion);
			cmd.TransferStructValue = TransferStruct.GetBytes(version);

			Response response = this.WriteCommand(cmd, TIMOUT_COMMAND_MS);

			// The peripheral info is read again so finder_version reflects the new values.
			PeripheralInfoReadData? pdata = this.ReadPeripheralInfo();
			if(pdata != null)
				this.finder_version = new FinderVersion (pdata.Value.VersionBytes);

			if (response == null)
			{
				throw new SgsException(Catalog.GetString("Cannot write Finder hardware version."), this);
			}
		}

		public override void SetFinderStatus(FinderStatusType status)
		{
			if(!this.IsFinder)
			{
				throw new NotSupportedException(Catalog.GetString("Not supported by the hardware."));
			}

			Command	cmd	= new Command(Protocol.SetFinderStatus);
			cmd.ByteValue = (byte) status;

			// The errno is checked explicitly after a non-throwing write.
			var response = this.WriteCommand(cmd, current_config.TimeoutMs, null, false);
			
			BaseProtocol.CheckErrnoIsSuccessOrThrowEx(true, response.HeaderErrno, Catalog.GetString("Operation failed."), this);
		}
			
			public override void WriteFinderOverrideHardwareVersion(byte[] key, byte[] versions)
			{
				// Sends the same command as WriteFinderPcbHardwareVersion.
				WriteFinderPcbHardwareVersion(key, versions);
			}
		#endregion Periphery
		
		#region IO API

		internal override uint Write(byte[] data)
		{
			uint bytes_written = 0;

			try
			{
				bytes_written = this.serial_interface.Write(data);
			}
			catch (Exception)
			{
				// Write errors set Unknown unless IgnoreSgsExceptions is raised, as Disconnect
				// does, and are then rethrown.
				if (!IgnoreSgsExceptions) 
				{
					SetState(State.Unknown);
				}

				throw;
			}

			return bytes_written;
		}

		internal override uint Read(out byte[] data)
		{
			uint bytes_read = 0;

			try
			{
				bytes_read = this.serial_interface.Read(out data);
			}
			catch (Exception)
			{
				// Read errors always set Unknown and rethrow; Close then skips the Disconnect
				// command.
				SetState(State.Unknown);
				throw;
			}

			return bytes_read;
		}

		internal override uint Read(out byte[] data, uint len)
		{
			uint bytes_read = 0;

			try
			{
				bytes_read = this.serial_interface.Read(out data, len);
			}
			catch (Exception)
			{
				SetState(State.Unknown);
				throw;
			}

			return bytes_read;
		}

		internal override byte[] ReadBlocking(uint len, int timeout, IdleTaskHandler idle_task = null)
		{
			byte[] data = new byte[0];

			try
			{
				data = this.serial_interface.ReadBlocking(len, timeout, idle_task);
			}
			catch (Exception)
			{
				// A failure sets Unknown, which stops SetFinderLightSource from sending and makes
				// Close skip Disconnect.
				SetState(State.Unknown);
				throw;
			}

			return data;
		}

		#endregion IO API

		#region USB interrupt transfer state sampling (Referenced by ALL functions that wait for response)

		/// <summary>
		/// Timeout for long commands. Defaults to 5000 ms and can be overridden
		/// by the HCL_SET_USB_TIMEOUT environment variable (minimum 1000 ms).
		/// </summary>
		
		protected int TimeoutLongCommandMs
		{
			get
			{
				// Computed once and cached, so a later change of the environment variable has no
				// effect; unparsable values fall back to 5000 ms.
				if (this.timeout_long_command_ms == -1)
				{
					string env_timeout = Environment.GetEnvironmentVariable("HCL_SET_USB_TIMEOUT");
					int timeout = TIMOUT_LONGCOMMAND_MS;
					
					if (!String.IsNullOrEmpty(env_timeout))
					{
						try 
						{
							timeout = int.Parse(env_timeout);
							
							if (timeout < 1000)
							{
								timeout = 1000; // prevent endless timeout
							}
						} 
						catch (Exception)
						{
							timeout = TIMOUT_LONGCOMMAND_MS;
						}
					}
					
					this.timeout_long_command_ms = timeout;
					
					Console.WriteLine("DeviceNt -> Set timeout long command to: {0}ms",
									  timeout);
				}
				
				return this.timeout_long_command_ms;
			}
		}
	}
	#endregion USB interrupt transfer state sampling
}
