// Stand-in for a device behind an FTDI FT245BL USB-to-FIFO chip (the hardware can't be had here): what the host writes
// to endpoint 0x02 goes to Receive; what the device sends comes back from endpoint 0x81 in 64-byte packets, each led by
// the two FTDI modem status bytes, as FT245BL.Read expects.
using System;
using System.Collections.Generic;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace SgsSimulator
{
    public abstract class FtdiUsbDevice : UsbBusDevice
    {
        const int MAX_PACKET_SIZE = 64;
        static readonly byte[] MODEM_STATUS = { 0x31, 0x60 };

        readonly Queue<byte> output = new Queue<byte>();

        protected FtdiUsbDevice(int vendor_id, int product_id, string serial_number, string manufacturer, string product)
            : base(vendor_id, product_id, serial_number, manufacturer, product)
        {
        }

        /// <summary>
        /// Handle one bulk transfer from the host.
        /// </summary>
        protected abstract void Receive(byte[] data);

        /// <summary>
        /// Queue bytes for the host.
        /// </summary>
        protected void Send(byte[] data)
        {
            lock (output) {
                foreach (var b in data) {
                    output.Enqueue(b);
                }
            }
        }

        /// <summary>
        /// Drop what the host has not read yet (USB reset).
        /// </summary>
        protected void ClearOutput()
        {
            lock (output) {
                output.Clear();
            }
        }

        public override bool ControlTransfer(UsbSetupPacket setup_packet, byte[] buffer, int buffer_length, out int length_transferred)
        {
            // SIO reset and baud rate requests: nothing to transfer
            if (setup_packet.Request == 0x00) {
                ClearOutput();
            }
            length_transferred = 0;
            return true;
        }

        public override ErrorCode BulkWrite(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transfer_length)
        {
            var data = new byte[length];
            Array.Copy(buffer, offset, data, 0, length);
            lock (this) {
                Receive(data);
            }
            transfer_length = length;
            return ErrorCode.Success;
        }

        public override ErrorCode BulkRead(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transfer_length)
        {
            int n = 0;
            lock (output) {
                do {
                    // every packet starts with the modem status, also when there is no data
                    buffer[offset + n++] = MODEM_STATUS[0];
                    buffer[offset + n++] = MODEM_STATUS[1];
                    for (int i = 2; i < MAX_PACKET_SIZE && n < length && output.Count > 0; i++) {
                        buffer[offset + n++] = output.Dequeue();
                    }
                }
                while (output.Count > 0 && length - n > 2);
            }
            transfer_length = n;
            return ErrorCode.Success;
        }
    }
}
