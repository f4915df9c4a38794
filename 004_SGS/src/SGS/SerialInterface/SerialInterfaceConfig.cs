namespace Obrinex.SGS.SerialInterface
{
    /// <summary>
    /// USB configuration of a device: vendor and product id, the backend that talks to it and the type of device behind it.
    /// </summary>
    public class SerialInterfaceConfig
    {
        public enum BackendType
        {
            FT245BL,
            CP2130,
            STM32,
            Raspian
        }

        /// <summary>
        /// DeviceInfo.UsbConfig matches only vendor and product id. GetUsbConfig additionally
        /// requires the backend to match.
        /// </summary>
        public SerialInterfaceConfig(uint vendor_id, uint product_id, BackendType backend, DeviceType device_type, bool is_serial_port)
        {
            VendorId = vendor_id;
            ProductId = product_id;
            Backend = backend;
            DeviceType = device_type;
            IsSerialPort = is_serial_port;
        }

        public uint VendorId { get; }

        public uint ProductId { get; }

        public BackendType Backend { get; }

        public DeviceType DeviceType { get; }

        /// <summary>
        /// The device is reached through a serial port (e.g. /dev/ttyACM0) rather than through libusb.
        /// </summary>
        public bool IsSerialPort { get; }
    }
}
