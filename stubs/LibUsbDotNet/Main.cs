// Stand-in for LibUsbDotNet 2.x (not served by NuGet): the LibUsbDotNet.Main types that Obrinex calls.
// There is no USB access here: the bus holds the devices attached to UsbBus (simulated devices).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LibUsbDotNet.Main
{
    /// <summary>
    /// Only five codes exist in this stub; LibUsbDotNet's ErrorCode has many more.
    /// </summary>
    public enum ErrorCode
    {
        None = 0,
        Success = 0,
        IoTimedOut = -7,
        DeviceNotFound = -5,
        FullAccessDenied = -3,
    }

    /// <summary>
    /// Only endpoints 1 and 2 exist here; LibUsbDotNet defines Ep01 to Ep15 for reading and for
    /// writing.
    /// </summary>
    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81,
        Ep02 = 0x82,
    }

    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01,
        Ep02 = 0x02,
    }

    public struct UsbSetupPacket
    {
        public UsbSetupPacket(byte request_type, byte request, int value, int index, int length)
        {
            RequestType = request_type;
            Request = request;
            Value = (short)value;
            Index = (short)index;
            Length = (short)length;
        }

        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;
        public short Length;
    }

    /// <summary>
    /// A device as it is registered on the bus.
    /// </summary>
    public class UsbRegistry
    {
        internal UsbRegistry(UsbBusDevice device)
        {
            Device = device;
            DeviceProperties = new Dictionary<string, object> {
                { "SerialNumber", device.SerialNumber },
                { "Mfg", device.Manufacturer },
                { "DeviceDesc", device.Product },
            };
        }

        internal UsbBusDevice Device { get; }

        public int Vid => Device.VendorId;

        public int Pid => Device.ProductId;

        public string DevicePath => Device.DevicePath;

        public Dictionary<string, object> DeviceProperties { get; }
    }

    public class UsbRegDeviceList : IEnumerable<UsbRegistry>
    {
        readonly List<UsbRegistry> list;

        internal UsbRegDeviceList(IEnumerable<UsbRegistry> registries)
        {
            list = registries.ToList();
        }

        public int Count => list.Count;

        public UsbRegDeviceList FindAll(Predicate<UsbRegistry> match) => new UsbRegDeviceList(list.FindAll(match));

        public UsbRegistry Find(Predicate<UsbRegistry> match) => list.Find(match);

        public IEnumerator<UsbRegistry> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }
}
