/*
 * Implements protocol version 0.13 on top of Device0_12, replacing spectrum acquisition and adding
 * commands for a reference ("finder") wheel, a dimmer, temperatures, EEPROM access and key-pad
 * detection. Acquisition reads a header that now carries a status-word count, then a body with
 * sample count, overrange, wavelength grid, temperature, intensities and trailing 32-bit status
 * words, which all end up in add_data. Finder, motor and dimmer calls first check IsFinder, and
 * the protected writes switch the device to maintenance mode with the caller's key before sending.
 * Acquisition statistics and the finder state flag are updated under the instance lock, and the
 * nested Protocol class supplies the command codes and payload sizes.
 */
using System;
using System.IO.Ports;

using Obrinex.SGS.Common;
using Obrinex.SGS.SerialInterface;
using Obrinex.Unix;

namespace Obrinex.SGS.Sgs1900
{
    /// <summary>
    /// The class that stores all SGS-specific low-level parameters.
    /// </summary>
    internal class Device0_13 : Device0_12
    {
        public Device0_13 (DeviceInfo info, VersionInfo version_info) 
            : base(info, version_info)
        {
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
            byte[] bytes = ReadBlocking ((uint) (Protocol.HeaderLength + 1), CurrentConfig.TimeoutMs, idle_task);
            PrintCommandInfo (bytes, false);

            if (bytes[0] != Protocol.AcquireSpectrum.Query[0]
             || bytes[1] != Protocol.AcquireSpectrum.Query[1])
            {
                Console.WriteLine ("Wrong device response (command ID).");
                throw new SgsException (Catalog.GetString ("Wrong device response (command ID)."), this);
            }
            
            // The body length is a little-endian 16-bit value that includes the status-count byte
            // already consumed with the header, so the body read below asks for one byte less.
            int data_length = bytes[2] + (bytes[3] << 8);
            // Status words are 4 bytes each, so a count of 2 means 8 trailing bytes.
            int num_status_bytes = bytes[4] * 4;
            
            // read data
            byte[] data = ReadBlocking ((uint) data_length - 1, CurrentConfig.TimeoutMs, null);

            // All body fields are little-endian; wavelengths are sent in tenths, so a start value
            // of 4000 becomes 400.0.
            int sample_count         = data[0] + (data[1] << 8) + (data[2] << 16) + (data[3] << 24);
            int overrange            = data[4] + (data[5] << 8);
            double start_wavelength  = (data[6] + (data[7] << 8)) / 10.0;
            double delta_wavelength  = (data[8] + (data[9] << 8)) / 10.0;
            int temperature          = data[10] + (data[11] << 8);

            // If sample_count is 0 this double division yields infinity or NaN, which is why the
            // frequency history below skips such values.
            double acquisition_frequency = (double) clock_frequency / sample_count / 2.0;
            // Integer division discards the odd byte. Example: data_length 2061 with 2 status
            // words gives (2061 - 12 - 8) / 2 = 1020 points in a 2060-byte body.
            int intensity_num            = (data_length - 
                    12 - num_status_bytes) / 2;

            double integration_time      = intensity_num * acquisition_frequency * 2.0;

            // acquisition_info and the frequency history are changed under the instance lock, the
            // same lock SetFinderPosition uses for state_changed.
            lock (this)
            {
                acquisition_info = new AcquisitionInfo (acquisition_frequency, intensity_num, integration_time);
                if (!double.IsInfinity (acquisition_frequency) && !double.IsNaN (acquisition_frequency))
                {
                    TimeSpan time_span = DateTime.Now - creation_time;
                    frequency.Add (time_span.TotalSeconds, acquisition_frequency);
                }
            }

            lambda    = new double[intensity_num];
            for (int i = 0; i < intensity_num; i++)
            {
                lambda[i]    = start_wavelength + (i * delta_wavelength);
            }

            intensity = new double[intensity_num];
            for (int i = 0; i < intensity_num; i++)
            {
                // Each intensity is a little-endian 16-bit value scaled by 1/10000, so a raw 5000
                // becomes 0.5.
                intensity[i] = (data[12 + (2 * i)] + (data[13 + (2 * i)] << 8)) / 10000.0;
            }

            // filter faulty spectra
            if (!CheckIntensity (lambda, intensity))
            {
                // The check runs before add_data is built, so a rejected spectrum throws without
                // parsing the status words.
                throw new InvalidLUTException (Catalog.GetString ("Device returned invalid spectrum. Invalid configuration could be the reason. " +
                                                                  "Please restart the spectrometer."), this);
            }

            // Layout: [0] sample count, [1] overrange, [2] raw temperature, then one entry per
            // status word.
            add_data    = new uint[3 + (num_status_bytes / 4)];
            add_data[0] = (uint) sample_count;
            add_data[1] = (uint) overrange;
            add_data[2] = (uint) temperature;

            // Status words begin right after the intensity block; in the 1020-point example this
            // is 12 + 2040 = 2052, and the two words fill bytes 2052 to 2059.
            int pos = 12 + 2 * intensity_num;

            for (int i = 0; i < (num_status_bytes / 4); i++)
            {
                // Assembled little-endian from four bytes; a set top bit makes the int negative,
                // and the cast to uint keeps the same bit pattern.
                add_data[3 + i] = (uint) 
                    (data[pos + (i * 4) + 0]
                  + (data[pos + (i * 4) + 1] << 8)
                  + (data[pos + (i * 4) + 2] << 16)
                  + (data[pos + (i * 4) + 3] << 24));
            }
        }

        /// <summary>
        /// Writing LUTs is not supported for this protocol version.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="lut">LUT.</param>
        public override void WriteLut (byte[] key, Spectrometer.LUT lut)
        {
            throw new NotSupportedException
                (Catalog.GetString ("Writing LUTs for devices prior protocol version " +
                                    "0.17 is not supported anymore."));
        }

        /// <summary>
        /// Reads LUT programming timestamp.
        /// </summary>
        internal override DateTime ReadLutTimestamp ()
        {
            // The device value is passed as DateTime ticks; ticks outside the DateTime range make
            // the constructor throw, which is reported and turned into DateTime.MinValue.
            long ts = ReadLongParameter (Protocol.ReadLutDateTime);

            try
            {
                return new DateTime (ts);
            }
            catch (Exception caught)
            {
                Console.WriteLine ("Cannot set LUT timestamp: " + caught.Message);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Does nothing on devices without a finder wheel.
        /// </summary>
        public override void SetFinderPosition (int position, IdleTaskHandler idle_task, bool no_wait = false)
        {
            if (!IsFinder)
            {
                return;
            }

            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.FinderWheel)
                {
                    ByteValue = (byte) position
                };

            // A sentinel position is stored for the duration of the move, so the old position is
            // no longer reported while the wheel is changing.
            FinderPosition = int.MaxValue - 1;

            lock (this)
            {
                this.state_changed = true;
            }

            // WriteParameter catches transmission errors and reports them by returning false; that
            // case becomes an SgsException here and FinderPosition keeps the sentinel.
            if (!WriteParameter (parameter, 10000, idle_task))
            {
                throw new SgsException (Catalog.GetString ("Cannot set reference wheel position: Device returned error."), this);
            }

            FinderPosition = position;

            // The idle task is called once more after the new position has been recorded.
            if (idle_task != null)
            {
                idle_task ();
            }
        }

        public override void WriteStepperMotorParameters (byte[] key, byte[] parameters)
        {
            if (!IsFinder)
            {
                return;
            }

            // Switching to maintenance mode with the given key must precede the protected write.
            SetMaintenanceMode (key);

            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.WriteMotorParameter)
                {
                    ByteArray = parameters
                };

            if (!WriteParameter (parameter))
            {
                throw new SgsException (Catalog.GetString ("Operation failed."), this);
            }
        }

        public override byte[] ReadStepperMotorParameters ()
        {
            if (!IsFinder)
            {
                // Non-finder devices get an empty array here, whereas ReadDimmerParameter throws
                // for them.
                return new byte [0];
            }

            return ReadByteArrayParameter (Protocol.ReadMotorParameter);
        }

        public override void WriteDimmerParameter (byte[] key, byte val)
        {
            if (!IsFinder)
            {
                return;
            }

            // Same order as for the motor parameters: maintenance mode first, then the write.
            SetMaintenanceMode (key);

            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.WriteDimmerParameter) { ByteValue = val };

            if (!WriteParameter (parameter))
            {
                throw new SgsException (Catalog.GetString ("Operation failed."), this);
            }
        }

        public override byte ReadDimmerParameter ()
        {
            if (!IsFinder)
            {
                throw new NotSupportedException (Catalog.GetString ("Command (ReadDimmerParameter) is not supported by the hardware."));
            }

            return ReadByteParameter (Protocol.ReadDimmerParameter);
        }

        public override double ReadStatus ()
        {
            // The short is split into host-order bytes and reassembled with bytes[0] as the high
            // byte. Example: on a little-endian host a read value of 0x1900 gives bytes {0x00,
            // 0x19} and thus 25.
            var bytes = BitConverter.GetBytes (ReadShortParameter (Protocol.ReadStatus));
            var result = (double) (bytes [0] << 8) + (double) (bytes [1]);

            // Values outside -50..100 are reported as unsupported hardware; LastTemperature is
            // updated only for accepted readings.
            if (result < -50 || result > 100)
            {
                throw new NotSupportedException (Catalog.GetString ("Not supported by the hardware."));
            }

            LastTemperature = result;
            return result;
        }

        public override double ReadFinderTemperature ()
        {
            if (!IsFinder)
            {
                throw new NotSupportedException (Catalog.GetString ("Not supported by the hardware."));
            }

            // Decoded like ReadStatus, but the result is not stored in LastTemperature.
            var bytes = BitConverter.GetBytes (ReadShortParameter (Protocol.ReadFinderTemperature));
            var result = (double) (bytes [0] << 8) + (double) (bytes [1]);

            if (result < -50 || result > 100)
            {
                throw new NotSupportedException (Catalog.GetString ("Not supported by the hardware."));
            }

            return result;
        }

        public override bool FinderOnInitPosition ()
        {
            if (!IsFinder)
            {
                return false;
            }

            // A trigger byte of 1 means the wheel is at its init position; any other value means
            // it is not.
            return ReadByteParameter (Protocol.ReadReflexTrigger) == 1;
        }

        public override void WriteEEPROM (byte addr, int val)
        {
            // Payload is the address byte followed by the value in host byte order; on a
            // little-endian host address 3 with value 1 becomes {3, 1, 0, 0, 0}, matching the
            // 5-byte WriteEEPROM size.
            byte[] bytes = new byte[5];
            bytes [0] = addr;

            Array.Copy (BitConverter.GetBytes (val), 0, bytes, 1, 4);

            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.WriteEEPROM) 
                { ByteArray = bytes };

            if (!WriteParameter (parameter))
            {
                throw new SgsException (Catalog.GetString ("Operation failed."), this);
            }

        }

        public override int ReadEEPROM (byte addr)
        {
            // QueryHasData makes the address byte travel with the query rather than sending the
            // bare command.
            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.ReadEEPROM) 
                { 
                    ByteArray = new byte[] { addr },
                    QueryHasData = true
                };

            // The reply's first four bytes are read as an int in host byte order, mirroring
            // WriteEEPROM.
            return BitConverter.ToInt32 (ReadByteArrayParameter (parameter), 0);
        }

        internal bool ReadKeyIsProgrammed ()
        {
            // Once a true result is cached the device is never queried again; a false result is
            // re-queried on every call.
            if (!key_is_programmed)
            {
                // query status only until the key is known to be programmed,
                // since a change is very unlikely
                key_is_programmed = ReadByteParameter (Protocol.KeyIsProgrammed) == 1;
            }

            return key_is_programmed;
        }

        /// <summary>
        /// Each read of this property may cause a serial query until the key is found to be
        /// programmed.
        /// </summary>
        public override bool HasKeyPad
        {
            get
            {
                return ReadKeyIsProgrammed ();
            }
        }

        /// <summary>
        /// Hides Device0_12.Protocol so the lookups in this class resolve to these codes; each
        /// Parameter gives two command characters, the value type and the payload size that
        /// Parameter.Count checks.
        /// </summary>
        protected new class Protocol : Device0_12.Protocol
        {
            /// <summary>
            /// Reads the current LUT programming date/time stamp.
            /// </summary>
            public static readonly Parameter ReadLutDateTime = new Parameter ('D', 'L', typeof (long), 8);

            /// <summary>
            /// Writes a LUT to persistent memory.
            /// </summary>
            public static readonly Parameter WriteLut = new Parameter('L', 'W', typeof (byte[]), 10020);

            /// <summary>
            /// WO: Sets the stepper motor parameters, must be 2 bytes long.
            /// </summary>
            public static readonly Parameter WriteMotorParameter = new Parameter('M', 'O', typeof (byte[]), 2);

            /// <summary>
            /// Reads the stepper motor parameters.
            /// </summary>
            public static readonly Parameter ReadMotorParameter = new Parameter('M', 'G', typeof (byte[]), 0);

            /// <summary>
            /// Reads the current value of the dimmer device.
            /// </summary>
            public static readonly Parameter ReadDimmerParameter  = new Parameter('D', 'R', typeof (byte), 1);

            /// <summary>
            /// Sets the dimmer device to a value.
            /// </summary>
            public static readonly Parameter WriteDimmerParameter = new Parameter('D', 'W', typeof (byte), 1);

            /// <summary>
            /// Reads the current device status (at the moment only the onboard temperature).
            /// </summary>
            public static readonly Parameter ReadStatus = new Parameter('S', 'T', typeof (short), 2);

            /// <summary>
            /// Reads the current temperature at the wheel (if available)
            /// </summary>
            public static readonly Parameter ReadFinderTemperature = new Parameter('F', 'T', typeof (short), 2);

            /// <summary>
            /// Reads the current the state of the reflex trigger
            /// </summary>
            public static readonly Parameter ReadReflexTrigger = new Parameter('F', 'R', typeof (byte), 1);

            /// <summary>
            /// Test if key memory is programmed.
            /// </summary>
            public new static readonly Parameter KeyIsProgrammed = new Parameter ('K', 'P', typeof (byte), 1);

            /// <summary>
            /// Write the onboard EEPROM.
            /// </summary>
            public static readonly Parameter WriteEEPROM = new Parameter ('E', 'W', typeof (byte[]), 5);

            /// <summary>
            /// Reads a (4-byte) address from EEPROM.
            /// </summary>
            public static readonly Parameter ReadEEPROM = new Parameter ('E', 'R', typeof (byte[]), 1);
        }
    }
}
