using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Obrinex.SGS.Common;
using Obrinex.Unix;
using Version = Obrinex.SGS.Common.Version;

namespace Obrinex.SGS.SerialInterface.USB
{
    /// <summary>
    /// Communicate with a USB device via CP2130 USB-to-SPI bridge
    /// </summary>
    public class CP2130 : LibUsbDevice, ISerialInterface
    {
        // Request type bit masks (https://docs.microsoft.com/en-us/windows-hardware/drivers/ddi/usb/ns-usb-_usb_default_pipe_setup_packet#members ):
        // Bit 7: Data transfer direction, 1 = Device-to-Host, 0 = Host-to-Device
        // Bit 5-6: Type, 2 = Vendor
        // Bit 0-4: Recipient, 0: device
        private const byte REQUEST_TYPE_DEVICE_TO_HOST_VENDOR_REQUEST = 0b1100_0000;
        private const byte REQUEST_TYPE_HOST_TO_DEVICE_VENDOR_REQUEST = 0b0100_0000;

        /// <summary>
        /// Bit 2 (value 4) of the 16-bit GPIO word read in IsBusy. Set means the SPI master is
        /// idle.
        /// </summary>
        private const ushort GPIO_MASTER_IS_IDLE = 1 << 2;

        /// <summary>
        /// Also used as wLength of the GPIO and SPI word control transfers (2 bytes). Times 4, it
        /// is the 8-byte SPI delay payload.
        /// </summary>
        private const int GPIO_VALUE_LEN = 2;

        // USB control transfer command IDs (AN792):
        private const byte COMMAND_ID_GET_GPIO = 0x20;
        private const byte COMMAND_ID_SET_GPIO_CHIP_SELECT = 0x25;
        private const byte COMMAND_ID_SET_SPI_WORD = 0x31;
        private const byte COMMAND_ID_SET_SPI_DELAY = 0x33;
        private const byte COMMAND_ID_RESET_DEVICE = 0x10;

        // Polling command IDs
        private const byte COMMAND_ID_READ = 0x0;
        /// <summary>
        /// These ids go into the 8-byte bulk header. The read header carries its id in byte 0, the
        /// write header in byte 2. Bytes 4–7 hold the length, little-endian.
        /// </summary>
        private const byte COMMAND_ID_WRITE = 0x1;

        /// <summary>
        /// CP2130 constructor.
        /// </summary>
        /// <param name="vendor_product_ids">An enumerable containing all vendor id and product id combinations to look for.</param>
        public CP2130(IEnumerable<Tuple<uint, uint>> vendor_product_ids)
        {
            // ToArray enumerates the sequence once, so a lazy source is not re-evaluated on every
            // OpenUsbDevice.
            this.vendor_product_ids = vendor_product_ids.ToArray();
        }

        /// <summary>
        /// CP2130 constructor.
        /// </summary>
        /// <param name="usb_configs">An enumerable containing all serial interface configurations to look for.</param>
        public CP2130(IEnumerable<SerialInterfaceConfig> usb_configs) : this(usb_configs.Select(c => Tuple.Create(c.VendorId, c.ProductId)))
        {
        }

        /// <summary>
        /// CP2130 constructor.
        /// </summary>
        /// <param name="vendor_id">Vendor id to look for.</param>
        /// <param name="product_id">Product id to look for.</param>
        public CP2130(uint vendor_id, uint product_id) : this(new[] { Tuple.Create(vendor_id, product_id) })
        {
        }

        /// <summary>
        /// Open USB device.
        /// </summary>
        /// <param name="serial">Serial number.</param>
        protected override void OpenUsbDevice(string serial)
        {
            // Accepts any listed vendor/product pair, but only with an exactly matching serial
            // number. No match leaves usb_device null.
            usb_device = UsbDevice.OpenUsbDevice(dev =>
                // check vendor and product id
                vendor_product_ids.Any(v => (v.Item1 == dev.Vid) && (v.Item2 == dev.Pid)) &&
                // check serial number
                (GetSerialNumber(dev, true) == serial));

            if (usb_device == null)
            {
                throw new Exception(Catalog.GetString("Cannot open device."));
            }

            // Parameter not used on LINUX
            if (usb_device is IUsbDevice wholeUsbDevice)
            {
                // Select config #1
                if (!wholeUsbDevice.SetConfiguration(1))
                {
                    throw new Exception(Catalog.GetString("Cannot set configuration."));
                }

                // Claim interface #0.
                if (!wholeUsbDevice.ClaimInterface(0))
                {
                    throw new Exception(Catalog.GetString("Cannot claim interface."));
                }
            }
        }

        /// <summary>
        /// Init USB device.
        /// </summary>
        protected override void InitUsbDevice()
        {
            // set gpio chip select
            {
                var request_type = REQUEST_TYPE_HOST_TO_DEVICE_VENDOR_REQUEST;
                var request = COMMAND_ID_SET_GPIO_CHIP_SELECT;

                var value = (ushort)0;
                // wLength equals data.Length. A short transfer counts as failure.
                var index = GPIO_VALUE_LEN;

                var data = new byte[] { 0x00, 0x02 };

                var packet = new UsbSetupPacket(request_type, request, value, 0, index);

                if (!usb_device.ControlTransfer(ref packet, data, data.Length, out int xfer_len) || xfer_len != data.Length)
                {
                    // ControlTransfer reports only true or false, so there is no real error code
                    // to pass.
                    throw new UsbException(ErrorCode.Success, Catalog.GetString("Cannot execute control transfer:") + " set_gpio_chip_select");
                }
            }

            // set spi word
            {
                var request_type = REQUEST_TYPE_HOST_TO_DEVICE_VENDOR_REQUEST;
                var request = COMMAND_ID_SET_SPI_WORD;

                var value = (ushort)0;
                var index = GPIO_VALUE_LEN;

                var data = new byte[] { 0x00, 0x0A };

                var packet = new UsbSetupPacket(request_type, request, value, 0, index);

                if (!usb_device.ControlTransfer(ref packet, data, data.Length, out int xfer_len) || xfer_len != data.Length)
                {
                    throw new UsbException(ErrorCode.Success, Catalog.GetString("Cannot execute control transfer:") + " set_spi_word");
                }
            }

            // set SPI delay
            {
                // On a little-endian host, GetBytes((ushort)150) gives [0x96, 0x00]. The payload
                // takes index 1 before 0, so bytes 4–7 go out as 00 96 00 01, high byte first.
                const int delay_between_transfers_us = 150; // 0x96
                const ushort delay_bytes_per_transfer = 1;

                // some arithmetic (conversion into little endianess byte arrays)
                var delay_between_transfers_us_LE_bytes = BitConverter.GetBytes((ushort)delay_between_transfers_us);
                var delay_bytes_per_transfer_LE_bytes   = BitConverter.GetBytes(delay_bytes_per_transfer);

                var request_type = REQUEST_TYPE_HOST_TO_DEVICE_VENDOR_REQUEST;
                var request = COMMAND_ID_SET_SPI_DELAY;

                var value = (ushort)0;
                // 2 × 4 = 8, the length of the payload below.
                var index = GPIO_VALUE_LEN * 4;

                var data = new byte[] {
                    0x00,
                    0x06,
                    0x00,
                    0x00, // "reserved" value (undocumented)
                    delay_between_transfers_us_LE_bytes[1],
                    delay_between_transfers_us_LE_bytes[0],
                    delay_bytes_per_transfer_LE_bytes[1],
                    delay_bytes_per_transfer_LE_bytes[0],
                };

                var packet = new UsbSetupPacket(request_type, request, value, 0, index);

                if (!usb_device.ControlTransfer(ref packet, data, data.Length, out int xfer_len) || xfer_len != data.Length)
                {
                    throw new UsbException(ErrorCode.Success, Catalog.GetString("Cannot execute control transfer:") + " set_spi_delay");
                }
            }

            // the timeouts have to be set before it's possible to open endpoint readers and writers:
            SetTimeouts();

            SetLatency();

            // Reads come from Ep02, writes go to Ep01. Both must be open before the Write at the
            // end of this method.
            endpoint_reader = usb_device.OpenEndpointReader(ReadEndpointID.Ep02);
            endpoint_writer = usb_device.OpenEndpointWriter(WriteEndpointID.Ep01);

            // Clear input and output FIFO.
            // " The input and output FIFO is filled only if the host sends a poll write before the CP2130 powers up when configured for the channel. "
            Write(new byte[] { 0 }); // /NSS is inactive ( "high" / 1 ), no data to send
        }

        /// <summary>
        /// Reset USB device.
        /// </summary>
        protected override void ResetUsbDevice()
        {
            var request_type = REQUEST_TYPE_HOST_TO_DEVICE_VENDOR_REQUEST;
            var request = COMMAND_ID_RESET_DEVICE;

            var value = (ushort)0;
            var index = (ushort)0;

            var data = Array.Empty<byte>();

            var packet = new UsbSetupPacket(request_type, request, value, 0, index);

            // wLength is 0, so success requires xfer_len == 0.
            if (!usb_device.ControlTransfer(ref packet, data, data.Length, out int xfer_len) || xfer_len != data.Length)
            {
                throw new UsbException(ErrorCode.Success, Catalog.GetString("Cannot execute control transfer:") + " reset_device");
            }

            // from AN792:
            // " This method immediately closes any open COM ports and removes the CP2130 from the USB bus.  After re-enumeration,
            //   the default COM port configuration will be restored. ""
        }

        /// <summary>
        /// Resets the device.
        /// </summary>
        public override void ResetDevice()
        {
            if (string.IsNullOrEmpty(serial))
            {
                throw new Exception(Catalog.GetString("Cannot reset a USB device which has not been opened."));
            }

            // The reset removes the device from the bus. The old handle is closed, and after 1 s
            // for re-enumeration the device is reopened by serial number. Init runs again because
            // the device comes back in its default configuration.
            ResetUsbDevice();

            usb_device.Close();
            Thread.Sleep(1000);

            OpenUsbDevice(serial);
            InitUsbDevice();
        }

        /// <summary>
        /// Read from USB interface.
        /// </summary>
        /// <param name="rx_buf">Receiving buffer.</param>
        /// <param name="size">Number of bytes to read.</param>
        /// <returns>Number of actually read bytes.</returns>
        public override uint Read(out byte[] rx_buf, uint size)
        {
            // A busy master returns an empty buffer at once instead of waiting, unlike Write,
            // which polls. Read(out data) treats that empty buffer as end of data.
            if (IsBusy)
            {
                rx_buf = Array.Empty<byte>();
                return 0;
            }

            // Size is little-endian in bytes 4–7. For example, 64 gives 00 00 00 00 40 00 00 00.
            byte[] command_ID_READ = {
                COMMAND_ID_READ,
                0,
                0,
                0,
                (byte)((size >>  0) & 0xFF),
                (byte)((size >>  8) & 0xFF),
                (byte)((size >> 16) & 0xFF),
                (byte)((size >> 24) & 0xFF)
            };

            rx_buf = new byte[size];

            var result = endpoint_writer.Transfer(command_ID_READ, 0, command_ID_READ.Length, config.WriteTimeout, out int bytes_written);

            if (result != ErrorCode.Success || bytes_written != command_ID_READ.Length)
            {
                throw new UsbException(result, Catalog.GetString("Cannot execute bulk transfer (write):") + " " + UsbDevice.LastErrorString);
            }

            result = endpoint_reader.Transfer(rx_buf, 0, rx_buf.Length, config.ReadTimeout, out int bytes_read);

            // A short read throws, so a successful return always equals size.
            if ((result != ErrorCode.Success) || (bytes_read != rx_buf.Length))
            {
                throw new UsbException(result, Catalog.GetString("Cannot execute bulk transfer (read):") + " " + UsbDevice.LastErrorString);
            }

            return (uint)bytes_read;
        }

        /// <summary>
        /// Read from USB interface.
        /// </summary>
        /// <param name="data">Receiving buffer.</param>
        /// <returns>Number of actually read bytes.</returns>
        public uint Read(out byte[] data)
        {
            // Reads chunks of config.ReadBufferSize until an empty chunk arrives. A UsbException
            // whose Status equals the name of ErrorCode -16371 also ends the loop; any other
            // exception is rethrown.
            var buffer = new List<byte>();
            while (true)
            {
                byte[] tmp_buffer = null;
                try
                {
                    Read(out tmp_buffer, config.ReadBufferSize);
                }
                catch (UsbException e)
                {
                    // Status is a string, so the code is compared by its enum name.
                    if (e.Status != ((ErrorCode)(-16371)).ToString())
                    {
                        throw;
                    }
                    // otherwise: no more data
                    tmp_buffer = null;
                }

                var read_bytes = tmp_buffer;

                if ((read_bytes == null) || (read_bytes.Length == 0))
                {
                    break;
                }

                buffer.AddRange(read_bytes);
            }

            data = buffer.ToArray();
            return (uint)buffer.Count;
        }

        /// <summary>
        /// Write to USB interface.
        /// </summary>
        /// <param name="data">Bytes to write.</param>
        /// <returns>Number of actually written bytes.</returns>
        public uint Write(byte[] data)
        {
            // Polls IsBusy every 5 ms for up to 1 s. Each poll costs one control transfer.
            var start_time = DateTime.Now;
            var timeout = new TimeSpan(0, 0, 0, 0, 1000);
            while (IsBusy)
            {
                if (DateTime.Now - start_time > timeout)
                {
                    throw new TimeoutException(Catalog.GetString("Timeout while USB bulk transfer (write)."));
                }
                Thread.Sleep(5);
            }

            return _Write(data);
        }

        /// <summary>
        /// Write to USB interface.
        /// </summary>
        /// <param name="data">Bytes to write.</param>
        /// <returns>Number of actually written bytes.</returns>
        private uint _Write(byte[] data)
        {
            int length = data.Length;

            // For one data byte, the header is 00 00 01 00 01 00 00 00, followed by that byte in
            // the same transfer.
            byte[] command_ID_WRITE = {
                0,
                0,
                COMMAND_ID_WRITE,
                0,
                (byte)((length >>  0) & 0xFF),
                (byte)((length >>  8) & 0xFF),
                (byte)((length >> 16) & 0xFF),
                (byte)((length >> 24) & 0xFF)
            };

            var concat_buffer = command_ID_WRITE.Concat(data).ToArray();

            var result = endpoint_writer.Transfer(concat_buffer, 0, concat_buffer.Length, config.WriteTimeout, out int bytes_written);

            if (result != ErrorCode.Success || bytes_written != concat_buffer.Length)
            {
                throw new UsbException(result, Catalog.GetString("Cannot execute bulk transfer (write):") + " " + UsbDevice.LastErrorString);
            }

            // The 8 header bytes are excluded. Because a short transfer throws, this equals
            // data.Length.
            return (uint)(bytes_written - command_ID_WRITE.Length);
        }

        /// <summary>
        /// Indicates, if the communication with the TX/RX endpoint is 'busy' or not.
        /// </summary>
        private bool IsBusy
        {
            get
            {
                var request_type = REQUEST_TYPE_DEVICE_TO_HOST_VENDOR_REQUEST;
                var request = COMMAND_ID_GET_GPIO;

                var value = (ushort)0;
                var index = GPIO_VALUE_LEN;

                var data = new byte[GPIO_VALUE_LEN];

                var packet = new UsbSetupPacket(request_type, request, value, 0, index);

                if (!usb_device.ControlTransfer(ref packet, data, data.Length, out int xfer_len) || xfer_len != data.Length)
                {
                    throw new UsbException(ErrorCode.Success, Catalog.GetString("Cannot execute control transfer:") + " get_gpio_values");
                }

                var gpio_state = BitConverter.ToUInt16(data, 0);
                var master_is_idle = ((gpio_state & GPIO_MASTER_IS_IDLE) == GPIO_MASTER_IS_IDLE);
                // Busy exactly while GPIO bit 2 is clear.
                return !master_is_idle;
            }
        }

        internal static VersionInfo GetVersionInfo(DeviceInfo info, bool disable_timeout)
        {
            // Uses its own CP2130 instance, opened and closed here, separate from any open
            // interface.
            var interface_port = new CP2130(info.VendorId, info.ProductId);
            interface_port.OpenBySerialNumber(info.SerialNumber);

            var read_timeout = 10;
            if (disable_timeout) read_timeout = 0;

            var version_bytes = new byte[] { 0, 0 };

            // Handshake: write a zero byte and expect 2 bytes back, up to 20 attempts of 10 each.
            // If every attempt times out, version_bytes stays {0, 0} and the protocol version is
            // 0.0.
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    interface_port.Write(new byte[1]);
                    version_bytes = interface_port.ReadBlocking(2, read_timeout);
                }
                catch (TimeoutException)
                {
                    // With the timeout disabled, the first timeout ends the loop after a single
                    // attempt.
                    if (read_timeout == 0) break;
                    continue;
                }

                break;
            }

            var protocol_version = new Version(version_bytes[0], version_bytes[1]);

            // get device version information
            var firmware_version_bytes = new byte[2];
            var scan_engine_version_bytes = new byte[2];
            var hardware_version_bytes = new byte[2];

            // Each query byte is answered with two bytes, printed below as major and minor.
            interface_port.Write(new byte[] { 0x01 });
            firmware_version_bytes = interface_port.ReadBlocking(2, read_timeout);
            Version firmware_version = new(firmware_version_bytes[0], firmware_version_bytes[1]);

            interface_port.Write(new byte[] { 0x02 });
            scan_engine_version_bytes = interface_port.ReadBlocking(2, read_timeout);

            interface_port.Write(new byte[] { 0x04 });
            hardware_version_bytes = interface_port.ReadBlocking(2, read_timeout);

            // Closed before the results are printed or built, so the returned VersionInfo holds no
            // reference to the port.
            interface_port.Close();

            Console.WriteLine("Protocol version: {0}.{1}", version_bytes[0], version_bytes[1]);
            Console.WriteLine("Firmware version: {0}.{1}", firmware_version_bytes[0], firmware_version_bytes[1]);
            Console.WriteLine("Scan Engine version: {0}.{1}", scan_engine_version_bytes[0], scan_engine_version_bytes[1]);
            Console.WriteLine("Hardware version: {0}.{1}", hardware_version_bytes[0], hardware_version_bytes[1]);

            var device_firmware_version = new Version(firmware_version_bytes[0], firmware_version_bytes[1]);
            var scan_engine_version = new Version(scan_engine_version_bytes[0], scan_engine_version_bytes[1]);
            var hardware_version = new Version(hardware_version_bytes[0], hardware_version_bytes[1]);

            return new(protocol_version, device_firmware_version, scan_engine_version, hardware_version);
        }
    }
}
