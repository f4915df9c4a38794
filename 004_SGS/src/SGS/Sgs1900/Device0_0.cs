/*
 * Drives a serial-attached spectrometer through a two-byte command protocol. Open connects by
 * serial number, resets the link, stops any burst, then reads and rewrites the configuration and
 * queries firmware and finder data; Close stops streams and releases the port. StartSingle and the
 * stream start methods each spawn a thread that reads framed data blocks (through ReadSpectrum or
 * the inline burst reader), wraps them as Spectrum objects with metadata, enqueues them in
 * spectrum_queue and publishes the latest one in current_spectrum under current_spectrum_mutex.
 * Workers coordinate through the shared device state: they move it from Idle to Single,
 * Continuous, Stream or QuickStream with SetState, StopStream sets IdleRequest, and the worker
 * loops end when the state changes. The quick stream temporarily replaces the configuration,
 * keeping the user's copy in old_config and writing it back when it finishes.
 */
namespace Obrinex.SGS.Sgs1900 {

using SerialInterface;
using Spectroscopy;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

/*****************************************************************************/
// Implements communication with old Obrinex SGS device using a serial USB adapter.
//
internal class Device0_0 : BaseDevice
{

  /// <summary>
  /// Commands to set up and control the SGS device.
  /// </summary>
  public enum Protocol : byte
  {
    /// <summary>
    /// Each value is sent as the first byte of the two-byte frame built by WriteCommand;
    /// WriteEEPROM instead sends SaveSpectrumParam as a single byte. Acknowledge is the byte the
    /// device sends ahead of spectrum data, and WaitForAcknowledge scans the input for it.
    /// </summary>
    WriteConfig        = 0x01,
    StartAcquisition   = 0x19,
    DebugParam         = 0x03,
    DebugControl       = 0x04,
    SetOffset          = 0x05,
    ReadADC            = 0x06,
    GetAVRVersion      = 0x07,
    GetSelftest        = 0x08,
    ResetDSP           = 0x09,
    GetMirrorParam     = 0x0A,
    SetADCVoltage      = 0x0B,
    SetMirrorFreq      = 0x0C,
    SaveSpectrumParam  = 0x0D,
    Reset              = 0x0E,
    SaveMirrorPram     = 0x0F,
    StartBurst         = 0x10,
    StopBurst          = 0x11,
    ReadConfig         = 0x12,
    SetCLPParam        = 0x14,
    GetCLPParam        = 0x15,
    SetDebugInfo       = 0x16,
    ReadEEPROM         = 0x17,
    ReadOPStatus       = 0x18,
    Acknowledge        = 0xAA
  }

  /// <summary>
  /// Creates an instance of a Device0_0.
  /// </summary>
  /// <param name="info">The device information.</param>
  /// <param name="version_info">The device version information.</param>
  public Device0_0(SerialInterface.DeviceInfo info, Common.VersionInfo version_info) :
    base(info, version_info)
  {
  }

  /// <summary>
  /// Low level device open method. (Internal method.)
  /// </summary>
  public override void Open(bool auto_init)
  {
    // Open and Close both hold opening_mutex, so an open and a close cannot interleave on the same
    // instance.
    lock (opening_mutex)
    {
      try
      {
        // Only a disconnected device goes through the open sequence; in any other state the body
        // is skipped and only the finally block runs, setting is_initialized.
        if (GetState() == Common.Spectrometer.State.Disconnected)
        {
          // open device: open usb interface
          try
          {
            // An RpcException is rethrown at once, with no retry, and the outer handler then marks
            // the device Disconnected.
            serial_interface.OpenBySerialNumber(info.SerialNumber);
          }
          catch (Grpc.Core.RpcException)
          {
            // do not try to open again if proxy communication fails
            throw;
          }
          catch (Exception e)
          {
            // On Windows-family platforms a failed open is retried once after 4 s, and a second
            // failure propagates to the outer catch; on every other platform the first failure
            // propagates.
            switch (Environment.OSVersion.Platform)
            {
              case PlatformID.Win32NT:
              case PlatformID.Win32S:
              case PlatformID.Win32Windows:
              case PlatformID.WinCE:
                Console.WriteLine("Exception while opening usb device: " + e.Message);
                Console.WriteLine("\t-> try once more in 4 seconds...");
                Thread.Sleep(4000);

                // try again
                serial_interface.OpenBySerialNumber(info.SerialNumber);
                break;
              default:
                // relay exception
                throw;
            }
          }

          // The port is reset and its timeouts and latency are set before any command is sent, and
          // this whole sequence is repeated in the ReadConfig retry below.
          serial_interface.ResetDevice();
          serial_interface.SetTimeouts();
          serial_interface.SetLatency();

          // device is now open, ready for part 2 of the opening process
          WriteCommand(Protocol.StopBurst); // in case we left it in burst mode
          // The state is set before ReadConfig because ReadConfig throws when its own
          // SetState(ReadConfig) call returns false.
          SetState(Common.Spectrometer.State.Idle);

          // With auto_init false the port stays open in Idle without any configuration or firmware
          // data read, and the finally block still sets is_initialized.
          if (!auto_init)
          {
            // stop now
            return;
          }

          // open device: read configuration
          Connect();
          // A timeout on the first read repeats the reset and StopBurst sequence and retries once;
          // a second timeout goes to the outer catch, which closes the port unless the device is
          // unprogrammed.
          try
          {
            current_config = ReadConfig();
          }
          catch (System.TimeoutException)
          {
            Console.WriteLine("Exception while ReadConfig() -> try once more");
            serial_interface.ResetDevice();
            serial_interface.SetTimeouts();
            serial_interface.SetLatency();

            // device is now open, ready for part 2 of the opening process
            WriteCommand(Protocol.StopBurst); // in case we left it in burst mode
            SetState(Common.Spectrometer.State.Idle);

            // and try again
            current_config = ReadConfig();
          }

          // set number of samples and average
          current_config.Samples = 5000;
          // These values overwrite whatever the device reported, so every auto-initialized open
          // rewrites the device configuration.
          current_config.Average = 500;
          current_config.Collect = false;
          // WriteConfig also runs the follow-up one-byte exchange and the device-name write, and
          // its sleeps add at least 900 ms (500 + 200 + 200) to the open.
          WriteConfig(CurrentConfig);

          Console.WriteLine("Current config:");
          Console.WriteLine("\tAmplitude:\t" + current_config.Amplitude.ToString());
          Console.WriteLine("\tDeviation:\t" + current_config.Deviation.ToString());
          Console.WriteLine("\tLambdaCenter:\t" + current_config.LambdaCenter.ToString());

          // read firmware version and finder presence from EEPROM
          firmware_version = ReadFirmwareVersion();
          // The firmware revision, LUT timestamp and clock frequency are read after the
          // configuration write, once the device is back in Idle.
          firmware_revision = ReadFirmwareRevision();
          lut_timestamp = ReadLutTimestamp();
          clock_frequency = ReadClockFrequency();

          // read FinderPresent bit (and FinderVersion for new SGS)
          // we need to do that even if the spectrometer is not initialized
          // (for determination of the valid configuration range)
          is_finder = FinderPresent();
          // The finder is parked at position 0 with its light off, so later acquisitions start
          // from a known state.
          if (is_finder)
          {
            // move finder to 0 position and disable light source
            SetFinderPosition(0);
            SetFinderLightSource(false);
          }
          Console.WriteLine("Is finder: " + is_finder.ToString());
        }
      }
      catch (Grpc.Core.RpcException)
      {
        // An RPC failure marks the device Disconnected but leaves the port as it is, and the
        // exception is rethrown.
        SetState(Common.Spectrometer.State.Disconnected);
        throw;
      }
      catch (Exception)
      {
        // special handling for unprogrammed AVRs
        if (IsUnprogrammed)
        {
          // An unprogrammed device gets a default configuration and its firmware data and stays
          // open in the Unprogrammed state, yet the exception is still rethrown below.
          current_config = new Common.Spectrometer.Config(this);
          firmware_version = ReadFirmwareVersion();
          firmware_revision = ReadFirmwareRevision();
          SetState(Common.Spectrometer.State.Unprogrammed);
        }
        else
        {
          // For any other failure the port is closed, and errors from Close are swallowed so that
          // the original exception is the one rethrown.
          SetState(Common.Spectrometer.State.Disconnected);
          try
          {
            serial_interface.Close();
          }
          catch
          {
          }
        }
        throw;
      }
      finally
      {
        // is_initialized becomes true whatever the outcome: a successful open, an early return, an
        // exception, or a device that was not Disconnected.
        is_initialized = true;
      }
    }
  }

  /// <summary>
  /// Low level device close method. (Internal method.)
  /// </summary>
  public override void Close()
  {
    // Running streams are stopped first, so their worker threads see IdleRequest and leave their
    // loops before the port goes away.
    lock (opening_mutex)
    {
      if (GetState() == Common.Spectrometer.State.Continuous |
          GetState() == Common.Spectrometer.State.Stream |
          GetState() == Common.Spectrometer.State.QuickStream)
      {
        // be nice and stop any re-occuring tasks
        StopStream();
      }

      // disable exception handling
      try
      {
        // IgnoreSgsExceptions stays true after Close; in the acquisition catch blocks it makes an
        // InvalidSpectrumException put the state back to Idle. Errors from the notification are
        // swallowed so the close continues.
        IgnoreSgsExceptions = true;
        NotifyBeforeDisconnect();
      }
      catch
      {
      }

      // A device in the Unknown state is left untouched: it is not unshared, its port is not
      // closed and its state is not changed.
      if (GetState() != Common.Spectrometer.State.Unknown)
      {
        try 
        {
          if (IsShared)
          {
            Unshare();
          }
        }
        catch
        {}

        // close the usb device
        try {
          // Close errors are ignored, so the state always ends up Disconnected once this branch
          // runs.
          serial_interface.Close();
        }
        catch
        {}

        SetState(Common.Spectrometer.State.Disconnected);
      }
    }
  }

  /// <summary>
  /// Reads the device configuration.
  /// </summary>
  internal override Common.Spectrometer.Config ReadConfig(bool throw_if_invalid)
  {
    // The state must first switch to ReadConfig; if it cannot, nothing is sent to the device.
    if (!SetState(Common.Spectrometer.State.ReadConfig))
    {
      throw new SgsException(Unix.Catalog.GetString("Cannot read configuration: Device is not ready."), this);
    }

    // send read config command
    serial_interface.Purge();
    // Purging first keeps bytes left over from earlier traffic out of the 20-byte reply.
    WriteCommand(Protocol.ReadConfig);

    // read 20 data
    byte[] config_buf = ReadBlocking(20, CurrentConfig.TimeoutMs);
    // The state returns to Idle once all 20 bytes have arrived, before the device name is read.
    SetState(Common.Spectrometer.State.Idle);

    // build new configuration
    Common.Spectrometer.Config config = new Common.Spectrometer.Config(this);
    try
    {
      // Devices that do not support names fall back to the serial number as the configuration
      // name.
      config.Name = ReadDeviceName();
    }
    catch (NotSupportedException)
    {
      config.Name = Info.SerialNumber;
    }
    catch (NotImplementedException)
    {
      config.Name = Info.SerialNumber;
    }

    // The timeout settings are not part of the device reply, so they are carried over from the
    // current configuration.
    config.AutoTimeout = CurrentConfig.AutoTimeout;
    config.TimeoutMs = CurrentConfig.TimeoutMs;
    // Every field is little-endian; most are 16 bits wide and then scaled. For example, bytes
    // 0x88,0x13 give 5000 samples, and a LambdaMin pair of 0x8C,0x3C gives 15500/10 = 1550.0.
    // Amplitude and Deviation are in hundredths, LambdaCenter is unscaled, and SampleRate is a
    // 32-bit value in hundredths: bytes 0x40,0x42,0x0F,0x00 give 1,000,000/100 = 10000.0.
    config.             Samples = (ushort)(     ((int)config_buf[ 0] | ((int)config_buf[ 1] << 8)));
    config.         LambdaMin = ((int)config_buf[ 2] | ((int)config_buf[ 3] << 8))/10.0;
    config.         LambdaMax = ((int)config_buf[ 4] | ((int)config_buf[ 5] << 8))/10.0;
    config.         Amplitude = ((int)config_buf[ 6] | ((int)config_buf[ 7] << 8))/100.0;
    config.      TriggerDelay = (ushort)(((int)config_buf[ 8] | ((int)config_buf[ 9] << 8)));
    config.        LambdaCenter =        (((int)config_buf[10] | ((int)config_buf[11] << 8)));
    config.         Deviation = ((int)config_buf[12] | ((int)config_buf[13] << 8))/100.0;
    config.              Grid = (ushort)(((int)config_buf[14] | ((int)config_buf[15] << 8)));
    config.        SampleRate = (UInt32)((config_buf[16] | (config_buf[17] << 8) | ((UInt32)config_buf[18] << 16) | ((UInt32)config_buf[19] << 24))) / 100.0;

    // The non-short-circuit & evaluates IsValid in both cases, but the method throws only when the
    // configuration is invalid and throw_if_invalid is set; otherwise an invalid configuration is
    // still returned and marked initialized.
    if (!config.IsValid & throw_if_invalid)
    {
      throw new SgsException(Unix.Catalog.GetString("Device configuration is invalid."), this);
    }

    config.IsInitialized = true;
    return config;
  }

  /// <summary>
  /// Writes the device configuration.
  /// </summary>
  internal override void WriteConfig(Common.Spectrometer.Config config)
  {
    // send write config command
    byte[] buf0 = new byte[16];
    // The 16-byte write layout differs from the 20-byte read layout: it carries Average at offsets
    // 2–3 and Collect at offset 4, and it has no LambdaMin, LambdaMax or SampleRate. Each field
    // keeps only its low 16 bits.
    buf0[ 0] = (byte)((config.Samples         ) & 255);
    buf0[ 1] = (byte)((config.Samples      >> 8) & 255);
    buf0[ 2] = (byte)((config.Average      ) & 255);
    buf0[ 3] = (byte)((config.Average      >> 8) & 255);
    buf0[ 4] = Convert.ToByte(config.Collect);
    buf0[ 5] = 0; // not used
    buf0[ 6] = (byte)((config.Grid         ) & 255);
    buf0[ 7] = (byte)((config.Grid         >> 8) & 255);
    // LambdaCenter is truncated to an integer, so 1550.7 is sent as 1550 (0x0E, 0x06).
    buf0[ 8] = (byte)(((int)config.LambdaCenter ) & 255);
    buf0[ 9] = (byte)(((int)config.LambdaCenter >> 8) & 255);
    double deviation = config.Deviation * 100.0;
    // The deviation is sent in hundredths and truncated: 1.25 becomes 125, sent as 0x7D, 0x00.
    buf0[10] = (byte)(((int)deviation) & 255);
    buf0[11] = (byte)(((int)deviation) >> 8);
    buf0[12] = (byte)((config.TriggerDelay) & 255);
    buf0[13] = (byte)((config.TriggerDelay) >> 8);
    double amplitude = config.Amplitude * 100.0;
    buf0[14] = (byte)(((int)amplitude) & 255);
    buf0[15] = (byte)(((int)amplitude) >> 8);

    // The buffer is built before the state check, so a rejected state change sends nothing to the
    // device.
    if (!SetState(Common.Spectrometer.State.WriteConfig))
    {
      throw new SgsException(Unix.Catalog.GetString("Cannot write configuration: Device is not ready."), this);
    }

    // A 500 ms pause comes before the command; this and the later sleeps give WriteConfig its
    // fixed minimum duration.
    System.Threading.Thread.Sleep(500);

    WriteCommand(Protocol.WriteConfig);
    // Write returns the number of bytes it sent, and anything short of all 16 is treated as a
    // failure.
    if (Write(buf0) != 16)
    {
      throw new SgsException(Unix.Catalog.GetString("Cannot write configuration."), this);
    }

    // re-program EEPROM
    System.Threading.Thread.Sleep(200);
    // After purging, a single byte goes out and exactly one reply byte is awaited; a timeout in
    // ReadBlocking propagates to the caller.
    serial_interface.Purge();
    byte [] buf1 = {24};
    Write(buf1);
    ReadBlocking(1, CurrentConfig.TimeoutMs);

    System.Threading.Thread.Sleep(200);
    // The state returns to Idle before the name write, which is skipped without error on devices
    // that lack support for it.
    SetState(Common.Spectrometer.State.Idle);

    try
    {
      WriteDeviceName(config.Name);
    }
    catch (NotSupportedException)
    {
    }
    catch (NotImplementedException)
    {
    }
  }

  /// <summary>
  /// Writes the EEPROM with data taken from the RAM. (Internal method.)
  /// </summary>
  public override void WriteEEPROM()
  {
    // Unlike WriteCommand, this sends the command as a single byte with no padding byte.
    byte[] buffer = new byte[1];
    buffer[0] = (byte)Protocol.SaveSpectrumParam;
    if (Write(buffer) != buffer.Length)
    {
      throw new SgsException(Unix.Catalog.GetString("Cannot write command to device."), this);
    }
  }

  /// <summary>
  /// Triggers a single spectrum acquisition. This method is not blocking.
  /// </summary>
  /// <param name="auto_finder_light">If 'true' the probe light is switched off during acquisition and on after acquisition.</param>
  public override void StartSingle(bool auto_finder_light)
  {
    // Each call starts a new thread, and its result reaches callers only through spectrum_queue;
    // failures are reported through ExceptionHandler inside the thread.
    Thread run_thread = new Thread(DoRunSingle);
    run_thread.Start(auto_finder_light);
  }

  // thread function
  private void DoRunSingle(object o)
  {
    // The flag arrives boxed as the thread start argument and is unboxed here.
    bool auto_finder_light = (bool)o;
    try
    {
      Spectroscopy.Spectrum spectrum;
      spectrum = Single(auto_finder_light);
      // Single returns null on any failure, and in that case nothing is queued.
      if (spectrum != null)
      {
        spectrum_queue.Enqueue(spectrum);
      }
    }
    catch (Exception e)
    {
        ExceptionHandler(Unix.Catalog.GetString("Cannot read single spectrum:") + " " + e.Message, e);
    }
  }

  // internal method, not synchronized!
  protected virtual void ReadSpectrum(out UInt32[] add_data, out double[] lambda, out double[] intensity, IdleTaskHandler idle_task)
  {
    // send trigger command
    serial_interface.Purge();
    // The reply must be read in this exact order: acknowledge, the 8-byte fixed block, the
    // length-prefixed additional block, wavelengths, intensities, and then the 2-byte maximum.
    // Reading the blocks out of order would misalign every field that follows.
    WriteCommand(Protocol.StartAcquisition);

    // wait for acknowledge
    WaitForAcknowledge();

    // get data blocks
    ReadFixedData();
    add_data = ReadAdditionalData();
    // The array lengths come from the sample count in the fixed block just read, not from the
    // configured Samples.
    lambda = ReadWavelengthData(acquisition_info.Samples);
    intensity = ReadIntensityData(acquisition_info.Samples);

    // A spectrum rejected by CheckIntensity becomes an InvalidLUTException, and the trailing
    // 2-byte maximum is then left unread.
    if (!CheckIntensity(lambda, intensity))
    {
      throw new InvalidLUTException(Unix.Catalog.GetString("Device returned invalid spectrum. Invalid configuration could be the reason. Please restart the spectrometer."), this);
    }
    
    // not used
    ReadMaxIntensity();
  }

  /// <summary>
  /// Executes a single spectrum acquisition. This method is blocking.
  /// </summary>
  /// <param name="auto_finder_light">If 'true' the probe light is switched off during acquisition and on after acquisition.</param>
  /// <param name="idle_task">A task to be carried out while awaiting device response.</param>
  /// <returns>Instance of type Spectrum containing one spectrum measurement.</returns>
  public override Spectroscopy.Spectrum Single(bool auto_finder_light, IdleTaskHandler idle_task)
  {
    // Every exception inside, including the invalid-configuration check, ends in the catch below,
    // which reports it through ExceptionHandler and returns null.
    try
    {
      if (!current_config.IsValid)
      {
        throw new SgsException(Unix.Catalog.GetString("Device configuration is invalid."), this);
      }

      Spectroscopy.Spectrum spectrum = null;
      Stopwatch stopwatch = new Stopwatch();

      // check if we are streaming
      if (
          GetState() == Common.Spectrometer.State.Continuous |
          GetState() == Common.Spectrometer.State.Stream |
          GetState() == Common.Spectrometer.State.QuickStream)
      {
        // wait until the current spectrum is not empty -> nonblocking copy
        while (spectrum == null)
        {
          // While a stream runs, no command is sent; the method polls every 50 ms until the stream
          // worker has published a spectrum, then takes a copy made under the same mutex.
          lock (current_spectrum_mutex)
          {
            if (current_spectrum != null)
            {
              spectrum = new Spectroscopy.Spectrum(current_spectrum);
            }
          }
          System.Threading.Thread.Sleep(50);
        }
      }
      else
      {
        // The finder light is switched on before the state changes to Single.
        if (auto_finder_light)
        {
          // enable laser light if probe is present
          SetFinderLightSource(true, idle_task);
        }

        // try to set spectrometer state to single
        if (!SetState(Common.Spectrometer.State.Single))
        {
          throw new SgsException(Unix.Catalog.GetString("Device is not ready."), this);
        }

        // read spectrum
        stopwatch.Start();

        UInt32 [] add_data;
        double[] wavelength_data;
        double[] intensity_data;

        // The stopwatch covers only the device exchange, and its value is later used for logging
        // and for the optional comment.
        ReadSpectrum(out add_data, out wavelength_data, out intensity_data, idle_task);

        stopwatch.Stop();
        Console.WriteLine("Acquisition period: {0}", stopwatch.Elapsed);

        // The state returns to Idle before validation, so a rejected spectrum still leaves the
        // device ready.
        SetState(Common.Spectrometer.State.Idle);

        // A spectrum needs at least two points and equal-length arrays; with Samples = 1 it is
        // rejected, reported and null is returned, leaving the finder light on.
        if (wavelength_data.Length < 2 || wavelength_data.Length != intensity_data.Length)
        {
          Console.WriteLine("Read spectrum is not valid.");
          ExceptionHandler(Unix.Catalog.GetString("Read spectrum is invalid."), null);
          return null;
        }

        // A single acquisition resets SpectrumCount to 1, and this value becomes the spectrum's
        // Number.
        SpectrumCount = 1;
        WavelengthLimits bandwidth = new WavelengthLimits(HardwareProperties.MinWavelength, HardwareProperties.MaxWavelength);
        spectrum = new Spectroscopy.Spectrum(new DataSet(wavelength_data, intensity_data), bandwidth);
        spectrum.AddData = add_data;

        // disable laser light
        if (auto_finder_light)
        {
          SetFinderLightSource(false, idle_task);
        }
      }

      // add meta data
      spectrum.Serial = info.SerialNumber;
      // The metadata below also overwrites the fields of a copy taken from a running stream, so
      // that copy is labelled Single and receives the stream's current SpectrumCount as its
      // Number.
      spectrum.FirmwareVersion = FirmwareVersion.ToString();
      spectrum.FirmwareRevision = FirmwareRevision;
      spectrum.LutTimestamp = LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
      spectrum.SpectralResolution = HardwareProperties.SpectralResolution;
      spectrum.AverageCount = (int)CurrentConfig.Average;
      spectrum.SpectrumType = Spectroscopy.SpectrumType.Single;
      if (IsFinder)
      {
        spectrum.ProbeType = GetFinderProbeType();
      }
      spectrum.Timestamp = DateTime.Now;
      // The Id is "1_" followed by the local timestamp in yyyy-MM-dd_HH-mm-ss_ form and the serial
      // number.
      spectrum.Id = "1_" + spectrum.Timestamp.ToString("yyyy-MM-dd_HH-mm-ss_") + info.SerialNumber;
      spectrum.Label = spectrum.Timestamp.ToString() + " " + CurrentConfig.Name ;
      spectrum.DefaultLabel = true;
      spectrum.Comment = CurrentConfig.DefaultComment;
      spectrum.IsFromFile = false;
      spectrum.Number = (long)SpectrumCount;
      spectrum.LimitBandwidth = LimitBandwith;
      spectrum.HardwareInfo = FinderVersion.ToArray();

      // add ADC correction
      if (CurrentConfig.HasAdcCorrection)
      {
        spectrum.AdcCorrection = CurrentConfig.AdcCorrection;
      }

      // log acquisition period
      if (System.Environment.GetEnvironmentVariable("HCL_LOG_ACQUISITION_PERIOD") == "1")
      {
        // The acquisition time is added only when the variable is exactly "1"; for a copy taken
        // from a stream the stopwatch never ran, so it shows zero.
        spectrum.Comment += "Spectrum acquisition period: " + stopwatch.Elapsed.ToString();
      }

      // notify listeners about new spectrometer state
      if (StateNotification)
      {
        // Listeners receive a clone, and the caller keeps the original object.
        NewSingleNotify(spectrum.Clone());
      }

      return spectrum;
    }
    catch (Exception e)
    {
      // An InvalidSpectrumException puts the state back to Idle only when one of the two flags is
      // set; otherwise the state stays as the failure left it.
      if (e is InvalidSpectrumException)
      {
        if (DisableInternalExceptionHandling || IgnoreSgsExceptions)
        {
          SetState(Common.Spectrometer.State.Idle);
        }
      }

      ExceptionHandler(Unix.Catalog.GetString("Cannot read single spectrum:") + " " + e.Message, e);
      return null;
    }
  }

  /// <summary>
  /// Starts a QuickStream. This method is not blocking.
  /// </summary>
  public override void StartQuickStream()
  {
    // The quick stream runs on its own thread; DoRunQuick switches the configuration and then
    // loops until the state leaves QuickStream.
    Thread run_thread = new Thread(DoRunQuick);
    run_thread.Start();
  }

  /// <summary>
  /// Starts a Stream. This method is not blocking.
  /// </summary>
  public override void StartStream()
  {
    // The flag is cleared before the worker starts, so StopStream afterwards takes the Continuous
    // or Timed branch.
    quick_stream_running = false;

    switch (CurrentConfig.StreamType)
    {
      case Common.Spectrometer.StreamType.Continuous:
      {
        Thread run_thread = new Thread(DoRunContinuous);
        run_thread.Start();
        break;
      }

      case Common.Spectrometer.StreamType.Timed:
      {
        Thread run_thread = new Thread(DoRunTimed);
        run_thread.Start();
        break;
      }
      
      // An unknown stream type throws synchronously to the caller, and no thread is started.
      default:
      {
        throw new SgsException("Unknown StreamType", this);
      }
    }
  }

  /// <summary>
  /// Stops a Stream.
  /// </summary>
  public override void StopStream()
  {
    // if the spectrometer is streaming in quick mode, switch back and stop.
    if (quick_stream_running)
    {
      // The quick-stream loop notices IdleRequest only after it finishes its current ReadSpectrum
      // call.
      SetState(Common.Spectrometer.State.IdleRequest);
    }
    else
    {
      switch (CurrentConfig.StreamType)
      {
        // StopBurst makes the device stop sending frames. DoRunContinuous then times out in
        // WaitForAcknowledge, sees IdleRequest and ends its loop normally.
        case Common.Spectrometer.StreamType.Continuous:
        {
          // send stop command
          WriteCommand(Protocol.StopBurst);
          SetState(Common.Spectrometer.State.IdleRequest);
          break;
        }
        
        case Common.Spectrometer.StreamType.Timed:
        {
          // A timed stream sends no command; DoRunTimed notices the state change at its next loop
          // check or wait step.
          SetState(Common.Spectrometer.State.IdleRequest);
          break;
        }

        default:
        {
          throw new SgsException("Unknown StreamType", this);
        }
      }
    }
  }

  private void WriteCommand(Protocol command)
  {
    // Every command is a two-byte frame: the command code followed by a zero byte.
    byte[] buffer = new byte[2];
    buffer[0] = (byte)command;
    buffer[1] = 0; // not used
    if (Write(buffer) != buffer.Length)
    {
      throw new SgsException(Unix.Catalog.GetString("Cannot write command to device."), this);
    }
  }

  // returns 'samples' wavelength data in [nm]
  private double[] ReadWavelengthData(int samples)
  {
    // read 'samples' * 2 bytes
    UInt32 block_size = (UInt32)(samples * 2);
    // Each sample is two little-endian bytes in tenths of a nanometre: bytes 0x8C, 0x3C give
    // 15500, which becomes 1550.0 nm.
    byte[] buf = ReadBlocking(block_size, CurrentConfig.TimeoutMs);

    // convert bytes to uint16
    double[] wavelength_data = new double[samples];
    for (int i = 0; i < samples; i++)
    {
      wavelength_data[i] = (buf[2 * i] + (buf[2 * i + 1] << 8)) / 10.0;
    }

    return wavelength_data;
  }

  // returns 'samples' intensity data in [a.u.]
  private double[] ReadIntensityData(int samples)
  {
    // read 'samples' * 2 bytes
    UInt32 block_size = (UInt32)(samples * 2);
    byte[] buf = ReadBlocking(block_size, CurrentConfig.TimeoutMs);

    // convert bytes to uint16
    double[] intensity_data = new double[samples];
    for (int i = 0; i < samples; i++)
    {
      // Intensities are scaled by 1/10000, so a raw value of 10000 gives 1.0 and the largest,
      // 65535, gives 6.5535.
      intensity_data[i] = (buf[2 * i] + (buf[2 * i + 1] << 8)) / 10000.0;
    }
    return intensity_data;
  }


  // returns the maximum intensity in [cts]
  private UInt16 ReadMaxIntensity()
  {
    UInt32 block_size = 2;
    byte[] buf = ReadBlocking(block_size, CurrentConfig.TimeoutMs);
    // Callers discard this value; the read is there to consume the 2 bytes that end each spectrum
    // frame.
    return BitConverter.ToUInt16(buf, 0);
  }

  // reads the fixed data block
  private void ReadFixedData()
  {
    UInt32 block_size = 8;
    byte[] fixed_data_read = ReadBlocking(block_size, CurrentConfig.TimeoutMs);
    // Bytes 0–1 hold the frequency in hundredths (0x10, 0x27 give 10000, which becomes 100.0),
    // bytes 2–3 hold the sample count that sizes the following blocks, and bytes 4–7 hold a 32-bit
    // ADC offset.
    double actual_frequency = ((fixed_data_read[0] | fixed_data_read[1] << 8))/100.0;
    int number_of_samples = fixed_data_read[2] | fixed_data_read[3] << 8;
    double adc_offset = fixed_data_read[4] | fixed_data_read[5] << 8 | fixed_data_read[6] << 16 | fixed_data_read[7] << 24;
    // acquisition_info is replaced under lock(this) because the sample counts the readers use come
    // from it.
    lock (this)
    {
      acquisition_info = new Common.AcquisitionInfo(actual_frequency, number_of_samples, adc_offset);
    }
    // Each frequency is logged against the seconds elapsed since creation_time.
    TimeSpan timestamp = DateTime.Now - creation_time;
    lock (this)
    {
      frequency.Add(timestamp.TotalSeconds, actual_frequency);
    }
  }

  private UInt32[] ReadAdditionalData()
  {
    // The block starts with a one-byte length followed by that many bytes. The payload is decoded
    // as little-endian 32-bit words, so a length of 10 gives 2 values and the last 2 bytes are
    // dropped.
    byte[] add_size = ReadBlocking(1, CurrentConfig.TimeoutMs);

    UInt32 bytesize = (UInt32)add_size[0];
    if (bytesize > 0)
    {
      add_size = ReadBlocking(bytesize, CurrentConfig.TimeoutMs);
    }

    // A length of 0 gives an empty array, and the loop never touches the one-byte length buffer.
    UInt32[] add_data = new UInt32[bytesize / 4];
    for (int i = 0; i < add_data.Length; i++)
    {
      add_data[i] = (UInt32)(add_size[i * 4 + 0] + (add_size[i * 4 + 1] << 8) + (add_size[i * 4 + 2] << 16) + (add_size[i * 4 + 3] << 24));
    }

    return add_data;
  }

  // thread function for continuous streams
  private void DoRunContinuous()
  {
    try
    {
      // If a quick stream is running, it is stopped, the worker waits up to five times the timeout
      // for Idle, and StartStream launches a fresh worker; this thread then ends.
      if (GetState() == Common.Spectrometer.State.QuickStream)
      {
        StopStream();
        WaitForIdle(CurrentConfig.TimeoutMs * 5);
        StartStream();
        return;
      }

      if (!current_config.IsValid)
      {
        throw new SgsException(Unix.Catalog.GetString("Device configuration is invalid."), this);
      }

      // enable laser light if probe is present
      SetFinderLightSource(true);

      // try to set spectrometer state to continuous
      if (!SetState(Common.Spectrometer.State.Continuous))
      {
        throw new SgsException(Unix.Catalog.GetString("Device is not ready."), this);
      }

      // send burst command
      serial_interface.Purge();
      // In burst mode the device sends frames unprompted and nothing is purged between them, so
      // each frame must be consumed completely, down to the 2-byte maximum.
      WriteCommand(Protocol.StartBurst);
      // The counter restarts at 0 and is pre-incremented per frame, so the first spectrum is
      // numbered 1.
      SpectrumCount = 0;

      while (true)
      {
        try
        {
          WaitForAcknowledge();
        }
        catch (Exception e)
        {
          // A timeout while IdleRequest is set is how a requested stop ends the loop; any other
          // failure sends a stop attempt and rethrows to the outer handler.
          if (e is TimeoutException && GetState() == Common.Spectrometer.State.IdleRequest)
          {
            // stopping was requested
            break;
          }

          // error
          try
          {
            StopStream();
          }
          catch
          {
          }
          throw;
        }

        try
        {
          // Burst frames are read without the additional-data block that ReadSpectrum reads, so
          // these spectra carry no AddData.
          ReadFixedData();
          double[] wavelength_data = ReadWavelengthData(acquisition_info.Samples);
          double[] intensity_data = ReadIntensityData(acquisition_info.Samples);

          // not used
          ReadMaxIntensity();

          WavelengthLimits bandwidth = new WavelengthLimits(HardwareProperties.MinWavelength, HardwareProperties.MaxWavelength);
          Spectroscopy.Spectrum spectrum = new Spectroscopy.Spectrum(new DataSet(wavelength_data, intensity_data), bandwidth);
          spectrum.Timestamp = DateTime.Now;
          spectrum.Serial = info.SerialNumber;
          spectrum.FirmwareVersion = FirmwareVersion.ToString();
          spectrum.FirmwareRevision = FirmwareRevision;
          spectrum.LutTimestamp = LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
          spectrum.AverageCount = (int)CurrentConfig.Average;
          spectrum.SpectrumType = Spectroscopy.SpectrumType.Stream;
          if(IsFinder)
          {
            spectrum.ProbeType = GetFinderProbeType();
          }
          // Every continuous spectrum from one device gets the same Id, and the Number field tells
          // them apart.
          spectrum.Id = "5_continuous" + info.SerialNumber;
          spectrum.Label = System.Enum.GetName(typeof(Common.Spectrometer.State), Common.Spectrometer.State.Continuous) + " " +  CurrentConfig.Name;
          spectrum.DefaultLabel = true;
          spectrum.Comment = CurrentConfig.DefaultComment;
          spectrum.IsFromFile = false;
          spectrum.Number = (long)++SpectrumCount;
          spectrum.LimitBandwidth = LimitBandwith;

          // add ADC correction
          if (CurrentConfig.HasAdcCorrection)
          {
            spectrum.AdcCorrection = CurrentConfig.AdcCorrection;
          }

          // notify listeners about new spectrometer state
          if (StateNotification)
          {
            NewStreamNotify(spectrum.Clone());
          }

          // put spectrum to queue
          spectrum_queue.Enqueue(spectrum);

          // copy spectrum data for nonblocking single spectrum command
          lock (current_spectrum_mutex)
          {
            // The newest spectrum replaces current_spectrum, which Single copies while a stream is
            // running.
            current_spectrum = spectrum;
          }
        }
        catch (Exception)
        {
          try
          {
            StopStream();
          }
          catch
          {
          }
          throw;
        }
      }

      Console.WriteLine("Queue contains still " + spectrum_queue.Count.ToString() + " spectra.");
      Common.Spectrometer.State state = GetState();
      // If the state ended as Unknown, the thread returns without restoring Idle or switching off
      // the finder light.
      if (state == Common.Spectrometer.State.Unknown) return;
      if (state != Common.Spectrometer.State.Idle)
      {
        SetState(Common.Spectrometer.State.Idle);
      }

      // disable laser light
      SetFinderLightSource(false);

    }
    catch (Exception e)
    {
      ExceptionHandler(Unix.Catalog.GetString("Cannot read in continuous mode:") + " " + e.Message, e);
    }
  }

  // thread function for timed streams
  private void DoRunTimed()
  {
    try
    {
      if (GetState() == Common.Spectrometer.State.QuickStream)
      {
        StopStream();
        WaitForIdle(CurrentConfig.TimeoutMs * 5);
        StartStream();
        return;
      }

      if (!current_config.IsValid)
      {
        throw new SgsException(Unix.Catalog.GetString("Device configuration is invalid."), this);
      }

      // enable laser light if probe is present
      SetFinderLightSource(true);

      // try to set spectrometer state to stream
      if (!SetState(Common.Spectrometer.State.Stream))
      {
        throw new SgsException(Unix.Catalog.GetString("Device is not ready."), this);
      }

      // time_0 anchors the schedule, so acquisitions start at multiples of TimedSpan seconds
      // measured from this moment.
      DateTime time_0 = DateTime.Now;
      SpectrumCount = 0;

      // A TimedCount of 0 means no limit; otherwise the loop ends once SpectrumCount reaches it.
      while (GetState() == Common.Spectrometer.State.Stream && (CurrentConfig.TimedCount == 0 || SpectrumCount < CurrentConfig.TimedCount))
      {
        // spectrum acquisition
        try
        {
          Stopwatch stopwatch = new Stopwatch();
          stopwatch.Start();

          UInt32[] add_data;
          double[] wavelength_data;
          double[] intensity_data;

          // Each timed spectrum is a separate StartAcquisition request, read through the same path
          // as a single acquisition.
          ReadSpectrum(out add_data, out wavelength_data, out intensity_data, null);

          stopwatch.Stop();
          Console.WriteLine("Acquisition period: {0}", stopwatch.Elapsed);

          WavelengthLimits bandwidth = new WavelengthLimits(HardwareProperties.MinWavelength, HardwareProperties.MaxWavelength);
          Spectroscopy.Spectrum spectrum = new Spectroscopy.Spectrum(new DataSet(wavelength_data, intensity_data), bandwidth);
          spectrum.AddData = add_data;
          spectrum.Timestamp = DateTime.Now;
          spectrum.Serial = info.SerialNumber;
          spectrum.FirmwareVersion = FirmwareVersion.ToString();
          spectrum.FirmwareRevision = FirmwareRevision;
          spectrum.LutTimestamp = LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
          spectrum.SpectralResolution = HardwareProperties.SpectralResolution;
          spectrum.AverageCount = (int)CurrentConfig.Average;
          spectrum.SpectrumType = Spectroscopy.SpectrumType.Stream;
          if (IsFinder) {
            spectrum.ProbeType = GetFinderProbeType();
          }
          spectrum.Id = "5_stream" + info.SerialNumber;
          spectrum.Label = System.Enum.GetName(typeof(Common.Spectrometer.State), Common.Spectrometer.State.Stream) + " " + CurrentConfig.Name;
          spectrum.DefaultLabel = true;
          spectrum.Comment = CurrentConfig.DefaultComment;
          spectrum.IsFromFile = false;
          spectrum.Number = (long)++SpectrumCount;
          spectrum.LimitBandwidth = LimitBandwith;
          spectrum.HardwareInfo = FinderVersion.ToArray();

          // add ADC correction
          if (CurrentConfig.HasAdcCorrection)
          {
            spectrum.AdcCorrection = CurrentConfig.AdcCorrection;
          }

          // log acquisition period
          if (System.Environment.GetEnvironmentVariable("HCL_LOG_ACQUISITION_PERIOD") == "1")
          {
            spectrum.Comment += "Spectrum acquisition period: " + stopwatch.Elapsed.ToString();
          }

          // notify listeners about new spectrometer state
          if (StateNotification)
          {
            NewStreamNotify(spectrum.Clone());
          }

          // put spectrum to queue
          spectrum_queue.Enqueue(spectrum);

          // copy spectrum data for nonblocking single spectrum command
          lock (current_spectrum_mutex)
          {
            current_spectrum = spectrum;
          }
        }
        catch (Exception e)
        {
          if (e is InvalidSpectrumException)
          {
            if (DisableInternalExceptionHandling || IgnoreSgsExceptions)
            {
              SetState(Common.Spectrometer.State.Idle);
            }
          }

          // An acquisition error is reported and ends the stream, and the cleanup after the loop
          // still runs.
          ExceptionHandler(Unix.Catalog.GetString("Cannot read in timed mode:") + " " + e.Message, e);
          break;
        }

        // set alarm if necessary
        UInt64 current_time = 0;
        // The wait loop ends when the elapsed time modulo the period wraps around. With TimedSpan
        // = 10 the period is 10000 ms: an elapsed time of 23400 gives 3400, and at 30010 it gives
        // 10, which is below last_time, so the next acquisition starts.
        UInt64 last_time = 0;
        bool alarm = true;
        while (GetState() == Common.Spectrometer.State.Stream)
        {
          // A TimedSpan of 0 skips the wait, and spectra are acquired back to back.
          if (CurrentConfig.TimedSpan == 0) break;

          TimeSpan timespan = DateTime.Now - time_0;
          current_time = (UInt64)(timespan.TotalMilliseconds) % (CurrentConfig.TimedSpan * 1000);

          if (current_time < last_time) break;
          last_time = current_time;

          if (CurrentConfig.TimedCount != 0 && SpectrumCount >= CurrentConfig.TimedCount) break;

          // if this a finder (has a shutter), switch off diode before next acquisition
          if (IsFinder & alarm & (CurrentConfig.TimedSpan * 1000 - current_time) > 3500)
          {
            // With a finder, the light is switched off once per period if more than 3500 ms
            // remain; for a 10000 ms period and current_time 2000, 8000 ms remain, so it goes off.
            // Periods of 3500 ms or less never switch it off.
            Console.WriteLine("Next acquisition in {0} ms.", CurrentConfig.TimedSpan * 1000 - current_time);
            lock (this)
            {
              // The state drops to Idle for the light call and then returns to Stream, and
              // lock(this) wraps the three steps.
              SetState(Common.Spectrometer.State.Idle);
              SetFinderLightSource(false);
              SetState(Common.Spectrometer.State.Stream);
            }
            alarm = false;
          }

          // wait a bit
          System.Threading.Thread.Sleep(50);
        }

        // if finder, switch light on again -> ready for next acquisition
        if (!alarm & GetState() == Common.Spectrometer.State.Stream)
        {
          // The light is switched back on only if more spectra will follow, so the final spectrum
          // does not turn it on again.
          if (SpectrumCount < CurrentConfig.TimedCount || CurrentConfig.TimedCount == 0)
          {
            // switch diode on
            lock (this)
            {
              SetState(Common.Spectrometer.State.Idle);
              SetFinderLightSource(true);
              SetState(Common.Spectrometer.State.Stream);
            }
          }
        }
      } // end while

      // Spectra still in the queue are left there for consumers; only the count is logged.
      Console.WriteLine("Queue contains still " + spectrum_queue.Count.ToString() + " spectra.");

      Common.Spectrometer.State state = GetState();
      if (state == Common.Spectrometer.State.Unknown) return;
      if (state != Common.Spectrometer.State.Idle)
      {
        SetState(Common.Spectrometer.State.Idle);
      }

      // disable laser light
      SetFinderLightSource(false);

    }
    catch (Exception e)
    {
      ExceptionHandler(Unix.Catalog.GetString("Cannot read in timed mode:") + " " + e.Message, e);
    }
  }

  // thread function for quick streams
  private void DoRunQuick()
  {
    try
    {
      // If a normal stream is running, it is stopped, the worker waits for Idle with a single
      // timeout (not five times, as in the other workers), and a fresh quick stream is started.
      if (GetState() == Common.Spectrometer.State.Continuous | GetState() == Common.Spectrometer.State.Stream)
      {
        StopStream();
        WaitForIdle(CurrentConfig.TimeoutMs);
        StartQuickStream();
        return;
      }

      Console.WriteLine("Write QuickStream config");

      // store user config and set quick stream config
      old_config = new Common.Spectrometer.Config(CurrentConfig);
      // The user's configuration is copied to old_config first, so it can be restored after the
      // quick values are written.
      CurrentConfig.Average = CurrentConfig.QuickAverage;
      CurrentConfig.Samples = CurrentConfig.QuickSamples;

      // now this is a quick stream
      quick_stream_running = true;

      // The flag is set before the write, so StopStream issued from now on takes the quick branch.
      WriteConfig(CurrentConfig);

      if (!current_config.IsValid)
      {
        throw new SgsException(Unix.Catalog.GetString("Device configuration is invalid."), this);
      }

      // enable laser light if probe is present
      SetFinderLightSource(true);

      // try to set spectrometer state to quick stream
      if (!SetState(Common.Spectrometer.State.QuickStream))
      {
        throw new SgsException(Unix.Catalog.GetString("Device is not ready."), this);
      }

      // read spectra until idle state is set
      while (GetState() == Common.Spectrometer.State.QuickStream)
      {
        try
        {
          UInt32[] add_data;
          double[] wavelength_data;
          double[] intensity_data;

          // Each quick spectrum is a separate StartAcquisition request made with the reduced quick
          // Samples and Average.
          ReadSpectrum(out add_data, out wavelength_data, out intensity_data, null);

          WavelengthLimits bandwidth = new WavelengthLimits(HardwareProperties.MinWavelength, HardwareProperties.MaxWavelength);
          Spectroscopy.Spectrum spectrum = new Spectroscopy.Spectrum(new DataSet(wavelength_data, intensity_data), bandwidth);
          spectrum.AddData = add_data;
          spectrum.Timestamp = DateTime.Now;
          spectrum.Serial = info.SerialNumber;
          spectrum.FirmwareVersion = FirmwareVersion.ToString();
          spectrum.FirmwareRevision = FirmwareRevision;
          spectrum.LutTimestamp = LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
          spectrum.SpectralResolution = HardwareProperties.SpectralResolution;
          spectrum.AverageCount = (int)CurrentConfig.Average;
          spectrum.SpectrumType = Spectroscopy.SpectrumType.QuickStream;
          if (IsFinder) {
            spectrum.ProbeType = GetFinderProbeType();
          }
          // Quick spectra share the timed-stream Id and are given no Number.
          spectrum.Id = "5_stream" + info.SerialNumber;
          spectrum.Label = System.Enum.GetName(typeof(Common.Spectrometer.State), Common.Spectrometer.State.QuickStream) + " " + CurrentConfig.Name;
          spectrum.DefaultLabel = true;
          spectrum.Comment = CurrentConfig.DefaultComment;
          spectrum.IsFromFile = false;
          spectrum.LimitBandwidth = LimitBandwith;
          spectrum.HardwareInfo = FinderVersion.ToArray();

          // add ADC correction
          if (CurrentConfig.HasAdcCorrection)
          {
            spectrum.AdcCorrection = CurrentConfig.AdcCorrection;
          }

          // notify listeners about new spectrometer state
          if (StateNotification)
          {
            NewQuickStreamNotify(spectrum.Clone());
          }

          // put spectrum to queue
          spectrum_queue.Enqueue(spectrum);

          // copy spectrum data for nonblocking single spectrum command
          lock (current_spectrum_mutex)
          {
            current_spectrum = spectrum;
          }
        }
        catch (Exception e)
        {
          if (e is InvalidSpectrumException)
          {
            if (DisableInternalExceptionHandling || IgnoreSgsExceptions)
            {
              SetState(Common.Spectrometer.State.Idle);
            }
          }

          ExceptionHandler(Unix.Catalog.GetString("Cannot read in quick-stream mode:") + " " + e.Message, e);
          break;
        }
      }

      Console.WriteLine("Queue contains still " + spectrum_queue.Count.ToString() + " spectra.");

      Common.Spectrometer.State state = GetState();
      if (state == Common.Spectrometer.State.Unknown) return;
      if (state != Common.Spectrometer.State.Idle)
      {
        SetState(Common.Spectrometer.State.Idle);
      }

      SetFinderLightSource(false);

      // reset user configuration
      CurrentConfig = old_config;
      // The saved user configuration becomes current again and is written back, and old_config is
      // cleared.
      old_config = null;
      WriteConfig(CurrentConfig);

    }
    catch (Exception e)
    {
      // On failure the saved configuration is restored before the error is reported.
      RestoreOldConfig();
      ExceptionHandler(Unix.Catalog.GetString("Cannot read in quick-stream mode:") + " " + e.Message, e);
    }
  }

  // waits for acknowledge
  private void WaitForAcknowledge()
  {
    // Bytes other than Acknowledge are read one at a time and discarded until the acknowledge byte
    // appears.
    DateTime time0 = DateTime.Now;
    while (true)
    {
      byte[] result;
      if (Read(out result, 1) > 0)
      {
        if (result[0] == (byte)Protocol.Acknowledge)
        {
          // read remaining bytes
          Read(out result, 1);
          // The byte after Acknowledge is read and discarded, keeping the following blocks
          // aligned.
          return;
        }
      }

      TimeSpan diff = DateTime.Now - time0;
      // A TimeoutMs of 0 disables the timeout; with 2000 the method throws on the first poll after
      // more than 2000 ms.
      if (CurrentConfig.TimeoutMs > 0 && CurrentConfig.TimeoutMs < diff.TotalMilliseconds)
      {
        // The state becomes Unknown unless a stop was requested, so DoRunContinuous can still
        // recognise an IdleRequest timeout as a normal stop.
        if (GetState() != Common.Spectrometer.State.IdleRequest)
        {
          SetState(Common.Spectrometer.State.Unknown);
        }
        throw new TimeoutException(Unix.Catalog.GetString("Timeout while waiting for device acknowledge."));
      }

      // The idle task runs on every 10 ms poll while the method waits for the acknowledge byte.
      IdleTaskNotify();
      System.Threading.Thread.Sleep(10);
    }
  }

  /// <summary>
  /// Sets the instrument in extended spectrum mode.
  /// </summary>
  /// <param name="key">Key for decoding.</param>
  public override void SetExtendedSpectrumMode(byte[] key)
  {
    // The key is passed unchanged to SetMaintenanceMode.
    SetMaintenanceMode(key);
  }
}
} // namespace Obrinex.SGS.Sgs1900
