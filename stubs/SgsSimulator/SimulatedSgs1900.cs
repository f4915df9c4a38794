// Stand-in for an SGS1900 spectrometer (the hardware can't be had here): an FTDI device on the LibUsbDotNet stand-in's bus
// that answers the version handshake and the "parameter" protocol of Device0_10 ... Device0_22 from its own state
// (EEPROM, configuration, LUT, hardware properties, temperatures, key pads, what lies in its light path). Its key pads
// are DeviceKey files: <dir>/master.key (master key pad) and <dir>/<serial>.key (individual key pad); GR/KR answer
// Response.Create. Optionally a finder is attached (Finder, off by default): then FD answers its versions, the finder
// commands of Device0_10 ... Device0_20 (FL, FP, FF, SU, SI, HR, FT, LR, FE) are answered, the light comes from the
// finder's light source over its wheel position, and the acquisition's status word (AddData[2]) carries the dark signal
// that the benchtop classes read from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LibUsbDotNet;
using Obrinex.Common.Cryptography;
using Obrinex.SGS;

namespace SgsSimulator
{
    public class SimulatedSgs1900 : FtdiUsbDevice
    {
        public const string MASTER_KEY_FILE = "master.key";
        public const string DEVICES_VARIABLE = "SGS_SIMULATOR_DIR";
        public const string PROTOCOL_VARIABLE = "SGS_SIMULATOR_PROTOCOL";
        public const string LIGHT_PATH_FILE = "light-path";

        const int HEADER_LENGTH = 4;
        const int LUT_LENGTH = 2501;
        const double DARK_SIGNAL = 0.05;

        static readonly HashSet<string> FINDER_COMMANDS = new HashSet<string> { "FL", "FP", "FF", "SU", "SI", "HR", "FT", "LR", "FE" };

        readonly List<byte> input = new List<byte>();
        readonly Random noise;

        public SimulatedSgs1900(string serial, int protocol_minor, DeviceKey master_key, DeviceKey individual_key)
            : base((int)Obrinex.SGS.VendorId.FTDI, (int)Obrinex.SGS.ProductId.SGS1900_GROUP, serial, "Obrinex", "SGS1900")
        {
            Serial = serial;
            ProtocolMinor = protocol_minor;
            MasterKeyPad = master_key?.KeyPad;
            IndividualKeyPad = individual_key?.KeyPad;
            noise = new Random(serial.GetHashCode());
        }

        /// <summary>
        /// Device with the key pads of the DeviceKey files in key_dir (created with new key pads where missing).
        /// </summary>
        public static SimulatedSgs1900 FromKeyDirectory(string key_dir, string serial, int protocol_minor = 20)
        {
            Directory.CreateDirectory(key_dir);
            return new SimulatedSgs1900(serial, protocol_minor, ReadOrCreateKey(Path.Combine(key_dir, MASTER_KEY_FILE), "master"),
                                        ReadOrCreateKey(Path.Combine(key_dir, serial + ".key"), serial));
        }

        static DeviceKey ReadOrCreateKey(string path, string serial)
        {
            if (!File.Exists(path)) {
                DeviceKey.Write(new DeviceKey(serial), path);
            }
            return DeviceKey.Read(path);
        }

        /// <summary>
        /// Called by the LibUsbDotNet stand-in when LIBUSB_SIMULATOR names this assembly: attaches one device per
        /// &lt;serial&gt;.key file in SGS_SIMULATOR_DIR, with the protocol version SGS_SIMULATOR_PROTOCOL ("0.12" ... "0.22",
        /// default "0.20"; other major versions are left to the SGS-NT devices).
        /// </summary>
        public static void AttachToUsbBus()
        {
            var dir = Environment.GetEnvironmentVariable(DEVICES_VARIABLE);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
                return;
            }

            var protocol = new Obrinex.SGS.Common.Version(Environment.GetEnvironmentVariable(PROTOCOL_VARIABLE) ?? "0.20");
            if (protocol.Major != 0) {
                return;
            }
            foreach (var file in Directory.GetFiles(dir, "*.key").Where(f => Path.GetFileName(f) != MASTER_KEY_FILE)) {
                var device = FromKeyDirectory(dir, DeviceKey.Read(file).Serial, protocol.Minor);
                device.LightPathFile = Path.Combine(dir, LIGHT_PATH_FILE);
                UsbBus.Attach(device);
            }
        }

        #region State

        public string Serial { get; set; }
        public int ProtocolMinor { get; }
        public byte[] FirmwareVersion { get; set; } = { 38, 20 };
        public ushort FirmwareRevision { get; set; } = 4711;
        public byte[] ScanEngineVersion { get; set; } = { 2, 1 };
        public byte[] HardwareVersion { get; set; } = { 5, 0 };
        public uint ClockFrequency { get; set; } = 20000000;

        public string DeviceName { get; set; } = string.Empty;
        public string OemSerial { get; set; } = string.Empty;
        public ushort Samples { get; set; } = 5000;
        public ushort Average { get; set; } = 500;

        public byte[] MasterKeyPad { get; set; }
        public byte[] IndividualKeyPad { get; set; }

        /// <summary>
        /// Key that switches on the maintenance mode ('MM'), which writes of keys, LUT, serial number ... need.
        /// </summary>
        public byte[] MaintenanceKey { get; set; } = new byte[20];
        public bool MaintenanceMode { get; private set; }

        public byte[] Eeprom { get; } = new byte[1024];

        public bool LutIsProgrammed { get; set; } = true;
        public long LutTimestamp { get; set; } = new DateTime(2024, 1, 15, 10, 0, 0).Ticks;
        public float[] Lut { get; set; } = new float[LUT_LENGTH];
        public double MinWavelength { get; set; } = 1000.0;
        public double MaxWavelength { get; set; } = 1900.0;
        public double WavelengthIncrement { get; set; } = 1.0;
        public int AcquisitionOffset { get; set; } = 0;

        /// <summary>
        /// Hardware properties record as 'JR' answers it ('JW' writes its first 24 bytes).
        /// </summary>
        public byte[] HardwareProperties { get; set; } = CreateHardwareProperties();

        public int[] AdcCorrection { get; set; } = new int[9];

        /// <summary>
        /// Reflectance of what lies in the light path, per wavelength [nm]: 1.0 a white standard, 0.0 the path covered
        /// (only the detector's dark signal remains), else the sample.
        /// </summary>
        public Func<double, double> Sample { get; set; } = wavelength => 1.0;

        /// <summary>
        /// For programs: a file that stands for what a person places in the light path (AttachToUsbBus sets
        /// &lt;dir&gt;/light-path); read at each acquisition when it exists: one reflectance, or lines "wavelength reflectance"
        /// (the nearest wavelength's line counts).
        /// </summary>
        public string LightPathFile { get; set; }

        /// <summary>
        /// The attached finder's optics (reference wheel and sample window); null: no finder.
        /// </summary>
        public FinderOptics Finder { get; set; }

        /// <summary>
        /// The finder's (stabilized) light source is on from power-up; 'FL' switches it.
        /// </summary>
        public bool FinderLightOn { get; private set; } = true;
        public int FinderPosition { get; private set; }
        public double FinderTemperature { get; set; } = 30.5;

        public double Temperature { get; set; } = 31.5;
        public List<double> TemperatureHistory { get; } = new List<double> { 30.9, 31.1, 31.3, 31.5 };
        public ushort TemperatureHistoryInterval { get; set; } = 60000;

        /// <summary>
        /// Commands (two letters) the device refuses: it answers them with the error status.
        /// </summary>
        public HashSet<string> RefusedCommands { get; } = new HashSet<string>();

        /// <summary>
        /// Number of spectra the device has acquired.
        /// </summary>
        public int AcquisitionCount { get; private set; }

        static byte[] CreateHardwareProperties()
        {
            var record = new MemoryStream();
            var w = new BinaryWriter(record);
            w.Write((byte)'A'); w.Write((byte)'1');
            w.Write((ushort)1600);      // grid constant
            w.Write((ushort)100);       // incidence angle * 10
            w.Write((ushort)150);       // diffraction angle * 10
            w.Write((short)1500);       // min. temperature * 100
            w.Write((short)6000);       // max. temperature * 100
            w.Write((ushort)100);       // spectral resolution * 10
            w.Write((ushort)1);         // wavelength drift * 10
            w.Write((uint)1000);        // sensitivity
            w.Write((ushort)200);       // signal noise ratio
            w.Write((ushort)4000);      // dynamic range
            w.Write((ushort)10000);     // min. wavelength * 10
            w.Write((ushort)19000);     // max. wavelength * 10
            w.Write((ushort)10);        // wavelength increment * 10
            w.Write((ushort)100);       // wavelength extension * 10
            w.Write((ushort)1);         // min. average
            w.Write((ushort)2000);      // max. average
            w.Write((ushort)0);         // MEMS info
            w.Write((ushort)0);         // ADC configuration id
            return record.ToArray();
        }

        #endregion

        #region Protocol

        protected override void Receive(byte[] data)
        {
            if (input.Count == 0 && data.Length == 1 && data[0] < 'A') {
                Handshake(data[0]);
                return;
            }

            if (input.Count == 0 && data.Length == 2 && data[0] < 'A') {
                // one-byte command of protocol 0 (e.g. StopBurst): no answer
                return;
            }

            input.AddRange(data);
            while (input.Count >= HEADER_LENGTH) {
                int count = input[2] + (input[3] << 8);
                if (input.Count < HEADER_LENGTH + count) {
                    return;
                }

                string command = Encoding.ASCII.GetString(input.ToArray(), 0, 2);
                byte[] payload = input.Skip(HEADER_LENGTH).Take(count).ToArray();
                input.RemoveRange(0, HEADER_LENGTH + count);

                Execute(command, payload);
            }
        }

        void Handshake(byte request)
        {
            switch (request) {
                case 0x00: Send(ProtocolMinor == 22 ? new byte[] { 0xc8, 0x16 } : new byte[] { 0, (byte)ProtocolMinor }); break;   // 0.22 reports 0xc816
                case 0x01: Send(FirmwareVersion); break;
                case 0x02: Send(ScanEngineVersion); break;
                case 0x04: Send(HardwareVersion); break;
                default:   break; // 0x0D (save parameters to EEPROM): kept anyway
            }
        }

        void Answer(string command, byte[] data)
        {
            var frame = new byte[HEADER_LENGTH + data.Length];
            frame[0] = (byte)command[0];
            frame[1] = (byte)command[1];
            frame[2] = (byte)(data.Length & 0xff);
            frame[3] = (byte)(data.Length >> 8);
            Array.Copy(data, 0, frame, HEADER_LENGTH, data.Length);
            Send(frame);
        }

        void Status(string command, bool ok) => Answer(command, new[] { ok ? (byte)1 : (byte)0 });

        static byte[] Text(string value, int length) => Encoding.ASCII.GetBytes(value.PadRight(length).Substring(0, length));

        void Execute(string command, byte[] payload)
        {
            if (RefusedCommands.Contains(command) || (Finder == null && FINDER_COMMANDS.Contains(command))) {
                Status(command, false);
                return;
            }

            switch (command) {
                // ----- writes: answered with a status byte -----
                case "SC":
                case "DC": Status(command, true); return;
                case "CW": WriteCount(command, payload, count => Samples = count); return;
                case "AW": WriteCount(command, payload, count => Average = count); return;
                case "NW": DeviceName = Encoding.ASCII.GetString(payload); Status(command, true); return;
                case "QW": OemSerial = Encoding.ASCII.GetString(payload).Trim(); Status(command, true); return;
                case "MM": MaintenanceMode = payload.SequenceEqual(MaintenanceKey); Status(command, MaintenanceMode); return;
                case "EW": Array.Copy(payload, 1, Eeprom, payload[0] * 4, 4); Status(command, true); return;
                case "SW": Maintained(command, () => Serial = Encoding.ASCII.GetString(payload).Trim()); return;
                case "GW": Maintained(command, () => MasterKeyPad = payload); return;
                case "KW": Maintained(command, () => IndividualKeyPad = payload); return;
                case "JW": Maintained(command, () => Array.Copy(payload, HardwareProperties, 24)); return;
                case "SV": Maintained(command, () => HardwareVersion = payload); return;
                case "TW": Maintained(command, () => AdcCorrection = Ints(payload)); return;
                case "LW": Maintained(command, () => WriteLut(payload)); return;
                case "FL": FinderLightOn = payload[0] != 0; Status(command, true); return;
                case "FP": FinderPosition = payload[0]; Status(command, true); return;
                case "FF":                                      // fan speed
                case "SU":                                      // finder status (LEDs)
                case "SI": Status(command, true); return;       // finder idle time

                // ----- reads: answered with data -----
                case "CR": Answer(command, BitConverter.GetBytes(Samples)); return;
                case "AR": Answer(command, BitConverter.GetBytes(Average)); return;
                case "NR": Answer(command, Text(DeviceName, 20)); return;
                case "SR": Answer(command, Text(Serial, 8)); return;
                case "QR": Answer(command, Text(OemSerial, 20)); return;
                case "VR": Answer(command, BitConverter.GetBytes((ushort)((FirmwareVersion[0] << 8) | FirmwareVersion[1]))); return;
                case "RR": Answer(command, BitConverter.GetBytes(FirmwareRevision)); return;
                case "PT": Answer(command, BitConverter.GetBytes(ClockFrequency)); return;
                case "IP": Answer(command, new[] { LutIsProgrammed ? (byte)1 : (byte)0 }); return;
                case "KP": Answer(command, new[] { IndividualKeyPad != null ? (byte)1 : (byte)0 }); return;
                case "DL": Answer(command, BitConverter.GetBytes(LutTimestamp)); return;
                case "AO": Answer(command, BitConverter.GetBytes(AcquisitionOffset)); return;
                case "FD": Answer(command, FinderVersion()); return;
                case "FE": Answer(command, new byte[] { 1, 0, 1, 0 }); return;  // finder PCB hardware versions
                case "FT": Answer(command, BitConverter.GetBytes((short)Math.Round(FinderTemperature * 100))); return;
                case "HR": Answer(command, new byte[] { 1, 0 }.Concat(BitConverter.GetBytes((short)3500)).ToArray()); return; // control version 1, target 35 °C
                case "LR": Answer(command, BitConverter.GetBytes((short)0)); return;    // light source stable: ready in 0 s
                case "JR": Answer(command, HardwareProperties); return;
                case "TR": Answer(command, AdcCorrection.SelectMany(BitConverter.GetBytes).ToArray()); return;
                case "ER": Answer(command, Eeprom.Skip(payload[0] * 4).Take(4).ToArray()); return;
                case "EL": ReadRawEeprom(command, payload); return;
                case "ST": ReadStatus(command); return;
                case "TG": ReadTemperatureHistory(command); return;
                case "GR": ReadKey(command, MasterKeyPad, payload); return;
                case "KR": ReadKey(command, IndividualKeyPad, payload); return;
                case "AS": AcquireSpectrum(command); return;

                default:
                    // unknown command: error status
                    Status(command, false);
                    return;
            }
        }

        // board 4 (light source monitor), reference wheel 3 (zenith, OEM), light source 1, casing 1;
        // from protocol 0.20 on followed by the finder's protocol and firmware versions
        byte[] FinderVersion()
        {
            if (Finder == null) {
                return new byte[] { 0 };
            }
            return ProtocolMinor >= 20 ? new byte[] { 4, 3, 1, 1, 1, 0, 1, 0 } : new byte[] { 4, 3, 1, 1 };
        }

        // a count of 0 is refused, and the device keeps the one it had
        void WriteCount(string command, byte[] payload, Action<ushort> write)
        {
            ushort count = BitConverter.ToUInt16(payload, 0);
            if (count > 0) {
                write(count);
            }
            Status(command, count > 0);
        }

        void Maintained(string command, Action write)
        {
            if (MaintenanceMode) {
                write();
            }
            Status(command, MaintenanceMode);
        }

        static int[] Ints(byte[] data)
        {
            var values = new int[data.Length / 4];
            Buffer.BlockCopy(data, 0, values, 0, values.Length * 4);
            return values;
        }

        void WriteLut(byte[] payload)
        {
            LutTimestamp = BitConverter.ToInt64(payload, 0);
            AcquisitionOffset = BitConverter.ToInt32(payload, 12);
            MinWavelength = BitConverter.ToUInt16(payload, 16) / 10.0;
            MaxWavelength = BitConverter.ToUInt16(payload, 18) / 10.0;
            WavelengthIncrement = BitConverter.ToUInt16(payload, 20) / 10.0;
            Lut = Enumerable.Range(0, (payload.Length - 24) / 4).Select(i => BitConverter.ToUInt32(payload, 24 + 4 * i) / 1000f).ToArray();
            LutIsProgrammed = true;
        }

        void ReadRawEeprom(string command, byte[] payload)
        {
            int address = BitConverter.ToUInt16(payload, 0), count = BitConverter.ToUInt16(payload, 2);
            if (!MaintenanceMode || address + count > Eeprom.Length) {
                Status(command, false);
                return;
            }
            Answer(command, Eeprom.Skip(address).Take(count).ToArray());
        }

        void ReadStatus(string command)
        {
            if (ProtocolMinor == 13) {
                // protocol 0.13: whole degrees, high byte first
                var degrees = (short)Math.Round(Temperature);
                Answer(command, new[] { (byte)(degrees >> 8), (byte)(degrees & 0xff) });
                return;
            }

            var temperature = BitConverter.GetBytes((short)Math.Round(Temperature * 100));
            // from protocol 0.20 on the firmware status follows the temperature
            Answer(command, ProtocolMinor >= 20 ? temperature.Concat(BitConverter.GetBytes((short)0)).ToArray() : temperature);
        }

        void ReadTemperatureHistory(string command)
        {
            var data = BitConverter.GetBytes(TemperatureHistoryInterval)
                .Concat(TemperatureHistory.SelectMany(t => BitConverter.GetBytes((ushort)Math.Round(t * 100))));
            Answer(command, data.ToArray());
        }

        void ReadKey(string command, byte[] key_pad, byte[] challenge)
        {
            try {
                Answer(command, Response.Create(key_pad, new Challenge(challenge)).Buffer);
            }
            catch (Exception) {
                // no key pad, or the challenge cannot be solved
                Status(command, false);
            }
        }

        /// <summary>
        /// Intensity [V] at a wavelength: the dark signal plus the light source and detector response times the
        /// reflectance in the light path, proportional to the integration time (ADC samples per readout), noise
        /// decreasing with the average count.
        /// </summary>
        public double Intensity(double wavelength)
        {
            double reflectance = Finder == null ? Sample(wavelength) : FinderLightOn ? Finder.Reflectance(FinderPosition, wavelength) : 0.0;
            double response = Math.Exp(-Math.Pow((wavelength - 1450.0) / 380.0, 2)) * reflectance;
            double signal = DARK_SIGNAL + 3.0 * response * Samples / 5000.0;
            double n = (noise.NextDouble() - 0.5) * 0.004 / Math.Sqrt(Average);
            return Math.Min(4.095, Math.Max(0.001, signal + n));
        }

        void AcquireSpectrum(string command)
        {
            if (!LutIsProgrammed) {
                Status(command, false);
                return;
            }

            if (LightPathFile != null && File.Exists(LightPathFile)) {
                var lines = File.ReadAllLines(LightPathFile).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    .Where(f => f.Length > 0).Select(f => f.Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
                Sample = wavelength => lines.OrderBy(f => Math.Abs(f[0] - wavelength)).First().Last();
            }

            AcquisitionCount++;
            int count = (int)Math.Round((MaxWavelength - MinWavelength) / WavelengthIncrement) + 1;
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            if (ProtocolMinor >= 13) {
                w.Write((byte)0);                               // number of status words
            }
            w.Write((int)Samples);                              // sample count
            var intensities = Enumerable.Range(0, count).Select(i => Intensity(MinWavelength + i * WavelengthIncrement)).ToArray();
            w.Write((ushort)intensities.Count(v => v >= 4.095)); // overrange
            w.Write((ushort)Math.Round(MinWavelength * 10));
            w.Write((ushort)Math.Round(WavelengthIncrement * 10));
            if (ProtocolMinor >= 13) {
                w.Write((ushort)Math.Round(Finder == null ? Temperature * 100 : DARK_SIGNAL * 10000));
            }
            foreach (var v in intensities) {
                w.Write((ushort)Math.Round(v * 10000));
            }
            Answer(command, data.ToArray());
        }

        #endregion
    }
}
