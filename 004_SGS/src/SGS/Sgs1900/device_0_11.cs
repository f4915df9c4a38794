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
    internal class Device0_11 : Device0_10
    {
        public Device0_11 (DeviceInfo info, VersionInfo version_info)
            : base(info, version_info)
        {
        }

        /// <summary>
        /// Gets key pad emulation error size.
        /// </summary>
        public override int GetKeyPadSize ()
        {
            return KEY_PAD_SIZE;
        }

        /// <summary>
        /// Set maintenance mode.
        /// </summary>
        /// <param name="key">Master HMAC key for writes.</param>
        public override void SetMaintenanceMode (byte[] key)
        {
            var parameter = new Protocol.Parameter (Protocol.MaintenanceMode) { ByteArray = key };
            WriteParameter (parameter);
        }

        /// <summary>
        /// Write device serial number.
        /// </summary>
        /// <param name="key">Maintenance mode HMAC key.</param>
        /// <param name="serial">Serial number.</param>
        public override void WriteSerialNumber (byte[] key, string serial)
        {
            // Maintenance mode is entered before the length check, so it is sent even when the
            // serial is then rejected.
            SetMaintenanceMode (key);

            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.WriteSerialNumber);

            if (serial.Length > parameter.Count)
            {
                throw new SgsException (Catalog.GetString ("The serial number string is too long."), this);
            }

            // Pads with spaces to exactly parameter.Count: with Count 8, "A12" gets five spaces
            // appended. ReadSerialNumber trims them off again.
            for (int i = serial.Length; i < parameter.Count; i++)
            {
                serial += " ";
            }

            parameter.StringValue = serial;
            WriteParameter (parameter, 5000);
        }

        /// <summary>
        /// Read device serial number.
        /// </summary>
        public override string ReadSerialNumber ()
        {
            string input = ReadStringParameter (Protocol.ReadSerialNumber);
            string output = input.Trim ();
            return output;
        }

        internal override void WriteDeviceName (string name)
        {
            Console.WriteLine ("Saving device name \"{0}\".", name);

            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.WriteDeviceName);

            if (name.Length > parameter.Count)
            {
                throw new SgsException (Catalog.GetString ("The device name string is too long."), this);
            }

            // Same padding rule as for the serial number, up to the 20 characters of
            // WriteDeviceName.
            for (int i = name.Length; i < parameter.Count; i++)
            {
                name += " ";
            }

            parameter.StringValue = name;
            WriteParameter (parameter, 5000);
        }

        internal override string ReadDeviceName ()
        {
            string dev_name = ReadStringParameter (Protocol.ReadDeviceName);

            // Null or empty is passed through as is, without the serial number fallback.
            if (string.IsNullOrEmpty (dev_name))
            {
                return dev_name;
            }

            Console.WriteLine ("Read device name: \"{0}\"", dev_name);

            // A name with no leading or trailing space was not padded by WriteDeviceName, so the
            // serial number is reported instead. A name of exactly 20 characters without spaces
            // also lands here.
            if (dev_name.Length == dev_name.Trim().Length)
            {
                // name not set by user
                return Info.SerialNumber;
            }
            else
            {
                return dev_name.Trim ();
            }
        }

        internal override string ReadFirmwareVersion ()
        {
            uint ver = ReadUShortParameter (Protocol.ReadFirmwareVersion);

            // The high byte is the major and the low byte the minor number, so 0x010B gives
            // "1.11".
            uint major = (ver >> 8) & 0xFF;
            uint minor = ver & 0xFF;

            return $"{major}.{minor}";
        }

        /// <summary>
        /// Write master key.
        /// </summary>
        /// <param name="maintenance_key">Maintenance mode HMAC key.</param>
        /// <param name="key">Master key.</param>
        public override void WriteMasterKey (byte[] maintenance_key, byte[] key)
        {
            SetMaintenanceMode (maintenance_key);

            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.WriteMasterKey);

            // The key must match the parameter length exactly, 320 bytes for both master and
            // individual key writes. This check runs after maintenance mode was entered.
            if (key.Length != parameter.Count)
            {
                throw new SgsException (Catalog.GetString ("Unexpected key length."), this);
            }

            parameter.ByteArray = key;
            WriteParameter (parameter, 5000);
        }

        /// <summary>
        /// Read master key (for verifying write operation).
        /// </summary>
        /// <param name="challenge">Challenge.</param>
        public override byte[] ReadMasterKey (byte[] challenge)
        {
            // The challenge goes out with the request because QueryHasData is set. The reply is
            // read back as a byte array.
            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.ReadMasterKey)
                {
                    ByteArray = challenge,
                    QueryHasData = true
                };

            return ReadByteArrayParameter (parameter, 5000);
        }

        /// <summary>
        /// Write individual key.
        /// </summary>
        /// <param name="maintenance_key">Maintenance mode HMAC key.</param>
        /// <param name="key">Individual key.</param>
        public override void WriteIndividualKey (byte[] maintenance_key, byte[] key)
        {
            SetMaintenanceMode (maintenance_key);

            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.WriteIndividualKey);

            if (key.Length != parameter.Count)
            {
                throw new SgsException (Catalog.GetString ("Unexpected key length."), this);
            }

            parameter.ByteArray = key;
            WriteParameter (parameter, 5000);
        }

        /// <summary>
        /// Read individual key (for verifying write operation).
        /// </summary>
        /// <param name="challenge">Challenge.</param>
        public override byte[] ReadIndividualKey (byte[] challenge)
        {
            Protocol.Parameter parameter = new Protocol.Parameter (Protocol.ReadIndividualKey)
                {
                    ByteArray = challenge,
                    QueryHasData = true
                };

            return ReadByteArrayParameter (parameter, 5000);
        }

        /// <summary>
        /// Sends a parameter to the device and handles the response.
        /// </summary>
        /// <param name="parameter">Parameter.</param>
        /// <param name="timeout">Timeout length.</param>
        /// <param name="idle_task">Non-symmetric response idle task.</param>
        protected override Protocol.Parameter ReadParameter (
            Protocol.Parameter parameter, int timeout, IdleTaskHandler idle_task)
        {
            if (!SetState (Spectrometer.State.TxD))
            {
                throw new SgsException (Catalog.GetString ("Device is not ready."), this);
            }

            // With a zero configured timeout and no auto timeout, the caller's value (for example
            // 5000 in the key reads) is replaced by 0.
            if (CurrentConfig.TimeoutMs == 0 && !CurrentConfig.AutoTimeout)
            {
                timeout = 0;
            }

            // Requests that carry data, such as the challenge for key reads, set QueryHasData, so
            // the whole Word is sent instead of the bare Query.
            byte [] query = parameter.QueryHasData ? parameter.Word : parameter.Query;

            this.PrintCommandInfo (query, true);

            // send query to device
            uint num = Write (query);

            // Idle is set before the byte count is checked, so a short write throws with the state
            // already back at Idle.
            SetState (Spectrometer.State.Idle);

            if (num != (uint) query.Length)
            {
                throw new SgsException (Catalog.GetString ("Transmission interrupted."), this);
            }

            // read response from device
            byte[] response = ReadResponse (timeout, idle_task);
            Protocol.Parameter response_par = new Protocol.Parameter (response, parameter.Type);

            parameter.CheckResponse (response_par, true);

            return response_par;
        }

        /// <summary>
        /// Sends a parameter to the device.
        /// </summary>
        /// <param name="parameter">Parameter.</param>
        /// <param name="timeout">Timeout length.</param>
        /// <param name="idle_task">Non-symmetric response idle task.</param>
        protected override bool WriteParameter (Protocol.Parameter parameter, int timeout, IdleTaskHandler idle_task)
        {
            try
            {
                if (CurrentConfig.TimeoutMs == 0 && !CurrentConfig.AutoTimeout)
                {
                    timeout = 0;
                }

                // The previous state is restored after sending, whereas ReadParameter always drops
                // back to Idle.
                Spectrometer.State sav_state = GetState ();

                if (!SetState (Spectrometer.State.TxD))
                {
                    throw new SgsException (Catalog.GetString ("Device is not ready."), this);
                }

                PrintCommandInfo (parameter.Word, true);

                // send query to device
                uint num = Write (parameter.Word);

                Console.WriteLine ("sav_state: " + sav_state.ToString ());
                SetState (sav_state);

                if (num != (uint) (parameter.Word.Length))
                {
                    throw new SgsException (Catalog.GetString ("Transmission interrupted."), this);
                }

                // read response from device
                byte[] response = ReadResponse (timeout, idle_task);
                // The reply is parsed as a byte-typed parameter whatever the request type.
                // CheckResponse gets false here but true in ReadParameter.
                Protocol.Parameter response_par = new Protocol.Parameter (response, typeof (byte));

                return parameter.CheckResponse (response_par, false);
            }
            catch (Exception caught)
            {
                // Frame 0 is this method and frame 1 is its caller, so the name logged is that of
                // the method two levels up. Changing the call chain or inlining changes which name
                // appears.
                var frame = new System.Diagnostics.StackFrame (2, true);
                var method = frame.GetMethod ();

                ExceptionHandler (method.Name + ": " 
                        + Catalog.GetString ("Cannot transmit parameter:") + " " 
                        + caught.Message, caught);
                // Every exception from the block above ends up here, including "Device is not
                // ready" and "Transmission interrupted". The method returns false only if
                // ExceptionHandler itself returns.
                return false;
            }
        }

        /// <summary>
        /// Hides the base Protocol, so Protocol.X in this class and its subclasses finds these
        /// entries first. Each entry pairs a two-character command ID with a value type and a fixed
        /// byte count.
        /// </summary>
        protected new class Protocol : Device0_10.Protocol
        {
            /// <summary>
            /// Switches the device firmware to maintenance mode (authentication required).
            /// </summary>
            public static readonly Parameter MaintenanceMode = new Parameter ('M', 'M', typeof (byte[]), 20);

            /// <summary>
            /// Write serial number.
            /// </summary>
            public static readonly Parameter WriteSerialNumber = new Parameter ('S', 'W', typeof (string), 8);

            /// <summary>
            /// Read serial number.
            /// </summary>
            public static readonly Parameter ReadSerialNumber = new Parameter ('S', 'R', typeof (string), 8);

            /// <summary>
            /// Write device name.
            /// </summary>
            public static readonly Parameter WriteDeviceName = new Parameter ('N', 'W', typeof (string), 20);

            /// <summary>
            /// Read device name.
            /// </summary>
            public static readonly Parameter ReadDeviceName = new Parameter ('N', 'R', typeof (string), 20);

            /// <summary>
            /// Write master key.
            /// </summary>
            public static readonly Parameter WriteMasterKey = new Parameter ('G', 'W', typeof (byte[]), 320);

            /// <summary>
            /// Read encrypted master key (for verifying write operation).
            /// </summary>
            public static readonly Parameter ReadMasterKey = new Parameter ('G', 'R', typeof (byte[]), 32);

            /// <summary>
            /// Write individual key.
            /// </summary>
            public static readonly Parameter WriteIndividualKey = new Parameter ('K', 'W', typeof (byte[]), 320);

            /// <summary>
            /// Read encrypted individual key (for verifying write operation).
            /// </summary>
            public static readonly Parameter ReadIndividualKey = new Parameter ('K', 'R', typeof (byte[]), 32);

            /// <summary>
            /// Read firmware version.
            /// </summary>
            public static readonly Parameter ReadFirmwareVersion = new Parameter ('V', 'R', typeof (ushort), 2);
        }
    }
}
