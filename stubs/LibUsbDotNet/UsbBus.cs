// Stand-in for LibUsbDotNet 2.x (not served by NuGet): the bus behind UsbDevice. A program or test plugs a device in with
// UsbBus.Attach (and unplugs it with Detach); or names assemblies in LIBUSB_SIMULATOR (separated by the path separator),
// whose public static AttachToUsbBus() methods are called once, on the first look at the bus.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    /// <summary>
    /// LibUsbDotNet has no such class and lists the devices that the system's USB bus reports; here
    /// the only devices found are those attached through Attach, directly or by a simulator
    /// assembly.
    /// </summary>
    public static class UsbBus
    {
        public const string SIMULATOR_VARIABLE = "LIBUSB_SIMULATOR";

        static readonly List<UsbBusDevice> devices = new List<UsbBusDevice>();
        static bool simulators_loaded;
        static int device_count;

        public static void Attach(UsbBusDevice device)
        {
            lock (devices) {
                // The path comes from a counter, so the first device gets /dev/bus/usb/001/001,
                // and a number is not reused after Detach.
                device.DevicePath = string.Format("/dev/bus/usb/001/{0:D3}", ++device_count);
                device.IsAttached = true;
                devices.Add(device);
            }
        }

        public static void Detach(UsbBusDevice device)
        {
            lock (devices) {
                device.IsAttached = false;
                devices.Remove(device);
            }
        }

        internal static IEnumerable<UsbBusDevice> Devices {
            get {
                LoadSimulators();
                lock (devices) {
                    return devices.ToList();
                }
            }
        }

        static void LoadSimulators()
        {
            lock (devices) {
                if (simulators_loaded) {
                    return;
                }
                simulators_loaded = true;
            }

            var paths = Environment.GetEnvironmentVariable(SIMULATOR_VARIABLE);
            if (string.IsNullOrEmpty(paths)) {
                return;
            }

            foreach (var path in paths.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)) {
                var assembly = Assembly.LoadFrom(path);
                foreach (var type in assembly.GetExportedTypes()) {
                    type.GetMethod("AttachToUsbBus", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)?.Invoke(null, null);
                }
            }
        }
    }

    /// <summary>
    /// A device that can be attached to the bus: it answers control and bulk transfers.
    /// </summary>
    public abstract class UsbBusDevice
    {
        bool claimed;

        protected UsbBusDevice(int vendor_id, int product_id, string serial_number, string manufacturer, string product)
        {
            VendorId = vendor_id;
            ProductId = product_id;
            SerialNumber = serial_number;
            Manufacturer = manufacturer;
            Product = product;
        }

        public int VendorId { get; }
        public int ProductId { get; }
        public string SerialNumber { get; }
        public string Manufacturer { get; }
        public string Product { get; }
        public string DevicePath { get; internal set; }
        public bool IsAttached { get; internal set; }

        internal bool Claim()
        {
            lock (this) {
                if (claimed) {
                    return false;
                }
                claimed = true;
                return true;
            }
        }

        internal void Release()
        {
            lock (this) {
                claimed = false;
            }
        }

        public abstract bool ControlTransfer(UsbSetupPacket setup_packet, byte[] buffer, int buffer_length, out int length_transferred);

        public abstract ErrorCode BulkWrite(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transfer_length);

        public abstract ErrorCode BulkRead(byte endpoint, byte[] buffer, int offset, int length, int timeout, out int transfer_length);
    }
}
