/*
 * Tests the SGS device list against SimulatedSgs1900 spectrometers attached to a static simulated
 * USB bus. Each test plugs a simulator with its own serial and protocol minor version, creating
 * device keys in a per-instance directory. It then reinitialises DeviceList, looks the device up
 * by serial, opens it and expects Idle. It checks results both through the device API and directly
 * on the simulator's state. Dispose closes the device list before detaching the simulators and
 * deleting the keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibUsbDotNet;
using Obrinex.Common.Cryptography;
using Obrinex.SGS;
using SgsSimulator;
using Xunit;

namespace Obrinex.Tests.Sgs
{
    /// <summary>
    /// Tests that plug simulated spectrometers into the (one, static) USB bus share this collection.
    /// </summary>
    [CollectionDefinition("UsbBus", DisableParallelization = true)]
    public class UsbBusCollection { }

    /// <summary>
    /// Tests in this class share the UsbBus collection, so they never run in parallel with the
    /// SGS-NT tests that use the same bus.
    /// </summary>
    [Collection("UsbBus")]
    public class DeviceListTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance per test, so every test gets its own key directory.
        /// </summary>
        readonly string key_dir = Path.Combine(Path.GetTempPath(), "sgs-keys-" + Guid.NewGuid().ToString("N"));
        readonly List<SimulatedSgs1900> plugged = new List<SimulatedSgs1900>();

        /// <summary>
        /// plugged remembers each attached simulator so Dispose can detach it again.
        /// </summary>
        SimulatedSgs1900 Plug(string serial, int protocol_minor)
        {
            var sim = SimulatedSgs1900.FromKeyDirectory(key_dir, serial, protocol_minor);
            UsbBus.Attach(sim);
            plugged.Add(sim);
            return sim;
        }

        /// <summary>
        /// Init runs before Get so the list is built from what is currently on the bus, including
        /// the simulator just plugged.
        /// </summary>
        static IDevice Open(string serial)
        {
            DeviceList.Init();
            var dev = DeviceList.Get()[serial];
            Assert.NotNull(dev);
            dev.Open();
            Assert.Equal(Obrinex.SGS.Common.Spectrometer.State.Idle, dev.GetState());
            return dev;
        }

        public void Dispose()
        {
            // The device list is closed first, while the simulated devices are still attached.
            DeviceList.Close();
            foreach (var sim in plugged) {
                UsbBus.Detach(sim);
            }
            Directory.Delete(key_dir, true);
        }

        [Theory]
        [InlineData(12, 12)]
        [InlineData(16, 16)]
        [InlineData(20, 20)]
        [InlineData(22, 0xc816)]    // protocol 0.22 reports 0xc816
        public void OpenAndSingleSpectrum(int protocol_minor, int protocol_id)
        {
            var sim = Plug("SGS00042", protocol_minor);
            var dev = Open("SGS00042");

            Assert.Equal(protocol_id, dev.ProtocolVersion.Id);
            Assert.Equal("38.20", dev.FirmwareVersion);
            Assert.Equal((ushort)5000, sim.Samples);   // Open writes its default configuration
            Assert.Equal((ushort)500, sim.Average);

            var spectrum = dev.Single();
            Assert.NotNull(spectrum);
            Assert.Equal("SGS00042", spectrum.Serial);
            // 901 points from 1000 to 1900 mean a 1 nm step. Index 450 is therefore 1000 + 450 =
            // 1450 nm, the wavelength passed to sim.Intensity.
            Assert.Equal(901, spectrum.RawIntensity.Count);
            Assert.Equal(1000.0, spectrum.RawIntensity.X[0], 6);
            Assert.Equal(1900.0, spectrum.RawIntensity.X[900], 6);
            Assert.Equal(sim.Intensity(1450.0), spectrum.RawIntensity.Y[450], 2);
        }

        [Fact]
        public void BothKeysAnswerTheResponseRule()
        {
            var sim = Plug("SGS00043", 20);
            var dev = Open("SGS00043");
            // Both key files come from the key directory the simulator was created from.
            var master = DeviceKey.Read(Path.Combine(key_dir, SimulatedSgs1900.MASTER_KEY_FILE));
            var individual = DeviceKey.Read(Path.Combine(key_dir, "SGS00043.key"));
            Assert.Equal("SGS00043", individual.Serial);
            Assert.True(dev.HasKeyPad);

            var challenge = new Challenge(ChallengeType.RestrictedKeypad);
            // The response is computed locally from the key pad and the challenge and must equal
            // what the device returns for the same challenge bytes.
            Assert.Equal(Response.Create(master.KeyPad, challenge).Buffer, dev.ReadMasterKey(challenge.Buffer));
            Assert.Equal(Response.Create(individual.KeyPad, challenge).Buffer, dev.ReadIndividualKey(challenge.Buffer));
            // Master and individual keys must give different responses to the same challenge.
            Assert.NotEqual(dev.ReadMasterKey(challenge.Buffer), dev.ReadIndividualKey(challenge.Buffer));
        }

        [Theory]
        [InlineData(12)]
        [InlineData(16)]
        public void TimedStream(int protocol_minor)
        {
            var sim = Plug("SGS00044", protocol_minor);
            var dev = Open("SGS00044");
            var spectra = new List<Obrinex.Spectroscopy.Spectrum>();
            var third = new System.Threading.ManualResetEventSlim();
            dev.NewStream += (d, s) => { lock (spectra) { spectra.Add(s); if (spectra.Count == 3) third.Set(); } };

            // A timed stream with TimedCount 3 should deliver exactly three spectra and then
            // return to Idle.
            dev.CurrentConfig.StreamType = Obrinex.SGS.Common.Spectrometer.StreamType.Timed;
            dev.CurrentConfig.TimedCount = 3;
            dev.StartStream();
            // Fails if the third spectrum has not arrived within 10 seconds.
            Assert.True(third.Wait(10000));
            dev.WaitForIdle(10000);

            Assert.Equal(Obrinex.SGS.Common.Spectrometer.State.Idle, dev.GetState());
            Assert.Equal(3, sim.AcquisitionCount);
            // Spectrum numbers start at 1 and follow the order in which NewStream delivered them.
            Assert.Equal(new long[] { 1, 2, 3 }, spectra.Select(s => s.Number));
        }

        [Fact]
        public void ConfigIsStoredOnTheDevice()
        {
            var sim = Plug("SGS00045", 20);
            var dev = Open("SGS00045");
            Assert.Equal("SGS00045", dev.CurrentConfig.Name);    // no name set yet

            dev.CurrentConfig.Name = "Lab 1";
            dev.CurrentConfig.Average = 100;
            dev.CurrentConfig.Samples = 2500;
            dev.WriteConfig();
            // Both values are read back from the device, not from CurrentConfig.
            Assert.Equal((ushort)100, dev.ReadAverageCount());
            Assert.Equal((ushort)2500, dev.ReadSampleCount());

            // less integration time, less signal
            Assert.Equal(sim.Intensity(1450.0), dev.Single().RawIntensity.Y[450], 2);

            // a sample count the device refuses: it keeps the one it had and measures with it
            dev.WriteSampleCount(0);
            // The simulator still holds 2500 after the refused write of 0.
            Assert.Equal((ushort)2500, sim.Samples);
            Assert.Equal(sim.Intensity(1450.0), dev.Single().RawIntensity.Y[450], 2);

            // Closing and reopening reloads the configuration, so the name must come from the
            // device.
            dev.Close();
            dev.Open();
            Assert.Equal("Lab 1", dev.CurrentConfig.Name);
        }

        [Fact]
        public void EepromLutSerialNumbersAndHardwareProperties()
        {
            var sim = Plug("SGS00046", 20);
            // The maintenance key is the 20 bytes 1, 2, ..., 20. Serial number, hardware property
            // and LUT writes below pass it.
            sim.MaintenanceKey = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();
            var dev = Open("SGS00046");

            // Writes and reads back the value in EEPROM slot 5.
            dev.WriteEEPROM(5, 123456789);
            Assert.Equal(123456789, dev.ReadEEPROM(5));

            dev.WriteSerialNumber(sim.MaintenanceKey, "SGS-0047");
            Assert.Equal("SGS-0047", dev.ReadSerialNumber());
            dev.WriteOemSerialNumber("OEM 12");
            Assert.Equal("OEM 12", dev.ReadOemSerialNumber());

            var properties = dev.HardwareProperties;
            // The simulator starts with a grid constant of 1600, and the write below changes it to
            // 1200.
            Assert.Equal(1600, properties.GridConstant);
            properties.GridConstant = 1200;
            dev.WriteHardwareProperties(sim.MaintenanceKey, properties);

            var timestamp = new DateTime(2025, 3, 1, 12, 0, 0);
            // The LUT carries its own timestamp and, among its numbers, the range 1100 to 1800.
            // After a reopen the spectrum's wavelength axis is expected to run from 1100 to 1800.
            var lut = new Obrinex.SGS.Common.Spectrometer.LUT(new float[dev.LutLength], 0.9, timestamp, new Obrinex.SGS.Common.Version(38, 20),
                                                              new Obrinex.SGS.Common.Version(2, 1), 1, 32, 1100, 1800, 1, 10, 0);
            dev.WriteLut(sim.MaintenanceKey, lut);

            dev.Close();
            dev.Open();
            Assert.Equal(1200, dev.HardwareProperties.GridConstant);
            Assert.Equal(timestamp, dev.LutTimestamp);
            var spectrum = dev.Single();
            Assert.Equal(1100.0, spectrum.RawIntensity.X.First(), 6);
            Assert.Equal(1800.0, spectrum.RawIntensity.X.Last(), 6);
        }

        [Theory]
        [InlineData(13, 33.0)]   // whole degrees
        [InlineData(16, 33.25)]
        [InlineData(20, 33.25)]  // with the firmware status
        public void VersionsAndTemperatures(int protocol_minor, double temperature)
        {
            var sim = Plug("SGS00048", protocol_minor);
            sim.Temperature = 33.25;
            var dev = Open("SGS00048");

            // the handshake asks for firmware, scan engine and hardware versions from protocol 0.15 on
            Assert.Equal(protocol_minor >= 15 ? new[] { 38 * 256 + 20, 2 * 256 + 1, 5 * 256 } : new[] { 0, 0, 0 },
                         new[] { dev.VersionInfo.FirmwareVersion.Id, dev.ScanEngineVersion.Id, dev.HardwareVersion.Id });
            Assert.Equal("38.20", dev.FirmwareVersion);
            Assert.Equal("4711", dev.FirmwareRevision);
            // The expected value depends on the protocol, as listed in the theory data, although
            // the simulator always reports 33.25.
            Assert.Equal(temperature, dev.ReadStatus(), 6);

            // the temperature history is read on opening from protocol 0.18 on
            if (protocol_minor >= 18) {
                Assert.Equal(Obrinex.SGS.SerialInterface.SpectrometerVersion.Sgs1900_V5, dev.SpectrometerVersion);
                // Four history values at an interval of 60000.
                Assert.Equal(60000, dev.TemperatureHistory.Interval);
                Assert.Equal(new[] { 30.9, 31.1, 31.3, 31.5 }, dev.TemperatureHistory.Temperatures);
            }
            else {
                Assert.Null(dev.TemperatureHistory);
            }
        }

        [Fact]
        public void RefusedCommandsReachTheCaller()
        {
            var sim = Plug("SGS00049", 20);
            var dev = Open("SGS00049");
            var exceptions = new List<SgsException>();
            // DeviceException collects errors the device list reports for its devices.
            DeviceList.Get().DeviceException += ex => exceptions.Add(ex);

            // a write without the maintenance key: the device refuses it, the call throws
            var properties = dev.HardwareProperties;
            properties.GridConstant = 1200;
            // A key of twenty 0xff bytes is not the simulator's maintenance key, so the write must
            // throw.
            Assert.Throws<SgsException>(() => dev.WriteHardwareProperties(new byte[20].Select(b => (byte)0xff).ToArray(), properties));
            // The grid constant stored in the simulator's hardware properties, a UInt16 at byte
            // offset 2, is still 1600.
            Assert.Equal(1600, BitConverter.ToUInt16(sim.HardwareProperties, 2));

            // a read the device refuses: the device list reports the device's exception, the state is unknown
            sim.RefusedCommands.Add("CR");
            Assert.Equal(0, dev.ReadSampleCount());
            Assert.Same(dev, Assert.Single(exceptions).Device);
            Assert.Equal(Obrinex.SGS.Common.Spectrometer.State.Unknown, dev.GetState());
        }

        [Fact]
        public void UnpluggedDevice()
        {
            var sim = Plug("SGS00050", 16);
            var dev = Open("SGS00050");
            var list = DeviceList.Get();
            var removed = new System.Threading.ManualResetEventSlim();
            var exceptions = new List<SgsException>();
            list.DeviceException += ex => exceptions.Add(ex);
            list.DeviceRemoved += (l, serial, name) => { if (serial == "SGS00050") removed.Set(); };

            // After detaching, Single returns null and reports exactly one exception for the
            // device.
            UsbBus.Detach(sim);
            Assert.Null(dev.Single());
            Assert.Same(dev, Assert.Single(exceptions).Device);

            // DeviceRemoved must fire for this serial within 10 seconds, after which the list no
            // longer has the device.
            Assert.True(removed.Wait(10000));
            Assert.Null(list["SGS00050"]);
        }

        [Fact]
        public void UnknownProtocolVersionIsBlacklisted()
        {
            // Protocol minor version 9 is not accepted. The device is left out of the list and its
            // serial is put on the Blacklist.
            Plug("SGS00051", 9);
            DeviceList.Init();
            var list = DeviceList.Get();
            Assert.Null(list["SGS00051"]);
            Assert.Contains("SGS00051", list.Blacklist);
        }
    }
}
