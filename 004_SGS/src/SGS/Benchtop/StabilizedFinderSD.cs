using System;
using System.Linq;
using System.Text;
using System.Threading;

using Obrinex.SGS.Common;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Processing;
using Obrinex.Unix;

namespace Obrinex.SGS.Benchtop
{
  /// <summary>
  /// Init must succeed before Acquire or any Recalibrate call. Each of them moves the reference
  /// wheel back to idle (4) after the base call returns.
  /// </summary>
  public class StabilizedFinderSD : Finder, IDisposable
  {
    #region Init exception

    public class LowTemperatureException : Exception
    {
      public LowTemperatureException(string msg) : base(msg)
      {
      }
    }

    #endregion



    #region Events
    
    public event WaitForLightSourceHandler OnWaitForLightSource;

    public delegate void WaitForLightSourceHandler(TimeSpan remaining);

    #endregion



    #region Properties

    public TimeSpan LightSourceWaitSpan
    {
      get;
      set;
    } = new TimeSpan(0, 5, 0);


    public bool IgnoreLowTemperature
    {
      get
      {
        return ignore_low_temperature;
      }

      set
      {
        ignore_low_temperature = value;
      }
    }


    public bool AutonomousMode
    {
      get;
    }


    public double AutonomousTargetTemperature
    {
      get;
    } = double.NaN;

    #endregion



    #region Private data

    private volatile bool is_initialized;
    private volatile bool ignore_low_temperature;

    private volatile bool disposed;

    private Spectrum white_master; // calibration white
    private Spectrum dark_master;  // calibration dark

    private double di0;
    private double sigma0;
    private double add_data_di0;

    #endregion

    public StabilizedFinderSD(IDevice dev, ReferenceWheelVersion wheel_version, ExternalWhiteReferenceType reference_type, string creator_name)
                     : base(dev, wheel_version, reference_type, creator_name)
    {
      // Only the target temperature is kept. Init reads it again from the device.
      Device.ReadTemperatureControlInfo(out _, out _, out var target_temperature);

      AutonomousMode = true;
      AutonomousTargetTemperature = target_temperature;

      ExternalCalibrationFailed += 
      () =>
      {
        // ensure that the device does not get heated up by extended warmup of the finder light source
        Device.SetFinderPosition(4, idle_task_handler, false); // 4 -- idle
      };
    }

    #region Destructor

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // The flag makes Deinit run at most once, however often Dispose is called.
      if (!this.disposed)
      {
        if (disposing)
        {
          Deinit();

          Console.WriteLine("Object disposed.");
        }

        this.disposed = true;
      }
    }

    #endregion



    #region Public methods

    public void Warmup()
    {
    }


    public void Init()
    {
      // get temperature control parameters from device
      Device.ReadTemperatureControlInfo(out byte temperature_control_present, out _, out var target_temperature);

      // if the device does not have any temperature control return immediately
      if (temperature_control_present == 0x00)
        throw new NotSupportedException(Catalog.GetString("The device does not support active temperature control."));


      // check device temperature against required target temperature
      var current_temp = Device.ReadStatus();

      // Throws before any wheel or lamp command, unless IgnoreLowTemperature is set.
      if (current_temp < target_temperature && !ignore_low_temperature)
      {
        throw new LowTemperatureException(string.Format(Catalog.GetString("Current device temperature ({0}°C) is below the target temperature ({1}°C)."), current_temp, target_temperature));
      }

      // deactivate light that could come from the referencing wheel
      Device.SetFinderPosition(4, idle_task_handler, false); // 4 -- idle

      // turn on finder white light
      Device.SetFinderLightSource(true, null);
      // This wait always lasts the full span. Nothing here ends it early.
      WaitForLightSource(LightSourceWaitSpan);

      // move reference wheel to measurement position
      Device.SetFinderPosition(1, idle_task_handler, false); // 1 -- measure

      // create normalized onboard white spectrum
      white_master = Device.Single(idle_task_handler);

      // temporarily change averaging
      var average_backup = Device.CurrentConfig.Average;
      // The averaging change comes after white_master, so white_master uses the previous averaging
      // and dark_master uses ExternalReferenceAveraging.
      Device.CurrentConfig.Average = ExternalReferenceAveraging;
      Device.WriteConfig();

      // turn the sample light source off, acquire dark
      Device.SetFinderLightSource(false, null);
      // dark_master is taken 2 s after the lamp goes off. Keep the pause between switching and
      // acquiring.
      Thread.Sleep(2000);

      // create normalized onboard dark spectrum
      dark_master = Device.Single(idle_task_handler);

      // turn the sample light source on
      Device.SetFinderLightSource(true, null);

      // move reference wheel back into idle position
      Device.SetFinderPosition(4, idle_task_handler, false); // 4 -- idle

      // cut away influence of the internal reference spotlights
      var idx = dark_master.RawIntensity.Find('x', '<', 1450);
      // Trim before computing di0 and sigma0 below, so both cover only points with x < 1450.
      dark_master.RawIntensity = dark_master.RawIntensity[idx];
      dark_master.SpectrumType = SpectrumType.InternalDark;
      SaveReferenceSpectrum(dark_master, SpectrumType.InternalDark, false, "intdarkmaster");

      // calc normalized dark
      di0     = dark_master.RawIntensity.YMean();
      sigma0  = dark_master.RawIntensity.YSigma();

      // read dark info from white_master's AddData[2] to normalize new measurements
      add_data_di0 = white_master.AddData[2] * 0.0001;

      // apply normalized dark to white_master
      white_master.DarkIntensity = new DarkIntensity(di0, sigma0);

      // save master spectrum
      white_master.SpectrumType = SpectrumType.InternalWhite;
      SaveReferenceSpectrum(white_master, SpectrumType.InternalWhite, false, "intwhitemaster");

      // restore averaging
      Device.CurrentConfig.Average = average_backup;
      Device.WriteConfig();

      WaitForLightSource(LightSourceWaitSpan);

      // After Init, internal reference acquisitions pass false to Device.Single.
      auto_finder_light = false;

      // Set last, so an exception anywhere in Init leaves Acquire and Recalibrate refusing calls.
      is_initialized = true;
    }


    /// <summary>
    /// Sleeps 5 × 200 ms per pass, so remaining time is reported about once a second: about 300
    /// reports for 5 minutes.
    /// </summary>
    private void WaitForLightSource(TimeSpan span)
    {
      var start = DateTime.Now;

      while (DateTime.Now - start < span)
      {
        OnWaitForLightSource?.Invoke((start + span) - DateTime.Now);

        // idle_task_handler every 200 ms
        for (int i = 0; i < 5; ++i)
        {
          Thread.Sleep(200);
          idle_task_handler?.Invoke();
        }
      }
    }


    public void Deinit()
    {
      Console.WriteLine("Deinit()");

      // Any exception is swallowed so that Dispose never throws from here.
      try
      {
        // stop finder_light_source
        Device.SetFinderPosition(4, idle_task_handler, false); // 4 -- idle
      }
      catch
      {
        // there are some issues with client/server connections
        // since everything's shutting down anyway we just ignore those
      }
    }


    public override void Acquire(bool fluid)
    {
      if (!is_initialized)
        throw new Exception(Catalog.GetString("Cannot acquire spectrum with uninitialized device. Call Init() first."));

      base.Acquire(fluid);

      // stop finder_light_source
      Device.SetFinderPosition(4, idle_task_handler, false); // 4 -- idle
    }


    public override void Recalibrate(bool only_wavelength_correction)
    {
      if (!is_initialized)
        throw new Exception(Catalog.GetString("Cannot acquire spectrum with uninitialized device. Call Init() first."));

      base.Recalibrate(only_wavelength_correction);

      // stop finder_light_source
      Device.SetFinderPosition(4, idle_task_handler, false); // 4 -- idle
    }


    public override void RecalibrateInternal(bool only_wavelength_correction)
    {
      if (!is_initialized)
        throw new Exception(Catalog.GetString("Cannot acquire spectrum with uninitialized device. Call Init() first."));

      base.RecalibrateInternal(only_wavelength_correction);

      // stop finder_light_source
      Device.SetFinderPosition(4, idle_task_handler, false); // 4 -- idle
    }


    public override void RecalibrateInternal(bool only_wavelength_correction, Spectrum dark_spectrum)
    {
      if (!is_initialized)
        throw new Exception(Catalog.GetString("Cannot acquire spectrum with uninitialized device. Call Init() first."));

      base.RecalibrateInternal(only_wavelength_correction, dark_spectrum);

      // stop finder_light_source
      Device.SetFinderPosition(4, idle_task_handler, false); // 4 -- idle
    }

    #endregion


    /// <summary>
    /// The internal white is measured in position 1. The internal dark is computed unless the
    /// caller passes one.
    /// </summary>
    protected override void AcquireInternalReferenceSpectra(Spectrum dark_spectrum)
    {
      SetFinderStatus(FinderStatus.AcquireInternalWhite);

      // acquire internal white in measurement position
      Device.SetFinderPosition(1, idle_task_handler, false); // 1 -- measure
      internal_white_spectrum = Device.Single(auto_finder_light, idle_task_handler);
      SaveReferenceSpectrum(internal_white_spectrum, SpectrumType.InternalWhite, false);

      if (!internal_white_spectrum.HasSystemFunctionCorrection)
      {
        internal_white_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
      }

      // configure device to use internal white as reference
      Device.CurrentConfig.ReferenceSpectrum = internal_white_spectrum;
      Device.CurrentConfig.ReferenceSpectrumType = Spectrometer.ReferenceSpectrumType.Record;


      // acquire internal dark in idle position if it is not provided externally
      if (dark_spectrum is null)
      {
        // Shifts the Init dark level by the change in scaled AddData[2]: di0 = 1000, add_data_di0
        // = 1.2 and a current 15000 (1.5) give 1000.3.
        var dark = internal_white_spectrum.AddData[2] * 0.0001 - add_data_di0 + di0;

        // Cloned from dark_master to keep its x axis and metadata. Every intensity is then
        // replaced by the constant dark value.
        internal_dark_spectrum = dark_master.Clone();
        internal_dark_spectrum.Id = "1_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss_") + Device.Info.SerialNumber;
        internal_dark_spectrum.RawIntensity *= 0;
        internal_dark_spectrum.RawIntensity += dark;
        internal_dark_spectrum.SpectrumType = SpectrumType.InternalDark;

        SaveReferenceSpectrum(internal_dark_spectrum, SpectrumType.InternalDark, false, "intdark");
      }
      else
      {
        internal_dark_spectrum = dark_spectrum.Clone();
      }

      SaveReferenceSpectrum(internal_dark_spectrum, SpectrumType.InternalDark, false);

      if (!internal_dark_spectrum.HasSystemFunctionCorrection)
      {
        internal_dark_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
      }

      // configure device to use internal dark
      Device.CurrentConfig.DarkIntensity = new DarkIntensity(internal_dark_spectrum.RawIntensity.YMean(), internal_dark_spectrum.RawIntensity.YSigma());
      Device.CurrentConfig.DarkIntensityType = Spectrometer.DarkIntensityType.Record;
    }
  }
}
