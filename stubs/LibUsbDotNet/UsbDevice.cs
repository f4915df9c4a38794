// Stand-in for LibUsbDotNet 2.x (not served by NuGet): UsbDevice, IUsbDevice and the endpoint reader/writer that
// Obrinex calls, working on the devices attached to UsbBus.
using System;
using System.Linq;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interface_id);
        bool ReleaseInterface(int interface_id);
    }

    public abstract class UsbDevice
    {
        /// <summary>
        /// All devices on the bus.
        /// </summary>
        public static UsbRegDeviceList AllDevices {
            get { return new UsbRegDeviceList(UsbBus.Devices.Select(d => new UsbRegistry(d))); }
        }

        public static string LastErrorString { get; internal set; } = string.Empty;

        /// <summary>
        /// Open the first device on the bus that matches (null if none does).
        /// </summary>
        public static UsbDevice OpenUsbDevice(Predicate<UsbRegistry> match)
        {
            var registry = AllDevices.Find(match);
            if (registry == null) {
                LastErrorString = "Device not found.";
                return null;
            }
            return new BusUsbDevice(registry.Device);
        }

        public static void Exit()
        {
        }

        public abstract bool ControlTransfer(ref UsbSetupPacket setup_packet, byte[] buffer, int buffer_length, out int length_transferred);

        public abstract UsbEndpointReader OpenEndpointReader(ReadEndpointID read_endpoint_id);

        public abstract UsbEndpointWriter OpenEndpointWriter(WriteEndpointID write_endpoint_id);

        public abstract bool Close();
    }

    /// <summary>
    /// An opened device on the bus.
    /// </summary>
    class BusUsbDevice : UsbDevice, IUsbDevice
    {
        readonly UsbBusDevice device;
        bool claimed;
        bool closed;

        internal BusUsbDevice(UsbBusDevice device)
        {
            this.device = device;
        }

        internal UsbBusDevice Device {
            get {
                if (closed || !device.IsAttached) {
                    throw new InvalidOperationException("The device has been closed or removed.");
                }
                return device;
            }
        }

        /// <summary>
        /// The configuration number is ignored in this stub, which only reports whether the device
        /// is attached. LibUsbDotNet sets the requested configuration.
        /// </summary>
        public bool SetConfiguration(byte config) => device.IsAttached;

        /// <summary>
        /// The interface number is ignored in this stub, which claims the whole device.
        /// LibUsbDotNet claims the given interface.
        /// </summary>
        public bool ClaimInterface(int interface_id)
        {
            if (!device.IsAttached || !device.Claim()) {
                UsbDevice.LastErrorString = "Resource busy.";
                return false;
            }
            claimed = true;
            return true;
        }

        public bool ReleaseInterface(int interface_id)
        {
            if (claimed) {
                device.Release();
                claimed = false;
            }
            return true;
        }

        public override bool ControlTransfer(ref UsbSetupPacket setup_packet, byte[] buffer, int buffer_length, out int length_transferred)
        {
            length_transferred = 0;
            if (closed || !device.IsAttached) {
                return false;
            }
            return device.ControlTransfer(setup_packet, buffer, buffer_length, out length_transferred);
        }

        public override UsbEndpointReader OpenEndpointReader(ReadEndpointID read_endpoint_id) => new UsbEndpointReader(this, (byte)read_endpoint_id);

        public override UsbEndpointWriter OpenEndpointWriter(WriteEndpointID write_endpoint_id) => new UsbEndpointWriter(this, (byte)write_endpoint_id);

        public override bool Close()
        {
            ReleaseInterface(0);
            closed = true;
            return true;
        }
    }

    public abstract class UsbEndpointBase
    {
        internal UsbEndpointBase(BusUsbDevice device, byte endpoint)
        {
            Device = device;
            Endpoint = endpoint;
        }

        internal BusUsbDevice Device { get; }

        internal byte Endpoint { get; }

        internal ErrorCode Failed(Exception ex, out int transfer_length)
        {
            transfer_length = 0;
            UsbDevice.LastErrorString = ex.Message;
            return ErrorCode.DeviceNotFound;
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        internal UsbEndpointReader(BusUsbDevice device, byte endpoint) : base(device, endpoint) { }

        public ErrorCode Transfer(byte[] buffer, int offset, int length, int timeout, out int transfer_length)
        {
            try {
                return Device.Device.BulkRead(Endpoint, buffer, offset, length, timeout, out transfer_length);
            }
            catch (InvalidOperationException ex) {
                return Failed(ex, out transfer_length);
            }
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(BusUsbDevice device, byte endpoint) : base(device, endpoint) { }

        public ErrorCode Transfer(byte[] buffer, int offset, int length, int timeout, out int transfer_length)
        {
            try {
                return Device.Device.BulkWrite(Endpoint, buffer, offset, length, timeout, out transfer_length);
            }
            catch (InvalidOperationException ex) {
                return Failed(ex, out transfer_length);
            }
        }
    }
}
