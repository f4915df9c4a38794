using System;

using Obrinex.SGS.Common;
using Obrinex.SGS.SerialInterface;
using Obrinex.Unix;

namespace Obrinex.SGS.Sgs1900
{
    /// <summary>
    /// The class that stores all SGS-specific low-level parameters.
    /// </summary>
    internal class Device0_12 : Device0_11
    {
        public Device0_12 (DeviceInfo info, VersionInfo version_info) 
            : base(info, version_info)
        {
        }

        internal override Spectrometer.Config ReadConfig (bool throw_if_invalid)
        {
            // Drops stale input so leftover bytes are not taken as the reply to the reads below.
            serial_interface.Purge ();

            // Timeout settings are copied from the current config so that reading does not reset
            // them. Samples, Average and Name each cost one device exchange, made in that order.
            // The other fields are fixed values and are not read from the device.
            var record_config = new Spectrometer.Config (this)
                {
                    AutoTimeout = this.CurrentConfig.AutoTimeout,
                    TimeoutMs   = this.CurrentConfig.TimeoutMs,
                    Samples     = this.ReadSampleCount (),
                    Average     = this.ReadAverageCount (),
                    Name        = this.ReadDeviceName (),
                    LambdaMin   = 0,
                    LambdaMax   = 0,
                    Amplitude   = 10,
                    TriggerDelay = 0,
                    LambdaCenter = 1000,
                    Deviation    = 15,
                    Grid        = 1600,
                    SampleRate  = 0,
                };

            if (!this.ReadLutIsProgrammed ())
            {
                // Replaces the default LambdaCenter of 1000 with 65535. This happens before
                // IsValid is checked below.
                record_config.LambdaCenter = 65535;
            }

            // The non-short-circuit & evaluates IsValid even when throw_if_invalid is false. In
            // that case an invalid config is still returned and marked initialized.
            if (!record_config.IsValid & throw_if_invalid)
            {
                throw new SgsException (Catalog.GetString ("Device configuration is invalid."), this);
            }

            record_config.IsInitialized = true;
            return record_config;
        }

        internal override void WriteConfig (Spectrometer.Config config)
        {
            // Only sample count, average count and name are written; this protocol version ignores
            // all other config fields.
            WriteSampleCount (config.Samples);
            WriteAverageCount (config.Average);
            WriteDeviceName (config.Name);
        }

        internal bool ReadLutIsProgrammed ()
        {
            // Once true, the flag is never queried again for the life of this object. While it is
            // false, every call costs a device exchange.
            if (!lut_is_programmed)
            {
                // query status only until the device is known to be programmed, 
                // since a change is very unlikely
                lut_is_programmed = ReadByteParameter (Protocol.IsProgrammed) == 1;
            }

            return lut_is_programmed;
        }

        public override void WriteLut (byte[] key, Spectrometer.LUT lut)
        {
            // Always throws, whatever the key and LUT.
            throw new NotSupportedException 
                (Catalog.GetString ("Writing LUTs for devices with protocol version " +
                                    "0.12 is not supported anymore."));
        }

        /// <summary>
        /// Gets average count.
        /// </summary>
        public override ushort ReadAverageCount ()
        {
            return ReadUShortParameter (Protocol.ReadAverageCount);
        }

        /// <summary>
        /// Sets average count.
        /// </summary>
        /// <param name="count">Average count.</param>
        public override void WriteAverageCount (ushort count)
        {
            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.WriteAverageCount) { UShortValue = count };
            WriteParameter (parameter);
        }

        /// <summary>
        /// Gets sample count.
        /// </summary>
        public override ushort ReadSampleCount ()
        {
            return ReadUShortParameter (Protocol.ReadSampleCount);
        }

        /// <summary>
        /// Sets sample count.
        /// </summary>
        /// <param name="count">Sample count.</param>
        public override void WriteSampleCount (ushort count)
        {
            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.WriteSampleCount) { UShortValue = count };
            WriteParameter (parameter);
        }

        /// <summary>
        /// Reads ADC sample clock frequency.
        /// </summary>
        public override uint ReadClockFrequency ()
        {
            return ReadUIntParameter (Protocol.ReadClockFrequency);
        }

        /// <summary>
        /// Return firmware revision.
        /// </summary>
        internal override string ReadFirmwareRevision ()
        {
            return ReadUShortParameter (Protocol.ReadFirmwareRevision).ToString ();
        }

        /// <summary>
        /// Core spectrum acquisition code. Acquires a spectrum
        /// with the SGS.
        /// </summary>
        protected override void ReadSpectrum (
            out uint[] add_data, out double[] lambda, out double[] intensity,
            IdleTaskHandler idle_task)
        {
            // clear input buffer
            serial_interface.Purge ();
            PrintCommandInfo (Protocol.AcquireSpectrum.Query, true);

            // send acquisition command to device
            if (Write (Protocol.AcquireSpectrum.Query) != Protocol.AcquireSpectrum.Query.Length)
            {
                throw new SgsException (Catalog.GetString ("Transmission interrupted."), this);
            }

            // read command response (header)
            byte[] bytes = ReadBlocking ((uint) Protocol.HeaderLength, CurrentConfig.TimeoutMs, idle_task);

            // The first two header bytes must echo the command ID. Bytes 2 and 3 hold the data
            // length, low byte first.
            if (bytes[0] != Protocol.AcquireSpectrum.Query[0]
             || bytes[1] != Protocol.AcquireSpectrum.Query[1])
            {
                throw new SgsException (Catalog.GetString ("Wrong device response (command ID)."), this);
            }

            PrintCommandInfo (bytes, false);

            // A little-endian 16-bit value: bytes 0x14 and 0x03 give 20 + 768 = 788 data bytes.
            int data_length = bytes[2] + (bytes[3] << 8);

            // read data
            byte[] data = ReadBlocking ((uint) data_length, CurrentConfig.TimeoutMs, null);

            // All fields are little-endian. The layout is a 4-byte sample count, a 2-byte
            // overrange, then start and step wavelength in tenths (4005 gives 400.5). The 16-bit
            // intensities follow from offset 10.
            int sample_count         = data[0] + (data[1] << 8) + (data[2] << 16) + (data[3] << 24);
            int overrange            = data[4] + (data[5] << 8);
            double start_wavelength  = (data[6] + (data[7] << 8)) / 10.0;
            double delta_wavelength  = (data[8] + (data[9] << 8)) / 10.0;

            // This is double division, so a zero sample count yields infinity instead of throwing.
            double acquisition_frequency = (double) clock_frequency / sample_count / 2.0;
            // Ten fixed bytes precede the intensities, so 788 data bytes give 389 points. An odd
            // trailing byte is dropped.
            int intensity_num            = (data_length - 10) / 2;
            double integration_time      = intensity_num * acquisition_frequency * 2.0;

            lock (this)
            {
                acquisition_info = new AcquisitionInfo (acquisition_frequency, intensity_num, integration_time);
                TimeSpan time_span = DateTime.Now - creation_time;
                frequency.Add (time_span.TotalSeconds, acquisition_frequency);
            }

            add_data    = new uint[2];
            add_data[1] = (uint) overrange;
            add_data[0] = (uint) sample_count;

            lambda    = new double[intensity_num];
            intensity = new double[intensity_num];

            for (int i = 0; i < intensity_num; i++)
            {
                // The wavelengths are evenly spaced: start 400.5 and step 0.5 give 401.5 at index
                // 2. A raw intensity of 5000 becomes 0.5.
                lambda[i]    = start_wavelength + (i * delta_wavelength);
                intensity[i] = (data[10 + (2 * i)] + (data[11 + (2 * i)] << 8)) / 10000.0;
            }

            // filter faulty spectra
            if (!CheckIntensity (lambda, intensity))
            {
                throw new InvalidLUTException (Catalog.GetString ("Device returned invalid spectrum. Invalid configuration could be the reason. " +
                                                                  "Please restart the spectrometer."), this);
            }
        }

        protected new class Protocol : Device0_11.Protocol
        {
            /// <summary>
            /// Reads the current average count.
            /// </summary>
            public static readonly Parameter ReadAverageCount = new Parameter ('A', 'R', typeof (ushort), 2);

            /// <summary>
            /// Sets the current average count to be used for AcquireSpectrum.
            /// Replies 'A', 'W', average_count (2byte, little endian) 
            /// </summary>
            public static readonly Parameter WriteAverageCount = new Parameter ('A', 'W', typeof (ushort), 2);

            /// <summary>
            /// Reads the current sample count.
            /// </summary>
            public static readonly Parameter ReadSampleCount = new Parameter ('C', 'R', typeof (ushort), 2);

            /// <summary>
            /// Sets the current sample count to be used for AcquireSpectrum.
            /// </summary>
            public static readonly Parameter WriteSampleCount = new Parameter ('C', 'W', typeof (ushort), 2);

            /// <summary>
            /// Reads ADC sample clock frequency.
            /// </summary>
            public static readonly Parameter ReadClockFrequency = new Parameter ('P', 'T', typeof (uint), 4);

            /// <summary>
            /// Reads hardware revision information.
            /// </summary>
            public static readonly Parameter ReadFirmwareRevision = new Parameter ('R', 'R', typeof (ushort), 2);
            /// <summary>
            /// Check if device is programmed
            /// </summary>
            public static readonly Parameter IsProgrammed = new Parameter ('I', 'P', typeof (byte), 1);

            /// <summary>
            /// Writes a LUT to persistent memory.
            /// </summary>
            public static readonly Parameter WriteLut = new Parameter ('L', 'W', typeof (byte[]), 10012);

            /// <summary>
            /// Acquires a spectrum.
            /// </summary>
            public static readonly Parameter AcquireSpectrum = new Parameter ('A', 'S', typeof (byte[]), 0);
        }
    }
}
