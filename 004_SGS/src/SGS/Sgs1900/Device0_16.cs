/*
 * Adds temperature-control commands for finder devices and an explicit connect command, and
 * replaces the inherited Open with a complete start-up sequence of its own. Open opens the serial
 * interface by the device's serial number, clears pending bytes, sends Connect, and loads and
 * rewrites the configuration. It then reads firmware and finder information and, for finders,
 * moves the wheel to position 0 and switches the light source off. Temperature readings now signal
 * unsupported hardware with short.MaxValue instead of rejecting small values. Temperatures travel
 * as signed 16-bit hundredths in both directions.
 */
using System;

using Obrinex.SGS.Common;
using static Obrinex.SGS.Common.Spectrometer;
using Obrinex.SGS.SerialInterface;
using Obrinex.Unix;

namespace Obrinex.SGS.Sgs1900
{
    /// <summary/>
    internal class Device0_16 : Device0_15
    {
        #region protocol

        protected new class Protocol : Device0_15.Protocol
        {
            public static readonly Parameter ReadTemperatureControlInput = new Parameter('B', 'R', typeof(byte), 1);
            public static readonly Parameter WriteTemperatureControlInput = new Parameter('B', 'W', typeof(byte), 1);
            public static readonly Parameter WriteTemperatureControlInfo = new Parameter('H', 'W', typeof(byte[]), 4);
            public static readonly Parameter ReadTemperatureControlInfo = new Parameter('H', 'R', typeof(byte[]), 0);
            public static readonly Parameter Connect = new Parameter('S', 'C', typeof(byte), 0);
        }

        #endregion // protocol


        #region construction and initialization

        /// <summary/>
        public Device0_16(DeviceInfo info, VersionInfo version_info) : base(info, version_info)
        {
        }

        /// <summary/>
        public override void Open(bool auto_init)
        {
            // Does not call base.Open, so the extra steps of earlier generations run only where
            // this method repeats them: the ADC correction and the finder hardware version at the
            // end.
            lock (opening_mutex)
            {
                // Cleared as in the base class so that errors raised during start-up are not
                // suppressed after an earlier Disconnect.
                IgnoreSgsExceptions = false;

                try
                {
                    // A device that is already open skips the whole sequence; is_initialized is
                    // still set by the finally block.
                    if (GetState() == State.Disconnected)
                    {
                        try
                        {
                            serial_interface.OpenBySerialNumber(info.SerialNumber);
                        }
                        catch (Grpc.Core.RpcException)
                        {
                            // RPC failures are rethrown at once, without the retry.
                            throw; // do not try again
                        }
                        catch (Exception ex)
                        {
                            // Only on Windows platforms is a failed open retried, once, after a 4
                            // second pause, and a second failure propagates. Other platforms
                            // rethrow immediately.
                            if (((Environment.OSVersion.Platform == PlatformID.Win32NT) ||
                                 (Environment.OSVersion.Platform == PlatformID.Win32S) ||
                                 (Environment.OSVersion.Platform == PlatformID.Win32Windows) ||
                                 (Environment.OSVersion.Platform == PlatformID.WinCE)))
                            {
                                Console.WriteLine("Exception while opening usb device: " + ex.Message);
                                Console.WriteLine("\t-> try once more in 4 seconds...");
                                System.Threading.Thread.Sleep(4000);
                                serial_interface.OpenBySerialNumber(info.SerialNumber);
                            }
                            else
                            {
                                throw;
                            }
                        }

                        serial_interface.ResetDevice();
                        serial_interface.SetTimeouts();
                        serial_interface.SetLatency();

                        // discard one-time messages to clean the receive buffer
                        try
                        {
                            // A TimeoutException means nothing was pending and is ignored.
                            serial_interface.ReadBlocking(5000, 10, null);
                        }
                        catch (TimeoutException)
                        { }

                        // Idle is set before the early return, so even without auto_init the
                        // interface is open and the state is Idle.
                        SetState(State.Idle);

                        if (!auto_init)
                        {
                            return;
                        }

                        // Sent once the interface is ready and before any config read; a refusal
                        // throws into the outer catch.
                        Connect();

                        try
                        {
                            current_config = ReadConfig();
                        }
                        catch (TimeoutException)
                        {
                            Console.WriteLine("Exception while ReadConfig() -> try once more");
                            serial_interface.ResetDevice();
                            serial_interface.SetTimeouts();
                            serial_interface.SetLatency();
                            SetState(State.Idle);
                            current_config = ReadConfig();
                        }

                        // Acquisition settings are overwritten with fixed defaults (5000 samples,
                        // average 500, Collect off) and written back, so every auto-initialized
                        // open starts from them.
                        current_config.Samples = 5000;
                        current_config.Average = 500;
                        current_config.Collect = false;
                        WriteConfig(CurrentConfig);

                        Console.WriteLine("Current config:");
                        Console.WriteLine("\tAmplitude:\t\t" + current_config.Amplitude.ToString());
                        Console.WriteLine("\tDeviation:\t\t" + current_config.Deviation.ToString());
                        Console.WriteLine("\tLambdaCenter:\t" + current_config.LambdaCenter.ToString());

                        firmware_version = ReadFirmwareVersion();
                        firmware_revision = ReadFirmwareRevision();
                        lut_timestamp = ReadLutTimestamp();
                        clock_frequency = ReadClockFrequency();
                        // FinderPresent also fills finder_version when a finder is found.
                        is_finder = FinderPresent();

                        Console.WriteLine("Read system parameter:");
                        Console.WriteLine("Firmware version:\t" + firmware_version);
                        Console.WriteLine("Firmware revision:\t" + firmware_revision);
                        Console.WriteLine("LUT timestamp:\t" + lut_timestamp.ToString());
                        Console.WriteLine("Clock frequency:\t" + clock_frequency.ToString());
                        Console.WriteLine("Is Finder:\t\t" + is_finder.ToString());

                        // A finder's wheel is moved to position 0 and its light source switched
                        // off during start-up. A failed wheel move aborts Open through the outer
                        // catch.
                        if (is_finder)
                        {
                            SetFinderPosition(0, null, false);
                            SetFinderLightSource(false, null);
                        }
                        Console.WriteLine("Is Finder: " + is_finder.ToString());

                        // These two steps repeat what the Device0_14 and Device0_15 Open overrides
                        // add, since base.Open is not called here.
                        ReadAdcCorrection();
                        if (IsFinder)
                        {
                            ReadFinderHardwareVersion();
                        }
                    }
                }
                catch (Grpc.Core.RpcException)
                {
                    // RPC errors only mark the device Disconnected before rethrowing.
                    SetState(State.Disconnected);
                    throw;
                }
                catch (Exception)
                {
                    // An unprogrammed device keeps its open interface with a fresh Config, its
                    // firmware version and revision, and state Unprogrammed. Any other failure
                    // marks the device Disconnected and closes the port. The exception is rethrown
                    // in both cases.
                    if (IsUnprogrammed)
                    {
                        current_config = new Config(this);
                        firmware_version = ReadFirmwareVersion();
                        firmware_revision = ReadFirmwareRevision();
                        SetState(State.Unprogrammed);
                    }
                    else
                    {
                        SetState(State.Disconnected);
                        try { serial_interface.Close(); }
                        catch { }
                    }

                    throw;
                }
                finally
                {
                    // Runs on success, on failure and on the early return without auto_init alike.
                    is_initialized = true;
                }
            }
        }

        /// <summary/>
        public override double ReadStatus()
        {
            // short.MaxValue signals unsupported hardware. Any other value, negative ones
            // included, is scaled from hundredths, e.g. -150 becomes -1.5.
            var internal_temperature = ReadShortParameter(Protocol.ReadStatus);
            if (internal_temperature == short.MaxValue)
            {
                throw new NotSupportedException(Catalog.GetString("Not supported by the hardware."));
            }

            // LastTemperature is updated with the same value that is returned.
            return (LastTemperature = internal_temperature / 100.0);
        }

        /// <summary/>
        public override double ReadFinderTemperature()
        {
            if (IsFinder == false)
            {
                throw new NotSupportedException(Catalog.GetString("Not supported by the hardware."));
            }

            // Same encoding as ReadStatus, but LastTemperature is not updated.
            var temp = ReadShortParameter(Protocol.ReadFinderTemperature);
            if (temp == short.MaxValue)
            {
                throw new NotSupportedException(Catalog.GetString("Not supported by the hardware."));
            }

            return temp / 100.0;
        }

        /// <summary/>
        public override void WriteTemperatureControlInput(byte[] key, byte val)
        {
            // Non-finder devices return without entering maintenance mode or sending anything.
            if (false == IsFinder)
            {
                return;
            }

            SetMaintenanceMode(key);

            var p = new Protocol.Parameter(Protocol.WriteTemperatureControlInput);
            p.ByteValue = val;

            if (!WriteParameter(p))
            {
                throw new SgsException(Catalog.GetString("Operation failed."), this);
            }
        }

        /// <summary/>
        public override byte ReadTemperatureControlInput()
        {
            if (false == IsFinder)
            {
                // Non-finder devices get 0 without a device query.
                return 0;
            }

            return ReadByteParameter(Protocol.ReadTemperatureControlInput);
        }

        /// <summary/>
        public override void WriteTemperatureControlInfo(byte[] key, byte version, byte control_value, double target_temperature)
        {
            // Unlike the input methods above, the info methods throw on devices without a finder.
            if (false == IsFinder)
            {
                throw new NotSupportedException(Catalog.GetString("Not supported by the hardware."));
            }

            SetMaintenanceMode(key);

            var p = new Protocol.Parameter(Protocol.WriteTemperatureControlInfo);

            // The target is sent as a signed 16-bit count of hundredths, truncated toward zero, so
            // 37.456 gives 3745. BitConverter uses the machine's byte order.
            byte[] target_temp_bytes = BitConverter.GetBytes((Int16)(target_temperature * 100.0));
            // p.Count is the declared 4 bytes: version, control value and the two temperature
            // bytes.
            var payload = new byte[p.Count];
            payload[0] = version;
            payload[1] = control_value;
            Array.Copy(target_temp_bytes, 0, payload, 2, target_temp_bytes.Length);
            p.ByteArray = payload;

            if (!WriteParameter(p, 5000))
            {
                throw new SgsException(Catalog.GetString("Cannot write temperature control value."), this);
            }
        }

        /// <summary/>
        public override void ReadTemperatureControlInfo(out byte version, out byte control_value, out double target_temperature)
        {
            if (false == IsFinder)
            {
                throw new NotSupportedException(Catalog.GetString("Not supported by the hardware."));
            }

            // The reply layout mirrors WriteTemperatureControlInfo: version, control value, then
            // the Int16 hundredths decoded with BitConverter at offset 2.
            byte[] rbuffer = ReadByteArrayParameter(Protocol.ReadTemperatureControlInfo);
            version = rbuffer[0];
            control_value = rbuffer[1];
            target_temperature = BitConverter.ToInt16(rbuffer, 2) / 100.0;
        }

        #endregion // construction and initialization


        #region private

        /// <summary/>
        protected override void Connect()
        {
            // Allows up to 30000 ms for the device to acknowledge the connect command.
            if (!WriteParameter(Protocol.Connect, 30000))
            {
                throw new SgsException(Catalog.GetString("Cannot connect USB device."), this);
            }
        }

        #endregion // private
    }
}
