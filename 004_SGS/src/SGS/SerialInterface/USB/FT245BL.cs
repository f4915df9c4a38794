/*
 * Talks to a USB device through one bulk IN endpoint, one bulk OUT endpoint and vendor control
 * requests. ResetDevice shows the order the steps run in: OpenUsbDevice finds the device by
 * VID/PID pair and serial number, claims interface 0 where the backend exposes it and sends a
 * reset request, then InitUsbDevice sets the rate, timeouts and latency and opens the endpoints.
 * Reads go through a 16 KiB staging buffer that drops the first two bytes of every 64-byte packet
 * and keeps unused payload for the next call. Writes are split into 4 KiB bulk transfers.
 * GetVersionInfo queries the version numbers on an instance of its own and closes it afterwards.
 */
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
    /// Communicate with a USB device via FT245BL USB-to-FIFO chip.
    /// </summary>
    public class FT245BL : LibUsbDevice, ISerialInterface
    {
        /// <summary>
        /// Largest bulk read requested at once, and the chunk size that Read(out data) asks for on
        /// each pass.
        /// </summary>
        private const int READBUFFER_SIZE  = 16384;
        private const int WRITE_CHUNKSIZE  = 4096;

        private const int FTDI_DEVICE_OUT_REQTYPE  = 0x40;

        private const byte SIO_RESET_REQUEST = 0x00;
        private const int  SIO_RESET_SIO     = 0;

        private const byte SIO_SET_BAUDRATE_REQUEST = 0x03;
        private const int  BAUDRATE = 16696;

        /// <summary>
        /// Stride of the incoming data: every 64-byte packet in a bulk read starts with two bytes
        /// that Read removes.
        /// </summary>
        private const int MAX_PACKET_SIZE = 64;

        /// <summary>
        /// Per-reply timeout used by GetVersionInfo unless the caller disables timeouts.
        /// </summary>
        private const int VERSION_READ_TIMEOUT_MS = 1000;

        /// <summary>
        /// These three fields carry state between Read calls: readbuffer holds the compacted
        /// payload of the last bulk read, offset marks the first unconsumed byte and remaining
        /// counts the unconsumed bytes.
        /// </summary>
        private int readbuffer_remaining = 0;
        private int readbuffer_offset = 0;
        private readonly byte[] readbuffer = new byte[READBUFFER_SIZE];

        /// <summary>
        /// FT245BL constructor.
        /// </summary>
        /// <param name="vendor_product_ids">An enumerable containing all vendor id and product id combinations to look for.</param>
        public FT245BL(IEnumerable<Tuple<uint, uint>> vendor_product_ids)
        {
            this.vendor_product_ids = vendor_product_ids.ToArray();
        }

        public FT245BL(IEnumerable<SerialInterfaceConfig> usb_configs) : this(usb_configs.Select(c => Tuple.Create(c.VendorId, c.ProductId)))
        {
        }

        /// <summary>
        /// FT245BL constructor.
        /// </summary>
        /// <param name="vendor_id">Vendor id to look for.</param>
        /// <param name="product_id">Product id to look for.</param>
        public FT245BL(uint vendor_id, uint product_id) : this(new[] { Tuple.Create(vendor_id, product_id) })
        {
        }

        /// <summary>
        /// Open USB device.
        /// </summary>
        /// <param name="serial">Serial number.</param>
        protected override void OpenUsbDevice(string serial)
        {
            // Opens the first device whose VID/PID matches any configured pair and whose serial
            // equals the requested one. No match leaves usb_device null, which the check below
            // turns into an exception.
            usb_device = LibUsbDotNet.UsbDevice.OpenUsbDevice(dev =>
                // check vendor and product id
                vendor_product_ids.Any(v => (v.Item1 == dev.Vid) && (v.Item2 == dev.Pid)) &&
                // check serial number
                (GetSerialNumber(dev, true) == serial));

            if (usb_device == null)
            {
                throw new Exception(Catalog.GetString("Cannot open device."));
            }

            // Parameter not used on LINUX.
            if (usb_device is IUsbDevice wholeUsbDevice)
            {
                // Claim interface #0.
                if (!wholeUsbDevice.ClaimInterface(0))
                {
                    throw new Exception(Catalog.GetString("Cannot claim interface."));
                }
            }

            // Reset USB device
            var packet = new UsbSetupPacket(FTDI_DEVICE_OUT_REQTYPE, SIO_RESET_REQUEST, SIO_RESET_SIO, 0, 0);

            // This vendor request carries no data stage, so anything other than a zero-byte
            // transfer counts as failure.
            if (!usb_device.ControlTransfer(ref packet, Array.Empty<byte>(), 0, out int xfer_len) || xfer_len != 0)
            {
                throw new UsbException(ErrorCode.Success, Catalog.GetString("Cannot execute control transfer:") + " usb_reset");
            }
        }

        /// <summary>
        /// Init USB device.
        /// </summary>
        protected override void InitUsbDevice()
        {
            // Set baudrate
            var packet = new UsbSetupPacket(FTDI_DEVICE_OUT_REQTYPE, SIO_SET_BAUDRATE_REQUEST, BAUDRATE, 0, 0);

            // BAUDRATE is sent as the setup packet's value field, with no data stage.
            if (!usb_device.ControlTransfer(ref packet, Array.Empty<byte>(), 0, out int xfer_len) || xfer_len != 0)
            {
                throw new UsbException(ErrorCode.Success, Catalog.GetString("Cannot execute control transfer:") + " set_baudrate");
            }

            // the timeouts have to be set before it's possible to open endpoint readers and writers:
            SetTimeouts();

            SetLatency();

            // Reads use endpoint 1 and writes use endpoint 2. Both must be opened after
            // SetTimeouts, as noted above.
            endpoint_reader = usb_device.OpenEndpointReader(ReadEndpointID.Ep01);

            endpoint_writer = usb_device.OpenEndpointWriter(WriteEndpointID.Ep02);
        }

        /// <summary>
        /// Reset USB device.
        /// </summary>
        protected override void ResetUsbDevice()
        {
            // nothing to do here!
        }

        /// <summary>
        /// Resets the device.
        /// </summary>
        public override void ResetDevice()
        {
            // The serial from an earlier open is needed to find the same device again after
            // closing it.
            if (string.IsNullOrEmpty(serial))
            {
                throw new Exception(Catalog.GetString("Cannot reset a USB device which has not been opened."));
            }

            // The device is closed, given one second, then reopened and re-initialised.
            // ResetUsbDevice is not called because it does nothing for this chip.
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
            // bytes counts how much of rx_buf is already filled. bytes_read starts at one packet
            // size and is overwritten by every transfer.
            int bytes = 0, chunked_packets, remaining_packet_bytes, packet_index; int bytes_read = MAX_PACKET_SIZE;

            // Filling rx_buf
            rx_buf = new byte[size]; // number of bytes

            // Readbuffer contains enough bytes to fill rx_buf
            if (size <= readbuffer_remaining)
            {
                // Fast path with no USB traffic. With 24 bytes left at offset 102, a 10-byte
                // request copies bytes 102 to 111 and leaves 14 bytes at offset 112.
                Buffer.BlockCopy(readbuffer, readbuffer_offset, rx_buf, 0, (int)size);

                readbuffer_remaining -= (int)size;
                readbuffer_offset    += (int)size;

                return size;
            }

            // Readbuffer contains some bytes, which can be copied to rx_buf
            if (readbuffer_remaining != 0)
            {
                // Leftover payload goes to the front of rx_buf first, and the loop then fetches
                // more. The counters are reset at the top of the loop.
                Buffer.BlockCopy(readbuffer, readbuffer_offset, rx_buf, 0, readbuffer_remaining);

                bytes += readbuffer_remaining;
            }

            do
            {
                // Readbuffer does not contain anymore bytes, requesting new ones from USB interface.
                readbuffer_remaining = 0;
                readbuffer_offset = 0;

                // Asks for a full 16 KiB. The device may return less, and bytes_read holds what
                // actually arrived.
                var result = endpoint_reader.Transfer(readbuffer, 0, readbuffer.Length, config.ReadTimeout, out bytes_read);

                // One specific error code is let through as well as success, so the byte count
                // below decides the outcome.
                if ((result != ErrorCode.Success) && (result != (ErrorCode)(-16371)))
                {
                    throw new UsbException(result, Catalog.GetString("Cannot execute bulk transfer (read):") + " " + UsbDevice.LastErrorString);
                }

                // A transfer of two bytes or fewer carries no payload. Otherwise the first two
                // bytes are skipped via offset 2.
                if (bytes_read > 2)
                {
                    chunked_packets        = bytes_read / MAX_PACKET_SIZE;
                    remaining_packet_bytes = bytes_read % MAX_PACKET_SIZE;

                    readbuffer_offset += 2;
                    bytes_read -= 2;

                    if (bytes_read > MAX_PACKET_SIZE - 2)
                    {
                        // Each later packet's 62 payload bytes are shifted down to close the
                        // two-byte gaps, leaving packet_index one past the last full packet. For
                        // 130 bytes (two full packets plus two bytes), packet 1 is copied from
                        // offset 66 to offset 64.
                        for (packet_index = 1; packet_index < chunked_packets; packet_index++)
                        {
                            Buffer.BlockCopy(readbuffer, readbuffer_offset + MAX_PACKET_SIZE * packet_index,
                                             readbuffer, readbuffer_offset + (MAX_PACKET_SIZE - 2) * packet_index,
                                             MAX_PACKET_SIZE - 2);
                        }

                        // A trailing partial packet with payload is moved too. For 100 bytes (one
                        // full packet plus 36), the 34-byte tail moves from offset 66 to 64 and
                        // bytes_read becomes 98 − 2 = 96.
                        if (remaining_packet_bytes > 2)
                        {
                            Buffer.BlockCopy(readbuffer, readbuffer_offset + MAX_PACKET_SIZE * packet_index,
                                             readbuffer, readbuffer_offset + (MAX_PACKET_SIZE - 2) * packet_index,
                                             remaining_packet_bytes - 2);

                            bytes_read -= 2 * chunked_packets;
                        }
                        else
                        {
                            // With no payload in the trailing packet, that packet is dropped
                            // entirely. For 130 bytes: 128 − (2·1 + 2) = 124, which is 62 + 62.
                            bytes_read -= 2 * (chunked_packets - 1) + remaining_packet_bytes;
                        }
                    }
                }
                else if (bytes_read <= 2)
                {
                    // no data
                    rx_buf = rx_buf.Take(bytes).ToArray();
                    // The device had nothing more, so the caller gets whatever was collected,
                    // possibly zero bytes and possibly fewer than size.
                    return (uint)bytes;
                }

                if (bytes_read > 0)
                {
                    // Copy read bytes to rx_buf...
                    if ((bytes + bytes_read) <= size)
                    {
                        // The whole batch fits, so readbuffer is left empty and the loop reads
                        // again unless rx_buf is now full.
                        Buffer.BlockCopy(readbuffer, readbuffer_offset, rx_buf, bytes, bytes_read);

                        bytes += bytes_read;

                        if (bytes == size)
                        {
                            // Readbuffer does not contain any bytes anymore
                            rx_buf = rx_buf.Take(bytes).ToArray();
                            return (uint)bytes;
                        }
                    }
                    else
                    {
                        // Filling rx_buf...
                        int n = (int)size - bytes;
                        // The batch overflows rx_buf, so the tail stays in readbuffer. With size
                        // 100, nothing collected yet and 124 payload bytes, 100 are copied, the
                        // offset becomes 102 and 24 bytes remain for the next call.
                        Buffer.BlockCopy(readbuffer, readbuffer_offset, rx_buf, bytes, n);

                        readbuffer_offset += n;
                        readbuffer_remaining = bytes_read - n;

                        bytes += n;

                        rx_buf = rx_buf.Take(bytes).ToArray();
                        return (uint)bytes;
                    }
                }
            }
            while ((bytes < size) && (bytes_read > 0));

            throw new Exception("This should be never reached.");
        }

        /// <summary>
        /// Read from USB interface.
        /// </summary>
        /// <param name="data">Receiving buffer.</param>
        /// <returns>Number of actually read bytes.</returns>
        public uint Read(out byte[] data)
        {
            // Drains the device by repeating full-size reads until one yields nothing, then joins
            // the pieces in arrival order.
            var buffer = new List<byte>();
            while (true)
            {
                byte[] tmp_buffer = null;
                try
                {
                    Read(out tmp_buffer, READBUFFER_SIZE);
                }
                catch (UsbException e)
                {
                    // Any other USB failure is rethrown. This status ends the loop when tmp_buffer
                    // is still empty.
                    if (e.Status != ((ErrorCode)(-16371)).ToString())
                    {
                        throw;
                    }
                    // otherwise: do nothing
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
            // Empty data skips the loop and returns 0 with no transfer.
            int written = 0;
            int length = data.Length;
            int n = 0;

            while (written < length)
            {
                int chunksize = WRITE_CHUNKSIZE;
                // The last chunk is trimmed. For example, 10000 bytes go out as 4096, 4096 and
                // 1808.
                if (written + chunksize > length)
                {
                    chunksize = length - written;
                }

                var result = endpoint_writer.Transfer(data, written, chunksize, config.WriteTimeout, out n);

                // A short write counts as an error, so the return value always equals data.Length
                // when no exception is thrown.
                if (result != ErrorCode.Success || n != chunksize)
                {
                    throw new UsbException(result, Catalog.GetString("Cannot execute bulk transfer (write):") + " " + UsbDevice.LastErrorString);
                }

                written += n;
            }

            return (uint)written;
        }

        internal static VersionInfo GetVersionInfo(DeviceInfo info, bool disable_timeout)
        {

            var interface_port = new FT245BL(info.VendorId, info.ProductId);
            interface_port.OpenBySerialNumber(info.SerialNumber);

            // A read timeout of zero also makes the first failed attempt below end the retries.
            var read_timeout = VERSION_READ_TIMEOUT_MS;
            if(disable_timeout) read_timeout = 0;

            var version_bytes = new byte[] { 0, 0 };

            // Up to 20 attempts: each one first discards pending input, then sends a single zero
            // byte and expects two bytes back as the protocol version. If every attempt fails, the
            // version stays 0.0.
            for(int i = 0; i < 20; i++)
            {
                // clear input buffer
                try { interface_port.ReadBlocking(5000, 10); }
                catch (TimeoutException) {}

                try
                {
                    interface_port.Write(new byte[1]);
                    version_bytes = interface_port.ReadBlocking(2, read_timeout);
                }
                catch(Exception e) when (((e is TimeoutException) || ((e as UsbException)?.Status == ((ErrorCode)(-16371)).ToString())))
                {
                    if(read_timeout == 0) break;
                    continue;
                }

                break;
            }

            var protocol_version = new Version(version_bytes[0], version_bytes[1]);

            // get device version information
            var firmware_version_bytes    = new byte[2];
            var scan_engine_version_bytes = new byte[2];
            var hardware_version_bytes    = new byte[2];

            // Further queries are sent only from protocol 15 on. Older devices report 0.0 for
            // firmware, scan engine and hardware.
            if(protocol_version.Id >= 15)
            {
                try
                {
                    interface_port.Write(new byte[] { 0x01 });
                    firmware_version_bytes = interface_port.ReadBlocking(2, read_timeout);
                    // Reads and discards up to two more bytes with a short 10 ms timeout, so they
                    // aren't taken as the reply to the next command.
                    interface_port.ReadBlocking(2, 10); // read garbage (?)
                }
                catch (TimeoutException) {}

                var firmware_version = new Version(firmware_version_bytes[0], firmware_version_bytes[1]);

                // Command 0x02 is sent only from firmware 38.12 on, and command 0x04 only from
                // 38.17 on. The comparison uses each Version's Id, and any query that times out
                // leaves its version at 0.0.
                if(firmware_version.Id >= new Version(38, 12).Id)
                {
                    try
                    {
                        interface_port.Write(new byte[] { 0x02 });
                        scan_engine_version_bytes = interface_port.ReadBlocking(2, read_timeout);
                    }
                    catch (TimeoutException) {}
                }

                if(firmware_version.Id >= new Version(38, 17).Id)
                {
                    try
                    {
                        interface_port.Write(new byte[] { 0x04 });
                        hardware_version_bytes = interface_port.ReadBlocking(2, read_timeout);
                    }
                    catch (TimeoutException) {}
                }
            }

            // The port is closed before printing, so this method never holds the device past its
            // own queries.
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
