using System;
using System.Text;
using Obrinex.SGS.SerialInterface;


namespace Obrinex.SGS.Sgs1900
{
    /**
     * @brief   SGS 1900 series device interface version 0.10
     */
    internal class Device0_10 : Device0_0
    {
        /**
         * @brief   Constructor
         *
         * @param   info          Device info data container
         * @param   version_info  Version info data
         */
        public Device0_10(DeviceInfo info, Common.VersionInfo version_info) : base(info, version_info)
        {
        }



        /**
         * @brief   Query presence of external finder attachment
         *
         * @returns Returns true if external finder is attached to device
         */
        internal override bool FinderPresent()
        {
            // ReadByteParameter returns 0 on any failure, so a failed query reports that no finder
            // is present.
            return (ReadByteParameter(Protocol.FinderPresent) == 1);
        }



        /**
         * @brief   Query finder button status
         *
         * @returns Returns true if the finder button is currently pressed. If the device is no
         *          finder or is not idle, the returned value is always false. 
         */
        public override bool FinderButtonPressed()
        {
            // Returns false without touching the port when the device is not a finder or not idle.
            if (!is_finder || !IsIdle)
            {
                return false;
            }

            return (ReadByteParameter(Protocol.FinderButton) == 1);
        }



        /**
         * @brief   Switch finder status LED
         *
         * @param   green   Switches LED to green color if true and red color if false
         */
        public override void SwitchFinderStatusLED(bool green)
        {
            // The write is skipped when the assumed LED state already matches the request, so
            // repeated calls cost no traffic.
            if (!IsFinder || (AssumedFinderLEDState == green))
            {
                return;
            }

            // Work on a copy of the shared static template. Setting ByteValue on
            // Protocol.FinderStatusLED itself would change its data byte for every later user of
            // that field.
            Protocol.Parameter param = new Protocol.Parameter(Protocol.FinderStatusLED);

            if (green)
            {
                param.ByteValue = 1;
            }
            else
            {
                param.ByteValue = 0;
            }

            WriteParameter(param);

            // The assumed state is recorded after the write, so the check above skips later
            // requests for the same color.
            assumed_finder_led_state = green;
        }



        /**
         * @brief Switch finder light source
         *
         * @param   state       Light source state, true: switch on, false: switch off
         * @param   idle_task   Callback invoked during long timeout, recommended for progress
         *                      updates
         */
        public override void SetFinderLightSource(bool state, IdleTaskHandler idle_task)
        {
            // Nothing is sent when the device is not a finder or its state is Unknown.
            if (!IsFinder || (GetState() == Common.Spectrometer.State.Unknown))
            {
                return;
            }

            Console.WriteLine("Switching finder light: " + state.ToString());

            Protocol.Parameter light = new Protocol.Parameter(Protocol.FinderLight);

            if (state)
            {
                light.ByteValue = 1;
            }
            else
            {
                light.ByteValue = 0;
            }

            // Stays Waiting for the write, the callback and any light source delay, and becomes
            // Idle at the end.
            SetState(Common.Spectrometer.State.Waiting);

            if (!WriteParameter(light))
            {
                throw new SgsException(
                    Obrinex.Unix.Catalog.GetString("Cannot switch light source: Device returned error."), this);
            }

            // Recorded only after an acknowledged write, because a failed write throws above.
            FinderLightSourceState = state;

            // The flag is changed under lock(this), so readers must take the same lock to see it
            // consistently.
            lock (this) {
                state_changed = true;
            }

            if (idle_task is not null)
            {
                idle_task();
            }

            // The delay applies only when switching on; switching off returns to Idle at once. The
            // callback runs once, before the delay, not during it.
            if (state)
            {
                System.Threading.Thread.Sleep((int) LightSourceDelay);
            }

            SetState(Common.Spectrometer.State.Idle);
        }



        /**
         * @brief   Switch finder reference wheel position
         *
         * @param   position    New wheel position
         * @param   idle_task   Callback invoked during long timeout, recommended for spectrum
         *                      measurement status updates
         * @param   no_wait     Don't wait for wheel to be ready after function call
         *
         * @exception   Obrinex.SGS.SerialInterface.SgsException
         *      Thrown if operation is not available or failed
         */
        public override void SetFinderPosition(int position, IdleTaskHandler idle_task, bool no_wait = false)
        {
            if (!IsFinder)
            {
                return;
            }

            Protocol.Parameter param = new Protocol.Parameter(Protocol.FinderWheel);
            // The cast keeps only the low 8 bits, so 257 is sent as position 1.
            param.ByteValue = (byte) position;

            // While the wheel moves, this holds a value no byte-sized position can take. If the
            // write fails the exception skips the assignment below, and the value stays in place.
            FinderPosition = int.MaxValue - 1;

            lock (this) {
                state_changed = true;
            }

            // A 10000 ms timeout applies here, and idle_task is passed down so the callback can
            // run while the device answers.
            if (!WriteParameter(param, 10000, idle_task))
            {
                throw new SgsException(
                    Obrinex.Unix.Catalog.GetString("Cannot set reference wheel position: Device returned error."), this);
            }

            FinderPosition = position;

            // With no_wait, the Waiting state, the callback and the 200 ms pause are skipped, and
            // the state goes straight to Idle.
            if (!no_wait)
            {
                SetState(Common.Spectrometer.State.Waiting);

                if (idle_task is not null)
                {
                    idle_task();
                }

                // The device stays in Waiting for a fixed 200 ms after the acknowledged move.
                System.Threading.Thread.Sleep(200);
            }

            SetState(Common.Spectrometer.State.Idle);
        }



        /**
         * @brief   Switch finder fan speed
         *
         * @param   on  True for 100% fan speed, false for 50% fan speed
         */
        public override void SetFinderFanSpeed(bool on)
        {
            if (!IsFinder)
            {
                return;
            }

            Protocol.Parameter param = new Protocol.Parameter(Protocol.FanControl);

            if (on)
            {
                param.ByteValue = 1;
            }
            else
            {
                param.ByteValue = 0;
            }

            WriteParameter(param);
        }



        /**
         * @brief   Write command to device
         *
         * @param   parameter   Command parameter
         *
         * @returns True if successful
         */
        protected bool WriteParameter(Protocol.Parameter parameter)
        {
            return WriteParameter(parameter, CurrentConfig.TimeoutMs, null);
        }



        /**
         * @brief   Write command to device
         *
         * @param   parameter   Command parameter
         * @param   timeout     Timeout in ms
         *
         * @returns True if successful
         */
        protected bool WriteParameter(Protocol.Parameter parameter, int timeout)
        {
            return WriteParameter(parameter, timeout, null);
        }



        /**
         * @brief   Write command to device
         *
         * @param   parameter   Command parameter
         * @param   timeout     Timeout in ms
         * @param   idle_task   Callback invoked during long timeout, recommended for spectrum
         *                      measurement status updates
         *
         * @returns True if successful
         */
        protected virtual bool WriteParameter(Protocol.Parameter parameter, int timeout, IdleTaskHandler idle_task)
        {
            // Every error, including a refused state change, is passed to ExceptionHandler and
            // turned into a false return.
            try
            {
                // The previous state is saved so the TxD marker lasts only for the send.
                // ReadResponse sets its own RxD state for the reply.
                Common.Spectrometer.State tmp4restore = GetState();

                if (!SetState(Common.Spectrometer.State.TxD))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Device is not ready."), this);
                }

                PrintCommandInfo(parameter.Word, true);

                uint count = Write(parameter.Word);
                // Restored before the length check, so a short write does not leave the device in
                // TxD.
                SetState(tmp4restore);

                if (count != parameter.Word.Length)
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Transmission interrupted."), this);
                }

                // The reply is decoded with the request's type. The constructor throws if the
                // header count differs from the number of bytes received.
                Protocol.Parameter response = new Protocol.Parameter(ReadResponse(timeout, idle_task), parameter.Type);

                // The whole word is compared, so the device must echo the command ID, byte count
                // and every data byte unchanged. An echo of another length or value counts as a
                // failure.
                if (parameter != response)
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Wrong device response."), this);
                }

                return true; // all done successfully
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot transmit parameter:") + " " + ex.Message, ex);
                return false;
            }
        }



        /**
         * @brief   Receive response of a device command
         *
         * This is a workaround to avoid sending an extra query to the device. As the readout is 
         * context sensitive, we don't know which datatype the response is associated with.
         *
         * @param   timeout     Timeout in ms
         * @param   idle_task   Callback invoked during long timeout, recommended for spectrum
         *                      measurement status updates
         *
         * @returns Raw response buffer including header
         */
        protected byte[] ReadResponse(int timeout, IdleTaskHandler idle_task)
        {
            Common.Spectrometer.State tmp4restore = GetState();

            if (!SetState(Common.Spectrometer.State.RxD))
            {
                throw new SgsException(Obrinex.Unix.Catalog.GetString("Device is not ready."), this);
            }

            // Header layout is two ID characters, then a little-endian 16-bit data byte count. For
            // header bytes 0x46, 0x44, 0x01, 0x00 the count is 1, so one body byte follows and the
            // buffer is 5 bytes long.
            byte[] head = ReadBlocking((uint)Protocol.HeaderLength, timeout, idle_task);
            ushort count = (ushort)(head[2] + (head[3] << 8));
            // A count of zero reads an empty body, and the buffer is header only.
            byte[] body = ReadBlocking((int)count, timeout, idle_task);

            // Header and body are joined, so Parameter(byte[], Type) finds the declared count
            // equal to the data length and accepts it.
            byte[] buffer = new byte[Protocol.HeaderLength + count];
            Array.Copy(head, buffer, Protocol.HeaderLength);
            Array.Copy(body, 0, buffer, Protocol.HeaderLength, body.Length);

            PrintCommandInfo(buffer, false);

            SetState(tmp4restore);

            return buffer;
        }



        /**
         * @brief   Read device parameter
         *
         * @param   parameter   Command parameter
         *
         * @returns Received parameter data
         */
        protected Protocol.Parameter ReadParameter(Protocol.Parameter parameter)
        {
            return ReadParameter(parameter, CurrentConfig.TimeoutMs);
        }



        /**
         * @brief   Read device parameter
         *
         * @param   parameter   Command parameter
         * @param   timeout     Timeout in ms
         *
         * @returns Received parameter data
         */
        protected Protocol.Parameter ReadParameter(Protocol.Parameter parameter, int timeout)
        {
            return ReadParameter(parameter, timeout, null);
        }



        /**
         * @brief   Read device parameter
         *
         * @param   parameter   Command parameter
         * @param   timeout     Timeout in ms
         * @param   idle_task   Callback invoked during long timeout, recommended for spectrum
         *                      measurement status updates
         *
         * @returns Parameter
         */
        protected virtual Protocol.Parameter ReadParameter(Protocol.Parameter parameter, int timeout, IdleTaskHandler idle_task)
        {
            if (!SetState(Common.Spectrometer.State.TxD))
            {
                throw new SgsException(Obrinex.Unix.Catalog.GetString("Device is not ready."), this);
            }

            PrintCommandInfo(parameter.Query, true);

            uint count = Write(parameter.Query);
            // After sending, the state becomes Idle rather than the state held before the call.
            SetState(Common.Spectrometer.State.Idle);

            if (count != parameter.Query.Length)
            {
                throw new SgsException(Obrinex.Unix.Catalog.GetString("Transmission interrupted."), this);
            }

            byte[] buffer = ReadResponse(timeout, idle_task);

            // check for error return if this is a numeric query
            if ((parameter.Type == typeof(short)) || (parameter.Type == typeof(ushort)) ||
                (parameter.Type == typeof(int))   || (parameter.Type == typeof(uint)) ||
                (parameter.Type == typeof(long))  || (parameter.Type == typeof(ulong)))
            {
                // A numeric reply of exactly one data byte equal to zero (header count 1, then
                // 0x00) is the device's error status. Real values of these types carry at least
                // two bytes, so they cannot take this form. Byte queries skip this test because 0
                // is a valid byte value.
                if ((buffer.Length == Protocol.HeaderLength + 1) && (buffer[Protocol.HeaderLength] == (byte)0))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Device returned error status. " +
                        "The requested operation failed."), this);
                }
            }

            return new Protocol.Parameter(buffer, parameter.Type);
        }



        /**
         * @brief   Read parameter of type 'byte'
         *
         * @param   parameter   Command parameter
         *
         * @returns Device response value
         */
        protected byte ReadByteParameter(Protocol.Parameter parameter)
        {
            try
            {
                // A type mismatch is thrown inside the try, so it is handled like a transfer
                // failure and yields 0.
                if (parameter.Type != typeof(byte))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'byte' expected."), this);
                }

                return ReadParameter(parameter).ByteValue;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive byte parameter:") + " " + ex.Message, ex);
                // After ExceptionHandler this 0 cannot be told apart from a device value of 0.
                return (byte)0;
            }
        }



        /**
         * @brief   Read parameter of type 'short'
         *
         * @param   parameter   Command parameter
         *
         * @returns Device response value
         */
        protected short ReadShortParameter(Protocol.Parameter parameter)
        {
            try
            {
                if (parameter.Type != typeof(short))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'short' expected."), this);
                }

                return ReadParameter(parameter).ShortValue;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive short parameter:") + " " + ex.Message, ex);
                return (short)0;
            }
        }



        /**
         * @brief   Read parameter of type 'ushort'
         *
         * @param   parameter   Command parameter
         *
         * @returns Device response value
         */
        protected ushort ReadUShortParameter(Protocol.Parameter parameter)
        {
            try
            {
                if (parameter.Type != typeof(ushort))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'ushort' expected."), this);
                }

                return ReadParameter(parameter).UShortValue;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive ushort parameter:") + " " + ex.Message, ex);
                return (ushort)0;
            }
        }



        /**
         * @brief   Read parameter of type 'int'
         *
         * @param   parameter   Command parameter
         *
         * @returns Device response value
         */
        protected int ReadIntParameter(Protocol.Parameter parameter)
        {
            try
            {
                if (parameter.Type != typeof(int))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'int' expected."), this);
                }

                return ReadParameter(parameter).IntValue;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive uint parameter:") + " " + ex.Message, ex);
                return (int)0;
            }
        }



        /**
         * @brief   Read parameter of type 'uint'
         *
         * @param   parameter   Command parameter
         *
         * @returns Device response value
         */
        protected uint ReadUIntParameter(Protocol.Parameter parameter)
        {
            try
            {
                if (parameter.Type != typeof(uint))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'uint' expected."), this);
                }

                return ReadParameter(parameter).UIntValue;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive uint parameter:") + " " + ex.Message, ex);
                return (uint)0;
            }
        }



        /**
         * @brief   Read parameter of type 'long'
         *
         * @param   parameter   Command parameter
         *
         * @returns Device response value
         */
        protected long ReadLongParameter(Protocol.Parameter parameter)
        {
            try
            {
                if (parameter.Type != typeof(long))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'long' expected."), this);
                }

                return ReadParameter(parameter).LongValue;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive long parameter:") + " " + ex.Message, ex);
                return (long)0;
            }
        }



        /**
         * @brief   Read parameter of type 'string'
         *
         * @param   parameter   Command parameter
         *
         * @returns Parameter data
         */
        protected string ReadStringParameter(Protocol.Parameter parameter)
        {
            try
            {
                if (parameter.Type != typeof(string))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'string' expected."), this);
                }

                return ReadParameter(parameter).StringValue;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive string parameter:") + " " + ex.Message, ex);
                // Returns null on failure, so callers must check before use.
                return null;
            }
        }



        /**
         * @brief   Read parameter of type 'byte[]'
         *
         * @param   parameter   Command parameter
         *
         * @returns Parameter data
         */
        protected byte[] ReadByteArrayParameter(Protocol.Parameter parameter)
        {
            // Uses the configured default timeout. Pass a timeout explicitly for large transfers.
            return ReadByteArrayParameter(parameter, CurrentConfig.TimeoutMs);
        }



        /**
         * @brief   Read parameter of type 'byte[]'
         *
         * @param   parameter   Command parameter
         * @param   timeout     Timeout in ms
         *
         * @returns Device response
         */
        protected byte[] ReadByteArrayParameter(Protocol.Parameter parameter, int timeout)
        {
            try
            {
                if (parameter.Type != typeof(byte[]))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'byte[]' expected."), this);
                }

                return ReadParameter(parameter, timeout).ByteArray;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive byte array parameter:") + " " + ex.Message, ex);
                // Returns null on failure.
                return null;
            }
        }



        /**
         * @brief   Read parameter of type 'short[]'
         *
         * @param   parameter   Command parameter
         *
         * @returns Device response value
         */
        protected short[] ReadShortArrayParameter(Protocol.Parameter parameter)
        {
            return ReadShortArrayParameter(parameter, CurrentConfig.TimeoutMs);
        }



        /**
         * @brief   Read parameter of type 'short[]'
         *
         * @param   parameter   Command parameter
         * @param   timeout     Timeout in ms
         *
         * @returns Device response value
         */
        protected short[] ReadShortArrayParameter(Protocol.Parameter parameter, int timeout)
        {
            try
            {
                if (parameter.Type != typeof(short[]))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'short[]' expected."), this);
                }

                return ReadParameter(parameter, timeout).ShortArray;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive short array parameter:") + " " + ex.Message, ex);
                return null;
            }
        }



        /**
         * @brief   Read parameter of type 'ushort[]'
         *
         * @param   parameter   Command parameter
         *
         * @returns Device response value
         */
        protected ushort[] ReadUShortArrayParameter(Protocol.Parameter parameter)
        {
            return ReadUShortArrayParameter(parameter, CurrentConfig.TimeoutMs);
        }



        /**
         * @brief   Read parameter of type 'ushort[]'
         *
         * @param   parameter   Command parameter
         * @param   timeout     Timeout in ms
         *
         * @returns Device response value
         */
        protected ushort[] ReadUShortArrayParameter(Protocol.Parameter parameter, int timeout)
        {
            try
            {
                if (parameter.Type != typeof(ushort[]))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'ushort[]' expected."), this);
                }

                return ReadParameter(parameter, timeout).UShortArray;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive unsigned short array parameter:") + " " + ex.Message, ex);
                return null;
            }
        }



        /**
         * @brief   Read parameter of type 'int[]'
         *
         * @param   parameter   Command parameter
         *
         * @returns Device response value
         */
        protected int[] ReadIntArrayParameter(Protocol.Parameter parameter)
        {
            return ReadIntArrayParameter(parameter, CurrentConfig.TimeoutMs);
        }



        /**
         * @brief   Read parameter of type 'int[]'
         *
         * @param   parameter   Command parameter
         * @param   timeout     Timeout in ms
         *
         * @returns Device response value
         */
        protected int[] ReadIntArrayParameter(Protocol.Parameter parameter, int timeout)
        {
            try
            {
                if (parameter.Type != typeof(int[]))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'int[]' expected."), this);
                }

                return ReadParameter(parameter, timeout).IntArray;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive int array parameter:") + " " + ex.Message, ex);
                return null;
            }
        }



        /**
         * @brief   Read parameter of type 'uint[]'
         *
         * @param   parameter   Command parameter
         *
         * @returns Device response value
         */
        protected uint[] ReadUIntArrayParameter(Protocol.Parameter parameter)
        {
            return ReadUIntArrayParameter(parameter, CurrentConfig.TimeoutMs);
        }



        /**
         * @brief   Read parameter of type 'uint[]'
         *
         * @param   parameter   Command parameter
         * @param   timeout     Timeout in ms
         *
         * @returns Device response value
         */
        protected uint[] ReadUIntArrayParameter(Protocol.Parameter parameter, int timeout)
        {
            try
            {
                if (parameter.Type != typeof(uint[]))
                {
                    throw new SgsException(Obrinex.Unix.Catalog.GetString("Parameter data type 'uint[]' expected."), this);
                }

                return ReadParameter(parameter, timeout).UIntArray;
            }

            catch (Exception ex)
            {
                ExceptionHandler(Obrinex.Unix.Catalog.GetString("Cannot receive uint array parameter:") + " " + ex.Message, ex);
                return null;
            }
        }



        /**
         * @brief   Print device command information to stdout
         *
         * @param   word    Command word
         * @param   write   True for sent commands and false for received commands
         */
        protected void PrintCommandInfo(byte[] word, bool write)
        {
            if (write)
            {
                Console.Write("Write command:");
            }
            else
            {
                Console.Write("Read response:");
            }

            foreach (byte b in word)
            {
                Console.Write(" 0x{0:X2}", b);
            }

            // Assumes at least the 4 header bytes, which every word and query built here has. It
            // prints the two ID characters and the decoded data count.
            Console.WriteLine("\n\t=> {0} {1} {2} ...", (char)word[0], (char)word[1], (ushort)(word[2] + (word[3] << 8)));
        }



        /**
         * @brief Device interface protocol
         */
        protected class Protocol
        {
            /**
             * @brief   Header length in bytes
             */
            public static readonly int HeaderLength = 4;



            /**
             * @brief   Finder light
             */
            public static readonly Parameter FinderLight = new Parameter('F', 'L', typeof(byte), 1);



            /**
             * @brief   Finder position
             */
            public static readonly Parameter FinderWheel = new Parameter('F', 'P', typeof(byte), 1);



            /**
             * @brief   Finder fan
             */
            public static readonly Parameter FanControl = new Parameter('F', 'F', typeof(byte), 1);



            /**
             * @brief   Finder status
             */
            public static readonly Parameter FinderPresent = new Parameter('F', 'D', typeof(byte), 1);



            /**
             * @brief   Finder status LED
             */
            public static readonly Parameter FinderStatusLED = new Parameter('F', 'B', typeof(byte), 1);



            /**
             * @brief   Finder action button status
             */
            public static readonly Parameter FinderButton = new Parameter('F', 'S', typeof(byte), 1);



            /**
             * @brief Command data container
             */
            public class Parameter
            {
                /**
                 * @brief   Command data count
                 */
                private ushort count;



                /**
                 * @brief   Parameter constructor
                 *
                 * @param   c1      Command identifier character 1
                 * @param   c2      Command identifier character 2
                 * @param   type    Data type
                 * @param   count   Size of input, zero if variable size or size is unknown
                 */
                public Parameter(char c1, char c2, Type type, int count)
                {
                    Type = type;
                    this.count = (ushort) count;

                    // The word holds the 4 header bytes plus count data bytes; this literal must
                    // match Protocol.HeaderLength.
                    Word = new byte[4 + count];
                    Word[0] = (byte)c1;
                    Word[1] = (byte)c2;
                    // BitConverter follows host byte order, so this yields the low byte first only
                    // on a little-endian host; that matches the explicit buf[2] + (buf[3] << 8)
                    // decoding used for received headers. For count 300 the header bytes are 0x2C,
                    // 0x01.
                    Word[2] = BitConverter.GetBytes(count)[0];
                    Word[3] = BitConverter.GetBytes(count)[1];
                }



                /**
                 * @brief   Copy constructor
                 *
                 * @param   p   Parameter object
                 */
                public Parameter(Parameter p)
                {
                    Type = p.Type;
                    count = p.Count;
                    // The word is cloned so the copy and the source share no buffer; this is what
                    // keeps the static templates unchanged.
                    Word = (byte[])p.Word.Clone();
                }



                /**
                 * @brief   Protocol data container
                 *
                 * @param   buf     Byte buffer
                 * @param   type    Data type
                 */
                public Parameter(byte[] buf, Type type)
                {
                    Type = type;
                    // The count is decoded little-endian from bytes 2 and 3, so buf needs at least
                    // the 4 header bytes.
                    count = (ushort)(buf[2] + (buf[3] << 8));

                    // For a 7-byte buffer the header must declare 3 data bytes.
                    if (count != (buf.Length - 4))
                    {
                        throw new Exception(Obrinex.Unix.Catalog.GetString("Unexpected data length."));
                    }

                    // The buffer is cloned, so later changes to the caller's array do not reach
                    // this word.
                    Word = (byte[])buf.Clone();
                }



                /**
                 * @brief   Check if this is a valid response to a parameter query
                 *
                 * @param   response        Received response
                 * @param   data_request    True if response should contain data
                 *
                 * @returns Return code (some queries don't contain data, for those the highest byte
                 *          contains a boolean value), true for successful query, true for successful
                 *          command with data response, false for unsuccessful query
                 */
                public bool CheckResponse(Parameter response, bool data_request)
                {
                    // The reply must carry the same two-character command ID as the request.
                    if (Word[0] != response.Word[0] || Word[1] != response.Word[1])
                    {
                        throw new Exception(Obrinex.Unix.Catalog.GetString("Unexpected device response (command ID)."));
                    }

                    int count = response.Word[2] + (response.Word[3] << 8);

                    // Replies to data queries must carry at least one data byte.
                    if (data_request && (count < 1))
                    {
                        throw new Exception(Obrinex.Unix.Catalog.GetString("Unexpected device response (byte count)."));
                    }

                    if (data_request)
                    {
                        return true;
                    }
                    else
                    {
                        // Replies to plain commands carry exactly one status byte. For example, a
                        // reply with count 1 and data 0x01 returns true, and 0x00 returns false.
                        if (count != 1)
                        {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Unexpected device response (byte count)."));
                        }

                        // Offset 4 is the first data byte; only 0 and 1 are valid return values.
                        if (response[4] > 1)
                        {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Unexpected device response (return value)."));
                        }

                        return (response[4] == (byte)1);
                    }
                }



                /**
                 * @brief   Parameter property - byte value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public byte ByteValue
                {
                    get {
                        if (Type != typeof(byte)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'byte'."));
                        }
                        // Requires count of at least 1.
                        return Word[4];
                    }
                    set {
                        if (Type != typeof(byte)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'byte'."));
                        }
                        Word[4] = value;
                    }
                }



                /**
                 * @brief   Parameter property - second byte of two byte data type
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public byte ByteValue2
                {
                    get {
                        if (Type != typeof(byte)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'byte'."));
                        }
                        // Reads the second data byte, so count must be at least 2 even though the
                        // type is byte.
                        return Word[5];
                    }
                    set {
                        if (Type != typeof(byte)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'byte'."));
                        }
                        Word[5] = value;
                    }
                }



                /**
                 * @brief   Parameter property - short value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public short ShortValue
                {
                    get {
                        if (Type != typeof(short)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'short'."));
                        }
                        // Decoded in host byte order from bytes 4 and 5; requires count of at
                        // least 2.
                        return BitConverter.ToInt16(Word, 4);
                    }
                    set {
                        if (Type != typeof(short)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'short'."));
                        }
                        Word[4] = BitConverter.GetBytes(value)[0];
                        Word[5] = BitConverter.GetBytes(value)[1];
                    }
                }



                /**
                 * @brief   Parameter property - ushort value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public ushort UShortValue
                {
                    get {
                        if (Type != typeof(ushort)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'ushort'."));
                        }
                        return BitConverter.ToUInt16(Word, 4);
                    }
                    set {
                        if (Type != typeof(ushort)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'ushort'."));
                        }
                        Word[4] = BitConverter.GetBytes(value)[0];
                        Word[5] = BitConverter.GetBytes(value)[1];
                    }
                }



                /**
                 * @brief   Parameter property - ushort second value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public ushort UShortValue2
                {
                    get {
                        if (Type != typeof(ushort)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'ushort'."));
                        }
                        // Reads bytes 6 and 7, so count must be at least 4.
                        return BitConverter.ToUInt16(Word, 6);
                    }
                    set {
                        if (Type != typeof(ushort)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'ushort'."));
                        }
                        Word[6] = BitConverter.GetBytes(value)[0];
                        Word[7] = BitConverter.GetBytes(value)[1];
                    }
                }



                /**
                 * @brief   Parameter property - int value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public int IntValue
                {
                    get {
                        if (Type != typeof(int)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'int'."));
                        }
                        // Reads bytes 4 to 7, so count must be at least 4.
                        return BitConverter.ToInt32(Word, 4);
                    }
                    set {
                        if (Type != typeof(int)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'int'."));
                        }
                        Word[4] = BitConverter.GetBytes(value)[0];
                        Word[5] = BitConverter.GetBytes(value)[1];
                        Word[6] = BitConverter.GetBytes(value)[2];
                        Word[7] = BitConverter.GetBytes(value)[3];
                    }
                }



                /**
                 * @brief   Parameter property - uint value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public uint UIntValue
                {
                    get {
                        if (Type != typeof(uint)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'uint'."));
                        }
                        return BitConverter.ToUInt32(Word, 4);
                    }
                    set {
                        if (Type != typeof(uint)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'uint'."));
                        }
                        Word[4] = BitConverter.GetBytes(value)[0];
                        Word[5] = BitConverter.GetBytes(value)[1];
                        Word[6] = BitConverter.GetBytes(value)[2];
                        Word[7] = BitConverter.GetBytes(value)[3];
                    }
                }



                /**
                 * @brief   Parameter property - second uint value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public uint UIntValue2
                {
                    get {
                        if (Type != typeof(uint)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'uint'."));
                        }
                        // Reads bytes 8 to 11, so count must be at least 8.
                        return BitConverter.ToUInt32(Word, 8);
                    }
                    set {
                        if (Type != typeof(uint)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'uint'."));
                        }
                        Word[8] = BitConverter.GetBytes(value)[0];
                        Word[9] = BitConverter.GetBytes(value)[1];
                        Word[10] = BitConverter.GetBytes(value)[2];
                        Word[11] = BitConverter.GetBytes(value)[3];
                    }
                }



                /**
                 * @brief   Parameter property - long value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public long LongValue
                {
                    get {
                        if (Type != typeof(long)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'long'."));
                        }
                        // Reads bytes 4 to 11, so count must be at least 8.
                        return BitConverter.ToInt64(Word, 4);
                    }
                    set {
                        if (Type != typeof(long)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'long'."));
                        }
                        Word[4] = BitConverter.GetBytes(value)[0];
                        Word[5] = BitConverter.GetBytes(value)[1];
                        Word[6] = BitConverter.GetBytes(value)[2];
                        Word[7] = BitConverter.GetBytes(value)[3];
                        Word[8] = BitConverter.GetBytes(value)[4];
                        Word[9] = BitConverter.GetBytes(value)[5];
                        Word[10] = BitConverter.GetBytes(value)[6];
                        Word[11] = BitConverter.GetBytes(value)[7];
                    }
                }



                /**
                 * @brief   Parameter property - string value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public string StringValue
                {
                    get {
                        if (Type != typeof(string)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'string'."));
                        }
                        // The whole data area is decoded as UTF-8, including any padding bytes.
                        return Encoding.UTF8.GetString(Word, Protocol.HeaderLength, Word.Length - Protocol.HeaderLength);
                    }
                    set {
                        if (Type != typeof(string)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'string'."));
                        }
                        // A count of zero means variable size. In that case Word has only the
                        // header, so Count must first be set to the data size or the copy below
                        // throws.
                        if ((count != (ushort)0) && (value.Length != (int)count)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Unexpected string length."));
                        }
                        Buffer.BlockCopy(Encoding.UTF8.GetBytes(value), 0, Word, Protocol.HeaderLength, value.Length);
                    }
                }



                /**
                 * @brief   Parameter property - byte[] value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public byte[] ByteArray
                {
                    get {
                        if (Type != typeof(byte[])) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'byte[]'."));
                        }

                        // A copy is returned, so changing it does not alter Word.
                        byte[] ret = new byte[Word.Length - Protocol.HeaderLength];
                        Buffer.BlockCopy(Word, Protocol.HeaderLength, ret, 0, ret.Length);

                        return ret;
                    }

                    set {
                        if (Type != typeof(byte[])) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'byte[]'."));
                        }
                        // A count of zero skips the length check. Word must still already hold
                        // value.Length data bytes, or BlockCopy throws.
                        if ((count != (ushort)0) && (value.Length != (int)count)) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data array has unexpected length."));
                        }
                        Buffer.BlockCopy(value, 0, Word, Protocol.HeaderLength, value.Length);
                    }
                }



                /**
                 * @brief   Parameter property - short[] value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public short[] ShortArray
                {
                    get {
                        if (Type != typeof(short[])) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'short[]'."));
                        }

                        // An odd trailing byte is dropped; for example, 7 data bytes give 3
                        // shorts.
                        short[] ret = new short[(Word.Length - Protocol.HeaderLength) / 2];
                        Buffer.BlockCopy(Word, Protocol.HeaderLength, ret, 0, ret.Length * 2);

                        return ret;
                    }

                    set {
                        if (Type != typeof(short[])) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'short[]'."));
                        }
                        // count is in bytes, so the expected element count is count / 2; for
                        // example, count 8 takes 4 shorts.
                        if ((count != (ushort)0) && (value.Length != ((int) (count/2)))) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data array has unexpected length."));
                        }
                        Buffer.BlockCopy(value, 0, Word, Protocol.HeaderLength, value.Length * 2);
                    }
                }



                /**
                 * @brief   Parameter property - ushort[] value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public ushort[] UShortArray
                {
                    get {
                        if (Type != typeof(ushort[])) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'ushort[]'."));
                        }

                        ushort[] ret = new ushort[(Word.Length - Protocol.HeaderLength) / 2];
                        Buffer.BlockCopy(Word, Protocol.HeaderLength, ret, 0, ret.Length * 2);

                        return ret;
                    }

                    set {
                        if (Type != typeof(ushort[])) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'ushort[]'."));
                        }
                        // count is in bytes; count 8 takes 4 ushorts.
                        if ((count != (ushort)0) && (value.Length != ((int)(count/2)))) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data array has unexpected length."));
                        }
                        Buffer.BlockCopy(value, 0, Word, Protocol.HeaderLength, value.Length * 2);
                    }
                }



                /**
                 * @brief   Parameter property - int[] value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public int[] IntArray
                {
                    get {
                        if (Type != typeof(int[])) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'int[]'."));
                        }

                        // Leftover bytes are dropped; for example, 10 data bytes give 2 ints.
                        int[] ret = new int[(Word.Length - Protocol.HeaderLength) / 4];
                        Buffer.BlockCopy(Word, Protocol.HeaderLength, ret, 0, ret.Length * 4);

                        return ret;
                    }

                    set {
                        if (Type != typeof(int[])) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'int[]'."));
                        }
                        // count is in bytes, so count / 4 elements; for example, count 16 takes 4
                        // ints.
                        if ((count != (ushort)0) && (value.Length != ((int) (count/4)))) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data array has unexpected length."));
                        }
                        Buffer.BlockCopy(value, 0, Word, Protocol.HeaderLength, value.Length * 4);
                    }
                }



                /**
                 * @brief   Parameter property - uint[] value
                 *
                 * @remarks This overload checks the data type of the parameter container before 
                 * executing the conversion.
                 */
                public uint[] UIntArray
                {
                    get {
                        if (Type != typeof(uint[])) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'uint[]'."));
                        }

                        uint[] ret = new uint[(Word.Length - Protocol.HeaderLength) / 4];
                        Buffer.BlockCopy(Word, Protocol.HeaderLength, ret, 0, ret.Length * 4);

                        return ret;
                    }

                    set {
                        if (Type != typeof(uint[])) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data type is not 'uint[]'."));
                        }
                        // count is in bytes; count 16 takes 4 uints.
                        if ((count != (ushort)0) && (value.Length != ((int)(count/4)))) {
                            throw new Exception(Obrinex.Unix.Catalog.GetString("Parameter data array has unexpected length."));
                        }
                        Buffer.BlockCopy(value, 0, Word, Protocol.HeaderLength, value.Length * 4);
                    }
                }



                /**
                 * @brief   Parameter word
                 *
                 * @returns Complete command word including header
                 */
                public byte[] Word 
                {
                    get;
                    private set;
                }



                /**
                 * @brief   Parameter query word without data
                 *
                 * @returns Command word header with zero byte count
                 */
                public byte[] Query
                {
                    get {
                        // Only the two ID bytes are copied; bytes 2 and 3 stay zero, so the query
                        // announces no data. For FinderPresent this gives 'F', 'D', 0x00, 0x00.
                        byte[] buf = new byte[4];
                        Array.Copy(Word, buf, 2); 
                        return buf;
                    }
                }



                /**
                 * @brief   Query room for data
                 */
                public bool QueryHasData
                {
                    get;
                    set;
                }



                /**
                 * @brief   Command data type
                 */
                public Type Type
                {
                    get;
                }



                /**
                 * @brief   Command data count
                 */
                public ushort Count 
                {
                    get {
                        return count;
                    }
                    internal set {
                        count = value;

                        // Resizing reallocates Word and copies only the two ID bytes, so any data
                        // already written is lost. Set Count before assigning a value.
                        byte[] buf = new byte[4 + count];
                        buf[0] = Word[0];
                        buf[1] = Word[1];
                        buf[2] = BitConverter.GetBytes(count)[0];
                        buf[3] = BitConverter.GetBytes(count)[1];

                        Word = buf;
                    }
                }



                /**
                 * @brief   Indexer
                 *
                 * @param   ix  Byte offset
                 *
                 * @returns A byte 
                 */
                public byte this[int ix] 
                {
                    get {
                        // Offsets 0 to 3 are the header; data starts at offset 4.
                        return Word[ix];
                    }
                }



                /**
                 * @brief   Equality operator
                 *
                 * @param   lhs             The left hand side parameter
                 * @param   rhs             The right hand side parameter
                 *
                 * @returns True if the parameters are considered equivalent 
                 */
                public static bool operator==(Parameter lhs, Parameter rhs) 
                {
                    // Only the raw bytes are compared; Type is ignored, so parameters of different
                    // types with identical words are equal. Both sides are dereferenced, so
                    // comparing with null throws here.
                    if (lhs.Word.Length != rhs.Word.Length) return false;

                    for (int i = 0; i < lhs.Word.Length; i++) {
                        if (lhs.Word[i] != rhs.Word[i]) return false;
                    }

                    return true;
                }



                /**
                 * @brief   Inequality operator
                 *
                 * @param   lhs             The left hand side parameter
                 * @param   rhs             The right hand side parameter
                 *
                 * @returns True if the parameters are not considered equivalent 
                 */
                public static bool operator!=(Parameter lhs, Parameter rhs) 
                {
                    return !(lhs == rhs);
                }



                /**
                 * @brief   Equality check
                 *
                 * @param   o           The object
                 *
                 * @returns True if the parameters are considered equivalent 
                 */
                public override bool Equals(object o) 
                {
                    try {
                        // A failed cast of a non-Parameter, or a null argument dereferenced inside
                        // ==, ends in the catch and yields false.
                        return (this == (Parameter)o);
                    } catch {
                        return false;
                    }
                }



                /**
                 * @brief   Gets a hash code
                 *
                 * @returns The hash code 
                 */
                public override int GetHashCode() 
                {
                    // Only the command ID bytes feed the hash. Equal words share those bytes, so
                    // this agrees with ==. Parameters of the same command with different data
                    // share a hash.
                    return this[0].GetHashCode() ^ this[1].GetHashCode();
                }
            }
        }
    }
}
