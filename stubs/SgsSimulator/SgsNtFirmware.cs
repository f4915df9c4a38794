// Stand-in for the firmware of an SGS-NT spectrometer (protocol versions 1.0 to 1.8, see Obrinex.SGS.SgsNt.Protocol.BaseProtocol):
// it answers the one-byte version handshake and the framed commands of DeviceNt1_1 ... DeviceNt1_8, Prototype and the splitter,
// with a simulated MEMS scan engine, finder (wheel, lamps, touch board, heaters) and key pads (answers as Response.Create).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Obrinex.SGS.Benchtop.LightSourceControl;
using Obrinex.SGS.Benchtop.TemperatureControl;
using Obrinex.Common.Cryptography;
using Obrinex.SGS.Common;
using LampState = Obrinex.SGS.Benchtop.LightSourceControl.LightSourceState;
using static Obrinex.SGS.SgsNt.Protocol.BaseProtocol;

namespace SgsSimulator
{
    public class SgsNtFirmware
    {
        const int N = SPECTRUM_LENGTH;

        readonly object sync = new object();
        readonly Queue<byte> output = new Queue<byte>();
        readonly Dictionary<byte, LutWriteData> luts = new Dictionary<byte, LutWriteData>();
        readonly Dictionary<KeyIndex, byte[]> keys = new Dictionary<KeyIndex, byte[]>();
        readonly List<string> log = new List<string>();
        readonly Stopwatch uptime = Stopwatch.StartNew();
        readonly Stopwatch lamp_on_time = new Stopwatch();

        bool maintenance;
        ushort average = 1;
        byte last_channel = (byte) ChannelType.Channel1;
        ushort msa_factor = 10000;
        string serial, name = string.Empty, oem_serial = string.Empty;
        HwPropertyData hw_properties;
        PeripheralInfoReadData peripheral;
        TcrtlInfoData tcrtl = new TcrtlInfoData(1, 0, 45.0);
        LampSelection lamps = LampSelection.All;
        ushort lamp_voltage = 3300;
        LightSourceVoltage lamp_voltages = new LightSourceVoltage { Lamp1Voltage = 3000, Lamp2Voltage = 3100, Lamp3Voltage = 3300 };
        LightSourceOperatingTimeData operating;
        uint write_cycles;
        CapsuleHeaterWriteData capsule = new CapsuleHeaterWriteData { SetTemperature = 4500, Hysteresis = 50 };
        DetectorPIDWriteData pid = new DetectorPIDWriteData { ProportionalComponent = 1.0f, IntegralComponent = 0.1f, DerivativeComponent = 0.01f };
        DetectorHeaterWriteData detector = new DetectorHeaterWriteData { SetTemperature = 5000, Enable = 1 };
        DetectorSensorType detector_sensor = DetectorSensorType.Transistor;
        SamplePositionDetectionData position_detection = new SamplePositionDetectionData { UpperThreshold = 100, CenterThreshold = 500, LowerThreshold = 900 };

        /// <summary>
        /// Firmware of a spectrometer with the given protocol version (major, minor); with a finder (peripheral) or without.
        /// </summary>
        public SgsNtFirmware(string serial_number, byte protocol_major, byte protocol_minor, bool has_finder,
                             byte[] master_key_pad = null, byte[] individual_key_pad = null)
        {
            if (master_key_pad != null) {
                keys[KeyIndex.General] = master_key_pad;
            }
            if (individual_key_pad != null) {
                keys[KeyIndex.Individual] = individual_key_pad;
            }

            serial = serial_number;
            ProtocolVersion = new[] { protocol_major, protocol_minor };
            HasFinder = has_finder;

            hw_properties = new HwPropertyData(new HardwareProperties { Type = "NT", MinWavelength = 1000, MaxWavelength = 1900, WavelengthExtension = 10 });
            peripheral = new PeripheralInfoReadData { Board = 0x07, ReferenceWheel = 1, LightSource = 1, Casing = 1, ProtocolMajor = 1, ProtocolMinor = 0, FirmwareMajor = 2, FirmwareMinor = 3 };

            // factory lookup tables of all channels: wavelengths of the sinusoidal MEMS scan
            var data = Enumerable.Range(0, N).Select(i => (float) (1450.0 - 470.0 * Math.Cos(Math.PI * (i + 0.5) / N))).ToArray();
            // The tables are computed here, not read from a device. Each of the eight masks
            // (channels 1, 2, 4 and 8, each with direction bit 0x80 clear or set) gets the same
            // cosine-spaced wavelengths: close to 980 nm at the first point, 1450 nm in the middle
            // and close to 1920 nm at the last.
            foreach (var channel in new[] { 1, 2, 4, 8 }) {
                foreach (var direction in new[] { 0x00, 0x80 }) {
                    luts[(byte) (channel | direction)] = new LutWriteData {
                        Data = data, MinWavelength = 1000, MaxWavelength = 1900, Increment = 1, ExtensionRange = 10, SkipCount = 32,
                        Timestamp = (ulong) new DateTime(2020, 1, 1).Ticks, AcquisitionChannelMask = (byte) (channel | direction)
                    };
                }
            }
        }

        #region State visible to a test or program

        public byte[] ProtocolVersion { get; }
        public byte[] FirmwareVersion { get; set; } = { 2, 5 };
        public byte[] ScanEngineVersion { get; set; } = { 1, 2 };
        public byte[] HardwareVersion { get; set; } = { 3, 0 };
        public bool HasFinder { get; set; }
        /// <summary>Optics of the finder wheel and sample window (none: all positions reflect fully).</summary>
        public FinderOptics Optics { get; set; }
        public bool LightOn { get; private set; }
        public int FinderPosition { get; private set; }
        public bool InBootloader { get; set; }
        public byte FinderStatus { get; private set; }
        public byte TouchButtonLights { get; private set; }
        public byte HwLinkedLed { get; private set; }
        public bool Fan { get; private set; }
        public bool Parked { get; private set; }
        public uint StepperSpeed { get; private set; } = 10000;
        public byte TestMode { get; private set; }
        public bool BurnIn { get; private set; }
        public Dictionary<string, uint> SplitterTimeouts { get; } = new Dictionary<string, uint>();

        /// <summary>Key that switches on the maintenance mode ('MM'), which writes of keys, LUT, serial number ... need.</summary>
        public byte[] MaintenanceKey { get; set; } = new byte[20];

        /// <summary>Buttons touched since the last query (bit mask).</summary>
        public byte TouchButtons { get; set; }

        /// <summary>Finder action button pressed since the last query.</summary>
        public bool ButtonPressed { get; set; }

        /// <summary>Position of the sample holder (SampleHolderPosition).</summary>
        public byte SampleHolderPosition { get; set; } = 1;

        /// <summary>Rewrites the next response frame (fault injection).</summary>
        public Func<byte[], byte[]> TamperNextResponse { get; set; }

        /// <summary>Commands received so far ("SC", "RI", ...).</summary>
        public List<string> Received { get; } = new List<string>();

        #endregion

        #region Byte stream

        /// <summary>
        /// Host to device: one write is one frame, or one byte of the version handshake (0, 1, 2, 4) or 3 (reboot to bootloader).
        /// </summary>
        public void Write(byte[] data)
        {
            lock (sync) {
                if (data.Length == 1) {
                    Handshake(data[0]);
                }
                else if (data.Length > 0) {
                    Frame(data);
                }
            }
        }

        /// <summary>
        /// Device to host: up to count bytes of the pending responses.
        /// </summary>
        public byte[] Read(int count)
        {
            lock (sync) {
                var data = new byte[Math.Min(count, output.Count)];
                for (int i = 0; i < data.Length; i++) {
                    data[i] = output.Dequeue();
                }
                return data;
            }
        }

        public int Available {
            get { lock (sync) { return output.Count; } }
        }

        /// <summary>Drops pending responses (power-up, buffer reset).</summary>
        public void Clear()
        {
            lock (sync) {
                output.Clear();
            }
        }

        void Handshake(byte request)
        {
            switch (request) {
                case 0: Send(ProtocolVersion); break;
                case 1: Send(FirmwareVersion); break;
                case 2: Send(ScanEngineVersion); break;
                case 4: Send(HardwareVersion); break;
                case 3: InBootloader = true; Log("Reboot to bootloader"); break;
            }
        }

        void Frame(byte[] frame)
        {
            var header = frame.Take(HEADER_LENGTH).ToArray();
            if (frame.Length < HEADER_LENGTH + TRAILER_LENGTH) {
                Reply(header, Errno.InvalidLength, null);
                return;
            }

            var address = (AddressType) frame[OFFSET_ADDRESS];
            var command = new string(new[] { (char) frame[OFFSET_CMD1], (char) frame[OFFSET_CMD2] });
            int length = BitConverter.ToUInt16(frame, OFFSET_PAYLOAD_LENGTH);
            Received.Add(command);

            if (frame.Length != HEADER_LENGTH + length + TRAILER_LENGTH) {
                Reply(header, Errno.InvalidLength, null);
                return;
            }
            if (!frame.Skip(frame.Length - TRAILER_LENGTH).SequenceEqual(ComputeChecksum(frame))) {
                Reply(header, Errno.ChecksumError, null);
                return;
            }

            var payload = frame.Skip(HEADER_LENGTH).Take(length).ToArray();
            byte[] response;
            Errno errno = Errno.Success;
            try {
                response = Execute(address, command, payload);
            }
            catch (FirmwareError e) {
                errno = e.Errno;
                response = null;
            }
            catch (ArgumentException) {
                errno = Errno.InvalidLength;    // payload too short for the structure of the command
                response = null;
            }

            Reply(header, errno, response);
        }

        void Reply(byte[] request_header, Errno errno, byte[] payload)
        {
            payload = payload ?? new byte[0];
            var frame = new byte[HEADER_LENGTH + payload.Length + TRAILER_LENGTH];
            Array.Copy(request_header, frame, Math.Min(request_header.Length, HEADER_LENGTH));
            BitConverter.GetBytes((ushort) errno).CopyTo(frame, OFFSET_ERRNO);
            BitConverter.GetBytes((ushort) payload.Length).CopyTo(frame, OFFSET_PAYLOAD_LENGTH);
            payload.CopyTo(frame, HEADER_LENGTH);
            ComputeChecksum(frame).CopyTo(frame, frame.Length - TRAILER_LENGTH);

            var tamper = TamperNextResponse;
            if (tamper != null) {
                TamperNextResponse = null;
                frame = tamper(frame);
            }
            Send(frame);
        }

        void Send(byte[] data)
        {
            foreach (var b in data) {
                output.Enqueue(b);
            }
        }

        class FirmwareError : Exception
        {
            public FirmwareError(Errno errno) : base(errno.ToString()) { Errno = errno; }
            public Errno Errno { get; }
        }

        #endregion

        #region Commands

        int Protocol => ProtocolVersion[0] << 8 | ProtocolVersion[1];

        byte[] Execute(AddressType address, string command, byte[] p)
        {
            if (address == AddressType.Splitter) {
                switch (command) {
                    case "SO": SplitterTimeouts["operation"] = Get<uint>(p); return null;
                    case "SU": SplitterTimeouts["usb_read"] = Get<uint>(p); SplitterTimeouts["usb_write"] = BitConverter.ToUInt32(p, 4); return null;
                    default: throw new FirmwareError(Errno.UnknownCommand);
                }
            }

            if (address == AddressType.Peripheral) {
                // the prototype addresses its finder directly; the peripheral answers 0 for done
                RequireFinder();
                switch (command) {
                    case "SC": return new byte[] { 0 };
                    case "FD": return Bytes(peripheral);
                    case "FP": FinderPosition = p[0]; return new byte[] { 0 };
                    case "FL": SwitchLight(p[0] != 0); return new byte[] { 0 };
                    default: throw new FirmwareError(Errno.UnknownCommand);
                }
            }

            switch (command) {
                // connection, identity, versions
                case "SC": return null;
                case "DC": SwitchLight(false); return null;
                case "VR": return Bytes(new FirmwareInfoReadData { Major = FirmwareVersion[0], Minor = FirmwareVersion[1], Patch = 0, Build = 4711 });
                case "RV": return Text(string.Format("SGS-NT {0}.{1} protocol {2}.{3}", FirmwareVersion[0], FirmwareVersion[1], ProtocolVersion[0], ProtocolVersion[1]));
                case "PT": return BitConverter.GetBytes(150000000u);
                case "MM": maintenance = p.SequenceEqual(MaintenanceKey); if (!maintenance) throw new FirmwareError(Errno.AccessDenied); Log("Maintenance mode"); return null;
                case "SR": return Text(serial);
                case "SW": Maintenance(); serial = Text(p); return null;
                case "NR": return Text(name);
                case "NW": name = Text(p); return null;
                case "QR": return Text(oem_serial);
                case "QW": oem_serial = Text(p); return null;
                case "JR": return Bytes(hw_properties);
                case "JW": Maintenance(); hw_properties = Get<HwPropertyData>(p); return null;
                case "SV": Maintenance(); HardwareVersion = new[] { p[0], p[1] }; return null;
                case "PI": Maintenance(); Log("USB PID " + Get<ushort>(p)); return null;
                case "SY": return BitConverter.GetBytes(msa_factor);
                case "SX": Maintenance(); msa_factor = Get<ushort>(p); return null;
                // The scan engine temperature is a constant here, 3550 with error flags 0,
                // whatever the simulated state.
                case "ST": return Status((short) 3550);
                case "RM": Maintenance(); return Text(string.Join("\n", log));
                case "LM": return Text(log.LastOrDefault() ?? string.Empty);
                case "SD": return null;
                case "FU": InBootloader = true; Log("Bootloader mode"); return null;
                case "OM": Maintenance(); return null;
                case "EV": Maintenance(); TestMode = p[0]; return null;
                // The sample count is read from payload bytes 1 and 2. The values are a synthetic
                // sine of amplitude 10 around 2048, not ADC readings.
                case "AV": Maintenance(); return AdcValues(BitConverter.ToUInt16(p, 1));

                // keys
                case "KW": return WriteKey(Get<KeyData>(p));
                case "KR": return ReadKey(Get<ChallengeData>(p));
                case "KP": return KeyIsProgrammed();

                // scan engine
                case "RL": return Bytes(Lut(p[0]));
                case "LW": Maintenance(); var lut = Get<LutWriteData>(p); luts[lut.AcquisitionChannelMask] = lut; Log("LUT written"); return null;
                case "AS": return Acquire(p);
                case "RI": return Intensity(p[0]);
                case "HR": RequireFinder(); return Bytes(tcrtl);
                case "HW": Maintenance(); tcrtl = Get<TcrtlInfoData>(p); return null;

                // finder
                case "FD": RequireFinder(); return Bytes(peripheral);
                case "FC": Maintenance(); RequireFinder(); SetPcbVersion(Get<HardwarePcbData>(p)); return null;
                case "FP": RequireFinder(); FinderPosition = p.Length >= 4 ? BitConverter.ToInt32(p, 0) : p[0]; return null;
                case "FL": RequireFinder(); SwitchLight(p[0] != 0); return null;
                case "FT": RequireFinder(); return Status((short) 3050);
                case "FS": RequireFinder(); var pressed = ButtonPressed; ButtonPressed = false; return new[] { (byte) (pressed ? 1 : 0) };
                case "FB": RequireFinder(); HwLinkedLed = p[0]; return null;
                case "SU": RequireFinder(); FinderStatus = p[0]; return null;
            }

            if (Protocol < 0x0102) {
                throw new FirmwareError(Errno.UnknownCommand);
            }

            RequireFinder();

            switch (command) {
                case "FQ": return FinderStatusData();
                case "FF": Fan = p[0] != 0; return null;
                case "PW": Parked = p[0] != 0; return null;
                case "PR": return new[] { (byte) (Parked ? 1 : 0) };
                case "SS": StepperSpeed = Get<uint>(p); if (StepperSpeed == 0) throw new FirmwareError(Errno.InvalidParameter); return null;
                case "TB": var touched = TouchButtons; TouchButtons = 0; return new[] { touched };
                case "TL": TouchButtonLights = p[0]; return null;
                case "ML": TouchButtonLights = p[0]; return null;
                case "QL": return new[] { TouchButtonLights };
                case "HL": HwLinkedLed = p[0]; return null;
                case "EM": TestMode = p[0]; return null;

                // light source
                case "LS": var config = Get<LightSourceConfigWriteData>(p); lamps = config.LampActSelection; lamp_voltage = config.LampSetVoltage; return null;
                case "LQ": return Bytes(LightSourceState());
                case "UR": return Bytes(lamp_voltages);
                case "UW": lamp_voltages = Get<LightSourceVoltage>(p); write_cycles++; return null;
                case "RO": return Bytes(new LightSourceOperatingTimeCounterAndWriteCycleCount { OperatingTimes = OperatingTimes(), WriteCycleCount = write_cycles });
                case "OR": operating = default; lamp_on_time.Reset(); if (LightOn) lamp_on_time.Start(); write_cycles++; return null;
                case "LI": return BitConverter.GetBytes((ushort) Math.Round(LightSourceState().LampCurrent));
                case "LV": return BitConverter.GetBytes(LightSourceState().LampActVoltage);

                // heaters and environment
                case "CC": capsule = Get<CapsuleHeaterWriteData>(p); return null;
                case "CQ": return Bytes(Capsule());
                case "CT": return BitConverter.GetBytes(Capsule().ActTemperature);
                case "HP": pid = Get<DetectorPIDWriteData>(p); return null;
                case "HE": detector = Get<DetectorHeaterWriteData>(p); return null;
                case "HT": detector_sensor = Get<DetectorSensorWriteData>(p).DestinationSensor; return null;
                case "HS": return Bytes(DetectorState());
                case "HQ": return Bytes(Detector());
                case "EQ": return Bytes(Environment());

                // sample position
                case "PP": return Bytes(new PositionDetectionSensorReadData { Position = SampleHolderPosition, Sensor1 = 512, Sensor2 = 512 });
            }

            if (Protocol >= 0x0105) {
                switch (command) {
                    case "GF": return Bytes(position_detection);
                    case "SF": position_detection = Get<SamplePositionDetectionData>(p); return null;
                }
            }

            if (Protocol >= 0x0107 && command == "BI") {
                Maintenance();
                BurnIn = true;
                lamps = LampSelection.All;
                SwitchLight(true);
                return null;
            }

            throw new FirmwareError(Errno.UnknownCommand);
        }

        void Maintenance()
        {
            if (!maintenance) {
                throw new FirmwareError(Errno.AccessDenied);
            }
        }

        void RequireFinder()
        {
            if (!HasFinder) {
                throw new FirmwareError(Errno.NoSuchDevice);
            }
        }

        void Log(string entry)
        {
            log.Add(string.Format("{0:F1}s {1}", uptime.Elapsed.TotalSeconds, entry));
        }

        #endregion

        #region Scan engine

        LutWriteData Lut(byte channel)
        {
            if (!luts.TryGetValue(channel, out var lut)) {
                throw new FirmwareError(Errno.NotProgrammed);
            }
            return lut;
        }

        byte[] Acquire(byte[] p)
        {
            // DeviceNt: average, timeout, channel, trigger; prototype: average, channel
            average = BitConverter.ToUInt16(p, 0);
            byte channel = p.Length >= 6 ? p[4] : p[2];
            if (average == 0) {
                throw new FirmwareError(Errno.InvalidParameter);
            }
            Lut(channel);
            last_channel = channel;
            return new[] { channel };
        }

        /// <summary>
        /// Raw intensities of the last acquisition: a broad white reflectance when light reaches the detector, else the dark level.
        /// </summary>
        float[] Intensities(byte channel)
        {
            var lut = Lut(channel);
            bool lit = !HasFinder || LightOn;
            // The counts are synthesised, not measured. Each is a dark level of 50 plus, when lit,
            // a bell curve of height 800 around 1450 nm and a slope of 0.02 per nm above 1000 nm,
            // times the optics' reflectance at FinderPosition. At 1450 nm with reflectance 1 that
            // gives 50 + 800 + 9 = 859. Without a finder the light counts as always on; without
            // Optics every position reflects fully.
            return lut.Data.Select(l => (float) (50.0 + (lit ? (800.0 * Math.Exp(-Math.Pow((l - 1450.0) / 500.0, 2)) + 0.02 * (l - 1000.0)) * (Optics?.Reflectance(FinderPosition, l) ?? 1.0) : 0.0))).ToArray();
        }

        byte[] Intensity(byte channel)
        {
            var data = new IntensityReadData {
                Average = average, AcquisitionChannelMask = last_channel, MemsFrequency = 250.0f, Temperature = 35.5f,
                DarkIntensity = 50.0f, Intensities = Intensities(channel)
            };

            if (Protocol < 0x0102) {
                return Bytes(data);
            }

            var status = Status();
            if (Protocol < 0x0108) {
                return Bytes(new IntensityReadDataExtended {
                    Average = data.Average, AcquisitionChannelMask = data.AcquisitionChannelMask, MemsFrequency = data.MemsFrequency,
                    Temperature = data.Temperature, DarkIntensity = data.DarkIntensity, Intensities = data.Intensities,
                    finder_temp = status.finder_temp, error_flag = status.error_flag, scan_engine_temp = status.scan_engine_temp,
                    finder_status = status.finder_status, Capsule = status.Capsule, DetectorState = status.DetectorState,
                    Detector = status.Detector, Environment = status.Environment, LightSourceState = status.LightSourceState,
                    LightSourceOperatingTime = status.LightSourceOperatingTime
                });
            }

            return Bytes(new IntensityReadDataExtendedWithoutCapsule {
                Average = data.Average, AcquisitionChannelMask = data.AcquisitionChannelMask, MemsFrequency = data.MemsFrequency,
                Temperature = data.Temperature, DarkIntensity = data.DarkIntensity, Intensities = data.Intensities,
                finder_temp = status.finder_temp, error_flag = status.error_flag, scan_engine_temp = status.scan_engine_temp,
                finder_status = status.finder_status, DetectorState = status.DetectorState, Detector = status.Detector,
                Environment = status.Environment, LightSourceState = status.LightSourceState, LightSourceOperatingTime = status.LightSourceOperatingTime
            });
        }

        byte[] AdcValues(ushort samples)
        {
            var values = Enumerable.Range(0, samples).Select(i => (ushort) (2048 + 10 * Math.Sin(i))).ToArray();
            var data = new byte[samples * 2];
            Buffer.BlockCopy(values, 0, data, 0, data.Length);
            return data;
        }

        #endregion

        #region Finder

        void SetPcbVersion(HardwarePcbData data)
        {
            peripheral.Board = data.Board;
            peripheral.ReferenceWheel = data.FinderPosition;
            peripheral.LightSource = data.LightSource;
            peripheral.Casing = data.Casing;
        }

        void SwitchLight(bool on)
        {
            if (on && !LightOn) {
                lamp_on_time.Start();
                if (lamps.HasFlag(LampSelection.Lamp1)) operating.Lamp1SwitchedCycles++;
                if (lamps.HasFlag(LampSelection.Lamp2)) operating.Lamp2SwitchedCycles++;
                if (lamps.HasFlag(LampSelection.Lamp3)) operating.Lamp3SwitchedCycles++;
            }
            if (!on) {
                lamp_on_time.Stop();
            }
            LightOn = on && HasFinder;
        }

        LightSourceOperatingTimeData OperatingTimes()
        {
            var times = operating;
            uint seconds = (uint) lamp_on_time.Elapsed.TotalSeconds;
            if (lamps.HasFlag(LampSelection.Lamp1)) times.Lamp1OperatingTime += seconds;
            if (lamps.HasFlag(LampSelection.Lamp2)) times.Lamp2OperatingTime += seconds;
            if (lamps.HasFlag(LampSelection.Lamp3)) times.Lamp3OperatingTime += seconds;
            times.SystemOperatingTime = (uint) uptime.Elapsed.TotalSeconds;
            return times;
        }

        LightSourceStateReadData LightSourceState()
        {
            // Stabilisation is only a timer here. The lamp reports OnAndStabilized once its
            // on-time, summed since the last OR, exceeds 200 ms, so after that each later
            // switch-on is stabilised at once. The current is the set voltage divided by 10, so
            // 3300 gives 330.
            return new LightSourceStateReadData {
                LampActSelection = lamps,
                State = LightOn ? (lamp_on_time.ElapsedMilliseconds > 200 ? LampState.OnAndStabilized : LampState.On)
                                : LampState.Off,
                LampSetVoltage = lamp_voltage,
                LampActVoltage = LightOn ? lamp_voltage : (ushort) 0,
                LampCurrent = LightOn ? lamp_voltage / 10.0f : 0.0f
            };
        }

        CapsuleHeaterReadData Capsule()
        {
            bool heater_on = (capsule.Mode & 0x02) != 0;
            // No heating is simulated. With bit 0x02 of Mode set, the capsule reads exactly its
            // set temperature; otherwise it reads 2500.
            return new CapsuleHeaterReadData {
                SetTemperature = capsule.SetTemperature, HysteresisTemperature = capsule.Hysteresis, Mode = capsule.Mode,
                ActTemperature = (short) (heater_on ? capsule.SetTemperature : 2500)
            };
        }

        DetectorStateReadData DetectorState()
        {
            return new DetectorStateReadData { State = detector.Enable != 0 ? HeaterState.OnAndStabilized : HeaterState.Off, Sensor = detector_sensor };
        }

        DetectorHeaterReadData Detector()
        {
            // The detector likewise reads its set temperature when enabled and 2800 otherwise, and
            // the amplifier always reads 50 above the transistor.
            short transistor = (short) (detector.Enable != 0 ? detector.SetTemperature : 2800);
            return new DetectorHeaterReadData {
                SetTemperature = detector.SetTemperature, TransistorTemperature = transistor, AmplifierTemperature = (short) (transistor + 50),
                ProportionalComponent = pid.ProportionalComponent, IntegralComponent = pid.IntegralComponent, DerivativeComponent = pid.DerivativeComponent
            };
        }

        EnvironmentReadData Environment()
        {
            // Board temperatures, pressure and humidity are constants in this stub.
            return new EnvironmentReadData { PeripheralBoardTemperature = 3000, TouchBoardTemperature = 3100, AtmosphericPressure = 1013.25f, Humidity = 45.0f };
        }

        FinderReadDataStatus Status()
        {
            // finder_temp and scan_engine_temp are constants and error_flag is always 0. Only
            // finder_status changes, following the last SU command.
            return new FinderReadDataStatus {
                finder_temp = 3050, error_flag = 0, scan_engine_temp = 3550, finder_status = FinderStatus,
                Capsule = Capsule(), DetectorState = DetectorState(), Detector = Detector(), Environment = Environment(),
                LightSourceState = LightSourceState(), LightSourceOperatingTime = OperatingTimes()
            };
        }

        byte[] FinderStatusData()
        {
            var status = Status();
            if (Protocol < 0x0108) {
                return Bytes(status);
            }
            return Bytes(new FinderReadDataStatusWithoutCapsule {
                finder_temp = status.finder_temp, error_flag = status.error_flag, scan_engine_temp = status.scan_engine_temp,
                finder_status = status.finder_status, DetectorState = status.DetectorState, Detector = status.Detector,
                Environment = status.Environment, LightSourceState = status.LightSourceState, LightSourceOperatingTime = status.LightSourceOperatingTime
            });
        }

        /// <summary>Temperature [1/100 °C] and error flags; 32 bit flags from protocol 1.7 on.</summary>
        byte[] Status(short temperature)
        {
            if (Protocol >= 0x0107) {
                return Bytes(new StatusReadDataFullError { Temperature = temperature, ErrorFlag = 0 });
            }
            return Bytes(new StatusReadData { Temperature = temperature, ErrorFlag = 0 });
        }

        #endregion

        #region Keys

        byte[] WriteKey(KeyData data)
        {
            Maintenance();
            keys[data.Index] = data.Key;
            Log("Key " + data.Index + " written");
            return null;
        }

        /// <summary>
        /// Answer of the key pad to a challenge (as the SGS1900 answers it).
        /// </summary>
        byte[] ReadKey(ChallengeData data)
        {
            if (!keys.TryGetValue(data.Index, out var key_pad)) {
                throw new FirmwareError(Errno.NotProgrammed);
            }
            try {
                return Obrinex.Common.Cryptography.Response.Create(key_pad, new Challenge(data.Challenge)).Buffer;
            }
            catch (ArgumentException) {
                throw new FirmwareError(Errno.InvalidParameter);    // the challenge cannot be solved
            }
        }

        byte[] KeyIsProgrammed()
        {
            // 0: programmed; else the number of keys still missing
            var missing = (ushort) (2 - keys.Count);
            return Protocol >= 0x0108 ? BitConverter.GetBytes(missing) : new[] { (byte) missing };
        }

        #endregion

        #region Payload helpers

        static byte[] Bytes(object data)
        {
            return TransferStruct.GetBytes(data);
        }

        static T Get<T>(byte[] payload)
        {
            return (T) TransferStruct.FromBuffer(payload, typeof(T));
        }

        static byte[] Text(string text)
        {
            return Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        static string Text(byte[] payload)
        {
            int end = Array.IndexOf(payload, (byte) 0);
            return Encoding.UTF8.GetString(payload, 0, end < 0 ? payload.Length : end);
        }

        #endregion
    }
}
