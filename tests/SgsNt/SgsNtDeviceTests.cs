using System;
using System.Collections.Generic;
using System.Linq;
using LibUsbDotNet;
using Obrinex.SGS;
using SgsSimulator;
using Xunit;
using State = Obrinex.SGS.Common.Spectrometer.State;

namespace Obrinex.Tests.SgsNt
{
    /// <summary>
    /// SGS-NT devices (DeviceNt1_x) found and opened through DeviceList on simulated spectrometers behind CP2130 / STM32.
    /// </summary>
    [Collection("UsbBus")]
    public class SgsNtDeviceTests : IDisposable
    {
        const int CP2130_INNO_NIR = 0x00;
        const int STM32_FINDER_X = 0x2F;

        readonly List<SgsNtUsbDevice> plugged = new List<SgsNtUsbDevice>();

        SgsNtUsbDevice Plug(int product_id, string serial, byte protocol_minor, bool has_finder)
        {
            var sim = SgsNtUsbDevice.Create(product_id, serial, protocol_minor, has_finder);
            UsbBus.Attach(sim);
            plugged.Add(sim);
            return sim;
        }

        static IDevice Open(string serial)
        {
            DeviceList.Init();
            var dev = DeviceList.Get()[serial];
            Assert.NotNull(dev);
            dev.DisableInternalExceptionHandling = true;
            dev.Open();
            Assert.Equal(State.Idle, dev.GetState());
            return dev;
        }

        public void Dispose()
        {
            DeviceList.Close();
            foreach (var sim in plugged) {
                UsbBus.Detach(sim);
            }
        }

        [Fact]
        public void OpenSingleStreamAndConfig()
        {
            var sim = Plug(CP2130_INNO_NIR, "NT000101", 1, false);
            var dev = Open("NT000101");

            Assert.Equal(0x0101, dev.ProtocolVersion.Id);
            var spectrum = dev.Single();
            Assert.NotNull(spectrum);
            Assert.Equal(921, spectrum.RawIntensity.Count);
        }
    }
}
