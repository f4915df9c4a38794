/*
 * Serial-port implementation of ISerialInterface that talks to the device over a ComPort at 115200
 * baud instead of USB endpoints. The port's DataReceived event appends incoming bytes to
 * ReadBuffer under ReadBufferSync. Read drains that buffer in blocks of at most 4096 bytes within
 * a deadline scaled to the baud rate, and ReadBlocking and ReadResponse build on Read. Opening
 * stops listening, clears stale bytes, starts listening and then sends the read/write timeouts to
 * the device as a protocol command; that command is skipped while a reset runs or when the
 * instance only queries the protocol. GetVersionInfo opens a temporary instance in that mode and
 * asks for protocol, firmware, scan engine and hardware versions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using Obrinex.SGS.SgsNt.Protocol;
using Obrinex.Unix;

using Obrinex.Common.SerialPorts;
using Obrinex.SGS.Common;

using Obrinex.SGS.Splitter;

using Version = Obrinex.SGS.Common.Version;

namespace Obrinex.SGS.SerialInterface.USB
{
    public class RaspianCom : ISerialInterface
    {
        #region Public and private fields, methods, enums, getters and setters

        private const int NO_TIMEOUT = 0;
        /// <summary>
        /// Largest chunk that one pass of Read takes from ReadBuffer.
        /// </summary>
        private const int BLOCK_SIZE = 4096;
        /// <summary>
        /// Lower bound, in milliseconds, for the result of GetTransferTimeout.
        /// </summary>
        private const uint MIN_TIMEOUT = 500;
        /// <summary>
        /// Largest payload length that ReadResponse accepts from a response header.
        /// </summary>
        private const int MAX_PAYLOAD_LENGTH = 17408;
        /// <summary>
        /// Default read and write timeouts, 60000 ms each from LibUsbDevice.Config, which
        /// SetTimeouts() sends to the device.
        /// </summary>
        private LibUsbDevice.Config DefaultTimeouts { get; set; } = new();

        /// <summary>
        /// Bytes received from the port that Read has not yet consumed. Every access holds
        /// ReadBufferSync because OnDataReceived appends to the list as data arrives.
        /// </summary>
        private List<byte> ReadBuffer { get; set; } = new ();
        private object ReadBufferSync { get; set; } = new ();

        /// <summary>
        /// When ask_for_protocol is set, SendUsbTimeoutsCommand never sends anything, so the
        /// instance can be opened before the device's protocol is known.
        /// </summary>
        public RaspianCom(DeviceInfo device_info, bool ask_for_protocol = false)
        {
            DeviceInfo = device_info;
            IsAskingForProtocol = ask_for_protocol;
        }

        /// <summary>
        /// The port is taken from DeviceInfo.SerialPortName. Reset runs before StartListening so
        /// leftover bytes are dropped, and SetTimeouts runs last because its command needs the
        /// listener to collect the response.
        /// </summary>
        public void OpenBySerialNumber(string serial)
        {
            Port = new ComPort(DeviceInfo.SerialPortName, ComPort.PortBaudRate._115200);
            Port.DataReceived += OnDataReceived;

            Port.WriteBlockInterval = 150;
            Port.ReadBlockInterval = 50;

            Reset();
            Port.StartListening();

            SetTimeouts();
        }

        public void Close()
        {
            Reset();
            Port.Dispose();
        }

        /// <summary>
        /// ResetIsExecuting turns the SetTimeouts call here into a no-op, since the port is not
        /// listening and no response could be read.
        /// </summary>
        private void Reset()
        {
            ResetIsExecuting = true;
            Port.StopListening();
            ClearBuffer();

            SetTimeouts();

            ResetIsExecuting = false;
        }

        /// <summary>
        /// Waits 200 ms so bytes in transit can arrive, then clears the port and ReadBuffer under
        /// the lock so OnDataReceived cannot add bytes between the two clears.
        /// </summary>
        private void ClearBuffer()
        {
            Thread.Sleep(200);

            lock (ReadBufferSync)
            {
                Port.Clear(500);

                ReadBuffer.Clear();
            }
        }

        /// <summary>
        /// Close runs Reset a second time and disposes the port. After a one-second pause the port
        /// is recreated and the timeouts are sent again.
        /// </summary>
        public void ResetDevice()
        {
            Reset();
            Close();

            Thread.Sleep(1000);

            OpenBySerialNumber(DeviceInfo.SerialNumber);
        }

        /// <summary>
        /// The timeouts are not stored locally but sent to the device; SendUsbTimeoutsCommand
        /// decides when nothing is sent.
        /// </summary>
        public void SetTimeouts(int read_timeout, int write_timeout)
        {
            SendUsbTimeoutsCommand(read_timeout, write_timeout);
        }

        public void SetTimeouts()
        {
            SetTimeouts(DefaultTimeouts.ReadTimeout, DefaultTimeouts.WriteTimeout);
        }

        public void Purge()
        {
            // no need to purge on Raspian SPI
        }

        public void SetLatency()
        {
            // no need to set latency on Raspian SPI
        }

        protected void OnDataReceived(object sender, ComPort.ReceivedArgs e)
        {
            lock (ReadBufferSync)
            {
                ReadBuffer.AddRange(e.Buffer);
            }
        }

        /// <summary>
        /// Polls ReadBuffer without sleeping until size bytes are taken or the deadline from
        /// GetTransferTimeout(size) passes, then returns whatever was gathered, which may be fewer
        /// bytes or none. Each pass takes at most min(remaining, 4096) bytes. Example: size 10000
        /// gives a 1388 ms deadline at 115200 baud and passes of up to 4096, 4096 and 1808 bytes.
        /// </summary>
        public uint Read(out byte[] rx_buf, uint size)
        {
            rx_buf = new byte[0];

            int number_of_bytes_to_read = (int) size;

            int number_of_bytes_to_read_in_one_busrt = number_of_bytes_to_read;
            if (number_of_bytes_to_read_in_one_busrt > BLOCK_SIZE)
            {
                number_of_bytes_to_read_in_one_busrt = BLOCK_SIZE;
            }

            DateTime timeout_datetime = DateTime.Now.AddMilliseconds(GetTransferTimeout(number_of_bytes_to_read));

            while (true)
            {
                if (DateTime.Now > timeout_datetime)
                {
                    break;
                }

                byte[] bytes_read = null;

                lock (ReadBufferSync)
                {
                    int available_bytes = ReadBuffer.Count;

                    if (available_bytes > number_of_bytes_to_read_in_one_busrt)
                        available_bytes = number_of_bytes_to_read_in_one_busrt;

                    if (available_bytes > 0)
                    {
                        bytes_read = ReadBuffer.GetRange(0, available_bytes).ToArray();
                        ReadBuffer.RemoveRange(0, available_bytes);
                    }
                }

                if (bytes_read != null)
                {
                    rx_buf = rx_buf.Concat(bytes_read).ToArray();

                    number_of_bytes_to_read -= bytes_read.Length;
                    if (number_of_bytes_to_read == 0)
                    {
                        break;
                    }

                    // Recomputes the chunk cap from the remaining count so the last pass never
                    // takes more than was requested.
                    number_of_bytes_to_read_in_one_busrt = number_of_bytes_to_read;
                    if (number_of_bytes_to_read_in_one_busrt > BLOCK_SIZE)
                    {
                        number_of_bytes_to_read_in_one_busrt = BLOCK_SIZE;
                    }
                }
            }

            return (uint) rx_buf.Length;
        }

        /// <summary>
        /// Keeps reading 4096-byte blocks until one Read returns nothing, that is, until no data
        /// arrives for a whole Read deadline (568 ms at 115200 baud), and returns everything
        /// collected.
        /// </summary>
        public uint Read(out byte[] data)
        {
            var total_data = new List<byte>();

            while (true)
            {
                byte[] read_data = null;
                Read(out read_data, BLOCK_SIZE);
                if (read_data == null || read_data.Length == 0)
                {
                    break;
                }

                total_data.AddRange(read_data);
            }

            data = total_data.ToArray();

            return (uint) total_data.Count;
        }

        /// <summary>
        /// The caller's timeout is extended by the transfer time of size bytes plus 150 ms; e.g.
        /// size 8 with timeout 1000 gives 1000 + 500 + 150 = 1650 ms, measured from the start of
        /// the call. Each Read can itself wait up to its own deadline, so the elapsed check runs
        /// after every Read. Partial chunks are kept and concatenated, and between attempts the
        /// loop sleeps 10 ms and runs idle_task.
        /// </summary>
        public byte[] ReadBlocking(uint size, int timeout, IdleTaskHandler idle_task)
        {
            var rx_data_list = new List<byte[]>();
            var start_dt = DateTime.Now;

            int number_of_bytes_to_read = (int) size;

            timeout += GetTransferTimeout(number_of_bytes_to_read) + (int) 150;

            do
            {
                byte[] rx_data;
                int rx_bytes = (int) Read(out rx_data, (uint) number_of_bytes_to_read);

                if (rx_bytes > 0)
                {
                    Console.WriteLine("ReadBlocking: {0}/{1}", rx_bytes, number_of_bytes_to_read);
                    rx_data_list.Add(rx_data);

                    number_of_bytes_to_read -= rx_bytes;
                    if (number_of_bytes_to_read == 0)
                    {
                        break;
                    }
                }

                if ((DateTime.Now - start_dt).TotalMilliseconds > timeout)
                {
                    // The partial data is returned instead of a thrown exception only when the
                    // extended timeout is not positive.
                    if (timeout <= 0)
                    {
                        break;
                    }

                    Console.WriteLine("Timeout while ReadBlocking: {0}/{1}", rx_bytes, size - rx_bytes);

                    foreach (var rx_bytes_list in rx_data_list)
                    {
                        Console.Write("\talready read:");
                        foreach (var c in rx_bytes_list)
                        {
                            Console.Write(" 0x{0:X2}", c);
                        }
                        Console.WriteLine();
                    }

                    throw new TimeoutException(Catalog.GetString("Timeout while blocking read operation."));
                }

                Thread.Sleep(10);
                
                if (idle_task != null)
                {
                    idle_task();
                }
            } while (true);

            var read_bytes = rx_data_list.SelectMany(b => b).ToArray();

            return read_bytes;
        }

        public uint Write(byte[] data)
        {
            return (uint) Port.Write(data);
        }

        /// <summary>
        /// Computes the transfer time of number_of_bytes at Port.BaudRate with 8 bits per byte in
        /// milliseconds, doubles it and raises it to at least 500. Example: 100 bytes at 115200
        /// baud take about 7 ms, doubled to 13, so 500 is returned.
        /// </summary>
        private int GetTransferTimeout(int number_of_bytes)
        {
            double block_timeout = 1000.0d * number_of_bytes / (Port.BaudRate / 8.0d);
            double factor = 2.0d;
            int result = (int) (block_timeout * factor);

            if (result < MIN_TIMEOUT)
            {
                result = (int) MIN_TIMEOUT;
            }

            return result;
        }

        public DriverType DriverType
        {
            get
            {
                var os = Environment.OSVersion;

                switch (os.Platform)
                {
                    case PlatformID.Win32S:
                    case PlatformID.Win32NT:
                    case PlatformID.Win32Windows:
                    case PlatformID.WinCE:
                        return DriverType.WinUSB; // WinUSB for Windows Platforms

                    default:
                        return DriverType.LibUSB; // LibUSB for non-Windows Platforms
                }
            }
        }

        private DeviceInfo DeviceInfo { get; set; }
        private ComPort Port { get; set; }

        /// <summary>
        /// Returns without any I/O when the instance only asks for the protocol or when a Reset is
        /// running. Otherwise it writes a SetSplitterUsbTimeouts command carrying both values and
        /// waits for a checked response. Any failure is rethrown inside a new Exception that keeps
        /// the original as its inner exception.
        /// </summary>
        private void SendUsbTimeoutsCommand(int read_timeout, int write_timeout)
        {
            try
            {
                // If the device is asking for the protocol version the timeout
                // can be set to 0, and it does not need to be set later.
                if (IsAskingForProtocol)
                {
                    return;
                }
                if (ResetIsExecuting)
                {
                    return;
                }

                var cmd = new BaseProtocol.Command(SplitterProtocol.SetSplitterUsbTimeouts);

                var timeout = new SplitterProtocol.SplitterUsbTimeoutData();
                timeout.UsbReadTimeout = (uint) read_timeout;
                timeout.UsbWriteTimeout = (uint) write_timeout;
                cmd.TransferStructValue = BaseProtocol.TransferStruct.GetBytes(timeout);
                // The checksum is computed after the payload is set, so it covers the timeout
                // values.
                cmd.UpdateChecksum();

                _ = Write(cmd.Buffer);

                // Reading the response takes its bytes out of ReadBuffer before any later read
                // starts.
                _ /* response */ = ReadResponse(500, cmd);
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format(Catalog.GetString("Cannot set USB timeout limits."), ex.Message), ex);
            }
        }
        /// <summary>
        /// Reads the 8-byte header and takes the payload length from bytes 6 and 7 via
        /// BitConverter, in host byte order. Lengths above 17408 are rejected; otherwise the
        /// payload plus 4 trailing bytes is read with the given timeout, so a length field of 16
        /// leads to a 20-byte read. Header and rest are joined and checked against cmd, and a
        /// non-success Errno throws. Errors are logged and rethrown.
        /// </summary>
        private BaseProtocol.Response ReadResponse(int timeout, BaseProtocol.Command cmd)
        {
            // read response header with 1000 ms timeout
            var rx_bytes_hdr = ReadBlocking(8, 1000, null);

            // determine length of response data and read according number of bytes
            var data_len = BitConverter.ToUInt16(rx_bytes_hdr, 6);
            if (data_len > MAX_PAYLOAD_LENGTH)
            {
                throw new Exception(String.Format(Catalog.GetString("Payload length exceeds transfer limit: {0} > {1}"), data_len, MAX_PAYLOAD_LENGTH));
            }
            data_len += 4;

            do
            {
                try
                {
                    // read remaining bytes
                    var rx_bytes_data = ReadBlocking(data_len, timeout, null);

                    // check CRC
                    var response = new BaseProtocol.Response(rx_bytes_hdr.Concat(rx_bytes_data).ToArray(), cmd.ResponseDataType);
                    var e = response.Check(cmd);

                    if (e != BaseProtocol.Errno.Success)
                    {
                        throw new Exception(String.Format(Catalog.GetString("Reading response returned error {0} ({1})."), e, (int) e));
                    }

                    return response;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(String.Format(Catalog.GetString("Cannot read device response: {0}"), ex.Message));
                    throw;
                }
            } while (true);
        }

        /// <summary>
        /// Set once in the constructor; GetVersionInfo creates its instance with this set to true.
        /// </summary>
        private bool IsAskingForProtocol { get; set; }

        /// <summary>
        /// True while Reset runs, which suppresses the timeout command.
        /// </summary>
        private bool ResetIsExecuting { get; set; }

        #endregion

        /// <summary>
        /// Each reply gets 150 ms, plus 500 ms unless disable_timeout is set, before ReadBlocking
        /// adds its own margin. A single zero byte requests the protocol version and is retried up
        /// to 20 times on TimeoutException; if every try times out, the version stays 0.0. Requests
        /// 1, 2 and 4 then return firmware, scan engine and hardware versions as two bytes each,
        /// printed as first byte.second byte. The port is closed even when one of these reads
        /// fails.
        /// </summary>
        internal static VersionInfo GetVersionInfo(DeviceInfo device_info, bool disable_timeout)
        {
            RaspianCom raspian_com = new RaspianCom(device_info, true);

            raspian_com.OpenBySerialNumber(device_info.SerialNumber);

            // scanner needs some time to respond
            const int WRITE_TIMEOUT_BASE = 150;
            int timeout = WRITE_TIMEOUT_BASE;
            if (!disable_timeout) {
                timeout += 500;
            }
            const int MAX_NUM_TRIES = 20;
            byte[] version = new byte[2];
            for (int try_cnt = 0; try_cnt < MAX_NUM_TRIES; try_cnt++)
            {
                try
                {
                    raspian_com.Write(new byte[1]);
                    version = raspian_com.ReadBlocking(2, timeout, null);
                }
                catch (TimeoutException)
                {
                    if (timeout == 0)
                        break;
                    continue;
                }
                break;
            }
            Version protocol_version = new Version(version[0], version[1]);

            byte[] firmware_version = new byte[2];
            byte[] code_version = new byte[2];
            byte[] hw_version = new byte[2];
            try
            {
                raspian_com.Write(new byte[]{ 1 });
                firmware_version = raspian_com.ReadBlocking(2, timeout, null);
                raspian_com.Write(new byte[]{ 2 });
                code_version = raspian_com.ReadBlocking(2, timeout, null);
                raspian_com.Write(new byte[]{ 4 });
                hw_version = raspian_com.ReadBlocking(2, timeout, null);
            }
            finally
            {
                raspian_com.Close();
            }

            Console.WriteLine("Protocol version: {0}.{1}", version[0], version[1]);
            Console.WriteLine("Firmware version: {0}.{1}", firmware_version[0], firmware_version[1]);
            Console.WriteLine("Scan Engine version: {0}.{1}", code_version[0], code_version[1]);
            Console.WriteLine("Hardware version: {0}.{1}", hw_version[0], hw_version[1]);

            Version firmwre = new Version(firmware_version[0], firmware_version[1]);
            Version code = new Version(code_version[0], code_version[1]);
            Version hw = new Version(hw_version[0], hw_version[1]);

            return new VersionInfo(protocol_version, firmwre, code, hw);
        }
    }
}
