/*
 * Drives one spectrometer generation and picks a code path by device type: Sgs1900, ApoIdent and
 * ApoIdent2X share one path, FinderX has its own, and any other type throws or is ignored. Open
 * connects, reads the wavelength lookup table, configuration and firmware info, then sets up
 * periphery and heaters unless the device turned out unprogrammed. A spectrum read acquires,
 * fetches an extended intensity record, and converts it with the lookup table cached for
 * active_channel. That table must be cached by Open first. For FinderX, the status fields in the
 * same record also refresh temperatures and light source state through AddDeviceDatasExtended,
 * which is gated by CanReadExtendedData.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using static Obrinex.SGS.Common.Spectrometer;
using Obrinex.SGS.SerialInterface;
using Obrinex.SGS.SgsNt.Protocol;
using Obrinex.Unix;

namespace Obrinex.SGS.SgsNt
{
  class DeviceNt1_8 : DeviceNt1_7
  {
    /// <summary>
    /// Hides the inherited Protocol with extra commands. Each command gives address 0, a two-letter
    /// code, the request type and size, and the expected response type. FinderButton and
    /// ReadLightSourceState are used below but not declared here, so they come from
    /// DeviceNt1_7.Protocol.
    /// </summary>
    protected new class Protocol : DeviceNt1_7.Protocol
    {
      /// <summary>
      /// Sends a one-byte channel. The reply struct carries intensities plus finder status fields,
      /// which ReadSpectrumFinderX splits out.
      /// </summary>
      public static readonly BaseProtocol.Command ReadIntensity           = new BaseProtocol.Command(addr: 0x00, 'R', 'I', typeof(byte), 1, typeof(BaseProtocol.IntensityReadDataExtendedWithoutCapsule));
      public static readonly BaseProtocol.Command ReadFinderStatus        = new BaseProtocol.Command(addr: 0x00, 'F', 'Q', null, 0, typeof(BaseProtocol.FinderReadDataStatusWithoutCapsule));
      /// <summary>
      /// The request size is the struct's marshalled size, so a change to
      /// LightSourceConfigWriteData's layout changes the bytes sent. A null response type means
      /// only success or failure is checked.
      /// </summary>
      public static readonly BaseProtocol.Command WriteLightSourceConfig  = new BaseProtocol.Command(addr: 0x00, 'L', 'S', typeof(BaseProtocol.LightSourceConfigWriteData), (ushort)System.Runtime.InteropServices.Marshal.SizeOf(typeof(BaseProtocol.LightSourceConfigWriteData)), null);
      /// <summary>
      /// The UInt16 reply is read in ReadKeyIsProgrammed.
      /// </summary>
      public static readonly BaseProtocol.Command KeyIsProgrammed         = new BaseProtocol.Command(addr: 0x00, 'K', 'P', typeof(byte), 1, typeof(UInt16));
    }


    #region private methods


    /// <summary>
    /// Throws KeyNotFoundException before sending any command if Open did not cache a lookup table
    /// for active_channel. Only the intensity fields of the extended record are kept; its status
    /// fields are discarded for this device family.
    /// </summary>
    private void ReadSpectrumApoIdent(out double[] lambdas, out double[] intensities, out UInt32[] add_data, out LUT lut, out UInt16 average, IdleTaskHandler idle_task)
    {
      if (!lookup_tables.ContainsKey(active_channel))
        throw new KeyNotFoundException(string.Format(Catalog.GetString("Cannot find Lookup Table for acquisition channel {0}."), active_channel));

      lut = lookup_tables[active_channel];

      AcquireSpectrum(CurrentConfig, active_channel, idle_task);

      BaseProtocol.IntensityReadDataExtendedWithoutCapsule idata = ReadIntensityExtendedWithoutCapsule(active_channel, idle_task);

      BaseProtocol.IntensityReadData intensity_data = new BaseProtocol.IntensityReadData()
      {
        AcquisitionChannelMask = idata.AcquisitionChannelMask,
        Average = idata.Average,
        DarkIntensity = idata.DarkIntensity,
        Intensities = idata.Intensities,
        MemsFrequency = idata.MemsFrequency,
        Temperature = idata.Temperature
      };

      ReadSpectrumData(intensity_data, lut, out lambdas, out intensities, out add_data, out average);
    }

    /// <summary>
    /// Returns false without a device round trip when no finder was detected or the device is busy.
    /// Otherwise a reply byte of exactly 1 means pressed.
    /// </summary>
    private bool FinderButtonPressedApoIdent()
    {
      if (!is_finder)
        return false;

      if(!IsIdle)
        return false;

      BaseProtocol.Response reply = WriteCommand(new BaseProtocol.Command(Protocol.FinderButton));
      return reply.ByteValue == 1;
    }

    /// <summary>
    /// Marks every temperature source as unsupported before ReadTemperatures, so that call has no
    /// sensor to fill in for this family.
    /// </summary>
    private void InitHeatersApoIdent()
    {
      Temperatures = new Benchtop.TemperatureControl.DeviceTemperatures
      {
        SupportsCapsule = false,
        SupportsDetector = false,
        SupportsEnvironment = false,
        SupportsFinder = false,
        SupportsScanEngine = false
      };

      ReadTemperatures();
    }

    /// <summary>
    /// is_finder depends only on whether peripheral info came back. When it did, the finder is
    /// moved to position 0.
    /// </summary>
    private void InitPeripheryApoIdent()
    {
      var pinfo = ReadPeripheralInfo();
      if (pinfo != null)
      {
        is_finder = true;
        FinderVersion = new Benchtop.FinderSetup.FinderVersion(pinfo.Value.VersionBytes);
        SetFinderPosition(0);
      }
      else
        is_finder = false;
    }


    #endregion
    /// <summary>
    /// Types not listed keep whatever CanReadExtendedData and FinderPositionType the base
    /// constructor set.
    /// </summary>
    public DeviceNt1_8(DeviceInfo info, Common.VersionInfo version)
      : base(info, version)
    {
      switch (Info.DeviceType)
      {
        case DeviceType.Sgs1900: 
        case DeviceType.ApoIdent: 
        case DeviceType.ApoIdent2X:
          CanReadExtendedData = false;
          FinderPositionType = Benchtop.FinderPositionType.FinderWheelPosition;
          break;

        case DeviceType.FinderX: 
          CanReadExtendedData = true;
          break;

        default:
          break;
      }
    }

    /// <summary>
    /// The body inside the lock does nothing unless the state is Disconnected. The finally block
    /// still sets is_initialized, and the device-type switch after the lock still runs on repeat
    /// calls.
    /// </summary>
    public override void Open(bool auto_init)
    {
      lock (opening_mutex)
      {
        IgnoreSgsExceptions = false;

        try
        {
          if (GetState() == Common.Spectrometer.State.Disconnected)
          {
            serial_interface.OpenBySerialNumber(info.SerialNumber);
            SetState(Common.Spectrometer.State.Idle);

            // Returning here skips the whole initialization and also the device-type switch after
            // the lock, but the finally block still runs.
            if (!auto_init)
              return;

            scan_engine_msa_factor = ReadScanEngineMsaFactor();

            try
            {
              // Only the exact value "1" enables raw wavelengths; unset or any other value
              // disables them.
              use_raw_wavelengths = Environment.GetEnvironmentVariable("HCL_SGSNT_USE_RAW_WAVELENGTHS") == "1";

              oscillation_mode = 0;
              active_channel = GetDefaultChannel();
              // A table is read once per channel and then reused from lookup_tables on later
              // opens. The min/max wavelengths span all cached tables, not just the new one.
              if (!lookup_tables.ContainsKey(active_channel))
              {
                LUT lut = ReadLookupTable(active_channel);
                lookup_tables.Add(active_channel, lut);

                HardwareProperties.MinWavelength = lookup_tables.Values.Select<LUT, float>(l => l.MinWavelength).Min();
                HardwareProperties.MaxWavelength = lookup_tables.Values.Select<LUT, float>(l => l.MaxWavelength).Max();
              }
            }
            catch (SgsException ex)
            {
              Console.WriteLine("Exception while reading LUT: " + ex.ToString());
              SetState(Common.Spectrometer.State.Unprogrammed);
            }

            // One retry after a device reset; a second failure propagates to the outer catch and
            // closes the port.
            try
            {
              Connect();
            }
            catch (Exception ex_con)
            {
              Console.WriteLine("Cannot connect device: {0}", ex_con.Message);
              Console.WriteLine("Trying to reset and reopen device...");

              serial_interface.ResetDevice();
              Connect();
            }

            // A failed config read leaves current_config at its previous value and marks the
            // device Unprogrammed.
            try
            {
              current_config = ReadConfig();
            }
            catch (Exception ex)
            {
              Console.WriteLine("Exception while reading Config: " + ex.ToString());
              SetState(Common.Spectrometer.State.Unprogrammed);
            }

            BaseProtocol.FirmwareInfoReadData fi = ReadFirmwareInfo();
            firmware_version = string.Format("{0}.{1}.{2}", fi.Major, fi.Minor, fi.Patch);
            firmware_revision = string.Format("{0}", fi.Build);

            // The Idle check skips this after a failed LUT or config read. Idle here means the LUT
            // block succeeded, so lookup_tables has at least one entry for First().
            if (GetState() == Common.Spectrometer.State.Idle)
              lut_timestamp = lookup_tables.Values.First().Timestamp;

            // Periphery and heater setup run only for programmed devices, after firmware info has
            // been read.
            if (GetState() != Common.Spectrometer.State.Unprogrammed)
            {
              InitPeriphery();

              Console.WriteLine("Read system parameter:");
              Console.WriteLine("Firmware version:\t" + firmware_version);
              Console.WriteLine("Firmware revision:\t" + firmware_revision);
              Console.WriteLine("LUT timestamp:\t" + lut_timestamp.ToString());

              InitHeaters();
            }
          }
        }
        catch (Grpc.Core.RpcException)
        {
          SetState(Common.Spectrometer.State.Disconnected);
          throw;
        }
        catch (Exception)
        {
          SetState(Common.Spectrometer.State.Disconnected);
          try
          {
            serial_interface.Close();
          }
          catch (Exception)
          {
          }

          throw;
        }
        finally
        {
          // Set even after an exception or the early return above.
          is_initialized = true;
        }
      }

      // "init" is done

      switch (info.DeviceType) 
      {
        case DeviceType.Sgs1900: 
        case DeviceType.ApoIdent: 
        case DeviceType.ApoIdent2X:
          CanReadExtendedData = false;
          break;

        case DeviceType.FinderX: 
          CanReadExtendedData = true;
          PositionDetection = ReadSamplePositionDetection();
          break;

        default:
          break;
      }
    }


    /// <summary>
    /// Unlisted device types throw instead of returning empty arrays.
    /// </summary>
    protected override void ReadSpectrum(out double[] lambdas, out double[] intensities, out uint[] add_data, out LUT lut, out ushort average, IdleTaskHandler idle_task)
    {
      switch (info.DeviceType)
      {
        case DeviceType.Sgs1900: 
        case DeviceType.ApoIdent: 
        case DeviceType.ApoIdent2X:
          ReadSpectrumApoIdent(out lambdas, out intensities, out add_data, out lut, out average, idle_task);
          break;

        case DeviceType.FinderX: 
          ReadSpectrumFinderX(out lambdas, out intensities, out add_data, out lut, out average, idle_task);
          break;

        default:
          throw new Exception(string.Format(Catalog.GetString("Cannot read spectrum with the device type {0}."), info.DeviceType));
      }
    }
    /// <summary>
    /// Unlike ReadSpectrum, unlisted types throw ArgumentOutOfRangeException here.
    /// </summary>
    public override bool FinderButtonPressed()
    {
      switch (info.DeviceType)
      {
        case DeviceType.Sgs1900: 
        case DeviceType.ApoIdent: 
        case DeviceType.ApoIdent2X:
          return FinderButtonPressedApoIdent();

        case DeviceType.FinderX:
          return base.FinderButtonPressed();

        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Only a true result is cached. While the key is unprogrammed, every call queries the device
    /// again, and a nonzero write count keeps returning false.
    /// </summary>
    internal override bool ReadKeyIsProgrammed()
    {
      if (!key_is_programmed)
      {
        BaseProtocol.Command cmd = new BaseProtocol.Command(Protocol.KeyIsProgrammed);
        BaseProtocol.Response r = WriteCommand(cmd);

        // key is programmed if the value is 0 (otherwise it is the number of writes)
        key_is_programmed = (r.UInt16Value == 0);
      }

      return key_is_programmed;
    }


    #region finderx


    /// <summary>
    /// Same acquisition as the ApoIdent path. Here the status fields are copied out first and
    /// applied through AddDeviceDatasExtended and ReadDetectorState, so temperatures and light
    /// source state are current when the spectrum is converted.
    /// </summary>
    private void ReadSpectrumFinderX(out double[] lambdas, out double[] intensities, out UInt32[] add_data, out LUT lut, out UInt16 average, IdleTaskHandler idle_task)
    {
      if (!lookup_tables.ContainsKey(active_channel))
        throw new KeyNotFoundException(string.Format(Catalog.GetString("Cannot find Lookup Table for acquisition channel {0}."), active_channel));

      lut = lookup_tables[active_channel];

      AcquireSpectrum(CurrentConfig, active_channel, idle_task);

      BaseProtocol.IntensityReadDataExtendedWithoutCapsule idata = ReadIntensityExtendedWithoutCapsule(active_channel, idle_task);

      BaseProtocol.FinderReadDataStatusWithoutCapsule read_status = new BaseProtocol.FinderReadDataStatusWithoutCapsule()
      {
        DetectorState = idata.DetectorState,
        Detector = idata.Detector,
        Environment = idata.Environment,
        finder_temp = idata.finder_temp,
        scan_engine_temp = idata.scan_engine_temp,
        LightSourceState = idata.LightSourceState,
        LightSourceOperatingTime = idata.LightSourceOperatingTime,
        error_flag = idata.error_flag,
        finder_status = idata.finder_status
      };

      AddDeviceDatasExtended(read_status);
      ReadDetectorState();

      BaseProtocol.IntensityReadData intensity_data = new BaseProtocol.IntensityReadData()
      {
        AcquisitionChannelMask = idata.AcquisitionChannelMask,
        Average = idata.Average,
        DarkIntensity = idata.DarkIntensity,
        Intensities = idata.Intensities,
        MemsFrequency = idata.MemsFrequency,
        Temperature = idata.Temperature
      };

      ReadSpectrumData(intensity_data, lut, out lambdas, out intensities, out add_data, out average);
    }

    /// <summary>
    /// A no-op for the ApoIdent family, whose constructor and Open set CanReadExtendedData to
    /// false. The previous write-cycle count is carried forward, or 0 when no operating times exist
    /// yet.
    /// </summary>
    protected void AddDeviceDatasExtended(BaseProtocol.FinderReadDataStatusWithoutCapsule read_status)
    {
      if (!CanReadExtendedData)
        return;

      Temperatures = read_status.GetUpdatedDeviceTemperatures(Temperatures);

      LightSourceOperatingTimes = read_status.GetNewLightSourceOperatingTimes(LightSourceOperatingTimes?.WriteCycleCount ?? 0);
      CurrentLightSourceState = read_status.GetNewLightSourceQuery();
    }

    /// <summary>
    /// Waits up to 2000 ms and lets idle_task run meanwhile. A null reply becomes an SgsException;
    /// otherwise the transfer buffer is parsed as the extended struct.
    /// </summary>
    internal BaseProtocol.IntensityReadDataExtendedWithoutCapsule ReadIntensityExtendedWithoutCapsule(BaseProtocol.ChannelType channel, IdleTaskHandler idle_task = null)
    {
      var cmd = new BaseProtocol.Command(Protocol.ReadIntensity)
      {
        ByteValue = (byte)channel
      };

      BaseProtocol.Response r = WriteCommand(cmd, 2000, idle_task);
      if (r == null)
        throw new SgsException(Catalog.GetString("Cannot read intensity."), this);

      return (BaseProtocol.IntensityReadDataExtendedWithoutCapsule)BaseProtocol.TransferStruct.FromBuffer(r.TransferStructValue, typeof(BaseProtocol.IntensityReadDataExtendedWithoutCapsule));
    }

    /// <summary>
    /// Unlike the ApoIdent family, every source except the capsule is marked supported and gets a
    /// reading object before the first ReadTemperatures.
    /// </summary>
    private void InitHeatersFinderX()
    {
      Temperatures = new Benchtop.TemperatureControl.DeviceTemperatures()
      {
        SupportsFinder = true,
        SupportsCapsule = false,
        SupportsDetector = true,
        SupportsScanEngine = true,
        SupportsEnvironment = true,

        Detector = new Benchtop.TemperatureControl.DetectorTemperature(2, TEMPERATURE_INTERVAL_SEC),
        Finder = new Benchtop.TemperatureControl.Temperature(2, TEMPERATURE_INTERVAL_SEC),
        ScanEngine = new Benchtop.TemperatureControl.Temperature(2, TEMPERATURE_INTERVAL_SEC),
        Environment = new Benchtop.TemperatureControl.EnvironmentQuery(2, TEMPERATURE_INTERVAL_SEC)
      };

      ReadTemperatures();
    }

    /// <summary>
    /// Extends the ApoIdent periphery setup with position detection and light source voltages, in
    /// that order around the finder reset.
    /// </summary>
    private void InitPeripheryFinderX()
    {
      var pinfo = ReadPeripheralInfo();
      if (pinfo != null)
      {
        is_finder = true;
        PositionDetection = ReadSamplePositionDetection();
        FinderVersion = new Benchtop.FinderSetup.FinderVersion(pinfo.Value.VersionBytes);
        SetFinderPosition(0);
        ReadLightSourceVoltages();
      }
      else
        is_finder = false;
    }

    /// <summary>
    /// The finder light source is switched off and maintenance mode is entered with the key before
    /// the write. If the write fails, the SgsException leaves the light off. On success the state
    /// is re-read, which only queries the device for FinderX.
    /// </summary>
    public override void SetLightSourceConfig(byte[] key, Benchtop.LightSourceControl.LightSourceConfig config)
    {
      CheckForExistingPeriphery();
      SetFinderLightSource(false);

      BaseProtocol.LightSourceConfigWriteData wdata = new BaseProtocol.LightSourceConfigWriteData()
      {
        LampActSelection = config.LampSelection,
        LampSetVoltage = config.SetLampVoltage_mV
      };

      BaseProtocol.Command cmd = new BaseProtocol.Command(Protocol.WriteLightSourceConfig)
      {
        TransferStructValue = BaseProtocol.TransferStruct.GetBytes(wdata)
      };

      SetMaintenanceMode(key);

      if (WriteCommand(cmd, current_config.TimeoutMs) == null)
        throw new SgsException(Catalog.GetString("Cannot set light source config."), this);

      ReadLightSourceState();
    }

    /// <summary>
    /// Parses PayloadData, not TransferStructValue as ReadIntensityExtendedWithoutCapsule does, and
    /// maps the lamp fields into CurrentLightSourceState.
    /// </summary>
    private void ReadLightSourceStateFinderX()
    {
      CheckForExistingPeriphery();

      BaseProtocol.Command cmd = new BaseProtocol.Command(Protocol.ReadLightSourceState);
      BaseProtocol.Response r = WriteCommand(cmd, current_config.TimeoutMs);
      if (r == null)
        throw new SgsException(Catalog.GetString("Cannot read light source state."), this);

      BaseProtocol.LightSourceStateReadData ldata = (BaseProtocol.LightSourceStateReadData)BaseProtocol.TransferStruct.FromBuffer(r.PayloadData, typeof(BaseProtocol.LightSourceStateReadData));
      CurrentLightSourceState = new Benchtop.LightSourceControl.LightSourceQuery()
      {
        LampSelection = ldata.LampActSelection,
        State = ldata.State,
        SetLampVoltage_mV = ldata.LampSetVoltage,
        ActLampVoltage_mV = ldata.LampActVoltage,
        ActLampCurrent_mA = ldata.LampCurrent
      };
    }


    #endregion


    public override void SetFinderFanSpeed(bool on)
    {
    }

    /// <summary>
    /// Called from Open after InitPeriphery; unlisted device types throw.
    /// </summary>
    public override void InitHeaters()
    {
      switch (info.DeviceType)
      {
        case DeviceType.Sgs1900: 
        case DeviceType.ApoIdent: 
        case DeviceType.ApoIdent2X:
          InitHeatersApoIdent();
          break;

        case DeviceType.FinderX: 
          InitHeatersFinderX();
          break;

        default:
          throw new ArgumentOutOfRangeException();
      }
    }
    /// <summary>
    /// Called from Open only when the device is not Unprogrammed; unlisted device types throw.
    /// </summary>
    protected override void InitPeriphery()
    {
      switch (info.DeviceType)
      {
        case DeviceType.Sgs1900: 
        case DeviceType.ApoIdent: 
        case DeviceType.ApoIdent2X:
          InitPeripheryApoIdent();
          break;

        case DeviceType.FinderX:
          InitPeripheryFinderX();
          break;

        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Other device types get no query, so CurrentLightSourceState keeps its previous value.
    /// </summary>
    public override void ReadLightSourceState()
    {
      if (info.DeviceType == DeviceType.FinderX)
        ReadLightSourceStateFinderX();
    }

    public override void ResetLightSourceStats()
    {
    }

    /// <summary>
    /// Uses the same update path as a FinderX spectrum read. For the ApoIdent family
    /// AddDeviceDatasExtended returns early, but ReadDetectorState still runs.
    /// </summary>
    public override void ReadFinderDataExtended()
    {
      CheckForExistingPeriphery();

      BaseProtocol.Command cmd = new BaseProtocol.Command(Protocol.ReadFinderStatus);

      BaseProtocol.Response r = WriteCommand(cmd, current_config.TimeoutMs);
      if (r == null)
        throw new SgsException(Catalog.GetString("Cannot read Finder status data."), this);

      BaseProtocol.FinderReadDataStatusWithoutCapsule read_status = (BaseProtocol.FinderReadDataStatusWithoutCapsule)BaseProtocol.TransferStruct.FromBuffer(r.PayloadData, typeof(BaseProtocol.FinderReadDataStatusWithoutCapsule));
      AddDeviceDatasExtended(read_status);
      ReadDetectorState();
    }

  }
}
