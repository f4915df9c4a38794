// Stand-in for an SGS-NT spectrometer on the USB bus (the hardware can't be had here): the SgsNtFirmware behind the
// USB bridge of its product id, a Silicon Labs CP2130 USB-to-SPI bridge (InnoNIR, PID 0x00) or the STM32 USB bulk
// interface (ApoIdent, Finder X: PID 0x28, 0x29, 0x2D, 0x2F), as CP2130.cs and STM32.cs talk to them.
using System;
using System.IO;
using System.Linq;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Obrinex.Common.Cryptography;

namespace SgsSimulator
{
    public abstract class SgsNtUsbDevice : UsbBusDevice
    {
        public const int OBRINEX_VENDOR_ID = 0x3111;

        protected SgsNtUsbDevice(int product_id, string serial_number, SgsNtFirmware firmware)
            : base(OBRINEX_VENDOR_ID, product_id, serial_number, "Obrinex", "SGS-NT")
        {
            Firmware = firmware;
        }

        public SgsNtFirmware Firmware { get; }

        /// <summary>
        /// An SGS-NT spectrometer: protocol 1.0 to 1.8 (major 1), behind the bridge of the product id.
        /// </summary>
        public static SgsNtUsbDevice Create(int product_id, string serial_number, byte protocol_minor, bool has_finder,
                                            byte[] master_key_pad = null, byte[] individual_key_pad = null)
        {
            var firmware = new SgsNtFirmware(serial_number, 1, protocol_minor, has_finder, master_key_pad, individual_key_pad);
            if (product_id == 0x00) {
                return new Cp2130UsbDevice(product_id, serial_number, firmware);
            }
            return new Stm32UsbDevice(product_id, serial_number, firmware);
        }

        /// <summary>
        /// Called by the LibUsbDotNet stand-in when LIBUSB_SIMULATOR names this assembly: with SGS_SIMULATOR_PROTOCOL
        /// "1.0" ... "1.8", attaches one SGS-NT device per &lt;serial&gt;.key file in SGS_SIMULATOR_DIR (key pads as for
        /// SimulatedSgs1900): an InnoNIR on a CP2130 up to 1.1, a Finder X on an STM32 from 1.2 on.
        /// </summary>
        public static void AttachToUsbBus()
        {
            var dir = Environment.GetEnvironmentVariable(SimulatedSgs1900.DEVICES_VARIABLE);
            var protocol = Environment.GetEnvironmentVariable(SimulatedSgs1900.PROTOCOL_VARIABLE);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || protocol == null) {
                return;
            }

            var version = new Obrinex.SGS.Common.Version(protocol);
            if (version.Major != 1) {
                return;
            }

            var master_file = Path.Combine(dir, SimulatedSgs1900.MASTER_KEY_FILE);
            var master = File.Exists(master_file) ? DeviceKey.Read(master_file).KeyPad : null;
            foreach (var file in Directory.GetFiles(dir, "*.key").Where(f => f != master_file)) {
                var key = DeviceKey.Read(file);
                bool finder = version.Minor >= 2;
                UsbBus.Attach(Create(finder ? 0x2F : 0x00, key.Serial, (byte)version.Minor, finder, master, key.KeyPad));
            }
        }
    }

    /// <summary>
    /// CP2130 (AN792): vendor control requests configure the SPI link; bulk OUT carries an 8-byte command
    /// (bytes 2: command 0 = read, 1 = write; bytes 4..7: length) followed by the bytes to write; a read command
    /// clocks the requested number of bytes out of the device to bulk IN.
    /// </summary>
    public class Cp2130UsbDevice : SgsNtUsbDevice
    {
        const byte GET_GPIO = 0x20;
        const byte SET_SPI_DELAY = 0x33;
        const byte RESET_DEVICE = 0x10;
        const ushort GPIO_MASTER_IS_IDLE = 1 << 2;

        int pending_read;
        bool poll_write_pending;

        internal Cp2130UsbDevice(int product_id, string serial_number, SgsNtFirmware firmware)
            : base(product_id, serial_number, firmware)
        {
        }

        public override bool ControlTransfer(UsbSetupPacket setup_packet, byte[] buffer, int buffer_length, out int length_transferred)
        {
            switch (setup_packet.Request) {
                case GET_GPIO:
                    BitConverter.GetBytes(GPIO_MASTER_IS_IDLE).CopyTo(buffer, 0);
                    break;
                case SET_SPI_DELAY:
                    // SPI link configured: the next write is the poll write that empties the FIFOs
                    poll_write_pending = true;
                    break;
                case RESET_DEVICE:
                    Firmware.Clear();
                    break;
            }
            length_transferred = buffer_length;
            return true;
        }

        public override ErrorCode BulkWrite(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transfer_length)
        {
            transfer_length = length;
            if (length < 8) {
                return ErrorCode.Success;
            }

            byte command = buffer[offset + 2];
            int count = BitConverter.ToInt32(buffer, offset + 4);

            if (command == 0) {
                pending_read = count;
            }
            else if (poll_write_pending) {
                poll_write_pending = false;
                Firmware.Clear();
            }
            else {
                var data = new byte[Math.Min(count, length - 8)];
                Array.Copy(buffer, offset + 8, data, 0, data.Length);
                Firmware.Write(data);
            }
            return ErrorCode.Success;
        }

        public override ErrorCode BulkRead(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transfer_length)
        {
            // the device clocks out only what it has ready; CP2130.Read reports a short transfer as an error
            var data = Firmware.Read(Math.Min(length, pending_read));
            pending_read = 0;
            data.CopyTo(buffer, offset);
            transfer_length = data.Length;
            return ErrorCode.Success;
        }
    }

    /// <summary>
    /// STM32 USB bulk interface: bulk OUT 0x01 carries the bytes (a zero-length packet ends a transfer of a multiple
    /// of 64 bytes), bulk IN 0x81 returns what the device has ready (nothing: a zero-length packet); vendor request
    /// 0xAA resets the buffers.
    /// </summary>
    public class Stm32UsbDevice : SgsNtUsbDevice
    {
        const byte RESET_BUFFER = 0xAA;

        internal Stm32UsbDevice(int product_id, string serial_number, SgsNtFirmware firmware)
            : base(product_id, serial_number, firmware)
        {
        }

        public override bool ControlTransfer(UsbSetupPacket setup_packet, byte[] buffer, int buffer_length, out int length_transferred)
        {
            if (setup_packet.Request == RESET_BUFFER) {
                Firmware.Clear();
            }
            length_transferred = buffer_length;
            return true;
        }

        public override ErrorCode BulkWrite(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transfer_length)
        {
            transfer_length = length;
            if (length > 0) {
                var data = new byte[length];
                Array.Copy(buffer, offset, data, 0, length);
                Firmware.Write(data);
            }
            return ErrorCode.Success;
        }

        public override ErrorCode BulkRead(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transfer_length)
        {
            var data = Firmware.Read(length);
            data.CopyTo(buffer, offset);
            transfer_length = data.Length;
            return ErrorCode.Success;
        }
    }
}
