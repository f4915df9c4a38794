/*
 * Opens a device through the splitter path from a SerialInterfaceConfig. It finds the first USB
 * device with the matching vendor and product id through LibUsbDotNet, builds a DeviceInfo from
 * that device's properties, then creates the backend interface and reads version info through the
 * same backend. The private constructor makes GetSgsInterface the only way to create an instance,
 * and any lookup failure or unhandled backend throws from the constructor.
 */
using Obrinex.SGS.Common;
using Obrinex.SGS.SerialInterface;
using Obrinex.SGS.SerialInterface.USB;
using Obrinex.Unix;

namespace Obrinex.SGS.Splitter
{
    public class SplitterSgsInterface
    {
        public static SplitterSgsInterface GetSgsInterface(SerialInterfaceConfig config)
        {
            return new SplitterSgsInterface(config);
        }

        private SplitterSgsInterface(SerialInterfaceConfig config)
        {
            DeviceInfo = GetDeviceInfo(config.VendorId, config.ProductId);
            Backend = config.Backend;

            // Only the STM32, CP2130 and FT245BL backends are handled. Any other backend,
            // including Raspian, throws.
            switch (Backend) {
                case SerialInterfaceConfig.BackendType.STM32:
                    SpectrometerSerialInterface = new STM32(config.VendorId, config.ProductId);
                    Versions = STM32.GetVersionInfo(DeviceInfo, false);
                    break;

                case SerialInterfaceConfig.BackendType.CP2130:
                    SpectrometerSerialInterface = new CP2130(config.VendorId, config.ProductId);
                    Versions = CP2130.GetVersionInfo(DeviceInfo, false);
                    break;

                case SerialInterfaceConfig.BackendType.FT245BL:
                    SpectrometerSerialInterface = new FT245BL(config.VendorId, config.ProductId);
                    Versions = FT245BL.GetVersionInfo(DeviceInfo, false);
                    break;

                default:
                    throw new System.Exception(string.Format(Catalog.GetString("Unknown Backend type {0}"), Backend));
            }
        }

        private DeviceInfo GetDeviceInfo(uint vid, uint pid)
        {
            // Takes the first registered device with this vendor and product id. If several are
            // attached, the others are ignored.
            LibUsbDotNet.Main.UsbRegistry reg = LibUsbDotNet.UsbDevice.AllDevices.Find(dev => dev.Vid == vid && dev.Pid == pid);

            if (reg == null) {
                throw new System.Exception(string.Format(Catalog.GetString("Cannot determine USB device by vendor id {0} and product id {1}"), vid, pid));
            }

            // A missing manufacturer or description becomes the localized "Unknown", but a missing
            // or empty serial number throws, because the serial is required.
            string manufacturer = reg.DeviceProperties["Mfg"]?.ToString();

            if (manufacturer == null) {
                manufacturer = Catalog.GetString("Unknown");
            }

            string description = reg.DeviceProperties["DeviceDesc"]?.ToString() ?? Catalog.GetString("Unknown");
            string serial      = LibUsbDevice.GetSerialNumber(reg, true);

            if (string.IsNullOrEmpty(serial)) {
                throw new System.Exception(Catalog.GetString("Cannot determine serial number of device"));
            }

            return new SerialInterface.DeviceInfo(manufacturer, serial, description, (uint)reg.Vid, (uint)reg.Pid);
        }

        public Common.VersionInfo Versions { get; private set; }
        public SerialInterface.DeviceInfo DeviceInfo { get; private set; }
        public ISerialInterface SpectrometerSerialInterface { get; private set; }

        public SerialInterfaceConfig.BackendType Backend { get; private set; }

        /// <summary>
        /// Uses the vendor id 0x3111 and product id 0x002D, which are the values of
        /// VendorId.OBRINEX and ProductId.ES22_SENSOR_FINDER2, on the STM32 backend.
        /// </summary>
        public static readonly SerialInterfaceConfig ES22_SENSOR_FINDER2 = new SerialInterfaceConfig(0x3111, 0x002D, SerialInterfaceConfig.BackendType.STM32, DeviceType.ApoIdent2X, false);
    }
}
