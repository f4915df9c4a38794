/*
 * Shared base for USB devices reached through LibUsbDotNet. It filters the registered USB devices
 * by a subclass-supplied list of vendor/product id pairs and builds DeviceInfo entries with a
 * serial number taken from registry properties. It opens, initialises and closes one device
 * through abstract hooks that subclasses implement. OpenBySerialNumber records the serial, calls
 * OpenUsbDevice and then InitUsbDevice, and falls back to ResetDevice when initialisation fails.
 * ReadBlocking repeats the abstract Read until the requested length arrives or the timeout passes,
 * and static helpers derive a serial string or a SHA-256 identity from registry data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Runtime.Serialization;

using Obrinex.Unix;

using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace Obrinex.SGS.SerialInterface.USB
{
    public abstract class LibUsbDevice
    {
        #region Public and private types

        /// <summary>
        /// Timeout and buffer settings for one device instance. ReadBlocking compares the timeouts
        /// with elapsed TotalMilliseconds, so they are in milliseconds and the 60000 defaults mean
        /// one minute.
        /// </summary>
        public class Config
        {
            public const int READ_TIMEOUT = 60000;
            public const int WRITE_TIMEOUT = 60000;

            public int ReadTimeout { get; set; } = READ_TIMEOUT;
            public int WriteTimeout { get; set; } = WRITE_TIMEOUT;
            public uint ReadBufferSize { get; set; } = 20480;
        }

        [Serializable]
        public class UsbException : Exception, ISerializable
        {
            /// <summary>
            /// Status keeps the name of the error code, e.g. "FullAccessDenied", so catch filters
            /// such as the one in GetDeviceList can compare it with ErrorCode.ToString().
            /// </summary>
            public UsbException(ErrorCode error_code, string message) : base(message)
            {
                Status = Enum.GetName(typeof(ErrorCode), error_code);
            }
            /// <summary>
            /// Wraps another exception and keeps its message and inner exception; Status stays null
            /// on this path.
            /// </summary>
            public UsbException(Exception ex) : base (ex.Message, ex)
            {
            }

            public string Status { get; }
        }

        #endregion
        #region Public and private fields, methods, enums, getters and setters

        protected readonly LibUsbDevice.Config config = new LibUsbDevice.Config();

        /// <summary>
        /// Vendor/product id pairs a device must match to be counted or listed. It starts null, so
        /// a subclass has to assign it before GetNumberOfDevices or GetDeviceList run, because Any
        /// on a null sequence throws.
        /// </summary>
        protected Tuple <uint, uint> [] vendor_product_ids = null;

        protected UsbDevice                usb_device;
        protected UsbEndpointReader        endpoint_reader;
        protected UsbEndpointWriter        endpoint_writer;

        /// <summary>
        /// Serial passed to the last OpenBySerialNumber call; it is stored before any open attempt.
        /// </summary>
        protected string serial = null;

        public abstract void ResetDevice();
        protected abstract void OpenUsbDevice(string serial);
        protected abstract void InitUsbDevice();
        protected abstract void ResetUsbDevice();

        /// <summary>
        /// Counts registered devices whose Vid and Pid match any pair in vendor_product_ids,
        /// without opening any of them.
        /// </summary>
        public uint GetNumberOfDevices()
        {
            var d = UsbDevice.AllDevices.FindAll(dev => vendor_product_ids.Any(v => v.Item1 == dev.Vid && v.Item2 == dev.Pid));

            return (uint) d.Count;
        }

        public IEnumerable<DeviceInfo> GetDeviceList()
        {
            return GetDeviceList(UsbDevice.AllDevices);
        }

        /// <summary>
        /// Builds one DeviceInfo for each matching registry entry and uses the localised "Unknown"
        /// when the manufacturer or description property is null. When GetSerialNumber cannot find
        /// a serial, it throws a UsbException with status FullAccessDenied; that device is logged
        /// and skipped, while any other exception ends the whole listing.
        /// </summary>
        public IEnumerable<DeviceInfo> GetDeviceList(UsbRegDeviceList all_usb_regs)
        {
            var device_list = new List<DeviceInfo>();

            var devices = all_usb_regs.FindAll(dev => vendor_product_ids.Any(v => v.Item1 == dev.Vid && v.Item2 == dev.Pid));
            foreach (var d in devices)
            {
                try
                {
                    string mfg = d.DeviceProperties["Mfg"]?.ToString() ?? Catalog.GetString("Unknown");
                    string product = d.DeviceProperties["DeviceDesc"]?.ToString() ?? Catalog.GetString("Unknown");
                    string serial = GetSerialNumber(d);

                    device_list.Add(new DeviceInfo(manufacturer: mfg, serial_number: serial, product: product,
                        vendor_id: (uint) d.Vid, product_id: (uint) d.Pid));
                }
                catch (UsbException ex) when (ex.Status == ErrorCode.FullAccessDenied.ToString())
                {
                    Console.WriteLine($"Device {d.Vid:X4}:{d.Pid:X4}: {ex.Message}");
                    continue;
                }
            }

            return device_list;
        }

        /// <summary>
        /// Errors from OpenUsbDevice, and from ResetDevice when it runs, are rethrown as a
        /// UsbException with DeviceNotFound status whose message includes the original text. A
        /// failure only in InitUsbDevice is logged and answered by ResetDevice instead of being
        /// thrown.
        /// </summary>
        public void OpenBySerialNumber(string serial)
        {
            this.serial = serial;
            try
            {
                OpenUsbDevice(serial);
                try
                {
                    InitUsbDevice();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Cannot open USB device: " + ex.Message);
                    Console.WriteLine("Trying to reset device and open it again...");

                    ResetDevice();
                }
            }
            catch (Exception ex)
            {
                string description = String.Format(Catalog.GetString("Cannot open USB device with the serial number {0}: Device may already be in use."), serial);
                throw new UsbException(ErrorCode.DeviceNotFound, description + " (" + ex.Message + ")");
            }
        }
        /// <summary>
        /// Requires a device field that is set, otherwise throws a UsbException with status None.
        /// When the device exposes IUsbDevice, interface 0 is released before closing; a failed
        /// release throws a plain Exception and leaves the device open.
        /// </summary>
        public void Close()
        {
            if (usb_device == null)
            {
                throw new UsbException(ErrorCode.None, Catalog.GetString("Cannot close USB device which has not been initialized."));
            }

            var wholeUsbDevice = usb_device as IUsbDevice;

            // Release interface #0. It is assumed that this is the only interface of the device.
            if (wholeUsbDevice != null && !wholeUsbDevice.ReleaseInterface(0))
            {
                throw new Exception(Catalog.GetString("Cannot release interface."));

            }

            try
            {
                usb_device.Close();
            }
            catch (Exception ex)
            {
                throw new UsbException(ErrorCode.None, Catalog.GetString("Cannot close USB device:") + " " + ex.Message);
            }
        }

        /// <summary>
        /// Only the stored config changes; the new values apply to later ReadBlocking calls that
        /// use config.ReadTimeout.
        /// </summary>
        public void SetTimeouts(int read_timeout, int write_timeout)
        {
            config.ReadTimeout = read_timeout;
            config.WriteTimeout = write_timeout;
        }
        public void SetTimeouts()
        {
            SetTimeouts(Config.READ_TIMEOUT, Config.WRITE_TIMEOUT);
        }

        public void SetLatency()
        {
            // FT specific, not required for libusb
        }

        public void Purge()
        {
        }

        public abstract uint Read(out byte[] rx_buf, uint size);

        public byte[] ReadBlocking(uint len)
        {
            return ReadBlocking(len, config.ReadTimeout);
        }

        /// <summary>
        /// Calls Read for the outstanding byte count until len bytes are gathered, then
        /// concatenates the chunks in arrival order. Elapsed time is measured from the start of the
        /// call and checked only after a Read returns nothing, and a timeout of zero or less waits
        /// indefinitely. Each empty read runs idle_task and sleeps 50 ms. Example: with len 10, if
        /// Read returns 4, then 0 twice, then 6, the last call asks for exactly 6 and 10 bytes come
        /// back. On timeout the partial data is dumped in hex and a TimeoutException is thrown.
        /// </summary>
        public byte[] ReadBlocking(uint len, int timeout, IdleTaskHandler idle_task = null)
        {
            var tmp = new List <byte[]> ();
            var start_date_time = DateTime.Now;

            uint num_bytes_read = 0;
            while (num_bytes_read < len)
            {
                uint b = Read(out var buf, len - num_bytes_read);
                if (b > 0)
                {
                    Console.WriteLine("ReadBlocking: {0}/{1}", b, len - num_bytes_read);
                    tmp.Add(buf);
                    num_bytes_read += b;
                }
                else
                {
                    var time = DateTime.Now - start_date_time;
                    if ((timeout > 0) && (time.TotalMilliseconds > timeout))
                    {
                        Console.WriteLine("Timeout while ReadBlocking: {0}/{1}", b, len - num_bytes_read);
                        foreach (var _ in tmp)
                        {
                            Console.Write("\talready read:");
                            foreach (var b_ in _)
                            {
                                Console.Write(" 0x{0:X2}", b_);
                            }
                            Console.WriteLine();
                        }

                        throw new TimeoutException(Catalog.GetString("Timeout while blocking read operation."));
                    }

                    if (idle_task != null)
                    {
                        idle_task();
                    }

                    Thread.Sleep(50);
                }
            }

            return tmp.SelectMany(b => b).ToArray();
        }

        /// <summary>
        /// Chosen from the running OS: every Windows platform id gives WinUSB, and anything else
        /// gives LibUSB.
        /// </summary>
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

        /// <summary>
        /// Prefers the SerialNumber property. Otherwise it uses the part of DeviceID after its last
        /// backslash, e.g. "A\B\XYZ" gives "XYZ". With neither property it throws a UsbException
        /// with FullAccessDenied status, or returns an empty string when throw_ex is false. Every
        /// result passes through CorrectSerial.
        /// </summary>
        internal static string GetSerialNumber(UsbRegistry usb_reg, bool throw_ex = true)
        {
            string serial = string.Empty;
            if (usb_reg.DeviceProperties.ContainsKey("SerialNumber") && (usb_reg.DeviceProperties["SerialNumber"] != null))
            {
                serial = usb_reg.DeviceProperties["SerialNumber"].ToString();
            }
            else if (usb_reg.DeviceProperties.ContainsKey("DeviceID") && (usb_reg.DeviceProperties["DeviceID"] != null))
            {
                var device_id = usb_reg.DeviceProperties["DeviceID"].ToString();
                serial = device_id.Substring(device_id.LastIndexOf('\\')).Trim('\\');
            }
            else if (throw_ex)
            {
                throw new UsbException(ErrorCode.FullAccessDenied, Catalog.GetString("Cannot determine serial number of device."));
            }

            return CorrectSerial(serial);
        }

        /// <summary>
        /// USB serial numbers are not available on every platform (e.g. MacOS),
        /// so devices cannot always be distinguished by them.
        /// Solution: Hash combine Vendor ID, Product ID, path and serial number to generate unique identity.
        /// </summary>
        internal static string GetVidPidPathSerialHash (UsbRegistry usb_reg)
        {
            // A missing SerialNumber property contributes an empty string, so the identity then
            // depends only on Vid, Pid and DevicePath.
            string serial = usb_reg.DeviceProperties.ContainsKey("SerialNumber") ? (string) usb_reg.DeviceProperties["SerialNumber"] : string.Empty;
            // The parts are joined without separators, and Vid and Pid are written in decimal.
            string identity = $"{usb_reg.Vid}{usb_reg.Pid}{usb_reg.DevicePath}{serial}";

            using (SHA256 SHA256 = SHA256.Create())
            {
                return GetHash(SHA256, identity);
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of input and returns them as lowercase hex with two characters
        /// per byte, so SHA-256 yields 64 characters.
        /// </summary>
        private static string GetHash (HashAlgorithm hashAlgorithm, string input)
        {
            // Convert the input string to a byte array and compute the hash.
            byte[] data = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            foreach (var t in data)
            {
                    sBuilder.Append(t.ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// The comparison ignores case, so an uppercase hex hash matches the lowercase output of
        /// GetHash.
        /// </summary>
        private static bool VerifyHash (HashAlgorithm hashAlgorithm, string input, string hash)
        {
            // Hash the input.
            string hash_of_input = GetHash (hashAlgorithm, input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            return comparer.Compare(hash_of_input, hash) == 0;
        }

        /// <summary>
        /// Turns null into an empty string and returns serials shorter than 8 characters unchanged.
        /// </summary>
        private static string CorrectSerial (string serial)
        {
            serial = serial ?? string.Empty;

            if (string.IsNullOrEmpty(serial))
            {
                return serial;
            }

            if (serial.Length < 8)
            {
                return serial;
            }

            // HOTFIX: Citrix support
            // keep only the first 8 characters of the USB serial number
            if (Environment.GetEnvironmentVariable("HCL_CITRIX_SUPPORT") == "1")
            {
                // Example: with the variable set to "1", "ABCDEFGHIJ" becomes "ABCDEFGH"; any
                // other value leaves longer serials intact.
                serial = serial.Substring(0, 8);
            }

            return serial;
        }
        #endregion
    }
}
