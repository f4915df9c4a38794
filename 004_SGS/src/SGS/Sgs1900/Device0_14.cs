/*
 * Extends the previous device generation with ADC, lookup-table, ADC-correction, I²C and explicit
 * disconnect commands, each sent as a two-letter protocol parameter. Maintenance operations first
 * call SetMaintenanceMode with the caller's key and then write or read one parameter. Open and
 * Close bracket a session. Open resets IgnoreSgsExceptions and, with auto_init, loads the ADC
 * correction into CurrentConfig. Close sends the disconnect command, stops any stream, unshares
 * and closes the port. SetFinderPosition uses a private write path that briefly switches the state
 * to TxD and checks the one-byte status reply itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;

using Obrinex.Unix;

using Obrinex.Spectroscopy;

using Obrinex.SGS.Common;
using static Obrinex.SGS.Common.Spectrometer;
using Obrinex.SGS.SerialInterface;

namespace Obrinex.SGS.Sgs1900
{
    /// <summary>
    /// This device hardware uses the ADC.
    /// </summary>
    internal class Device0_14 : Device0_13
    {
        #region protocol

        /// <summary>
        /// Hides the base Protocol with new so that the methods below resolve the added parameters
        /// through the same name. Each entry gives the two command characters, the value type and
        /// the payload byte count, with 0 where no fixed payload size is declared.
        /// </summary>
        protected new class Protocol : Device0_13.Protocol
        {
            public static readonly Parameter OscillationMode = new Parameter('O', 'M', typeof(UInt16), 2);
            public static readonly Parameter SetAdcCount = new Parameter('A', 'C', typeof(UInt16), 2);
            public static readonly Parameter ReadAdcValues = new Parameter('A', 'V', typeof(UInt16[]), 0);
            public static readonly Parameter WriteLut = new Parameter('L', 'W', typeof(byte[]), 10016);
            public static readonly Parameter WriteAdcCorrection = new Parameter('T', 'W', typeof(int[]), 0); // variable parameter count
            public static readonly Parameter ReadAdcCorrection = new Parameter('T', 'R', typeof(int[]), 0); // variable parameter count
            public static readonly Parameter Disconnect = new Parameter('D', 'C', typeof(byte), 0);
            public static readonly Parameter WriteI2C = new Parameter('I', 'W', typeof(byte[]), 0); // variable parameter count
            /// <summary>
            /// The read query carries two bytes, the device address and the requested byte count,
            /// as ReadI2C below fills them.
            /// </summary>
            public static readonly Parameter ReadI2C = new Parameter('I', 'R', typeof(byte[]), 2);
        }

        #endregion // protocol


        #region construction and initialization

        /// <summary/>
        public Device0_14(DeviceInfo info, VersionInfo version_info) : base(info, version_info)
        {
        }

        /// <summary/>
        public override void Open(bool auto_init)
        {
            // Holds opening_mutex for the whole open so that a concurrent Open or Close cannot
            // interleave with base initialization and the correction read.
            lock (opening_mutex)
            {
                // Disconnect sets this flag to true, so clearing it here makes protocol errors
                // surface again when a closed device is reopened.
                IgnoreSgsExceptions = false;

                base.Open(auto_init);

                if (auto_init)
                {
                    // Runs only with auto_init and after the base open has finished; the result is
                    // stored in CurrentConfig.AdcCorrection.
                    ReadAdcCorrection();
                }
            }
        }

        /// <summary/>
        public override void Close()
        {
            // The disconnect command is sent before the lock is taken and before any state change.
            // Disconnect swallows its own failures, so a failed command does not stop the teardown
            // below.
            if (GetState() != State.Disconnected)
            {
                Disconnect();
            }

            lock (opening_mutex)
            {
                // A running acquisition in any of the three streaming states is stopped before the
                // state is forced to Disconnected.
                if (GetState() == State.Continuous || GetState() == State.Stream || GetState() == State.QuickStream)
                {
                    StopStream();
                }

                if (GetState() != State.Disconnected)
                {
                    // Unshare errors are ignored so that the state is still set to Disconnected
                    // and the port is still closed.
                    try
                    {
                        if (IsShared)
                        {
                            Unshare();
                        }
                    }
                    catch { }

                    SetState(State.Disconnected);
                }

                // The port is closed even if the device was already Disconnected, and any error
                // from closing it is discarded.
                try { serial_interface.Close(); }
                catch { }
            }
        }

        /// <summary/>
        public override void SetOscillationMode(byte[] key, ushort factor)
        {
            // Maintenance mode is entered with the caller's key before the write; every keyed
            // method in this class follows the same pattern.
            SetMaintenanceMode(key);

            var p = new Protocol.Parameter(Protocol.OscillationMode);
            p.UShortValue = factor;

            WriteParameter(p);
        }

        /// <summary/>
        public override double ReadStatus()
        {
            // The device reports hundredths, so a raw 2534 becomes 25.34. A raw value of 0 or
            // below scales to less than 0.01 and is rejected.
            double internal_temperature = ReadShortParameter(Protocol.ReadStatus) / 100.0;
            if (internal_temperature < 0.01)
            {
                throw new SgsException(Catalog.GetString("Device returned an invalid temperature value."), this);
            }

            // Only a reading that passed the check updates LastTemperature.
            LastTemperature = internal_temperature;

            return internal_temperature;
        }

        /// <summary/>
        public override double ReadFinderTemperature()
        {
            if (IsFinder == false)
            {
                throw new System.NotSupportedException(Catalog.GetString("Not supported by the hardware."));
            }

            // Uses the same hundredths scaling and validity check as ReadStatus, but this value is
            // not stored in LastTemperature.
            double temp = ReadShortParameter(Protocol.ReadFinderTemperature) / 100.0;
            if (temp < 0.01)
            {
                throw new SgsException(Catalog.GetString("Device returned an invalid temperature value."), this);
            }

            return temp;
        }

        /// <summary/>
        public override void SetAdcCount(byte[] key, ushort samples)
        {
            SetMaintenanceMode(key);

            var p = new Protocol.Parameter(Protocol.SetAdcCount);
            p.UShortValue = samples;

            WriteParameter(p);
        }

        /// <summary/>
        public override ushort[] ReadAdcValues(byte[] key)
        {
            SetMaintenanceMode(key);
            return ReadUShortArrayParameter(Protocol.ReadAdcValues);
        }

        /// <summary>
        /// Scale for sending correction coefficients as integers: 0.00123 is sent as 123000, and
        /// ReadAdcCorrection divides by 1e8 again.
        /// </summary>
        private const double adc_quantization_multiplier = 1e8;

        /// <summary/>
        public override void WriteAdcCorrection(byte[] key, double[] parameters)
        {
            // Exactly nine coefficients are required, one for each support point of the grid built
            // below.
            if (parameters == null || parameters.Length != 9)
            {
                throw new ArgumentException(Catalog.GetString("Unexpected parameter number."));
            }

            SetMaintenanceMode(key);

            var p = new Protocol.Parameter(Protocol.WriteAdcCorrection);
            var q = new int[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // Each coefficient is scaled and rounded to the nearest integer, e.g. 1.5e-7
                // becomes 15.
                q[i] = (int)Math.Round(parameters[i] * adc_quantization_multiplier);
            }

            // Count is given in bytes, so nine 4-byte ints give 36.
            p.Count = (ushort)(q.Length * 4);
            p.IntArray = q;

            // A false reply aborts before CurrentConfig is touched, so the cached curve changes
            // only after a confirmed write.
            if (!WriteParameter(p, 5000))
            {
                throw new SgsException(Catalog.GetString("Operation failed."), this);
            }

            var x = new List<double>();
            var y = new List<double>();

            // Builds nine support points from 0 to 4096 in steps of 512. x runs 0, 0.512, … 4.096,
            // and j indexes parameters 0 to 8, a range the length check above guarantees.
            for (int i = 0, j = 0; i <= 4096; i += 512, j++)
            {
                x.Add(i / 1000.0);
                y.Add(parameters[j]);
            }

            // Caches the written curve without reading it back from the device.
            CurrentConfig.AdcCorrection = new DataSet(x, y);
        }

        /// <summary/>
        public override DataSet ReadAdcCorrection()
        {
            var p = ReadIntArrayParameter(Protocol.ReadAdcCorrection, 5000);

            // Accepts either an empty reply or exactly nine values.
            if (p.Length != 0 && p.Length != 9)
            {
                throw new ArgumentException(Catalog.GetString("Unexpected parameter number."));
            }

            var x = new List<double>();
            var y = new List<double>();
            Console.WriteLine("Read ADC correction parameters:");
            for (int i = 0, j = 0; i <= 4096; i += 512, j++)
            {
                double value = 0.0;
                // When the device returned nothing, each point keeps 0.0, so an empty reply yields
                // nine zero values.
                if (p.Length > j)
                {
                    // Undoes the 1e8 scaling used by WriteAdcCorrection, e.g. 123000 becomes
                    // 0.00123.
                    value = p[j] * 1e-8;
                }

                Console.WriteLine("\t{0}; {1}", i / 1000.0, value);

                // Uses the same 512-step grid as WriteAdcCorrection, so written and read curves
                // line up point for point.
                x.Add(i / 1000.0);
                y.Add(value);
            }

            CurrentConfig.AdcCorrection = new DataSet(x, y);
            return CurrentConfig.AdcCorrection;
        }

        /// <summary>
        /// Device 0.14 supports the internal I²C bus only
        /// </summary>
        public override void WriteI2C(byte[] key, I2CBusId bus_id, byte address, byte[] data)
        {
            // This command has no bus selector, so any bus other than Internal is refused before
            // maintenance mode is entered.
            if (bus_id != I2CBusId.Internal)
            {
                throw new NotSupportedException(Catalog.GetString("Only internal I2C bus is supported."));
            }

            // Rejects an empty payload and one whose length, plus the address byte, would not fit
            // the 16-bit count.
            if (data == null || data.Length == 0 || ((data.Length + 1) > UInt16.MaxValue))
            {
                throw new ArgumentException(Catalog.GetString("Unexpected I2C parameter number."));
            }

            SetMaintenanceMode(key);

            var p = new Protocol.Parameter(Protocol.WriteI2C);
            p.Count = (UInt16)(1 + data.Length);

            // The payload is the address followed by the data: address 0x50 with data {1, 2} gives
            // {0x50, 1, 2} and a count of 3.
            var q = new byte[data.Length + 1];
            q[0] = address;
            Array.Copy(data, 0, q, 1, data.Length);
            p.ByteArray = q;

            if (!WriteParameter(p, 5000))
            {
                throw new SgsException(Catalog.GetString("I2C (write) operation failed."), this);
            }
        }

        /// <summary>
        /// Device 0.14 supports the internal I²C bus only
        /// </summary>
        public override byte[] ReadI2C(byte[] key, I2CBusId bus_id, byte address, byte count)
        {
            if (bus_id != I2CBusId.Internal)
            {
                throw new NotSupportedException(Catalog.GetString("Only internal I2C bus is supported."));
            }

            SetMaintenanceMode(key);

            var p = new Protocol.Parameter(Protocol.ReadI2C);
            // The query itself carries the address and the requested byte count; QueryHasData
            // marks that this read sends a payload.
            p.ByteArray = new byte[] { address, count };
            p.QueryHasData = true;

            var ret = ReadByteArrayParameter(p, 5000);
            // An empty reply is treated as a failed bus transaction.
            if (ret.Length == 0)
            {
                throw new SgsException(Catalog.GetString("I2C (read) operation failed."), this);
            }

            return ret;
        }

        /// <summary/>
        protected override void Disconnect()
        {
            try
            {
                // Set first so that protocol errors during the shutdown sequence are suppressed;
                // Open clears it again.
                IgnoreSgsExceptions = true;
                // Listeners are notified before the disconnect command goes out.
                NotifyBeforeDisconnect();
                WriteParameter(Protocol.Disconnect);
            }
            catch (Exception ex)
            {
                // Failures are only logged, which lets Close continue with stopping streams and
                // closing the port.
                Console.WriteLine("Cannot disconnect device: " + ex.Message);
            }
        }

        #endregion // construction and initialization

        #region operation

        /// <summary/>
        public override void SetFinderPosition(int position, IdleTaskHandler idle_task, bool no_wait = false)
        {
            // Does nothing on devices without a finder.
            if (IsFinder == false)
            {
                return;
            }

            var p = new Protocol.Parameter(Protocol.FinderWheel);
            p.ByteValue = (byte)position;

            // FinderPosition holds int.MaxValue - 1 while the wheel moves. If the write fails, the
            // throw skips the later assignment and this value stays.
            FinderPosition = int.MaxValue - 1;
            // Flags the state change under the object lock, as the other writers of state_changed
            // in these classes do.
            lock (this)
            {
                state_changed = true;
            }

            // Uses the private write path with a 10000 ms timeout and passes idle_task on to the
            // wait. A false result means either a non-zero device status or a caught transmission
            // failure.
            if (!_WriteParameter(p, 10000, idle_task))
            {
                throw new SgsException(Catalog.GetString("Cannot set reference wheel position: Device returned error."), this);
            }
            FinderPosition = position;

            // Runs idle_task once more after the new position is recorded; a null handler is
            // skipped.
            idle_task?.Invoke();
        }

        #endregion // operation


        #region private

        /// <summary>
        /// Sends one parameter and waits for a one-byte status reply, letting idle_task run during
        /// the wait. Any exception, including those thrown by _CheckResponse, is caught and passed
        /// to ExceptionHandler, after which false is returned.
        /// </summary>
        private bool _WriteParameter(Protocol.Parameter parameter, int timeout, IdleTaskHandler idle_task)
        {
            try
            {
                // When the configured timeout is zero and automatic timeout is off, the caller's
                // timeout is replaced with 0 before it reaches ReadResponse.
                if (CurrentConfig.TimeoutMs == 0 && !CurrentConfig.AutoTimeout)
                {
                    timeout = 0;
                }

                // The current state is saved because TxD is held only for the write itself. The
                // saved state is restored before the reply is awaited.
                State sav_state = GetState();
                // SetState returns false when the switch to TxD is refused, and that is reported
                // as the device not being ready.
                if (!SetState(State.TxD))
                {
                    throw new SgsException(Catalog.GetString("Device is not ready."), this);
                }
                PrintCommandInfo(parameter.Word, true);
                uint tx = Write(parameter.Word);
                Console.WriteLine("sav_state: " + sav_state.ToString());
                SetState(sav_state);
                // A short write is checked only after the state has been restored, so this error
                // does not leave the device in TxD.
                if (tx != parameter.Word.Length)
                {
                    throw new SgsException(Catalog.GetString("Transmission interrupted."), this);
                }

                byte[] response = ReadResponse(timeout, idle_task);

                // The reply is parsed as a byte-valued parameter so that its ID, length and status
                // byte can be compared.
                var p = new Protocol.Parameter(response, typeof(byte));
                return _CheckResponse(parameter, p);
            }
            catch (Exception ex)
            {
                // Frame 0 is this method and frame 1 its caller, so frame 2 names the method above
                // that, e.g. whoever called SetFinderPosition.
                var m = new StackFrame(2, true).GetMethod();
                ExceptionHandler(m.Name + ": " + Catalog.GetString("Cannot transmit parameter:") + " " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Validates a status reply. The first two bytes must repeat the command ID, bytes 2 and 3
        /// form a little-endian length that must be 1, and the byte at index 4 is the status: 0
        /// means success, 1 means failure and anything larger is an error.
        /// </summary>
        private bool _CheckResponse(Protocol.Parameter parameter, Protocol.Parameter response)
        {
            if (parameter.Word[0] != response.Word[0] || parameter.Word[1] != response.Word[1])
            {
                throw new SgsException(Catalog.GetString("Wrong device response (command ID)."), this);
            }

            // For example, bytes 0x01 and 0x00 give 1 + (0 << 8) = 1, the only accepted length.
            if ((response.Word[2] + (response.Word[3] << 8)) != 1)
            {
                throw new SgsException(Catalog.GetString("Wrong device response (byte number)."), this);
            }

            if (response[4] > 1)
            {
                throw new SgsException(Catalog.GetString("Wrong device response (return value)."), this);
            }

            return (response[4] == 0) ? true : false;
        }

        #endregion // private
    }
}
