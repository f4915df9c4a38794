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

    [Collection("UsbBus")]
    public class DeviceListTests : IDisposable
    {
        readonly string key_dir = Path.Combine(Path.GetTempPath(), "sgs-keys-" + Guid.NewGuid().ToString("N"));
        readonly List<SimulatedSgs1900> plugged = new List<SimulatedSgs1900>();

        SimulatedSgs1900 Plug(string serial, int protocol_minor)
        {
            var sim = SimulatedSgs1900.FromKeyDirectory(key_dir, serial, protocol_minor);
            UsbBus.Attach(sim);
            plugged.Add(sim);
            return sim;
        }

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
            DeviceList.Close();
            foreach (var sim in plugged) {
                UsbBus.Detach(sim);
            }
            Directory.Delete(key_dir, true);
        }

        [Theory]
        [InlineData(12)]
        [InlineData(16)]
        [InlineData(20)]
        public void OpenAndSingleSpectrum(int protocol_minor)
        {
            var sim = Plug("SGS00042", protocol_minor);
            var dev = Open("SGS00042");

            Assert.Equal(protocol_minor, dev.ProtocolVersion.Id);
            Assert.Equal("38.20", dev.FirmwareVersion);
            Assert.Equal((ushort)5000, sim.Samples);   // Open writes its default configuration
            Assert.Equal((ushort)500, sim.Average);

            var spectrum = dev.Single();
            Assert.NotNull(spectrum);
            Assert.Equal("SGS00042", spectrum.Serial);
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
            var master = DeviceKey.Read(Path.Combine(key_dir, SimulatedSgs1900.MASTER_KEY_FILE));
            var individual = DeviceKey.Read(Path.Combine(key_dir, "SGS00043.key"));
            Assert.Equal("SGS00043", individual.Serial);
            Assert.True(dev.HasKeyPad);

            var challenge = new Challenge(ChallengeType.RestrictedKeypad);
            Assert.Equal(Response.Create(master.KeyPad, challenge).Buffer, dev.ReadMasterKey(challenge.Buffer));
            Assert.Equal(Response.Create(individual.KeyPad, challenge).Buffer, dev.ReadIndividualKey(challenge.Buffer));
            Assert.NotEqual(dev.ReadMasterKey(challenge.Buffer), dev.ReadIndividualKey(challenge.Buffer));
        }
    }
}
