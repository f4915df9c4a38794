/*
 * Polls the USB bus every two seconds on a background task and turns devices that appear or vanish
 * into Added, AddedWithNOID and Removed events. GetInstance hands out one shared finder, and its
 * constructor starts the Update loop. That loop runs UpdateUsbDevices under InstanceSync, the lock
 * STM32.Read also takes, so a scan and a bulk read never overlap. Each scan compares the handles
 * on the bus with the known handles, then AddDevice and RemoveDevice update RegisteredDevices
 * under EventSync and raise the events. Dispose stops the loop and clears the shared instance.
 */
using Obrinex.Common;
using Obrinex.SGS.SerialInterface.USB;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obrinex.SGS.SerialInterface.USB.DeviceFinder
{
  /// <summary>
  /// Carries one scanned device; ToString prints Vid and Pid as four hex digits, so 1155 prints as
  /// 0483.
  /// </summary>
  public class UsbDevice
  {
    internal UsbDevice() { }
    internal string Serial { get; set; }
    internal int DeviceId { get; set; }
    internal uint Vid { get; set; }
    internal uint Pid { get; set; }
    internal string VendorName { get; set; }
    internal string ProductName { get; set; }

    public override string ToString()
    {
      string str = "UsbDevice:\n";
      str += string.Format("  => DeviceId: {0}\n", DeviceId);
      str += string.Format("  => Vid:      {0:X4}\n", Vid);
      str += string.Format("  => Pid:      {0:X4}\n", Pid);
      str += string.Format("  => Serial:   {0}\n", Serial);
      str += string.Format("  => Vendor:   {0}\n", VendorName);
      str += string.Format("  => Product:  {0}", ProductName);

      return str;
    }
  }

  public class UsbDeviceFinder : IDisposable
  {
    public const string NO_SERIAL_NUMBER = "NOID";

    public event UsbEventHandler Added;
    public event UsbEventHandler AddedWithNOID;
    public event UsbEventHandler Removed;

    public bool FirstUpdateComplete { get; private set; } = false;

    /// <summary>
    /// When true, devices without a serial are not skipped during the scan, and devices failing
    /// IsValidDevice are still registered and reported through AddedWithNOID.
    /// </summary>
    public bool InvokeDevicesWithNOID { get; set; } = false;

    DebugWriter DebugWriter { get; set; }
    bool IsDisposed { get; set; } = false;
    IEnumerable<SerialInterfaceConfig> Configs { get; set; } = null;

    object EventSync { get; set; } = new object();

    /// <summary>
    /// Dispose resets this to null, so the next GetInstance call builds a new finder.
    /// </summary>
    static UsbDeviceFinder CurrentInstance { get; set; } = null;
    public static object InstanceSync { get; set; } = new object();

    /// <summary>
    /// Keyed by the hash of the handle string; RemoveDevice computes the same hash from the stored
    /// key.
    /// </summary>
    Dictionary<int, DeviceInfo> RegisteredDevices { get; set; } = new Dictionary<int, DeviceInfo>();
    /// <summary>
    /// Keys are handle strings; a value is true once that handle has been seen in the current scan.
    /// </summary>
    Dictionary<string, bool> KnownSerials { get; set; } = null;
    public static bool AllowNoSerialNumbers { get; set; } = Environment.GetEnvironmentVariable("HCL_ALLOW_NO_SERIAL_NUMBER") == "1";
    /// <summary>
    /// Static, so NOID numbering continues across finder instances.
    /// </summary>
    static int SerialNumberCount { get; set; } = 0;
    bool Stop { get; set; }

    /// <summary>
    /// Reached only through GetInstance; polling starts at once, so a scan may run before the
    /// caller subscribes to the events.
    /// </summary>
    UsbDeviceFinder(IEnumerable<SerialInterfaceConfig> configs)
    {
      DebugWriter = new DebugWriter(false) { Debug = Environment.GetEnvironmentVariable("HCL_DEBUG") == "1", WriteShortException = true };
      Configs = configs;
      KnownSerials = new Dictionary<string, bool>();
      Task.Run(Update);
    }

    /// <summary>
    /// A failed scan is only logged, and FirstUpdateComplete is set even then. Stop is noticed only
    /// after the current 2000 ms sleep, and LibUsbDotNet's Exit runs once the loop ends.
    /// </summary>
    void Update()
    {
      Stop = false;

      while (!Stop)
      {
        try
        {
          lock (InstanceSync)
          {
            if (!IsDisposed)
              UpdateUsbDevices();
          }
        }
        catch (Exception e)
        {
          DebugWriter.WriteLine("Usb device finder cannot refresh usb events:{0}", e);
        }

        FirstUpdateComplete = true;
        System.Threading.Thread.Sleep(2000);
      }

      LibUsbDotNet.UsbDevice.Exit();
    }

    /// <summary>
    /// Mark and sweep: with known handles A and B and the bus showing B and C, A and B are set
    /// false, B is set true again, and C is added. The sweep over the snapshot {A, B} then removes
    /// A. C is not in the snapshot, so it cannot be swept in the pass that added it.
    /// </summary>
    void UpdateUsbDevices()
    {
      List<string> invalid_handles = new List<string>(KnownSerials.Keys);

      // Mark all previous found devices as not found
      foreach (var serial in invalid_handles)
      {
        KnownSerials[serial] = false;
      }

      // Only vendor IDs in VendorId.All are considered; a null device list goes straight to the
      // sweep.
      IEnumerable<UsbRegistry> found_devices = (LibUsbDotNet.UsbDevice.AllDevices?.Where(x => VendorId.All.Contains((uint)x.Vid)));

      if (found_devices != null && found_devices.Any())
      {
        foreach (var dev in found_devices)
        {
          string current_serial = string.Empty;
          string current_handle = string.Empty;

          try
          {
            current_serial = LibUsbDevice.GetSerialNumber(dev, !InvokeDevicesWithNOID);
            current_handle = LibUsbDevice.GetVidPidPathSerialHash(dev);

            // no device without serial number on OSX or Linux...
            if (!InvokeDevicesWithNOID & string.IsNullOrEmpty(current_serial))
              continue;

            if (KnownSerials.ContainsKey(current_handle))
            {
              // Mark as already known handles as still existing
              KnownSerials[current_handle] = true;
              continue;
            }

            // add unknown handles to the list of known handles
            KnownSerials.Add(current_handle, true);
            // DeviceId is the hash of the handle string, matching what the sweep computes from the
            // stored key.
            AddDevice(new UsbDevice
            {
              Vid = (ushort)dev.Vid,
              Pid = (ushort)dev.Pid,
              DeviceId = current_handle.GetHashCode(),
              Serial = current_serial
            });
          }
          catch (Exception e)
          {
            // The device was not added to KnownSerials if reading its serial or handle failed, so
            // the next scan tries it again.
            Console.WriteLine($"vid: {dev.Vid:x4}\n" +
                              $"pid: {dev.Pid:x4}\n" +
                              $"serial: {current_serial}");
            Console.WriteLine(e.ToString());
          }
        }
      }

      foreach (var serial in invalid_handles)
      {
        if (KnownSerials[serial] == false)
        {
          KnownSerials.Remove(serial);
          RemoveDevice(new UsbDevice { DeviceId = serial.GetHashCode() });
        }
      }
    }

    /// <summary>
    /// Duplicate DeviceIds are logged and ignored. A valid device is registered inside EventSync,
    /// and Added is raised after the lock is released. AddedWithNOID, by contrast, is raised while
    /// the lock is still held.
    /// </summary>
    void AddDevice(UsbDevice usb_dev)
    {
      try
      {
        DeviceInfo device_info = null;

        lock (EventSync)
        {
          DebugWriter.WriteLine("\n======================");
          DebugWriter.WriteLine("Adding Device ...");
          device_info = ConvertToDeviceInfo(usb_dev);
          DebugWriter.WriteLine(device_info.ToString());

          if (RegisteredDevices.ContainsKey(usb_dev.DeviceId))
          {
            DebugWriter.WriteLine("Cannot add device, because it already exists.");
            return;
          }

          if (!IsValidDevice(device_info))
          {
            if (InvokeDevicesWithNOID)
            {
              RegisterDevice(usb_dev, device_info);
              AddedWithNOID?.Invoke(device_info);
            }

            // Ignore devices without serial numbers or 
            // devices that are not part of the configuration.
            return;
          }

          RegisterDevice(usb_dev, device_info);
        }

        Added?.Invoke(device_info);
      }
      catch (Exception e)
      {
        DebugWriter.WriteLine("Usb device finder cannot add device: {0}", e);
      }
    }

    void RegisterDevice(UsbDevice usb_dev, DeviceInfo device_info)
    {
      DebugWriter.WriteLine("Add device with serial {0} (device ID {1})", device_info.SerialNumber, usb_dev.DeviceId);
      RegisteredDevices.Add(usb_dev.DeviceId, device_info);
    }

    /// <summary>
    /// Does nothing after Dispose. A DeviceId that was never registered, such as a device rejected
    /// by IsValidDevice, produces no Removed event.
    /// </summary>
    void RemoveDevice(UsbDevice usb_dev)
    {
      try
      {
        if (IsDisposed)
          return;

        DeviceInfo device_info = null;

        lock (EventSync)
        {
          DebugWriter.WriteLine("\n======================");
          DebugWriter.WriteLine("Removing Device ...");

          if (!RegisteredDevices.ContainsKey(usb_dev.DeviceId))
          {
            DebugWriter.WriteLine(usb_dev.ToString());
            DebugWriter.WriteLine("Cannot remove device, because it doesn't exist.");
            return;
          }

          device_info = RegisteredDevices[usb_dev.DeviceId];

          DebugWriter.WriteLine("Remove device with serial {0} (device ID {1})", device_info.SerialNumber, usb_dev.DeviceId);
          RegisteredDevices.Remove(usb_dev.DeviceId);
        }

        Removed?.Invoke(device_info);
      }
      catch (Exception e)
      {
        DebugWriter.WriteLine("Usb device finder cannot remove device: {0}", e);
      }
    }

    /// <summary>
    /// Without configs, an empty serial becomes NO_SERIAL_NUMBER plus a four-digit counter: the
    /// first such device gets NOID0000 and the thirteenth gets NOID0012. With configs the empty
    /// serial is kept, and IsValidDevice rejects the device.
    /// </summary>
    DeviceInfo ConvertToDeviceInfo(UsbDevice unit)
    {
      string serial_number = unit.Serial;
      if (string.IsNullOrEmpty(serial_number) && AcceptAllVendorAndProductIds)
        serial_number = string.Format("{0}{1:D4}", NO_SERIAL_NUMBER, SerialNumberCount++);

      return new DeviceInfo(unit.VendorName, serial_number, unit.ProductName, unit.Vid, unit.Pid);
    }

    /// <summary>
    /// When configs exist, the device's vendor and product IDs must match one config entry.
    /// </summary>
    bool IsValidDevice(DeviceInfo dev_info)
    {
      if (string.IsNullOrEmpty(dev_info.SerialNumber))
      {
        DebugWriter.WriteLine($"Is valid device: No Serial");
        return false;
      }

      if (Configs != null &&
          !Configs.Any(c => c.ProductId == dev_info.ProductId &&
                            c.VendorId == dev_info.VendorId))
      {
        DebugWriter.WriteLine($"Is valid device: No valid config");
        return false;
      }

      return true;
    }

    bool ContainsVendorAndProductId(uint vendor_id, uint product_id)
    {
      if (AcceptAllVendorAndProductIds)
        return true;

      return Configs.Any(c => c.ProductId == product_id &&
                              c.VendorId == vendor_id);
    }

    public bool AcceptAllVendorAndProductIds => (Configs == null);

    /// <summary>
    /// Takes InstanceSync, so it waits for a running scan to finish; calling it again does nothing.
    /// </summary>
    public virtual void Dispose()
    {
      lock (InstanceSync)
      {
        if (IsDisposed)
          return;

        Stop = true;
        IsDisposed = true;
        CurrentInstance = null;
      }
    }

    /// <summary>
    /// If a finder already exists, it is returned and the configs argument is ignored.
    /// </summary>
    public static UsbDeviceFinder GetInstance(IEnumerable<SerialInterfaceConfig> configs)
    {
      lock (InstanceSync)
      {
        if (CurrentInstance != null)
          return CurrentInstance;

        CurrentInstance = new UsbDeviceFinder(configs);
        return CurrentInstance;
      }
    }
  }
}
