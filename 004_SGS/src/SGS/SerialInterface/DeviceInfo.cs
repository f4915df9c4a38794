/*
 * Describes one connected device by manufacturer, serial number, product and USB vendor and
 * product id. From the two ids it derives the matching USB configuration, device type and backend.
 * For a device reached as a serial port it resolves the port path from the serial number. A remote
 * client attached after construction marks the device as shared from another computer.
 */
using System;
using System.IO;
using System.Linq;

namespace Obrinex.SGS.SerialInterface
{
    /// <summary>
    /// Identity of a connected device (USB or remote).
    /// </summary>
    [Serializable]
    public class DeviceInfo
    {
        public DeviceInfo(string manufacturer, string serial_number, string product, uint vendor_id, uint product_id)
        {
            Manufacturer = manufacturer;
            SerialNumber = serial_number;
            Product = product;
            VendorId = vendor_id;
            ProductId = product_id;
        }

        public string Manufacturer { get; }

        public string SerialNumber { get; }

        public string Product { get; }

        public uint VendorId { get; }

        public uint ProductId { get; }

        /// <summary>
        /// USB configuration that matches vendor and product id (null if none does).
        /// </summary>
        public SerialInterfaceConfig UsbConfig {
            get {
                // Linear search over the default configurations: the first entry whose vendor and
                // product id both match wins.
                return SerialInterfaceConfigurations.DEFAULT_USB_CONFIGS.FirstOrDefault(c => c.VendorId == VendorId && c.ProductId == ProductId);
            }
        }

        public DeviceType DeviceType {
            // Falls back to Unknown when no configuration matches.
            get { return UsbConfig?.DeviceType ?? DeviceType.Unknown; }
        }

        public SerialInterfaceConfig.BackendType UsbBackend {
            get {
                // Unlike DeviceType, an unmatched vendor and product id pair throws
                // NotSupportedException here.
                var config = UsbConfig ?? throw new NotSupportedException("Unsupported USB device configuration.");
                return config.Backend;
            }
        }

        /// <summary>
        /// Serial port of a device that is reached as a serial port: the port under /dev/serial/by-id named after the serial number.
        /// </summary>
        public string SerialPortName {
            get {
                const string by_id = "/dev/serial/by-id";
                if (Directory.Exists(by_id)) {
                    // Uses the first file in the listing whose name contains the serial number. If
                    // the directory or a match is missing, the serial number itself is returned as
                    // the port name.
                    var port = Directory.GetFiles(by_id).FirstOrDefault(f => Path.GetFileName(f).Contains(SerialNumber));
                    if (port != null) {
                        return port;
                    }
                }
                return SerialNumber;
            }
        }

        public bool IsRemote {
            get { return RemoteSerialInterfaceClient != null; }
        }

        /// <summary>
        /// Skipped by serialization, so a deserialized copy has no client and reports IsRemote as
        /// false.
        /// </summary>
        [NonSerialized]
        RemoteSerialInterfaceClient remote_serial_interface_client;

        public RemoteSerialInterfaceClient RemoteSerialInterfaceClient {
            get { return remote_serial_interface_client; }
            internal set { remote_serial_interface_client = value; }
        }

        public override string ToString()
        {
            // Ids print as four hex digits, so vendor id 1027 prints as 0403.
            return string.Format("DeviceInfo: {0} {1} (serial {2}, {3:X4}:{4:X4}{5})", Manufacturer, Product, SerialNumber, VendorId, ProductId,
                                 IsRemote ? ", remote" : string.Empty);
        }
    }
}
