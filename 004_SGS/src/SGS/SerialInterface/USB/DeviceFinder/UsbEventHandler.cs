/*
 * Callback signature for USB events that receives a DeviceInfo for the device.
 */
namespace Obrinex.SGS.SerialInterface.USB.DeviceFinder
{
    public delegate void UsbEventHandler(DeviceInfo dev_info);
}
