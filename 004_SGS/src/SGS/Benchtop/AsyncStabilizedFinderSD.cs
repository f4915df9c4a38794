/*
 * Drives a spectrometer device from one background thread as a state machine. Start sets Init and
 * launches __DoRunDeviceLoop. The loop dispatches on State to initialize the hardware, to sample
 * temperatures and choose between Busy (warming up) and Idle, or to serve a pending acquisition
 * request. Other threads steer it through AcquisitionRequest and the configuration properties, and
 * get results through events raised on the device thread. Dark, internal wavelength, internal
 * white, external reference and sample spectra are taken through the wrapped StabilizedFinderSD
 * and cached between requests. Most shared fields are guarded by lock(this). Stop sets Close and
 * waits for the thread to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

using Obrinex.Common;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.IO;
using static Obrinex.Spectroscopy.Math.LevenbergMarquardt;
using Obrinex.Spectroscopy.Processing;
using Obrinex.SGS.Benchtop.FinderSetup;
using Obrinex.SGS.SerialInterface;
using Obrinex.Unix;

namespace Obrinex.SGS.Benchtop
{
    /// <summary>
    /// Provides an asynchronous interface to <see cref="Finder"/>.
    /// </summary>
    public class AsyncStabilizedFinderSd
    {
        // filter factor used to smooth the derivative dT_SGS/dT_Finder
        private const double QFILTER_FACTOR = 0.1;

        // defaults of temperature gradient limits
        private const double DEFAULT_MIN_TEMP_GRADIENT_LIMIT = 1.5;              // 1.5 K/h
        private const double DEFAULT_MAX_TEMP_GRADIENT_LIMIT = 2.5;              // 2.5 K/h
        private const double DEFAULT_MIN_TEMP_GRADIENT_GRADIENT_LIMIT = 0.15;    // 0.15 K/h/h
        private const double DEFAULT_MAX_TEMP_GRADIENT_GRADIENT_LIMIT = 0.2;     // 0.2 K/h/h

        /// <summary>
        /// Each limit is read once, when the type is first initialized, by the matching Get method
        /// below, so later changes to the environment have no effect. With
        /// HCL_DISABLE_TEMP_GRADIENT set to "1" all four limits become double.MaxValue. A gradient
        /// still fails its test while UpdateStatus reports the double.MaxValue placeholder, because
        /// Math.Abs(double.MaxValue) &lt; double.MaxValue is false.
        /// </summary>
        public static readonly double MinTempGradientLimit = GetMinTempGradientLimit();
        public static readonly double MaxTempGradientLimit = GetMaxTempGradientLimit();
        public static readonly double MinTempGradientGradientLimit = GetMinTempGradientGradientLimit();
        public static readonly double MaxTempGradientGradientLimit = GetMaxTempGradientGradientLimit();

        /// <summary>
        /// Offset added to the autonomous target temperature in __WarmupOrIdle to decide when fast
        /// warmup ends; it defaults to 0. For example, with a target of 40 and an offset of -2,
        /// fast warmup switches to standard once the SGS temperature reaches 38.
        /// </summary>
        public static readonly double FastWarmupTemperatureOffset = Misc.ParseDoubleFromEnv("HCL_FAST_WARMUP_TEMP_OFFSET", 0);

        /// <summary>
        /// Represents an acquisition type (internal references, sample or else).
        /// </summary>
        public enum AcquisitionType
        {
            /// <summary>
            /// IntDark
            /// </summary>
            IntDark,

            /// <summary>
            /// Spectralon
            /// </summary>
            ExtWhite,

            /// <summary>
            /// Black surface
            /// </summary>
            ExtEmpty,

            /// <summary>
            /// Labsphere
            /// </summary>
            Labsphere,

            /// <summary>
            /// Specimen
            /// </summary>
            Sample,

            /// <summary>
            /// Transflection insert
            /// </summary>
            ExtTransflectanceInsert,

            /// <summary>
            /// External and internal references
            /// </summary>
            InternalReferences,

            /// <summary>
            /// No acquisition
            /// </summary>
            None,

            /// <summary>
            /// Internal white reference
            /// </summary>
            InternalWhite,

            /// <summary>
            /// Internal black reference
            /// </summary>
            InternalEmpty,

            /// <summary>
            /// Spinner white reference
            /// </summary>
            SpinnerWhite,

            /// <summary>
            /// Spinner black reference
            /// </summary>
            SpinnerEmpty,
        };

        /// <summary>
        /// Reported through NewInfo. RepeatRecalibration is sent when fitting the wavelength
        /// correction throws MaxIterationNumberException; the recalibration is then redone on a
        /// later attempt.
        /// </summary>
        public enum InfoType
        {
            None,
            RepeatRecalibration,
        }

        /// <summary>
        /// Temperature info for temperature change event.
        /// </summary>
        [DataContract]
        public class TemperatureInfo
        {
            /// <summary>
            /// Snapshot of one temperature sample and its derived gradients. The setters are
            /// private, so changed copies are made only inside the class, through the copy
            /// constructor or the object initializer in ToJson. The JSON serializer writes only the
            /// [DataMember] properties.
            /// </summary>
            [DataMember]
            public long Timestamp { get; private set; } // seconds since 1970-01-01 00:00:00

            [DataMember]
            public long DataCount { get; private set; }

            [DataMember]
            public double SgsTemperature { get; private set; }

            [DataMember]
            public double FinderTemperature { get; private set; }

            [DataMember]
            public double SgsTemperatureGradient { get; private set; }

            [DataMember]
            public double FinderTemperatureGradient { get; private set; }

            [DataMember]
            public double SgsTemperatureGradientGradient { get; private set; }

            /// <summary>
            /// UpdateStatus passes the current history length as data_count, and double.MaxValue
            /// for any gradient that cannot be computed yet.
            /// </summary>
            public TemperatureInfo(int data_count,
                                   double sgs_temperature,
                                   double finder_temperature,
                                   double sgs_temperature_gradient,
                                   double finder_temperature_gradient,
                                   double sgs_temperature_gradient_gradient)
            {
                // Stamped with local DateTime.Now when built, so each new snapshot in UpdateStatus
                // carries its own time, while copies keep the time of their source.
                Timestamp = Misc.GetEpochSeconds(DateTime.Now);
                DataCount = data_count;
                SgsTemperature = sgs_temperature;
                FinderTemperature = finder_temperature;
                SgsTemperatureGradient = sgs_temperature_gradient;
                FinderTemperatureGradient = finder_temperature_gradient;
                SgsTemperatureGradientGradient = sgs_temperature_gradient_gradient;
            }

            /// <summary>
            /// Copies every value, including Timestamp. Used to hand out snapshots, so the instance
            /// held in __temperature_info is never given to callers or event handlers.
            /// </summary>
            public TemperatureInfo(TemperatureInfo temperature_info)
            {
                Timestamp = temperature_info.Timestamp;
                DataCount = temperature_info.DataCount;
                SgsTemperature = temperature_info.SgsTemperature;
                FinderTemperature = temperature_info.FinderTemperature;
                SgsTemperatureGradient = temperature_info.SgsTemperatureGradient;
                FinderTemperatureGradient = temperature_info.FinderTemperatureGradient;
                SgsTemperatureGradientGradient = temperature_info.SgsTemperatureGradientGradient;
            }

            /// <summary>
            /// Gradients above 1000 are shown as NaN. UpdateStatus stores double.MaxValue while
            /// fewer than RegressionCount samples exist, and printing that placeholder would mean
            /// nothing.
            /// </summary>
            public override string ToString()
            {
                return string.Format("[TemperatureInfo: Timestamp={0}, DataCount={1}, SgsTemperature={2:f2}, FinderTemperature={3:f2}, SgsTemperatureGradient={4:f2}, FinderTemperatureGradient={5:f2}, SgsTemperatureGradientGradient={6:f2}]",
                                     Timestamp,
                                     DataCount,
                                     SgsTemperature,
                                     FinderTemperature,
                                     SgsTemperatureGradient > 1000 ? double.NaN : SgsTemperatureGradient,
                                     FinderTemperatureGradient > 1000 ? double.NaN : FinderTemperatureGradient,
                                     SgsTemperatureGradientGradient > 1000 ? double.NaN : SgsTemperatureGradientGradient);
            }

            public string ToJson()
            {
                // Applies the same placeholder-to-NaN mapping as ToString, but on a copy, so this
                // instance keeps its stored values.
                var temp_info = new TemperatureInfo(this)
                {
                    SgsTemperatureGradient = SgsTemperatureGradient > 1000 ? double.NaN : SgsTemperatureGradient,
                    FinderTemperatureGradient = FinderTemperatureGradient > 1000 ? double.NaN : FinderTemperatureGradient,
                    SgsTemperatureGradientGradient = SgsTemperatureGradientGradient > 1000 ? double.NaN : SgsTemperatureGradientGradient
                };

                // The memory stream receives UTF-8 JSON built from the copy's [DataMember]
                // properties; the bytes are then decoded back into a string.
                var serializer = new DataContractJsonSerializer(temp_info.GetType());
                using (MemoryStream ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, temp_info);
                    return Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
                }
            }
        }

        /// <summary>
        /// Set in UpdateStatus from the LightSourceReady return value: positive means Stabilizing,
        /// zero Ready, negative Damaged. Without a stabilized light source a positive value is
        /// treated as zero.
        /// </summary>
        public enum LightSourceStateType
        {
            // Light source is warming up
            Stabilizing,

            // Light source is ready
            Ready,

            // No light emission
            Damaged
        }

        /// <summary>
        /// Only Init, Busy, Idle, AcquisitionRequest and Close select work in __DoRunDeviceLoop.
        /// The other values mark steps inside an acquisition and are set so StateChanged can report
        /// them.
        /// </summary>
        public enum StateType
        {
            // unknown state
            Unknown,

            // Init board, sent when connection is established
            Init,

            // Busy
            Busy,

            // Idle
            Idle,

            // acquisition is requested
            AcquisitionRequest,

            // acquire external spectrum
            AcquireExternalSpectrum,

            // acquire an internal (oxid) reference
            InternalWavelengthReference,

            // acquire an internal (white) spectrum
            InternalWhiteReference,

            // spectrometer dark intensity is acquired
            DarkIntensity,

            // random delay
            RandomDelay,

            // wait for light source
            WaitForLightSource,

            // close device
            Close
        }

        /// <summary>
        /// __warmup_type starts as Fast and is switched to Standard at most once, in
        /// __WarmupOrIdle. The State setter uses it to choose between the FastWarmup and Busy
        /// finder status.
        /// </summary>
        public enum WarmupType
        {
            // Standard warmup
            Standard,

            // Fast warmup
            Fast,
        }

        public delegate void StateChangedHandler(StateType state);
        public delegate void TemperaturesChangedHandler(TemperatureInfo temp_info);
        public delegate void TemperatureStatusChangedHandler(bool stable);
        public delegate void NewInfoHandler(InfoType info);
        public delegate void StartSpecimenAcquisitionHandler();
        public delegate void NewProcessedSpecimenSpectrumHandler(Spectrum spectrum);
        public delegate void CloseHandler();
        public delegate void ExceptionHandler(Exception ex);

        /// <summary>
        /// All events are raised on the device thread, not on the caller's. StateChanged is raised
        /// while the instance lock is held, so its handlers run inside that lock.
        /// </summary>
        public event StateChangedHandler StateChanged;
        public event TemperaturesChangedHandler TemperatureChanged;
        /// <summary>
        /// SgsGradientChanged and SgsTemperatureChanged are raised only while __WarmupOrIdle finds
        /// the device unstable. They report whether the gradient test and the target temperature
        /// test pass.
        /// </summary>
        public event TemperatureStatusChangedHandler SgsGradientChanged;
        public event TemperatureStatusChangedHandler SgsTemperatureChanged;
        public event NewInfoHandler NewInfo;
        /// <summary>
        /// StartSampleAcquisition fires once before a sample series; NewProcessedSpectrum fires
        /// once for each processed sample.
        /// </summary>
        public event StartSpecimenAcquisitionHandler StartSampleAcquisition;
        public event NewProcessedSpecimenSpectrumHandler NewProcessedSpectrum;
        public event CloseHandler Close;
        /// <summary>
        /// Receives plausibility failures and missing-reference errors, which do not end the loop.
        /// It also receives any exception that escapes the loop just before the loop ends.
        /// </summary>
        public event ExceptionHandler Exception;

        /// <summary>
        /// Created in the constructor and started by Start. A Thread can be started only once, so
        /// Start cannot run a second time on the same instance.
        /// </summary>
        private Thread do_run_device_loop;
        private StabilizedFinderSD __finder;
        /// <summary>
        /// Set by the device thread while it runs and cleared in its finally block; Stop polls it
        /// to know when shutdown is complete.
        /// </summary>
        private volatile bool __thread_running;
        private volatile bool __stop_request;
        /// <summary>
        /// These volatile flags are written from caller threads through the properties, without
        /// locking, and read by the device thread.
        /// </summary>
        private volatile bool __stabilization_is_active = true;
        private volatile bool __stabilized_light_source = true;
        private volatile bool __check_plausibility = true;
        private volatile bool __transflectance_mode = true;
        private volatile bool __random_delay;
        private volatile bool __white_reference_mode;
        /// <summary>
        /// Number of most recent temperature samples used for each regression in UpdateStatus.
        /// Until this many samples exist, the gradients stay at double.MaxValue.
        /// </summary>
        private volatile int __regression_count = 120;
        /// <summary>
        /// Set by the State and AcquisitionRequest setters to cut short the one-second wait in
        /// __WarmupOrIdle; __WarmupOrIdle sets it again at the start of each pass.
        /// </summary>
        private volatile bool __break_idle;
        private volatile bool __auto_save_spectra;
        /// <summary>
        /// Becomes true the first time a stability test passes. Nothing here clears it again, so
        /// the fan setup guarded by it runs only once.
        /// </summary>
        private volatile bool __device_is_stable;
        /// <summary>
        /// Fraction of the light source wait already elapsed, computed in __AcquireDarkIntensity;
        /// it stays -1 until that wait has run.
        /// </summary>
        private double __progress = -1;
        private int __acquisition_count = 1;
        private int __acquisition_index;
        private ushort __average_count = 500;
        private double __idle_timeout_minutes;
        /// <summary>
        /// Dark baseline from __AcquireDarkIntensity. __di0 and __sigma0 are the mean and standard
        /// deviation of the dark spectrum; __add_data_di0 is the white master's scaled AddData[2]
        /// at that time. A zero in any of them marks the baseline as missing, and
        /// __AcquisitionRequest then acquires it again.
        /// </summary>
        private double __di0, __sigma0, __add_data_di0;
        private double __light_source_eta_wait_seconds;
        private double __random_delay_wait_seconds;
        /// <summary>
        /// Static, so one value is shared by every instance.
        /// </summary>
        private static double __light_source_wait_minutes = 5;
        private string __series_name = string.Empty;
        private string __comment = string.Empty;
        private string __white_reference_serial = string.Empty;
        private string __black_reference_serial = string.Empty;
        private string __probe_reference_serial = string.Empty;
        private string __output_dir_path = string.Empty;
        /// <summary>
        /// DateTime.MinValue marks a reference as not acquired or invalidated; a successful
        /// acquisition stores DateTime.Now.
        /// </summary>
        private DateTime __extwhite_timestamp = DateTime.MinValue;
        private DateTime __extempty_timestamp = DateTime.MinValue;
        private DateTime __transflectance_reference_timestamp = DateTime.MinValue;
        /// <summary>
        /// Time of the last internal recalibration. In RecalibrationMode.Auto,
        /// __UpdateRecalibration measures again once __int_recalibration_timespan (one hour by
        /// default) has passed since this time.
        /// </summary>
        private DateTime __int_recalibration_timestamp = DateTime.MinValue;
        private TimeSpan __int_recalibration_timespan = new TimeSpan(1, 0, 0);
        private volatile AcquisitionType __acquisition_type = AcquisitionType.None;
        /// <summary>
        /// Set by the IdleTimeoutMinutes setter. The device thread writes the value to the device
        /// on its next __WarmupOrIdle pass and then clears the flag.
        /// </summary>
        private bool __need_write_idle_timeout;
        /// <summary>
        /// __white_master and __dark_master come from __AcquireDarkIntensity. The __current_int_*
        /// spectra, together with __current_di, form the cache that __UpdateRecalibration refills
        /// or hands out as clones.
        /// </summary>
        private Spectrum __white_master, __dark_master, __current_transflectance_reference_spectrum, __current_int_dark, __current_int_white, __current_int_oxid;
        private double __current_di;
        private volatile StateType __state;
        private volatile LightSourceStateType __light_source_state;
        private volatile WarmupType __warmup_type = WarmupType.Fast;
        private volatile bool __acquisition_sequence_running;
        /// <summary>
        /// When true, the next State assignment is processed even if the value is unchanged, so the
        /// finder status is sent again; the setter clears it.
        /// </summary>
        private volatile bool __force_state_change;
        /// <summary>
        /// While true, every State assignment is dropped.
        /// </summary>
        private volatile bool __ignore_state_changes;
        private volatile bool __finder_fan_speed_active;
        private DateTime __start_time;
        /// <summary>
        /// Three parallel lists with one entry per UpdateStatus call: hours since __start_time, SGS
        /// temperature and finder temperature. They must stay equal in length, because UpdateStatus
        /// takes matching ranges from all three.
        /// </summary>
        private List<double> __times = new List<double>();
        private List<double> __sgs_temperatures = new List<double>();
        private List<double> __finder_temperatures = new List<double>();
        /// <summary>
        /// Last smoothed value of the gradient's gradient. NaN means there is no value yet, so the
        /// first one is taken unfiltered; __Init does not reset it.
        /// </summary>
        private double __last_sgs_gradient_gradient = double.NaN;
        /// <summary>
        /// Latest snapshot. UpdateStatus replaces it under a lock on this object, and readers copy
        /// it under the same lock.
        /// </summary>
        private TemperatureInfo __temperature_info = new TemperatureInfo(0, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
        /// <summary>
        /// Last message logged by the State getter, kept so that repeated identical reads are not
        /// printed again.
        /// </summary>
        private string __last_state_debug_msg;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name='dev'>
        /// Device.
        /// </param>
        /// <param name='creator_name'>
        /// Name and version of the application, which uses the <see cref="Device"/> class.
        /// </param>
        public AsyncStabilizedFinderSd(IDevice dev, ReferenceWheelVersion wheel_version, ExternalWhiteReferenceType reference_type, string creator_name)
        {
            // Only builds the finder wrapper and the thread; no device communication happens until
            // Start.
            __finder = new StabilizedFinderSD(dev, wheel_version, reference_type, creator_name);
            do_run_device_loop = new Thread(__DoRunDeviceLoop);
        }

#region Public methods

        /// <summary>
        /// Start device and measurement loop
        /// </summary>
        public void Start()
        {
            // Init is set before the thread starts, so the first loop pass runs __Init. The setter
            // also sends the fast-warmup or busy status to the device.
            State = StateType.Init;

            // As a background thread it does not keep the process alive on exit.
            do_run_device_loop.IsBackground = true;
            do_run_device_loop.Priority = ThreadPriority.Highest;

            do_run_device_loop.Start();
        }

        /// <summary>
        /// Stop device
        /// </summary>
        public void Stop()
        {
            // Close is set first. The loop condition keeps the loop running while State is Close,
            // so the loop reaches its Close case, raises the Close event and returns.
            State = StateType.Close;

            lock (this)
            {
                __stop_request = true;
            }

            // Polls every 100 ms for up to 10 seconds. If the thread is still running after that,
            // TimeoutException is thrown and the thread is left as it is.
            DateTime start = DateTime.Now;
            TimeSpan time_check = new TimeSpan(0, 0, 10);

            while (__thread_running)
            {
                Thread.Sleep(100);

                if (DateTime.Now - start > time_check)
                {
                    throw new TimeoutException(Catalog.GetString("Timeout while stopping the device."));
                }
            }
        }

        private void __DoRunDeviceLoop()
        {
            __thread_running = true;

            try
            {
                // Runs until a stop is requested. After Stop, State is Close, and the loop keeps
                // going only long enough to handle that case. If State is anything else once
                // __stop_request is set, the loop ends without raising Close.
                while (__stop_request == false || State == StateType.Close)
                {
                    // Set State to Unknown if communication has been interrupted
                    if (__finder.Device.GetState() == Common.Spectrometer.State.Unknown)
                    {
                        // A device that reports Unknown puts the loop into Unknown. Unknown has no
                        // case in the switch, so the loop only sleeps until State is changed
                        // elsewhere.
                        State = StateType.Unknown;
                    }

                    Console.WriteLine("AsyncStabilizedFinder.__DoRunDeviceLoop(): Current state is " + State.ToString());

                    // Each case does one bounded step and returns, so the device state and State
                    // are checked again between steps.
                    switch (State)
                    {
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

                        case StateType.Close:
                            if (Close != null)
                            {
                                Close();
                            }

                            return;
                    }

                    // No pause while a request is pending. If __AcquisitionRequest returned
                    // without clearing the request, for example after a failed wavelength fit, the
                    // request is retried at once.
                    if (State != StateType.AcquisitionRequest)
                    {
                        Thread.Sleep(20);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop. It is passed to the Exception event and State
                // becomes Unknown; the finally block then deinitializes the finder and clears
                // __thread_running so Stop can return.
                if (Exception != null)
                {
                    Exception(ex);
                }

                State = StateType.Unknown;
            }
            finally
            {
                // Runs on every exit path, including the return after Close.
                __finder.Deinit();
                __thread_running = false;
            }
        }

        /// <summary>
        /// Acquire dark intensity.
        /// </summary>
        private void __AcquireDarkIntensity()
        {
            Console.WriteLine("Invoking AsyncStabilizedFinder.__AcquireDarkIntensity()...");

            // Called with the instance lock held. The device is marked busy before the possibly
            // long wait for the light source.
            Device.SetFinderStatus(FinderStatusType.Busy);
            State = StateType.DarkIntensity;

            // setup wait for light source
            short max_secs = __finder.Device.LightSourceReady();
            // This first reading of the remaining warm-up seconds is the total against which
            // progress is measured; a negative value is a device error.
            if (max_secs < 0)
            {
                throw new Finder.LightSourceDamagedException(Catalog.GetString("Cannot determine light source status: Device returned error.") + " " + max_secs);
            }
            else
            {
                Console.WriteLine("LightSourceReady in {0}s (total_seconds)", max_secs);
            }

            short secs = 0;

            // Only a stabilized light source is waited for. The loop reads the remaining seconds
            // about once a second until they reach 0 or Close is requested.
            while (StabilizedLightSource)
            {
                secs = __finder.Device.LightSourceReady();

                if (secs < 0)
                {
                    throw new Finder.LightSourceDamagedException(Catalog.GetString("Cannot determine light source status: Device returned error.") + " " + secs);
                }
                else
                {
                    Console.WriteLine("LightSourceReady in {0}s (ready_seconds)", secs);
                }

                // Progress and ETA come from the remaining seconds. With max_secs 300 and secs
                // 120, current_seconds is 180, progress is 0.6 and the ETA is 120 seconds.
                int current_seconds = max_secs - secs;
                __progress = (double)current_seconds / (double)max_secs;
                __light_source_eta_wait_seconds = max_secs - current_seconds;

                if (State == StateType.Close)
                {
                    break;
                }

                if (secs == 0)
                {
                    break;
                }

                // While waiting, UpdateStatus keeps adding temperature samples, so the temperature
                // history continues without gaps.
                State = StateType.WaitForLightSource;
                UpdateStatus();
                // Monitor.Wait releases the instance lock completely, even though the caller
                // already holds it. Other threads can therefore use the locked properties during
                // the one-second pause.
                lock (this)
                {
                    Monitor.Wait(this, 1000);
                }
            }

            // A Close during the wait skips the acquisition and leaves the dark baseline at zero.
            if (State == StateType.Close)
            {
                return;
            }

            // The master spectra are taken at position 1, the position __UpdateRecalibration also
            // uses for the internal white. The finder returns to position 4 once both masters
            // exist.
            State = StateType.DarkIntensity;

            // acquire dark intensity
            __finder.Device.SetFinderPosition(1, null, false);

            // The averaging is written to the device only when it differs, which avoids a
            // configuration write on every call.
            ushort average = InternalReferenceAveraging;
            if (average != __finder.Device.CurrentConfig.Average)
            {
                __finder.Device.CurrentConfig.Average = average;
                __finder.Device.WriteConfig();
            }

            // AddData[2] of this spectrum is scaled by 0.0001 just below; for example, 12345 gives
            // 1.2345.
            __white_master = __finder.Device.Single(__stabilized_light_source == false);

            // di0 is included in AddData[2].
            double di0 = __white_master.AddData[2] * 0.0001;

            // Without a stabilized light source, a separate dark spectrum is taken after a
            // two-second pause. With one, the dark spectrum is built from the white master:
            // subtracting the Filter(3, 21) result removes the smooth signal and leaves the
            // point-to-point residue, which is then shifted by di0.
            if (StabilizedLightSource == false)
            {
                // wait for spectrometer cooldown
                Thread.Sleep(2000);

                __dark_master = __finder.Device.Single(false);
            }
            else
            {
                // benchtop smoothing
                DataSet di = __white_master.RawIntensity.Filter(3, 21);
                __dark_master = __white_master.Clone();
                __dark_master.RawIntensity = __dark_master.RawIntensity - di + di0;
            }

            // move to transflectance position
            __finder.Device.SetFinderPosition(4);

            // determine indices of all data points <= 1450 nm
            // di is calculated from all these values
            List<int> ii = __dark_master.RawIntensity.Find('x', '<', 1450);
            // Only points with an x value below 1450 are kept. __di0 and __sigma0 are the mean and
            // standard deviation over exactly these points.
            __dark_master.RawIntensity = __dark_master.RawIntensity[ii];
            __dark_master.SpectrumType = SpectrumType.InternalDark;
            SaveReferenceSpectrum(__dark_master, "intdark");

            __di0 = __dark_master.RawIntensity.YMean();
            __sigma0 = __dark_master.RawIntensity.YSigma();
            // Same value as di0 above. __UpdateRecalibration subtracts it from later AddData[2]
            // readings to track drift from this baseline.
            __add_data_di0 = __white_master.AddData[2] * 0.0001;

            // The white master carries the dark statistics, which are passed along with it as its
            // dark intensity.
            __white_master.DarkIntensity = new DarkIntensity(__di0, __sigma0);
            __white_master.SpectrumType = SpectrumType.InternalWhite;
            SaveReferenceSpectrum(__white_master, "intwhite");
        }

        /// <summary>
        /// Initialize spectrometer module.
        /// </summary>
        private void __Init()
        {
            // The whole setup runs under the instance lock, so property calls from other threads
            // cannot interleave with these device commands.
            lock (this)
            {
                // move transflectance port to the center
                __finder.Device.SetFinderPosition(4);

                // Without a stabilized light source, the light source is switched off here.
                if (StabilizedLightSource == false)
                {
                    __finder.Device.SetFinderLightSource(false);
                }

                // enable fan, if not yet done
                if (__finder_fan_speed_active == false)
                {
                    // __finder_fan_speed_active keeps later Init passes from repeating the fan
                    // command.
                    __finder.Device.SetFinderFanSpeed(true);
                    __finder_fan_speed_active = true;
                }

                State = StateType.Busy;

                // Time base for the temperature history; UpdateStatus stores the hours elapsed
                // since this moment.
                __start_time = DateTime.Now;

                // clear values for diagram
                __times.Clear();
                __sgs_temperatures.Clear();
                __finder_temperatures.Clear();

                // If the host app uses the finder with zenith recalibration, then the history
                // data of the first 30 seconds would be available multiple times and would be
                // displayed gathered in one point on the temperature diagram. This is avoided.
                if (__finder.Device.TemperatureHistory != null
                    && (DateTime.Now - __finder.Device.TemperatureHistory.Timestamp) < new TimeSpan(0, 0, 30)
                    && __finder.Device.LightSourceReady() == 0)
                {
                    // Device history is reused only when it is under 30 seconds old and the light
                    // source is ready; its samples get negative times ending just before zero. For
                    // 4 samples at an interval of 30000 ms, interval_hours is about 0.00833, and
                    // the times are about -0.0333, -0.025, -0.0167 and -0.0083.
                    int count = __finder.Device.TemperatureHistory.Temperatures.Length;
                    double interval_hours = ((double)__finder.Device.TemperatureHistory.Interval / 1000 / 60 / 60);
                    double time = -count * interval_hours;

                    for (int i = 0; i < count; i++)
                    {
                        __times.Add(time + (i * interval_hours));
                    }

                    __sgs_temperatures.AddRange(__finder.Device.TemperatureHistory.Temperatures);
                    // The history has no finder temperatures, so zeros keep the three lists equal
                    // in length.
                    __finder_temperatures.AddRange(new double[count]);
                }
            }
        }

        /// <summary>
        /// Adjust warmup or idle state.
        /// </summary>
        private void __WarmupOrIdle()
        {
            // Each pass adds one temperature sample and refreshes the gradients tested below.
            UpdateStatus();

            if (__need_write_idle_timeout == true)
            {
                lock (this)
                {
                    // The device takes the idle time in seconds, so 2.5 minutes are written as
                    // 150.
                    __finder.Device.WriteFinderIdleTime((uint)(__idle_timeout_minutes * 60));
                    __need_write_idle_timeout = false;
                }
            }

            // sleep 1 second, but break this if an acquisition is requested
            __break_idle = (AcquisitionRequest != AcquisitionType.None && State != StateType.Busy);
            // The wait below lasts up to 100 × 10 ms. It is skipped when a request is already
            // pending outside Busy, and it ends early when a setter sets __break_idle.
            int t;

            for (t = 0; t < 100; t++)
            {
                if (__break_idle == true)
                {
                    break;
                }

                Thread.Sleep(10);
            }

            if (State == StateType.Close)
            {
                return;
            }

            TemperatureInfo temp_info;

            // A copy is taken under the snapshot lock, so the tests below see one consistent
            // sample.
            lock (__temperature_info)
            {
                temp_info = new TemperatureInfo(__temperature_info);
            }

            // Devices with temperature stabilization are judged by TemperatureIsStable; others are
            // judged only by the first gradients of the SGS and finder temperatures. Both use the
            // tighter Min limits in Busy and the wider Max limits in Idle, so small changes do not
            // flip the device back to Busy. With limits 1.5 and 2.5, a gradient of 2.0 keeps Busy
            // as Busy and Idle as Idle.
            if (__finder.HardwareFeatures.HasFlag(HardwareFeatures.TemperatureStabilization))
            {
                // Turning stabilization off makes the device count as stable whatever its
                // temperature.
                if ((State == StateType.Busy && TemperatureIsStable(temp_info, false))
                    || (State == StateType.Idle && TemperatureIsStable(temp_info, true))
                    || (!StabilizationIsActive))
                {
                    if (__device_is_stable != true)
                    {
                        // enable fan, if not yet done
                        if (__finder_fan_speed_active == false)
                        {
                            __finder.Device.SetFinderFanSpeed(true);
                            __finder_fan_speed_active = true;
                        }

                        __device_is_stable = true;
                    }

                    // A pending request moves the state to AcquisitionRequest, which the loop
                    // serves next. Without a request, Idle is set unless the device has reported
                    // Unknown.
                    if (AcquisitionRequest != AcquisitionType.None)
                    {
                        State = StateType.AcquisitionRequest;
                    }
                    else if (State != StateType.Unknown)
                    {
                        State = StateType.Idle;
                    }
                }
                else
                {
                    if (State != StateType.Unknown)
                    {
                        // Fast warmup ends when the hardware lacks the FastWarmup feature or the
                        // SGS temperature reaches the target plus FastWarmupTemperatureOffset.
                        // __force_state_change makes the following State = Busy send the status
                        // again, now Busy instead of FastWarmup, even though State was already
                        // Busy.
                        if (__warmup_type == WarmupType.Fast)
                        {
                            if (!__finder.HardwareFeatures.HasFlag(HardwareFeatures.FastWarmup)
                                || temp_info.SgsTemperature >= __finder.AutonomousTargetTemperature + FastWarmupTemperatureOffset)
                            {
                                __warmup_type = WarmupType.Standard;
                                __force_state_change = true;
                            }
                        }

                        State = StateType.Busy;

                        // While the device is unstable, external references are marked invalid, so
                        // any taken during warm-up must be taken again.
                        __extwhite_timestamp = DateTime.MinValue;
                        __extempty_timestamp = DateTime.MinValue;
                        __transflectance_reference_timestamp = DateTime.MinValue;

                        // Evaluated after State was set just above, so it normally uses the Busy
                        // (Min) limits.
                        if (SgsGradientChanged != null)
                        {
                            if ((State == StateType.Busy && TemperatureIsStable(temp_info, false))
                                || (State == StateType.Idle && TemperatureIsStable(temp_info, true)))
                            {
                                SgsGradientChanged(true);
                            }
                            else
                            {
                                SgsGradientChanged(false);
                            }
                        }

                        if (SgsTemperatureChanged != null)
                        {
                            // True when the newest SGS sample is above the target temperature;
                            // false also when no sample exists yet.
                            if (__sgs_temperatures.Count > 0 && __sgs_temperatures[__sgs_temperatures.Count - 1] > AutonomousTargetTemperature)
                            {
                                SgsTemperatureChanged(true);
                            }
                            else
                            {
                                SgsTemperatureChanged(false);
                            }
                        }
                    }
                }
            }
            else
            {
                // Only first gradients are tested here, for both the SGS and finder temperatures.
                // There is no target temperature test and no test of the gradient's gradient. A
                // gradient still at its double.MaxValue placeholder fails these tests.
                if ((State == StateType.Busy
                    && Math.Abs(temp_info.SgsTemperatureGradient) < MinTempGradientLimit
                    && Math.Abs(temp_info.FinderTemperatureGradient) < MinTempGradientLimit)
                    || (State == StateType.Idle
                        && Math.Abs(temp_info.SgsTemperatureGradient) < MaxTempGradientLimit
                        && Math.Abs(temp_info.FinderTemperatureGradient) < MaxTempGradientLimit)
                    || (!StabilizationIsActive))
                {
                    if (__device_is_stable != true)
                    {
                        // enable fan, if not yet done
                        if (__finder_fan_speed_active == false)
                        {
                            __finder.Device.SetFinderFanSpeed(true);
                            __finder_fan_speed_active = true;
                        }

                        __device_is_stable = true;
                    }

                    if (AcquisitionRequest != AcquisitionType.None)
                    {
                        State = StateType.AcquisitionRequest;
                    }
                    else
                    {
                        State = StateType.Idle;
                    }
                }
                else
                {
                    // Instability invalidates the external references in this branch too.
                    State = StateType.Busy;

                    __extwhite_timestamp = DateTime.MinValue;
                    __extempty_timestamp = DateTime.MinValue;
                    __transflectance_reference_timestamp = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Check if the temperature is in a stable range.
        /// 
        /// Min limit is too small to be useful. But it is kept to be able to take first
        /// measurements in min mode to roughly check device operation before beginning
        /// the actual stabilization.
        /// </summary>
        private bool TemperatureIsStable(TemperatureInfo ti, bool max_limit)
        {
            // All three conditions must hold: |gradient| and |gradient of gradient| below the
            // chosen limits, and the SGS temperature above the autonomous target. NaN or
            // double.MaxValue gradients make the result false. With the default limits, a gradient
            // of 1.0 and a gradient-of-gradient of 0.18 pass with max_limit (0.18 < 0.2) but fail
            // without it (0.18 >= 0.15).
            if (max_limit)
            {
                // Logged with the invariant culture, so decimal points look the same on every
                // system.
                Console.WriteLine(
                    "Temperature criterion: {0} > {1} && Abs({2}) < {3} && Abs({4}) < {5}",
                    ti.SgsTemperature.ToString("f1", System.Globalization.CultureInfo.InvariantCulture),
                    __finder.AutonomousTargetTemperature.ToString("f1", System.Globalization.CultureInfo.InvariantCulture),
                    ti.SgsTemperatureGradient.ToString("g2", System.Globalization.CultureInfo.InvariantCulture),
                    MaxTempGradientLimit.ToString("g2", System.Globalization.CultureInfo.InvariantCulture),
                    ti.SgsTemperatureGradientGradient.ToString("g2", System.Globalization.CultureInfo.InvariantCulture),
                    MaxTempGradientGradientLimit.ToString("g2", System.Globalization.CultureInfo.InvariantCulture)
                );

                return (Math.Abs(ti.SgsTemperatureGradient) < MaxTempGradientLimit
                        && Math.Abs(ti.SgsTemperatureGradientGradient) < MaxTempGradientGradientLimit
                        && (ti.SgsTemperature > __finder.AutonomousTargetTemperature));
            }
            else
            {
                Console.WriteLine(
                    "Temperature criterion: {0} > {1} && Abs({2}) < {3} && Abs({4}) < {5}",
                    ti.SgsTemperature.ToString("f1", System.Globalization.CultureInfo.InvariantCulture),
                    __finder.AutonomousTargetTemperature.ToString("f1", System.Globalization.CultureInfo.InvariantCulture),
                    ti.SgsTemperatureGradient.ToString("g2", System.Globalization.CultureInfo.InvariantCulture),
                    MinTempGradientLimit.ToString("g2", System.Globalization.CultureInfo.InvariantCulture),
                    ti.SgsTemperatureGradientGradient.ToString("g2", System.Globalization.CultureInfo.InvariantCulture),
                    MinTempGradientGradientLimit.ToString("g2", System.Globalization.CultureInfo.InvariantCulture)
                );

                return (Math.Abs(ti.SgsTemperatureGradient) < MinTempGradientLimit
                        && Math.Abs(ti.SgsTemperatureGradientGradient) < MinTempGradientGradientLimit
                        && (ti.SgsTemperature > __finder.AutonomousTargetTemperature));
            }
        }

        /// <summary>
        /// Process an acquisition request.
        /// </summary>
        private void __AcquisitionRequest()
        {
            Console.WriteLine("Invoking AsyncStabilizedFinder.__AcquisitionRequest()...");

            // Sets the sample averaging first. The reference steps below may switch to their own
            // averaging, and __AcquireSample sets the sample averaging back before each sample.
            lock (this)
            {
                ushort average = AverageCount;

                if (average != __finder.Device.CurrentConfig.Average)
                {
                    __finder.Device.CurrentConfig.Average = average;
                    __finder.Device.WriteConfig();
                }
            }

            // A missing dark baseline, for example after AverageCount changed, is acquired first,
            // including any wait for the light source.
            if (__di0.Equals(0) || __sigma0.Equals(0) || __add_data_di0.Equals(0) || __white_master == null || __dark_master == null)
            {
                lock (this)
                {
                    __AcquireDarkIntensity();
                }
            }

            // Close may have been set during that wait.
            if (State == StateType.Close)
            {
                return;
            }

            WavelengthCorrection wlc = null;

            // Sample requests recalibrate per sample inside __AcquireSample. Every other request
            // recalibrates here, and an InternalReferences request forces a fresh measurement.
            if (AcquisitionRequest != AcquisitionType.Sample)
            {
                bool internal_references = __acquisition_type == AcquisitionType.InternalReferences;
                Spectrum white, oxid, dark;
                double di;

                lock (this)
                {
                    __UpdateRecalibration(out dark, out white, out oxid, out di, internal_references);
                }

                try
                {
                    // The wavelength correction is fitted from the measured oxid spectrum against
                    // the reference for this wheel version. With a zenith recalibration reference,
                    // it is also given Finder.ZenithRecalibrationWavelengths.
                    if (Finder.HasZenithRecalibrationReference(__finder))
                    {
                        wlc = new WavelengthCorrection(Finder.GetWavelengthReference(__finder.ReferenceWheelVersion), oxid, Finder.ZenithRecalibrationWavelengths, false);
                    }
                    else
                    {
                        wlc = new WavelengthCorrection(Finder.GetWavelengthReference(__finder.ReferenceWheelVersion), oxid, null, true);
                    }
                }
                catch (MaxIterationNumberException)
                {
                    // A fit that does not converge reports RepeatRecalibration and resets the
                    // recalibration timestamp, so in Auto mode the next attempt measures again.
                    // The request stays set, and the loop returns to it.
                    if (NewInfo != null)
                    {
                        NewInfo(InfoType.RepeatRecalibration);
                    }

                    __int_recalibration_timestamp = DateTime.MinValue;
                    return;
                }

                // The same correction is attached to white, dark and oxid, so all three share one
                // wavelength axis before they are handed to the finder.
                white.WavelengthCorrection = wlc;
                dark.WavelengthCorrection = wlc;
                oxid.WavelengthCorrection = wlc;
                oxid.Reference = white;
                oxid.DarkIntensity = new DarkIntensity(dark);
                __finder.__SetSpectra(null, white, dark, oxid, null, null, null, oxid, white, dark);

                // The device configuration gets the drift-corrected dark level with the baseline
                // sigma, and the new white as its reference.
                __finder.Device.CurrentConfig.DarkIntensity = new DarkIntensity(di, __sigma0);
                __finder.Device.CurrentConfig.ReferenceSpectrum = white;

                // External requests, IntDark included, report AcquireExternalSpectrum while they
                // run. InternalReferences and None stop after the recalibration.
                if (__acquisition_type != AcquisitionType.None && __acquisition_type != AcquisitionType.InternalReferences)
                {
                    State = StateType.AcquireExternalSpectrum;
                }
            }

            // InternalReferences and None have no case and end with the clearing below. A spinner
            // peripheral turns ExtWhite and ExtEmpty into spinner acquisitions.
            switch (__acquisition_type)
            {
                case AcquisitionType.IntDark:
                    lock (this)
                    {
                        __finder.Device.SetFinderPosition(4);
                    }
                    __acquisition_type = AcquisitionType.None;
                    State = StateType.Idle;
                    break;

                case AcquisitionType.ExtWhite:
                    __AcquireExternalWhite(wlc, spinner: Device.FinderVersion.Peripheral == FinderSetup.FinderPeripheralType.SampleSpinner);
                    break;

                case AcquisitionType.ExtEmpty:
                    __AcquireExternalEmpty(wlc, spinner: Device.FinderVersion.Peripheral == FinderSetup.FinderPeripheralType.SampleSpinner);
                    break;

                // __AcquireLabsphere throws NotSupportedException. The exception reaches the
                // loop's catch, which sets Unknown and ends the device thread.
                case AcquisitionType.Labsphere:
                    __AcquireLabsphere(wlc);
                    break;

                case AcquisitionType.ExtTransflectanceInsert:
                    __AcquireExternalTransflectanceInsert(wlc);
                    break;

                case AcquisitionType.Sample:
                    __AcquireSample(wlc);
                    break;

                case AcquisitionType.InternalWhite:
                    __AcquireExternalWhite(wlc, spinner: false, intern: true);
                    break;

                case AcquisitionType.InternalEmpty:
                    __AcquireExternalEmpty(wlc, spinner: false, intern: true);
                    break;

                case AcquisitionType.SpinnerWhite:
                    __AcquireExternalWhite(wlc, spinner: true, intern: false);
                    break;

                case AcquisitionType.SpinnerEmpty:
                    __AcquireExternalEmpty(wlc, spinner: true, intern: false);
                    break;
            }

            if (State == StateType.Close)
            {
                return;
            }

            // The request field is cleared directly, which bypasses the AcquisitionRequest
            // setter's logging and __break_idle. A request whose plausibility check failed also
            // ends here; the failure is reported only through the Exception event.
            __acquisition_type = AcquisitionType.None;
            State = StateType.Idle;
        }

        /// <summary>
        /// Acquire external white.
        /// </summary>
        private void __AcquireExternalWhite(WavelengthCorrection wlc, bool spinner = false, bool intern = false)
        {
            Spectrum spectrum;

            // Device commands run under the instance lock; the plausibility check afterwards does
            // not.
            lock (this)
            {
                ushort average = ExternalReferenceAveraging;
                if (average != __finder.Device.CurrentConfig.Average)
                {
                    __finder.Device.CurrentConfig.Average = average;
                    __finder.Device.WriteConfig();
                }

                // Spinner: the spinner is turned to its white reference and position 5 is used.
                // Internal: position 1. Otherwise: position 5. The finder status shows Acquisition
                // only while the spectrum is read.
                if (spinner == true)
                {
                    SampleSpinner.MoveToWhiteReference(Device);
                    Device.SetFinderPosition(5, null, false);
                    Device.SetFinderStatus(FinderStatusType.Acquisition);
                }
                else if (intern == true)
                {
                    Device.SetFinderPosition(1, null, false);
                    Device.SetFinderStatus(FinderStatusType.Acquisition);
                }
                else
                {
                    Device.SetFinderPosition(5, null, false);
                    Device.SetFinderStatus(FinderStatusType.Acquisition);
                }

                spectrum = __finder.Device.Single(!StabilizedLightSource);
                Device.SetFinderStatus(FinderStatusType.Idle);

                // The finder returns to position 4 after each reference, and the spectrum takes
                // its dark intensity from the current internal dark spectrum.
                __finder.Device.SetFinderPosition(4);
                spectrum.DarkIntensity = new DarkIntensity(__finder.CurrentInternalDarkSpectrum);
            }

            try
            {
                if (CheckPlausibility)
                {
                    __finder.CheckWhiteReference(spectrum, true);
                }
            }
            catch (Finder.WhiteReferenceException ex)
            {
                // On a failed check the timestamp is invalidated, the exception is reported and
                // the method returns, so the new spectrum is neither stored nor saved.
                __extwhite_timestamp = DateTime.MinValue;

                if (Exception != null)
                {
                    Exception(ex);
                }

                return;
            }

            spectrum.SpectrumType = SpectrumType.ExternalWhite;
            spectrum.WavelengthCorrection = wlc;

            // Only the external white slot is passed. The spectrum is then saved if auto save is
            // on, and its timestamp marks it valid.
            __finder.__SetSpectra(null, null, null, null, spectrum, null, null, null, null, null);
            SaveReferenceSpectrum(spectrum, "extwhite");
            __extwhite_timestamp = DateTime.Now;
        }

        /// <summary>
        /// Acquire external empty.
        /// </summary>
        private void __AcquireExternalEmpty(WavelengthCorrection wlc, bool spinner = false, bool intern = false)
        {
            Spectrum spectrum;

            lock (this)
            {
                ushort average = ExternalReferenceAveraging;
                if (average != __finder.Device.CurrentConfig.Average)
                {
                    __finder.Device.CurrentConfig.Average = average;
                    __finder.Device.WriteConfig();
                }

                // Same sequence as the white reference, with the spinner turned to its black
                // reference.
                if (spinner == true)
                {
                    SampleSpinner.MoveToBlackReference(Device);
                    Device.SetFinderPosition(5, null, false);
                    Device.SetFinderStatus(FinderStatusType.Acquisition);
                    spectrum = __finder.Device.Single(!StabilizedLightSource);
                }
                else if (intern == true)
                {
                    Device.SetFinderPosition(4, null, false);
                    Device.SetFinderStatus(FinderStatusType.Acquisition);
                    spectrum = __finder.Device.Single(!StabilizedLightSource);
                    // In internal mode the result is a clone of the cached internal dark.
                    // __UpdateRecalibration fills that cache before __AcquisitionRequest
                    // dispatches here.
                    spectrum = __current_int_dark.Clone();
                }
                else
                {
                    Device.SetFinderPosition(5, null, false);
                    Device.SetFinderStatus(FinderStatusType.Acquisition);
                    spectrum = __finder.Device.Single(!StabilizedLightSource);
                }

                Device.SetFinderStatus(FinderStatusType.Idle);

                __finder.Device.SetFinderPosition(4);
                spectrum.DarkIntensity = new DarkIntensity(__finder.CurrentInternalDarkSpectrum);
            }

            try
            {
                if (CheckPlausibility)
                {
                    __finder.CheckBlackReference(spectrum, true);
                }
            }
            catch (Finder.BlackReferenceException ex)
            {
                // On a failed black reference check the timestamp is invalidated and the new
                // spectrum is not stored.
                __extempty_timestamp = DateTime.MinValue;

                if (Exception != null)
                {
                    Exception(ex);
                }

                return;
            }

            spectrum.SpectrumType = SpectrumType.ExternalEmpty;
            spectrum.WavelengthCorrection = wlc;

            __finder.__SetSpectra(null, null, null, null, null, null, spectrum, null, null, null);
            SaveReferenceSpectrum(spectrum, "extempty");
            __extempty_timestamp = DateTime.Now;
        }

        /// <summary>
        /// Acquire Labsphere.
        /// </summary>
        private void __AcquireLabsphere(WavelengthCorrection wlc)
        {
            throw new NotSupportedException("This function is not supported anymore.");
        }

        /// <summary>
        /// Acquire external transflectance insert.
        /// </summary>
        private void __AcquireExternalTransflectanceInsert(WavelengthCorrection wlc)
        {
            lock (this)
            {
                ushort average = ExternalReferenceAveraging;
                if (average != __finder.Device.CurrentConfig.Average)
                {
                    __finder.Device.CurrentConfig.Average = average;
                    __finder.Device.WriteConfig();
                }

                Device.SetFinderPosition(5, null, false);
                Device.SetFinderStatus(FinderStatusType.Acquisition);

                // Kept in a field because __AcquireSample uses it as the reference spectrum in
                // transflectance mode.
                __current_transflectance_reference_spectrum = __finder.Device.Single(!StabilizedLightSource);
                Device.SetFinderStatus(FinderStatusType.Idle);

                __finder.Device.SetFinderPosition(4);
                __current_transflectance_reference_spectrum.DarkIntensity = new DarkIntensity(__finder.CurrentInternalDarkSpectrum);
            }

            try
            {
                // Checked against the current external white only when one exists; without it the
                // insert is accepted unchecked.
                if (CheckPlausibility && __finder.CurrentExternalWhiteSpectrum != null)
                {
                    __finder.CheckTransflectanceInsert(__current_transflectance_reference_spectrum, __finder.CurrentExternalWhiteSpectrum, __current_transflectance_reference_spectrum.DarkIntensity, true);
                }
            }
            catch (Finder.InvalidTransflectReferenceException ex)
            {
                // Clearing the field makes transflectance-mode sample acquisition refuse to run
                // until a valid insert reference is taken.
                __current_transflectance_reference_spectrum = null;
                __transflectance_reference_timestamp = DateTime.MinValue;

                if (Exception != null)
                {
                    Exception(ex);
                }

                return;
            }

            __current_transflectance_reference_spectrum.SpectrumType = SpectrumType.ExternalFluidWhite;
            __current_transflectance_reference_spectrum.WavelengthCorrection = wlc;

            __finder.__SetSpectra(null, null, null, null, null, __current_transflectance_reference_spectrum, null, null, null, null);
            SaveReferenceSpectrum(__current_transflectance_reference_spectrum, "emptydie");
            __transflectance_reference_timestamp = DateTime.Now;
        }

        /// <summary>
        /// Start acquisition sequence.
        /// </summary>
        public void BeginAcquisitionSequence()
        {
            // Starts the sample spinner with the sample averaging and moves to position 5. Called
            // by the host, or around each sample in __AcquireSample when AutoAcquisitionSequence
            // is on; EndAcquisitionSequence undoes it.
            lock (this)
            {
                __acquisition_sequence_running = true;

                SampleSpinner.Start(Device, AverageCount);

                __finder.Device.SetFinderPosition(5, null, false);
            }
        }

        /// <summary>
        /// End acquisition sequence started with BeginAcquisitionSequence().
        /// </summary>
        public void EndAcquisitionSequence()
        {
            lock (this)
            {
                // Returns the finder to position 4 before the spinner is stopped.
                __finder.Device.SetFinderPosition(4);

                SampleSpinner.Stop(Device);

                __acquisition_sequence_running = false;
            }
        }

        /// <summary>
        /// Acquire sample.
        /// </summary>
        private void __AcquireSample(WavelengthCorrection wlc)
        {
            // Raised once for the whole series, before the first sample.
            if (StartSampleAcquisition != null)
            {
                StartSampleAcquisition();
            }

            // AcquisitionCount is read again on each pass, so a change from another thread takes
            // effect during the series. After a failed wavelength fit, i is decremented so the
            // same index is tried again.
            for (int i = 0; i < AcquisitionCount; i++)
            {
                AcquisitionIndex = i;
                
                if (State == StateType.Close)
                {
                    break;
                }

                // Transflectance mode needs an insert reference. Without one the series stops and
                // the error goes to the Exception event.
                if (TransflectanceMode == true && __current_transflectance_reference_spectrum == null)
                {
                    if (Exception != null)
                    {
                        Exception(new InvalidOperationException(Catalog.GetString("Cannot acquire specimen in transflectance mode: No transflectance reference available.")));
                    }

                    break;
                }

                Spectrum white, dark, oxid;
                lock (this)
                {
                    double di;
                    // Not forced: the cached internal references are reused unless Always mode,
                    // expiry in Auto mode or a missing cache requires a new measurement.
                    __UpdateRecalibration(out dark, out white, out oxid, out di, false);
                    __finder.Device.CurrentConfig.DarkIntensity = new DarkIntensity(di, __sigma0);
                    if (TransflectanceMode == true)
                    {
                        // A clone of the insert reference becomes the device's reference spectrum,
                        // so the stored field is not shared with the configuration.
                        __finder.Device.CurrentConfig.ReferenceSpectrum = __current_transflectance_reference_spectrum.Clone();
                    }
                    else
                    {
                        __finder.Device.CurrentConfig.ReferenceSpectrum = white;
                    }
                }

                // The delay is drawn uniformly from 0 to 20000 ms and waited out in 100 ms steps.
                // For example, NextDouble 0.25 gives 5000 ms, and RandomDelayWaitSeconds becomes
                // 5.
                if (RandomDelay == true)
                {
                    // generate a random delay in the range 0 to 20 seconds
                    Random random_generator = new Random(DateTime.Now.GetHashCode());
                    double random_delay = random_generator.NextDouble() * 20000;
                    RandomDelayWaitSeconds = random_delay / 1000;

                    State = StateType.RandomDelay;

                    // sleep 100ms per loop
                    TimeSpan delay_time = new TimeSpan(0, 0, 0, 0, (int)random_delay);
                    DateTime start_time = DateTime.Now;
                    while ((DateTime.Now - start_time) < delay_time)
                    {
                        Thread.Sleep(100);
                    }
                }

                State = StateType.AcquireExternalSpectrum;

                // With AutoAcquisitionSequence, the spinner is started and stopped around each
                // single sample.
                if (AutoAcquisitionSequence)
                {
                    BeginAcquisitionSequence();
                }

                // Restores the sample averaging, which __UpdateRecalibration may have changed to
                // the internal reference averaging.
                ushort average = AverageCount;
                if (average != __finder.Device.CurrentConfig.Average)
                {
                    __finder.Device.CurrentConfig.Average = average;
                    __finder.Device.WriteConfig();
                }

                Spectrum spectrum;
                lock (this)
                {
                    Device.SetFinderStatus(FinderStatusType.Acquisition);
                    spectrum = __finder.Device.Single(!StabilizedLightSource);
                    __finder.Device.SetFinderStatus(FinderStatusType.Idle);
                }

                if (AutoAcquisitionSequence)
                {
                    EndAcquisitionSequence();
                }

                lock (this)
                {
                    __finder.Device.SetAbsorbance(spectrum);
                }

                // The name prefix is the series name, or the spectrum's timestamp as
                // yyyy-MM-dd_HH-mm-ss when no series name is set, followed by an underscore. With
                // series name run, the first sample is saved as run_0001.
                string file_name = SeriesName;

                if (string.IsNullOrEmpty(file_name))
                {
                    file_name = spectrum.Timestamp.ToString("yyyy-MM-dd_HH-mm-ss");
                }

                if (string.IsNullOrEmpty(file_name) == false)
                {
                    file_name += "_";
                }

                // Adds serial numbers and remarks to the raw spectrum's comment before it is
                // written.
                AddComment(spectrum);
                spectrum.SpectrumType = (TransflectanceMode ? SpectrumType.FluidSpecimen : SpectrumType.SolidSpecimen);

                // Fitted again for each sample from this sample's oxid spectrum. On failure the
                // cached oxid is cleared, which makes the next __UpdateRecalibration measure again
                // in any mode.
                try
                {
                    if (Finder.HasZenithRecalibrationReference(__finder))
                    {
                        wlc = new WavelengthCorrection(Finder.GetWavelengthReference(__finder.ReferenceWheelVersion), oxid, Finder.ZenithRecalibrationWavelengths, false);
                    }
                    else
                    {
                        wlc = new WavelengthCorrection(Finder.GetWavelengthReference(__finder.ReferenceWheelVersion), oxid, null, true);
                    }
                }
                catch (MaxIterationNumberException)
                {
                    i--;
                    __current_int_oxid = null;

                    if (NewInfo != null)
                    {
                        NewInfo(InfoType.RepeatRecalibration);
                    }

                    continue;
                }

                // White reference mode builds names from the series name split at '-'. The part
                // after the first '-' must be an integer; it is advanced by the sample index
                // modulo 1000. For series W-998 and i = 3, the name ends in W-001. The raw
                // spectrum is written whatever AutoSaveSpectra is, and a non-numeric second part
                // makes int.Parse throw.
                if (WhiteReferenceMode == true)
                {
                    string[] split = SeriesName.Split('-');

                    if (split.Length < 2)
                    {
                        throw new Exception(Catalog.GetString("Cannot save specimen spectrum in White Reference mode: Invalid series name."));
                    }
                    else if (string.IsNullOrEmpty(OutputDirPath))
                    {
                        throw new Exception(Catalog.GetString("Cannot save specimen spectrum in White Reference mode: No output dir path specified."));
                    }

                    int index = int.Parse(split[1]);
                    index = (index + i) % 1000;

                    file_name = "9990011_" + split[0] + "-" + index.ToString("d3");
                    spectrum.Label = file_name;
                    CSV.Write(spectrum, Path.Combine(OutputDirPath, file_name + "_specimen"));
                }
                else if (__auto_save_spectra == true && !string.IsNullOrEmpty(OutputDirPath))
                {
                    // Normal auto save numbers the raw spectra from 0001.
                    spectrum.Label = file_name + (i + 1).ToString("d4");
                    CSV.Write(spectrum, Path.Combine(OutputDirPath, file_name + (i + 1).ToString("d4")));
                }

                white.WavelengthCorrection = wlc;
                dark.WavelengthCorrection = wlc;
                oxid.WavelengthCorrection = wlc;
                spectrum.WavelengthCorrection = wlc;
                // The raw sample and this iteration's internal references go to the finder, and
                // Process returns the spectrum processed for the current mode.
                __finder.__SetSpectra(spectrum, white, dark, oxid, null, null, null, null, null, null);
                Console.WriteLine(__finder.ToString());
                Spectrum processed_spectrum = __finder.Process(TransflectanceMode, false);
                processed_spectrum.SpectrumType = (TransflectanceMode ? SpectrumType.ProcessedFluidSpecimen : SpectrumType.ProcessedSolidSpecimen);

                if (NewProcessedSpectrum != null)
                {
                    NewProcessedSpectrum(processed_spectrum);
                }

                // The white-reference name is already unique per sample, so no counter is
                // appended.
                if (WhiteReferenceMode == true)
                {
                    SaveProcessedSpectrum(processed_spectrum, file_name);
                }
                else
                {
                    SaveProcessedSpectrum(processed_spectrum, file_name + (i + 1).ToString("d4"));
                }
            }

            // After a series the external references are invalid, so each series needs fresh ones.
            __extwhite_timestamp = DateTime.MinValue;
            __extempty_timestamp = DateTime.MinValue;
            __transflectance_reference_timestamp = DateTime.MinValue;
        }

        /// <summary>
        /// Called only from the State setter, inside its lock.
        /// </summary>
        private void NotifyStateChanged()
        {
            if (StateChanged != null)
            {
                StateChanged(__state);
            }
        }

        /// <summary>
        /// Reads one sample from the device and appends it to the history. It then recomputes the
        /// gradients by linear regression over the last RegressionCount samples and publishes a new
        /// TemperatureInfo. Runs on the device thread only, from __WarmupOrIdle and from the light
        /// source wait.
        /// </summary>
        private void UpdateStatus()
        {
            Console.WriteLine("Invoking AsyncStabilizedFinder.UpdateStatus()...");

            double sgs_temperature;
            double finder_temperature;

            lock (this)
            {
                sgs_temperature = __finder.Device.ReadStatus();
                finder_temperature = __finder.Device.ReadFinderTemperature();
                short max_secs = __finder.Device.LightSourceReady();

                // Without a stabilized light source, a positive wait is treated as ready.
                if (max_secs > 0 && !__stabilized_light_source)
                {
                    max_secs = 0;
                }

                if (max_secs > 0)
                {
                    __light_source_state = LightSourceStateType.Stabilizing;
                }
                else if (max_secs == 0)
                {
                    __light_source_state = LightSourceStateType.Ready;
                }
                else
                {
                    __light_source_state = LightSourceStateType.Damaged;
                }
            }

            // Times are stored in hours, so the regression slopes below are per hour, matching the
            // K/h limits.
            TimeSpan time_span = (DateTime.Now - __start_time);

            // diagram data is valid only if the initialization was performed, e.g.
            // in __Init().
            __times.Add(time_span.TotalHours);
            __sgs_temperatures.Add(sgs_temperature);
            __finder_temperatures.Add(finder_temperature);

            // only the last 'regression_count' s old values are used for calculations
            // old values are removed to decrease memory usage
            if (__times.Count > 1000)
            {
                // Once more than 1000 samples exist, only the last RegressionCount entries are
                // kept. With the default of 120, the 1001st sample trims each list to 120 entries.
                __times = new List<double>(__times.GetRange(__times.Count - __regression_count, __regression_count));
                __sgs_temperatures = new List<double>(__sgs_temperatures.GetRange(__sgs_temperatures.Count - __regression_count, __regression_count));
                __finder_temperatures = new List<double>(__finder_temperatures.GetRange(__finder_temperatures.Count - __regression_count, __regression_count));
            }

            // double.MaxValue marks a gradient that cannot be computed yet. The stability tests
            // treat it as unstable, and ToString and ToJson show it as NaN.
            double sgs_gradient = double.MaxValue;
            double finder_gradient = double.MaxValue;
            double sgs_gradient_gradient = double.MaxValue;

            if (__times.Count >= __regression_count)
            {
                DataSet sgs_temperature_profile = new DataSet(__times.GetRange(__times.Count - __regression_count, __regression_count),
                                                              __sgs_temperatures.GetRange(__sgs_temperatures.Count - __regression_count, __regression_count));

                // The slope of the time-temperature profile is the gradient. The gradient's
                // gradient is the regression slope of the Differences() of the same profile.
                sgs_gradient = sgs_temperature_profile.LinearRegression().Slope;

                // calculate derivative of the gradient
                double sgs_gradient_gradient0 = sgs_temperature_profile.Differences().LinearRegression().Slope;

                // filter the derivative
                if (double.IsNaN(__last_sgs_gradient_gradient))
                {
                    sgs_gradient_gradient = sgs_gradient_gradient0;
                }
                else
                {
                    // Exponential smoothing in which each new value contributes 10 %. With a
                    // previous value of 0.20 and a new raw value of 0.30, the result is 0.9 × 0.20
                    // + 0.1 × 0.30 = 0.21.
                    sgs_gradient_gradient = __last_sgs_gradient_gradient * (1 - QFILTER_FACTOR) + sgs_gradient_gradient0 * QFILTER_FACTOR;
                }

                __last_sgs_gradient_gradient = sgs_gradient_gradient;

                DataSet finder_temperature_profile = new DataSet(__times.GetRange(__times.Count - __regression_count, __regression_count),
                                                                 __finder_temperatures.GetRange(__finder_temperatures.Count - __regression_count, __regression_count));

                finder_gradient = finder_temperature_profile.LinearRegression().Slope;
            }

            TemperatureInfo temp_info;

            // lock to prevent that an incompletely written temperature info is read in temp_info = new TemperatureInfo(__temperature_info);
            lock (__temperature_info)
            {
                // DataCount is the history length after trimming.
                __temperature_info = new TemperatureInfo(__times.Count,
                                                         sgs_temperature,
                                                         finder_temperature,
                                                         sgs_gradient,
                                                         finder_gradient,
                                                         sgs_gradient_gradient);

                // passing TemperatureInfo() to event handler instead of class member
                // this is to prevent change of event data in event handler
                temp_info = new TemperatureInfo(__temperature_info);
            }

            if (TemperatureChanged != null)
            {
                TemperatureChanged(temp_info);
            }
        }

        /// <summary>
        /// Appends one line for each non-empty serial and one for the remarks; each call adds these
        /// lines again.
        /// </summary>
        private void AddComment(Spectrum spectrum)
        {
            if (string.IsNullOrEmpty(WhiteReferenceSerial) == false)
            {
                spectrum.Comment += "White Reference serial: " + WhiteReferenceSerial + "\n";
            }

            if (string.IsNullOrEmpty(BlackReferenceSerial) == false)
            {
                spectrum.Comment += "Black Reference serial: " + BlackReferenceSerial + "\n";
            }

            if (string.IsNullOrEmpty(ProbeSerial) == false)
            {
                spectrum.Comment += "probe serial: " + ProbeSerial + "\n";
            }

            if (string.IsNullOrEmpty(Comment) == false)
            {
                spectrum.Comment += "remarks: " + Comment + "\n";
            }
        }

        private void SaveReferenceSpectrum(Spectrum spectrum, string type)
        {
            // Nothing is written while closing, without an output directory, or with
            // AutoSaveSpectra off.
            if (State == StateType.Close || string.IsNullOrEmpty(OutputDirPath) || __auto_save_spectra == false)
            {
                return;
            }

            string dir_path = Path.Combine(OutputDirPath, type);
            Directory.CreateDirectory(dir_path);
            // The first two characters of the Id are dropped, so an Id 1_X becomes X_intdark. This
            // matches the 1_ prefix that __UpdateRecalibration gives the dark spectrum.
            string base_name = spectrum.Id.Remove(0, 2) + "_" + type;

            AddComment(spectrum);
            CSV.Write(spectrum, Path.Combine(dir_path, base_name));
        }

        private void SaveProcessedSpectrum(Spectrum spectrum, string file_name)
        {
            if (State == StateType.Close || string.IsNullOrEmpty(OutputDirPath) || __auto_save_spectra == false)
            {
                return;
            }

            // Processed spectra go to a processed subfolder, with the label set to the file name.
            string dir_path = Path.Combine(OutputDirPath, "processed");
            Directory.CreateDirectory(dir_path);
            AddComment(spectrum);
            spectrum.Label = file_name;
            CSV.Write(spectrum, Path.Combine(dir_path, file_name));
        }

        /// <summary>
        /// Mark external white, external black and transflection references as invalid.
        /// </summary>
        public void ResetReferences()
        {
            // Invalidated under the lock; the next series or check sees them as not acquired.
            lock (this)
            {
                __extwhite_timestamp = DateTime.MinValue;
                __extempty_timestamp = DateTime.MinValue;
                __transflectance_reference_timestamp = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Wait until Idle or Warmup state is reached.
        /// </summary>
        /// <exception cref='TimeoutException'>
        /// Is thrown when the Idle or Warmup state is not reached before timeout elapses.
        /// </exception>
        public void WaitForIdleOrWarmup(int timeout, IdleTaskHandler idle_task)
        {
            DateTime start = DateTime.Now;

            // && binds tighter than ||, so the wait lasts while the state is neither Idle nor
            // Busy, or while a request is pending. timeout is in milliseconds. idle_task runs on
            // the calling thread about every 20 ms, after the timeout check.
            while (State != StateType.Idle && State != StateType.Busy || AcquisitionRequest != AcquisitionType.None)
            {
                TimeSpan max_delay = new TimeSpan(0, 0, 0, 0, timeout);

                if ((DateTime.Now - start) > max_delay)
                {
                    throw new TimeoutException(string.Format(Catalog.GetString("Timeout while waiting for Idle or Warmup state. Current state is {0}."), State.ToString()));
                }

                if (idle_task != null)
                {
                    idle_task();
                }

                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Wait until Idle state is reached.
        /// </summary>
        /// <exception cref='TimeoutException'>
        /// Is thrown when the Idle state is not reached before timeout elapses.
        /// </exception>
        public void WaitForIdle(int timeout, IdleTaskHandler idle_task)
        {
            DateTime start = DateTime.Now;

            // Busy does not end this wait, so during warm-up it lasts until the device is stable.
            while (State != StateType.Idle || AcquisitionRequest != AcquisitionType.None)
            {
                TimeSpan max_delay = new TimeSpan(0, 0, 0, 0, timeout);

                if ((DateTime.Now - start) > max_delay)
                {
                    throw new TimeoutException(string.Format(Catalog.GetString("Timeout while waiting for Idle state. Current state is {0}."), State.ToString()));
                }

                if (idle_task != null)
                {
                    idle_task();
                }

                Thread.Sleep(20);
            }
        }

        public void SetExternalReferencingTimestamp(DateTime timestamp)
        {
            // Passes the timestamp straight to the finder.
            __finder.__SetReferencingTime(timestamp);
        }

        /// <summary>
        /// Returns dark, white, oxid and the dark level di, either freshly measured or as clones of
        /// the cache; the clones let callers attach a wavelength correction without altering the
        /// cache. Needs __dark_master, which __AcquisitionRequest makes sure exists first.
        /// </summary>
        private void __UpdateRecalibration(out Spectrum dark, out Spectrum white, out Spectrum oxid, out double di, bool force)
        {
            Console.WriteLine("Calling __UpdateRecalibration()...");
            Console.WriteLine("RecalibrationMode: {0}", __finder.RecalibrationMode.ToString());
            Console.WriteLine("RecalibrationTimestamp: {0}", __int_recalibration_timestamp.ToString());
            Console.WriteLine("RecalibrationTimespan: {0}", __int_recalibration_timespan.ToString());
            Console.WriteLine("CurrentIntDark==null: {0}", __current_int_dark == null);
            Console.WriteLine("CurrentIntOxid==null: {0}", __current_int_oxid == null);
            Console.WriteLine("CurrentIntWhite==null: {0}", __current_int_white == null);

            // Measures when forced, in Always mode, when the interval has passed in Auto mode, or
            // when any cached spectrum is missing. The missing-cache test applies in every mode.
            if (force
                || __finder.RecalibrationMode == RecalibrationMode.Always
                || (((DateTime.Now - __int_recalibration_timestamp) > __int_recalibration_timespan && __finder.RecalibrationMode == RecalibrationMode.Auto) || __current_int_dark == null || __current_int_oxid == null || __current_int_white == null))
            {
                Console.WriteLine("Performing Calibration Update...");
                Device.SetFinderStatus(FinderStatusType.Busy);
                State = StateType.InternalWavelengthReference;

                ushort average = InternalReferenceAveraging;
                if (average != __finder.Device.CurrentConfig.Average)
                {
                    __finder.Device.CurrentConfig.Average = average;
                    __finder.Device.WriteConfig();
                }

                // Oxid is measured at position 2, then white at position 1, both with internal
                // reference averaging.
                __finder.Device.SetFinderPosition(2, null, false);
                oxid = __finder.Device.Single(!StabilizedLightSource);

                State = StateType.InternalWhiteReference;
                __finder.Device.SetFinderPosition(1, null, false);
                white = __finder.Device.Single(!StabilizedLightSource);

                // Dark level corrected for drift since the baseline. With __add_data_di0 1.20,
                // __di0 0.85 and AddData[2] 12500, di is 1.25 - 1.20 + 0.85 = 0.90.
                di = white.AddData[2] * 0.0001 - __add_data_di0 + __di0;

                // The dark spectrum keeps the master's points, but every intensity is set to di.
                dark = __dark_master.Clone();
                dark.Id = "1_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss_") + __finder.Device.Info.SerialNumber;
                dark.RawIntensity = dark.RawIntensity * 0 + di;
                dark.Timestamp = DateTime.Now;
                dark.SpectrumType = SpectrumType.InternalDark;
                SaveReferenceSpectrum(dark, "intdark");

                white.DarkIntensity = new DarkIntensity(di, __sigma0);
                white.SpectrumType = SpectrumType.InternalWhite;
                SaveReferenceSpectrum(white, "intwhite");

                oxid.Reference = white.Clone();
                oxid.DarkIntensity = new DarkIntensity(di, __sigma0);
                oxid.SpectrumType = SpectrumType.InternalOxid;
                SaveReferenceSpectrum(oxid, "intoxid");

                // Clones go into the cache, so the spectra returned to the caller can be changed
                // freely.
                __current_int_dark = dark.Clone();
                __current_int_white = white.Clone();
                __current_int_oxid = oxid.Clone();
                __current_di = di;

                __int_recalibration_timestamp = DateTime.Now;

                // State returns to Idle here even in the middle of a request; the calling step
                // then sets its own state.
                State = StateType.Idle;
                Device.SetFinderStatus(FinderStatusType.Idle);
            }
            else
            {
                Console.WriteLine("Recalibration Update not necessary.");
                dark = __current_int_dark.Clone();
                white = __current_int_white.Clone();
                oxid = __current_int_oxid.Clone();
                di = __current_di;
            }
        }

        /// <summary>
        /// Preload external reference spectra.
        /// </summary>
        public void SetReferenceData(Spectrum extwhite, Spectrum extempty, Spectrum intoxidref, Spectrum intwhiteref, Spectrum intdarkref)
        {
            lock (this)
            {
                // Loads reference spectra into the finder directly; no measurement is made and no
                // timestamp changes.
                __finder.__SetSpectra(null, null, null, null, extwhite, null, extempty, intoxidref, intwhiteref, intdarkref);
            }
        }

        /// <summary>
        /// HCL_DISABLE_TEMP_GRADIENT=1 takes precedence over any explicit limit. Otherwise
        /// FINDER_MIN_TEMP_GRADIENT_LIMIT is parsed with the invariant culture, so 1.5 must be
        /// written with a point. A value that does not parse throws during type initialization and
        /// surfaces as TypeInitializationException.
        /// </summary>
        private static double GetMinTempGradientLimit()
        {
            if (Environment.GetEnvironmentVariable("HCL_DISABLE_TEMP_GRADIENT") == "1")
            {
                return double.MaxValue;
            }

            if (Environment.GetEnvironmentVariable("FINDER_MIN_TEMP_GRADIENT_LIMIT") != null)
            {
                return double.Parse(Environment.GetEnvironmentVariable("FINDER_MIN_TEMP_GRADIENT_LIMIT"), System.Globalization.CultureInfo.InvariantCulture);
            }

            return DEFAULT_MIN_TEMP_GRADIENT_LIMIT;
        }

        /// <summary>
        /// Same lookup order as GetMinTempGradientLimit, for the Idle gradient limit.
        /// </summary>
        private static double GetMaxTempGradientLimit()
        {
            if (Environment.GetEnvironmentVariable("HCL_DISABLE_TEMP_GRADIENT") == "1")
            {
                return double.MaxValue;
            }

            if (Environment.GetEnvironmentVariable("FINDER_MAX_TEMP_GRADIENT_LIMIT") != null)
            {
                return double.Parse(Environment.GetEnvironmentVariable("FINDER_MAX_TEMP_GRADIENT_LIMIT"), System.Globalization.CultureInfo.InvariantCulture);
            }

            return DEFAULT_MAX_TEMP_GRADIENT_LIMIT;
        }

        /// <summary>
        /// Same lookup order, for the Busy limit on the gradient's gradient.
        /// </summary>
        private static double GetMinTempGradientGradientLimit()
        {
            if (Environment.GetEnvironmentVariable("HCL_DISABLE_TEMP_GRADIENT") == "1")
            {
                return double.MaxValue;
            }

            if (Environment.GetEnvironmentVariable("FINDER_MIN_TEMP_GRADIENT_GRADIENT_LIMIT") != null)
            {
                return double.Parse(Environment.GetEnvironmentVariable("FINDER_MIN_TEMP_GRADIENT_GRADIENT_LIMIT"), System.Globalization.CultureInfo.InvariantCulture);
            }

            return DEFAULT_MIN_TEMP_GRADIENT_GRADIENT_LIMIT;
        }

        /// <summary>
        /// Same lookup order, for the Idle limit on the gradient's gradient.
        /// </summary>
        private static double GetMaxTempGradientGradientLimit()
        {
            if (Environment.GetEnvironmentVariable("HCL_DISABLE_TEMP_GRADIENT") == "1")
            {
                return double.MaxValue;
            }

            if (Environment.GetEnvironmentVariable("FINDER_MAX_TEMP_GRADIENT_GRADIENT_LIMIT") != null)
            {
                return double.Parse(Environment.GetEnvironmentVariable("FINDER_MAX_TEMP_GRADIENT_GRADIENT_LIMIT"), System.Globalization.CultureInfo.InvariantCulture);
            }

            return DEFAULT_MAX_TEMP_GRADIENT_GRADIENT_LIMIT;
        }

#endregion Public methods

#region Properties
        /// <summary>
        /// State
        /// </summary>
        public StateType State
        {
            // Every read logs the two calling methods taken from the stack, but only when the
            // message differs from the last one. The stack is still walked on every read,
            // including the frequent polling in the wait loops.
            get
            {
                StateType state = __state;

                var frame1 = new System.Diagnostics.StackFrame(1, true).GetMethod();
                var frame2 = new System.Diagnostics.StackFrame(2, true).GetMethod();

                string msg = string.Format("{0}() called from {1}() is reading Finder State/AcquisitionRequest: {2}/{3}.",
                                           frame1.Name,
                                           frame2.Name,
                                           state.ToString(),
                                           AcquisitionRequest.ToString());

                if (__last_state_debug_msg != msg)
                {
                    __last_state_debug_msg = msg;
                    Console.WriteLine(msg);
                }

                return state;
            }

            // Under the lock, the assignment is dropped while IgnoreStateChanges is set, and
            // skipped when the value is unchanged unless __force_state_change is set. A real
            // change also sets __break_idle and raises StateChanged.
            set
            {
                lock (this)
                {
                    if (__ignore_state_changes == true)
                    {
                        return;
                    }

                    if (__state == value && __force_state_change == false)
                    {
                        return;
                    }

                    __force_state_change = false;
                    __break_idle = true;
                    __state = value;

                    var frame1 = new System.Diagnostics.StackFrame(1, true).GetMethod();
                    var frame2 = new System.Diagnostics.StackFrame(2, true).GetMethod();

                    Console.WriteLine("{0}() called from {1}() is changing Finder State/AcquisitionRequest to {2}/{3}.",
                                      frame1.Name,
                                      frame2.Name,
                                      value.ToString(),
                                      AcquisitionRequest.ToString());

                    NotifyStateChanged();
                }

                // Outside the lock the finder status is updated to match. Only Idle, Init, Busy,
                // WaitForLightSource and Unknown change it here, and a failure is only logged.
                try
                {
                    Device.WaitForIdle(100);

                    switch (value)
                    {
                        case StateType.Idle:
                            lock (this)
                            {
                                Device.SetFinderStatus(FinderStatusType.Idle);
                            }
                            break;

                        case StateType.Init:
                        case StateType.Busy:
                        case StateType.WaitForLightSource:
                            lock (this)
                            {
                                // Fast warmup shows its own status until __WarmupOrIdle switches
                                // to Standard.
                                if (__warmup_type == WarmupType.Fast)
                                {
                                    Device.SetFinderStatus(FinderStatusType.FastWarmup);
                                }
                                else
                                {
                                    Device.SetFinderStatus(FinderStatusType.Busy);
                                }
                            }
                            break;

                        case StateType.Unknown:
                            lock (this)
                            {
                                Device.SetFinderStatus(FinderStatusType.Error);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Cannot set Finder status: {0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Acquisition request
        /// </summary>
        public AcquisitionType AcquisitionRequest
        {
            get
            {
                return __acquisition_type;
            }

            // Not locked. Setting __break_idle makes a waiting __WarmupOrIdle end its one-second
            // pause within about 10 ms.
            set
            {
                __break_idle = true;

                __acquisition_type = value;

                System.Reflection.MethodBase method = new System.Diagnostics.StackFrame(1, true).GetMethod();
                Console.WriteLine("{0}() is setting Finder AcquisitionRequest to {1}.", method.Name, value.ToString());
            }
        }

        /// <summary>
        /// State of Light Source
        /// </summary>
        public LightSourceStateType LightSourceState
        {
            get
            {
                return __light_source_state;
            }
        }

        /// <summary>
        /// Temperature Stabilization
        /// </summary>
        public bool StabilizationIsActive
        {
            // False makes __WarmupOrIdle treat the device as stable.
            get
            {
                return __stabilization_is_active;
            }

            set
            {
                __stabilization_is_active = value;
            }
        }

        /// <summary>
        /// Stabilized Light Source
        /// </summary>
        public bool StabilizedLightSource
        {
            // Controls whether __AcquireDarkIntensity waits for the light source, how the dark
            // master is built, and the flag passed to each Single call.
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
        /// Check Plausibility
        /// </summary>
        public bool CheckPlausibility
        {
            // Gates the reference checks in the external acquisitions; it is separate from
            // PlausibilityChecks, which is stored in the finder.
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
        /// Transflectance Mode
        /// </summary>
        public bool TransflectanceMode
        {
            // Selects the insert reference and the fluid spectrum types in __AcquireSample.
            get
            {
                return __transflectance_mode;
            }

            set
            {
                __transflectance_mode = value;
            }
        }

        /// <summary>
        /// Enable / disable random delay
        /// </summary>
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
        /// Enable / disable white reference mode
        /// </summary>
        public bool WhiteReferenceMode
        {
            get
            {
                return __white_reference_mode;
            }

            set
            {
                __white_reference_mode = value;
            }
        }

        /// <summary>
        /// Average count for sample acquisition
        /// </summary>
        public ushort AverageCount
        {
            get
            {
                lock (this)
                {
                    return __average_count;
                }
            }

            // A changed value clears the dark baseline and the cached internal references unless
            // RecalibrationMode is Never. The next request then repeats __AcquireDarkIntensity and
            // a full recalibration. Setting the same value clears nothing.
            set
            {
                lock (this)
                {
                    // dark intensity averaging is coupled to sample averaging
                    // as the internal white spectrum is used as white reference in all cases  (zenith and non-zenith)
                    // a change of sample averaging requires a change of dark intensity averaging
                    if (value != __average_count && RecalibrationMode != RecalibrationMode.Never)
                    {
                        __di0 = 0;
                        __sigma0 = 0;
                        __add_data_di0 = 0;
                        __white_master = null;
                        __dark_master = null;
                        __current_di = 0;
                        __current_int_dark = null;
                        __current_int_oxid = null;
                        __current_int_white = null;
                    }

                    __average_count = value;
                }
            }
        }

        /// <summary>
        /// Timeout for switching the spectrometer to idle mode (with inactive light source) after SGS has been idle
        /// </summary>
        public double IdleTimeoutMinutes
        {
            get
            {
                lock (this)
                {
                    return __idle_timeout_minutes;
                }
            }

            // Only records the value; the device thread writes it to the device later.
            set
            {
                lock (this)
                {
                    __idle_timeout_minutes = value;
                    __need_write_idle_timeout = true;
                }
            }
        }

        /// <summary>
        /// Number of samples in one acquisition sequence
        /// </summary>
        public int AcquisitionCount
        {
            get
            {
                lock (this)
                {
                    return __acquisition_count;
                }
            }

            set
            {
                lock (this)
                {
                    __acquisition_count = value;
                }
            }
        }

        /// <summary>
        /// Current index of acquisition
        /// </summary>
        public int AcquisitionIndex
        {
            get
            {
                lock (this)
                {
                    return __acquisition_index;
                }
            }

            // Zero-based index of the sample being taken, set by __AcquireSample.
            set
            {
                lock (this)
                {
                    __acquisition_index = value;
                }
            }
        }

        /// <summary>
        /// Seconds to wait until light source is ready (warm up phase)
        /// </summary>
        public double LightSourceEtaWaitSeconds
        {
            get
            {
                return __light_source_eta_wait_seconds;
            }

            set
            {
                __light_source_eta_wait_seconds = value;
            }
        }

        /// <summary>
        /// Minutes to wait until light source must be reached (warm up phase)
        /// </summary>
        public static double LightSourceWaitMinutes
        {
            get
            {
                return __light_source_wait_minutes;
            }

            set
            {
                __light_source_wait_minutes = value;
            }
        }

        /// <summary>
        /// Random wait seconds
        /// </summary>
        public double RandomDelayWaitSeconds
        {
            get
            {
                lock (this)
                {
                    return __random_delay_wait_seconds;
                }
            }

            set
            {
                lock (this)
                {
                    __random_delay_wait_seconds = value;
                }
            }
        }

        /// <summary>
        /// Series name as filename prefix
        /// </summary>
        public string SeriesName
        {
            get
            {
                lock (this)
                {
                    return __series_name;
                }
            }

            // Used as the file name prefix; in white reference mode it must have the form
            // prefix-number.
            set
            {
                lock (this)
                {
                    __series_name = value;
                }
            }
        }

        /// <summary>
        /// Remarks
        /// </summary>
        public string Comment
        {
            get
            {
                lock (this)
                {
                    return __comment;
                }
            }

            set
            {
                lock (this)
                {
                    __comment = value;
                }
            }
        }

        /// <summary>
        /// Serial number of white reference
        /// </summary>
        public string WhiteReferenceSerial
        {
            get
            {
                lock (this)
                {
                    return __white_reference_serial;
                }
            }

            set
            {
                lock (this)
                {
                    __white_reference_serial = value;
                }
            }
        }

        /// <summary>
        /// Serial number of black reference
        /// </summary>
        public string BlackReferenceSerial
        {
            get
            {
                lock (this)
                {
                    return __black_reference_serial;
                }
            }

            set
            {
                lock (this)
                {
                    __black_reference_serial = value;
                }
            }
        }

        /// <summary>
        /// Serial number of probe
        /// </summary>
        public string ProbeSerial
        {
            get
            {
                lock (this)
                {
                    return __probe_reference_serial;
                }
            }

            set
            {
                lock (this)
                {
                    __probe_reference_serial = value;
                }
            }
        }

        /// <summary>
        /// Output dir for auto save
        /// </summary>
        public string OutputDirPath
        {
            get
            {
                lock (this)
                {
                    return __output_dir_path;
                }
            }

            // Also sets the finder's AutoSaveDirPath, the value AutoSaveDirectory exposes. Setting
            // AutoSaveDirectory does not change OutputDirPath.
            set
            {
                lock (this)
                {
                    __output_dir_path = value;

                    __finder.AutoSaveDirPath = value;
                }
            }
        }

        /// <summary>
        /// Get whether external referencing is pending
        /// </summary>
        public bool ExternalReferencingIsPending
        {
            // Read from the finder under the instance lock.
            get
            {
                lock (this)
                {
                    return __finder.ReferencingIsPending;
                }
            }
        }

        /// <summary>
        /// Enable / disable automatic saving of external white and empty reference
        /// </summary>
        public bool AutoSaveReferences
        {
            get
            {
                lock (this)
                {
                    return __finder.AutoSaveReferences;
                }
            }

            set
            {
                lock (this)
                {
                    __finder.AutoSaveReferences = value;
                }
            }
        }

        /// <summary>
        /// Enable / disable automatic referencing after timeout with internal references (internal black referencing is not stored)
        /// </summary>
        public bool AutoReferencing
        {
            get
            {
                lock (this)
                {
                    return __finder.AutoReferencing;
                }
            }

            set
            {
                lock (this)
                {
                    __finder.AutoReferencing = value;
                }
            }
        }

        /// <summary>
        /// Recalibration mode
        /// </summary>
        public RecalibrationMode RecalibrationMode
        {
            // Stored in the finder and read by __UpdateRecalibration and the AverageCount setter.
            get
            {
                lock (this)
                {
                    return __finder.RecalibrationMode;
                }
            }

            set
            {
                lock (this)
                {
                    __finder.RecalibrationMode = value;
                }
            }
        }

        /// <summary>
        /// Enable / disable automatic acquisition sequence
        /// </summary>
        public bool AutoAcquisitionSequence
        {
            get
            {
                lock (this)
                {
                    return __finder.AutoAcquisitionSequence;
                }
            }

            set
            {
                lock (this)
                {
                    __finder.AutoAcquisitionSequence = value;
                }
            }
        }

        /// <summary>
        /// Enable / disable plausibility checks
        /// </summary>
        public bool PlausibilityChecks
        {
            get
            {
                lock (this)
                {
                    return __finder.PlausibilityChecks;
                }
            }

            set
            {
                lock (this)
                {
                    __finder.PlausibilityChecks = value;
                }
            }
        }

        /// <summary>
        /// Directory to save spectra automatically
        /// </summary>
        public string AutoSaveDirectory
        {
            get
            {
                lock (this)
                {
                    return __finder.AutoSaveDirPath;
                }
            }

            set
            {
                lock (this)
                {
                    __finder.AutoSaveDirPath = value;
                }
            }
        }

        /// <summary>
        /// Averaging of internal references
        /// </summary>
        public ushort InternalReferenceAveraging
        {
            get
            {
                lock (this)
                {
                    return __finder.InternalReferenceAveraging;
                }
            }

            set
            {
                lock (this)
                {
                    __finder.InternalReferenceAveraging = value;
                }
            }
        }

        /// <summary>
        /// Averaging of external references
        /// </summary>
        public ushort ExternalReferenceAveraging
        {
            get
            {
                lock (this)
                {
                    return __finder.ExternalReferenceAveraging;
                }
            }

            set
            {
                lock (this)
                {
                    __finder.ExternalReferenceAveraging = value;
                }
            }
        }

        /// <summary>
        /// Timeout in which new references must be taken
        /// </summary>
        public uint ReferencingTimeoutMilliseconds
        {
            get
            {
                lock (this)
                {
                    return __finder.ReferencingTimeoutMilliseconds;
                }
            }

            set
            {
                lock (this)
                {
                    __finder.ReferencingTimeoutMilliseconds = value;
                }
            }
        }

        /// <summary>
        /// Timeout in which new internal references must be taken (internal black referencing is performed automatically when necessary)
        /// </summary>
        public uint RecalibrationTimeoutMilliseconds
        {
            // Reports the recalibration interval in milliseconds.
            get
            {
                lock (this)
                {
                    return (uint)__int_recalibration_timespan.TotalMilliseconds;
                }
            }

            // The millisecond TimeSpan constructor takes an int, so values above int.MaxValue
            // (about 24.8 days) are stored as TimeSpan.MaxValue. The elapsed time in Auto mode
            // never exceeds that value.
            set
            {
                lock (this)
                {
                    if (value > int.MaxValue)
                    {
                        __int_recalibration_timespan = TimeSpan.MaxValue;
                    }
                    else
                    {
                        __int_recalibration_timespan = new TimeSpan(0, 0, 0, 0, (int)value);
                    }
                }
            }
        }

        /// <summary>
        /// Current external white spectrum
        /// </summary>
        public Spectrum CurrentExternalWhiteSpectrum
        {
            get
            {
                lock (this)
                {
                    return __finder.CurrentExternalWhiteSpectrum;
                }
            }
        }

        /// <summary>
        /// Current external black spectrum
        /// </summary>
        public Spectrum CurrentExternalBlackSpectrum
        {
            get
            {
                lock (this)
                {
                    return __finder.CurrentExternalBlackSpectrum;
                }
            }
        }

        /// <summary>
        /// Current transflectance reference spectrum (immerged in transflectance well)
        /// </summary>
        public Spectrum CurrentTransflectanceReferenceSpectrum
        {
            get
            {
                lock (this)
                {
                    return __finder.CurrentTransflectanceReferenceSpectrum;
                }
            }
        }

        /// <summary>
        /// Current internal wavelength (oxid) reference
        /// </summary>
        public Spectrum CurrentInternalOxidRefSpectrum
        {
            get
            {
                lock (this)
                {
                    return __finder.CurrentInternalOxidRefSpectrum;
                }
            }
        }

        /// <summary>
        /// Current internal white reference
        /// </summary>
        public Spectrum CurrentInternalWhiteRefSpectrum
        {
            get
            {
                lock (this)
                {
                    return __finder.CurrentInternalWhiteRefSpectrum;
                }
            }
        }

        /// <summary>
        /// Current internal dark reference
        /// </summary>
        public Spectrum CurrentInternalDarkRefSpectrum
        {
            get
            {
                lock (this)
                {
                    return __finder.CurrentInternalDarkRefSpectrum;
                }
            }
        }

        /// <summary>
        /// Enable / disable automatic saving of spectra
        /// </summary>
        public bool AutoSaveSpectra
        {
            get
            {
                lock (this)
                {
                    return __auto_save_spectra;
                }
            }

            // Gates every reference save, every processed save and the normal raw sample save;
            // white reference mode writes its raw file regardless.
            set
            {
                lock (this)
                {
                    __auto_save_spectra = value;
                }
            }
        }

        /// <summary>
        /// Get or set correction mask for rejecting bad values in spectra
        /// </summary>
        public CorrectionMask CorrectionMask
        {
            get
            {
                lock (this)
                {
                    return __finder.CorrectionMask;
                }
            }

            set
            {
                lock (this)
                {
                    __finder.CorrectionMask = value;
                }
            }
        }

        /// <summary>
        /// Get whether the autonomous operation mode is active
        /// </summary>
        public bool AutonomousMode
        {
            // Not locked, unlike most of the finder-backed properties.
            get
            {
                return __finder.AutonomousMode;
            }
        }

        /// <summary>
        /// Autonomous target temperature
        /// </summary>
        public double AutonomousTargetTemperature
        {
            get
            {
                return __finder.AutonomousTargetTemperature;
            }
        }

        /// <summary>
        /// External white reference timestamp
        /// </summary>
        public DateTime ExtWhiteTimestamp
        {
            // DateTime.MinValue means there is no valid external white: after a failed check,
            // during warm-up, after a finished series or after ResetReferences.
            get
            {
                lock (this)
                {
                    return __extwhite_timestamp;
                }
            }
        }

        /// <summary>
        /// External black reference timestamp
        /// </summary>
        public DateTime ExtEmptyTimestamp
        {
            get
            {
                lock (this)
                {
                    return __extempty_timestamp;
                }
            }
        }

        /// <summary>
        /// Transflectance reference timestamp
        /// </summary>
        public DateTime EmptyDieTimestamp
        {
            // Timestamp of the transflectance insert reference, with the same MinValue rule.
            get
            {
                lock (this)
                {
                    return __transflectance_reference_timestamp;
                }
            }
        }

        /// <summary>
        /// Internal references timestamp
        /// </summary>
        public DateTime RecalibrationTimestamp
        {
            // DateTime.MinValue until the first recalibration, and again after a failed wavelength
            // fit in __AcquisitionRequest.
            get
            {
                lock (this)
                {
                    return __int_recalibration_timestamp;
                }
            }
        }

        /// <summary>
        /// Internal references timestamp validity span
        /// </summary>
        public TimeSpan InternalRecalibrationTimespan
        {
            get
            {
                lock (this)
                {
                    return __int_recalibration_timespan;
                }
            }

            // Same field as RecalibrationTimeoutMilliseconds.
            set
            {
                lock (this)
                {
                    __int_recalibration_timespan = value;
                }
            }
        }

        /// <summary>
        /// Temperatures with gradients and timestamp (diagram data)
        /// </summary>
        public TemperatureInfo Temperatures
        {
            get
            {
                // read it at once because the other thread writes it
                lock (__temperature_info)
                {
                    return new TemperatureInfo(__temperature_info);
                }
            }
        }

        /// <summary>
        /// Count of last temperature samples used for gradient calculation
        /// </summary>
        public int RegressionCount
        {
            get
            {
                lock (this)
                {
                    return __regression_count;
                }
            }

            // Applies from the next UpdateStatus. Gradients stay at double.MaxValue until this
            // many samples exist, and UpdateStatus trims the history to exactly this many entries
            // once it exceeds 1000.
            set
            {
                lock (this)
                {
                    __regression_count = value;
                }
            }
        }

        /// <summary>
        /// Current warmup progress
        /// </summary>
        public double Progress
        {
            // -1 before the first light source wait, then rising from 0 to 1 during it.
            get
            {
                return __progress;
            }
        }

        /// <summary>
        /// Finder
        /// </summary>
        public IDevice Device
        {
            get
            {
                return __finder.Device;
            }
        }

        /// <summary>
        /// Active while an acquisition sequence is running
        /// </summary>
        public bool AcquisitionSequenceRunning
        {
            // True between BeginAcquisitionSequence and EndAcquisitionSequence.
            get
            {
                return __acquisition_sequence_running;
            }
        }

        /// <summary>
        /// Maximum duration of internal referencing
        /// </summary>
        public TimeSpan ReferencingMaxDuration
        {
            get
            {
                return __finder.ReferencingMaxDuration;
            }
        }

        /// <summary>
        /// Spectral resolution in nanometers
        /// </summary>
        public double SpectralResolution
        {
            get
            {
                return __finder.SpectralResolution;
            }
        }
        
        /// <summary>
        /// Ignore state changes
        /// </summary>
        public bool IgnoreStateChanges
        {
            get
            {
                return __ignore_state_changes;
            }

            // While true, every State assignment is dropped, including the Close set by Stop. The
            // loop then ends on __stop_request alone, without raising Close.
            set
            {
                __ignore_state_changes = value;
            }
        }
#endregion Properties

    }
}
