/*
 * Runs a benchtop probe through a fixed sequence: Init measures a master white and a master dark
 * once, and AcquireFixTwoGlassReferences measures black, oxide and white references before and
 * after each sample taken by Acquire. The dark reference for later runs is not measured again;
 * CalculateDarkSpectrum derives it from the master dark, the black reference and AddData[2] of the
 * white. Device config, finder position and FinderStatus are shared device state. Every
 * acquisition path restores them on exit: the previous average, position 4 after failures, and
 * Idle status. Events report progress, light-source waiting, status changes and calibration
 * outcome to the caller.
 */
using System;
using System.Threading;
using System.IO;
using Obrinex.Unix;
using Obrinex.Spectroscopy;
using Obrinex.SGS.Common;
using Obrinex.Extensions;
using Obrinex.Spectroscopy.Processing;
using Obrinex.Spectroscopy.ReferenceChecks;
using Obrinex.Spectroscopy.IO;
using Obrinex.SGS.Benchtop.LightSourceControl;
using Obrinex.SGS.SerialInterface;

namespace Obrinex.SGS.Benchtop
{
	public class StabilizedFinderX : IDisposable
	{
		/// <summary>
		/// These three flags are volatile because they may be read from threads other than the one
		/// calling Init and Dispose; is_initialized becomes true only at the very end of Init.
		/// </summary>
		volatile bool ignore_low_temperature;
		volatile bool disposed;
		volatile bool is_initialized;

		private string creator_name = string.Empty;

		protected IdleTaskHandler idle_task_handler;

		/// <summary>
		/// Passed to every Device.Single call; it stays true until Init finishes and is false
		/// afterwards.
		/// </summary>
		protected volatile bool auto_finder_light = true;

		/// <summary>
		/// dark_master is assigned only in Init and is cloned by CalculateDarkSpectrum, so
		/// pre-sampling references need Init to have run first.
		/// </summary>
		private Spectrum dark_master;
		private Spectrum white_master;

		/// <summary>
		/// di0 and sigma0 are the mean and sigma of the master dark's raw intensity. add_data_di0
		/// is the master white's AddData[2] scaled by 0.0001, the baseline that
		/// CalculateDarkSpectrum subtracts.
		/// </summary>
		private double di0;
		private double sigma0;
		private double add_data_di0;

		private const int DEFAULT_FLUID_POSITION = 5;

		#region delegates

		public delegate void BeforeSaveSpectrumHandler(Spectrum spectrum);
		public delegate void ExternalCalibrationFinishedHandler(bool success);
		public delegate void ExternalCalibrationStartedHandler();
		public delegate void WaitForLightSourceHandler(TimeSpan remaining);
		public delegate void ExternalRecalibrationFailedHandler();
		public delegate void ShowInfoMessageHandler(string msg);
		public delegate void FinderStatusChangedHandler(IDevice dev, FinderStatus status);

		public event BeforeSaveSpectrumHandler BeforeSaveSpectrum;
		public event ShowInfoMessageHandler ShowInfoMessage;
		public event WaitForLightSourceHandler OnWaitForLightSource;
		public event FinderStatusChangedHandler FinderStatusChanged;
		public event ExternalCalibrationStartedHandler ExternalCalibrationStarted;
		public event ExternalCalibrationFinishedHandler ExternalCalibrationFinished;
		public event ExternalRecalibrationFailedHandler ExternalCalibrationFailed;

		#endregion

		/// <summary>
		/// Upper bound for each of the two WaitForLightSource calls in Init (five minutes by
		/// default).
		/// </summary>
		public TimeSpan LightSourceWaitSpan { get; set; } = new TimeSpan(0, 5, 0);


		#region exceptions

		public class LowTemperatureException : Exception
		{
			public LowTemperatureException(string msg)
			: base(msg)
			{ }
		}

		public class ReferencingTimeoutException : Exception
		{
			public ReferencingTimeoutException() { }

			public ReferencingTimeoutException(string msg) : base(msg)
			{ }

			public ReferencingTimeoutException(string msg, Exception inner) : base(msg, inner)
			{ }
		}

		#endregion
				
		#region properties

		public ProbeType ProbeType { get; set; }

		public Finder Finder { get; protected set; }

		public ReferenceBlockProcessor SpectrumProcessor { get; set; }

		public ReferenceBlockProcessor ProcessorForCorrection { get; set; }
				
		public ReferenceChecks ReferenceChecks { get; set; }

		public IDevice Device { private set; get; }

		public FinderStatus FinderStatus { private set; get; }

		public bool AutoSaveReferences { get; set; }
		
		public string AutoSaveDirectory { get; set; }
		
		public ushort ReferencingAverage { get; set; }

		public DateTime ReferencingTime { get; set; }

		public DarkIntensity DarkIntensity { private set; get; }

		/// <summary>
		/// AutonomousMode, AutonomousTargetTemperature and ReferencingMaxDuration are get-only and
		/// fixed by the constructor (true, 15 and 90 seconds).
		/// </summary>
		public bool AutonomousMode { get; }
		
		public double AutonomousTargetTemperature { get; } = double.NaN;

		public TimeSpan ReferencingMaxDuration { get; }

		/// <summary>
		/// Write-only; the handler is passed to every position change and acquisition and is called
		/// while waiting for the light source.
		/// </summary>
		public IdleTaskHandler IdleTaskHandler { set => idle_task_handler = value; }

		public bool IgnoreLowTemperature
		{
			get { return ignore_low_temperature; }
			set { ignore_low_temperature = value; }
		}

		public Spectrum DarkSpectrum { private set; get; }

		/// <summary>
		/// Past values come from the pre-sampling run and Future values from the run after the
		/// sample; ResetReferences clears all six.
		/// </summary>
		public Spectrum BlackSpectrumPast { protected set; get; }

		public Spectrum BlackSpectrumFuture { protected set; get; }

		public Spectrum WhiteSpectrumPast { protected set; get; }

		public Spectrum WhiteSpectrumFuture { protected set; get; }

		public Spectrum OxideSpectrumPast { protected set; get; }

		public Spectrum OxideSpectrumFuture { protected set; get; }

		public Spectrum CurrentSampleSpectrum { protected set; get; }

		#endregion

		public StabilizedFinderX(IDevice dev, ReferenceWheelVersion wheel_version, string creator_name)
		{
			Device = dev;
			this.creator_name = creator_name ?? string.Empty;
			ProbeType = ProbeType.FinderXStandard;
			// Both processors get the same wheel version. ReferenceChecks works on
			// ProcessorForCorrection, and a failed check clears the stored Past/Future references.
			SpectrumProcessor = new ReferenceBlockProcessor(creator_name);
			ProcessorForCorrection = new ReferenceBlockProcessor(creator_name);

			SpectrumProcessor.ReferenceWheelVersion = wheel_version;
			ProcessorForCorrection.ReferenceWheelVersion = wheel_version;
			
			ReferenceChecks = new ReferenceChecks(ProcessorForCorrection);
			ReferenceChecks.FailureMethod += ResetReferences;

			AutonomousMode = true;

			AutonomousTargetTemperature = 15;

			ReferencingMaxDuration = new TimeSpan(0, 1, 30);

			// catch recalibration failed -> go into measurement mode
			ExternalCalibrationFailed += delegate { Device.SetFinderPosition(4, idle_task_handler); };
		}

		public void Init()
		{
			// check if it is a Finder X
			if((Device.Info.VendorId != 0x3111) || (Device.Info.ProductId != 0x2f))
			{
				throw new NotSupportedException(Catalog.GetString("The device does not support active temperature control."));
			}

			// Light-source sequence: park at 4, switch the lamp on and wait, then take the white
			// master at position 1 with the device's current average.
			Device.ReadStatus();
			
			Device.SetFinderPosition(4, idle_task_handler);
			Device.SetFinderLightSource(true);
			WaitForLightSource(this.LightSourceWaitSpan);

			Device.SetFinderPosition(1, idle_task_handler);
			white_master = Device.Single(idle_task_handler);

			// The dark master and the remaining steps use ReferencingAverage, so it must be set
			// before Init; the previous average is written back afterwards.
			ushort prev_average = Device.CurrentConfig.Average;
			Device.CurrentConfig.Average = ReferencingAverage;
			Device.WriteConfig();

			Device.SetFinderLightSource(false);			
			// The lamp is off for this capture and the 500 ms pause comes before it. The lamp is
			// switched back on right after.
			System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(500));
			dark_master = Device.Single(idle_task_handler);
			Device.SetFinderLightSource(true);

			Device.SetFinderPosition(4, idle_task_handler);
			dark_master.SpectrumType = SpectrumType.InternalDark;
			// The name ends with "master", so SaveReferenceSpectrum picks the master file name for
			// this internal dark.
			SaveReferenceSpectrum(dark_master, SpectrumType.InternalDark, false, "intdarkmaster");
			
			di0 = dark_master.RawIntensity.YMean();
			sigma0 = dark_master.RawIntensity.YSigma();
			
			// Baseline for CalculateDarkSpectrum. With AddData[2] = 2000 here, add_data_di0 = 0.2.
			add_data_di0 = white_master.AddData[2] * 0.0001;
			
			white_master.DarkIntensity = new DarkIntensity(di0, sigma0);
			white_master.SpectrumType = SpectrumType.FixTwoGlassWhite;
			SaveReferenceSpectrum(white_master, SpectrumType.FixTwoGlassWhite, false, "intwhitemaster");

			Device.CurrentConfig.Average = prev_average;
			Device.WriteConfig();
			
			// The lamp was switched off and on for the dark master, so the code waits for it to
			// stabilize again before marking the device initialized.
			this.WaitForLightSource(this.LightSourceWaitSpan);
			
			auto_finder_light = false;
			is_initialized = true;
		}

		public void WaitForLightSource(TimeSpan max_timespan)
		{
			// Only the On state (lit but not yet stabilized) is waited for; any other state
			// returns at once.
			Device.ReadLightSourceState();
			
			if(Device.CurrentLightSourceState.State != LightSourceState.On)
			{
				return;
			}

			DateTime start_timestamp = DateTime.Now;
			
			// Polls about once per second (five 200 ms sleeps, each followed by the idle handler)
			// and reports the remaining time. When max_timespan runs out it returns without an
			// error.
			while((DateTime.Now - start_timestamp) < max_timespan)
			{
				Device.ReadLightSourceState();

				if(Device.CurrentLightSourceState.State == LightSourceState.OnAndStabilized)
				{
					break;
				}

				OnWaitForLightSource?.Invoke(start_timestamp + max_timespan - DateTime.Now);

				for(var i = 0; i < 5; i++)
				{
					Thread.Sleep(200);
					idle_task_handler?.Invoke();
				}
			}
		}

		public void Deinit()
		{
			Console.WriteLine("Deinit()");

			try
			{
				// Parks the finder at position 4; errors are swallowed so that Dispose always
				// completes.
				Device.SetFinderPosition(4, idle_task_handler);
			}
			catch{}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Standard dispose pattern: Deinit runs only on an explicit Dispose, and the disposed flag
		/// makes repeated calls do nothing.
		/// </summary>
		public virtual void Dispose(bool disposing)
		{
			if(disposed)
				return;

			if(disposing)
			{
				Deinit();

				Console.WriteLine("Object disposed.");
			}

			disposed = true;
		}
		
		#region API for low-level spectrum acquisition

		/**
		 * Acquire sample spectrum.
		 *
		 * The device must have been initialized with Init() before.
		 * The acquired spectrum is passed to the correction processor.
		 */
		public void Acquire(bool fluid)
		{			
			if(!is_initialized)
			{
				throw new Exception(Catalog.GetString("Cannot acquire spectrum with uninitialized device. Call Init() first."));
			}

			try
			{
				SetFinderStatus(FinderStatus.AcquireSample);

				// Fluid samples are a single capture at position 5. Solids are a triplet line scan
				// at position 10 using the current average.
				if(fluid)
				{
					Device.SetFinderPosition(DEFAULT_FLUID_POSITION, idle_task_handler);
					CurrentSampleSpectrum = Device.Single(auto_finder_light, idle_task_handler);
				}
				else
				{
					Device.SetFinderPosition(10, idle_task_handler);
					CurrentSampleSpectrum = Device.SingleLineScan(
						Device.CurrentConfig.Average, 
						Spectrometer.TriggerType.TripletScanCustom, 
						auto_finder_light, 
						idle_task_handler
					);
				}

				CurrentSampleSpectrum.ProbeType = ProbeType;
				
				// Hands the raw sample to the correction processor, which already holds the
				// references from the last referencing run.
				ProcessorForCorrection.SetSampleRawspectrumData(CurrentSampleSpectrum);
			}
			catch
			{
				// On any failure the sample is dropped, the finder returns to position 4 and
				// status goes to Idle before rethrowing.
				CurrentSampleSpectrum = null;
				Device.SetFinderPosition(4, idle_task_handler);
				SetFinderStatus(FinderStatus.Idle);

				throw;
			}
		}

		/**
		 * Acquire white and black reference spectra
		 *
		 * This method must be used in a special order:
		 *
		 * 1.) On a new batch of samples or after a sufficient period of inactivity,
		 *     acquire the references with the pre_sampling_references=true parameter.
		 *     Because the current sample has no influence on the mirror temperature in this situations
		 *     these spectra can be processed immediately. This functionality should be used for good reference measurements.
		 *
		 * 2.) Acquire a sample
		 *
		 * 3.) Acquire references again with pre_sampling_references=false.
		 *     To compensate for temperature effects it is recommended that both
		 *     mirror references are measured in a very short time interval (<1 second).
		 *     For this reason these references are stored internally before processing. To make processing
		 *     possible with the measured and stored references, the sample spectrum has to be loaded again:
		 *
		 *     sample.SetProcessorRawspectrumData(processor_reflectance_transmission);
		 *
		 * This method throws a ReferencingTimeoutException in case the procedure is not completed within ReferencingMaxDuration.
		 */
		public void AcquireFixTwoGlassReferences(bool pre_sampling_references)
		{
			bool success = false;
			DateTime start_time = DateTime.Now;

			if(Device == null)
			{
				throw new Exception(Catalog.GetString("No device found"));
			}

			// The start time is taken before this event, so the 90 s limit also counts time spent
			// in its handlers.
			ExternalCalibrationStarted?.Invoke();

			ushort prev_average = Device.CurrentConfig.Average;

			try
			{
				Device.CurrentConfig.Average = ReferencingAverage;
				Device.WriteConfig();

				Spectrum black = null;
				Spectrum white = null;
				Spectrum oxide = null;

				// Before sampling, the order is black, oxide, white, and the dark is computed
				// fresh from this black and white.
				if(pre_sampling_references)
				{
					black = AcquireReferenceSpectrum(SpectrumType.FixTwoGlassBlackMeasurement);
					oxide = AcquireReferenceSpectrum(SpectrumType.FixTwoGlassOxide);
					white = AcquireReferenceSpectrum(SpectrumType.FixTwoGlassWhite);
									
					DarkSpectrum = CalculateDarkSpectrum(black, white);
					
					ProcessorForCorrection.DarkReference = DarkSpectrum;
					ProcessorForCorrection.FixTwoGlassBlackReference = black;
					ProcessorForCorrection.FixTwoGlassOxideReference = oxide;
					ProcessorForCorrection.FixTwoGlassWhiteReference = white;

					// The references are read back from the processor, so the Past/Future
					// properties, checks and saves use what the processor holds after assignment.
					black = ProcessorForCorrection.FixTwoGlassBlackReference;
					white = ProcessorForCorrection.FixTwoGlassWhiteReference;
					oxide = ProcessorForCorrection.FixTwoGlassOxideReference;

					BlackSpectrumPast = black;
					WhiteSpectrumPast = white;
					OxideSpectrumPast = oxide;
				}
				else
				{
					// After sampling, the order is reversed (white, oxide, black) and the existing
					// DarkSpectrum is reused.
					if(DarkSpectrum == null)
					{
						throw new Exception(Catalog.GetString("Cannot acquire reference spectrum without previously sampling dark reference"));
					}

					white = AcquireReferenceSpectrum(SpectrumType.FixTwoGlassWhite);
					oxide = AcquireReferenceSpectrum(SpectrumType.FixTwoGlassOxide);
					black = AcquireReferenceSpectrum(SpectrumType.FixTwoGlassBlackMeasurement);

					ProcessorForCorrection.FixTwoGlassBlackReference = black;
					ProcessorForCorrection.FixTwoGlassOxideReference = oxide;
					ProcessorForCorrection.FixTwoGlassWhiteReference = white;

					black = ProcessorForCorrection.FixTwoGlassBlackReference;
					white = ProcessorForCorrection.FixTwoGlassWhiteReference;
					oxide = ProcessorForCorrection.FixTwoGlassOxideReference;

					BlackSpectrumFuture = black;
					WhiteSpectrumFuture = white;
					OxideSpectrumFuture = oxide;					
				}

				// check references
				ReferenceChecks.CheckBlackReference(black, true);
				SaveReferenceSpectrum(black, SpectrumType.FixTwoGlassBlackMeasurement);

				ReferenceChecks.CheckWhiteReference(white, true);
				SaveReferenceSpectrum(white, SpectrumType.FixTwoGlassWhite);				
				SaveReferenceSpectrum(oxide, SpectrumType.FixTwoGlassOxide);

				// The time limit is checked only after all captures, checks and saves, measured
				// from the method start. On timeout the references are cleared and nothing is kept
				// as valid.
				if(DateTime.Now - start_time > ReferencingMaxDuration)
				{
					ResetReferences();
					throw new ReferencingTimeoutException(Catalog.GetString("The reference procedure must be finished a short time period (max. 3 Minutes) after acquisition of the first spectrum. This condition was not fulfilled. Please repeat measurement."));
				}

				ReferencingTime = DateTime.Now;

				success = true;
			}
			catch(Exception)
			{
				// Through the handler added in the constructor this moves the finder to position
				// 4. The references are then cleared before rethrowing.
				ExternalCalibrationFailed?.Invoke();

				ResetReferences();

				success = false;
				throw;
			}
			finally
			{
				// Runs on success and failure: restores the average, sets Idle and reports the
				// outcome.
				Device.CurrentConfig.Average = prev_average;
				Device.WriteConfig();
				SetFinderStatus(FinderStatus.Idle);
				ExternalCalibrationFinished?.Invoke(success);
			}
		}

		private void ResetReferences()
		{
			this.BlackSpectrumPast = null;
			this.BlackSpectrumFuture = null;
			this.WhiteSpectrumPast = null;
			this.WhiteSpectrumFuture = null;
			this.OxideSpectrumPast = null;
			this.OxideSpectrumFuture = null;
		}
		
		private Spectrum AcquireReferenceSpectrum(SpectrumType spectrum_type)
		{
			int position;
			FinderStatus new_status;

			// Maps each reference type to its wheel position and status: white 1, oxide 2, black
			// 3. Any other type throws before the device is touched.
			switch(spectrum_type)
			{
				case SpectrumType.FixTwoGlassOxide:
					position = 2;
					new_status = FinderStatus.Recalibration;
					break;

				case SpectrumType.FixTwoGlassBlackMeasurement:
					position = 3;
					new_status = FinderStatus.AcquireBlackReference;
					break;

				case SpectrumType.FixTwoGlassWhite:
					position = 1;
					new_status = FinderStatus.AcquireWhiteReference;
					break;
					
				default:
					throw new Exception(string.Format(Catalog.GetString("Invalid spectrum type for acquiring reference spectrum: {0}"), spectrum_type));
			}

			SetFinderStatus(new_status);

			Device.SetFinderPosition(position, idle_task_handler);
			var spectrum = Device.Single(auto_finder_light, idle_task_handler);

			spectrum.ProbeType = ProbeType;
			spectrum.SpectrumType = spectrum_type;

			return spectrum;
		}

		/**
		 * Calculate dark reference spectrum
		 */
		public Spectrum CalculateDarkSpectrum(Spectrum black, Spectrum white)
		{
			double di;
			DataSet raw_diff;
			Spectrum dark_spectrum;
			
			// Shifts the master dark level by the change in white AddData[2]. With di0 = 1000,
			// add_data_di0 = 0.2 and AddData[2] = 2500 now: di = 0.25 − 0.2 + 1000 = 1000.05.
			di = white.AddData[2] * 0.0001 - add_data_di0 + di0;
			
			// Keeps the part of the black raw intensity that Filter(3, 51) removes, then shifts it
			// to zero mean so it adds shape but no offset.
			raw_diff = black.RawIntensity - black.RawIntensity.Filter(3, 51);
			raw_diff -= raw_diff.YMean();
						
			// The clone supplies the master's axis and metadata. Its intensity is replaced by the
			// constant di plus the zero-mean black residual.
			dark_spectrum = dark_master.Clone();
			
			dark_spectrum.RawIntensity *= 0;
			dark_spectrum.RawIntensity += di;
			dark_spectrum.RawIntensity += raw_diff;

			return dark_spectrum;
		}

		// save supporting spectra, which are not directly related to a measured sample
		public void SaveReferenceSpectrum(Spectrum spectrum, SpectrumType spectrum_type, bool error = false, string name = "")
		{
			// The label suffix is appended on every call, so saving the same spectrum twice
			// appends it twice. Types not listed in the switch keep an empty file name and
			// directory.
			spectrum.SpectrumType = spectrum_type;

			string filename = string.Empty;
			string spectrum_dir = string.Empty;
			bool invoke_save_spectrum = true;

			switch(spectrum_type)
			{
				case SpectrumType.FixTwoGlassBlackMeasurement:
					filename = SpectrumFileNames.GetFix2GlassBlack(spectrum);
					spectrum.Label += " " + Catalog.GetString("Black reference");
					spectrum_dir = "Fix2Glass Black Reference";
					break;

				case SpectrumType.FixTwoGlassWhite:
					filename = SpectrumFileNames.GetFix2GlassWhite(spectrum);
					spectrum.Label += " " + Catalog.GetString("White reference");
					spectrum_dir = "Fix2Glass White Reference";
					break;

				case SpectrumType.FixTwoGlassOxide:
					filename = SpectrumFileNames.GetFix2GlassWhite(spectrum);
					spectrum.Label += " " + Catalog.GetString("Oxide");
					spectrum_dir = "Fix2Glass Oxide";
					break;
					
				case SpectrumType.InternalDark:
					filename = SpectrumFileNames.GetInternalDark(spectrum);

					if(name.EndsWith("master", StringComparison.InvariantCulture))
					{
						filename = SpectrumFileNames.GetInternalDarkMaster(spectrum);
					}

					spectrum.Label += " " + Catalog.GetString("Dark");
					spectrum_dir = "Dark";
					break;

				case SpectrumType.ExternalFluidWhite:
					filename = SpectrumFileNames.GetExternalTransflectance(spectrum);
					spectrum.Label += " " + Catalog.GetString("Transflectance insert");
					spectrum_dir = "Transflectance Insert";
					break;

				case SpectrumType.SolidSpecimen:
					filename = SpectrumFileNames.GetSample(spectrum);
					spectrum.Label += " " + Catalog.GetString("Sample (solids)");
					spectrum_dir = "Sample";
					break;
				
				case SpectrumType.FluidSpecimen:
					filename = SpectrumFileNames.GetSample(spectrum);
					spectrum.Label += " " + Catalog.GetString("Sample (liquids)");
					spectrum_dir = "Sample";
					break;

				// Reference sets do not raise BeforeSaveSpectrum and use the caller's name plus
				// ".csv" as the file name.
				case SpectrumType.ReferenceSet:
					invoke_save_spectrum = false;
					filename = name;
					spectrum_dir = "ReferenceSet";
					filename += ".csv";
					break;

				case SpectrumType.ProcessedSolidSpecimen:
					filename = SpectrumFileNames.GetSample(spectrum);
					spectrum_dir = "Processed";
					break;

				case SpectrumType.ProcessedFluidSpecimen:
					filename = SpectrumFileNames.GetSample(spectrum);
					spectrum_dir = "Processed";
					break;
			}

			// error only redirects the subdirectory to "Error"; the file name and label follow the
			// type as usual.
			if(error)
			{
				spectrum_dir = "Error";
			}

			if(invoke_save_spectrum)
			{
				BeforeSaveSpectrum?.Invoke(spectrum);
			}

			try
			{
				// Creator is set even when auto-save is off. Only IOException is turned into an
				// info message; any other exception reaches the caller.
				spectrum.Creator = creator_name;
								
				// save only if automatic saving is enabled
				if(AutoSaveReferences == true)
				{
					String target_dir = Path.Combine(AutoSaveDirectory, spectrum_dir);
					Directory.CreateDirectory(target_dir);
					String path = Path.Combine(target_dir, filename);

					CSV.Write(spectrum, path);

					spectrum.FileInfo = new FileInfo(path);
				}
			}
			catch(IOException)
			{
				ShowInfoMessage?.Invoke(Catalog.GetString("Failed to save reference spectrum automatically. There might be a problem with a network resource."));				
			}
		}
		
		public void SetFinderStatus(FinderStatus status)
		{
			// The property is stored before the event is raised, so handlers see the new status
			// through FinderStatus.
			FinderStatus = status;
			FinderStatusChanged?.Invoke(Device, status);
		}
		
		#endregion
	}
}
