/*
 * Drives one spectrometer model over a serial link. Open connects, reads the MSA factor, firmware
 * info and a lookup table for each active channel, and detects an optional peripheral with a light
 * source and reference wheel. Every exchange passes through WriteCommand, which sends a
 * checksummed command and hands off to ReadResponse for header, payload and CRC. ReadSpectrum
 * acquires raw intensities on one channel and resamples them onto a regular wavelength grid.
 * Single, DoRunTimed and DoRunQuick turn these readings into Spectrum objects and switch state and
 * peripheral light around them; the streaming loops run on their own threads and publish through
 * spectrum_queue and current_spectrum.
 */
using System;
using System.Runtime.InteropServices;
using Obrinex.SGS.SerialInterface;
using static Obrinex.SGS.Common.Spectrometer;
using Obrinex.Spectroscopy;
using System.Linq;
using Obrinex.SGS.SgsNt.Protocol;
using System.Collections.Generic;
using System.Threading;
using Obrinex.SGS.Benchtop.FinderSetup;
using Obrinex.SGS.Common;
using Obrinex.Unix;


namespace Obrinex.SGS.SgsNt
{
	public partial class Prototype: BaseDevice
	{
		/// <summary>
		/// Reported to callers through LutLength.
		/// </summary>
		public const int LUT_LENGTH = 2800;

		/// <summary>
		/// Full width of the moving-average window in ReadSpectrum, in the wavelength units of the
		/// lookup table; each output point averages raw samples lying strictly within half of it on
		/// either side.
		/// </summary>
		private const double AVERAGING_WINDOW_SIZE = 5.0;
		/// <summary>
		/// Applied after averaging, so a raw averaged value of 2500 becomes 2.5 in the returned
		/// intensities.
		/// </summary>
		private const double INTENSITY_SCALE_FACTOR = 0.001;

		/// <summary>
		/// Set only by Connect from the peripheral-connect reply; Open reads peripheral info only
		/// when it is true.
		/// </summary>
		private bool has_periphal;
		/// <summary>
		/// Cache of lookup tables keyed by channel flags. Open fills entries that are not yet
		/// present, so a reopen keeps earlier tables, and WriteLut overwrites the entry for the
		/// table it writes.
		/// </summary>
		private readonly Dictionary<BaseProtocol.ChannelType, LUT> lookup_tables = new Dictionary<BaseProtocol.ChannelType, LUT>();
		/// <summary>
		/// Three channels in forward and reverse scan direction; Open loads a lookup table for each
		/// of these six keys.
		/// </summary>
		private readonly BaseProtocol.ChannelType[] ACTIVE_CHANNELS = new BaseProtocol.ChannelType[] {
			BaseProtocol.ChannelType.Channel1,
			BaseProtocol.ChannelType.Channel2,
			BaseProtocol.ChannelType.Channel3,
			BaseProtocol.ChannelType.Channel1 | BaseProtocol.ChannelType.ReverseScan,
			BaseProtocol.ChannelType.Channel2 | BaseProtocol.ChannelType.ReverseScan,
			BaseProtocol.ChannelType.Channel3 | BaseProtocol.ChannelType.ReverseScan
		};
		/// <summary>
		/// Stays NaN until Open runs with auto_init, and ReadLookupTable passes the current value
		/// into every LUT it builds.
		/// </summary>
		private double scan_engine_msa_factor = double.NaN;

		internal Prototype(DeviceInfo info, Common.VersionInfo version) :
			base(info, version)
		{
		}


		/// <summary>
		/// Command templates for this device. Each names the address (main device or peripheral)
		/// and a two-character code; the next two arguments pair a request payload type with its
		/// byte size (null and 0 when empty) and the last gives the type the response payload is
		/// parsed as.
		/// </summary>
		protected class Protocol : BaseProtocol
		{
			internal Protocol()
			{
			}

			public static readonly BaseProtocol.Command Connect                    = new BaseProtocol.Command(BaseProtocol.AddressType.DEV_ADDRESS, 'S', 'C', null, 0, null);
			public static readonly BaseProtocol.Command Disconnect                 = new BaseProtocol.Command(BaseProtocol.AddressType.DEV_ADDRESS, 'D', 'C', null, 0, null);

			/// <summary>
			/// The 3-byte request is built in AcquireSpectrum: 2 bytes of average count followed by
			/// 1 channel byte.
			/// </summary>
			public static readonly BaseProtocol.Command AcquireSpectrum            = new BaseProtocol.Command(BaseProtocol.AddressType.DEV_ADDRESS, 'A', 'S', typeof(byte[]), 3, typeof(byte));
			public static readonly BaseProtocol.Command ReadIntensity              = new BaseProtocol.Command(BaseProtocol.AddressType.DEV_ADDRESS, 'R', 'I', typeof(byte), 1, typeof(BaseProtocol.IntensityReadData));

			public static readonly BaseProtocol.Command SetMaintenanceMode         = new BaseProtocol.Command(BaseProtocol.AddressType.DEV_ADDRESS, 'M', 'M', typeof(byte[]), 20, null);
			public static readonly BaseProtocol.Command ReadLookupTable            = new BaseProtocol.Command(BaseProtocol.AddressType.DEV_ADDRESS, 'R', 'L', typeof(byte), 1, typeof(BaseProtocol.LutReadData));
			/// <summary>
			/// The request size is taken from the marshalled size of LutWriteData, so it tracks
			/// that struct's layout.
			/// </summary>
			public static readonly BaseProtocol.Command WriteLookupTable           = new BaseProtocol.Command(BaseProtocol.AddressType.DEV_ADDRESS, 'L', 'W', typeof(BaseProtocol.LutWriteData), (ushort)Marshal.SizeOf(typeof(BaseProtocol.LutWriteData)), null);
			public static readonly BaseProtocol.Command ReadMsaFactor              = new BaseProtocol.Command(BaseProtocol.AddressType.DEV_ADDRESS, 'S', 'Y', null, 0, typeof(ushort));
			public static readonly BaseProtocol.Command WriteMsaFactor             = new BaseProtocol.Command(BaseProtocol.AddressType.DEV_ADDRESS, 'S', 'X', typeof(ushort), 2, null);
			public static readonly BaseProtocol.Command ReadFirmwareInfo           = new BaseProtocol.Command(BaseProtocol.AddressType.DEV_ADDRESS, 'V', 'R', null, 0, typeof(BaseProtocol.FirmwareInfoReadData));

			/// <summary>
			/// Peripheral commands; Connect treats a NoSuchDevice reply to PeripheralConnect as "no
			/// peripheral fitted" rather than an error.
			/// </summary>
			public static readonly BaseProtocol.Command DetectPeripheral           = new BaseProtocol.Command(BaseProtocol.AddressType.Peripheral, 'F', 'D', null, 0, typeof(BaseProtocol.PeripheralInfoReadData));
			public static readonly BaseProtocol.Command PeripheralConnect          = new BaseProtocol.Command(BaseProtocol.AddressType.Peripheral, 'S', 'C', null, 0, typeof(byte));
			public static readonly BaseProtocol.Command PeripheralSetWheelPosition = new BaseProtocol.Command(BaseProtocol.AddressType.Peripheral, 'F', 'P', typeof(byte), 1, typeof(byte));
			public static readonly BaseProtocol.Command PeripheralSetLightSource   = new BaseProtocol.Command(BaseProtocol.AddressType.Peripheral, 'F', 'L', typeof(byte), 1, typeof(byte));
		}

		public override bool FinderLightSourceState { get; protected set; }
		public override int LutLength { get { return LUT_LENGTH; } }

		/// <summary>
		/// Runs only from the Disconnected state, under opening_mutex so concurrent opens cannot
		/// both open the port. With auto_init false the device is left Idle with nothing read from
		/// it.
		/// </summary>
		public override void Open(bool auto_init)
		{
			lock (opening_mutex) {
				IgnoreSgsExceptions = false;
				try {
					if (GetState() == State.Disconnected)
					{
						serial_interface.OpenBySerialNumber(info.SerialNumber);

						// set state to idle
						SetState(State.Idle);

						if (!auto_init) return;

						// Must come before the lookup tables are read, because ReadLookupTable
						// embeds this factor into each LUT.
						scan_engine_msa_factor = ReadScanEngineMsaFactor();

						// Connect
						try {
							// One retry: on failure the device is reset and Connect is called
							// again, and a second failure propagates to the outer catch, which
							// closes the port.
							Connect();
						} catch (Exception e) {
							Console.WriteLine("Cannot connect device: {0}", e.Message);
							Console.WriteLine("Trying to reset and reopen device...");
							serial_interface.ResetDevice();
							// retry to connect after device reset
							Connect();
						}

						// read/parse firmware information
						BaseProtocol.FirmwareInfoReadData firmware_info = ReadFirmwareInfo();
						// Stored before the tables are read because ReadLookupTable builds a
						// Common.Version from FirmwareVersion; for example Major 1, Minor 4, Patch
						// 2 gives "1.4.2".
						firmware_version = $"{firmware_info.Major}.{firmware_info.Minor}.{firmware_info.Patch}";
						firmware_revision = $"{firmware_info.Build}";

						// Only channels missing from the cache are fetched, so tables written by
						// WriteLut or loaded by an earlier Open are not replaced.
						foreach (var channel in ACTIVE_CHANNELS) {
							if (!lookup_tables.ContainsKey(channel)) {
								lookup_tables.Add(channel, ReadLookupTable(channel));
							}
						}

						// The overall hardware range spans every loaded table: the smallest
						// minimum and the largest maximum across all channels.
						HardwareProperties.MinWavelength = lookup_tables.Values.Select(l => l.MinWavelength).Min();
						HardwareProperties.MaxWavelength = lookup_tables.Values.Select(l => l.MaxWavelength).Max();

						// The timestamp comes from whichever table the dictionary yields first,
						// not from a specific channel.
						lut_timestamp = lookup_tables.Values.First().Timestamp;

						BaseProtocol.PeripheralInfoReadData? peripheral_info_read_data = null;

						// read/parse peripheral information
						if (has_periphal) {
							peripheral_info_read_data = ReadPeripheralInfo();
						}

						if (peripheral_info_read_data != null) {
							is_finder = true;
							FinderVersion = new FinderVersion(peripheral_info_read_data.Value.VersionBytes);
						}

						Console.WriteLine("Read system parameter:");
						Console.WriteLine("Firmware version:\t" + firmware_version);
						Console.WriteLine("Firmware revision:\t" + firmware_revision);
						Console.WriteLine("LUT timestamp:\t" + lut_timestamp.ToString());
					}
				} catch (global::Grpc.Core.RpcException) {
					// Do NOT perform a global device reset if relaying through the spectrometer daemon
					SetState(State.Disconnected);
					throw;
				} catch {
					SetState(State.Disconnected);
					try {
						serial_interface.Close();
					} catch {};
					throw;
				} finally {
					// Runs on every path, so is_initialized is true after any Open call, including
					// ones that threw or found the device already open.
					is_initialized = true;
				}
			}
		}

		/// <summary>
		/// Throws when WriteCommand returns null, which is what WriteCommand returns after a send
		/// or receive failure; otherwise the raw payload is unpacked into the struct.
		/// </summary>
		private BaseProtocol.FirmwareInfoReadData ReadFirmwareInfo() {
			var response = WriteCommand(new BaseProtocol.Command(Protocol.ReadFirmwareInfo), current_config.TimeoutMs, null);
			if(response == null) throw new SgsException(Catalog.GetString("Cannot read firmware info."), this);
			return (BaseProtocol.FirmwareInfoReadData)BaseProtocol.TransferStruct.FromBuffer(response.TransferStructValue, typeof(BaseProtocol.FirmwareInfoReadData));
		}

		/// <summary>
		/// Same pattern as ReadFirmwareInfo; Open calls it only when has_periphal is true.
		/// </summary>
		private BaseProtocol.PeripheralInfoReadData? ReadPeripheralInfo() {
			var response = WriteCommand(new BaseProtocol.Command(Protocol.DetectPeripheral), current_config.TimeoutMs, null);
			if (response == null) throw new SgsException(Catalog.GetString("Cannot read peripheral info."), this);
			return (BaseProtocol.PeripheralInfoReadData)BaseProtocol.TransferStruct.FromBuffer(response.TransferStructValue, typeof(BaseProtocol.PeripheralInfoReadData));
		}

		/// <summary>
		/// Sends the caller's key as the 20-byte payload declared for this command; the write
		/// methods call this first before every write.
		/// </summary>
		public override void SetMaintenanceMode(byte[] key)
		{
			var command = new BaseProtocol.Command(Protocol.SetMaintenanceMode) { ByteArrayValue = key };
			if(WriteCommand(command, current_config.TimeoutMs, null) == null)
				throw new SgsException(Catalog.GetString("Cannot set maintenance mode."), this);
		}

		/// <summary>
		/// The device stores the factor as a fixed-point ushort in ten-thousandths: a raw 12345
		/// reads back as 1.2345, so the readable range is 0 to 6.5535.
		/// </summary>
		public override double ReadScanEngineMsaFactor()
		{
			var command = new BaseProtocol.Command(Protocol.ReadMsaFactor);
			var response = WriteCommand(command, current_config.TimeoutMs, null);
			if(response == null)
				throw new SgsException(Catalog.GetString("Cannot set read Scan Engine MSA factor."), this);
			return response.UInt16Value / 10000.0;
		}

		/// <summary>
		/// Enters maintenance mode with the key first, then writes the factor in the same
		/// fixed-point form ReadScanEngineMsaFactor reads.
		/// </summary>
		public override void WriteScanEngineMsaFactor(byte[] key, double msa_factor)
		{
			SetMaintenanceMode(key);

			// Rounding to the nearest ten-thousandth: 1.23456 is sent as 12346. The ushort cast
			// means values outside 0 to 6.5535 do not survive unchanged.
			var command = new BaseProtocol.Command(Protocol.WriteMsaFactor) {
				UInt16Value = (ushort)Math.Round(msa_factor * 10000.0)
			};
			// Uses a fixed 8000 ms timeout rather than the configured one.
			if(WriteCommand(command, 8000, null) == null)
				throw new SgsException(Catalog.GetString("Cannot write Scan Engine MSA factor."), this);
		}

		/// <summary>
		/// The channel flags are sent as a single byte and echoed into the LUT, so combined flags
		/// such as Channel1 | ReverseScan must fit in one byte.
		/// </summary>
		private LUT ReadLookupTable(BaseProtocol.ChannelType channel, IdleTaskHandler idle_task = null)
		{
			var command = new BaseProtocol.Command(Protocol.ReadLookupTable) {
				ByteValue = (byte)channel
			};
			var response = WriteCommand(command, current_config.TimeoutMs, idle_task);
			if (response == null)
				throw new SgsException(Catalog.GetString("Cannot read lookup table."), this);

			var lut_read_data = (BaseProtocol.LutReadData)BaseProtocol.TransferStruct.FromBuffer(response.TransferStructValue, typeof(BaseProtocol.LutReadData));
			// The stored timestamp is interpreted as DateTime ticks. The LUT also captures the MSA
			// factor and firmware version current at read time, so it needs Open's earlier steps
			// to have run.
			return new LUT(
				lut_read_data.Data,
				scan_engine_msa_factor,
				new DateTime((long)lut_read_data.Timestamp),
				new Common.Version(FirmwareVersion),
				ScanEngineVersion,
				(byte)channel,
				lut_read_data.SkipCount,
				lut_read_data.MinWavelength,
				lut_read_data.MaxWavelength,
				lut_read_data.Increment,
				lut_read_data.ExtensionRange,
				lut_read_data.DarkIntensityEndpoint
			);
		}

		/// <summary>
		/// Requires the maintenance key on every call; the struct is serialized to bytes and sent
		/// with a fixed 5000 ms timeout.
		/// </summary>
		private void WriteLookupTable(byte[] key, BaseProtocol.LutWriteData lut_write_data, IdleTaskHandler idle_task = null)
		{
			SetMaintenanceMode(key);

			var command = new BaseProtocol.Command(Protocol.WriteLookupTable) {
				TransferStructValue = BaseProtocol.TransferStruct.GetBytes(lut_write_data)
			};

			if(WriteCommand(command, 5000, idle_task) == null)
				throw new SgsException(Catalog.GetString("Cannot write lookup table."), this);
		}

		/// <summary>
		/// Close errors are swallowed, so the state always ends Disconnected even if the port could
		/// not be closed cleanly.
		/// </summary>
		public override void Close()
		{
			try {
				if (serial_interface != null) serial_interface.Close();
			} catch {}

			SetState(State.Disconnected);
		}

		/// <summary>
		/// The device connect must succeed first. The peripheral connect passes throw_on_error
		/// false so that a NoSuchDevice errno comes back as a response instead of an exception, and
		/// the switch decides.
		/// </summary>
		protected override void Connect() {
			if (WriteCommand(new BaseProtocol.Command(Protocol.Connect), 1000, null) == null) {
				throw new SgsException(Catalog.GetString("Cannot connect USB device."), this);
			}

			var response_periph = WriteCommand(new BaseProtocol.Command(Protocol.PeripheralConnect), 1000, null, false);
			if (response_periph == null) {
				throw new SgsException(Catalog.GetString("Cannot connect peripheral."), this);
			}

			// Success means a peripheral is fitted, NoSuchDevice means none; any other errno
			// aborts the connection.
			switch (response_periph.HeaderErrno) {
				case BaseProtocol.Errno.Success:
					has_periphal = true;
					break;
				case BaseProtocol.Errno.NoSuchDevice:
					has_periphal = false;
					break;
				default:
					throw new SgsException(Catalog.GetString("Cannot connect peripheral."), this);
			}
		}

		/// <summary>
		/// The payload is the 2-byte average count in the platform's BitConverter byte order
		/// followed by one channel byte; for example 16 on channel 1 gives 10 00 01 on a
		/// little-endian host. The returned byte is the channel the device reports.
		/// </summary>
		internal BaseProtocol.ChannelType AcquireSpectrum(ushort average_count, BaseProtocol.ChannelType channel, IdleTaskHandler idle_task = null) {
			var command = new BaseProtocol.Command(Protocol.AcquireSpectrum);
			byte[] value = BitConverter.GetBytes(average_count);
			value = value.Concat(new byte[] { (byte)channel }).ToArray();
			command.ByteArrayValue = value;
			var response = WriteCommand(command, CurrentConfig.TimeoutMs, idle_task);
			if(response == null)
				throw new SgsException(Catalog.GetString("Cannot acquire spectrum."), this);

			return (BaseProtocol.ChannelType)response.ByteValue;
		}

		/// <summary>
		/// Uses a fixed 1000 ms timeout, independent of the configured timeout used for
		/// acquisition.
		/// </summary>
		internal BaseProtocol.IntensityReadData ReadIntensity(BaseProtocol.ChannelType channel, IdleTaskHandler idle_task = null)
		{
			var command = new BaseProtocol.Command(Protocol.ReadIntensity) {
				ByteValue = (byte)channel
			};
			var response = WriteCommand(command, 1000, idle_task);
			if(response == null)
				throw new SgsException(Catalog.GetString("Cannot read intensity."), this);

			return (BaseProtocol.IntensityReadData)BaseProtocol.TransferStruct.FromBuffer(response.TransferStructValue, typeof(BaseProtocol.IntensityReadData));
		}

		/// <summary>
		/// Sends nothing to the device; it only puts the device back in Idle, which DoRunQuick
		/// relies on when it swaps configs.
		/// </summary>
		internal override void WriteConfig(Config config)
		{
			SetState(State.Idle);
		}

		/// <summary>
		/// Returns at once; the result reaches callers through spectrum_queue, filled by
		/// DoRunSingle on the new thread.
		/// </summary>
		public override void StartSingle(bool auto_finder_light)
		{
			var thread = new Thread(new ParameterizedThreadStart(DoRunSingle));
			thread.Start(auto_finder_light);
		}

		/// <summary>
		/// The channel is chosen by an environment variable holding "0" to "7"; even digits are
		/// forward scans and odd digits reverse scans of channels 1 to 4. Unset or unrecognised
		/// values fall back to Channel1.
		/// </summary>
		private void ReadSpectrum(out double[] lambdas, out double[] intensities, out uint[] add_data, out LUT lut, IdleTaskHandler idle_task)
		{
			string acquisition_channel = Environment.GetEnvironmentVariable("HCL_SGSNT_DEFAULT_ACQUISITION_CHANNEL") ?? "0";
			BaseProtocol.ChannelType _channel = BaseProtocol.ChannelType.Channel1;
			switch (acquisition_channel) {
				case "0": _channel = BaseProtocol.ChannelType.Channel1; break;
				case "1": _channel = BaseProtocol.ChannelType.Channel1 | BaseProtocol.ChannelType.ReverseScan; break;
				case "2": _channel = BaseProtocol.ChannelType.Channel2; break;
				case "3": _channel = BaseProtocol.ChannelType.Channel2 | BaseProtocol.ChannelType.ReverseScan; break;
				case "4": _channel = BaseProtocol.ChannelType.Channel3; break;
				case "5": _channel = BaseProtocol.ChannelType.Channel3 | BaseProtocol.ChannelType.ReverseScan; break;
				case "6": _channel = BaseProtocol.ChannelType.Channel4; break;
				case "7": _channel = BaseProtocol.ChannelType.Channel4 | BaseProtocol.ChannelType.ReverseScan; break;
			}

			// Only the six ACTIVE_CHANNELS keys are loaded by Open, so choosing Channel4 ("6" or
			// "7") throws here unless WriteLut has stored a table for it.
			if(!lookup_tables.ContainsKey(_channel)) {
				throw new KeyNotFoundException(string.Format(Catalog.GetString("Cannot find Lookup Table for acquisition channel {0}."), _channel));
			}

			LUT _lut = lookup_tables[_channel];

			// The channel byte returned by AcquireSpectrum is ignored; intensities are always read
			// back from the requested channel.
			AcquireSpectrum(CurrentConfig.Average, _channel, idle_task);
			var intensity_read_data = ReadIntensity(_channel, idle_task);

			// Pairs the first N lookup-table wavelengths with the N returned intensities, so the
			// table must have at least as many entries as the device returns samples.
			DataSet ds = new DataSet(lookup_tables[_channel].Data.Take(intensity_read_data.Intensities.Length), intensity_read_data.Intensities);

			// calculate hardware limits
			var first = (int)Math.Round((double)(_lut.MinWavelength - _lut.ExtensionRange) / _lut.Increment);
			var length = (int)Math.Round((double)(_lut.MaxWavelength - _lut.MinWavelength + 2 * _lut.ExtensionRange + 1) / _lut.Increment);

			// Each grid point is an integer multiple of Increment, so points fall on an even
			// lattice regardless of the raw wavelengths.
			lambdas = Enumerable.Range(first, length).Select(v => (double)v * _lut.Increment).ToArray();
			intensities = new double[lambdas.Length];

			// apply 5 nm moving average filter
			for(int i = 0; i < lambdas.Length; i++) {
				double lambda = lambdas[i];
				// Averages the raw samples in the open interval (lambda - 2.5, lambda + 2.5). If
				// no raw sample falls inside, LINQ's Average throws on the empty sequence and the
				// whole read fails.
				intensities[i] = ds.AsEnumerable().Where(v => v.Item1 > lambda - AVERAGING_WINDOW_SIZE / 2.0 && v.Item1 < lambda + AVERAGING_WINDOW_SIZE / 2.0).Average(v => v.Item2);
			}

			intensities = intensities.Select(i => i * INTENSITY_SCALE_FACTOR).ToArray();

			lut = _lut;
			// Extra values are packed as integers scaled by 100 and rounded, for example a
			// temperature of 36.57 becomes 3657; the last entry is the channel mask as is.
			add_data = new uint[] {
				(uint)Math.Round(intensity_read_data.MemsFrequency * 100.0),
				(uint)Math.Round(intensity_read_data.Temperature * 100.0),
				(uint)Math.Round(intensity_read_data.DarkIntensity * 100.0),
				(uint)intensity_read_data.AcquisitionChannelMask
			};
		}

		/// <summary>
		/// During Continuous, Stream or QuickStream it does not touch the device but polls every 50
		/// ms for the spectrum the running stream thread publishes, and copies it under the mutex.
		/// The loop waits until one exists.
		/// </summary>
		public override Spectrum Single(bool auto_finder_light, IdleTaskHandler idle_task)
		{
			try {
				Spectrum spectrum = null;

				if ((GetState() == State.Continuous) || (GetState() == State.Stream) || (GetState() == State.QuickStream)) {
					// wait until spectrum is generated in the background
					while (spectrum == null) {
						lock (current_spectrum_mutex) {
							if (current_spectrum != null) spectrum = new Spectrum(current_spectrum);
						}
						Thread.Sleep(50);
					}
				} else {
					// The light is switched on before the state change because
					// SetFinderLightSource itself leaves the device in Idle.
					if (is_finder && auto_finder_light) SetFinderLightSource(true, idle_task);

					// set current state
					if (!SetState(State.Single))
						throw new Exception(Catalog.GetString("Device is not ready."));

					double[] lambdas, intensities;
					uint[] add_data;
					LUT lut;

					ReadSpectrum(out lambdas, out intensities, out add_data, out lut, idle_task);

					// Idle is restored before validation, so an invalid reading does not leave the
					// device stuck in Single.
					SetState(State.Idle);
					if ((lambdas.Length < 2) || (lambdas.Length != intensities.Length))
					{
						Console.WriteLine("Read spectrum is not valid");
						ExceptionHandler(Catalog.GetString("Read spectrum is invalid."), null);
						return null;
					}
					// Single reads always count as spectrum number 1.
					SpectrumCount = 1;

					var lim = new WavelengthLimits(lut.MinWavelength, lut.MaxWavelength);

					spectrum = new Spectrum(new DataSet(lambdas, intensities), lim) {
						AddData = add_data,
					};

					// The light is switched off only on success; an exception caught below leaves
					// it in whatever state it reached.
					if (is_finder && auto_finder_light) SetFinderLightSource(false, idle_task);
				}

				// set additional values
				DateTime now = DateTime.Now;
				spectrum.Serial              = info.SerialNumber;
				spectrum.FirmwareVersion     = FirmwareVersion;
				spectrum.LutTimestamp        = LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
				spectrum.SpectralResolution  = HardwareProperties.SpectralResolution;
				spectrum.AverageCount        = (int)CurrentConfig.Average;
				spectrum.SpectrumType        = SpectrumType.Single;

				if (IsFinder) spectrum.ProbeType = ProbeType.FinderStandard;

				spectrum.Timestamp      = now;
				// The id is "1_" plus the local time as yyyy-MM-dd_HH-mm-ss_ plus the serial, so
				// two single reads within the same second get the same id.
				spectrum.Id             = "1_" + now.ToString("yyyy-MM-dd_HH-mm-ss_") + info.SerialNumber;
				spectrum.Label          = now.ToString() + " " + CurrentConfig.Name;
				spectrum.DefaultLabel   = true;
				spectrum.Comment        = CurrentConfig.DefaultComment;
				spectrum.IsFromFile     = false;
				spectrum.Number         = (long)SpectrumCount;
				spectrum.LimitBandwidth = LimitBandwith;

				spectrum.HardwareInfo   = FinderVersion.ToArray();

				if (CurrentConfig.HasAdcCorrection) {
					spectrum.AdcCorrection = CurrentConfig.AdcCorrection;
				}

				// Listeners receive a clone, so changes they make do not affect the returned
				// spectrum.
				if (StateNotification)
					NewSingleNotify(spectrum.Clone());

				return spectrum;
			} catch (Exception e) {
				if (e is InvalidSpectrumException) {
					if (DisableInternalExceptionHandling || IgnoreSgsExceptions) {
						SetState(State.Idle);
					}
				}
				ExceptionHandler(Catalog.GetString("Cannot read single spectrum:") + " " + e.Message, e);
				return null;
			}
		}

		public override void StartQuickStream()
		{
			var thread = new Thread(new ThreadStart(DoRunQuick));
			thread.Start();
		}

		public override void StartStream()
		{
			// Cleared before the new thread starts so that StopStream takes the StreamType path
			// rather than the quick-stream path.
			quick_stream_running = false;

			switch(CurrentConfig.StreamType) {
				case StreamType.Continuous:
					var thread_c = new Thread(new ThreadStart(DoRunContinuous));
					thread_c.Start();
					break;
				case StreamType.Timed:
					var thread_t = new Thread(new ThreadStart(DoRunTimed));
					thread_t.Start();
					break;
				default:
					throw new Exception("Unknown StreamType");
			}
		}

		/// <summary>
		/// Stopping only requests IdleRequest; the running loop notices on its next state check and
		/// does its own cleanup. For Continuous streams this method changes no state itself.
		/// </summary>
		public override void StopStream()
		{
			if (quick_stream_running) {
				SetState(State.IdleRequest);
				return;
			}

			switch(CurrentConfig.StreamType) {
				case StreamType.Continuous:
					break;
				case StreamType.Timed:
					SetState(State.IdleRequest);
					break;
				default:
					throw new Exception("Unknown StreamType");
			}
		}

		/// <summary>
		/// The device is written first; the cache entry, keyed by the LUT's channel mask, is
		/// replaced only if the write did not throw.
		/// </summary>
		public override void WriteLut(byte[] key, LUT lut)
		{
			WriteLookupTable(key, new BaseProtocol.LutWriteData(lut));
			lookup_tables[(BaseProtocol.ChannelType)lut.AcquisitionChannelMask] = lut;
		}

		public override double ReadStatus()
		{
			return 0.0;
		}

		/// <summary>
		/// Passes through Waiting and ends in Idle whatever state it was called from, which is why
		/// the timed loop wraps calls with Idle and Stream switches. A non-zero reply byte is a
		/// peripheral-side failure.
		/// </summary>
		public override void SetFinderLightSource(bool state, IdleTaskHandler idle_task)
		{
			var command = new BaseProtocol.Command(Protocol.PeripheralSetLightSource) {
				ByteValue = (byte)(state ? 0x01 : 0x00)
			};
			SetState(State.Waiting);

			var response = WriteCommand(command, 5000, idle_task);
			if (response == null)
				throw new SgsException(Catalog.GetString("Cannot set light source."), this);
			if (response.ByteValue != 0x00)
				throw new SgsException(Catalog.GetString("Cannot set light source: Peripheral returned error."), this);

			FinderLightSourceState = state;

			// Force immediate refresh of Finder status
			lock (this) {
				state_changed = true;
			}

			if (idle_task != null) {
				idle_task();
			}

			// Turning the light on blocks for LightSourceDelay milliseconds; turning it off
			// returns at once.
			if (state) {
				Thread.Sleep((int)LightSourceDelay);
			}

			FinderLightSourceState = state;
			SetState(State.Idle);
		}

		public override void SetFinderPosition(int position, IdleTaskHandler idle_task, bool no_wait = false)
		{
			var command = new BaseProtocol.Command(Protocol.PeripheralSetWheelPosition) {
				ByteValue = (byte)position
			};

			// Marks the wheel position as unknown while it moves; if the command throws, this
			// placeholder stays in FinderPosition.
			FinderPosition = int.MaxValue - 1;

			// Force immediate refresh of Finder status
			lock(this) {
				state_changed = true;
			}

			var response = WriteCommand(command, 5000, idle_task);
			if (response == null)
				throw new SgsException(Catalog.GetString("Cannot set Reference Wheel."), this);
			if (response.ByteValue != 0x00)
				throw new SgsException(Catalog.GetString("Cannot set Reference Wheel: Peripheral returned error."), this);

			// Set only after the peripheral confirms with a zero byte.
			FinderPosition = position;

			if (idle_task != null) {
				idle_task();
			}
		}

		public override void SetFinderFanSpeed(bool on)
		{
			throw new NotSupportedException("Not supported by hardware.");
		}

		public override byte ReadDimmerParameter()
		{
			throw new NotSupportedException("Not supported by hardware.");
		}

		public override bool FinderButtonPressed()
		{
			return false;
		}

		public override double ReadFinderTemperature()
		{
			throw new NotSupportedException("Not supported by hardware.");
		}

		public override byte[] ReadFinderHardwareVersion()
		{
			throw new NotSupportedException("Not supported by hardware.");
		}

		public override int ReadAcquisitionOffset()
		{
			return 0;
		}


		// *******************
		// *** Run threads ***
		// *******************

		private void DoRunSingle(object o)
		{
			// The thread argument is the boxed bool passed by StartSingle.
			bool auto_finder_light = (bool)o;
			try {
				// A null result, meaning Single already reported an error, is not queued.
				Spectrum spectrum = Single(auto_finder_light);

				if (spectrum != null) spectrum_queue.Enqueue(spectrum);
			} catch (Exception e) {
				ExceptionHandler(Catalog.GetString("Cannot read single spectrum:") + " " + e.Message, e);
			}
		}

		private void DoRunTimed()
		{
			try {
				// When a quick stream is running it is stopped, the thread waits for Idle up to
				// five timeouts, and then StartStream launches a fresh thread; this thread ends
				// there.
				if (GetState() == State.QuickStream) {
					StopStream();
					WaitForIdle(5 * CurrentConfig.TimeoutMs);
					StartStream();
				} else {
					SetFinderLightSource(true, null);

					if (!SetState(State.Stream))
						throw new Exception(Catalog.GetString("Device is not ready."));

					DateTime start_time = DateTime.Now;
					SpectrumCount = 0;

					// A TimedCount of 0 means no limit. The loop also ends once the state leaves
					// Stream, as after StopStream's IdleRequest.
					while ((GetState() == State.Stream) && ((current_config.TimedCount == 0) || (SpectrumCount < CurrentConfig.TimedCount))) {
						try {
							double[] lambdas, intensities;
							uint[] add_data;
							LUT lut;

							ReadSpectrum(out lambdas, out intensities, out add_data, out lut, null);

							// create spectrum object
							var lim = new WavelengthLimits(lut.MinWavelength, lut.MaxWavelength);
							var spectrum = new Spectrum(new DataSet(lambdas, intensities), lim);
							spectrum.Timestamp          = DateTime.Now;
							spectrum.Serial             = Info.SerialNumber;
							spectrum.FirmwareVersion    = FirmwareVersion;
							spectrum.LutTimestamp       = LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
							spectrum.SpectralResolution = HardwareProperties.SpectralResolution;
							spectrum.AverageCount       = (int)CurrentConfig.Average;
							spectrum.SpectrumType       = SpectrumType.Stream;
							spectrum.AddData            = add_data;

							if (IsFinder) spectrum.ProbeType = ProbeType.FinderStandard;

							spectrum.Id             = "5_stream" + info.SerialNumber;
							spectrum.Label          = Enum.GetName(typeof(State), State.Stream) + " " + CurrentConfig.Name;
							spectrum.DefaultLabel   = true;
							spectrum.Comment        = CurrentConfig.DefaultComment;
							spectrum.IsFromFile     = false;
							// Pre-increment: the first streamed spectrum gets number 1, and the
							// count checked by the loop already includes it.
							spectrum.Number         = (long)(++SpectrumCount);
							spectrum.LimitBandwidth = LimitBandwith;

							spectrum.HardwareInfo   = FinderVersion.ToArray();

							if (CurrentConfig.HasAdcCorrection) {
								spectrum.AdcCorrection = CurrentConfig.AdcCorrection;
							}

							if (StateNotification)
								NewStreamNotify(spectrum.Clone());

							// add to spectrum queue
							spectrum_queue.Enqueue(spectrum);

							// save to current spectrum
							lock (current_spectrum_mutex) {
								current_spectrum = spectrum;
							}
						} catch (Exception e) {
							if (e is InvalidSpectrumException) {
								if (DisableInternalExceptionHandling || IgnoreSgsExceptions) {
									SetState(State.Idle);
								}
							}
							ExceptionHandler(Catalog.GetString("Cannot read in timed mode:") + " " + e.Message, e);
							// Any failure during one acquisition ends the whole timed stream after
							// it is reported.
							break;
						}
						//*************************
						//*** Detect Timed Mode ***
						//*************************
						ulong ms_in_timed_span           = 0;
						// The position within the current span is compared with the previous poll:
						// a drop means the modulo wrapped and a new span has begun.
						ulong ms_in_timed_span_old       = 0;
						// Ensures the light is switched off at most once per span.
						bool is_first_sample             = true;

						while (GetState() == State.Stream) {
							// if endless
							if (CurrentConfig.TimedSpan == 0) break;

							// For a 10 s span and 12300 ms since start this gives 2300, meaning
							// 2300 ms into the third span.
							ms_in_timed_span = (ulong)((DateTime.Now - start_time).TotalMilliseconds) % (CurrentConfig.TimedSpan * 1000);

							// timed span started from beginning
							if (ms_in_timed_span < ms_in_timed_span_old) break;
							ms_in_timed_span_old = ms_in_timed_span;

							// maximum timed count reached
							if ((CurrentConfig.TimedCount != 0) && (SpectrumCount >= CurrentConfig.TimedCount))
								break;

							// deactivate finder light 3,5 seconds after beginning of timed span
							if (IsFinder && is_first_sample && ((CurrentConfig.TimedSpan * 1000) - ms_in_timed_span > 3500)) {
								// With a 10 s span and an acquisition finished 1200 ms in, 8800 ms
								// remain, more than 3500, so the light goes off; had only 3000 ms
								// remained it stays on and the relight step below is skipped.
								Console.WriteLine("Next acquisition in {0} ms.", (CurrentConfig.TimedSpan * 1000) - ms_in_timed_span);
								// The light is switched under Idle and Stream is set back
								// afterwards, because SetFinderLightSource ends in Idle, which
								// would otherwise end the loop.
								lock (this) {
									SetState(State.Idle);
									SetFinderLightSource(false, null);
									SetState(State.Stream);
								}
								is_first_sample = false;
							}

							Thread.Sleep(50);
						}

						// activate finder light 100 ms before starting new span
						if (!is_first_sample && (GetState() == State.Stream)) {
							// Relights only if another acquisition will follow; once the count is
							// reached, the outer loop ends and the cleanup below turns the light
							// off.
							if (SpectrumCount < CurrentConfig.TimedCount || CurrentConfig.TimedCount == 0) {
								lock (this) {
									SetState(State.Idle);
									SetFinderLightSource(true, null);
									SetState(State.Stream);
								}
							}
						}
					}
					Console.WriteLine("Queue contains still " + spectrum_queue.Count.ToString() + " spectra.");

					// set current state after break
					var state = GetState();
					// In the Unknown state the routine returns without resetting state or
					// switching off the light.
					if (state == State.Unknown) return;
					if (state != State.Idle)
						SetState(State.Idle);
					SetFinderLightSource(false, null);
				}
			} catch (Exception e) {
				ExceptionHandler(Catalog.GetString("Cannot read in timed mode:") + " " + e.Message, e);
			}
		}

		private void DoRunQuick()
		{
			try {
				// A running continuous or timed stream is stopped first, then a fresh thread is
				// started for the quick stream and this thread ends.
				if ((GetState() == State.Continuous) || (GetState() == State.Stream)) {
					StopStream();
					WaitForIdle(CurrentConfig.TimeoutMs);
					StartQuickStream();
				} else {
					Console.WriteLine("Write QuickStream config");

					// create temporary config
					old_config = new Config(CurrentConfig);
					CurrentConfig.Average = CurrentConfig.QuickAverage;
					CurrentConfig.Samples = CurrentConfig.QuickSamples;

					// Set before the state change so that StopStream, called during the stream,
					// requests IdleRequest directly.
					quick_stream_running = true;

					// write temporary config
					WriteConfig(CurrentConfig);

					SetFinderLightSource(true, null);

					if (!SetState(State.QuickStream))
						throw new Exception(Catalog.GetString("Device is not ready."));

					// Runs until the state leaves QuickStream, normally through StopStream, or
					// until an acquisition throws.
					while (GetState() == State.QuickStream) {
						try {
							double[] lambdas, intensities;
							uint[] add_data;
							LUT lut;

							ReadSpectrum(out lambdas, out intensities, out add_data, out lut, null);


							var lim = new WavelengthLimits(lut.MinWavelength, lut.MaxWavelength);
							var spectrum = new Spectrum(new DataSet(lambdas, intensities), lim) {
								Timestamp          = DateTime.Now,
								Serial             = Info.SerialNumber,
								FirmwareVersion    = FirmwareVersion,
								LutTimestamp       = LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz"),
								SpectralResolution = HardwareProperties.SpectralResolution,
								AverageCount       = (int)CurrentConfig.Average,
								SpectrumType       = SpectrumType.QuickStream,

								Id                 = "5_stream" + info.SerialNumber,
								Label              = Enum.GetName(typeof(State), State.QuickStream) + " " + CurrentConfig.Name,
								DefaultLabel       = true,
								Comment            = CurrentConfig.DefaultComment,
								IsFromFile         = false,
								LimitBandwidth     = LimitBandwith,

								HardwareInfo       = FinderVersion.ToArray(),
								AddData            = add_data,
							};

							if (CurrentConfig.HasAdcCorrection) {
								spectrum.AdcCorrection = CurrentConfig.AdcCorrection;
							}
							if (StateNotification)
								NewQuickStreamNotify(spectrum.Clone());

							spectrum_queue.Enqueue(spectrum);

							// save to current spectrum
							lock (current_spectrum_mutex) {
								current_spectrum = spectrum;
							}
						} catch (Exception e) {
							if (e is InvalidSpectrumException) {
								if (DisableInternalExceptionHandling || IgnoreSgsExceptions) {
									SetState(State.Idle);
								}
							}
							ExceptionHandler(Catalog.GetString("Cannot read in quick-stream mode:") + " " + e.Message, e);
							// One failed acquisition ends the quick stream; the cleanup after the
							// loop still runs.
							break;
						}
					}
					Console.WriteLine("Queue contains still " + spectrum_queue.Count.ToString() + " spectra.");

					// set current state to idle after break
					var state = GetState();
					// As in DoRunTimed, Unknown returns early; the light and the saved config are
					// then left as they are.
					if (state == State.Unknown) return;
					if (state != State.Idle)
						SetState(State.Idle);
					SetFinderLightSource(false, null);

					// restore old config
					CurrentConfig = old_config;
					old_config = null;
					WriteConfig(CurrentConfig);
				}
			} catch (Exception e) {
				// On any failure outside the per-acquisition catch, the saved config is restored
				// and the quick-stream flag cleared so StopStream uses the normal path.
				RestoreOldConfig();
				quick_stream_running = false;
				ExceptionHandler(Catalog.GetString("Cannot read in quick-stream mode:") + " " + e.ToString(), e);
			}
		}

		/// <summary>
		/// Central send path: the checksum is updated before the buffer is taken, and the state
		/// read beforehand is restored after writing. Any exception, including a short write or a
		/// device error from ReadResponse, goes to ExceptionHandler, and if that returns the result
		/// is null, which every caller checks for.
		/// </summary>
		internal BaseProtocol.Response WriteCommand(BaseProtocol.Command cmd, int timeout, IdleTaskHandler idle_task, bool throw_on_error = true)
		{
			try {
				var state = GetState();

				cmd.UpdateChecksum();
				var bytes = cmd.Buffer;

				Console.WriteLine("Writing {0}", cmd);

				uint num_bytes_written = Write(bytes);
				SetState(state);

				if (num_bytes_written != bytes.Length) throw new SgsException(Catalog.GetString("Transmission interrupted."), this);

				// pause a little bit to give device time to answer
				Thread.Sleep(10);

				return ReadResponse(timeout, cmd, idle_task, throw_on_error);
			} catch (Exception e) {
				ExceptionHandler(Catalog.GetString("Cannot transmit parameter:") + " " + e.Message, e);
				return null;
			}
		}

		/// <summary>
		/// Expects an 8-byte header whose bytes 6 and 7 hold the payload length, then reads that
		/// many payload bytes plus 4 more bytes of CRC.
		/// </summary>
		internal BaseProtocol.Response ReadResponse(int timeout, BaseProtocol.Command cmd, IdleTaskHandler idle_task, bool throw_on_error = true)
		{
			var state = GetState();

			// read header (contains payload length)
			var header_bytes = ReadBlocking(8, timeout, idle_task);
			ushort payload_length = BitConverter.ToUInt16(header_bytes, 6);

			// check whether payload size exceeds buffer
			const int max_data_length = 17 * 1024;
			if(payload_length > max_data_length)
				throw new Exception(string.Format(Catalog.GetString("Payload length exceeds transfer limit: {0} > {1}"), payload_length, max_data_length));

			// attempt to read payload and crc (maximum retry: 5 times)
			var num_bytes_to_read = payload_length + 4;
			const int num_tries = 5;
			int num_tries_current = 0;
			while(true) {
				// checksum integrity & command mismatch might occur...
				try {
					// On retry only the payload and CRC are read again; the header from the first
					// read is reused.
					var complete_bytes = new BaseProtocol.Response(header_bytes.Concat(ReadBlocking(num_bytes_to_read, timeout, idle_task)).ToArray(), cmd.ResponseDataType);
					Console.WriteLine("Reading {0}", complete_bytes);

					// Check returns the device's errno; with throw_on_error false a non-success
					// errno is returned to the caller inside the response, as Connect uses for the
					// peripheral.
					var errno = complete_bytes.Check(cmd);
					BaseProtocol.CheckErrnoIsSuccessOrThrowEx(
						throw_on_error,
						errno,
						string.Format(Catalog.GetString ("Device returned error {0} ({1})."), errno, (int)errno),
						this
					);

					// restores state (timing issue?)
					SetState(state);

					return complete_bytes;
				} catch(ChecksumException e) {
					// The counter is incremented before the comparison, so reads fail only on the
					// sixth checksum error: one initial read plus five retries.
					if(++num_tries_current > num_tries) throw;
					else Console.WriteLine(string.Format(Catalog.GetString("Cannot read device response (try again): {0}"), e.Message));
				}
			}
		}
	}
}
