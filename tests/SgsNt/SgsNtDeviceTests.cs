/*
 * Runs SGS-NT devices on simulated spectrometers attached to a shared UsbBus, found and opened
 * through DeviceList, and checks acquisition, streaming, configuration, light source, temperature,
 * touch board, finder, key and bootloader commands against the state each simulated firmware
 * records. Plug creates a simulator, attaches it and remembers it so Dispose can close DeviceList
 * and detach it after each test. Find re-initialises DeviceList on every call so newly attached
 * simulators are enumerated, and Open then opens the device and requires it to be idle. The
 * "UsbBus" collection keeps these tests from running in parallel with others that use the same
 * bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LibUsbDotNet;
using Obrinex.Common.Cryptography;
using Obrinex.SGS;
using Obrinex.SGS.Benchtop.LightSourceControl;
using Obrinex.SGS.Benchtop.TemperatureControl;
using Obrinex.SGS.SgsNt;
using Obrinex.SGS.SgsNt.Protocol;
using SgsSimulator;
using Xunit;
using State = Obrinex.SGS.Common.Spectrometer.State;

namespace Obrinex.Tests.SgsNt
{
    /// <summary>
    /// SGS-NT devices (Prototype, DeviceNt1_1 ... DeviceNt1_8) found and opened through DeviceList, on simulated
    /// spectrometers behind a CP2130 (InnoNIR) or an STM32 (Finder X).
    /// </summary>
    [Collection("UsbBus")]
    public class SgsNtDeviceTests : IDisposable
    {
        /// <summary>
        /// Named product IDs for the simulator, one per bridge chip or device branch.
        /// </summary>
        const int CP2130_INNO_NIR = 0x00;
        const int STM32_FINDER_X = 0x2F;
        const int STM32_APO_IDENT = 0x29;

        /// <summary>
        /// Every simulator attached by Plug, so Dispose can detach each one.
        /// </summary>
        readonly List<SgsNtUsbDevice> plugged = new List<SgsNtUsbDevice>();

        SgsNtUsbDevice Plug(int product_id, string serial, byte protocol_minor, bool has_finder, byte[] master = null, byte[] individual = null)
        {
            // The optional master and individual keys are handed to the simulator unchanged;
            // without them the simulator is created with null keys.
            var sim = SgsNtUsbDevice.Create(product_id, serial, protocol_minor, has_finder, master, individual);
            UsbBus.Attach(sim);
            plugged.Add(sim);
            return sim;
        }

        /// <summary>
        /// The device from a new DeviceList.
        /// </summary>
        internal static IDevice Find(string serial)
        {
            // Init runs before every lookup so the list reflects the simulators attached so far;
            // the indexer looks the device up by serial.
            DeviceList.Init();
            return DeviceList.Get()[serial];
        }

        static IDevice Open(string serial)
        {
            var dev = Find(serial);
            Assert.NotNull(dev);
            // This is set before Open, so it already applies while the device is being opened.
            dev.DisableInternalExceptionHandling = true;
            dev.Open();
            Assert.Equal(State.Idle, dev.GetState());
            return dev;
        }

        public void Dispose()
        {
            // DeviceList is closed before the simulators are detached.
            DeviceList.Close();
            foreach (var sim in plugged) {
                UsbBus.Detach(sim);
            }
        }

        [Theory]
        [InlineData(CP2130_INNO_NIR, 0, true)]      // Prototype
        [InlineData(CP2130_INNO_NIR, 1, false)]     // DeviceNt1_1
        [InlineData(STM32_FINDER_X, 7, true)]       // DeviceNt1_7
        [InlineData(STM32_FINDER_X, 8, true)]       // DeviceNt1_8
        [InlineData(STM32_APO_IDENT, 8, true)]      // DeviceNt1_8, ApoIdent branch
        public void OpenSingleAndStream(int product_id, byte protocol_minor, bool has_finder)
        {
            // The serial joins the protocol minor with the decimal product ID, e.g. minor 7 and
            // 0x2F give "NT747", so each case uses a different serial.
            var serial = "NT" + protocol_minor + product_id;
            var sim = Plug(product_id, serial, protocol_minor, has_finder);
            var dev = Open(serial);
            // The protocol ID is 0x0100 plus the minor number, e.g. 0x0107 for minor 7.
            Assert.Equal(0x0100 | protocol_minor, dev.ProtocolVersion.Id);
            Assert.Equal("2.5.0", dev.FirmwareVersion);

            var spectrum = dev.Single(true);
            Assert.Equal(serial, spectrum.Serial);
            // 921 points from 990 to 1910 nm give a 1 nm step, so index 460 is 1450 nm.
            Assert.Equal(921, spectrum.RawIntensity.Count);
            Assert.Equal(990.0, spectrum.RawIntensity.X[0], 6);
            Assert.Equal(1910.0, spectrum.RawIntensity.X[920], 6);
            Assert.Equal(0.859, spectrum.RawIntensity.Y[460], 2);     // white at 1450 nm, in counts / 1000
            Assert.False(sim.Firmware.LightOn);                         // switched on for the acquisition only

            var streamed = new List<Obrinex.Spectroscopy.Spectrum>();
            dev.NewStream += (d, s) => { lock (streamed) streamed.Add(s); };
            dev.CurrentConfig.TimedCount = 2;
            dev.StartStream();
            // Waits at most 100 × 50 ms = 5 s, until two spectra have arrived and the device is
            // idle again.
            for (int i = 0; i < 100 && (streamed.Count < 2 || dev.GetState() != State.Idle); i++) {
                Thread.Sleep(50);
            }
            Assert.Equal(2, streamed.Count);
            // The single acquisition above sent one "RI", so the stream must account for exactly
            // two more.
            Assert.Equal(2, sim.Firmware.Received.Count(c => c == "RI") - 1);
        }

        [Fact]
        public void ConfigIsStoredOnTheDevice()
        {
            Plug(CP2130_INNO_NIR, "NT000101", 1, false);
            var dev = Open("NT000101");

            dev.CurrentConfig.Name = "Lab 3";
            // The name is written to the device; closing and reopening proves it is read back from
            // there and not kept in memory.
            dev.WriteConfig();
            dev.Close();
            dev.Open();

            Assert.Equal("Lab 3", dev.CurrentConfig.Name);
        }

        [Fact]
        public void LightSourceControl()
        {
            var sim = Plug(STM32_FINDER_X, "FX000107", 7, true);
            var dev = Open("FX000107");

            // Selecting the lamp and its voltage does not switch it on; the state stays Off until
            // the next step.
            dev.SetLightSourceConfig(null, new LightSourceConfig { LampSelection = LampSelection.Lamp1, SetLampVoltage_mV = 3000 });
            Assert.Equal(LampSelection.Lamp1, dev.CurrentLightSourceState.LampSelection);
            Assert.Equal(LightSourceState.Off, dev.CurrentLightSourceState.State);

            dev.SetFinderLightSource(true);
            Assert.True(sim.Firmware.LightOn);
            Assert.Equal(LightSourceState.OnAndStabilized, dev.CurrentLightSourceState.State);
            Assert.Equal(3000, dev.CurrentLightSourceState.ActLampVoltage_mV);

            dev.WriteLightSourceVoltages(new LightSourceSettings { Lamp1Voltage_mV = 2800, Lamp2Voltage_mV = 2900, Lamp3Voltage_mV = 3100 });
            Assert.Equal(2900, dev.LightSourceSettings.Lamp2Voltage_mV);

            // One switch-on so far gives one switched cycle for lamp 1.
            dev.ReadLightSourceOperatingTimes();
            Assert.Equal(1u, dev.LightSourceOperatingTimes.Lamp1SwitchedCycles);
            uint write_cycles = dev.LightSourceOperatingTimes.WriteCycleCount;
            dev.ResetLightSourceOperatingTimes();
            Assert.Equal(0u, dev.LightSourceOperatingTimes.Lamp1SwitchedCycles);
            // The reset zeroes the counters and itself counts as one more write cycle.
            Assert.Equal(write_cycles + 1, dev.LightSourceOperatingTimes.WriteCycleCount);

            dev.StartBurnIn(null, null);
            Assert.True(sim.Firmware.BurnIn);
        }

        [Fact]
        public void TemperatureControl()
        {
            Plug(STM32_FINDER_X, "FX100107", 7, true);
            var dev = Open("FX100107");

            dev.Temperatures.Capsule.SetTemperature = 40.0;
            dev.Temperatures.Capsule.Mode = CapsuleHeaterMode.Manual;
            dev.Temperatures.Capsule.HeaterOn = true;
            // The capsule settings are assigned on dev.Temperatures first and sent by
            // SetCapsuleTemperature; the detector below follows the same pattern.
            dev.SetCapsuleTemperature();

            dev.Temperatures.Detector.SetTemperature = 48.0;
            dev.Temperatures.Detector.Enable = true;
            dev.Temperatures.Detector.Sensor = DetectorSensorType.Amplifier;
            dev.Temperatures.Detector.PidControl.ProportionalComponent = 2.0;
            dev.SetDetectorTemperature(true);

            dev.ReadTemperatures();
            var t = dev.Temperatures;
            Assert.Equal(40.0, t.Capsule.ActualTemperature.LastTemperature, 6);
            Assert.True(t.Capsule.HeaterOn);
            Assert.Equal(48.0, t.Detector.TransisitorTemperature.LastTemperature, 6);
            Assert.Equal(DetectorSensorType.Amplifier, t.Detector.Sensor);
            Assert.Equal(HeaterState.OnAndStabilized, t.Detector.State);
            Assert.Equal(2.0, t.Detector.PidControl.ProportionalComponent, 6);
            Assert.Equal(30.5, t.Finder.LastTemperature, 6);
            Assert.Equal(35.5, t.ScanEngine.LastTemperature, 6);
            Assert.Equal(45.0f, t.Environment.Humidity);
            Assert.Equal(2, t.Capsule.ActualTemperature.Temperatures.Count);     // history: open and this read

            // The version, control value and target are written and must read back unchanged.
            dev.WriteTemperatureControlInfo(null, 2, 7, 42.5);
            dev.ReadTemperatureControlInfo(out byte version, out byte control_value, out double target);
            Assert.Equal((2, 7, 42.5), (version, control_value, target));
        }

        [Fact]
        public void TouchBoardLedsAndButtons()
        {
            var sim = Plug(STM32_FINDER_X, "FX200107", 7, true);
            var dev = Open("FX200107");

            dev.TouchBoardLEDs.LED1.LightWhite = true;
            dev.TouchBoardLEDs.LED2.LightRed = true;
            // The LED flags set above are sent together with the status LED by this call; the same
            // value must then be read back from the device.
            dev.SwitchFinderStatusLED(true, false);
            Assert.Equal(0b0010_0001, sim.Firmware.TouchButtonLights);
            Assert.Equal(0b1000_1111, sim.Firmware.HwLinkedLed);
            Assert.Equal(0b0010_0001, dev.ReadTouchButtonLightState());

            Assert.False(dev.FinderButtonPressed());
            // Pressing a button in the simulator is seen at the next poll, and the test expects
            // bit value 0b0010 to be reported as LED button 2.
            sim.Firmware.TouchButtons = 0b0010;
            Assert.True(dev.FinderButtonPressed());
            Assert.Equal(new[] { 2 }, dev.TouchBoardLEDs.ClickedLEDButtons);
        }

        [Fact]
        public void FinderWheelLightAndSamplePosition()
        {
            var sim = Plug(STM32_FINDER_X, "FX300107", 7, true);
            var dev = Open("FX300107");
            Assert.True(dev.IsFinder);
            Assert.Equal(0, sim.Firmware.FinderPosition);

            dev.SetFinderPosition(2);                       // FinderX800
            // The position index 2 reaches the simulator as the value 71168, while the device
            // reports index 2 back.
            Assert.Equal(71168, sim.Firmware.FinderPosition);
            Assert.Equal(2, dev.FinderPosition);

            // a custom triplet scan as the first acquisition after opening
            Assert.Equal(921, dev.SingleLineScan().RawIntensity.Count);
            // After the triplet scan the stepper speed must be back to the default used for single
            // scans.
            Assert.Equal(10000u, sim.Firmware.StepperSpeed);               // back to the default for single scans

            dev.SetFinderLightSource(true);
            Assert.True(dev.FinderLightSourceState);
            var lit = dev.Single(false).RawIntensity.Y[460];
            dev.SetFinderLightSource(false);
            // Both readings are taken at 1450 nm, lit and then dark, to show the finder light
            // really changes the signal.
            var dark = dev.Single(false).RawIntensity.Y[460];
            Assert.Equal(0.859, lit, 2);
            Assert.Equal(0.050, dark, 3);

            sim.Firmware.SampleHolderPosition = (byte)SampleHolderPosition.Lower;
            Assert.Equal(SampleHolderPosition.Lower, dev.GetSampleHolderPosition());

            var detection = new BaseProtocol.SamplePositionDetectionData { UpperThreshold = 11, CenterThreshold = 22, LowerThreshold = 33 };
            dev.WriteSamplePositionDetection(detection);
            // The thresholds are written and must read back field for field.
            Assert.Equal(detection, dev.ReadSamplePositionDetection());
        }

        [Fact]
        public void BothKeysAnswerTheResponseRule()
        {
            var master = new DeviceKey("master").KeyPad;
            var individual = new DeviceKey("NT100101").KeyPad;
            Plug(CP2130_INNO_NIR, "NT100101", 1, false, master, individual);
            var dev = Open("NT100101");
            Assert.True(dev.HasKeyPad);

            var challenge = new Challenge(ChallengeType.RestrictedKeypad);
            // A response computed here from the same key pad and challenge must equal what the
            // device returns, for the master key and for the individual key.
            Assert.Equal(Response.Create(master, challenge).Buffer, dev.ReadMasterKey(challenge.Buffer));
            Assert.Equal(Response.Create(individual, challenge).Buffer, dev.ReadIndividualKey(challenge.Buffer));
        }

        [Fact]
        public void FinderXBehindTheRaspberryPiSplitter()
        {
            // This simulator sits behind a serial splitter, is disposed by the using, and is
            // detached in the finally block because it is not in plugged.
            using var sim = SgsNtSerialDevice.Create(8);
            UsbBus.Attach(sim);
            try {
                var dev = Open(sim.SerialNumber);
                Assert.Equal(0x0108, dev.ProtocolVersion.Id);
                // Opening must have set the splitter's USB read timeout to 60000.
                Assert.Equal(60000u, sim.Firmware.SplitterTimeouts["usb_read"]);    // RaspianCom's 'SU' to the splitter

                Assert.Equal(0.859, dev.Single(true).RawIntensity.Y[460], 2);
                dev.Close();
            }
            finally {
                // Closed here as well as in Dispose so the device list is released before this
                // simulator is detached.
                DeviceList.Close();
                UsbBus.Detach(sim);
            }
        }

        [Fact]
        public void VersionStringAndBootloader()
        {
            var sim = Plug(STM32_FINDER_X, "FX400107", 7, true);
            var dev = Open("FX400107");

            Assert.Equal("SGS-NT 2.5 protocol 1.7", dev.ReadVersionString());

            dev.StartBootLoaderMode();
            Assert.True(sim.Firmware.InBootloader);

            // The flag is cleared so RebootToBootloader is shown to set it on its own.
            sim.Firmware.InBootloader = false;
            dev.RebootToBootloader();
            Assert.True(sim.Firmware.InBootloader);
        }
    }
}
