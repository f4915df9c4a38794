/*
 * Picks the transport class for a detected device by its product id alone, so the vendor id plays
 * no part in the choice. The chosen class gets the vendor and product ids, or the whole
 * DeviceInfo, and opens only that device.
 */
using System;
using Obrinex.SGS.SerialInterface.USB;
using Obrinex.Unix;

namespace Obrinex.SGS.SerialInterface
{
    /// <summary>
    /// Static class to initialize serial interfaces.
    /// </summary>
    public static class SerialInterfaceInitializer
    {
        /// <summary>
        /// Get an <see cref="ISerialInterface"/> for the given <see cref="DeviceInfo"/>.
        /// </summary>
        public static ISerialInterface Get(DeviceInfo device_info)
        {
            ISerialInterface interface_port = null;

            switch (device_info.ProductId)
            {
                case 0x01:
                case 0x27:
                case 0x9C70:
                case 0x9C72:
                case 0x9C73:
                    interface_port = new FT245BL(device_info.VendorId, device_info.ProductId);
                    break;

                case 0x0:
                    interface_port = new CP2130(device_info.VendorId, device_info.ProductId);
                    break;

                case 0x28:
                case 0x29:
                case 0x2D:
                case 0x2F:
                    interface_port = new STM32(device_info.VendorId, device_info.ProductId);
                    break;

                // This is the only case built from the whole DeviceInfo instead of the vendor and
                // product id pair.
                case 0x2B:
                    interface_port = new RaspianCom(device_info, false);
                    break;

                // Any product id not listed, such as 0x2A, ends here with an exception rather than
                // a null return.
                default:
                    throw new Exception(
                        string.Format(
                            Catalog.GetString("There is no serial interface available for product id {0}."),
                            device_info.ProductId));
            }

            return interface_port;
        }
    }
}
