/*
 * Drives an SGS-NT spectrometer with a finder peripheral. Each operation builds a
 * Protocol.Command, sends it through WriteCommand, treats a null or non-Response result as failure
 * and throws, and parses any struct reply with TransferStruct.FromBuffer. Acquisition paths
 * (Single, the two stream readers, SingleLineScan) append ten status values to each spectrum's
 * AddData. Those values come from Temperatures and CurrentLightSourceState, which ReadSpectrum
 * refreshes through AddDeviceDatasExtended. Single records the MEMS frequency in
 * _last_mems_frequency, and SingleLineScan uses it to derive the motor stepper speed for custom
 * triplet scans. Most finder operations first call CheckForExistingPeriphery, so they throw
 * NotSupportedException until InitPeriphery has found a peripheral.
 */
using Obrinex.SGS.Benchtop;
using Obrinex.SGS.Benchtop.FinderSetup;
using Obrinex.SGS.Benchtop.LightSourceControl;
using Obrinex.SGS.Benchtop.TemperatureControl;
using Obrinex.SGS.Benchtop.TouchBoard;
using Obrinex.SGS.Common;
using static Obrinex.SGS.Common.Spectrometer;
using Obrinex.SGS.SerialInterface;
using Obrinex.SGS.SgsNt.Protocol;
using Obrinex.Spectroscopy;
using Obrinex.Unix;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Obrinex.SGS.SgsNt
{
    /// <summary>
    /// Class for the ES22 firmware with extended protocol for the memsAdvanced finder engine
    /// </summary>
    /// <remarks>This class implements the low-level hardware commands in the device-specific execution protocol (for SGS-NT devices). Do not use methods directly unless you know what you are doing.</remarks>
    internal class DeviceNt1_2 : DeviceNt1_1
    {
        /// <summary>
        /// Map SetFinderPosition to motor positions.
        /// </summary>
        public override FinderPositionType FinderPositionType { get; protected set; } = FinderPositionType.MotorPositions;

        /// <summary>
        /// Used well beyond the touch board: the fan, park state, stepper speed and moves to finder
        /// position 0 all wait up to 20 s for a reply.
        /// </summary>
        private const int DEFAULT_TOUCH_BOARD_TIMEOUT_MS = 20000;  // touch board(button and indicator) has no dedicated response and may take a long time
        /// <summary>
        /// Numerator constant in GetStepperSpeedByAverage; the required speed scales linearly with
        /// it.
        /// </summary>
        private const int MOTOR_STEPS = 87552;

        /// <summary>
        /// Divides the averaged acquisition length in GetStepperSpeedByAverage, so a smaller factor
        /// gives a faster stepper speed.
        /// </summary>
        private const double MOTOR_STEPPER_SPEED_FACTOR = 0.78;
        /// <summary>
        /// Speed written back after every TripletScanCustom scan, including one that failed inside
        /// the try block.
        /// </summary>
        private const uint DEFAULT_STEPPER_SPEED = 10000;
        /// <summary>
        /// Value reported by MaxAverage for this firmware.
        /// </summary>
        private const int ES22Fx_MAX_AVERAGE = 12000;

        /// <summary>
        /// Set from the first AddData element of each spectrum returned by Single. Zero means no
        /// spectrum has been read yet, and in that case SingleLineScan runs one extra Single before
        /// it derives a stepper speed.
        /// </summary>
        double _last_mems_frequency = 0;

        /// <summary>
        /// Passed as the first constructor argument of every temperature object built in
        /// InitHeaters.
        /// </summary>
        protected const int TEMPERATURE_COUNT = 2;
        /// <summary>
        /// Passed as the second constructor argument of every temperature object built in
        /// InitHeaters.
        /// </summary>
        protected const int TEMPERATURE_INTERVAL_SEC = 300;
        /// <summary>
        /// Reply timeout for the capsule, detector, finder and scan-engine heater and status
        /// commands.
        /// </summary>
        protected const int TEMPERATURE_TIMEOUT_MS = 2000;

        /// <summary>
        /// Instatiate an SgsNt.
        /// </summary>
        /// <param name="info">The device information.</param>
        public DeviceNt1_2(DeviceInfo info, VersionInfo version) : base(info, version)
        {
            // FinderButtonPressed and SwitchFinderStatusLED check TouchBoardLEDs for null, so this
            // instance is what enables both of them.
            TouchBoardLEDs = new TouchBoardLEDs(TouchBoardLEDs.DeviceLEDs.FinderX);
        }

        /// <inheritdoc/>
        public override void Open(bool auto_init)
        {
            // The base open runs first. CanReadExtendedData is switched on only after it returns,
            // and AddDeviceDatasExtended returns without doing anything while the flag is false.
            base.Open(auto_init);
            this.CanReadExtendedData = true;
        }

        /// <inheritdoc/>
        public override void SetFinderFanSpeed(bool on)
        {
            // The payload is a single byte: 1 switches the fan on and 0 switches it off.
            var cmd = new Protocol.Command(Protocol.FanControl) { ByteValue = (byte)(on ? 1 : 0) };
            // A null reply is treated as failure. This same pattern is used by every write command
            // in the class.
            if (WriteCommand(cmd, DEFAULT_TOUCH_BOARD_TIMEOUT_MS, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot set finder fan speed."), this);
            }
        }

        /// <inheritdoc/>
        public override bool ReadParkStateIsLocked()
        {
            // The command carries no payload, and the reply is one byte.
            var cmd = new Protocol.Command(Protocol.ReadParkState);
            var rsp = WriteCommand(cmd, DEFAULT_TOUCH_BOARD_TIMEOUT_MS, null, true) as Protocol.Response;
            if (rsp == null)
            {
                throw new SgsException(Catalog.GetString("Cannot read park state."), this);
            }

            // Only a reply byte of exactly 1 counts as locked; 0 and any other value return false.
            return rsp.ByteValue == 1;
        }

        /// <inheritdoc/>
        public override void SetParkState(bool lock_spectrometer)
        {
            var cmd = new Protocol.Command(Protocol.WriteParkState) { ByteValue = (byte)(lock_spectrometer ? 1 : 0) };
            if (WriteCommand(cmd, DEFAULT_TOUCH_BOARD_TIMEOUT_MS, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot set park state."), this);
            }
        }

        /// <inheritdoc/>
        public override bool FinderButtonPressed()
        {
            // Returns false instead of throwing when there is no finder or the device is busy, so
            // a poller never sends a command during an acquisition.
            if (!this.is_finder || !IsIdle)
            {
                return false;
            }

            // Without an LED model the button byte cannot be decoded, so the method reports no
            // press.
            if (TouchBoardLEDs == null)
            {
                return false;
            }

            var cmd = new Protocol.Command(Protocol.ReadTouchButton);
            // Both a null reply and a reply that is not a Protocol.Response end in "not pressed"
            // rather than an exception.
            if (WriteCommand(cmd, DEFAULT_TOUCH_BOARD_TIMEOUT_MS, null, true) is not Protocol.Response rsp)
            {
                return false;
            }

            // The raw button bitmask is handed to TouchBoardLEDs, which records the clicked IDs
            // and produces the boolean result.
            return TouchBoardLEDs.SetClickedTouchButtonIDs(rsp.ByteValue);
        }

        /// <inheritdoc/>
        public override byte ReadTouchButtonLightState()
        {
            // Returns the raw light-state byte without decoding it.
            var cmd = new Protocol.Command(Protocol.ReadTouchButtonLightState);
            if (WriteCommand(cmd, DEFAULT_TOUCH_BOARD_TIMEOUT_MS, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read touch buttons."), this);
            }

            return rsp.ByteValue;
        }

        /// <inheritdoc/>
        public override void SwitchFinderStatusLED(bool hw_linked, bool blinking = false)
        {
            // Unlike FinderButtonPressed, a missing LED model here is an error, because there is
            // nothing to convert into an LED byte.
            if (TouchBoardLEDs == null)
            {
                throw new Exception(Catalog.GetString("No touch buttons available"));
            }

            // The button byte is taken before SetHwLinked changes the LED model, and the status
            // LED command is sent before the button command.
            byte button_lights = TouchBoardLEDs.ConvertTouchButtonLightsToByte();
            byte status_lights = TouchBoardLEDs.SetHwLinked(hw_linked);
            SetHwLinkedLED(status_lights);

            // The same button byte goes either to the steady-light command or to the PWM command;
            // only the command differs.
            if (!blinking)
            {
                SetTouchBoardLedLight(button_lights);
            }
            else
            {
                SetTouchBoardLedPmwMode(button_lights);
            }
        }

        /// <summary>
        /// Sends the button-light bitmask for steady lighting.
        /// </summary>
        private void SetTouchBoardLedLight(byte button_lights)
        {
            var cmd = new Protocol.Command(Protocol.SetTouchButtonLight) { ByteValue = button_lights };
            if (WriteCommand(cmd, DEFAULT_TOUCH_BOARD_TIMEOUT_MS, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot set touch button lights."), this);
            }
        }

        /// <summary>
        /// Sends the same bitmask as SetTouchBoardLedLight, but selects PWM mode, which
        /// SwitchFinderStatusLED uses when blinking is requested.
        /// </summary>
        private void SetTouchBoardLedPmwMode(byte button_lights)
        {
            var cmd = new Protocol.Command(Protocol.SetTouchButtonPmwMode) { ByteValue = button_lights };
            if (WriteCommand(cmd, DEFAULT_TOUCH_BOARD_TIMEOUT_MS, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot set touch button PWM mode."), this);
            }
        }

        /// <summary>
        /// Sends the byte returned by TouchBoardLEDs.SetHwLinked.
        /// </summary>
        private void SetHwLinkedLED(byte button_lights_on)
        {
            var cmd = new Protocol.Command(Protocol.WriteHwLinkedLED) { ByteValue = button_lights_on };
            if (WriteCommand(cmd, DEFAULT_TOUCH_BOARD_TIMEOUT_MS, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot set touch buttons."), this);
            }
        }

        /// <inheritdoc/>
        public override Obrinex.Spectroscopy.Spectrum SingleLineScan(ushort average = 3000, Spectrometer.TriggerType trigger_type = Spectrometer.TriggerType.TripletScanCustom, bool auto_finder_light = false, IdleTaskHandler idle_task = null)
        {
            // These three settings are saved so the finally block can put them back. AutoTimeout
            // is not saved; the finally block sets it to true whatever it was before.
            var old_avg = CurrentConfig.Average;
            var old_timeout = CurrentConfig.TimeoutMs;
            var old_trigger = CurrentConfig.TriggerMode;

            // Number of scan lines folded into the stepper-speed formula.
            int line_count = 1;

            // The three triplet trigger types acquire three lines; every other type counts as one
            // line.
            if (trigger_type is Spectrometer.TriggerType.TripletScan250Hz or Spectrometer.TriggerType.TripletScan250HzFirmwareLimit or Spectrometer.TriggerType.TripletScanCustom)
            {
                line_count = 3;
            }

            // The new average must be in place before GetStepperSpeedByAverage, which reads
            // CurrentConfig.Average rather than the parameter.
            CurrentConfig.Average = average;

            if (trigger_type == Spectrometer.TriggerType.TripletScanCustom)
            {
                // This extra acquisition runs with the new average but with the old trigger mode
                // and timeout. Its spectrum is discarded and is used only to fill
                // _last_mems_frequency.
                if (_last_mems_frequency == 0)
                {
                    Single(false, idle_task);   // the MEMS frequency comes with a spectrum
                }

                // For example, with a frequency value of 1000000, three lines and an average of
                // 3000, the formula is 87552*3*1/(3000*0.78) = 262656/2340 = 112.25, which rounds
                // to 112.
                Protocol.StepperSpeedWriteData obj = new() { StepperSpeed = GetStepperSpeedByAverage(CurrentConfig.Average, line_count) };
                // A low frequency or a large average can round the speed down to 0. For example, a
                // result below 0.5 gives 0 and throws here before any speed is sent.
                if (obj.StepperSpeed == 0)
                {
                    throw new Exception("Can not set stepperspeed to 0.");
                }

                var cmd = new Protocol.Command(Protocol.WriteMotorStepperSpeed)
                {
                    TransferStructValue = Protocol.TransferStruct.GetBytes(obj)
                };
                // The speed command is sent before the try block, so a failure here leaves the
                // stepper speed untouched and skips the finally block.
                if (WriteCommand(cmd, DEFAULT_TOUCH_BOARD_TIMEOUT_MS, null, true) == null)
                {
                    throw new SgsException(Catalog.GetString("Cannot set stepping speed."), this);
                }
            }

            Obrinex.Spectroscopy.Spectrum ret_val = null;

            try
            {
                // Trigger types whose numeric value is 3 or more get a fixed 120000 ms timeout
                // with auto-timeout off, and their trigger mode is applied. Lower values keep the
                // current trigger mode and timeout.
                if ((int)trigger_type >= 3)   // machine mode -> set the timeout limit to 2 minutes
                {
                    CurrentConfig.AutoTimeout = false;

                    CurrentConfig.TimeoutMs = 120000;
                    CurrentConfig.TriggerMode = trigger_type;
                }

                // Timing is measured around the overriding Single, which itself appends the ten
                // status values and updates _last_mems_frequency.
                Stopwatch receiveWatch = new();
                receiveWatch.Start();
                ret_val = Single(auto_finder_light, idle_task);
                receiveWatch.Stop();

                ret_val.AddData.ToList().AddRange(AddSpectrumAddDatas(receiveWatch.Elapsed.Seconds));
            }
            catch
            {
                throw;
            }
            finally
            {
                // Restores the saved timeout, trigger mode and average on both success and
                // failure.
                CurrentConfig.TimeoutMs = old_timeout;
                CurrentConfig.TriggerMode = old_trigger;
                CurrentConfig.AutoTimeout = true;
                current_config.Average = old_avg;

                // reset motor speed to max for single scans
                if (trigger_type == Spectrometer.TriggerType.TripletScanCustom)
                {
                    // Puts the stepper back to DEFAULT_STEPPER_SPEED. An exception thrown here
                    // replaces any exception already propagating from the try block.
                    Protocol.StepperSpeedWriteData obj = new() { StepperSpeed = DEFAULT_STEPPER_SPEED };
                    var cmd = new Protocol.Command(Protocol.WriteMotorStepperSpeed)
                    {
                        TransferStructValue = Protocol.TransferStruct.GetBytes(obj)
                    };
                    if (WriteCommand(cmd, DEFAULT_TOUCH_BOARD_TIMEOUT_MS, null, true) == null)
                    {
                        throw new SgsException(Catalog.GetString("Cannot set default stepping speed."), this);
                    }
                }
            }

            return ret_val;
        }


        /// <summary>
        /// Computes MOTOR_STEPS * line_count * (frequency / 1e6) / (average * 0.78).
        /// Convert.ToUInt32 rounds to the nearest integer, with ties going to even, and throws
        /// OverflowException when the result does not fit in a uint.
        /// </summary>
        private uint GetStepperSpeedByAverage(ushort average, int line_count)
        {
            return Convert.ToUInt32(MOTOR_STEPS * line_count * (_last_mems_frequency / 1000000) / (average * MOTOR_STEPPER_SPEED_FACTOR));
        }

        /// <inheritdoc/>
        public override Obrinex.Spectroscopy.Spectrum Single(bool auto_finder_light, IdleTaskHandler idle_task)
        {
            // Times the base acquisition so the elapsed time can be stored with the spectrum.
            Stopwatch receiveWatch = new();
            receiveWatch.Start();
            Obrinex.Spectroscopy.Spectrum retVal = base.Single(auto_finder_light, idle_task);
            receiveWatch.Stop();
            // The first AddData element is taken as the MEMS frequency. First throws
            // InvalidOperationException if the base spectrum has no AddData.
            _last_mems_frequency = retVal.AddData.First();
            // The existing AddData is copied into a list and the ten values from
            // AddSpectrumAddDatas are added after it. The array is then replaced, so consumers
            // find those values after the base entries.
            List<uint> temp = [.. retVal.AddData];
            temp.AddRange(AddSpectrumAddDatas(receiveWatch.Elapsed.Seconds));
            retVal.AddData = [.. temp];

            return retVal;
        }

        /// <inheritdoc/>
        protected override void ReadSpectrum(out double[] lambdas,
                                               out double[] intensities,
                                               out uint[] add_data,
                                               out LUT lut,
                                               out ushort average,
                                               IdleTaskHandler idle_task)
        {
            // The active channel must have a lookup table; otherwise a KeyNotFoundException naming
            // the channel is thrown before any hardware command is sent.
            if (!lookup_tables.ContainsKey(this.active_channel))
            {
                throw new KeyNotFoundException(string.Format(Catalog.GetString("Cannot find Lookup Table for acquisition channel {0}."), active_channel));
            }
            lut = lookup_tables[active_channel];

            // Triggers the acquisition with the current configuration, then reads the extended
            // intensity reply for the same channel.
            AcquireSpectrum(CurrentConfig, active_channel, idle_task);

            // The extended reply carries both the spectrum and the finder status, so no separate
            // status command is needed per spectrum.
            Protocol.IntensityReadDataExtended rspData = ReadIntensityExtended(active_channel, idle_task);

            // evaluate extended detector information
            Protocol.FinderReadDataStatus statusExt = new()
            {
                Capsule = rspData.Capsule,
                DetectorState = rspData.DetectorState,
                Detector = rspData.Detector,
                Environment = rspData.Environment,
                finder_temp = rspData.finder_temp,
                scan_engine_temp = rspData.scan_engine_temp,
                LightSourceState = rspData.LightSourceState,
                LightSourceOperatingTime = rspData.LightSourceOperatingTime,
                error_flag = rspData.error_flag,
                finder_status = rspData.finder_status
            };

            // Refreshes Temperatures, LightSourceOperatingTimes and CurrentLightSourceState from
            // this reply. AddSpectrumAddDatas reads those properties when the spectrum's extra
            // values are built.
            AddDeviceDatasExtended(statusExt);

            // after extended status data: read detector state to read fan on/off
            ReadDetectorState();

            // structure for further use
            var rspDataOld = new Protocol.IntensityReadData
            {
                AcquisitionChannelMask = rspData.AcquisitionChannelMask,
                Average = rspData.Average,
                DarkIntensity = rspData.DarkIntensity,
                Intensities = rspData.Intensities,
                MemsFrequency = rspData.MemsFrequency,
                Temperature = rspData.Temperature
            };

            // The spectrum fields are copied into the older IntensityReadData layout so that the
            // inherited ReadSpectrumData can compute wavelengths, intensities, AddData and
            // average.
            ReadSpectrumData(rspDataOld, lut, out lambdas, out intensities, out add_data, out average);
        }

        /// <summary>
        /// Sends the channel as a one-byte payload with a fixed 2000 ms timeout and decodes
        /// TransferStructValue as the extended intensity structure.
        /// </summary>
        internal Protocol.IntensityReadDataExtended ReadIntensityExtended(Protocol.ChannelType channel, IdleTaskHandler idle_task = null)
        {
            var cmd = new Protocol.Command(Protocol.ReadIntensity) { ByteValue = (byte)channel };

            if (WriteCommand(cmd, 2000, idle_task, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read intensity."), this);
            }
            return (Protocol.IntensityReadDataExtended)Protocol.TransferStruct.FromBuffer(rsp.TransferStructValue, typeof(Protocol.IntensityReadDataExtended));
        }

        /// <inheritdoc/>
        public override IEnumerable<Obrinex.Spectroscopy.Spectrum> AcquireMultiSampleSpectra(Dictionary<int, string> motor_positions, bool auto_finder_light, IdleTaskHandler idle_task)
        {
            // Only Channel1 to Channel4 and ReverseScan are accepted; any other active channel
            // throws before the finder moves.
            if (active_channel is not Protocol.ChannelType.Channel1 and not
                Protocol.ChannelType.Channel2 and not
                Protocol.ChannelType.Channel3 and not
                Protocol.ChannelType.Channel4 and not
                Protocol.ChannelType.ReverseScan)
            {
                throw new Exception(string.Format(Catalog.GetString("Cannot acquire multisample with given channel {0}."), active_channel));
            }
            List<Obrinex.Spectroscopy.Spectrum> retVal = [];

            // Each key is used as a finder position and each value as the spectrum label. Spectra
            // follow the dictionary's enumeration order, and if any move or acquisition throws,
            // the spectra collected so far are not returned.
            foreach (var pos_label in motor_positions)
            {
                // Blocks until the move is acknowledged, including the 200 ms settle wait, before
                // acquiring.
                SetFinderPosition(pos_label.Key, idle_task);

                Obrinex.Spectroscopy.Spectrum spectrum = Single(auto_finder_light, idle_task);
                spectrum.Label = pos_label.Value;

                retVal.Add(spectrum);
            }

            return retVal;
        }

        /// <summary>
        /// Calculate and add additional spectra addData.
        /// </summary>
        /// <param name="acquisition_time"></param>
        /// <returns>Array of spectra additional data.</returns>
        protected IEnumerable<uint> AddSpectrumAddDatas(int acquisition_time)
        {
            // Temperatures are scaled to hundredths of a degree. For example, 45.12 degrees
            // becomes 4512, and an unsupported capsule yields NaN.
            double tempCapsule = Temperatures.SupportsCapsule ? Temperatures.Capsule.ActualTemperature.LastTemperature * 100 : double.NaN;
            // 65535 marks "not available" throughout this method.
            double tempDetector = 65535;

            if (Temperatures.SupportsDetector)
            {
                // Only the sensor that is currently selected contributes a value; any other sensor
                // type leaves 65535.
                switch (Temperatures.Detector.Sensor)
                {
                    case DetectorSensorType.Transistor:
                        tempDetector = Temperatures.Detector.TransisitorTemperature.LastTemperature * 100;
                        break;
                    case DetectorSensorType.Amplifier:
                        tempDetector = Temperatures.Detector.AmplifierTemperature.LastTemperature * 100;
                        break;
                }
            }

            // These defaults stay in place unless the matching source below is available.
            uint led_voltage = (uint)65535;
            uint led_current = (uint)65535;
            uint led_current_fraction = (uint)65535;
            uint temp_touchboard = (uint)65535;
            uint humidity = (uint)65535;
            uint pressure = (uint)65535;

            // Lamp values are filled in only while the lamp state is On or OnAndStabilized.
            if (CurrentLightSourceState != null && (CurrentLightSourceState.State == Obrinex.SGS.Benchtop.LightSourceControl.LightSourceState.On || CurrentLightSourceState.State == Obrinex.SGS.Benchtop.LightSourceControl.LightSourceState.OnAndStabilized))
            {
                // The current is split into an integer part and four decimal places. For example,
                // 12.25 mA gives led_current 12 and led_current_fraction (0.25*10000) = 2500. The
                // casts truncate.
                led_current = (uint)CurrentLightSourceState.ActLampCurrent_mA;
                led_current_fraction = (uint)((CurrentLightSourceState.ActLampCurrent_mA - led_current) * 10000);
                led_voltage = (uint)CurrentLightSourceState.ActLampVoltage_mV;
            }

            // Touch-board temperature, humidity and pressure are each scaled by 100 and truncated
            // to uint.
            if (Temperatures.SupportsEnvironment)
            {
                temp_touchboard = (uint)(Temperatures.Environment.TouchBoardTemperature.LastTemperature * 100);
                humidity = (uint)(Temperatures.Environment.Humidity * 100);
                pressure = (uint)(Temperatures.Environment.AtmosphericPressure * 100);
            }

            // The finder temperature is stored in the slot that follows acquisition time.
            uint tempMotor = 65535;
            if (Temperatures.SupportsFinder)
            {
                tempMotor = (uint)(Temperatures.Finder.LastTemperature * 100);
            }

            // Consumers read these ten values by position, so their order is fixed: time, finder
            // temperature, lamp voltage, lamp current, touch-board temperature, humidity,
            // pressure, detector temperature, capsule temperature, current fraction.
            List<uint> MyAddDatas =
            [
                (uint)acquisition_time,
                tempMotor,
                led_voltage,
                led_current,
                temp_touchboard,
                humidity,
                pressure,
                (uint)tempDetector,
                (uint)tempCapsule,
                led_current_fraction,
            ];

            return MyAddDatas;
        }

        /// <inheritdoc/>
        public override void StartTestMode(byte test_mode)
        {
            // Without a finder this throws NotSupportedException; the mode byte is then sent with
            // the configured timeout.
            CheckForExistingPeriphery();//only for finder
            var cmd = new Protocol.Command(Protocol.StartTestMode) { ByteValue = test_mode };
            if (WriteCommand(cmd, current_config.TimeoutMs, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot start test mode."), this);
            }
        }

        #region Finder/SAMBA add datas

        /// <summary>
        /// Changes the current device datas by status information.
        /// </summary>
        /// <param name="read_status">The latest status.</param>
        protected void AddDeviceDatasExtended(Protocol.FinderReadDataStatus read_status)
        {
            // Updates made before Open has set the flag are dropped.
            if (!this.CanReadExtendedData)
            {
                return;
            }

            // GetUpdatedDeviceTemperatures receives the current Temperatures and returns the
            // object that replaces it.
            Temperatures = read_status.GetUpdatedDeviceTemperatures(Temperatures);

            // The write-cycle count comes from the previous operating-times object, or 0 when
            // there is none yet.
            uint writeCylces = LightSourceOperatingTimes?.WriteCycleCount ?? 0;
            LightSourceOperatingTimes = read_status.GetNewLightSourceOperatingTimes(writeCylces);

            // Replaced on every status update, so AddSpectrumAddDatas sees the lamp state from the
            // latest reply.
            CurrentLightSourceState = read_status.GetNewLightSourceQuery();

        }

        /// <summary>
        /// Same append step as Single, but _last_mems_frequency is not updated from streamed
        /// spectra.
        /// </summary>
        protected override Obrinex.Spectroscopy.Spectrum ReadStreamSpectrum()
        {
            Stopwatch receiveWatch = new();
            receiveWatch.Start();
            Obrinex.Spectroscopy.Spectrum retVal = base.ReadStreamSpectrum();
            receiveWatch.Stop();
            List<uint> temp = retVal.AddData.ToList();
            temp.AddRange(AddSpectrumAddDatas(receiveWatch.Elapsed.Seconds));
            retVal.AddData = temp.ToArray();

            return retVal;
        }

        /// <summary>
        /// Quick-stream variant of the same append step. It also leaves _last_mems_frequency
        /// unchanged.
        /// </summary>
        protected override Obrinex.Spectroscopy.Spectrum ReadQuickStreamSpectrum()
        {
            Stopwatch receiveWatch = new();
            receiveWatch.Start();
            Obrinex.Spectroscopy.Spectrum retVal = base.ReadQuickStreamSpectrum();
            receiveWatch.Stop();
            List<uint> temp = [.. retVal.AddData];
            temp.AddRange(AddSpectrumAddDatas(receiveWatch.Elapsed.Seconds));
            retVal.AddData = [.. temp];

            return retVal;
        }

        /// <inheritdoc/>
        public override void StartBootLoaderMode()
        {
            // Sent with a fixed 2000 ms timeout and without the finder check.
            var cmd = new Protocol.Command(Protocol.StartBootloaderModeForFirmwareUpdate);
            if (WriteCommand(cmd, 2000, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot start bootloader."), this);
            }
        }

        /// <summary>
        /// Reads the reply as a string with a fixed 2000 ms timeout.
        /// </summary>
        public override string ReadLastSystemLogEntry()
        {
            var cmd = new Protocol.Command(Protocol.ReadLastSystemLogEntry);
            if (WriteCommand(cmd, 2000, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read system log entry."), this);
            }
            return rsp.StringValue;
        }

        /// <inheritdoc/>
        public override int MaxAverage { get => ES22Fx_MAX_AVERAGE; }
        #endregion


        #region Temperature and HeaterControl
        /// <inheritdoc/>
        public override void InitHeaters()
        {
            // Replaces the whole temperature model with every source marked supported, then reads
            // them. Because of this, the read that follows throws NotSupportedException when no
            // finder is present.
            Temperatures = new DeviceTemperatures
            {
                SupportsFinder = true,
                SupportsCapsule = true,
                SupportsDetector = true,
                SupportsScanEngine = true,
                SupportsEnvironment = true,

                Capsule = new CapsuleTemperature(TEMPERATURE_COUNT, TEMPERATURE_INTERVAL_SEC),
                Detector = new DetectorTemperature(TEMPERATURE_COUNT, TEMPERATURE_INTERVAL_SEC),
                Finder = new Temperature(TEMPERATURE_COUNT, TEMPERATURE_INTERVAL_SEC),
                ScanEngine = new Temperature(TEMPERATURE_COUNT, TEMPERATURE_INTERVAL_SEC),
                Environment = new EnvironmentQuery(TEMPERATURE_COUNT, TEMPERATURE_INTERVAL_SEC),
            };

            ReadTemperatures();
        }

        /// <inheritdoc/>
        public override void ResetTemperatures()
        {
            // These capsule defaults (45.0 degrees set point, 0.5 hysteresis, manual mode, heater
            // and fan off) are only stored in memory here; SetCapsuleTemperature sends them.
            if (Temperatures.SupportsCapsule)
            {
                Temperatures.Capsule.SetTemperature = 45.0;
                Temperatures.Capsule.SetHysteresisTemperature = 0.5;
                Temperatures.Capsule.Mode = CapsuleHeaterMode.Manual;
                Temperatures.Capsule.HeaterOn = false;
                Temperatures.Capsule.FanOn = false;
            }

            // The detector parameters are sent twice: first with Reset set and the previous
            // values, then with a 50.0 degree set point, the transistor sensor, Reset cleared and
            // Enable set. Neither write sends PID values.
            if (Temperatures.SupportsDetector)
            {
                Temperatures.Detector.Reset = true;
                SetDetectorTemperature(false);
                Temperatures.Detector.SetTemperature = 50.0;
                Temperatures.Detector.Sensor = DetectorSensorType.Transistor;
                Temperatures.Detector.Reset = false;
                Temperatures.Detector.Enable = true;
                SetDetectorTemperature(false);
            }
        }

        /// <inheritdoc/>
        public override void ReadTemperatures()
        {
            // Each read refreshes its part of Temperatures, and an unsupported part is skipped
            // inside its own method.
            ReadCapsuleTemperature();
            ReadDetectorTemperature();
            ReadFinderTemperature();
            ReadScanEngineTemperature();
            ReadEnvironmentDatas();
        }

        /// <inheritdoc/>
        public override void WriteTemperatures(bool set_pid = false)
        {
            // Writes the capsule settings first and then the detector settings, passing set_pid
            // through to the detector write.
            SetCapsuleTemperature();
            SetDetectorTemperature(set_pid);
        }

        /// <inheritdoc/>
        public override void SetCapsuleTemperature()
        {
            // An unsupported capsule is skipped silently, whereas a missing finder throws on the
            // next line.
            if (!Temperatures.SupportsCapsule)
            {
                return;
            }

            CheckForExistingPeriphery();//only for finder

            //writes params to the board and MCU with the sequencer
            Protocol.CapsuleHeaterWriteData TempWriteData = new()
            {
                Hysteresis = (ushort)(Temperatures.Capsule.SetHysteresisTemperature * 100),
                SetTemperature = (ushort)(Temperatures.Capsule.SetTemperature * 100),
                Mode = Temperatures.Capsule.ModeAsBitMask
            };

            // The struct built just above stores hysteresis and set point in hundredths, so 45.0
            // and 0.5 are sent as 4500 and 50. The mode is sent as the capsule's bitmask.
            var cmd = new Protocol.Command(Protocol.WriteCapsuleHeaterState)
            {
                TransferStructValue = Protocol.TransferStruct.GetBytes(TempWriteData)
            };
            if (WriteCommand(cmd, TEMPERATURE_TIMEOUT_MS, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot write capsule state."), this);
            }
        }

        /// <inheritdoc/>
        protected virtual void ReadCapsuleTemperature()
        {
            if (!Temperatures.SupportsCapsule)
            {
                return;
            }

            CheckForExistingPeriphery();//only for finder

            var cmd = new Protocol.Command(Protocol.ReadCapsuleHeaterState);
            if (WriteCommand(cmd, TEMPERATURE_TIMEOUT_MS, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read capsule temperature."), this);
            }
            // The reply is decoded from PayloadData, and the values in hundredths are converted
            // back to degrees. For example, 4512 becomes 45.12.
            Protocol.CapsuleHeaterReadData TempReadData = (Protocol.CapsuleHeaterReadData)Protocol.TransferStruct.FromBuffer(rsp.PayloadData, typeof(Protocol.CapsuleHeaterReadData));

            Temperatures.Capsule.SetTemperature = TempReadData.SetTemperature / 100.0;
            Temperatures.Capsule.SetHysteresisTemperature = TempReadData.HysteresisTemperature / 100.0;

            // Mode comes back as a bitmask, which ConvertToMode turns back into the capsule's
            // settings. The actual temperature is added to its history rather than replacing it.
            Temperatures.Capsule.ConvertToMode(TempReadData.Mode);
            Temperatures.Capsule.ActualTemperature.Add(TempReadData.ActTemperature / 100.0);
        }

        /// <inheritdoc/>
        public override void SetDetectorTemperature(bool set_pid)
        {
            // Whether this write runs depends on the capsule support flag.
            if (!Temperatures.SupportsCapsule)
            {
                return;
            }

            CheckForExistingPeriphery();//only for finder

            Protocol.Command cmd = null;
            // PID coefficients are sent only on request, as floats, before the sensor and heater
            // parameters.
            if (set_pid)
            {

                //writes params to the board and MCU with the sequencer
                Protocol.DetectorPIDWriteData TempWriteData = new()
                {
                    ProportionalComponent = (float)Temperatures.Detector.PidControl.ProportionalComponent,
                    IntegralComponent = (float)Temperatures.Detector.PidControl.IntegralComponent,
                    DerivativeComponent = (float)Temperatures.Detector.PidControl.DerivativeComponent
                };

                cmd = new Protocol.Command(Protocol.WriteDetectorHeaterPid)
                {
                    TransferStructValue = Protocol.TransferStruct.GetBytes(TempWriteData)
                };
                if (WriteCommand(cmd, TEMPERATURE_TIMEOUT_MS, null, true) == null)
                {
                    throw new SgsException(Catalog.GetString("Cannot write detector PID data."), this);
                }
            }

            // Selects which detector sensor the heater regulates on, as held in
            // Temperatures.Detector.Sensor.
            Protocol.DetectorSensorWriteData sensorObj = new()
            {
                DestinationSensor = Temperatures.Detector.Sensor
            };

            cmd = new Protocol.Command(Protocol.SetDetectorHeaterSensor)
            {
                TransferStructValue = Protocol.TransferStruct.GetBytes(sensorObj)
            };

            if (WriteCommand(cmd, TEMPERATURE_TIMEOUT_MS, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot write detector PID data."), this);
            }

            // The set point is sent in hundredths, and Enable and Reset are sent as 0 or 1 bytes.
            Protocol.DetectorHeaterWriteData detectorObj = new()
            {
                SetTemperature = (ushort)(Temperatures.Detector.SetTemperature * 100),
                Enable = Convert.ToByte(Temperatures.Detector.Enable),
                Reset = Convert.ToByte(Temperatures.Detector.Reset)
            };
            cmd = new Protocol.Command(Protocol.WriteDetectorHeaterParams)
            {
                TransferStructValue = Protocol.TransferStruct.GetBytes(detectorObj)
            };
            if (WriteCommand(cmd, TEMPERATURE_TIMEOUT_MS, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot write detector state."), this);
            }
        }

        /// <inheritdoc/>
        protected virtual void ReadDetectorTemperature()
        {
            if (!Temperatures.SupportsDetector)
            {
                return;
            }

            CheckForExistingPeriphery();//only for finder

            var cmd = new Protocol.Command(Protocol.ReadDetectorHeaterParams);
            if (WriteCommand(cmd, TEMPERATURE_TIMEOUT_MS, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read detector temperature."), this);
            }

            // The set point is converted back from hundredths. Both sensor readings are appended
            // to their histories, and the PID values overwrite the local ones.
            Protocol.DetectorHeaterReadData detectorObj = (Protocol.DetectorHeaterReadData)Protocol.TransferStruct.FromBuffer(rsp.PayloadData, typeof(Protocol.DetectorHeaterReadData));
            Temperatures.Detector.SetTemperature = detectorObj.SetTemperature / 100.0;
            Temperatures.Detector.TransisitorTemperature.Add(detectorObj.TransistorTemperature / 100.0);
            Temperatures.Detector.AmplifierTemperature.Add(detectorObj.AmplifierTemperature / 100.0);

            Temperatures.Detector.PidControl.ProportionalComponent = detectorObj.ProportionalComponent;
            Temperatures.Detector.PidControl.IntegralComponent = detectorObj.IntegralComponent;
            Temperatures.Detector.PidControl.DerivativeComponent = detectorObj.DerivativeComponent;

            // State and sensor come from a separate command, so a complete detector read takes two
            // round trips.
            ReadDetectorState();
        }

        protected void ReadDetectorState()
        {
            if (!Temperatures.SupportsDetector)
            {
                return;
            }

            CheckForExistingPeriphery();//only for finder

            var cmd = new Protocol.Command(Protocol.ReadDetectorHeaterState);
            if (WriteCommand(cmd, TEMPERATURE_TIMEOUT_MS, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read detector state."), this);
            }

            // The sensor reported here overwrites the local selection, which decides which
            // detector temperature AddSpectrumAddDatas reports.
            Protocol.DetectorStateReadData detectorObj = (Protocol.DetectorStateReadData)Protocol.TransferStruct.FromBuffer(rsp.PayloadData, typeof(Protocol.DetectorStateReadData));
            Temperatures.Detector.State = detectorObj.State;

            Temperatures.Detector.Sensor = detectorObj.Sensor;
        }

        /// <inheritdoc/>
        protected virtual void ReadFinderTemperature()
        {
            if (!Temperatures.SupportsFinder)
            {
                return;
            }

            CheckForExistingPeriphery();//only for finder

            // Uses the same command as ReadFinderDataExtended, but decodes TransferStructValue as
            // StatusReadData and keeps only the temperature.
            var cmd = new Protocol.Command(Protocol.ReadFinderStatus);
            if (WriteCommand(cmd, TEMPERATURE_TIMEOUT_MS, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read Finder temperature."), this);
            }

            Protocol.StatusReadData rspObj = (Protocol.StatusReadData)Protocol.TransferStruct.FromBuffer(rsp.TransferStructValue, typeof(Protocol.StatusReadData));
            Temperatures.Finder.Add(rspObj.Temperature / 100.0);
        }

        /// <inheritdoc/>
        protected virtual void ReadScanEngineTemperature()
        {
            if (!Temperatures.SupportsScanEngine)
            {
                return;
            }

            CheckForExistingPeriphery();//only for finder

            // Uses the base protocol's ReadStatus command rather than a finder command, and keeps
            // only its temperature in hundredths.
            var cmd = new Protocol.Command(DeviceNt1_1.Protocol.ReadStatus);
            if (WriteCommand(cmd, TEMPERATURE_TIMEOUT_MS, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read status."), this);
            }

            Protocol.StatusReadData rspObj = (Protocol.StatusReadData)Protocol.TransferStruct.FromBuffer(rsp.TransferStructValue, typeof(Protocol.StatusReadData));
            Temperatures.ScanEngine.Add(rspObj.Temperature / 100.0);
        }

        /// <inheritdoc/>
        public override void ReadEnvironmentDatas()
        {
            if (!Temperatures.SupportsEnvironment)
            {
                return;
            }

            CheckForExistingPeriphery();//only for finder

            var cmd = new Protocol.Command(Protocol.ReadEnvironmentParams);
            // Uses the configured timeout rather than TEMPERATURE_TIMEOUT_MS.
            if (WriteCommand(cmd, current_config.TimeoutMs, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read environment parameters."), this);
            }

            // Board temperatures are divided by 100 and added to their histories; pressure and
            // humidity are stored as received.
            Protocol.EnvironmentReadData environmentParams = (Protocol.EnvironmentReadData)Protocol.TransferStruct.FromBuffer(rsp.PayloadData, typeof(Protocol.EnvironmentReadData));
            if (Temperatures.SupportsEnvironment)
            {
                Temperatures.Environment.PeripheralBoardTemperature.Add(environmentParams.PeripheralBoardTemperature / 100);
                Temperatures.Environment.TouchBoardTemperature.Add(environmentParams.TouchBoardTemperature / 100);
                Temperatures.Environment.AtmosphericPressure = environmentParams.AtmosphericPressure;
                Temperatures.Environment.Humidity = environmentParams.Humidity;
            }
        }
        #endregion

        /// <inheritdoc/>
        protected override void InitPeriphery()
        {
            // A returned peripheral info means a finder is attached; null means the device runs
            // without one.
            Protocol.PeripheralInfoReadData? peripheralInfo = ReadPeripheralInfo();

            if (peripheralInfo.HasValue)
            {
                // is_finder is set before the calls below, because SetFinderPosition returns early
                // and the light-source methods throw unless IsFinder reports a finder.
                this.is_finder = true;
                FinderVersion = new(peripheralInfo.Value.VersionBytes);
                // Moves the finder to position 0, which uses the long 20 s timeout.
                SetFinderPosition(0, null);
                // The voltages must be read first, because the configuration below takes the lamp
                // 3 voltage from LightSourceSettings.
                ReadLightSourceVoltages();
                LightSourceConfig config = new()
                {
                    LampSelection = LampSelection.All,
                    SetLampVoltage_mV = LightSourceSettings.Lamp3Voltage_mV
                };
                SetLightSourceConfig(null, config);
                // This sends a second configuration, with the voltage that LightSourceSettings
                // gives for all lamps.
                ResetLightSourceStats();
            }
            else
            {
                this.is_finder = false;
            }
        }

        /// <inheritdoc/>
        public override void SetFinderPosition(int position, IdleTaskHandler idle_task, bool no_wait = false)
        {
            // Without a finder the call does nothing, unlike most finder commands, which throw.
            if (!this.IsFinder)
            {
                return;
            }

            var cmd = new Protocol.Command(new Protocol.Command(Protocol.PeripheralSetFinderPosition))
            {
                ByteValue = (byte)position
            };

            // FinderPosition holds int.MaxValue - 1 while the move is pending. It stays there if
            // the command fails, and state_changed is set under the instance lock.
            FinderPosition = int.MaxValue - 1;
            lock (this)
            {
                state_changed = true;
            }
            // Moving to position 0 may take up to 20 s; every other position gets 10 s.
            int timeout = position == 0 ? DEFAULT_TOUCH_BOARD_TIMEOUT_MS : 10000;
            if (WriteCommand(cmd, timeout, idle_task, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot set motor position."), this);
            }

            // FinderPosition is updated only after the move is acknowledged. Unless no_wait is
            // set, the device reports Waiting, runs the idle task, pauses 200 ms and returns to
            // Idle.
            FinderPosition = position;
            if (!no_wait)
            {
                SetState(Spectrometer.State.Waiting);
                idle_task?.Invoke();
                Thread.Sleep(200);
                SetState(Spectrometer.State.Idle);
            }
        }

        /// <inheritdoc/>
        public override void ResetLightSourceStats()
        {
            // Resets by configuring all lamps with the voltage that LightSourceSettings returns
            // for all lamps; SetLightSourceConfig then switches the source off and reads the state
            // back.
            CheckForExistingPeriphery();//only for finder

            var config = new LightSourceConfig() { LampSelection = LampSelection.All };
            config.SetLampVoltage_mV = LightSourceSettings.GetVoltageByLamp(config.LampSelection);
            SetLightSourceConfig(null, config);
        }

        /// <inheritdoc/>
        public override void SetLightSourceConfig(byte[] key, LightSourceConfig config)
        {
            CheckForExistingPeriphery();//only for finder

            // The finder light is switched off before the new lamp selection and voltage are
            // written.
            SetFinderLightSource(false, null);

            Protocol.LightSourceConfigWriteData obj = new()
            {
                LampActSelection = config.LampSelection,
                LampSetVoltage = config.SetLampVoltage_mV
            };

            var cmd = new Protocol.Command(Protocol.WriteLightSourceConfig)
            {
                TransferStructValue = Protocol.TransferStruct.GetBytes(obj)
            };

            if (WriteCommand(cmd, current_config.TimeoutMs, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot set light source config."), this);
            }

            // Reads the state back so that CurrentLightSourceState matches what the device
            // accepted.
            ReadLightSourceState();
        }

        /// <inheritdoc/>
        public override void ReadLightSourceState()
        {
            CheckForExistingPeriphery();//only for finder

            var cmd = new Protocol.Command(Protocol.ReadLightSourceState);
            if (WriteCommand(cmd, current_config.TimeoutMs, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read light source state."), this);
            }

            // The reply replaces CurrentLightSourceState completely, which AddSpectrumAddDatas
            // uses for the lamp values.
            Protocol.LightSourceStateReadData obj = (Protocol.LightSourceStateReadData)Protocol.TransferStruct.FromBuffer(rsp.PayloadData, typeof(Protocol.LightSourceStateReadData));

            CurrentLightSourceState = new LightSourceQuery
            {
                LampSelection = obj.LampActSelection,
                State = obj.State,
                SetLampVoltage_mV = obj.LampSetVoltage,
                ActLampVoltage_mV = obj.LampActVoltage,
                ActLampCurrent_mA = obj.LampCurrent
            };
        }

        /// <inheritdoc/>
        public override void ReadLightSourceVoltages()
        {
            CheckForExistingPeriphery();//only for finder

            var cmd = new Protocol.Command(Protocol.ReadLightSourceVoltage);
            if (WriteCommand(cmd, current_config.TimeoutMs, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read light source voltages."), this);
            }

            // The three lamp voltages and the reserved field replace LightSourceSettings as a
            // whole.
            Protocol.LightSourceVoltage obj = (Protocol.LightSourceVoltage)Protocol.TransferStruct.FromBuffer(rsp.PayloadData, typeof(Protocol.LightSourceVoltage));

            LightSourceSettings = new LightSourceSettings
            {
                Lamp1Voltage_mV = obj.Lamp1Voltage,
                Lamp2Voltage_mV = obj.Lamp2Voltage,
                Lamp3Voltage_mV = obj.Lamp3Voltage,
                Reserved = obj.Reserve
            };
        }

        /// <inheritdoc/>
        public override void WriteLightSourceVoltages(LightSourceSettings light_voltages)
        {
            CheckForExistingPeriphery();//only for finder

            // The voltage struct is built straight from the given settings.
            Protocol.LightSourceVoltage obj = new(light_voltages);

            var cmd = new Protocol.Command(Protocol.WriteLightSourceVoltage)
            {
                TransferStructValue = Protocol.TransferStruct.GetBytes(obj)
            };

            if (WriteCommand(cmd, current_config.TimeoutMs, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot write light source voltages."), this);
            }

            // Reads the voltages back so that LightSourceSettings matches the device.
            ReadLightSourceVoltages();
        }

        /// <inheritdoc/>
        public override void ReadFinderDataExtended()
        {
            CheckForExistingPeriphery();//only for finder

            var cmd = new Protocol.Command(Protocol.ReadFinderStatus);
            if (WriteCommand(cmd, current_config.TimeoutMs, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read Finder status data."), this);
            }

            // Decodes PayloadData as the full finder status and routes it through the same update
            // path as ReadSpectrum, followed by the detector state read.
            Protocol.FinderReadDataStatus rspObj = (Protocol.FinderReadDataStatus)Protocol.TransferStruct.FromBuffer(rsp.PayloadData, typeof(Protocol.FinderReadDataStatus));

            AddDeviceDatasExtended(rspObj);

            // after extended status data: read detector state to read fan on/off
            ReadDetectorState();
        }

        /// <inheritdoc/>
        public override void ReadLightSourceOperatingTimes()
        {
            CheckForExistingPeriphery();//only for finder

            var cmd = new Protocol.Command(Protocol.ReadLightSourceOperatingTimeCounter);
            if (WriteCommand(cmd, current_config.TimeoutMs, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot write light source voltages."), this);
            }

            // The counter reply is turned into a LightSourceOperatingTimes object, which replaces
            // the current one.
            Protocol.LightSourceOperatingTimeCounterAndWriteCycleCount rspObj = (Protocol.LightSourceOperatingTimeCounterAndWriteCycleCount)Protocol.TransferStruct.FromBuffer(rsp.PayloadData, typeof(Protocol.LightSourceOperatingTimeCounterAndWriteCycleCount));

            LightSourceOperatingTimes = rspObj.GetLightSourceOperatingTimesAndWriteCycleCount();
        }

        /// <inheritdoc/>
        public override void ResetLightSourceOperatingTimes()
        {
            CheckForExistingPeriphery();//only for finder

            // After the reset, the counters are read back so that LightSourceOperatingTimes shows
            // the new values.
            var cmd = new Protocol.Command(Protocol.ResetLightSourceOperatingTimeCounter);
            if (WriteCommand(cmd, current_config.TimeoutMs, null, true) == null)
            {
                throw new SgsException(Catalog.GetString("Cannot write light source voltages."), this);
            }

            ReadLightSourceOperatingTimes();
        }

        /// <inheritdoc/>
        public override Protocol.PositionDetectionSensorReadData ReadSamplePositionDetectionSensors()
        {
            CheckForExistingPeriphery();//only for finder
            var cmd = new Protocol.Command(Protocol.ReadSamplePositionDetectionSensors);
            if (WriteCommand(cmd, current_config.TimeoutMs, null, true) is not Protocol.Response rsp)
            {
                throw new SgsException(Catalog.GetString("Cannot read sample position detection."), this);
            }

            // Returned to the caller without being stored on the device.
            Protocol.PositionDetectionSensorReadData rspObj = (Protocol.PositionDetectionSensorReadData)Protocol.TransferStruct.FromBuffer(rsp.PayloadData, typeof(Protocol.PositionDetectionSensorReadData));

            return rspObj;
        }

        /// <summary>
        /// Guard used by most finder operations; without a finder it throws NotSupportedException.
        /// </summary>
        protected void CheckForExistingPeriphery()
        {
            if (!this.IsFinder)
            {
                throw new NotSupportedException(Catalog.GetString("Not supported by the hardware."));   //this is always a protocol extension so no support -> exit
            }
        }

        /// <summary>
        /// New protocol commands for the Extended Version e.g. Light Source Control
        /// </summary>
        protected new class Protocol : DeviceNt1_1.Protocol
        {
            /// <summary>
            /// Holds the command table for the extended protocol. Each entry pairs two characters
            /// with a payload type and size (1 for a byte, Marshal.SizeOf for a struct, 0 with null
            /// for none) and a reply type, or null when no reply data is expected.
            /// </summary>
            internal Protocol()
            {
            }

            /// <summary>
            /// Declares the extended intensity structure as its reply type, which
            /// ReadIntensityExtended decodes.
            /// </summary>
            public static readonly Protocol.Command ReadIntensity = new(IN_INTENSITY, 'R', 'I', typeof(byte), 1, typeof(Protocol.IntensityReadDataExtended));

            /// <summary>
            /// Shared by ReadFinderTemperature and ReadFinderDataExtended, which decode the reply
            /// as different structures.
            /// </summary>
            public static readonly Protocol.Command ReadFinderStatus = new(IN_INTENSITY, 'F', 'Q', null, 0, typeof(Protocol.FinderReadDataStatus));
            /// <summary>
            /// Used by SingleLineScan, both to set the derived speed and to restore the default
            /// speed.
            /// </summary>
            public static readonly Protocol.Command WriteMotorStepperSpeed = new(IN_INTENSITY, 'S', 'S', typeof(Protocol.StepperSpeedWriteData), (ushort)Marshal.SizeOf(typeof(Protocol.StepperSpeedWriteData)), null);

            /// <summary>
            /// Write and read pair used by SetLightSourceConfig and ReadLightSourceState.
            /// </summary>
            public static readonly Protocol.Command WriteLightSourceConfig = new(IN_INTENSITY, 'L', 'S', typeof(Protocol.LightSourceConfigWriteData), (ushort)Marshal.SizeOf(typeof(Protocol.LightSourceConfigWriteData)), null);
            public static readonly Protocol.Command ReadLightSourceState = new(IN_INTENSITY, 'L', 'Q', null, 0, typeof(Protocol.LightSourceStateReadData));

            /// <summary>
            /// One-byte commands for fan, park state and touch board; the read variants return one
            /// byte.
            /// </summary>
            public static readonly Protocol.Command FanControl = new(IN_INTENSITY, 'F', 'F', typeof(byte), 1, null);
            public static readonly Protocol.Command WriteParkState = new(IN_INTENSITY, 'P', 'W', typeof(byte), 1, null);
            public static readonly Protocol.Command ReadParkState = new(IN_INTENSITY, 'P', 'R', null, 0, typeof(byte));
            public static readonly Protocol.Command ReadTouchButton = new(IN_INTENSITY, 'T', 'B', null, 0, typeof(byte));
            public static readonly Protocol.Command SetTouchButtonLight = new(IN_INTENSITY, 'T', 'L', typeof(byte), 1, null);
            public static readonly Protocol.Command SetTouchButtonPmwMode = new(IN_INTENSITY, 'M', 'L', typeof(byte), 1, null);
            public static readonly Protocol.Command ReadTouchButtonLightState = new(IN_INTENSITY, 'Q', 'L', null, 0, typeof(byte));
            public static readonly Protocol.Command WriteHwLinkedLED = new(IN_INTENSITY, 'H', 'L', typeof(byte), 1, null);

            /// <summary>
            /// Capsule heater write and query used by SetCapsuleTemperature and
            /// ReadCapsuleTemperature.
            /// </summary>
            public static readonly Protocol.Command WriteCapsuleHeaterState = new(IN_INTENSITY, 'C', 'C', typeof(Protocol.CapsuleHeaterWriteData), (ushort)Marshal.SizeOf(typeof(Protocol.CapsuleHeaterWriteData)), null);
            public static readonly Protocol.Command ReadCapsuleHeaterState = new(IN_INTENSITY, 'C', 'Q', null, 0, typeof(Protocol.CapsuleHeaterReadData));

            /// <summary>
            /// Detector heater commands; SetDetectorTemperature sends them in the order PID,
            /// sensor, parameters.
            /// </summary>
            public static readonly Protocol.Command WriteDetectorHeaterPid = new(IN_INTENSITY, 'H', 'P', typeof(Protocol.DetectorPIDWriteData), (ushort)Marshal.SizeOf(typeof(Protocol.DetectorPIDWriteData)), null);
            public static readonly Protocol.Command WriteDetectorHeaterParams = new(IN_INTENSITY, 'H', 'E', typeof(Protocol.DetectorHeaterWriteData), (ushort)Marshal.SizeOf(typeof(Protocol.DetectorHeaterWriteData)), null);
            public static readonly Protocol.Command SetDetectorHeaterSensor = new(IN_INTENSITY, 'H', 'T', typeof(Protocol.DetectorSensorWriteData), (ushort)Marshal.SizeOf(typeof(Protocol.DetectorSensorWriteData)), null);
            public static readonly Protocol.Command ReadDetectorHeaterState = new(IN_INTENSITY, 'H', 'S', null, 0, typeof(Protocol.DetectorStateReadData));
            public static readonly Protocol.Command ReadDetectorHeaterParams = new(IN_INTENSITY, 'H', 'Q', null, 0, typeof(Protocol.DetectorHeaterReadData));

            /// <summary>
            /// Environment query decoded by ReadEnvironmentDatas.
            /// </summary>
            public static readonly Protocol.Command ReadEnvironmentParams = new(IN_INTENSITY, 'E', 'Q', null, 0, typeof(Protocol.EnvironmentReadData));

            /// <summary>
            /// Voltage read and write share the LightSourceVoltage structure.
            /// </summary>
            public static readonly Protocol.Command ReadLightSourceVoltage = new(IN_INTENSITY, 'U', 'R', null, 0, typeof(Protocol.LightSourceVoltage));
            public static readonly Protocol.Command WriteLightSourceVoltage = new(IN_INTENSITY, 'U', 'W', typeof(Protocol.LightSourceVoltage), (ushort)Marshal.SizeOf(typeof(Protocol.LightSourceVoltage)), null);

            /// <summary>
            /// The read returns the operating times together with the write-cycle count; the reset
            /// sends no payload.
            /// </summary>
            public static readonly Protocol.Command ReadLightSourceOperatingTimeCounter = new(IN_INTENSITY, 'R', 'O', null, 0, typeof(Protocol.LightSourceOperatingTimeCounterAndWriteCycleCount));
            public static readonly Protocol.Command ResetLightSourceOperatingTimeCounter = new(IN_INTENSITY, 'O', 'R', null, 0, null);

            /// <summary>
            /// Carries the test-mode byte from StartTestMode.
            /// </summary>
            public static readonly Protocol.Command StartTestMode = new(IN_INTENSITY, 'E', 'M', typeof(byte), 1, null);
            
            /// <summary>
            /// Reply decoded and returned by ReadSamplePositionDetectionSensors.
            /// </summary>
            public static readonly Protocol.Command ReadSamplePositionDetectionSensors = new(IN_INTENSITY, 'P', 'P', null, 0, typeof(Protocol.PositionDetectionSensorReadData));
            public static readonly Protocol.Command ReadLastCapsuleTemperature = new(IN_INTENSITY, 'C', 'T', null, 0, typeof(short));
            public static readonly Protocol.Command ReadCurrentFlowThroughLightSource = new(IN_INTENSITY, 'L', 'I', null, 0, typeof(ushort));
            public static readonly Protocol.Command ReadCurrentVoltageOfLightSource = new(IN_INTENSITY, 'L', 'V', null, 0, typeof(ushort));
            
            public static readonly Protocol.Command SetDebugLevel = new(IN_INTENSITY, 'S', 'D', null, 0, null);

            // Starts the TMS320 2812 bootloader mode after the SPI link has been opened
            public static readonly Protocol.Command StartBootloaderModeForFirmwareUpdate = new(IN_INTENSITY, 'F', 'U', null, 0, null);

            /// <summary>
            /// Reply read as a string by ReadLastSystemLogEntry.
            /// </summary>
            public static readonly Protocol.Command ReadLastSystemLogEntry = new(IN_INTENSITY, 'L', 'M', null, 0, typeof(string));
        }

    }
}
