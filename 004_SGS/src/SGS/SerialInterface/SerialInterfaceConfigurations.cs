using System;
using System.Linq;

namespace Obrinex.SGS.SerialInterface
{
    /// <summary>
    /// Class containing serial interface configurations.
    /// </summary>
    public static class SerialInterfaceConfigurations
    {
        /// <summary>
        /// List of all supported USB configurations.
        /// </summary>
        /// <remarks>
        /// It is possible, that different devices have the same vendor and product ids,
        /// therefore we need a list of all supported USB configurations.
        /// </remarks>
        public static readonly SerialInterfaceConfig[] DEFAULT_USB_CONFIGS =
        {
            new(
                 0x403,
                 0x9C70, // Type: 0x01, Size: 0x00
                 SerialInterfaceConfig.BackendType.FT245BL,
                 DeviceType.Sgs1900,
                 false),

            new(
                0x3111, // == 12.561
                 0x27, // Type: 0x01, size 0x50
                 SerialInterfaceConfig.BackendType.FT245BL,
                 DeviceType.ApoIdent,
                 false),

            new(
                 0x403,
                 0x9C72,  // Type: 0x01, Size: 0x40
                 SerialInterfaceConfig.BackendType.FT245BL,
                 DeviceType.PTIM100,
                 false),

            new(
                 0x403,
                 0x9C73, // Type: 0x01, Size: 0x50
                 SerialInterfaceConfig.BackendType.FT245BL,
                 DeviceType.GerberScan,
                 false),

            new(
                0x3111,
                 0x0, // Type: 0x01, Size: 0x00
                 SerialInterfaceConfig.BackendType.CP2130,
                 DeviceType.SgsNt,
                 false),

             new(
                0x3111,
                 0x1, // Type: 0x01, Size: 0x40
                 SerialInterfaceConfig.BackendType.FT245BL,
                 DeviceType.CalibrationDevice,
                 false),

            new(
                 0x3111,
                 0x28, // Type: 0x01, size 0x60 (2x2)
                 SerialInterfaceConfig.BackendType.STM32,
                 DeviceType.ApoIdent2X,
                 false),

            new(
                0x3111,
                 0x29, // Type: 0x01, Size: 0x50
                 SerialInterfaceConfig.BackendType.STM32,
                 DeviceType.ApoIdent,
                 false),

            new(
                0x3111,
                 0x2B, // Type: 0x02, Size: 0x00
                 SerialInterfaceConfig.BackendType.Raspian,
                 DeviceType.FinderX,
                 true),

            new(
                 0x3111,
                 0x2F, // Type: 0x01, size 0x50 (128.0x65.0x34.2mm)
                 SerialInterfaceConfig.BackendType.STM32,
                 DeviceType.FinderX,
                 false)
        };

        /// <summary>
        /// Provides the <see cref="SerialInterfaceConfig"/> for a USB device with the given VID/PID.
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// Thrown,
        ///     - if there is no <see cref="SerialInterfaceConfig"/> available for the given VID/PID
        /// </exception>
        public static SerialInterfaceConfig GetUsbConfig(uint vendor_id, uint product_id, SerialInterfaceConfig.BackendType usb_backend)
        {
            // SingleOrDefault throws InvalidOperationException if two entries share vendor id,
            // product id and backend, so that triple must stay unique in DEFAULT_USB_CONFIGS. A
            // vendor/product pair alone may repeat with different backends. A device type may also
            // appear under several product ids, e.g. ApoIdent under 0x27 (FT245BL) and 0x29
            // (STM32). No match gives NotSupportedException.
            return DEFAULT_USB_CONFIGS.SingleOrDefault(c => (c.VendorId == vendor_id) && (c.ProductId == product_id) && (c.Backend == usb_backend))
                ?? throw new NotSupportedException("Unsupported USB device configuration.");
        }
    }
}
