// Stand-in for a Finder X whose spectrometer sits behind a Raspberry Pi splitter (PID 0x2B; the hardware can't be had here):
// it shows on the USB bus, and the host reaches it as a serial port (RaspianCom, ComPort): a pseudo terminal whose slave
// name is the serial number (DeviceInfo.SerialPortName falls back to it). The master side feeds SgsNtFirmware, which also
// answers the splitter's own commands ('SO', 'SU' to AddressType.Splitter).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Obrinex.SGS.SgsNt.Protocol;

namespace SgsSimulator
{
    public class SgsNtSerialDevice : UsbBusDevice, IDisposable
    {
        public const int PRODUCT_ID = 0x2B;

        const int O_RDWR = 0x2;
        const int O_NOCTTY = 0x100;
        const int O_NONBLOCK = 0x800;
        const int F_SETFL = 4;
        const int QUIET_MS = 20;

        readonly int master;
        readonly Thread thread;
        readonly List<byte> input = new List<byte>();
        volatile bool running = true;

        SgsNtSerialDevice(int master, string port_name, SgsNtFirmware firmware)
            : base(SgsNtUsbDevice.OBRINEX_VENDOR_ID, PRODUCT_ID, port_name, "Obrinex", "Finder X")
        {
            this.master = master;
            Firmware = firmware;
            thread = new Thread(Run) { IsBackground = true, Name = "SGS-NT serial " + port_name };
            thread.Start();
        }

        public SgsNtFirmware Firmware { get; }

        /// <summary>
        /// A Finder X (protocol 1.minor) on a new pseudo terminal.
        /// </summary>
        public static SgsNtSerialDevice Create(byte protocol_minor, bool has_finder = true)
        {
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0) {
                throw new InvalidOperationException("Cannot create a pseudo terminal: errno " + Marshal.GetLastWin32Error());
            }
            fcntl(fd, F_SETFL, O_NONBLOCK);

            var name = new byte[256];
            ptsname_r(fd, name, (UIntPtr)name.Length);
            string port_name = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

            return new SgsNtSerialDevice(fd, port_name, new SgsNtFirmware(port_name, 1, protocol_minor, has_finder));
        }

        void Run()
        {
            var buffer = new byte[4096];
            var last_byte = DateTime.Now;

            while (running) {
                long n = (long)read(master, buffer, (IntPtr)buffer.Length);
                if (n > 0) {
                    for (int i = 0; i < n; i++) {
                        input.Add(buffer[i]);
                    }
                    last_byte = DateTime.Now;
                }
                else {
                    Thread.Sleep(2);    // no data, or no one has the port open
                }

                Dispatch((DateTime.Now - last_byte).TotalMilliseconds > QUIET_MS);
            }
        }

        /// <summary>
        /// Cut the byte stream into frames; a single byte followed by silence is a handshake request.
        /// </summary>
        void Dispatch(bool quiet)
        {
            while (input.Count >= BaseProtocol.HEADER_LENGTH) {
                int length = BaseProtocol.HEADER_LENGTH + BitConverter.ToUInt16(input.ToArray(), BaseProtocol.OFFSET_PAYLOAD_LENGTH) + BaseProtocol.TRAILER_LENGTH;
                if (input.Count < length) {
                    return;
                }
                Firmware.Write(input.GetRange(0, length).ToArray());
                input.RemoveRange(0, length);
                Answer();
            }

            if (quiet && input.Count > 0) {
                // a handshake byte, or the remains of a broken frame
                if (input.Count == 1) {
                    Firmware.Write(input.ToArray());
                    Answer();
                }
                input.Clear();
            }
        }

        void Answer()
        {
            var data = Firmware.Read(Firmware.Available);
            int offset = 0;
            while (offset < data.Length && running) {
                var chunk = new byte[data.Length - offset];
                Array.Copy(data, offset, chunk, 0, chunk.Length);
                long n = (long)write(master, chunk, (IntPtr)chunk.Length);
                if (n > 0) {
                    offset += (int)n;
                }
                else {
                    Thread.Sleep(1);
                }
            }
        }

        public void Dispose()
        {
            running = false;
            thread.Join();
            close(master);
        }

        // not a USB device for the host: RaspianCom talks to the serial port
        public override bool ControlTransfer(UsbSetupPacket setup_packet, byte[] buffer, int buffer_length, out int length_transferred)
        {
            length_transferred = 0;
            return false;
        }

        public override ErrorCode BulkWrite(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transfer_length)
        {
            transfer_length = 0;
            return ErrorCode.DeviceNotFound;
        }

        public override ErrorCode BulkRead(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transfer_length)
        {
            transfer_length = 0;
            return ErrorCode.DeviceNotFound;
        }

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int ptsname_r(int fd, byte[] buf, UIntPtr buflen);
        [DllImport("libc", SetLastError = true)] static extern int fcntl(int fd, int cmd, int arg);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
    }
}
