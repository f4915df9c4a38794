/*
 * Runs a spectrometer device with a light source and a movable reference wheel from one dedicated
 * thread, which loops on a state value. That thread initialises the device, watches the
 * spectrometer temperature trend until it is stable enough, and then serves acquisition requests
 * for dark, transflectance insert or sample spectra. Other threads ask for work by setting
 * AcquisitionRequest and wait with WaitForIdle. The State setter wakes the idle wait, mirrors the
 * state onto the device status and raises StateChanged. Reference spectra are kept on two
 * ReferenceBlockProcessor instances, one for holding corrected references and one for processing
 * samples. Start runs the loop once, and Stop sets Close and waits for the loop to end.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Obrinex;
using Obrinex.Unix;
using Obrinex.Common;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.IO;
using Obrinex.Spectroscopy.Processing;
using Obrinex.Spectroscopy.ReferenceChecks;
using Obrinex.SGS;
using Obrinex.SGS.Benchtop;
using Obrinex.SGS.Benchtop.LightSourceControl;
using Obrinex.SGS.Common;
using Obrinex.SGS.SerialInterface;
using Obrinex.SGS.SgsNt;


namespace Obrinex.SGS.Benchtop
{
	/// <summary>
	/// Nearly all device access happens on the loop thread. Public setters and the waiting helpers
	/// run on caller threads and share fields through lock(this) and volatile flags. lock(this) is
	/// re-entrant, so the State setter and helpers that lock again work from inside locked blocks.
	/// </summary>
	public class AsyncStabilizedFinderX
	{
		/// <summary>
		/// Builds the wrapped finder and two processors with the same wheel version. The thread
		/// object is created here but only started by Start.
		/// </summary>
		public AsyncStabilizedFinderX(IDevice dev, ReferenceWheelVersion wheel_version, ExternalWhiteReferenceType reference_type, string creator_name)
		{
			__finder    = new StabilizedFinderX(dev, wheel_version, creator_name);
			__processor_for_correction = new ReferenceBlockProcessor(creator_name);
			__processor_for_processing = new ReferenceBlockProcessor(creator_name);
			__processor_for_correction.ReferenceWheelVersion = ReferenceWheelVersion.TitaniumDioxideZenithFinderX;
			__processor_for_processing.ReferenceWheelVersion = ReferenceWheelVersion.TitaniumDioxideZenithFinderX;
			// When the WlcMaxIterationReachedBehavior limit is hit, the correction processor falls
			// back to the last valid step, while the processing processor throws. A sample that
			// cannot be corrected therefore fails in __ProcessSampleSpectrum and ends the loop
			// through its catch block.
			__processor_for_correction.MaxIterationReachedBehavior = SpectrumProcessor.WlcMaxIterationReachedBehavior.UseLastValidIterationStep;
			__processor_for_processing.MaxIterationReachedBehavior = SpectrumProcessor.WlcMaxIterationReachedBehavior.ThrowException;

			this.ProbeType = ProbeType.FinderXStandard;

			// A .NET Thread can be started only once, so calling Start a second time on the same
			// instance throws.
			do_run_device_loop = new Thread(this.__DoRunDeviceLoop);
		}



		/// <summary>
		/// Raised from inside the State setter while lock(this) is held, on whichever thread
		/// changed the state.
		/// </summary>
		public event StateChangedHandler         StateChanged;
		/// <summary>
		/// Receives a copy of the snapshot built by UpdateStatus, so handlers may keep it.
		/// </summary>
		public event TemperaturesChangedHandler  TemperatureChanged;
		/// <summary>
		/// Both temperature status events are raised only from __WarmupOrIdle, and only when the
		/// temperature is found not stable.
		/// </summary>
		public event TemperatureStatusChangedHandler  SgsGradientChanged;
		public event TemperatureStatusChangedHandler  SgsTemperatureChanged;

		/// <summary>
		/// Raised first in __AcquireSample, before any device movement, so a handler can still
		/// switch State to Close and abort the sample.
		/// </summary>
		public event StartSpecimenAcquisitionHandler  StartSampleAcquisition;

		public event NewProcessedSpecimenSpectrumHandler NewProcessedSpectrum;
		/// <summary>
		/// The three corrected-spectrum events pass clones, so handlers cannot alter the references
		/// held by this class.
		/// </summary>
		public event NewCorrectedSpectrumHandler NewCorrectedWhiteFxSpectrumAcquired;
		public event NewCorrectedSpectrumHandler NewCorrectedBlackFxSpectrumAcquired;
		public event NewCorrectedSpectrumHandler NewCorrectedSampleFxSpectrumAcquired;
		/// <summary>
		/// Raised by the loop thread when it reaches the Close state, just before the thread ends.
		/// </summary>
		public event CloseHandler                Close;
		/// <summary>
		/// Raised for any exception that ends the loop. It is also raised for sample holder and
		/// insert check failures that only skip an acquisition and keep the loop running.
		/// </summary>
		public event ExceptionHandler            Exception;


		/// <summary>
		/// Sets Init before the thread starts, so the first loop pass runs __Init. The setter
		/// already calls Device.WaitForIdle and sets Busy status on the caller's thread.
		/// </summary>
		public void Start()
		{
			State = StateType.Init;

			// A foreground thread keeps the process alive until the loop returns, so Stop must be
			// called before exit.
			do_run_device_loop.IsBackground = false;
			do_run_device_loop.Priority = ThreadPriority.Highest;
			do_run_device_loop.Start();
		}


		/// <summary>
		/// Never called Start: __thread_running is false and Stop returns at once. Otherwise it
		/// polls every 100 ms and throws TimeoutException once 10 s have passed with the loop still
		/// running.
		/// </summary>
		public void Stop()
		{
			// Close is set before the stop flag so that the loop, which keeps running while State
			// is Close, takes the Close branch and raises Close. If only the flag were set, the
			// loop could leave the while without raising the event.
			State = StateType.Close;

			lock(this)
				__stop_request = true;

			DateTime timeout_start = DateTime.Now;
			TimeSpan timeout_duration = new TimeSpan(0, 0, 10);
			while(__thread_running)
			{
				Thread.Sleep(100);
				if(DateTime.Now - timeout_start > timeout_duration)
					throw new TimeoutException(Catalog.GetString("Timeout while stopping the device."));
			}
		}


		/// <summary>
		/// Each pass dispatches on the current State, and the handlers themselves move State on.
		/// Init leads to Busy, then to Idle or AcquisitionRequest, then back to Idle. Any exception
		/// raises Exception, sets Unknown and ends the thread. finally deinitialises the finder and
		/// clears __thread_running so Stop can return.
		/// </summary>
		private void __DoRunDeviceLoop()
		{
			__thread_running = true;

			try
			{
				// Before a stop request the loop runs in every state. After one, it keeps going
				// only while State is Close, long enough to reach the Close case.
				while(!__stop_request || State == StateType.Close)
				{
					Console.WriteLine("AsyncStabilizedFinder.__DoRunDeviceLoop(): Current state is " + State.ToString());

					switch(State)
					{
					case StateType.DarkIntensity:
						__AcquireDarkIntensity();
						break;
					case StateType.Init:
						__Init();
						break;
					case StateType.Busy:
					case StateType.Idle:
						__WarmupOrIdle();
						break;
					case StateType.AcquisitionRequest:
						__AcquisitionRequest();
						break;
					// Returning here still runs the finally block, so Deinit happens on this path
					// too.
					case StateType.Close:
						if(Close != null)
							Close();
						return;
					// Unknown is the enum default and does nothing, so the loop idles until
					// another thread changes State.
					case StateType.Unknown:
						break;
					}

					// An acquisition request runs on the next pass without the 20 ms pause.
					if(State != StateType.AcquisitionRequest)
						Thread.Sleep(TimeSpan.FromMilliseconds(20));
				}
			}
			catch(Exception ex)
			{
				if(Exception != null)
					Exception(ex);

				// Setting Unknown makes the setter close the light path, park the device and set
				// Error status before the thread ends.
				State = StateType.Unknown;
			}
			finally
			{
				__finder.Deinit();
				__thread_running = false;
			}
		}



		public IDevice Device
		{
			get
			{
				return __finder.Device;
			}
		}
		/// <summary>
		/// The setter raises __break_idle so the one-second wait in __WarmupOrIdle ends early. The
		/// request is served only once __WarmupOrIdle finds the temperature stable (or
		/// stabilization inactive) and switches to the AcquisitionRequest state.
		/// __AcquisitionRequest resets the value to None when done.
		/// </summary>
		public AcquisitionType AcquisitionRequest
		{
		get
		{
			return __acquisition_type;
		}
		set
		{
			__break_idle = true;
			__acquisition_type = value;

			// StackFrame(1) is the caller of the setter, logged to trace who issued the request.
			MethodBase callinfo = new StackFrame(1, true).GetMethod();
			Console.WriteLine("{0}() is setting Finder AcquisitionRequest to {1}.", callinfo.Name, value.ToString());
		}
		}
		/// <summary>
		/// The loop reads State many times per pass. Logging only when the message differs from the
		/// last one keeps the console from repeating identical lines.
		/// </summary>
		public StateType State
		{
		get
		{
			StateType state = __state;

			string name_a = new StackFrame(1, true).GetMethod().Name;
			// Beyond the top of the stack GetMethod returns null, so "null" is logged instead.
			string name_b = new StackFrame(2, true).GetMethod()?.Name ?? "null";

			string msg_new = string.Format("{0}() called from {1}() is reading Finder State/AcquisitionRequest: {2}/{3}.", name_a, name_b, state.ToString(), AcquisitionRequest.ToString());

			if (__last_state_debug_msg != msg_new)
			{
				__last_state_debug_msg = msg_new;
				Console.WriteLine(msg_new);
			}

			return state;
		}
		// The first half runs under lock(this). It returns early when changes are ignored or the
		// value is unchanged without __force_state_change, and in that case the device status is
		// not touched either. Otherwise it stores the state, logs and raises StateChanged. The
		// second half runs outside the lock: it waits up to 100 ms for the device and maps the
		// state to a finder status. Device errors there are only logged.
		set
		{
			lock(this)
			{
				if(__ignore_state_changes)
					return;

				if(__state == value && __force_state_change == false)
					return;

				__force_state_change = false;

				// Do not remove next line. It is essential that
				// the spectrometer interface breaks active
				// async mode in all cases.
				__break_idle = true;

				__state = value;

				MethodBase callinfo = new StackFrame(1, true).GetMethod();
				MethodBase callinfo_2 = new StackFrame(2, true).GetMethod();
				Console.WriteLine("{0}() called from {1}() is changing Finder State/AcquisitionRequest to {2}/{3}.", callinfo.Name, callinfo_2?.Name ?? "null", value.ToString(), AcquisitionRequest.ToString());

				NotifyStateChanged();
			}

			try
			{
				Device.WaitForIdle(100);

				// States without a case here, such as DarkIntensity, AcquisitionRequest or Close,
				// leave the finder status as it was.
				switch(value)
				{
				case StateType.Init:
				case StateType.Busy:
				case StateType.WaitForLightSource:
				{
					lock(this)
						Device.SetFinderStatus(FinderStatusType.Busy);
					break;
				}
				case StateType.Idle:
				{
					lock(this)
						Device.SetFinderStatus(FinderStatusType.Idle);
					break;
				}
				// Parking may fail, but finally still tries to set Error status, so the device
				// reports the failure either way.
				case StateType.Unknown:
				{
					lock(this)
					{
						try
						{
							Device.SetFinderPosition((int)FinderLightPathType.Close, null, false);
							Device.SetParkState(true);
						}
						catch
						{
							Console.WriteLine("Cannot set park state");
						}
						finally
						{
							Device.SetFinderStatus(FinderStatusType.Error);
						}
					}
					break;
				}}
			}
			catch(Exception ex)
			{
				Console.WriteLine("Cannot set Finder status: {0}", ex.ToString());
			}
		}
		}
		/// <summary>
		/// Updated only by UpdateStatus from the device's light source state.
		/// </summary>
		public LightSourceStateType LightSourceState
		{
			get
			{
				return __light_source_state;
			}
		}


		/// <summary>
		/// When false, __WarmupOrIdle treats the temperature as stable on every pass, so requests
		/// are served without warm-up.
		/// </summary>
		public bool StabilizationIsActive
		{
		set
		{
			__stabilization_is_active = value;
		}
		get
		{
			return __stabilization_is_active;
		}
		}
		/// <summary>
		/// When false, UpdateStatus treats a plain On light source as Ready and __Init switches the
		/// light off before on. The dark acquisition also skips its stabilization wait, and
		/// Device.Single receives true as its first argument.
		/// </summary>
		public bool StabilizedLightSource
		{
		get
		{
			return __stabilized_light_source;
		}
		set
		{
			__stabilized_light_source = value;
		}
		}
		/// <summary>
		/// When true, transflectance acquisitions go ahead only with the sample holder at Center.
		/// </summary>
		public bool SampleHolderPositionCheck
		{
		get
		{
			return __sample_holder_position_check;
		}
		set
		{
			__sample_holder_position_check = value;
		}
		}
		/// <summary>
		/// Shares its field with PlausibilityChecks, so both properties read and write the same
		/// value.
		/// </summary>
		public bool CheckPlausibility
		{
		get
		{
			return __check_plausibility;
		}
		set
		{
			__check_plausibility = value;
		}
		}
		/// <summary>
		/// Defaults to true. It selects the fluid path in __AcquireSample, skips the per-sample
		/// referencing and makes processing use the insert reference.
		/// </summary>
		public bool TransflectanceMode
		{
		get
		{
			return __transflectance_mode;
		}
		set
		{
			__transflectance_mode = value;
		}
		}

		public bool RandomDelay
		{
		get
		{
			return __random_delay;
		}
		set
		{
			__random_delay = value;
		}
		}

		/// <summary>
		/// Reference scans use 1.5 times the sample average, truncated. For example, the default
		/// 499 gives 748.5, which becomes 748. The product fits a ushort only for AverageCount up
		/// to 43690.
		/// </summary>
		public ushort ReferenceAverageCount
		{
		get
		{
			lock(this)
				return (ushort)(this.AverageCount * REFERENCING_AVERAGE_FACTOR);
		}
		}


		/// <summary>
		/// Also passes the path to the wrapped finder. An empty path turns off every save in this
		/// class.
		/// </summary>
		public string OutputDirPath
		{
		get
		{
			lock(this)
				return __output_dir_path;
		}
		set
		{
			lock(this)
			{
				__output_dir_path = value;
				__finder.AutoSaveDirectory = value;
			}
		}
		}

		/// <summary>
		/// Spectra are written only when this is true and OutputDirPath is not empty.
		/// </summary>
		public bool AutoSaveSpectra
		{
		get
		{
			lock(this)
				return __auto_save_spectra;
		}
		set
		{
			lock(this)
				__auto_save_spectra = value;
		}
		}

		/// <summary>
		/// Added to saved and processed spectra as a "remarks:" line by AddComment.
		/// </summary>
		public String Comment
		{
		get
		{
			lock(this)
				return __comment;
		}
		set
		{
			lock(this)
				__comment = value;
		}
		}

		public ProbeType ProbeType
		{
		get
		{
			lock(this)
				return __finder.ProbeType;
		}
		set
		{
			lock(this)
				__finder.ProbeType = value;
		}
		}

		/// <summary>
		/// Defaults to 499 and sets the number of scans averaged for samples. References use
		/// ReferenceAverageCount instead.
		/// </summary>
		public ushort AverageCount
		{
		get
		{
			lock(this)
				return __average_count;
		}
		set
		{
			lock(this)
				__average_count = value;
		}
		}

		/// <summary>
		/// Prefix for the saved raw sample file. When empty, the sample timestamp is used instead.
		/// </summary>
		public String SeriesName
		{
		get
		{
			lock(this)
				return __series_name;
		}
		set
		{
			lock(this)
				__series_name = value;
		}
		}

		/// <summary>
		/// Set and cleared by BeginAcquisitionSequence and EndAcquisitionSequence.
		/// </summary>
		public bool AcquisitionSequenceRunning
		{
		get
		{
			lock(this)
				return __acquisition_sequence_running;
		}
		set
		{
			lock(this)
				__acquisition_sequence_running = value;
		}
		}

		public bool PlausibilityChecks
		{
		get
		{
			lock(this)
				return __check_plausibility;
		}
		set
		{
			lock(this)
				__check_plausibility = value;
		}
		}



		/// <summary>
		/// When true, __AcquireSample wraps each sample in BeginAcquisitionSequence and
		/// EndAcquisitionSequence.
		/// </summary>
		public bool AutoAcquisitionSequence
		{
		get
		{
			lock(this)
				return __auto_acquisition_sequence;
		}
		set
		{
			lock(this)
				__auto_acquisition_sequence = value;
		}
		}

		/// <summary>
		/// Number of latest readings used for each regression, 40 by default. It must not exceed
		/// 1001, the list length at which UpdateStatus trims, or GetRange throws there.
		/// </summary>
		public int RegressionCount
		{
		get
		{
			lock(this)
				return __regression_count;
		}
		set
		{
			lock(this)
				__regression_count = value;
		}
		}


		public int ReferencingTimeoutMilliseconds
		{
		get
		{
			lock(this)
				return 0;
		}
		}

		public int RecalibrationTimeoutMilliseconds
		{
		get
		{
			lock(this)
				return 0;
		}
		}


		/// <summary>
		/// Fixed at true: reflectance samples are re-referenced each time, and each transflectance
		/// insert acquisition also takes references.
		/// </summary>
		public bool AutoReferencing
		{
		get
		{
			lock(this)
				return true;
		}
		}

		public RecalibrationMode RecalibrationMode
		{
		get
		{
			lock(this)
				return Obrinex.SGS.Benchtop.RecalibrationMode.Always;
		}
		}


		/// <summary>
		/// Returns the same field as OutputDirPath.
		/// </summary>
		public string AutoSaveDirectory
		{
		get
		{
			lock(this)
				return __output_dir_path;
		}
		}


		/// <summary>
		/// Static, so the value is shared by every instance. The default is 3.
		/// </summary>
		public static double LightSourceWaitMinutes
		{
		set
		{
			__light_source_wait_minutes = value;
		}
		get
		{
			return __light_source_wait_minutes;
		}
		}

		public int IdleTimeoutMinutes
		{
		get
		{
			lock(this)
				return 0;
		}
		}

		/// <summary>
		/// These getters return the references last installed on the correction processor.
		/// ResetReferences clears them when a reference acquisition fails.
		/// </summary>
		public Spectrum CurrentWhiteSpectrum
		{
		get
		{
			lock(this)
				return __current_fix2glass_white;
		}
		}

		public Spectrum CurrentBlackSpectrum
		{
		get
		{
			lock(this)
				return __current_fix2glass_black;
		}
		}

		public Spectrum CurrentTransflectanceReferenceSpectrum
		{
		get
		{
			lock(this)
				return __current_transflectance_reference_spectrum;
		}
		}

		public Spectrum CurrentOxidSpectrum
		{
		get
		{
			lock(this)
				return __current_fix2glass_oxide;
		}
		}

		/// <summary>
		/// Uses the oxide reference time as the recalibration time, and MinValue when no oxide
		/// reference exists yet.
		/// </summary>
		public DateTime RecalibrationTimestamp
		{
		get
		{
			lock(this)
			{
				if(__current_fix2glass_oxide != null)
					return __current_fix2glass_oxide.Timestamp;
				else
					return DateTime.MinValue;
			}
		}
		}

		/// <summary>
		/// The spectrometer temperature must be above this value for TemperatureIsStable to return
		/// true.
		/// </summary>
		public double AutonomousTargetTemperature
		{
		get
		{
			return __finder.AutonomousTargetTemperature;
		}
		}

		public double SpectralResolution
		{
		get
		{
			lock (this)
				return DEFAULT_MIN_TEMP_GRADIENT_GRADIENT_LIMIT;
		}
		}

		/// <summary>
		/// Returns a copy taken under the snapshot's lock, so callers never share the instance
		/// UpdateStatus replaces.
		/// </summary>
		public TemperatureInfo Temperatures
		{
		get
		{
			lock (__temperature_info)
				return new TemperatureInfo(__temperature_info);
		}
		}


		/// <summary>
		/// Holds one temperature reading and its trends, serialisable as JSON. Gradients are
		/// double.MaxValue until enough readings exist. ToString and ToJson show any gradient above
		/// 1000 as NaN, so that placeholder does not look like a real value.
		/// </summary>
		[DataContract]
		public class TemperatureInfo
		{
			[DataMember]
			public long Timestamp { get; private set; }
			[DataMember]
			public long DataCount { get; private set; }
			[DataMember]
			public double SpectrometerTemperature { get; private set; }
			[DataMember]
			public double FinderTemperature { get; private set; }
			[DataMember]
			public double SgsTemperatureGradient { get; private set; }
			[DataMember]
			public double FinderTemperatureGradient { get; private set; }
			[DataMember]
			public double SgsTemperatureGradientGradient { get; private set; }


			/// <summary>
			/// Timestamp is taken in epoch seconds when the snapshot is built, not when it is read.
			/// </summary>
			public TemperatureInfo(int data_count, double sgs_temperature, double finder_temperature, double sgs_temperature_gradient, double finder_temperature_gradient, double sgs_temperature_gradient_gradient)
			{
				this.Timestamp        = Misc.GetEpochSeconds(DateTime.Now);
				this.DataCount        = data_count;
				this.SpectrometerTemperature       = sgs_temperature;
				this.FinderTemperature            = finder_temperature;
				this.SgsTemperatureGradient       = sgs_temperature_gradient;
				this.FinderTemperatureGradient    = finder_temperature_gradient;
				this.SgsTemperatureGradientGradient = sgs_temperature_gradient_gradient;
			}
			/// <summary>
			/// Keeps the source's timestamp, so a copy reports when the reading was taken.
			/// </summary>
			public TemperatureInfo(TemperatureInfo temperature_info)
			{
				this.Timestamp        = temperature_info.Timestamp;
				this.DataCount        = temperature_info.DataCount;
				this.SpectrometerTemperature       = temperature_info.SpectrometerTemperature;
				this.FinderTemperature            = temperature_info.FinderTemperature;
				this.SgsTemperatureGradient       = temperature_info.SgsTemperatureGradient;
				this.FinderTemperatureGradient    = temperature_info.FinderTemperatureGradient;
				this.SgsTemperatureGradientGradient = temperature_info.SgsTemperatureGradientGradient;
			}


			/// <summary>
			/// Gradients use two decimals. For example, 12.345 prints as 12.35, while a
			/// double.MaxValue placeholder prints as NaN. Formatting uses the current culture.
			/// </summary>
			public override string ToString ()
			{
				string report = "[TemperatureInfo: Timestamp={0}, DataCount={1}, SgsTemperature={2:f2}, FinderTemperature={3:f2}, SgsTemperatureGradient={4:f2}, FinderTemperatureGradient={5:f2}, SgsTemperatureGradientGradient={6:f2}]";

				return string.Format(report, this.Timestamp,
				                     this.DataCount, this.SpectrometerTemperature, this.FinderTemperature, this.SgsTemperatureGradient > 1000 ? double.NaN : this.SgsTemperatureGradient,
				                     this.FinderTemperatureGradient > 1000 ? double.NaN : this.FinderTemperatureGradient, this.SgsTemperatureGradientGradient > 1000 ? double.NaN : this.SgsTemperatureGradientGradient);
			}


			public string ToJson()
			{
				// The object initializer can set the private setters because it runs inside the
				// class. It swaps large gradients for NaN on a copy, leaving this instance
				// unchanged.
				TemperatureInfo temperature_info = new TemperatureInfo(this)
				{
					SgsTemperatureGradient = this.SgsTemperatureGradient > 1000 ? double.NaN : this.SgsTemperatureGradient,
					FinderTemperatureGradient = this.FinderTemperatureGradient > 1000 ? double.NaN : this.FinderTemperatureGradient,
					SgsTemperatureGradientGradient = this.SgsTemperatureGradientGradient > 1000 ? double.NaN : this.SgsTemperatureGradientGradient
				};

				var jsonSerializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(temperature_info.GetType());

				using (var ms = new MemoryStream())
				{
					jsonSerializer.WriteObject(ms, temperature_info);
					// Decodes only the bytes written, as UTF-8, to return the JSON text.
					return Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
				}
			}
		}

		/// <summary>
		/// Passed to the Exception event, not thrown, when a fluid measurement finds the holder
		/// away from Center.
		/// </summary>
		public class SampleHolderPositionException : Exception
		{
			public SampleHolderPositionException() : base() {}
			public SampleHolderPositionException(string msg) : base(msg) {}
			public SampleHolderPositionException(string msg, Exception inner) : base(msg, inner) {}
		}

		/// <summary>
		/// Fraction of the five-minute light source wait, -1 before any wait. It passes 1 if the
		/// wait runs longer. For example, 150 s gives 150 / 300 = 0.5.
		/// </summary>
		public double Progress
		{
		get
		{
			return __progress;
		}
		}
		/// <summary>
		/// 300 s minus the time waited, so it turns negative once the wait passes five minutes.
		/// </summary>
		public double LightSourceEtaWaitSeconds
		{
		get
		{
			return __light_source_eta_wait_seconds;
		}
		}

		/// <summary>
		/// When true, the dark acquisition accepts a light source that is only On instead of
		/// waiting for OnAndStabilized.
		/// </summary>
		public bool FastLightSourceStabilization
		{
		get
		{
			lock(this)
				return __fast_lightsource_stabilization;
		}
		set
		{
			lock(this)
				__fast_lightsource_stabilization = value;
		}
		}

		public int AcquisitionCount
		{
		get
		{
			lock(this)
				return __acquisition_count;
		}
		set
		{
			lock(this)
				__acquisition_count = value;
		}
		}

		public int AcquisitionIndex
		{
		get
		{
			lock(this)
				return __acquisition_index;
		}
		set
		{
			lock(this)
				__acquisition_index = value;
		}
		}

		/// <summary>
		/// Only IntDark, ExtTransflectanceInsert and Sample start an acquisition. Any other value
		/// just passes the dark baseline check and returns to Idle.
		/// </summary>
		public enum AcquisitionType { IntDark = 0, Fix2GlassWhite, Fix2GlassBlack, Labsphere, Sample, ExtTransflectanceInsert,Fix2GlassReferences, None};
		/// <summary>
		/// Unknown is 0, so a new instance reports Unknown until Start sets Init.
		/// </summary>
		public enum StateType { Unknown = 0, Init, Busy, Idle, AcquisitionRequest, AcquireExternalSpectrum, InternalWavelengthReference, InternalWhiteReference, DarkIntensity, RandomDelay, WaitForLightSource, Close };
		public enum InfoType { None = 0, RepeatRecalibration};
		public enum LightSourceStateType { Stabilizing = 0, Ready, Damaged };
		public enum WarmupType { Standard = 0, Fast };

		public delegate void StateChangedHandler(StateType state);
		public delegate void NewProcessedSpecimenSpectrumHandler(Spectrum spectrum);
		public delegate void NewCorrectedSpectrumHandler(Spectrum spectrum);
		public delegate void StartSpecimenAcquisitionHandler();
		public delegate void CloseHandler();
		public delegate void ExceptionHandler(Exception ex);
		public delegate void TemperaturesChangedHandler(TemperatureInfo temp_info);
		public delegate void TemperatureStatusChangedHandler(bool stable);

		private Thread do_run_device_loop;
		private StabilizedFinderX __finder;
		private ReferenceBlockProcessor __processor_for_correction;
		private ReferenceBlockProcessor __processor_for_processing;
		private int __acquisition_count  = 1;
		private int __acquisition_index;

		/// <summary>
		/// Written by the loop thread and polled by Stop. volatile makes the change visible across
		/// threads.
		/// </summary>
		private volatile bool __thread_running = false;
		private volatile bool __stop_request = false;

		private volatile bool __stabilization_is_active = true;
		private volatile bool __stabilized_light_source = true;
		private volatile bool __sample_holder_position_check = true;
		private volatile bool __check_plausibility = true;
		private volatile bool __transflectance_mode = true;
		private volatile bool __random_delay;

		/// <summary>
		/// Raised by the State and AcquisitionRequest setters and polled during the idle wait in
		/// __WarmupOrIdle.
		/// </summary>
		private volatile bool __break_idle;
		private volatile bool __auto_save_spectra;
		private volatile bool __device_is_stable;
		private volatile bool __fast_lightsource_stabilization;

		private volatile int __regression_count = 40;

		private static double __light_source_wait_minutes = 3;

		/// <summary>
		/// Read once from environment variables when the type is initialised, so later changes to
		/// the environment have no effect.
		/// </summary>
		public static readonly double MinTempGradientLimit = GetMinTempGradientLimit();
		public static readonly double MaxTempGradientLimit = GetMaxTempGradientLimit();
		public static readonly double MinTempGradientGradientLimit = GetMinTempGradientGradientLimit();
		public static readonly double MaxTempGradientGradientLimit = GetMaxTempGradientGradientLimit();

		/// <summary>
		/// Weight of the newest value in the smoothing of the gradient-of-gradient. For example, a
		/// previous value of 20 and a new local value of 10 give 20 × 0.9 + 10 × 0.1 = 19.
		/// </summary>
		private const double QFILTER_FACTOR = 0.1;

		/// <summary>
		/// Time is measured in hours, so the limits are in temperature units per hour. The tighter
		/// MIN pair applies while Busy and the looser MAX pair while Idle. The device must calm
		/// down below 30 and 10 to reach Idle, and then stays Idle up to 40 and 15.
		/// </summary>
		private const double DEFAULT_MIN_TEMP_GRADIENT_LIMIT = 30;
		private const double DEFAULT_MAX_TEMP_GRADIENT_LIMIT = 40;
		private const double DEFAULT_MIN_TEMP_GRADIENT_GRADIENT_LIMIT = 10.0;
		private const double DEFAULT_MAX_TEMP_GRADIENT_GRADIENT_LIMIT = 15.0;

		private const double REFERENCING_AVERAGE_FACTOR = 1.5;

		/// <summary>
		/// Read once from HCL_FAST_WARMUP_TEMP_OFFSET, with 0.0 as the fallback passed to
		/// Misc.ParseDoubleFromEnv.
		/// </summary>
		public static readonly double FastWarmupTemperatureOffset = Misc.ParseDoubleFromEnv("HCL_FAST_WARMUP_TEMP_OFFSET", 0.0);

		private double __progress = -1.0;

		/// <summary>
		/// Written by the State setter under lock(this). volatile lets the getter read it without
		/// the lock.
		/// </summary>
		private volatile StateType __state;
		private volatile AcquisitionType __acquisition_type = AcquisitionType.None;
		private volatile LightSourceStateType __light_source_state;

		private volatile bool __acquisition_sequence_running;
		private volatile bool __force_state_change = false;
		private volatile bool __ignore_state_changes = false;
		private volatile bool __auto_acquisition_sequence;

		/// <summary>
		/// Origin of the time axis in hours, reset by __Init. Seeded history points lie before it,
		/// at negative times.
		/// </summary>
		private DateTime __start_time;
		/// <summary>
		/// Reset to MinValue whenever warm-up finds the temperature not stable.
		/// </summary>
		private DateTime __extwhite_timestamp          = DateTime.MinValue;
		private DateTime __extempty_timestamp          = DateTime.MinValue;
		private DateTime __transflectance_reference_timestamp = DateTime.MinValue;
		/// <summary>
		/// The three lists stay parallel: index i holds the time, spectrometer temperature and
		/// finder temperature of one reading. Only the loop thread changes them.
		/// </summary>
		private List<double> __times                   = new List<double>();
		private List<double> __spectrometer_temperatures = new List<double>();
		private List<double> __finder_temperatures      = new List<double>();

		private ushort __average_count = 499;
		private String __series_name   = String.Empty;
		private String __comment       = String.Empty;
		/// <summary>
		/// Baselines from the dark master. A zero here, or a null master, makes
		/// __AcquisitionRequest take a dark acquisition first.
		/// </summary>
		private double __di0                   = 0;
		private double __sigma0                = 0;
		private double __add_data_di0          = 0;
		private double __light_source_eta_wait_seconds;
		private String __white_reference_serial = String.Empty;
		private String __black_reference_serial = String.Empty;
		private String __probe_reference_serial = String.Empty;

		private String __output_dir_path = string.Empty;

		private Spectrum __white_master;
		private Spectrum __dark_master;
		private Spectrum __current_transflectance_reference_spectrum;
		private Spectrum __current_int_dark;
		private Spectrum __current_fix2glass_white;
		private Spectrum __current_fix2glass_black;
		private Spectrum __current_fix2glass_oxide;

		private DateTime __int_recalibration_timestamp = DateTime.MinValue;
		private TimeSpan __int_recalibration_timespan = new TimeSpan(1, 0, 0);

		private string __last_state_debug_msg;
		/// <summary>
		/// NaN means the smoothing has no previous value yet, so the next local value is taken as
		/// it is.
		/// </summary>
		private double __last_sgs_gradient_gradient = double.NaN;
		/// <summary>
		/// Starts with zero readings and NaN values so Temperatures returns a valid object before
		/// the first update.
		/// </summary>
		private TemperatureInfo __temperature_info = new TemperatureInfo(0, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);


		/// <summary>
		/// Called from the State setter under lock(this), and passes the field just written.
		/// </summary>
		private void NotifyStateChanged()
		{
			if(this.StateChanged != null)
				StateChanged(__state);
		}

		/// <summary>
		/// Reads the device under lock, maps the light source state and adds one reading to the
		/// lists. It then regresses the last __regression_count points to get the gradients and
		/// publishes a fresh snapshot through TemperatureChanged.
		/// </summary>
		private void UpdateStatus()
		{
			Console.WriteLine("Invoking AsyncStabilizedFinderX.UpdateStatus()...");

			double spectrometer_temperature;
			double finder_temperature;

			lock(this)
			{
				__finder.Device.ReadFinderDataExtended();

				spectrometer_temperature = __finder.Device.Temperatures.ScanEngine.LastTemperature;
				finder_temperature = __finder.Device.Temperatures.Finder.LastTemperature;

				var finder_state = __finder.Device.CurrentLightSourceState.State;
				// Without a stabilized light source, plain On counts as stabilized, so the state
				// below becomes Ready.
				if(finder_state == LightSourceControl.LightSourceState.On && __stabilized_light_source == false)
					finder_state = LightSourceControl.LightSourceState.OnAndStabilized;

				// Every light source state other than On or OnAndStabilized is reported as
				// Damaged.
				if(finder_state == LightSourceControl.LightSourceState.On)
					__light_source_state = LightSourceStateType.Stabilizing;
				else if (finder_state == LightSourceControl.LightSourceState.OnAndStabilized)
					__light_source_state = LightSourceStateType.Ready;
				else
					__light_source_state = LightSourceStateType.Damaged;
			}

			double timestamp_hours = (System.DateTime.Now - __start_time).TotalHours;

			__times.Add(timestamp_hours);
			__spectrometer_temperatures.Add(spectrometer_temperature);
			__finder_temperatures.Add(finder_temperature);

			// Keeps memory bounded. When more than 1000 readings exist, only the newest
			// __regression_count are kept; with 40, the lists drop from 1001 to 40 entries.
			if(__times.Count > 1000)
			{
				__times              = new List<double>(__times.GetRange(__times.Count - __regression_count, __regression_count));
				__spectrometer_temperatures = new List<double>(__spectrometer_temperatures.GetRange(__spectrometer_temperatures.Count - __regression_count, __regression_count));
				__finder_temperatures = new List<double>(__finder_temperatures.GetRange(__finder_temperatures.Count - __regression_count, __regression_count));
			}

			// double.MaxValue means "not enough readings". It fails every stability test until the
			// lists hold __regression_count entries.
			double sgs_temperature_gradient = Double.MaxValue;
			double finder_temperature_gradient = Double.MaxValue;
			double sgs_temperature_gradient_gradient = Double.MaxValue;

			if(__times.Count >= __regression_count)
			{
				DataSet sgs_reg = new DataSet(__times.GetRange(__times.Count - __regression_count, __regression_count), __spectrometer_temperatures.GetRange(__spectrometer_temperatures.Count - __regression_count, __regression_count));
				DataSet finder_reg = new DataSet(__times.GetRange(__times.Count - __regression_count, __regression_count), __finder_temperatures.GetRange(__finder_temperatures.Count - __regression_count, __regression_count));

				// Slope of temperature over hours, in temperature units per hour.
				sgs_temperature_gradient = sgs_reg.LinearRegression().Slope;

				// The second-order trend is the regression slope of sgs_reg.Differences().
				double local_grad_gradient = sgs_reg.Differences().LinearRegression().Slope;

				if(Double.IsNaN(__last_sgs_gradient_gradient))
					sgs_temperature_gradient_gradient = local_grad_gradient;
				else
					sgs_temperature_gradient_gradient = __last_sgs_gradient_gradient * (1 - QFILTER_FACTOR) + local_grad_gradient * QFILTER_FACTOR;

				__last_sgs_gradient_gradient = sgs_temperature_gradient_gradient;

				finder_temperature_gradient = finder_reg.LinearRegression().Slope;
			}

			TemperatureInfo temperature_info;

			// The snapshot is replaced and copied under its lock, so readers and event handlers
			// never share the live instance.
			lock (__temperature_info)
			{
				__temperature_info = new TemperatureInfo(__times.Count, spectrometer_temperature, finder_temperature, sgs_temperature_gradient, finder_temperature_gradient, sgs_temperature_gradient_gradient);
				temperature_info = new TemperatureInfo(__temperature_info);
			}

			if(this.TemperatureChanged != null)
				this.TemperatureChanged(temperature_info);
		}


		/// <summary>
		/// Moves to the sample path and turns the light source on, switching it off first when
		/// stabilization is not required. It sets Busy and clears the history. If the device has
		/// temperature history under 30 s old and the light source is already OnAndStabilized, the
		/// lists are seeded so the regression has data at once.
		/// </summary>
		private void __Init()
		{
			lock(this)
			{
				__finder.Device.SetFinderPosition((int)FinderLightPathType.Sample, null, true);

				if (!StabilizedLightSource)
					__finder.Device.SetFinderLightSource(false, null);

				Device.SetFinderPosition((int)FinderLightPathType.Sample, null, false);

				Device.SetFinderLightSource(true, null);

				// Busy makes the next loop pass run __WarmupOrIdle.
				State = StateType.Busy;

				__start_time = System.DateTime.Now;
				__times.Clear();
				__spectrometer_temperatures.Clear();
				__finder_temperatures.Clear();

				Device.ReadLightSourceState();

				if(__finder.Device.TemperatureHistory != null && DateTime.Now - __finder.Device.TemperatureHistory.Timestamp < new TimeSpan(0, 0, 30) && __finder.Device.CurrentLightSourceState.State == LightSourceControl.LightSourceState.OnAndStabilized)
				{
					int count = __finder.Device.TemperatureHistory.Temperatures.Length;
					// The history interval is in milliseconds and converted to hours. For example,
					// 10000 ms gives 10000 / 1000 / 60 / 60 ≈ 0.00278 h.
					double interval_hours = (double)__finder.Device.TemperatureHistory.Interval / 1000.0 / 60.0 / 60.0;
					// The seeded points end just before zero. For example, 360 points at 0.00278 h
					// start at -1.0 h, and the newest lies at -0.00278 h.
					double start_time = (double)(-count) * interval_hours;

					for(int i = 0; i < count; i++)
						__times.Add(start_time + (double)i * interval_hours);

					this.__spectrometer_temperatures.AddRange(__finder.Device.TemperatureHistory.Temperatures);
					// Zeros fill the finder list so it stays as long as the other two.
					this.__finder_temperatures.AddRange(new double[count]);
				}
			}
		}

		/// <summary>
		/// Refreshes temperatures, then waits up to 1 s in 10 ms steps unless __break_idle is
		/// raised. It applies the Busy or Idle stability test and moves to AcquisitionRequest, Idle
		/// or Busy.
		/// </summary>
		private void __WarmupOrIdle()
		{
			UpdateStatus();
			// With a request pending outside Busy, the wait is skipped at once. While Busy, the
			// full wait still runs so warm-up readings keep their pace.
			__break_idle = AcquisitionRequest != AcquisitionType.None && State != StateType.Busy;

			for(int i = 0; i < 100; i++)
			{
				if(__break_idle == true)
					break;

				Thread.Sleep(10);
			}

			// Returning leaves State at Close, so the next loop pass raises Close.
			if(State == StateType.Close)
				// no need to wait
				return;

			TemperatureInfo temperature_info;

			lock (__temperature_info)
				temperature_info = new TemperatureInfo(__temperature_info);

			// Busy is judged with the tighter limits and Idle with the looser ones. Turning
			// stabilization off makes the result true.
			bool temperature_is_stable = (State == StateType.Busy && TemperatureIsStable(temperature_info, false))
										|| (State == StateType.Idle && TemperatureIsStable(temperature_info, true))
										|| !this.StabilizationIsActive;

			if(temperature_is_stable)
			{
				if(__device_is_stable == false)
				{
					__device_is_stable = true;
				}

				// Unknown is kept as it is; otherwise a stable device goes Idle when nothing is
				// pending.
				if(AcquisitionRequest != AcquisitionType.None)
					State = StateType.AcquisitionRequest;
				else if(State != StateType.Unknown)
					State = StateType.Idle;
			}
			else
			{
				if(State != StateType.Unknown)
				{
					// An unstable device returns to Busy, and the reference timestamps are
					// cleared.
					State = StateType.Busy;

					__extwhite_timestamp          = DateTime.MinValue;
					__extempty_timestamp          = DateTime.MinValue;
					__transflectance_reference_timestamp = DateTime.MinValue;

					if((SgsGradientChanged != null))
					{
						// Re-evaluated with the State just set, then reported through
						// SgsGradientChanged.
						if (((State == StateType.Busy && this.TemperatureIsStable(temperature_info, false))) ||
							((State == StateType.Idle && this.TemperatureIsStable(temperature_info, true))))
						{
							SgsGradientChanged(true);
						}
						else
						{
							SgsGradientChanged(false);
						}
					}

					if((this.SgsTemperatureChanged != null))
					{
						// True only when the latest spectrometer reading is above the target
						// temperature.
						if (__spectrometer_temperatures.Count > 0 && __spectrometer_temperatures[__spectrometer_temperatures.Count - 1] > __finder.AutonomousTargetTemperature)
						{
							this.SgsTemperatureChanged(true);
						}
						else
						{
							this.SgsTemperatureChanged(false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true when the absolute gradient and gradient-of-gradient are both below the
		/// limits and the spectrometer is above target. NaN compares false, so it is never stable.
		/// For example, a gradient of 35 with 8 fails the Busy limit of 30 but passes the Idle
		/// limit of 40.
		/// </summary>
		private bool TemperatureIsStable(TemperatureInfo ti, bool max_limit)
		{

			if(max_limit == true)
			{
				Console.WriteLine("Temperature criterion: {0} > {1} && Abs({2}) < {3} && Abs({4}) < {5}",
				                  ti.SpectrometerTemperature.ToString("f1", CultureInfo.InvariantCulture),
				                 __finder.AutonomousTargetTemperature.ToString("f1", CultureInfo.InvariantCulture),
				                  ti.SgsTemperatureGradient.ToString("g2", CultureInfo.InvariantCulture),
				                 MaxTempGradientLimit.ToString("g2", CultureInfo.InvariantCulture),
								  ti.SgsTemperatureGradientGradient.ToString("g2", CultureInfo.InvariantCulture),
								 MaxTempGradientGradientLimit.ToString("g2", CultureInfo.InvariantCulture));

				// Even when HCL_DISABLE_TEMP_GRADIENT sets the limits to double.MaxValue, a
				// MaxValue placeholder does not pass, because the test is strict less-than.
				return Math.Abs(ti.SgsTemperatureGradient) < MaxTempGradientLimit
				    && Math.Abs(ti.SgsTemperatureGradientGradient) < MaxTempGradientGradientLimit
				    && ti.SpectrometerTemperature > __finder.AutonomousTargetTemperature;
			}
			else
			{
				Console.WriteLine("Temperature criterion: {0} > {1} && Abs({2}) < {3} && Abs({4}) < {5}",
				                 ti.SpectrometerTemperature.ToString("f1", CultureInfo.InvariantCulture),
				                 __finder.AutonomousTargetTemperature.ToString("f1", CultureInfo.InvariantCulture),
				                 ti.SgsTemperatureGradient.ToString("g2", CultureInfo.InvariantCulture),
				                 MinTempGradientLimit.ToString("g2", CultureInfo.InvariantCulture),
				                 ti.SgsTemperatureGradientGradient.ToString("g2", CultureInfo.InvariantCulture),
				                 MinTempGradientGradientLimit.ToString("g2", CultureInfo.InvariantCulture));

				return Math.Abs(ti.SgsTemperatureGradient) < MinTempGradientLimit
				    && Math.Abs(ti.SgsTemperatureGradientGradient) < MinTempGradientGradientLimit
				    && ti.SpectrometerTemperature > __finder.AutonomousTargetTemperature;
			}
		}

		/// <summary>
		/// Ensures the dark master and its baselines exist, runs the requested acquisition, then
		/// clears the request and returns to Idle. A Close seen on the way stops it without
		/// clearing the request.
		/// </summary>
		private void __AcquisitionRequest()
		{
			Console.WriteLine("Invoking AsyncStabilizedFinderX.__AcquisitionRequest()...");

			// IntDark acquires the dark master below anyway, so the preliminary check skips it.
			if(AcquisitionRequest != AcquisitionType.IntDark)
			{
				if((this.__di0.Equals(0)) || (this.__sigma0.Equals(0)) || (this.__add_data_di0.Equals(0)) || (this.__white_master == null) || (this.__dark_master == null))
					lock(this)
						__AcquireDarkIntensity();
			}

			if(State == StateType.Close)
				return;

			switch(__acquisition_type)
			{
			case AcquisitionType.IntDark:
				lock(this)
					__AcquireDarkIntensity();
				break;
			case AcquisitionType.ExtTransflectanceInsert:
				__AcquireExternalTransflectanceInsert();
				break;
			case AcquisitionType.Sample:
				__AcquireSample();
				break;
			default:
				break;
			}

			if(State == StateType.Close)
				return;

			// Clearing the request lets WaitForIdle and WaitForIdleOrWarmup, which require None,
			// return.
			__acquisition_type = AcquisitionType.None;
			// Idle is set without a temperature check. The next pass re-tests stability with the
			// Idle limits.
			this.State = StateType.Idle;
		}


		/// <summary>
		/// Takes a dark master with the light off on the white position. It then relights, waits
		/// for stabilization while refreshing progress and temperatures, takes a white master,
		/// derives the baselines, saves both masters and sets Busy. It runs both with and without
		/// lock(this).
		/// </summary>
		private void __AcquireDarkIntensity()
		{
			Console.WriteLine("Invoking AsyncStabilizedFinderX.__AcquireDarkIntensity()...");

			Device.SetFinderStatus(FinderStatusType.Busy);

			State = StateType.DarkIntensity;

			Device.ReadLightSourceState();

			LightSourceControl.LightSourceState light_source_state = Device.CurrentLightSourceState.State;

			// Error from the device aborts before anything moves, and the exception ends the loop.
			if(light_source_state == LightSourceControl.LightSourceState.Error)
				throw new Finder.LightSourceDamagedException(Catalog.GetString("Cannot determine light source status: Device returned error."));

			ushort average_count = this.ReferenceAverageCount;

			// The device configuration is written only when the average count differs.
			if(average_count != __finder.Device.CurrentConfig.Average)
			{
				Console.WriteLine("Write Average: " + average_count.ToString());
				__finder.Device.CurrentConfig.Average = average_count;
				__finder.Device.WriteConfig();
			}


			Device.SetFinderPosition((int)FinderLightPathType.White, null, false);

			Device.SetFinderLightSource(false, null);

			// The 500 ms pause lets the light source go dark before the dark scan.
			Thread.Sleep(TimeSpan.FromMilliseconds(500));

			__dark_master = Device.Single(false, null);

			Device.SetFinderPosition((int)FinderLightPathType.Sample, null, false);

			Device.SetFinderLightSource(true, null);

			Stopwatch sw = new Stopwatch();
			sw.Start();

			// The wait runs only when a stabilized light source is required.
			while(this.StabilizedLightSource)
			{
				Device.ReadLightSourceState();

				light_source_state = Device.CurrentLightSourceState.State;

				if(light_source_state == LightSourceControl.LightSourceState.Error)
				{
					throw new Finder.LightSourceDamagedException(Catalog.GetString("Cannot determine light source status: Device returned error."));
				}

				this.__progress = sw.Elapsed.TotalSeconds / (5 * 60);
				this.__light_source_eta_wait_seconds = ((5 * 60) - sw.Elapsed.TotalSeconds);

				// Close, fast mode with the light On, or OnAndStabilized end the wait. Any other
				// state keeps the loop in WaitForLightSource.
				if(State == StateType.Close || (this.__fast_lightsource_stabilization && light_source_state == LightSourceControl.LightSourceState.On) || light_source_state == LightSourceControl.LightSourceState.OnAndStabilized)
					break;
				else
					State = StateType.WaitForLightSource;

				UpdateStatus();
				// Monitor.Wait releases every hold on this lock, including one taken by the
				// caller, for up to 1000 ms. It then takes the lock back at the same depth.
				lock(this)
					Monitor.Wait(this, 1000);
			}
			sw.Stop();

			if(State == StateType.Close)
				return;

			State = StateType.DarkIntensity;

			__finder.Device.SetFinderPosition((int)FinderLightPathType.White, null, false);

			__white_master = __finder.Device.Single(!StabilizedLightSource, null);

			__finder.Device.SetFinderPosition((int)FinderLightPathType.Sample, null, true);

			this.__dark_master.SpectrumType = SpectrumType.InternalDark;
			this.SaveReferenceSpectrum(this.__dark_master, "darkmaster", "Dark Master");

			// The dark mean and sigma, and AddData[2] of the white master scaled by 0.00001, are
			// the baselines CalculateDarkSpectrum compares against.
			__di0 =    this.__dark_master.RawIntensity.YMean();
			__sigma0 = this.__dark_master.RawIntensity.YSigma();
			__add_data_di0 = this.__white_master.AddData[2] * 0.00001;

			this.__white_master.DarkIntensity = new DarkIntensity(__di0, __sigma0);
			this.__white_master.SpectrumType = SpectrumType.FixTwoGlassWhite;
			this.SaveReferenceSpectrum(this.__white_master, "extzenithmaster", "White Master");

			State = StateType.Busy;
		}

		/// <summary>
		/// Builds a flat dark spectrum at __di0, shifted by the scaled AddData[2] change in white
		/// since the white master, plus black's zero-mean detail. For example, with __di0 = 1000,
		/// __add_data_di0 = 2.0 and white AddData[2] = 210000, the level is 1000 + (2.1 - 2.0) =
		/// 1000.1. It requires a dark master to exist.
		/// </summary>
		public Spectrum CalculateDarkSpectrum(Spectrum black, Spectrum white)
		{
			// cancles out white reference changes due to signal drifts by also
			// drifting the dark reference.

			double di_change = white.AddData[2] * 0.00001 - __add_data_di0;

			// adjust for drift
			double adjusted_di = __di0 + di_change;

			// adjust for negative bumps
			int rolling_windows = 51;
			int poly_degree = 3;
			// Subtracting the filtered black (degree 3, window 51) from black keeps only its
			// narrow features.
			DataSet negative_bump_adjustment = black.RawIntensity - black.RawIntensity.Filter(poly_degree, rolling_windows);

			// center around zero
			negative_bump_adjustment = negative_bump_adjustment - negative_bump_adjustment.YMean();

			// Cloning the dark master gives the result the master's x axis and scaling; the y
			// values are then replaced.
			Spectrum dark_spectrum = __dark_master.Clone(); //copy scaling factors from dark reference

			// Multiplying by 0 zeroes the intensities while keeping length and axis, so the level
			// can be added.
			dark_spectrum.RawIntensity = dark_spectrum.RawIntensity * 0;
			dark_spectrum.RawIntensity = dark_spectrum.RawIntensity + adjusted_di;

			dark_spectrum.RawIntensity = dark_spectrum.RawIntensity + negative_bump_adjustment;

			return dark_spectrum;
		}

		/// <summary>
		/// Under lock it scans the insert on the transflectance path, takes black, oxide and white
		/// references and computes the dark. It then checks the insert reading against them. Only a
		/// passing check installs the references on the correction processor and stamps the time; a
		/// failing one clears the insert reference and raises Exception.
		/// </summary>
		private void __AcquireExternalTransflectanceInsert()
		{
			ushort average_count, reference_average_count;

			Spectrum oxide;
			Spectrum reference;
			Spectrum white;
			Spectrum black;

			lock(this)
			{
				average_count           = this.AverageCount;
				reference_average_count = this.ReferenceAverageCount;

				if(reference_average_count != __finder.Device.CurrentConfig.Average)
				{
					Console.WriteLine("Write Average: " + reference_average_count.ToString());
					__finder.Device.CurrentConfig.Average = reference_average_count;
					__finder.Device.WriteConfig();
				}

				__finder.Device.ReadLightSourceState();
				LightSourceControl.LightSourceState light_source_state = __finder.Device.CurrentLightSourceState.State;

				if(light_source_state == LightSourceControl.LightSourceState.Error)
					throw new Finder.LightSourceDamagedException(Catalog.GetString("Cannot determine light source status: Device returned error."));

				Console.WriteLine("Start Transflectance Insert referencing");

				if(this.__sample_holder_position_check == true)
				{

					// Off-center holder: the insert reference is cleared and the method returns
					// without scanning. The caller then clears the request and goes Idle.
					if(Device.GetSampleHolderPosition() != SampleHolderPosition.Center)
					{
						Exception e = new SampleHolderPositionException("Fluid measurement is only allowed on sample center holder position");

						// delete reference
						this.__current_transflectance_reference_spectrum = null;
						this.__transflectance_reference_timestamp = DateTime.MinValue;

						if(Exception == null)
							return;

						Exception(e);
						return;
					}
				}

				this.Device.SetFinderPosition((int)FinderLightPathType.Transflectance, null, false);

				Device.SetFinderStatus(FinderStatusType.Acquisition);

				// This scan through the transflectance path becomes the insert white reference.
				reference = __finder.Device.Single(!StabilizedLightSource, null);

				Console.WriteLine("Start referencing");

				__finder.Device.SetFinderStatus(FinderStatusType.Busy);
				this.__AcquireReferences(out black, out white, out oxide, __finder.ProbeType);

				__current_int_dark = CalculateDarkSpectrum(black, white);

				if(__auto_save_spectra == true && string.IsNullOrEmpty(__output_dir_path) == false)
					this.SaveReferenceSpectrum(__current_int_dark, "dark", "Dark");

				Device.SetFinderStatus(FinderStatusType.Idle);
				__finder.Device.SetFinderPosition((int)FinderLightPathType.Sample, null, true);
			}

			try
			{
				// Only InvalidTransflectReferenceException is caught. Any other exception from the
				// check ends the loop.
				ReferenceChecks rc = new ReferenceChecks(__processor_for_correction);

				rc.CheckTransflectanceInsert(
				    reference,
				    white,
				    new DarkIntensity(__current_int_dark),
				    true);
			}
			catch(InvalidTransflectReferenceException ex)
			{
				// delete reference
				__current_transflectance_reference_spectrum = null;

				// Both processors lose the insert white reference, so processing cannot use a
				// rejected one.
				__processor_for_correction.ExternalSampleInsertWhiteReference = null;
				__processor_for_processing.ExternalSampleInsertWhiteReference = null;

				this.__transflectance_reference_timestamp = DateTime.MinValue;


				if(Exception == null)
					return;

				Exception(ex);
				return;
			}

			// References reach the correction processor only after the check passes.
			__processor_for_correction.DarkReference = __current_int_dark;
			__processor_for_correction.FixTwoGlassBlackReference = black;
			__processor_for_correction.FixTwoGlassWhiteReference = white;
			__processor_for_correction.FixTwoGlassOxideReference = oxide;
			__processor_for_correction.ExternalTransflectanceWhiteReference = reference;

			__current_fix2glass_black = __processor_for_correction.FixTwoGlassBlackReference;
			__current_fix2glass_white = __processor_for_correction.FixTwoGlassWhiteReference;
			__current_fix2glass_oxide = __processor_for_correction.FixTwoGlassOxideReference;
			__current_transflectance_reference_spectrum = __processor_for_correction.ExternalTransflectanceWhiteReference;
			__current_transflectance_reference_spectrum.SpectrumType = SpectrumType.ExternalFluidWhite;

			if(__auto_save_spectra == true && string.IsNullOrEmpty(__output_dir_path) == false)
			{
				SaveReferenceSpectrum(__current_fix2glass_black, "extblack", "Black Reference");
				SaveReferenceSpectrum(__current_fix2glass_white, "extzenith", "White Reference");
				SaveReferenceSpectrum(__current_fix2glass_oxide, "intoxid", "Oxide");
				SaveReferenceSpectrum(__current_transflectance_reference_spectrum, "emptydie", "Transflectance Insert");
			}

			this.__transflectance_reference_timestamp = DateTime.Now;
		}


		/// <summary>
		/// Raises StartSampleAcquisition, re-references in reflectance mode, and scans the sample
		/// with the sample average count. It saves the raw spectrum, processes it, raises
		/// NewProcessedSpectrum and clears the insert reference.
		/// </summary>
		private void __AcquireSample()
		{
			if(this.StartSampleAcquisition != null)
				this.StartSampleAcquisition();

			if(State == StateType.Close)
				return;

			// Reflectance goes Busy; transflectance keeps the AcquisitionRequest state until the
			// scan starts.
			if(this.TransflectanceMode == false)
				this.State = StateType.Busy;

			if(this.AutoAcquisitionSequence)
				this.BeginAcquisitionSequence();

			ushort average_count, reference_average_count;

			Spectrum oxide;
			Spectrum white;
			Spectrum black;
			Spectrum sample;

			average_count           = this.AverageCount;
			reference_average_count = this.ReferenceAverageCount;

			// In reflectance mode every sample gets fresh black, white, oxide and dark references.
			// Transflectance uses those from the last insert acquisition.
			if(this.TransflectanceMode == false) lock(this)
				{
					Console.WriteLine("Start presampling referencing");

					if(reference_average_count != __finder.Device.CurrentConfig.Average)
					{
						Console.WriteLine("Write Average: " + reference_average_count.ToString());
						__finder.Device.CurrentConfig.Average = reference_average_count;
						__finder.Device.WriteConfig();
					}

					__finder.Device.ReadLightSourceState();

					LightSourceControl.LightSourceState light_source_state = __finder.Device.CurrentLightSourceState.State;

					if(light_source_state == LightSourceControl.LightSourceState.Error)
						throw new Finder.LightSourceDamagedException(Catalog.GetString("Cannot determine light source status: Device returned error."));

					__finder.Device.SetFinderStatus(FinderStatusType.Busy);

					this.__AcquireReferences(out black, out white, out oxide, __finder.ProbeType);

					__current_int_dark = CalculateDarkSpectrum(black, white);

					if(__auto_save_spectra == true && string.IsNullOrEmpty(__output_dir_path) == false)
						this.SaveReferenceSpectrum(__current_int_dark, "dark", "Dark");

					__processor_for_correction.DarkReference = __current_int_dark;
					__processor_for_correction.FixTwoGlassBlackReference = black;
					__processor_for_correction.FixTwoGlassWhiteReference = white;
					__processor_for_correction.FixTwoGlassOxideReference = oxide;

					__current_fix2glass_black = __processor_for_correction.FixTwoGlassBlackReference;
					if(NewCorrectedBlackFxSpectrumAcquired != null)
						NewCorrectedBlackFxSpectrumAcquired(__current_fix2glass_black.Clone());

					__current_fix2glass_white = __processor_for_correction.FixTwoGlassWhiteReference;
					if(NewCorrectedWhiteFxSpectrumAcquired != null)
						NewCorrectedWhiteFxSpectrumAcquired(__current_fix2glass_white.Clone());

					__current_fix2glass_oxide = __processor_for_correction.FixTwoGlassOxideReference;

					if(__auto_save_spectra == true && string.IsNullOrEmpty(__output_dir_path) == false)
					{
						SaveReferenceSpectrum(__current_fix2glass_black, "extblack", "Black Reference");
						SaveReferenceSpectrum(__current_fix2glass_white, "extzenith", "White Reference");
						SaveReferenceSpectrum(__current_fix2glass_oxide, "intoxid", "Oxide");
					}
				}

			State = StateType.AcquireExternalSpectrum;

			lock(this)
			{
				// __AcquireReferences restored the average it found at entry, so the sample
				// average is set again here.
				if(average_count != __finder.Device.CurrentConfig.Average)
				{
					Console.WriteLine("Write Average: " + average_count.ToString());
					__finder.Device.CurrentConfig.Average = average_count;
					__finder.Device.WriteConfig();
				}

				__finder.Device.SetFinderStatus(FinderStatusType.Acquisition);

				// A FinderXStandard probe in reflectance uses the EmptySlide path with a triplet
				// line scan. Transflectance or any other probe type scans once on the
				// transflectance path.
				if(this.TransflectanceMode == false && __finder.ProbeType == ProbeType.FinderXStandard)
				{
					Device.SetFinderPosition((int)FinderLightPathType.EmptySlide, null, false);

					sample = Device.SingleLineScan(this.AverageCount, Obrinex.SGS.Common.Spectrometer.TriggerType.TripletScanCustom, !this.StabilizedLightSource, null);
				}
				else
				{
					if(this.TransflectanceMode == true && this.__sample_holder_position_check == true)
					{
						// Off-center holder: it returns without a sample and leaves the finder
						// status at Acquisition. __AcquisitionRequest then sets Idle.
						if(Device.GetSampleHolderPosition() != SampleHolderPosition.Center)
						{
							Exception e = new SampleHolderPositionException("Fluid measurement is only allowed on sample center holder position");

							// delete reference
							this.__current_transflectance_reference_spectrum = null;
							this.__transflectance_reference_timestamp = DateTime.MinValue;

							if(Exception == null)
								return;

							Exception(e);
							return;
						}
					}

					Device.SetFinderPosition((int)FinderLightPathType.Transflectance, null, false);

					sample = Device.Single(!this.StabilizedLightSource, null);
				}

				// The light path goes back to the sample position after either kind of scan.
				Device.SetFinderPosition((int)FinderLightPathType.Sample, null, false);
			}

			State = StateType.Busy;

			lock(this)
				__finder.Device.SetFinderStatus(FinderStatusType.Idle);

			if(this.AutoAcquisitionSequence)
				this.EndAcquisitionSequence();

			// For example, "run1" becomes "run1_". An empty name becomes the timestamp in
			// yyyy-MM-dd_HH-mm-ss format plus "_".
			string series_name = SeriesName;
			if(string.IsNullOrEmpty(series_name))
				series_name = sample.Timestamp.ToString("yyyy-MM-dd_HH-mm-ss");
			if(string.IsNullOrEmpty(series_name) == false)
				series_name = series_name + "_";

			AddComment(sample);

			if(this.TransflectanceMode == false)
				sample.SpectrumType = SpectrumType.SolidSpecimen;
			else
				sample.SpectrumType = SpectrumType.FluidSpecimen;

			__processor_for_correction.SetSampleRawspectrumData(sample);
			sample.Label = series_name;

			if(__auto_save_spectra == true && string.IsNullOrEmpty(__output_dir_path) == false)
				CSV.Write(sample, Path.Combine(OutputDirPath, series_name));

			Spectrum processed_sample = __ProcessSampleSpectrum(sample);

			processed_sample.SpectrumType = this.TransflectanceMode == false ? SpectrumType.ProcessedSolidSpecimen : SpectrumType.ProcessedFluidSpecimen;

			if(NewProcessedSpectrum != null)
				NewProcessedSpectrum(processed_sample);

			// After every sample the insert reference is dropped, so the next fluid sample needs a
			// new ExtTransflectanceInsert acquisition to have one.
			__current_transflectance_reference_spectrum = null;
			__transflectance_reference_timestamp = DateTime.MinValue;
		}


		/// <summary>
		/// Copies the current references onto the processing processor and processes the sample,
		/// which throws if the iteration limit is reached. It also raises the corrected-sample
		/// event with a clone of the processor's last corrected spectrum.
		/// </summary>
		private Spectrum __ProcessSampleSpectrum(Spectrum sample)
		{
			if(__processor_for_processing == null)
				throw new Exception("Cannot process sample spectrum with uninitialized spectrum processor");

			__processor_for_processing.DarkReference = __current_int_dark;
			__processor_for_processing.FixTwoGlassBlackReference = __current_fix2glass_black;
			__processor_for_processing.FixTwoGlassWhiteReference = __current_fix2glass_white;
			__processor_for_processing.FixTwoGlassOxideReference = __current_fix2glass_oxide;

			// Reflectance processing gets no insert reference.
			__processor_for_processing.ExternalTransflectanceWhiteReference = this.TransflectanceMode == true ? __current_transflectance_reference_spectrum : null;

			Spectrum processed_sample = __processor_for_processing.Process(sample);

			Spectrum corrected_sample = __processor_for_processing.LastCorrectedSampleSpectrum;
			if(NewCorrectedSampleFxSpectrumAcquired != null)
				NewCorrectedSampleFxSpectrumAcquired(corrected_sample.Clone());

			return processed_sample;
		}


		/// <summary>
		/// Takes black, then oxide, then white with the reference average. It clears the stored
		/// references and rethrows on failure, and always restores the average the device had at
		/// entry.
		/// </summary>
		private void __AcquireReferences(
		    out Spectrum    black,
		    out Spectrum    white,
		    out Spectrum    oxide,
		    ProbeType        probe_type)
		{
			DateTime start_time = DateTime.Now;

			if(Device == null)
				throw new Exception(Catalog.GetString("No device found"));

			ushort original_average_count = Device.CurrentConfig.Average;

			try
			{
				ushort average_count = this.ReferenceAverageCount;

				Console.WriteLine("Write Average: " + average_count.ToString());
				Device.CurrentConfig.Average = average_count;
				Device.WriteConfig();

				black = __AcquireReferenceSpectrum(SpectrumType.FixTwoGlassBlackMeasurement, probe_type);
				oxide = __AcquireReferenceSpectrum(SpectrumType.FixTwoGlassOxide, probe_type);
				white = __AcquireReferenceSpectrum(SpectrumType.FixTwoGlassWhite, probe_type);

				TimeSpan elapsed = DateTime.Now - start_time;
			}
			catch(Exception)
			{
				// Clears the stored references so the getters report null instead of a partly
				// replaced set.
				ResetReferences();
				throw;
			}
			finally
			{
				// Runs on success and failure alike, so the device is left at its previous average
				// count.
				Console.WriteLine("Write Average: " + original_average_count.ToString());
				Device.CurrentConfig.Average = original_average_count;
				Device.WriteConfig();
			}
		}

		private void ResetReferences()
		{
			__current_fix2glass_black = null;
			__current_fix2glass_white = null;
			__current_fix2glass_oxide = null;
		}


		/// <summary>
		/// Maps each of the three reference types to its wheel position and scans once. The
		/// spectrum is stamped with the finder's current ProbeType. Any other type throws.
		/// </summary>
		private Spectrum __AcquireReferenceSpectrum(SpectrumType spectrum_type, ProbeType probe_type)
		{
			Console.WriteLine("Invoking AsyncStabilizedFinderX.__AcquireReferenceSpectrum(SpectrumType." + spectrum_type.ToString() + ", ProbeType." + probe_type.ToString() + ")...");

			int lightpath;

			switch(spectrum_type)
			{
			case SpectrumType.FixTwoGlassOxide:
				lightpath = (int)FinderLightPathType.Oxide;
				break;
			case SpectrumType.FixTwoGlassBlackMeasurement:
				lightpath = (int)FinderLightPathType.Black;
				break;
			case SpectrumType.FixTwoGlassWhite:
				lightpath = (int)FinderLightPathType.White;
				break;
			default:
				throw new Exception(String.Format(Catalog.GetString("Invalid spectrum type for acquiring reference spectrum: {0}"), spectrum_type));
			}

			Device.SetFinderPosition(lightpath, null, false);

			Spectrum reference = Device.Single(!StabilizedLightSource, null);

			reference.ProbeType = ProbeType;

			reference.SpectrumType = spectrum_type;

			return reference;
		}

		/// <summary>
		/// Polls every 20 ms until State is Idle or Busy and no request is pending; &amp;&amp;
		/// binds tighter than ||. It runs idle_task on the caller's thread each pass and throws
		/// TimeoutException after timeout milliseconds.
		/// </summary>
		public void WaitForIdleOrWarmup(int timeout, IdleTaskHandler idle_task)
		{
			DateTime start = DateTime.Now;

			while(State != StateType.Idle && State != StateType.Busy || AcquisitionRequest != AcquisitionType.None)
			{
				if((DateTime.Now - start).TotalMilliseconds > timeout)
				{
					throw new TimeoutException(String.Format(Catalog.GetString("Timeout while waiting for Idle or Warmup state. Current state is {0}."), State.ToString()));
				}

				if(idle_task != null)
					idle_task();

				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Like WaitForIdleOrWarmup, but Busy does not count. A device still warming up therefore
		/// ends in a timeout unless it reaches Idle in time.
		/// </summary>
		public void WaitForIdle(int timeout, IdleTaskHandler idle_task)
		{
			DateTime start = DateTime.Now;

			while(State != StateType.Idle || AcquisitionRequest != AcquisitionType.None)
			{
				if((DateTime.Now - start).TotalMilliseconds > timeout)
				{
					throw new TimeoutException(String.Format(Catalog.GetString("Timeout while waiting for Idle state. Current state is {0}."), State.ToString()));
				}

				if(idle_task != null)
					idle_task();

				Thread.Sleep(20);
			}
		}

		public void BeginAcquisitionSequence()
		{
			lock(this)
			{
				__acquisition_sequence_running = true;
			}
		}

		/// <summary>
		/// Returns the wheel to the sample position before clearing the flag.
		/// </summary>
		public void EndAcquisitionSequence()
		{
			lock(this)
			{
				__finder.Device.SetFinderPosition((int)FinderLightPathType.Sample, null, true);
				__acquisition_sequence_running = false;
			}
		}

		/// <summary>
		/// Appends on every call, so each call adds one more "remarks:" line.
		/// </summary>
		private void AddComment(Spectrum spectrum)
		{
			if(!String.IsNullOrEmpty(Comment))
				spectrum.Comment += "remarks: " + this.Comment + "\n";
		}

		/// <summary>
		/// Does nothing during Close, with no output directory or with auto-save off. Otherwise it
		/// writes to a subfolder named by dir_path, created if missing. The file name is the
		/// spectrum Id minus its first two characters plus "_" and type; for example, "ab123" with
		/// "dark" gives "123_dark".
		/// </summary>
		private void SaveReferenceSpectrum(Spectrum spectrum, string type, string dir_path)
		{
			if(State == StateType.Close)
				return;

			if(String.IsNullOrEmpty(OutputDirPath) || __auto_save_spectra == false)
				return;

			dir_path = Path.Combine(OutputDirPath, dir_path);
			Directory.CreateDirectory(dir_path);

			String filename;
			filename = spectrum.Id.Substring(2, spectrum.Id.Length - 2);
			filename += "_" + type;

			AddComment(spectrum);

			CSV.Write(spectrum, Path.Combine(dir_path, filename));
		}



		/// <summary>
		/// HCL_DISABLE_TEMP_GRADIENT set to "1" turns the limit into double.MaxValue. Otherwise the
		/// override is parsed with invariant culture. A value that does not parse throws during
		/// type initialisation, which surfaces as TypeInitializationException.
		/// </summary>
		private static double GetMinTempGradientLimit()
		{
			var SGS1_TEMP_GRAD = Environment.GetEnvironmentVariable("HCL_DISABLE_TEMP_GRADIENT");
			if(SGS1_TEMP_GRAD != null && SGS1_TEMP_GRAD == "1")
				return double.MaxValue;

			var min_temperature = Environment.GetEnvironmentVariable("FINDER_MIN_TEMP_GRADIENT_LIMIT");
			if(min_temperature != null)
				return double.Parse(min_temperature, CultureInfo.InvariantCulture);

			return DEFAULT_MIN_TEMP_GRADIENT_LIMIT;
		}

		/// <summary>
		/// Same rules as the minimum gradient limit, read from FINDER_MAX_TEMP_GRADIENT_LIMIT.
		/// </summary>
		private static double GetMaxTempGradientLimit()
		{
			var SGS1_TEMP_GRAD = Environment.GetEnvironmentVariable("HCL_DISABLE_TEMP_GRADIENT");
			if(SGS1_TEMP_GRAD != null && SGS1_TEMP_GRAD == "1")
				return double.MaxValue;

			var max_temperature = Environment.GetEnvironmentVariable("FINDER_MAX_TEMP_GRADIENT_LIMIT");
			if(max_temperature != null)
				return double.Parse(max_temperature, CultureInfo.InvariantCulture);

			return DEFAULT_MAX_TEMP_GRADIENT_LIMIT;
		}

		/// <summary>
		/// Same rules, for the gradient-of-gradient limit used while Busy.
		/// </summary>
		private static double GetMinTempGradientGradientLimit()
		{
			var SGS1_TEMP_GRAD = Environment.GetEnvironmentVariable("HCL_DISABLE_TEMP_GRADIENT");
			if(SGS1_TEMP_GRAD != null && SGS1_TEMP_GRAD == "1")
				return double.MaxValue;

			var min_temperature = Environment.GetEnvironmentVariable("FINDER_MIN_TEMP_GRADIENT_GRADIENT_LIMIT");
			if(min_temperature != null)
				return double.Parse(min_temperature, CultureInfo.InvariantCulture);

			return DEFAULT_MIN_TEMP_GRADIENT_GRADIENT_LIMIT;
		}

		/// <summary>
		/// Same rules, for the gradient-of-gradient limit used while Idle.
		/// </summary>
		private static double GetMaxTempGradientGradientLimit()
		{
			var SGS1_TEMP_GRAD = Environment.GetEnvironmentVariable("HCL_DISABLE_TEMP_GRADIENT");
			if(SGS1_TEMP_GRAD != null && SGS1_TEMP_GRAD == "1")
				return double.MaxValue;

			var max_temperature = Environment.GetEnvironmentVariable("FINDER_MAX_TEMP_GRADIENT_GRADIENT_LIMIT");
			if(max_temperature != null)
				return double.Parse(max_temperature, CultureInfo.InvariantCulture);

			return DEFAULT_MAX_TEMP_GRADIENT_GRADIENT_LIMIT;
		}
	}
}
