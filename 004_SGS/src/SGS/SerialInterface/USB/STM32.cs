/*
 * Drives an STM32-based device over libusb bulk endpoint 1. It opens the device by vendor/product
 * pair and serial, sends a vendor reset request and drains stale input. After that it reads and
 * writes through a local 16 KiB buffer. OpenUsbDevice and then InitUsbDevice must run before Read
 * or Write, as ResetDevice does. Read keeps the unused tail of each bulk transfer for the next
 * call and holds UsbDeviceFinder.InstanceSync around each transfer, so no device scan runs at the
 * same time.
 */
using Obrinex.SGS.Common;
using Obrinex.SGS.SerialInterface.USB.DeviceFinder;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Version = Obrinex.SGS.Common.Version;

namespace Obrinex.SGS.SerialInterface.USB
{
  public class STM32 : LibUsbDevice, ISerialInterface
  {
    /// <summary>
    /// Also the size of every bulk read, so one transfer can bring more bytes than were asked for.
    /// </summary>
    private const int READBUFFER_SIZE = 16384;
    private const int WRITE_CHUNKSIZE = 16384;
    private const int MAX_PACKET_SIZE = 64;
    /// <summary>
    /// Also the pause between closing and reopening in ResetDevice.
    /// </summary>
    private const int VERSION_READ_TIMEOUT_MS = 1000;
    /// <summary>
    /// Used in GetVersionInfo as a count of query attempts, not as milliseconds.
    /// </summary>
    private const int FRAME_END_TIMEOUT_MS = 20;

    /// <summary>
    /// Unconsumed bytes start at readbuffer_offset and number readbuffer_remaining; InitUsbDevice
    /// zeroes both.
    /// </summary>
    int readbuffer_remaining;
    int readbuffer_offset;
    byte[] readbuffer = new byte[READBUFFER_SIZE];

    #region Constructors

    /// <summary>
    /// Every constructor reduces to an array of (vendor ID, product ID) pairs that OpenUsbDevice
    /// matches.
    /// </summary>
    public STM32(IEnumerable<Tuple<uint, uint>> vendor_product_ids)
    {
      this.vendor_product_ids = vendor_product_ids.ToArray();
    }

    public STM32(IEnumerable<SerialInterfaceConfig> usb_configs)
      : this(usb_configs.Select(c => Tuple.Create(c.VendorId, c.ProductId)))
    {
    }

    public STM32(uint vendor_id, uint product_id)
      : this(new[] { Tuple.Create(vendor_id, product_id) })
    {
    }

    #endregion Constructors

    /// <summary>
    /// Opens the first device matching a configured pair and the given serial. It claims interface
    /// 0 where IUsbDevice is exposed, then sends the reset request.
    /// </summary>
    protected override void OpenUsbDevice(string serial)
    {
      usb_device = LibUsbDotNet.UsbDevice.OpenUsbDevice(dev => vendor_product_ids.Any(v => (long)v.Item1 == dev.Vid && (int)v.Item2 == dev.Pid) && GetSerialNumber(dev, true) == serial);

      if (usb_device is null)
        throw new Exception(Unix.Catalog.GetString("Cannot open device."));

      if (usb_device is IUsbDevice device && !device.ClaimInterface(0))
        throw new Exception(Unix.Catalog.GetString("Cannot claim interface."));

      UsbReset();
    }

    void UsbReset()
    {
      // A host-to-device vendor request with no data stage; it fails unless zero bytes are
      // reported transferred.
      var packet = new UsbSetupPacket(0x40, 0xAA, 0, 1, 0);
      byte[] data = new byte[0];
      if (!usb_device.ControlTransfer(ref packet, data, data.Length, out int transferred) || transferred != data.Length)
        throw new UsbException(ErrorCode.None, Unix.Catalog.GetString("Cannot execute control transfer:") + " reset_buffer");
    }

    /// <summary>
    /// Reads once with 100 ms timeouts to discard pending input, swallowing a TimeoutException,
    /// then restores the configured timeouts.
    /// </summary>
    public void ClearReadbuffer()
    {
      int tmp_read_timeout_ms = config.ReadTimeout;
      int tmp_write_timeout_ms = config.WriteTimeout;
      try
      {
        SetTimeouts(100, 100);
        ReadBlocking(READBUFFER_SIZE);
      }
      catch (TimeoutException)
      { }

      SetTimeouts(tmp_read_timeout_ms, tmp_write_timeout_ms);
    }

    protected override void InitUsbDevice()
    {
      readbuffer_offset = 0;
      readbuffer_remaining = 0;
      SetTimeouts();
      SetLatency();

      endpoint_reader = usb_device.OpenEndpointReader(ReadEndpointID.Ep01);
      endpoint_writer = usb_device.OpenEndpointWriter(WriteEndpointID.Ep01);

      // Runs last because it reads through endpoint_reader with the timeouts set above.
      ClearReadbuffer();
    }

    /// <summary>
    /// Closes the device, waits, then reopens and reinitializes it, which also empties the local
    /// buffer.
    /// </summary>
    public override void ResetDevice()
    {
      if (string.IsNullOrEmpty(serial))
        throw new Exception(Unix.Catalog.GetString("Cannot reset a USB device which has not been opened."));

      usb_device.Close();
      Thread.Sleep(VERSION_READ_TIMEOUT_MS);

      OpenUsbDevice(serial);
      InitUsbDevice();
    }

    /// <summary>
    /// Returns size bytes unless a transfer delivers nothing. Example: size 100 with 30 bytes
    /// buffered copies those 30, and a 64-byte transfer raises the total to 94. The next 64-byte
    /// transfer supplies the last 6 bytes and leaves offset 6 and 58 bytes for the next call.
    /// </summary>
    public override uint Read(out byte[] rx_buf, uint size)
    {
      ErrorCode ec;
      int read = 0;
      int chunk_read = 1;
      rx_buf = new byte[size];

      // if enough data left in the read buffer take it from there
      if (size <= readbuffer_remaining)
      {
        Buffer.BlockCopy(readbuffer, readbuffer_offset, rx_buf, 0, (int)size);
        readbuffer_remaining -= (int)size;
        readbuffer_offset += (int)size;
        return size;
      }
      // take the rest of the read buffer first
      else if (readbuffer_remaining > 0)
      {
        Buffer.BlockCopy(readbuffer, readbuffer_offset, rx_buf, 0, readbuffer_remaining);
        read += readbuffer_remaining;
      }

      // Each pass refills readbuffer from index 0, so any leftovers must already be copied out.
      while (read < size && chunk_read > 0)
      {
        readbuffer_remaining = 0;
        readbuffer_offset = 0;

        lock (UsbDeviceFinder.InstanceSync)
        {
          ec = endpoint_reader.Transfer(readbuffer, 0, readbuffer.Length, config.ReadTimeout, out chunk_read);

          // A timeout is not thrown; a transfer that delivers nothing ends the read with what has
          // been gathered.
          if (ec != ErrorCode.None && (int)ec != (int)ErrorCode.IoTimedOut)
          {
            throw new UsbException(ec,
                                   Unix.Catalog.GetString("Cannot execute bulk transfer (read):") +
                                   $" {LibUsbDotNet.UsbDevice.LastErrorString}");
          }
        }

        if (chunk_read == 0)
        {
          // End of data transfer
          rx_buf = rx_buf.Take(read).ToArray();
          return (uint)read;
        }
        else if (read + chunk_read <= size)
        {
          // The whole buffer is needed
          Buffer.BlockCopy(readbuffer, readbuffer_offset, rx_buf, read, chunk_read);

          read += chunk_read;

          if (read == size)
          {
            // all data is here
            rx_buf = rx_buf.Take(read).ToArray();
            return (uint)read;
          }
        }
        else
        {
          // Only a part of the buffer is needed
          int copy_size = (int)size - read;
          Buffer.BlockCopy(readbuffer, readbuffer_offset, rx_buf, read, copy_size);
          readbuffer_offset += copy_size;
          readbuffer_remaining = chunk_read - copy_size;
          read += copy_size;
          rx_buf = rx_buf.Take(read).ToArray();
          return (uint)read;
        }
      }

      throw new Exception("This should be never reached.");
    }

    /// <summary>
    /// Appends chunks of up to READBUFFER_SIZE bytes until a read yields a null or empty chunk; an
    /// IoTimedOut UsbException is not rethrown.
    /// </summary>
    public uint Read(out byte[] data)
    {
      List<byte> read = new List<byte>();
      while (true)
      {
        byte[] this_read = null;

        try
        {
          Read(out this_read, READBUFFER_SIZE);
        }
        catch (UsbException e)
        {
          if (e.Status == ErrorCode.IoTimedOut.ToString())
          {
            // Read without errors, clear buffer
          }
          else
          {
            throw;
          }
        }

        if (this_read == null || this_read.Length == 0)
          break;

        read.AddRange(this_read);
      }

      data = read.ToArray();
      return (uint)read.Count;
    }

    /// <summary>
    /// A single bulk transfer that fails unless every byte is written. For example, 128 bytes is a
    /// multiple of 64 and is followed by a zero-length transfer, while 100 bytes is not. An empty
    /// array goes out as one zero-length transfer only.
    /// </summary>
    public uint Write(byte[] data)
    {
      int offset = 0;
      int size = data.Length;

      if (size > WRITE_CHUNKSIZE)
      {
        throw new UsbException((ErrorCode)(-16359),
                               Unix.Catalog.GetString("Cannot execute bulk transfer (write buffer overflow)."));
      }

      ErrorCode ec = endpoint_writer.Transfer(data, offset, size, config.WriteTimeout, out int written);

      if (ec != ErrorCode.None || written != size)
      {
        throw new UsbException(ec,
                               Unix.Catalog.GetString("Cannot execute bulk transfer (write):") +
                               $" {LibUsbDotNet.UsbDevice.LastErrorString}");
      }

      // LIBUSB unfortunately does not automatically send zero-length reports
      // when the data content has the same size as the maximum packet size.
      // A zero-length report has to be sent additionally.
      if (size > 0 && size % MAX_PACKET_SIZE == 0)
      {
        ec = endpoint_writer.Transfer(data, offset, 0, config.WriteTimeout, out written);
        if (ec != ErrorCode.None || written != 0)
        {
          throw new UsbException(ec,
                                 Unix.Catalog.GetString("Cannot execute bulk transfer (write):") +
                                 $" {LibUsbDotNet.UsbDevice.LastErrorString}");
        }
      }

      return (uint)size;
    }

    /// <summary>
    /// Uses its own instance to send single command bytes and read two-byte major/minor replies.
    /// The 0x0 query is retried on timeouts up to FRAME_END_TIMEOUT_MS times, unless timeouts are
    /// disabled; if no attempt succeeds, the protocol version stays 0.0.
    /// </summary>
    internal static VersionInfo GetVersionInfo(DeviceInfo info, bool disable_timeout)
    {
      STM32 spi = new STM32(info.VendorId, info.ProductId);
      spi.OpenBySerialNumber(info.SerialNumber);
      spi.UsbReset();
      spi.ClearReadbuffer();

      spi.SetTimeouts(VERSION_READ_TIMEOUT_MS, VERSION_READ_TIMEOUT_MS);
      int timeout = disable_timeout ? 0 : VERSION_READ_TIMEOUT_MS;

      byte[] protocol = new byte[2];
      for (int i = 0; i < FRAME_END_TIMEOUT_MS; ++i)
      {
        try
        {
          spi.Write(new byte[] { 0x0 });
          protocol = spi.ReadBlocking(2, timeout);
        }
        catch (Exception e) when (e is TimeoutException || (e as UsbException)?.Status == ErrorCode.IoTimedOut.ToString())
        {
          // Timeout might happen when the device is busy.
          if (timeout == 0)
          {
            // Disabled timeouts will not happen
            break;
          }
          else
          {
            continue;
          }
        }

        break;
      }
      Version protocol_version = new Version(protocol[0], protocol[1]);

      byte[] fw = new byte[2];
      byte[] scan_lib = new byte[2];
      byte[] hw = new byte[2];

      try
      {
        spi.Write(new byte[] { 0x1 });
        fw = spi.ReadBlocking(2, timeout);

        spi.Write(new byte[] { 0x2 });
        scan_lib = spi.ReadBlocking(2, timeout);

        spi.Write(new byte[] { 0x4 });
        hw = spi.ReadBlocking(2, timeout);
      }
      finally
      {
        spi.Close();
      }

      Console.WriteLine($"Protocol version: {protocol[0]}.{protocol[1]}");
      Console.WriteLine($"Firmware version: {fw[0]}.{fw[1]}");
      Console.WriteLine($"Scan Engine version: {scan_lib[0]}.{scan_lib[1]}");
      Console.WriteLine($"Hardware version: {hw[0]}.{hw[1]}");

      var device_version = new Version(fw[0], fw[1]);
      var scan_engine_version = new Version(scan_lib[0], scan_lib[1]);
      var hardware_version = new Version(hw[0], hw[1]);

      return new VersionInfo(protocol_version, device_version, scan_engine_version, hardware_version);
    }

    /// <summary>
    /// No action; the reset request is sent by UsbReset whenever the device is opened.
    /// </summary>
    protected override void ResetUsbDevice()
    { }
  }
}
