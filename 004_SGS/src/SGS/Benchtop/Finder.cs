/*
 * Drives a spectrometer with a reference wheel through three stages: internal recalibration,
 * external referencing and sample acquisition. It then turns a raw sample spectrum into a
 * processed one. RecalibrateInternal measures internal dark, white and oxide spectra and fits a
 * wavelength correction. ReferenceExternal measures external black and white references and stores
 * a snapshot of the internal spectra in current_ref_spectra; Acquire takes the sample and Process
 * combines everything. The spectrum fields, calibration_is_valid, referencing_time and
 * RecalibrationTimestamp are shared state that ReferencingIsPending and RecalibrationIsPending
 * read to decide when stages must be repeated. A second path keeps spectra in RecalibrationSet,
 * ReferencingSet and SampleSet objects chosen by probe type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.IO;
using static Obrinex.Spectroscopy.Math.LevenbergMarquardt;
using Obrinex.Spectroscopy.Processing;
using Transformations = Obrinex.Spectroscopy.Processing.Transformations;
using Obrinex.Unix;
using Obrinex.SGS.Common;
using Obrinex.SGS.SerialInterface;


namespace Obrinex.SGS.Benchtop
{
    /// <summary>
    /// Callers must keep the order recalibrate, reference, acquire, process, because Process
    /// indexes current_ref_spectra, which only the referencing methods or __SetSpectra fill.
    /// max_rel_freq_deviation is 0.0005, a 0.05 percent frequency drift. recalibration_timeout is
    /// five minutes, or TimeSpan.MaxValue when the environment variable read in its initializer
    /// equals "1". referencing_timeout starts at TimeSpan.MaxValue, so by default the external
    /// references stay valid until something clears them.
    /// </summary>
    public class Finder
    {
        // <summary>
        // average counts
        // </summary>
        public const UInt16 DEFAULT_RECALBRATION_AVERAGING = 500;

        // <summary>
        // average counts
        // </summary>
        public const UInt16 DEFAULT_REFERENCING_AVERAGING = 2000;

        // <summary>
        // average counts for Sample Spectrum in case of Standard mode
        // </summary>
        public const UInt16 DEFAULT_STANDARD_SAMPLE_AVERAGING = 500;

        // <summary>
        // average counts for Sample Spectrum in case of Sample
        // </summary>
        public const UInt16 DEFAULT_INSERT_SAMPLE_AVERAGING = 2000;

        // <summary>
        // Currently available device
        // </summary>
        private IDevice device = null;

        // <summary>
        // Last black reference
        // </summary>
        protected Spectrum external_black_spectrum = null;
        // <summary>
        // Last white reference
        // </summary>
        protected Spectrum external_white_spectrum = null;
        // <summary>
        // Last transflectance reference
        // </summary>
        protected Spectrum external_transflectance_reference_spectrum = null;

        // <summary>
        // Last oxide (wavelength) reference
        // </summary>
        protected Spectrum internal_oxid_spectrum = null;
        // <summary>
        // Last dark reference
        // </summary>
        protected Spectrum internal_dark_spectrum = null;
        // <summary>
        // Last white reference
        // </summary>
        protected Spectrum internal_white_spectrum = null;

        // <summary>
        // Wavelength reference of the reference wheel
        // </summary>
        protected Spectrum reference_oxid_spectrum = null;
        // <summary>
        // average counts for external black, white and transflectance reference
        // </summary>
        public const UInt16 DEFAULT_EXTERNAL_REFERENCE_AVERAGING = 2000;

        // <summary>
        // recalibration timestamp
        // </summary>
        public DateTime RecalibrationTimestamp { get; private set; } = DateTime.MinValue;

        // <summary>
        // frequency at recalibration
        // </summary>
        private double recalibration_freq = 0;

        // <summary>
        // Finder wheel version
        // </summary>
        public ReferenceWheelVersion ReferenceWheelVersion { get; set; } = ReferenceWheelVersion.Auto;

        // <summary>
        // maximum duration of the referencing procedure after recalibration
        // </summary>
        public TimeSpan ReferencingMaxDuration { get; } = new TimeSpan(0, 3, 0);

        // <summary>
        // average counts for Recalibration in case of Standard mode
        // </summary>
        protected UInt16 recalbration_averaging = DEFAULT_RECALBRATION_AVERAGING;

        // <summary>
        // average counts for Referencing in case of Standard mode
        // </summary>
        protected UInt16 referencing_averaging = DEFAULT_REFERENCING_AVERAGING;

        // <summary>
        // average counts for Sample Spectrum in case of Standard mode
        // </summary>
        protected UInt16 standard_sample_averaging = DEFAULT_STANDARD_SAMPLE_AVERAGING;

        // <summary>
        // average counts for Sample Spectrum in case of Sample
        // </summary>
        protected UInt16 insert_sample_averaging = DEFAULT_INSERT_SAMPLE_AVERAGING;

        // <summary>
        // external referencing
        // </summary>
        public const double EXTERNAL_WHITE_CORRELATION_THRESHOLD = 0.97;

        // <summary>
        // external referencing
        // </summary>
        public const double EXTERNAL_WHITE_CORRELATION_THRESHOLD_TIO2 = 0.94;

        // <summary>
        // external referencing (sample spinner)
        // </summary>
        private const double EXTERNAL_WHITE_CORRELATION_THRESHOLD_SAMPLE_SPINNER = 0.93;

        // <summary>
        // external referencing
        // </summary>
        private readonly List<Spectrum> current_ref_spectra = new List<Spectrum>();

        // <summary>
        // recalibration
        // </summary>
        private readonly double max_rel_freq_deviation = 0.000500;

        // <summary>
        // recalibration
        // </summary>
        private volatile bool calibration_is_valid = false;

        // <summary>
        // recalibration
        // </summary>
        private TimeSpan recalibration_timeout = (Environment.GetEnvironmentVariable("HCL_DISABLE_RECALIBRATION") == "1") ? TimeSpan.MaxValue : new TimeSpan(0, 5, 0);

        // <summary>
        // internal referencing
        // </summary>
        private UInt16 internal_reference_averaging = 0; 

        // <summary>
        // referencing
        // </summary>
        private TimeSpan referencing_timeout = TimeSpan.MaxValue;

        // <summary>
        // referencing
        // </summary>
        private DateTime referencing_time = DateTime.MinValue;

        // <summary>
        // referencing
        // </summary>
        private TimeSpan referencing_max_duration = new TimeSpan(0, 3, 0);

        // <summary>
        // spectral resolution
        // </summary>
        private readonly double spectral_resolution = 10.0;

        // <summary>
        // external referencing
        // </summary>
        private UInt16 external_reference_averaging = DEFAULT_EXTERNAL_REFERENCE_AVERAGING;

        // <summary>
        // settings
        // </summary>
        private volatile bool auto_referencing = true;

        // <summary>
        // settings
        // </summary>
        private volatile bool plausibility_checks = true;

        // <summary>
        // settings
        // </summary>
        protected volatile bool auto_finder_light = true;

        // <summary>
        // settings
        // </summary>
        private volatile bool use_correlations = true;

        // <summary>
        // signal processing corrections
        // </summary>
        public CorrectionMask correction_mask = CorrectionMask.Adc | CorrectionMask.LinearDistortion | CorrectionMask.Absorbance | CorrectionMask.LinearityCorrection | CorrectionMask.SystemFunction;

        // <summary>
        // settings
        // </summary>
        private string auto_save_directory = String.Empty;

        // <summary>
        // settings
        // </summary>
        private volatile bool auto_save_references = false;

        // <summary>
        // settings
        // </summary>
        private volatile bool auto_acquisition_sequence = true;

        // <summary>
        // settings
        // </summary>
        private volatile bool no_reference_reset_on_failed_check = false;

        // <summary>
        // acquisition sequence state
        // </summary>
        protected volatile bool acquisition_sequence_running = false;

        // <summary>
        // Event handlers
        // </summary>
        public delegate void FinderStatusChangedHandler(IDevice dev, FinderStatus status);
        /// <summary>
        /// Raised by SetFinderStatus after the FinderStatus property is updated, with the device
        /// field (null when constructed without a device) and the new status. The acquisition
        /// methods report each stage through it, and several of them return to Idle in a finally
        /// block.
        /// </summary>
        public event FinderStatusChangedHandler FinderStatusChanged;

        /// <summary>
        /// Validation hook for the internal oxide spectrum. CheckReference calls it during
        /// RecalibrateInternal when plausibility checks are on; a false result saves the spectrum
        /// under the error tag and aborts the recalibration with an exception.
        /// </summary>
        public delegate bool CheckReferenceExternalHandler(Spectrum spectrum);
        public event CheckReferenceExternalHandler CheckReferenceExternal;
        /// <summary>
        /// Raised only by SaveReferenceSpectrum, when writing an auto-saved spectrum throws an
        /// IOException; the failure is reported through this message and the measurement continues.
        /// </summary>
        public delegate void ShowInfoMessageHandler(string msg);
        public event ShowInfoMessageHandler ShowInfoMessage;

        /// <summary>
        /// Raised at the start of RecalibrateInternal, before any device setting changes.
        /// InternalCalibrationFinished is raised only after a complete run.
        /// InternalCalibrationFailed is raised only when the wavelength fit throws
        /// MaxIterationNumberException, so other failures raise neither of those two.
        /// </summary>
        public delegate void InternalCalibrationStarteddHandler();
        public event InternalCalibrationStarteddHandler InternalCalibrationStarted;
        public delegate void InternalCalibrationFinishedHandler();
        public event InternalCalibrationFinishedHandler InternalCalibrationFinished;

        public delegate void InternalCalibrationFailedHandler();
        public event InternalCalibrationFailedHandler InternalCalibrationFailed;

        /// <summary>
        /// In ReferenceExternal, Started, Failed and Finished bracket a referencing run. Started
        /// fires only when referencing is actually pending, and Failed fires on any exception
        /// before the references are cleared. Finished always follows, carrying the success flag,
        /// also after a failure.
        /// </summary>
        public delegate void ExternalCalibrationStartedHandler();
        public event ExternalCalibrationStartedHandler ExternalCalibrationStarted;

        public delegate void ExternalCalibrationFinishedHandler(bool success);
        public event ExternalCalibrationFinishedHandler ExternalCalibrationFinished;

        /// <summary>
        /// ReferenceExternal sets the status to Waiting and invokes these handlers synchronously,
        /// one before the black and one before the white acquisition. A handler that blocks until
        /// the operator has placed the reference therefore holds the measurement; with no handler
        /// attached the acquisitions follow at once.
        /// </summary>
        public delegate void WaitForExternalWhiteReferenceHandler();
        public event WaitForExternalWhiteReferenceHandler WaitForExternalWhiteReference;
        public delegate void WaitForExternalEmptyReferenceHandler();
        public event WaitForExternalEmptyReferenceHandler WaitForExternalEmptyReference;

        /// <summary>
        /// Invoked by SaveReferenceSpectrum after type, probe type and label are set but before
        /// Creator is stamped and before any file is written. It fires whether or not auto-save is
        /// enabled, except for SpectrumType.ReferenceSet.
        /// </summary>
        public delegate void BeforeSaveSpectrumHandler(Spectrum spectrum);
        public event BeforeSaveSpectrumHandler BeforeSaveSpectrum;

        public delegate void ExternalRecalibrationFailedHandler();
        public event ExternalRecalibrationFailedHandler ExternalCalibrationFailed;

        // <summary>
        // last acquired sample spectrum
        // </summary>
        public Spectrum CurrentSampleSpectrum { get; set; }

        // <summary>
        // last internal white spectrum
        // </summary>
        public Spectrum CurrentInternalWhiteSpectrum { get { return internal_white_spectrum; } }

        // <summary>
        // last internal dark spectrum
        // </summary>
        public Spectrum CurrentInternalDarkSpectrum { get { return internal_dark_spectrum; } }

        // <summary>
        // last internal oxide (wavelength) spectrum
        // </summary>
        public Spectrum CurrentInternalOxidSpectrum    { get { return internal_oxid_spectrum; } }

        // <summary>
        // last external white spectrum
        // </summary>
        public Spectrum CurrentExternalWhiteSpectrum { get { return external_white_spectrum; } }

        // <summary>
        // last external black spectrum ( = dark spectrum)
        // </summary>
        public Spectrum CurrentExternalBlackSpectrum { get { return external_black_spectrum; } }

        // <summary>
        // (if not null) last external transflectance spectrum
        // </summary>
        public Spectrum CurrentTransflectanceReferenceSpectrum { get { return external_transflectance_reference_spectrum; } }

        // <summary>
        // last internal oxide reference spectrum
        // </summary>
        public Spectrum CurrentInternalOxidRefSpectrum
        {
            get {
                // current_ref_spectra holds oxide, white and dark in that order once a referencing
                // run or __SetSpectra has filled it. Any other count, including the empty list
                // after construction, yields null instead of an index error.
                if (current_ref_spectra == null || current_ref_spectra.Count != 3)
                {
                    return null;
                }
                return current_ref_spectra[0];
            }
        }

        // <summary>
        // last internal white reference spectrum
        // </summary>
        public Spectrum CurrentInternalWhiteRefSpectrum
        {
            get {
                // Index 1 is a copy of the Reference carried by the internal oxide spectrum at
                // referencing time.
                if (current_ref_spectra == null || current_ref_spectra.Count != 3)
                {
                    return null;
                }
                return current_ref_spectra[1];
            }
        }

        // <summary>
        // last internal dark reference spectrum
        // </summary>
        public Spectrum CurrentInternalDarkRefSpectrum
        {
            get {
                // Index 2 is built from the oxide spectrum's corrected dark intensity, placed on
                // the X axis of the oxide's Reference.
                if (current_ref_spectra == null || current_ref_spectra.Count != 3)
                {
                    return null;
                }
                return current_ref_spectra[2];
            }
        }

        // <summary>
        // absolute path in local file system to directory where new references are stored (automatically)
        // </summary>
        public string AutoSaveDirPath {
            get { return auto_save_directory; }
            set { auto_save_directory = value; }
        }

        // <summary>
        // true if automatic saving of references is enabled; false otherwise
        // </summary>
        public bool AutoSaveReferences {
            // Reports enabled only when the flag is set and the directory exists at the moment of
            // the call. Directory.Exists is false for an empty path, so the default empty
            // AutoSaveDirPath disables saving even with the flag on. The setter stores the flag
            // without checking the path.
            get { return auto_save_references && AutoSaveDirPath != null && Directory.Exists(AutoSaveDirPath); }
            set { auto_save_references = value; }
        }

        // <summary>
        // true if internal automatic sequence of acquiring finder wheel positions is active; false otherwise
        // </summary>
        public bool AutoAcquisitionSequence {
            get { return auto_acquisition_sequence; }
            set {
                // Switching the automatic sequence on also forces RecalibrationMode to Never, so
                // RecalibrationIsPending no longer asks for mode-driven recalibrations. Invalid
                // calibration or pending referencing still count. Switching it off leaves the mode
                // as it was.
                if (value)
                {
                    this.RecalibrationMode = RecalibrationMode.Never;
                }
                auto_acquisition_sequence = value;
            }
        }

        // <summary>
        // idle task handler used during device communication
        // </summary>
        public IdleTaskHandler IdleTaskHandler {
            // Write-only. The handler is stored in idle_task_handler and passed to the
            // SetFinderPosition and Single calls that accept one.
            set { idle_task_handler = value; }
        }


        // <summary>
        // average count value for external referencing (black, white and transflectance reference)
        // </summary>
        public UInt16 ExternalReferenceAveraging {
            get { return external_reference_averaging; }
            set {
                // Dereferences device, so this needs a Finder constructed with a device. The
                // bounds are inclusive: with MinAverage 1 and MaxAverage 5000, a value of 5000 is
                // accepted and 5001 throws ArgumentException.
                if (value < device.MinAverage || value > device.MaxAverage)
                {
                    throw new ArgumentException(string.Format(Catalog.GetString("Cannot set replicate count for external reference measurement: Value {0} is not supported by the device."), value));
                }
                external_reference_averaging = value;
                // With automatic referencing on, the existing external references are cleared, so
                // ReferencingIsPending becomes true and the next run measures them with the new
                // count. With it off, the old references stay in use.
                if (auto_referencing)
                {
                    // enforce new referencing
                    ResetReferences();
                }
            }
        }

        // <summary>
        // average count value for internal reference measurement
        // </summary>
        public UInt16 InternalReferenceAveraging {
            get {
                // Zero is the unset marker. The getter then reports the device's current average,
                // and RecalibrateInternal leaves the device average alone instead of writing a
                // dedicated value.
                if (internal_reference_averaging == 0)
                {
                    return device.CurrentConfig.Average;
                }
                return internal_reference_averaging;
            }
            set {
                if (value < device.MinAverage || value > device.MaxAverage)
                {
                    throw new ArgumentException(string.Format(Catalog.GetString("Cannot set replicate count for internal reference  measurement: Value {0} is not supported by the device."), value));
                }
                internal_reference_averaging = value;
            }
        }

        // <summary>
        // recalibration timeout (ms)
        // </summary>
        public uint RecalibrationTimeoutMilliseconds {
            get { return (uint)recalibration_timeout.TotalMilliseconds; }
            // Values above Int32.MaxValue milliseconds are clamped because the TimeSpan
            // constructor used here takes an int. Int32.MaxValue ms is about 24.8 days, so this
            // setter cannot produce the TimeSpan.MaxValue the environment variable gives.
            set { recalibration_timeout = new TimeSpan(0, 0, 0, 0, (int)(value > Int32.MaxValue ? Int32.MaxValue : value)); }
        }

        // <summary>
        // referencing timeout (ms)
        // </summary>
        public uint ReferencingTimeoutMilliseconds {
            get {
                // The default TimeSpan.MaxValue has far more milliseconds than UInt32 can hold, so
                // it is reported as UInt32.MaxValue. The setter maps any value from Int32.MaxValue
                // up back to TimeSpan.MaxValue, so writing back what was read keeps the timeout
                // disabled.
                if (referencing_timeout.TotalMilliseconds > UInt32.MaxValue)
                {
                    return UInt32.MaxValue;
                }
                return (uint)referencing_timeout.TotalMilliseconds;
            }
            set {
                if (value >= Int32.MaxValue)
                {
                    referencing_timeout = TimeSpan.MaxValue;
                }
                else
                {
                    // Example: 600000 gives a ten-minute window, after which ReferencingIsPending
                    // turns true again while AutoReferencing is on.
                    referencing_timeout = new TimeSpan(0, 0, 0, 0, (int)value);
                }
            }
        }

        // <summary>
        // enable automatic external referencing. if set to true, external references are
        // taken out for every sample spectrum. of false, automatic referencing is performed at most
        // once
        // </summary>
        public bool AutoReferencing {
            get { return auto_referencing; }
            set {
                // Turning automatic referencing off resets the external averaging to its default
                // through ExternalReferenceAveraging, which range-checks against the device.
                // auto_referencing is already false at that point, so that setter does not clear
                // the references.
                auto_referencing = value;
                if (!value)
                {
                    ExternalReferenceAveraging = DEFAULT_EXTERNAL_REFERENCE_AVERAGING;
                }
            }
        }

        // <summary>
        // enable plausibility checks of reference spectra
        // </summary>
        public bool PlausibilityChecks {
            get { return plausibility_checks; }
            set { plausibility_checks = value; }
        }

        // <summary>
        // external referencing (zenith white reference): correlation checks
        // </summary>
        public bool UseCorrelationsReferenceChecks {
            get { return use_correlations; }
            set { use_correlations = value; }
        }

        // <summary>
        // serial number of the Finder device to which this instance belongs
        // </summary>
        public String Serial {
            // Reads the serial through device, so it needs a device.
            get { return device.Info.SerialNumber; }
        }

        // <summary>
        // internal recalibration mode
        // </summary>
        public RecalibrationMode RecalibrationMode { get; set; }

        // <summary>
        // signal processing
        // </summary>
        public CorrectionMask CorrectionMask {
            get { return correction_mask; }
            set { correction_mask = value; }
        }

        // <summary>
        // readonly access to the device associated with the finder
        // may be null
        // </summary>
        public IDevice Device {
            get { return device; }
        }

        // <summary>
        // white references can be either zenith- or tio2-(external)references, where tio2 is the default.
        // If the finder wheel does not provide a zenith white reference, tio2 is the only option
        // </summary>
        public ExternalWhiteReferenceType ExternalWhiteReferenceType { get; set; }

        // <summary>
        // white reference conversion allows to convert between tio2- and zenith- white references.
        // </summary>
        public WhiteReferenceConversionMode WhiteReferenceConversionMode { get; set; }


        // <summary>
        // wavelengths used for recalibration with a zenith reference
        // </summary>
        public static List<double> ZenithRecalibrationWavelengths
        {
            get {
                // Built once and cached in a static field. It holds the integer wavelengths 1020
                // to 1310 and 1410 to 1890, both inclusive: 291 plus 481, so 772 points, with 1311
                // to 1409 left out. Every caller gets the same List instance, so changing it
                // affects all later recalibrations.
                if (zenith_recalibration_wavelengths == null)
                {
                    zenith_recalibration_wavelengths = new List<double>();
                    for (UInt32 w = 1020; w <= 1310; ++w)
                    {
                        zenith_recalibration_wavelengths.Add(w);
                    }
                    for (UInt32 w = 1410; w <= 1890; ++w)
                    {
                        zenith_recalibration_wavelengths.Add(w);
                    }
                 }
                return zenith_recalibration_wavelengths;
            }
        }

        // <summary>
        // spectral resolution in nm (10nm or 15nm)
        // </summary>
        public double SpectralResolution
        {
            get {
                return spectral_resolution;
            }
            set {
                // Only exactly 10.0 and 15.0 are accepted. The choice is stored as LimitBandwidth
                // on reference_oxid_spectrum (false for 10, true for 15), which later goes into
                // WavelengthCorrection. The wavelength reference must therefore already be loaded,
                // as the constructor ensures before calling this.
                if (value.Equals(10.0))
                {
                    reference_oxid_spectrum.LimitBandwidth = false;
                }
                else if (value.Equals(15.0))
                {
                    reference_oxid_spectrum.LimitBandwidth = true;
                }
                else
                {
                    throw new Exception(String.Format(Catalog.GetString("Spectral resolution {0}nm is not supported by the recalibration algorithm."), value));
                }
            }
        }

        // <summary>
        // true: do not reset references if tests for validity fail
        // false otherwise (default)
        // </summary>
        public bool NoReferenceResetOnFailedCheck {
            get { return no_reference_reset_on_failed_check; }
            set { no_reference_reset_on_failed_check = value; }
        }

        // <summary>
        // true if the reference wheel provides a zenith recalibration reference
        // </summary>
        public static bool HasZenithRecalibrationReference(Finder finder)
        {
            // Decides from the configured ReferenceWheelVersion, which the constructor has already
            // resolved from Auto to the device's wheel when needed.
            return Finder.HasZenithRecalibrationReference(finder.ReferenceWheelVersion);
        }

        // <summary>
        // true if the reference wheel provides a zenith recalibration reference
        // </summary>
        public static bool HasZenithRecalibrationReference(IDevice dev)
        {
            // Non-Finder devices throw. Otherwise the wheel code in the device's FinderVersion is
            // cast to ReferenceWheelVersion and tested.
            if (!dev.IsFinder)
            {
                throw new NotSupportedException(Catalog.GetString("Device is not a Finder."));
            }
            return Finder.HasZenithRecalibrationReference((ReferenceWheelVersion)dev.FinderVersion.ReferenceWheel);
        }

        // <summary>
        // true if the reference wheel provides a zenith recalibration reference
        // </summary>
        public static bool HasZenithRecalibrationReference(ReferenceWheelVersion wheel_version)
        {
            // Only these four versions count. The combined versions whose names start with
            // TitaniumDioxide return false, so their recalibration passes no wavelength list to
            // the fit.
            return (wheel_version == ReferenceWheelVersion.ZenithApoIdent1) ||
                    (wheel_version == ReferenceWheelVersion.ZenithOEM1) ||
                    (wheel_version == ReferenceWheelVersion.ZenithApoIdent2) ||
                    (wheel_version == ReferenceWheelVersion.ZenithOEM2);
        }

        // <summary>
        // true if acquisition sequence is currently running; false otherwise
        // </summary>
        public bool AcquisitionSequenceRunning {
            get { return acquisition_sequence_running; }
        }


        // <summary>
        // internal reference wheel OEM version resolves the different versions of revisions and hardware configurations
        // to a common OEM reference wheel version
        // </summary>
        public static ReferenceWheelVersion GetOEMReferenceWheelVersion(ReferenceWheelVersion wheel_version)
        {
            // Maps each hardware or revision variant to one representative per family; for
            // example, TitaniumDioxide maps to TitaniumDioxideOEM. The two OEMSD versions map to
            // themselves. Any value without a case, such as BariumSulfate or Auto, throws
            // NotSupportedException.
            switch (wheel_version)
            {
                case ReferenceWheelVersion.TitaniumDioxide:
                case ReferenceWheelVersion.TitaniumDioxideOEM:
                    return ReferenceWheelVersion.TitaniumDioxideOEM;
                case ReferenceWheelVersion.TitaniumDioxideZenithApoIdent:
                case ReferenceWheelVersion.TitaniumDioxideZenithOEM:
                case ReferenceWheelVersion.TitaniumDioxideZenithApoIdent2:
                case ReferenceWheelVersion.TitaniumDioxideZenithFinder2:
                case ReferenceWheelVersion.TitaniumDioxideZenithFinderX:
                case ReferenceWheelVersion.TitaniumDioxideZenithApoIdentES20:
                    return ReferenceWheelVersion.TitaniumDioxideZenithOEM;
                case ReferenceWheelVersion.ZenithApoIdent1:
                case ReferenceWheelVersion.ZenithOEM1:
                    return ReferenceWheelVersion.ZenithOEM1;
                case ReferenceWheelVersion.ZenithApoIdent2:
                case ReferenceWheelVersion.ZenithOEM2:
                    return ReferenceWheelVersion.ZenithOEM2;
                case ReferenceWheelVersion.TitaniumDioxideZenithOEMSD:
                    return ReferenceWheelVersion.TitaniumDioxideZenithOEMSD;
                case ReferenceWheelVersion.TitaniumDioxideZenithOEMSD2:
                    return ReferenceWheelVersion.TitaniumDioxideZenithOEMSD2;
                default:
                    throw new NotSupportedException(Catalog.GetString("Unknown reference wheel version:") + " " + wheel_version.ToString());
            }
        }


        // <summary>
        // create a Finder instance for the given device
        // </summary>
        public Finder(IDevice dev, ReferenceWheelVersion wheel_version, ExternalWhiteReferenceType reference_type, string creator_name)
        {
            // A null device is accepted as long as the wheel version is given explicitly. Process
            // does not touch the device, so such an instance can still process spectra supplied
            // through __SetSpectra.
            device = dev;
            ReferenceWheelVersion = wheel_version;
            ExternalWhiteReferenceType = reference_type;
            // Auto is resolved here from the device's wheel code. After construction
            // ReferenceWheelVersion is concrete unless a caller sets it back.
            // GetWavelengthReference has no case for Auto and would throw on it.
            if (ReferenceWheelVersion == ReferenceWheelVersion.Auto)
            {
                if (device == null)
                {
                    throw new ArgumentException(Catalog.GetString("Cannot detect the Finder wheel version automatically: No device available."));
                }
                ReferenceWheelVersion = (ReferenceWheelVersion)device.FinderVersion.ReferenceWheel;
            }
            // Loads the wavelength reference from an embedded CSV for the resolved wheel; an
            // unlisted wheel throws NotSupportedException and construction fails.
            reference_oxid_spectrum = GetWavelengthReference(ReferenceWheelVersion);
            if (dev != null)
            {
                // Passes the device's resolution to the SpectralResolution setter; a device
                // reporting anything other than 10 or 15 makes the constructor throw.
                SpectralResolution = dev.HardwareProperties.SpectralResolution;
            }
            // Gives the reference the default system-function coefficients when the CSV carries
            // none, as is done for every measured spectrum in this class.
            if (!reference_oxid_spectrum.HasSystemFunctionCorrection)
            {
                reference_oxid_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
            }
            Creator = creator_name;

            // Without a device construction stops here. HardwareFeatures stays empty, no
            // disconnect handlers are attached, and ProbeType keeps its enum default with all
            // probe-type sets null.
            if (device == null)
            {
                return;
            }

            // Start-button hardware is recognised by board 0 together with casing 0, or by board 6
            // or 7.
            if ((device.FinderVersion.Board == 0 && device.FinderVersion.Casing == 0) || (device.FinderVersion.Board == 6) || device.FinderVersion.Board == 7)
            {
                HardwareFeatures |= HardwareFeatures.StartButton;
            }

            // Reads the probe type from the device and builds the matching recalibration,
            // referencing and sample sets; an unknown probe type throws from the constructor.
            SetProbeType(Device);

            try {
                byte tc_version, tc_control;
                double tc_target_temp;

                // Version 0 or 255 means no temperature control. Any other version adds
                // TemperatureStabilization, and version 2 also adds FastWarmup, so version 1
                // yields only TemperatureStabilization. Devices that reject the command leave both
                // flags unset.
                device.ReadTemperatureControlInfo(out tc_version, out tc_control, out tc_target_temp);
                Console.WriteLine("Reading temperature control info: Version={0}, Control Value={1}, Target Temperature={2}", tc_version, tc_control, tc_target_temp);
                switch (tc_version)
                {
                    case 0:
                    case 255:
                        // no temperature control
                        break;
                    default:
                        HardwareFeatures |= HardwareFeatures.TemperatureStabilization;
                        break;
                }
                if (tc_version == 2)
                {
                    HardwareFeatures |= HardwareFeatures.FastWarmup;
                }
            } catch (NotSupportedException)
            {
                // ignore temerature control info
                // not all Finders support this command
            }

            // Boards 3, 4 and 5 get the monitor, stabilization and SmartPcb flags. The monitor
            // flag makes CheckLightSource query LightSourceReady instead of comparing oxide
            // intensity with a threshold.
            if (device.FinderVersion.Board == 3 || device.FinderVersion.Board == 4 || device.FinderVersion.Board == 5)
            {
                HardwareFeatures |= HardwareFeatures.LightSourceMonitor;
                HardwareFeatures |= HardwareFeatures.LightSourceStabilization;
                HardwareFeatures |= HardwareFeatures.SmartPcb;
            }

            // With a start button, the status LED is switched off before the device disconnects.
            if ((HardwareFeatures & HardwareFeatures.StartButton) != 0)
            {
                device.BeforeDisconnect += (IDevice device) => {
                    device.SwitchFinderStatusLED(false);
                };
            }

            // Without LightSourceStabilization, the light source is switched off before the device
            // disconnects.
            if ((HardwareFeatures & HardwareFeatures.LightSourceStabilization) == 0)
            {
                device.BeforeDisconnect += (IDevice device) => {
                    device.SetFinderLightSource(false);
                };
            }
        }

        // <summary>
        // internal recalibration followed by external referencing
        // </summary>
        public virtual void Recalibrate(bool only_wavelength_correction)
        {
            // Internal first, then external. ReferenceExternal needs the internal spectra, and its
            // three-minute window runs from the RecalibrationTimestamp that RecalibrateInternal
            // sets. calibration_is_valid becomes true only if both complete, since an exception
            // skips the last line.
            RecalibrateInternal(only_wavelength_correction);
            ReferenceExternal();
            calibration_is_valid = true;
        }

        /// <summary>
        /// For references gathered beforehand with AcquireDarkSpectrum and AcquireWhiteSpectrum. It
        /// optionally runs a full internal recalibration, then builds the reference set from the
        /// stored spectra. If RecalibrateInternal finds referencing pending, it clears those stored
        /// black and white spectra, and the next step throws. Without recalibration, the previous
        /// RecalibrationTimestamp must still be inside the referencing window.
        /// </summary>
        public virtual void Recalibrate_PreAcquired(bool with_recalibration)
        {
            if (with_recalibration)
            {
                RecalibrateInternal(false);
            }
            ReferenceExternal_PreAcquired();
            calibration_is_valid = true;
        }

        // <summary>
        // do a recalibration by acquiring internal spectra
        // </summary>
        public virtual void RecalibrateInternal(bool only_wavelength_correction, Spectrum dark_spectrum)
        {
            // Needs a device. dark_spectrum may be null to measure a fresh internal dark, or a
            // previous dark that is reused through a clone.
            if (device == null)
            {
                throw new Exception(Catalog.GetString("No device available."));
            }

            if (InternalCalibrationStarted != null)
            {
                InternalCalibrationStarted();
            }
            // Pending external references are cleared up front, so calibration_is_valid drops to
            // false and the following ReferenceExternal measures new black and white spectra.
            if (ReferencingIsPending)
            {
                ResetReferences();
            }
            // The previous wavelength correction is removed from the device configuration before
            // the oxide is measured and is rebuilt by the fit below. It stays null if any step
            // before the fit throws.
            device.CurrentConfig.WavelengthCorrection = null;
            Spectrum saved_reference = null;

            // Saved so the finally block can put the device average back after a dedicated
            // internal averaging was written.
            UInt16 saved_avg = device.CurrentConfig.Average;
            try
            {
                // Zero internal averaging means the device's current average is used and nothing
                // is written, so the finally block also skips the restore.
                if (this.internal_reference_averaging != 0)
                {
                    device.CurrentConfig.Average = this.internal_reference_averaging;
                    device.WriteConfig();
                }

                // With only_wavelength_correction, the internal dark and white from the previous
                // run are kept and only the oxide is remeasured.
                if (!only_wavelength_correction)
                {
                    AcquireInternalReferenceSpectra(dark_spectrum);
                }

                SetFinderStatus(FinderStatus.Recalibration);

                // The oxide is measured at wheel position 2; AcquireInternalReferenceSpectra uses
                // position 1 for the internal dark and white.
                device.SetFinderPosition(2, idle_task_handler, false);
                // The device reference is set to the internal white while the oxide is acquired
                // and passed through SetAbsorbance. After a full acquisition the saved value is
                // that same internal white, installed by AcquireInternalReferenceSpectra just
                // before. It is put back near the end of the method.
                saved_reference = device.CurrentConfig.ReferenceSpectrum;
                device.CurrentConfig.ReferenceSpectrum = internal_white_spectrum;
                internal_oxid_spectrum = device.Single(auto_finder_light, idle_task_handler);
                internal_oxid_spectrum.ProbeType = this.ProbeType;
                device.SetAbsorbance(internal_oxid_spectrum);
                // The light source is judged on this oxide spectrum, so a damaged lamp aborts the
                // recalibration before any wavelength fit.
                CheckLightSource(internal_oxid_spectrum);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Restores the saved average whenever a dedicated internal averaging was written,
                // including after a failed acquisition.
                if (this.internal_reference_averaging != 0)
                {
                    device.CurrentConfig.Average = saved_avg;
                    device.WriteConfig();
                }
            }

            try
            {
                Spectrum internal_oxid_spectrum_with_sfc = internal_oxid_spectrum.Clone();
                if (!internal_oxid_spectrum_with_sfc.HasSystemFunctionCorrection)
                {
                    internal_oxid_spectrum_with_sfc.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
                }

                // The stored reference_oxid_spectrum is fitted against the measured oxide. Wheels
                // with a zenith recalibration reference pass the fixed
                // ZenithRecalibrationWavelengths list and false; all other wheels pass null and
                // true.
                if (HasZenithRecalibrationReference(this))
                {
                    device.CurrentConfig.WavelengthCorrection = new WavelengthCorrection(reference_oxid_spectrum, internal_oxid_spectrum, Finder.ZenithRecalibrationWavelengths, false);
                }
                else
                {
                    device.CurrentConfig.WavelengthCorrection = new WavelengthCorrection(reference_oxid_spectrum, internal_oxid_spectrum, null, true);
                }
            }
            catch (MaxIterationNumberException)
            {
                // The iterative fit ran out of iterations. The oxide is saved under the error tag,
                // listeners are told, and a new MaxIterationNumberException with a user-facing
                // message replaces the caught one.
                SaveReferenceSpectrum(internal_oxid_spectrum, SpectrumType.InternalOxid, true);
                if (InternalCalibrationFailed != null)
                {
                    InternalCalibrationFailed();
                }
                throw new MaxIterationNumberException(Catalog.GetString("The reference spectrum is invalid."));
            }
            // The new correction is applied to the oxide and internal white, which were acquired
            // before it existed.
            device.SetWavelengthCorrection(internal_oxid_spectrum);
            device.SetWavelengthCorrection(internal_white_spectrum);

            // The plausibility hook runs on the corrected oxide; a rejection throws after the new
            // correction is already installed on the device.
            CheckReference(internal_oxid_spectrum);
            SaveReferenceSpectrum(internal_oxid_spectrum, SpectrumType.InternalOxid);

            if (!internal_oxid_spectrum.HasSystemFunctionCorrection)
            {
                internal_oxid_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
            }

            // Puts back the device reference captured before the oxide measurement.
            device.CurrentConfig.ReferenceSpectrum = saved_reference;

            // The timestamp starts both the recalibration interval and the three-minute
            // referencing window. The last device frequency sample becomes the baseline for the
            // drift test in AutoRecalibrationIsPending.
            this.RecalibrationTimestamp = DateTime.Now;
            this.recalibration_freq = device.Frequency.Y[device.Frequency.Count - 1];

            if (InternalCalibrationFinished != null)
            {
                InternalCalibrationFinished();
            }
        }

        // <summary>
        // acquire dark and white spectrum (usually done with recalibration)
        // </summary>
        protected virtual void AcquireInternalReferenceSpectra(Spectrum dark_spectrum)
        {
            // A supplied dark is cloned before use. Otherwise the dark is measured at position 1
            // with false as the light argument of Single, unlike the white below.
            if (dark_spectrum == null)
            {
                // acquire new internal dark spectrum
                SetFinderStatus(FinderStatus.AcquireInternalDark);
                device.SetFinderPosition(1, idle_task_handler, false);
                internal_dark_spectrum = device.Single(false, idle_task_handler);
                internal_dark_spectrum.ProbeType = this.ProbeType;
            }
            else
            {
                // reuse dark spectrum from previous measurement
                internal_dark_spectrum = dark_spectrum.Clone();
            }
            // Each save appends a type word to the label and may write the spectrum to disk before
            // its values feed the device configuration.
            SaveReferenceSpectrum(internal_dark_spectrum, SpectrumType.InternalDark);
            if (!internal_dark_spectrum.HasSystemFunctionCorrection)
            {
                internal_dark_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
            }

            // The device's dark level becomes the YMean and YSigma of the raw dark intensities.
            // Marking it as recorded means RecalibrationIsPending no longer reports a missing
            // dark.
            device.CurrentConfig.DarkIntensity = new DarkIntensity(internal_dark_spectrum.RawIntensity.YMean(), internal_dark_spectrum.RawIntensity.YSigma());
            device.CurrentConfig.DarkIntensityType = SGS.Common.Spectrometer.DarkIntensityType.Record;

            // acquire new internal white spectrum
            SetFinderStatus(FinderStatus.AcquireInternalWhite);
            // The white is taken at the same position 1, but with auto_finder_light passed to
            // Single.
            device.SetFinderPosition(1, idle_task_handler, false);
            internal_white_spectrum = device.Single(auto_finder_light, idle_task_handler);
            internal_white_spectrum.ProbeType = this.ProbeType;
            SaveReferenceSpectrum(internal_white_spectrum, SpectrumType.InternalWhite);
            if (!internal_white_spectrum.HasSystemFunctionCorrection)
            {
                internal_white_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
            }

            // The internal white becomes the device's recorded reference, which
            // RecalibrateInternal then captures as saved_reference before the oxide step.
            device.CurrentConfig.ReferenceSpectrum = internal_white_spectrum;
            device.CurrentConfig.ReferenceSpectrumType = SGS.Common.Spectrometer.ReferenceSpectrumType.Record;
        }

        // <summary>
        // do a recalibration by acquiring internal spectra
        // </summary>
        public virtual void RecalibrateInternal(bool only_wavelength_correction)
        {
            // Passes null, so a fresh internal dark is measured whenever the full acquisition
            // runs.
            RecalibrateInternal(only_wavelength_correction, null);
        }

        // <summary>
        // acquire black and white reference spectrum (necessary after each recalibration)
        // </summary>
        private void ReferenceExternal()
        {
            // Stays false until every step has passed, so ExternalCalibrationFinished in the
            // finally block reports the real outcome.
            bool referencing_success = false;
            if (device == null)
            {
                throw new Exception(Catalog.GetString("No device available."));
            }

            // Needs a completed internal recalibration, because the reference snapshot below is
            // built from the internal oxide spectrum and its Reference.
            if (internal_dark_spectrum == null || internal_white_spectrum == null || internal_oxid_spectrum == null)
            {
                throw new Exception(Catalog.GetString("Cannot provide external referencing without current internal referencing."));
            }

            // Does nothing and raises no events while black and white exist and have not expired.
            // Recalibrate relies on this to skip re-referencing when the references are still
            // valid.
            if (ReferencingIsPending)
            {
                if (ExternalCalibrationStarted != null)
                {
                    ExternalCalibrationStarted();
                }
                // Both external references use the external averaging; the device average is
                // restored in finally.
                UInt16 saved_avg = device.CurrentConfig.Average;
                try
                {
                    device.CurrentConfig.Average = external_reference_averaging;
                    device.WriteConfig();

                    if (WaitForExternalEmptyReference != null)
                    {
                        SetFinderStatus(FinderStatus.Waiting);
                        WaitForExternalEmptyReference();
                    }

                    SetFinderStatus(FinderStatus.AcquireBlackReference);
                    // The black is measured at position 5. When auto_finder_light is off, the
                    // wheel moves to position 4 after each external acquisition and back to 5
                    // before the white.
                    device.SetFinderPosition(5, idle_task_handler, false);
                    external_black_spectrum = device.Single(auto_finder_light, idle_task_handler);
                    external_black_spectrum.ProbeType = this.ProbeType;
                    if (!auto_finder_light)
                    {
                        device.SetFinderPosition(4, idle_task_handler, false);
                    }
                    device.SetAbsorbance(external_black_spectrum);
                    device.SetWavelengthCorrection(external_black_spectrum);
                    // The check runs before saving. A failure saves the spectrum under the error
                    // tag, may clear the references and throws, which the catch below turns into a
                    // failed run.
                    CheckBlackReference(external_black_spectrum);
                    SaveReferenceSpectrum(external_black_spectrum, SpectrumType.ExternalEmpty);
                    if (!external_black_spectrum.HasSystemFunctionCorrection)
                    {
                        external_black_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
                    }

                    if (WaitForExternalWhiteReference != null)
                    {
                        SetFinderStatus(FinderStatus.Waiting);
                        WaitForExternalWhiteReference();
                    }

                    SetFinderStatus(FinderStatus.AcquireWhiteReference);
                    if (!auto_finder_light)
                    {
                        device.SetFinderPosition(5, idle_task_handler, false);
                    }
                    external_white_spectrum = device.Single(auto_finder_light, idle_task_handler);
                    external_white_spectrum.ProbeType = this.ProbeType;
                    if (!auto_finder_light)
                    {
                        device.SetFinderPosition(4, idle_task_handler, false);
                    }
                    device.SetAbsorbance(external_white_spectrum);
                    device.SetWavelengthCorrection(external_white_spectrum);
                    CheckWhiteReference(external_white_spectrum);
                    SaveReferenceSpectrum(external_white_spectrum, SpectrumType.ExternalWhite);
                    if (!external_white_spectrum.HasSystemFunctionCorrection)
                    {
                        external_white_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
                    }

                    // Snapshot of the internal state at referencing time: the oxide, its Reference
                    // white, and a dark built from its corrected dark intensity. Process later
                    // compares the then-current internal spectra with this snapshot to derive the
                    // distortion and weights it applies to the external references.
                    current_ref_spectra.Clear();
                    current_ref_spectra.Add(new Spectrum(internal_oxid_spectrum));
                    current_ref_spectra.Add(new Spectrum(internal_oxid_spectrum.Reference));
                    current_ref_spectra.Add(new Spectrum(internal_oxid_spectrum.Reference.RawIntensity.X, internal_oxid_spectrum.GetCorrectedDarkIntensity(correction_mask).Intensity, internal_oxid_spectrum.WavelengthLimits));

                    // Example: with recalibration at 10:00:00 and referencing finished at
                    // 10:03:10, the three minutes are exceeded, so the fresh references are
                    // discarded and ReferencingTimeoutException is thrown. After
                    // ResetRecalibrationTimestamp the timestamp is MinValue and this test always
                    // fails.
                    if (DateTime.Now - this.RecalibrationTimestamp > this.ReferencingMaxDuration)
                    {
                        ResetReferences();
                        throw new ReferencingTimeoutException(Catalog.GetString("The reference procedure must be finished a short time period (max. 3 Minutes) after acquisition of the first spectrum. This condition was not fulfilled. Please repeat measurement."));
                    }

                    // referencing_time starts the expiry window that ReferencingIsPending compares
                    // with referencing_timeout.
                    referencing_time = DateTime.Now;
                    referencing_success = true;
                }
                catch (Exception)
                {
                    // Any failure, including plausibility and timeout exceptions, raises Failed,
                    // clears the external references so the next run starts over, then rethrows
                    // the caught exception.
                    if (ExternalCalibrationFailed != null)
                    {
                        ExternalCalibrationFailed();
                    }
                    ResetReferences();
                    referencing_success = false;
                    throw;
                }
                finally
                {
                    // Restores the average and returns to Idle on every path; after a failure,
                    // Finished comes after Failed.
                    device.CurrentConfig.Average = saved_avg;
                    device.WriteConfig();
                    SetFinderStatus(FinderStatus.Idle);
                    if (ExternalCalibrationFinished != null)
                    {
                        ExternalCalibrationFinished(referencing_success);
                    }
                }
            }
        }

        // <summary>
        // invalidate the external references
        // </summary>
        public void ResetReferences()
        {
            // Clears only the validity flag and the external black and white. The transflectance
            // reference, the internal spectra and current_ref_spectra are kept.
            // ReferencingIsPending turns true through its null test.
            calibration_is_valid = false;
            external_black_spectrum = null;
            external_white_spectrum = null;
        }

        // <summary>
        // acquire transflectance reference spectrum from insert 
        // </summary>
        public void AcquireExternalTransflectanceReference()
        {
            // Runs with the insert plausibility check enabled.
            AcquireExternalTransflectanceReference(true);
        }

        // <summary>
        // acquire transflectance reference spectrum from insert 
        // </summary>
        public void AcquireExternalTransflectanceReference(bool check_spectrum)
        {
            try
            {
                // The transflectance spectrum is measured first. A full internal recalibration
                // then supplies the dark intensity and wavelength correction applied to it, and
                // external referencing follows.
                SetFinderStatus(FinderStatus.AcquireTransflectanceInsert);
                device.SetFinderPosition(5, idle_task_handler, false);
                // Single is called here without the idle handler.
                external_transflectance_reference_spectrum = device.Single(auto_finder_light);
                external_transflectance_reference_spectrum.ProbeType = this.ProbeType;

                RecalibrateInternal(false /* LC, SF, and WL referencing */);
                // The spectrum gets the dark intensity that AcquireInternalReferenceSpectra
                // recorded during the recalibration just run.
                external_transflectance_reference_spectrum.DarkIntensity = device.CurrentConfig.DarkIntensity;
                device.SetWavelengthCorrection(external_transflectance_reference_spectrum);

                // ReferenceExternal measures only if references are pending; otherwise the
                // existing external white is used in the check below.
                ReferenceExternal();
                if (check_spectrum)
                {
                    // Only the zenith white reference type with plausibility checks on is actually
                    // tested; the comparison uses the external white and the dark intensity.
                    CheckTransflectanceInsert(external_transflectance_reference_spectrum, external_white_spectrum, external_transflectance_reference_spectrum.DarkIntensity);
                }
                calibration_is_valid = true;

                SaveReferenceSpectrum(external_transflectance_reference_spectrum, SpectrumType.ExternalFluidWhite);
                if (!external_transflectance_reference_spectrum.HasSystemFunctionCorrection)
                {
                    external_transflectance_reference_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
                }
                // The transflectance spectrum replaces the internal white as the device's recorded
                // reference spectrum.
                device.CurrentConfig.ReferenceSpectrum = external_transflectance_reference_spectrum;
                device.CurrentConfig.ReferenceSpectrumType = SGS.Common.Spectrometer.ReferenceSpectrumType.Record;
            }
            catch (Exception)
            {
                // On any failure the transflectance reference is dropped, so Acquire and Process
                // refuse fluid measurements until it is acquired again.
                external_transflectance_reference_spectrum = null;
                calibration_is_valid = false;
                throw;
            }
            finally
            {
                SetFinderStatus(FinderStatus.Idle);
            }
        }

        // <summary>
        // acquire reflectance references (internal recalibration and external referencing)
        // </summary>
        public void AcquireExternalReflectanceReference(bool check_spectrum)
        {
            try
            {
                // Full recalibration followed by external referencing; a failure marks the
                // calibration invalid, and the status returns to Idle in every case.
                RecalibrateInternal(false /* LC, SF, and WL referencing */);
                ReferenceExternal();
            }
            catch (Exception)
            {
                calibration_is_valid = false;
                throw;
            }
            finally
            {
                SetFinderStatus(FinderStatus.Idle);
            }
        }

        /// <summary>
        /// Manual acquisition mode. The flag is raised first, then the wheel moves to position 5
        /// and the light is switched on, using the given idle handler instead of idle_task_handler.
        /// With AutoAcquisitionSequence off, Acquire then calls Single(false, ...) without moving
        /// the wheel.
        /// </summary>
        public virtual void BeginAcquisitionSequence(IdleTaskHandler idle_task)
        {
            acquisition_sequence_running = true;
            device.SetFinderPosition(5, idle_task, false);
            device.SetFinderLightSource(true, idle_task);
        }

        /// <summary>
        /// Reverses Begin: light off, wheel to position 4, and only then is the flag cleared, so
        /// AcquisitionSequenceRunning stays true while the hardware is being reset.
        /// </summary>
        public virtual void EndAcquisitionSequence(IdleTaskHandler idle_task)
        {
            device.SetFinderLightSource(false, idle_task);
            device.SetFinderPosition(4, idle_task, false);
            acquisition_sequence_running = false;
        }

        /// <summary>
        /// Measures the sample first and recalibrates afterwards if needed, so the corrections
        /// applied below are the ones produced by that recalibration.
        /// </summary>
        public virtual void Acquire(bool fluid)
        {
            try
            {
                // A fluid measurement needs a transflectance reference; this test comes before any
                // hardware is moved.
                if (fluid && external_transflectance_reference_spectrum == null)
                {
                    throw new Exception(Catalog.GetString("Cannot acquire transflectance spectrum. No Transflectance Reference spectrum available."));
                }
                SetFinderStatus(FinderStatus.AcquireSample);
                // In the automatic sequence the wheel moves to position 5 and Single gets
                // auto_finder_light. Otherwise the wheel is not moved and false is passed.
                if (AutoAcquisitionSequence)
                {
                    device.SetFinderPosition(5, idle_task_handler, false);
                    CurrentSampleSpectrum = device.Single(auto_finder_light, idle_task_handler);
                }
                else
                {
                    CurrentSampleSpectrum = device.Single(false, idle_task_handler);
                }
                CurrentSampleSpectrum.ProbeType = this.ProbeType;
                // The fluid flag is passed as only_wavelength_correction, so for fluids a pending
                // recalibration keeps the previous internal dark and white and remeasures only the
                // oxide.
                if (RecalibrationIsPending || ReferencingIsPending)
                {
                    Recalibrate(fluid);
                }
                // Absorbance and wavelength correction are applied after any recalibration, so
                // they use the device state it left behind.
                device.SetAbsorbance(CurrentSampleSpectrum);
                device.SetWavelengthCorrection(CurrentSampleSpectrum);
            }
            catch
            {
                // A failed acquisition or recalibration leaves CurrentSampleSpectrum null, so no
                // partly processed sample remains.
                CurrentSampleSpectrum = null;
                throw;
            }
            finally
            {
                SetFinderStatus(FinderStatus.Idle);
            }
        }

        // <summary>
        // acquires transflectance (fluid) or reflectance (samples, powder) spectrum. Call Recalibrate() before to obtain reference
        // </summary>
        public Spectrum Process(bool fluid, bool no_creator_update = false)
        {
            // Works on copies and clones of every input. It needs a sample, all three internal
            // spectra, an external black, an external white for solids and three entries in
            // current_ref_spectra; otherwise a null-reference or index exception occurs.
            Spectrum retval = new Spectrum(CurrentSampleSpectrum);
            Spectrum corrected_ext_int_white_spectrum = internal_white_spectrum.Clone();
            Spectrum corrected_ext_int_dark_spectrum = internal_dark_spectrum.Clone();
            Spectrum corrected_ext_int_oxid_spectrum = internal_oxid_spectrum.Clone();
            Spectrum corrected_ext_black_spectrum = external_black_spectrum.Clone();
            Spectrum corrected_ext_white_reference = null;
            if (!fluid)
            {
                corrected_ext_white_reference = external_white_spectrum.Clone();
            }

            Spectrum corrected_int_oxid_ref = current_ref_spectra[0].Clone();
            Spectrum corrected_ext_int_white_ref = current_ref_spectra[1].Clone();
            Spectrum corrected_ext_int_dark_ref = current_ref_spectra[2].Clone();
            // The transflectance reference may be absent for solids; the null-conditional then
            // leaves the clone null.
            Spectrum corrected_ext_fluid_white_spectrum = external_transflectance_reference_spectrum?.Clone();

            // The sample gets the default system-function coefficients when it has none, as the
            // references did when they were acquired.
            if (!retval.HasSystemFunctionCorrection) {
                retval.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
            }

            // When the mask excludes ADC correction, it is removed from every spectrum involved,
            // so all of them are treated alike in the raw-data corrections below.
            if ((this.CorrectionMask & CorrectionMask.Adc) == 0)
            {
                retval.AdcCorrection = null;
                corrected_ext_int_white_spectrum.AdcCorrection = null;
                corrected_ext_int_dark_spectrum.AdcCorrection = null;
                corrected_ext_int_oxid_spectrum.AdcCorrection = null;
                corrected_ext_black_spectrum.AdcCorrection = null;
                if (!fluid)
                {
                    corrected_ext_white_reference.AdcCorrection = null;
                }
                corrected_int_oxid_ref.AdcCorrection = null;
                corrected_ext_int_white_ref.AdcCorrection = null;
                corrected_ext_int_dark_ref.AdcCorrection = null;
                if (corrected_ext_fluid_white_spectrum != null)
                {
                    corrected_ext_fluid_white_spectrum.AdcCorrection = null;
                }
            }

            // data1 holds clones of the current internal oxide, white and dark, and data2 clones
            // of the referencing-time snapshot in the same order. Both are corrected with the mask
            // minus Absorbance. Being separate clones, their corrections do not touch the spectra
            // used further down.
            List<Spectrum> data1 = new List<Spectrum>()
            {
                corrected_ext_int_oxid_spectrum.Clone(),
                corrected_ext_int_white_spectrum.Clone(),
                corrected_ext_int_dark_spectrum.Clone()
            };

            foreach (var data in data1)
            {
                data.ApplyCorrectionsToRawData(this.CorrectionMask & ~CorrectionMask.Absorbance);
            }

            List<Spectrum> data2 = new List<Spectrum>()
            {
                corrected_int_oxid_ref.Clone(),
                corrected_ext_int_white_ref.Clone(),
                corrected_ext_int_dark_ref.Clone()
            };

            foreach (var data in data2)
            {
                data.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.Absorbance);
            }

            // Derives a linear distortion from the snapshot set and the current set over the 1100
            // to 1700 range. It is then attached to the spectra that were measured at referencing
            // time.
            var ld = Spectrum.MatchIntensities(data2, data1, 1100, 1700);

            Spectrum corrected_sample_spectrum;
            // Despite its name, corrected_sample_spectrum holds the white reference. Fluids use
            // the transflectance reference with no distortion; solids use the external white with
            // ld.
            if (fluid)
            {
                if (corrected_ext_fluid_white_spectrum == null)
                {
                    throw new Exception(Catalog.GetString("Cannot process liquids spectrum without Transflectance Reference measurement."));
                }
                corrected_sample_spectrum = corrected_ext_fluid_white_spectrum;
                corrected_sample_spectrum.LinearDistortion = null;
            }
            else
            {
                corrected_sample_spectrum = corrected_ext_white_reference;
                corrected_sample_spectrum.LinearDistortion = ld;
            }
            corrected_sample_spectrum.ApplyCorrectionsToRawData(this.CorrectionMask & ~CorrectionMask.Absorbance);

            // The black was measured at referencing time too, so it also gets ld before
            // correction.
            corrected_ext_black_spectrum.LinearDistortion = ld;
            corrected_ext_black_spectrum.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.Absorbance);

            retval.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.Absorbance);
            // After correction, the sample's dark intensity is set to double.Epsilon, and the
            // processed spectrum below is built with that same dark value.
            retval.DarkIntensity.SetIntensity(double.Epsilon);

            // The referencing-time internal white is corrected with ld so it can be divided into
            // the current internal white below.
            corrected_ext_int_white_ref.LinearDistortion = ld;
            corrected_ext_int_white_ref.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.Absorbance);

            corrected_ext_int_white_spectrum.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.Absorbance);
            // Weights are the point-wise ratio of the current to the referencing-time internal
            // white, smoothed with Filter(3). Example: 1.02 over 1.00 gives 1.02, so a black value
            // of 0.050 becomes 0.051.
            DataSet weights = corrected_ext_int_white_spectrum.RawIntensity / corrected_ext_int_white_ref.RawIntensity;
            weights = weights.Filter(3);

            corrected_ext_black_spectrum.RawIntensity *= weights;
            // Only the solids white is scaled; the fluid transflectance reference is used as
            // measured.
            if (!fluid)
            {
                corrected_sample_spectrum.RawIntensity *= weights;
            }

            // rd is sample minus black and kd is white minus black; they become the intensity and
            // the Reference of the processed spectrum.
            var rd = retval.RawIntensity - corrected_ext_black_spectrum.RawIntensity;
            var kd = corrected_sample_spectrum.RawIntensity - corrected_ext_black_spectrum.RawIntensity;

            // For solids the white difference is converted according to
            // WhiteReferenceConversionMode; None returns it unchanged.
            if (!fluid)
            {
                kd = ConvertWhiteReference(this.WhiteReferenceConversionMode, kd);
            }

            // set values smaller than MinIntensity to MinIntensity
            {
                // Sample values below MinIntensity (0.001) are raised to it, so -0.004 or 0.0002
                // both become 0.001. kd is not clamped.
                var undernodded_positions = rd.Find('Y', '<', MinIntensity);
                if (undernodded_positions.Count > 0)
                {
                    foreach (var p in undernodded_positions)
                    {
                        rd.Y[p] = MinIntensity;
                    }
                }
            }

            // Metadata comes from the raw sample; Id and Label get a processed suffix. Creator
            // stays the sample's when no_creator_update is true and otherwise becomes this
            // instance's Creator.
            var processed_spectrum = new Spectrum(rd, retval.WavelengthLimits) {Reference = new Spectrum(kd, corrected_sample_spectrum.WavelengthLimits),
                                                                                DarkIntensity = new DarkIntensity(double.Epsilon, retval.DarkIntensity.Sigma),
                                                                                Id = CurrentSampleSpectrum.Id + "_processed",
                                                                                Label = CurrentSampleSpectrum.Label + " " + Catalog.GetString("(processed)"),
                                                                                Creator = no_creator_update ? CurrentSampleSpectrum.Creator : this.Creator,
                                                                                Timestamp = CurrentSampleSpectrum.Timestamp,
                                                                                Serial = CurrentSampleSpectrum.Serial,
                                                                                FirmwareVersion = CurrentSampleSpectrum.FirmwareVersion,
                                                                                LutTimestamp = CurrentSampleSpectrum.LutTimestamp,
                                                                                HardwareInfo = CurrentSampleSpectrum.HardwareInfo,
                                                                                AverageCount = CurrentSampleSpectrum.AverageCount,
                                                                                WavelengthCorrection = retval.WavelengthCorrection,
                                                                                LinearDistortion = retval.LinearDistortion,
                                                                                WavelengthLimits = retval.WavelengthLimits,
                                                                                SpectralResolution = retval.SpectralResolution,
                                                                                Comment = (string.IsNullOrEmpty(retval.Comment) ? string.Empty : retval.Comment + "\n")
                                                                                };
            // Appends whether the raw sample carried ADC correction, after any earlier comment
            // text plus a newline.
            processed_spectrum.Comment += "origin_has_adc_correction=" + CurrentSampleSpectrum.HasAdcCorrection.ToString() + "\n";

#pragma warning disable CS0618 // Type or member is obsolete
            // Processed spectra take the fluid or solid processed type according to the flag; the
            // obsolete-member warning is silenced only around this line.
            processed_spectrum.SpectrumType = fluid ? SpectrumType.ProcessedFluidSpecimen : SpectrumType.ProcessedSolidSpecimen;
#pragma warning restore CS0618 // Type or member is obsolete
            processed_spectrum.ProbeType = retval.ProbeType;
            processed_spectrum.SpectralResolution = retval.SpectralResolution;
            // The optional transformation runs last, on the fully assembled spectrum.
            TransformSpectrum(processed_spectrum);
            return processed_spectrum;
        }

        // <summary>
        // damping filter (low power intensities are cut off)
        // </summary>
        private static readonly double MinIntensity = 0.001;

        // <summary>
        // conversion factor between tio2 and zenith white references
        // </summary>
        private static DataSet factor_tio2_to_zenith = null;

        // <summary>
        // cached zenith recalibration wavelengths
        // </summary>
        private static List<double> zenith_recalibration_wavelengths = null;

        // <summary>
        // transformation applied to processed spectra
        // </summary>
        public Transformations.TransformationTypes TransformationType { get; set; }

        /// <summary>
        /// Only the one TransformationType tested here changes the spectrum; every other value
        /// returns it untouched.
        /// </summary>
        private void TransformSpectrum(Spectrum spectrum)
        {
            if (TransformationType == Transformations.TransformationTypes.FinderSD_ApoIdent)
            {
                Transformations.FinderSDApoIdentTransformer.ApplyTransformation(spectrum);
            }
        }

        // <summary>
        // reference plausibility check: external black reference failed
        // </summary>
        public class BlackReferenceException : Exception
        {
            /// <summary>
            /// Thrown by CheckBlackReference in throwing mode; ReferenceExternal lets it propagate
            /// after marking the run failed.
            /// </summary>
            public BlackReferenceException() : base() { }
            public BlackReferenceException(string msg) : base(msg) { }
            public BlackReferenceException(string msg, Exception inner) : base(msg, inner) { }
        }

        // <summary>
        // reference plausibility check: external white reference failed
        // </summary>
        public class WhiteReferenceException : Exception
        {
            /// <summary>
            /// Thrown by the three white-reference checks in throwing mode.
            /// </summary>
            public WhiteReferenceException() : base() { }
            public WhiteReferenceException(string msg) : base(msg) { }
            public WhiteReferenceException(string msg, Exception inner) : base(msg, inner) { }
        }

        // <summary>
        // reference plausibility check: external transflectance reference failed
        // </summary>
        public class InvalidTransflectReferenceException : Exception
        {
            /// <summary>
            /// Thrown by CheckTransflectanceInsert with the message supplied by
            /// FinderSetup.TransflectanceInsert.
            /// </summary>
            public InvalidTransflectReferenceException() : base() { }
            public InvalidTransflectReferenceException(string msg) : base(msg) { }
            public InvalidTransflectReferenceException(string msg, Exception inner) : base(msg, inner) { }
        }

        // <summary>
        // referencing procedure took too long
        // </summary>
        public class ReferencingTimeoutException : Exception
        {
            /// <summary>
            /// Thrown when referencing finishes more than the allowed time after
            /// RecalibrationTimestamp; the references are cleared before it is thrown.
            /// </summary>
            public ReferencingTimeoutException() : base() { }
            public ReferencingTimeoutException(string msg) : base(msg) { }
            public ReferencingTimeoutException(string msg, Exception inner) : base(msg, inner) { }
        }

        /// <summary>
        /// Thrown by CheckLightSource, which RecalibrateInternal calls right after measuring the
        /// oxide.
        /// </summary>
        public class LightSourceDamagedException : Exception
        {
            public LightSourceDamagedException() : base() { }
            public LightSourceDamagedException(string msg) : base(msg) { }
            public LightSourceDamagedException(string msg, Exception inner) : base(msg, inner) { }
        }

        /// <summary>
        /// Accepts every spectrum when no handler is attached or plausibility checks are off. A
        /// rejection saves the oxide under the error tag and throws a plain Exception, not one of
        /// the typed reference exceptions.
        /// </summary>
        private void CheckReference(Spectrum spectrum)
        {
            if (CheckReferenceExternal != null && plausibility_checks)
            {
                if (!CheckReferenceExternal(spectrum))
                {
                    SaveReferenceSpectrum(spectrum, SpectrumType.InternalOxid, true);
                    throw new Exception(Catalog.GetString("The internal recalibration reference is faulty. This may be a hardware problem."));
                }
            }
        }

        // <summary>
        // check external black spectrum
        // </summary>
        public bool CheckBlackReference(Spectrum spectrum, bool throw_exception = true /*default throw-exception-mode*/)
        {
            // With plausibility checks off, every black is accepted and nothing is saved or reset.
            if (!plausibility_checks)
            {
                return true;
            }
            // A mean Intensity above 0.3 fails, so 0.35 fails and 0.3 passes; the spectrum is
            // first saved under the error tag.
            if (spectrum.Intensity.YMean() > 0.3)
            {
                SaveReferenceSpectrum(spectrum, SpectrumType.ExternalEmpty, true);
                // Unless NoReferenceResetOnFailedCheck is set, a failure also clears the external
                // black and white, even when throw_exception is false and the caller only wanted a
                // verdict.
                if (!no_reference_reset_on_failed_check)
                {
                    ResetReferences();
                }
                if (throw_exception)
                {
                    throw new BlackReferenceException(Catalog.GetString("Please check the Black Reference as well as the black distance ring and repeat measurement."));
                }
                return false;
            }

            return true;
        }

        // <summary>
        // check transflectance spectrum of probe insert
        // </summary>
        public bool CheckTransflectanceInsert(Spectrum transflectance_reference_spectrum, Spectrum ext_white_spectrum, DarkIntensity dark_intensity, bool throw_exception = true /*default throw-exception-mode*/)
        {
            // Only the zenith white reference type is tested; other types and disabled checks
            // return true. The test itself belongs to FinderSetup.TransflectanceInsert.Check,
            // whose message is reused for the exception.
            if (this.ExternalWhiteReferenceType != ExternalWhiteReferenceType.Zenith)
            {
                return true;
            }
            if (!plausibility_checks)
            {
                return true;
            }

            Boolean ok = FinderSetup.TransflectanceInsert.Check(transflectance_reference_spectrum, ext_white_spectrum, dark_intensity);
            if (!ok)
            {
                // Unlike the black and white checks, a failed insert check saves the spectrum but
                // does not clear any references.
                SaveReferenceSpectrum(transflectance_reference_spectrum, SpectrumType.ExternalFluidWhite, true);
                if (throw_exception)
                {
                    throw new InvalidTransflectReferenceException(FinderSetup.TransflectanceInsert.ExceptionMessage);
                }
            }

            return ok;
        }

        // <summary>
        // check external white spectrum depending on the probe type
        // </summary>
        public bool CheckWhiteReference(Spectrum spectrum, bool throw_exception = true /*default throw-exception-mode*/)
        {
            if (!plausibility_checks)
            {
                return true;
            }

            // Standard, spinner and in-vial probes share one test, the two insert modes another,
            // and the sample spinner a third; any other probe type fails, throwing in throwing
            // mode.
            switch (ProbeType)
            {
                case Obrinex.Spectroscopy.ProbeType.StandardMode:
                case Obrinex.Spectroscopy.ProbeType.SpinnerMode:
                case Obrinex.Spectroscopy.ProbeType.InVialMode:
                    return CheckStandardWhiteReference(spectrum, throw_exception);
                case Obrinex.Spectroscopy.ProbeType.SampleInsertMode:
                case Obrinex.Spectroscopy.ProbeType.SolidsInsertMode:
                    return CheckSampleInsertWhiteReference(spectrum, throw_exception);
                case Obrinex.Spectroscopy.ProbeType.SampleSpinnerMode:
                    return CheckSampleSpinnerWhiteReference(spectrum, throw_exception);
                default:
                    if (throw_exception)
                    {
                        throw new Exception(String.Format(Catalog.GetString("Not supported Probe Type: {0}"), ProbeType));
                    }
                    return false;
            }
        }

        // <summary>
        // check external white spectrum, "regular" external white reference
        // </summary>
        public bool CheckStandardWhiteReference(Spectrum spectrum, bool throw_exception = true /*default throw-exception-mode*/)
        {
            // Correlation of the candidate's raw Y values with the internal white's raw Y values,
            // computed by DataSet.Corr. plausibility_checks is tested by CheckWhiteReference
            // before dispatch, not here.
            double correlation_with_internal_white_spectrum = new DataSet(spectrum.RawIntensity.Y, internal_white_spectrum.RawIntensity.Y).Corr();

            if (throw_exception)
            {
                Console.WriteLine("White Reference correlation: " + correlation_with_internal_white_spectrum.ToString());
            }
            // The threshold is 0.97, lowered to 0.94 only for exactly
            // ReferenceWheelVersion.TitaniumDioxide. A correlation of 0.95 therefore passes on
            // that wheel and fails on all others.
            double threshold = EXTERNAL_WHITE_CORRELATION_THRESHOLD;
            if (ReferenceWheelVersion == ReferenceWheelVersion.TitaniumDioxide)
            {
                threshold = EXTERNAL_WHITE_CORRELATION_THRESHOLD_TIO2;
            }
            // The correlation test is skipped when UseCorrelationsReferenceChecks is off; the
            // mean-intensity test below still runs.
            if ((correlation_with_internal_white_spectrum < threshold) && use_correlations)
            {
                SaveReferenceSpectrum(spectrum, SpectrumType.ExternalWhite, true);
                if (!no_reference_reset_on_failed_check)
                {
                    ResetReferences();
                }
                if (throw_exception)
                {
                    throw new WhiteReferenceException(Catalog.GetString("Please check the White Reference as well as the black distance ring and repeat measurement."));
                }
                return false;
            }
            else if (spectrum.Intensity.YMean() < 0.5)
            {
                // A mean Intensity below 0.5 fails, for example 0.45; the spectrum is saved under
                // the error tag first.
                SaveReferenceSpectrum(spectrum, SpectrumType.ExternalWhite, true);
                if (!no_reference_reset_on_failed_check)
                {
                    ResetReferences();
                }
                if (throw_exception)
                {
                    throw new WhiteReferenceException(Catalog.GetString("Please check the White Reference as well as the black distance ring and repeat measurement."));
                }
                return false;
            }

            return true;
        }

        // <summary>
        // check external white spectrum acquired with sample insert
        // </summary>
        public bool CheckSampleInsertWhiteReference(Spectrum spectrum, bool throw_exception = true /*default throw-exception-mode*/)
        {
            if (!plausibility_checks)
            {
                return true;
            }

            // Same correlation test and thresholds as the standard check, but this method tests
            // plausibility_checks itself as well.
            double correlation_with_internal_white_spectrum = new DataSet(spectrum.RawIntensity.Y, internal_white_spectrum.RawIntensity.Y).Corr();

            if (throw_exception)
            {
                Console.WriteLine("White Reference (Standard) correlation: " + correlation_with_internal_white_spectrum.ToString());
            }
            double threshold = EXTERNAL_WHITE_CORRELATION_THRESHOLD;
            if (ReferenceWheelVersion == ReferenceWheelVersion.TitaniumDioxide)
            {
                threshold = EXTERNAL_WHITE_CORRELATION_THRESHOLD_TIO2;
            }
            if ((correlation_with_internal_white_spectrum < threshold) && use_correlations)
            {
                SaveReferenceSpectrum(spectrum, SpectrumType.ExternalWhite, true);
                if (!no_reference_reset_on_failed_check)
                {
                    ResetReferences();
                }
                if (throw_exception)
                {
                    throw new WhiteReferenceException(Catalog.GetString("Please check the White Reference with sample insert as well as the black distance ring and repeat the measurement."));
                }
                return false;
            }
            else if (spectrum.Intensity.YMean() < 0.2 || spectrum.Intensity.YMax() > 2.0)
            {
                // The intensity window is wider here: a mean below 0.2 or a maximum above 2.0
                // fails, so a mean of 0.3 with a peak of 2.1 fails.
                SaveReferenceSpectrum(spectrum, SpectrumType.ExternalWhite, true);
                if (!no_reference_reset_on_failed_check)
                {
                    ResetReferences();
                }
                if (throw_exception)
                {
                    throw new WhiteReferenceException(Catalog.GetString("Please check the White Reference with sample insert as well as the black distance ring and repeat the measurement."));
                }
                return false;
            }

            return true;
        }

        // <summary>
        // check external white spectrum acquired with sample spinner
        // </summary>
        public bool CheckSampleSpinnerWhiteReference(Spectrum spectrum, bool throw_exception = true /*default throw-exception-mode*/)
        {
            if (!plausibility_checks)
            {
                return true;
            }

            double correlation_with_internal_white_spectrum = new DataSet(spectrum.RawIntensity.Y, internal_white_spectrum.RawIntensity.Y).Corr();

            if (throw_exception)
            {
                Console.WriteLine("White Reference (Insert) correlation: " + correlation_with_internal_white_spectrum.ToString());
            }
            // The spinner threshold is 0.93, raised to 0.94 on the TitaniumDioxide wheel. There it
            // is stricter than the default, the reverse of the other two checks.
            double threshold = EXTERNAL_WHITE_CORRELATION_THRESHOLD_SAMPLE_SPINNER;
            if (ReferenceWheelVersion == ReferenceWheelVersion.TitaniumDioxide)
            {
                threshold = EXTERNAL_WHITE_CORRELATION_THRESHOLD_TIO2;
            }
            if ((correlation_with_internal_white_spectrum < threshold) && use_correlations)
            {
                SaveReferenceSpectrum(spectrum, SpectrumType.ExternalWhite, true);
                if (!no_reference_reset_on_failed_check)
                {
                    ResetReferences();
                }
                if (throw_exception)
                {
                    throw new WhiteReferenceException(Catalog.GetString("Please check the White Reference and repeat measurement."));
                }
                return false;
            }
            else if (spectrum.Intensity.YMean() < 0.5)
            {
                // As in the standard check, a mean Intensity below 0.5 fails.
                SaveReferenceSpectrum(spectrum, SpectrumType.ExternalWhite, true);
                if (!no_reference_reset_on_failed_check)
                {
                    ResetReferences();
                }
                if (throw_exception)
                {
                    throw new WhiteReferenceException(Catalog.GetString("Please check the White Reference and repeat measurement."));
                }
                return false;
            }
            return true;
        }

        // <summary>
        // internal method to save reference spectrum in automatic mode
        // </summary>
        public void SaveReferenceSpectrum(Spectrum spectrum, SpectrumType spectrum_type, Boolean error = false, string name = "")
        {
            // Changes the spectrum passed in: type, probe type (for external white and solid
            // specimens), label suffix and Creator are set on the caller's object even when
            // nothing is written.
            spectrum.SpectrumType = spectrum_type;
            if (spectrum_type == SpectrumType.ExternalWhite || spectrum_type == SpectrumType.SolidSpecimen)
            {
                spectrum.ProbeType = this.ProbeType;
            }
            String sample_name = String.Empty;
            String name_tag = String.Empty;
            bool notifyListeners = true;
            // Each type picks a file name from SpectrumFileNames and a subfolder tag, and appends
            // a localized word to the label. Saving the same object twice appends the word twice.
            switch (spectrum_type)
            {
                case SpectrumType.InternalWhite:
                    sample_name = SpectrumFileNames.GetInternalWhite(spectrum);
                    // A name ending in "master" selects the master file name; only the internal
                    // white and dark cases honour it.
                    if (name.EndsWith("master", StringComparison.InvariantCulture))
                    {
                        sample_name = SpectrumFileNames.GetInternalWhiteMaster(spectrum);
                    }

                    spectrum.Label += " " + Catalog.GetString("White");
                    name_tag = "White";
                    break;
                case SpectrumType.InternalDark:
                    sample_name = SpectrumFileNames.GetInternalDark(spectrum);
                    if (name.EndsWith("master", StringComparison.InvariantCulture))
                    {
                        sample_name = SpectrumFileNames.GetInternalDarkMaster(spectrum);
                    }
                    spectrum.Label += " " + Catalog.GetString("Dark");
                    name_tag = "Dark";
                    break;
                case SpectrumType.InternalOxid:
                    sample_name = SpectrumFileNames.GetInternalOxide(spectrum);
                    spectrum.Label += " " + Catalog.GetString("Oxide");
                    name_tag = "Oxide";
                    break;
                case SpectrumType.ExternalEmpty:
                    sample_name = SpectrumFileNames.GetExternalBlack(spectrum);
                    spectrum.Label += " " + Catalog.GetString("Black reference");
                    name_tag = "Black Reference";
                    break;
                case SpectrumType.ExternalWhite:

                    // External white file names depend on the probe type and, for non-insert
                    // probes, on ExternalWhiteReferenceType. An unsupported probe type throws
                    // before anything is written.
                    switch (ProbeType)
                    {
                        case Obrinex.Spectroscopy.ProbeType.StandardMode:
                        case Obrinex.Spectroscopy.ProbeType.InVialMode:
                        case Obrinex.Spectroscopy.ProbeType.SpinnerMode:
                        case Obrinex.Spectroscopy.ProbeType.SampleSpinnerMode:
                            if (this.ExternalWhiteReferenceType == ExternalWhiteReferenceType.Zenith)
                            {
                                sample_name = SpectrumFileNames.GetExternalWhiteZenith(spectrum);
                            }
                            else
                            {
                                sample_name = SpectrumFileNames.GetExternalWhite(spectrum);
                            }
                            name_tag = "White Reference";
                            break;
                        case Obrinex.Spectroscopy.ProbeType.SampleInsertMode:
                        case Obrinex.Spectroscopy.ProbeType.SolidsInsertMode:
                            sample_name = SpectrumFileNames.GetExternalWhiteZenithInsert(spectrum);
                            name_tag = "White Insert";
                            break;
                        default:
                            throw new Exception(String.Format(Catalog.GetString("Not supported probe type: {0}"), ProbeType));
                    }

                    spectrum.Label += " " + Catalog.GetString("White reference");
                    break;
                case SpectrumType.SolidSpecimen:
                    sample_name = SpectrumFileNames.GetSample(spectrum);
                    spectrum.Label += " " + Catalog.GetString("Sample (solids)");
                    name_tag = "Sample";
                    break;
#pragma warning disable CS0618 // Type or member is obsolete
                case SpectrumType.FluidSpecimen:
#pragma warning restore CS0618 // Type or member is obsolete
                    sample_name = SpectrumFileNames.GetSample(spectrum);
                    spectrum.Label += " " + Catalog.GetString("Sample (liquids)");
                    name_tag = "Sample";
                    break;
                case SpectrumType.ExternalFluidWhite:
                    sample_name = SpectrumFileNames.GetExternalTransflectance(spectrum);
                    spectrum.Label += " " + Catalog.GetString("Transflectance insert");
                    name_tag = "Transflectance Insert";
                    break;
                // ReferenceSet uses the caller's name plus ".csv" and raises no
                // BeforeSaveSpectrum.
                case SpectrumType.ReferenceSet:
                    notifyListeners = false;
                    sample_name = name;
                    name_tag = "ReferenceSet";
                    sample_name += ".csv";
                    break;
                case SpectrumType.ProcessedSolidSpecimen:
                    sample_name = SpectrumFileNames.GetSample(spectrum);
                    name_tag = "Processed";
                    break;
#pragma warning disable CS0618 // Type or member is obsolete
                case SpectrumType.ProcessedFluidSpecimen:
#pragma warning restore CS0618 // Type or member is obsolete
                    sample_name = SpectrumFileNames.GetSample(spectrum);
                    name_tag = "Processed";
                    break;
                // Types without a case keep an empty file name and tag.
                default:
                    break;
            }

            // Error saves go to the Error subfolder but keep the file name chosen for the type.
            if (error)
            {
                name_tag = "Error";
            }

            if (notifyListeners)
            {
                if (BeforeSaveSpectrum != null)
                {
                    BeforeSaveSpectrum(spectrum);
                }
            }

            try
            {
                // Creator is stamped even when auto-save is off.
                spectrum.Creator = this.Creator;
                if (AutoSaveReferences)
                {
                    // Files go to AutoSaveDirPath, then the tag, then the file name; for example,
                    // a black reference lands in a "Black Reference" subfolder. The subfolder is
                    // created on demand, and FileInfo records the written path.
                    string directory = Path.Combine(AutoSaveDirPath, name_tag);
                    Directory.CreateDirectory(directory);
                    string absolute_path = Path.Combine(directory, sample_name);
                    CSV.Write(spectrum, absolute_path);
                    spectrum.FileInfo = new FileInfo(absolute_path);
                }
            }
            catch (IOException)
            {
                // Only IOException is turned into an info message, so a failing network share does
                // not abort the measurement; other exceptions reach the caller.
                if (ShowInfoMessage != null)
                {
                    ShowInfoMessage(Catalog.GetString("Failed to save reference spectrum automatically. There might be a problem with a network resource."));
                }
            }
        }

        // <summary>
        // set finder state and notify listeners
        // </summary>
        protected void SetFinderStatus(FinderStatus status)
        {
            // The property is set before listeners run, so a handler reading FinderStatus sees the
            // new value.
            FinderStatus = status;
            if (FinderStatusChanged != null)
            {
                FinderStatusChanged(device, status);
            }
        }

        // <summary>
        // access to the current finder mode
        // </summary>
        public FinderStatus FinderStatus { get; private set; }

        // <summary>
        // Bit mask encoding extra Finder hardware features
        // </summary>
        public HardwareFeatures HardwareFeatures { get; private set; }

        // <summary>
        // set recalibration timestamp to require a recalibration in next measurement run
        // </summary>
        public void ResetRecalibrationTimestamp()
        {
            // MinValue makes the interval test in AutoRecalibrationIsPending true unless
            // recalibration_timeout is TimeSpan.MaxValue. It also makes any referencing before the
            // next recalibration exceed the three-minute window.
            RecalibrationTimestamp = DateTime.MinValue;
        }

        // <summary>
        // return a finder status string according to the passed value
        // </summary>
        public string GetStatusString(FinderStatus status)
        {
            // Statuses without a case fall back to the enum name.
            switch (status)
            {
                case FinderStatus.AcquireBlackReference: return Catalog.GetString("Acquiring Black Reference spectrum");
                case FinderStatus.AcquireWhiteReference: return Catalog.GetString("Acquiring White Reference spectrum");
                case FinderStatus.AcquireInternalDark: return Catalog.GetString("Acquiring Dark Spectrum");
                case FinderStatus.AcquireInternalWhite: return Catalog.GetString("Acquiring White Spectrum");
                case FinderStatus.AcquireSample: return Catalog.GetString("Acquiring Sample Spectrum");
                case FinderStatus.Idle: return Catalog.GetString("Standby");
                case FinderStatus.Recalibration: return Catalog.GetString("Recalibration");
                case FinderStatus.Waiting: return Catalog.GetString("Waiting");
                case FinderStatus.AcquireTransflectanceInsert: return Catalog.GetString("Acquiring Transflectance Insert Spectrum");
                default: return status.ToString();
            }
        }

        // <summary>
        // set spectral data
        // </summary>
        public void __SetSpectra(Spectrum specimen, Spectrum intwhite, Spectrum intdark, Spectrum intoxid, Spectrum extwhite, Spectrum extfluidwhite, Spectrum extempty, Spectrum intoxidref, Spectrum intwhiteref, Spectrum intdarkref)
        {
            // Each non-null argument is cloned into its field, and null leaves the current value,
            // so Process can then run on stored spectra without a device.
            if (specimen != null)
            {
                CurrentSampleSpectrum = specimen.Clone();
            }
            if (intwhite != null)
            {
                internal_white_spectrum = intwhite.Clone();
            }
            if (intdark != null)
            {
                internal_dark_spectrum = intdark.Clone();
            }
            if (intoxid != null)
            {
                internal_oxid_spectrum = intoxid.Clone();
            }
            if (extwhite != null)
            {
                external_white_spectrum = extwhite.Clone();
            }
            if (extempty != null)
            {
                external_black_spectrum = extempty.Clone();
            }
            if (extfluidwhite != null)
            {
                external_transflectance_reference_spectrum = extfluidwhite.Clone();
            }

            // The reference snapshot is replaced only when all three parts are given, and the
            // copies get the mask corrections minus Absorbance at once.
            if (intoxidref != null && intwhiteref != null && intdarkref != null)
            {
                current_ref_spectra.Clear();
                current_ref_spectra.Add(intoxidref.Clone());
                current_ref_spectra.Add(intwhiteref.Clone());
                current_ref_spectra.Add(intdarkref.Clone());

                foreach (var spec in current_ref_spectra)
                {
                    spec.ApplyCorrectionsToRawData(correction_mask & ~CorrectionMask.Absorbance);
                }
            }
        }

        // <summary>
        // set referencing time
        // </summary>
        public void __SetReferencingTime(DateTime timestamp)
        {
            // Sets the start of the expiry window that ReferencingIsPending compares with
            // referencing_timeout.
            referencing_time = timestamp;
        }

        // <summary>
        // convert corrected white reference intensities between white reference types
        // </summary>
        public static DataSet ConvertWhiteReference(WhiteReferenceConversionMode mode, DataSet corrected_intensity)
        {
            // The conversion factor is loaded on first use and kept in a static field from then
            // on.
            if (factor_tio2_to_zenith == null)
            {
                InitFactorTiO2ToZenith();
            }

            switch (mode)
            {
                case WhiteReferenceConversionMode.None:
                    return corrected_intensity;

                case WhiteReferenceConversionMode.TitaniumdioxideToZenith:
                    // Divides by the factor interpolated at the data's own X values; an intensity
                    // of 0.84 with a factor of 1.05 gives 0.80.
                    return corrected_intensity / factor_tio2_to_zenith.Interpolate(corrected_intensity.X);

                case WhiteReferenceConversionMode.ZenithToTitaniumdioxide:
                    // The reverse direction is rejected with NotSupportedException.
                    throw new NotSupportedException("Conversion Zenith => TiO2 is not supported anymore.");

                default:
                    throw new ArgumentException(Catalog.GetString("Unknown conversion mode:") + " " + mode.ToString());
            }
        }

        //average_reflectance_tio2.csv
        //average_reflectance_zenith.csv
        private static void InitFactorTiO2ToZenith()
        {
            // Each embedded CSV is read as a spectrum, and its intensity divided by its reference
            // intensity gives a curve. The factor is the TiO2 curve divided by the zenith curve,
            // point by point.
            Assembly assembly = Assembly.GetExecutingAssembly();

            Spectrum tio2_calibration_data = CSV.Read(assembly.GetManifestResourceStream("SGS.Benchtop.WhiteReferences.average_reflectance_tio2.csv"));
            Spectrum zenith_calibration_data = CSV.Read(assembly.GetManifestResourceStream("SGS.Benchtop.WhiteReferences.average_reflectance_zenith.csv"));
            DataSet tio2_vec = tio2_calibration_data.Intensity / tio2_calibration_data.Reference.Intensity;
            DataSet zenith_vec = zenith_calibration_data.Intensity / zenith_calibration_data.Reference.Intensity;
            factor_tio2_to_zenith = tio2_vec / zenith_vec;
        }

        // <summary>
        // convert Finder instance to string
        // </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            // Each line appears only when its spectrum exists; the reference snapshot is printed
            // only when it has exactly three entries.
            if (device != null)
            {
                sb.AppendFormat("device: {0}\n", device.Info.SerialNumber);
                sb.AppendFormat("filter wheel version: {0}\n", ReferenceWheelVersion.ToString());
            }
            if (current_ref_spectra != null && current_ref_spectra.Count == 3)
            {
                sb.AppendFormat("intoxidref:  {0}\n", current_ref_spectra[0].ToString());
                sb.AppendFormat("intwhiteref: {0}\n", current_ref_spectra[1].ToString());
                sb.AppendFormat("intdarkref:  {0}\n", current_ref_spectra[2].ToString());
            }
            if (CurrentExternalBlackSpectrum != null)
            {
                sb.AppendFormat("extempty:    {0}\n", CurrentExternalBlackSpectrum.ToString());
            }
            if (CurrentExternalWhiteSpectrum != null)
            {
                sb.AppendFormat("extwhite:    {0}\n", CurrentExternalWhiteSpectrum.ToString());
            }
            if (CurrentInternalDarkSpectrum != null)
            {
                sb.AppendFormat("intdark:     {0}\n", CurrentInternalDarkSpectrum.ToString());
            }
            if (CurrentInternalWhiteSpectrum != null)
            {
                sb.AppendFormat("intwhite:    {0}\n", CurrentInternalWhiteSpectrum.ToString());
            }
            if (CurrentInternalOxidSpectrum != null)
            {
                sb.AppendFormat("intoxid:     {0}\n", CurrentInternalOxidSpectrum.ToString());
            }
            if (CurrentTransflectanceReferenceSpectrum != null)
            {
                // The transflectance reference is printed under the emptydie key.
                sb.AppendFormat("emptydie:    {0}\n", CurrentTransflectanceReferenceSpectrum.ToString());
            }
            if (CurrentSampleSpectrum != null)
            {
                sb.AppendFormat("specimen:    {0}\n", CurrentSampleSpectrum.ToString());
            }

            return sb.ToString();
        }

        // <summary>
        // creator name stored with saved spectra
        // </summary>
        public String Creator { get; set; }

        /// <summary>
        /// Joins the parent directory's name with the file name using the platform separator, so
        /// /data/White/a.csv gives White/a.csv.
        /// </summary>
        private static string GetPartialPath(string file_path)
        {
            return Path.Combine(Path.GetFileName(Path.GetDirectoryName(file_path)), Path.GetFileName(file_path));
        }

        /// <summary>
        /// Casts the raw wheel code; unlisted codes end in the NotSupportedException of the main
        /// overload.
        /// </summary>
        public static Spectrum GetWavelengthReference(byte wheel_version, OptimParams lm_optim_params)
        {
            return GetWavelengthReference((ReferenceWheelVersion)wheel_version, lm_optim_params);
        }

        /// <summary>
        /// Uses default fit parameters.
        /// </summary>
        public static Spectrum GetWavelengthReference(ReferenceWheelVersion wheel_version)
        {
            return GetWavelengthReference(wheel_version, new OptimParams());
        }

        public static Spectrum GetWavelengthReference(byte wheel_version)
        {
            return GetWavelengthReference((ReferenceWheelVersion)wheel_version, new OptimParams());
        }

        /// <summary>
        /// Maps each wheel version to an embedded CSV; several versions share one file, such as the
        /// two OEMSD versions. Auto or any unlisted value throws NotSupportedException.
        /// </summary>
        public static Spectrum GetWavelengthReference(ReferenceWheelVersion wheel_version, OptimParams lm_optim_params)
        {
            string filename;
            switch (wheel_version)
            {
                case ReferenceWheelVersion.TitaniumDioxide:
                    filename = "wavelength_reference_tio2.csv";
                    break;
                case ReferenceWheelVersion.TitaniumDioxideOEM:
                    filename = "wavelength_reference_tio2_oem.csv";
                    break;
                case ReferenceWheelVersion.BariumSulfate:
                    filename = "wavelength_reference_baso4.csv";
                    break;
                case ReferenceWheelVersion.ZenithApoIdent1:
                    filename = "wavelength_reference_zenith_apo-ident1.csv";
                    break;
                case ReferenceWheelVersion.ZenithApoIdent2:
                    filename = "wavelength_reference_zenith_apo-ident2.csv";
                    break;
                case ReferenceWheelVersion.ZenithOEM1:
                    filename = "wavelength_reference_zenith_oem1.csv";
                    break;
                case ReferenceWheelVersion.ZenithOEM2:
                    filename = "wavelength_reference_zenith_oem2.csv";
                    break;
                case ReferenceWheelVersion.TitaniumDioxideZenithApoIdent:
                case ReferenceWheelVersion.TitaniumDioxideZenithApoIdent2:
                    filename = "wavelength_reference_tio2-zenith_apo-ident.csv";
                    break;
                case ReferenceWheelVersion.TitaniumDioxideZenithOEM:
                    filename = "wavelength_reference_tio2-zenith_oem.csv";
                    break;
                case ReferenceWheelVersion.TitaniumDioxideZenithOEMSD:
                case ReferenceWheelVersion.TitaniumDioxideZenithOEMSD2:
                    filename = "wavelength_reference_tio2-zenith_oemsd.csv";
                    break;
                case ReferenceWheelVersion.TitaniumDioxideZenithFinder2:
                    filename = "wavelength_reference_tio2-zenith_finder2.csv";
                    break;
                case ReferenceWheelVersion.TitaniumDioxideZenithFinderX:
                    filename = "wavelength_reference_tio2-zenith_finderx.csv";
                    break;
                case ReferenceWheelVersion.TitaniumDioxideZenithApoIdentES20:
                    filename = "wavelength_reference_tio2-zenith_apo-ident_es20.csv";
                    break;
                default:
                    throw new NotSupportedException(String.Format(Catalog.GetString("Unknown finder wheel version {0}."), wheel_version));
            }

            // The manifest resource name is the WavelengthReferences prefix plus the chosen file
            // name.
            return CSV.Read(Assembly.GetExecutingAssembly().GetManifestResourceStream("SGS.Benchtop.WavelengthReferences." + filename));
        }

        // <summary>
        // true if external referencing is pending and external
        // references need to be acquired; false if references are valid
        // </summary>
        public bool ReferencingIsPending {
            // Missing external references always count as pending, whatever the other settings
            // are.
            get {
                if (external_black_spectrum == null || external_white_spectrum == null)
                {
                    // there is no reference set
                    return true;
                }
                if (!auto_referencing)
                {
                    // referencing is done already and no automatic referencing is desired
                    return false;
                }
                // With automatic referencing, references expire after referencing_timeout. The
                // default TimeSpan.MaxValue is never exceeded, even against referencing_time's
                // initial MinValue.
                return DateTime.Now - referencing_time > referencing_timeout;
            }
        }

        // <summary>
        // true if internal recalibration is pending; false otherwise
        // </summary>
        public bool RecalibrationIsPending {
            get {
                // Invalid calibration or pending referencing always demands a full run, before the
                // device is consulted.
                if (!calibration_is_valid || ReferencingIsPending)
                {
                    return true;
                }
                if (device == null)
                {
                    throw new Exception(Catalog.GetString("No device available."));
                }
                // A device configuration without a recorded reference spectrum or dark intensity
                // also needs recalibration.
                if ((device.CurrentConfig.ReferenceSpectrumType == SGS.Common.Spectrometer.ReferenceSpectrumType.None) ||
                    (device.CurrentConfig.DarkIntensityType == SGS.Common.Spectrometer.DarkIntensityType.None))
                {
                    // no dark or reference spectrum available yet
                    return true;
                }
                // Only now does the mode decide: Always and Never give fixed answers, and Auto
                // defers to the timer and frequency tests.
                switch (RecalibrationMode)
                {
                    case RecalibrationMode.Always:
                        return true;
                    case RecalibrationMode.Never:
                        return false;
                    case RecalibrationMode.Auto:
                        return AutoRecalibrationIsPending;
                    default:
                        throw new Exception("Unknown calibration mode: " + RecalibrationMode.ToString());
                }
            }
        }

        // <summary>
        // true if internal recalibration is pending; false otherwise, automatic timer mode
        // </summary>
        public bool AutoRecalibrationIsPending {
            get {
                if (!calibration_is_valid)
                {
                    return true;
                }

                // With the default five-minute interval, a calibration made at 10:00:00 is pending
                // from 10:05:00 plus any fraction of a second.
                if (DateTime.Now - RecalibrationTimestamp > recalibration_timeout)
                {
                    Console.WriteLine("Recalibration is pending: Calibration interval expired.");
                    return true;
                }

                // Without frequency samples the drift cannot be judged, so recalibration is
                // requested.
                if (device.Frequency.Count < 1)
                {
                    Console.WriteLine("Recalibration is pending: Frequency count less than 1.");
                    return true;
                }

                // Relative drift of the latest frequency sample from the value stored at
                // recalibration. With the 0.0005 limit, a baseline of 1000.0 accepts readings from
                // 999.5 to 1000.5, and 1000.6 makes recalibration pending.
                if (Math.Abs((device.Frequency.Y[device.Frequency.Count - 1] - recalibration_freq) / recalibration_freq) > max_rel_freq_deviation)
                {
                    Console.WriteLine("Recalibration is pending: Frequency deviation limit exceeded.");
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Same flow as ReferenceExternal, but instead of the wait events it beeps on the console
        /// and sleeps five seconds before the black and again before the white acquisition. Its
        /// window test uses the referencing_max_duration field.
        /// </summary>
        private void ReferenceExternal_Timer()
        {
            Console.WriteLine("\n=== Finder_ReferenceExternal_Timer");
            bool referencing_success = false;
            if (device == null)
            {
                throw new Exception(Catalog.GetString("No device available."));
            }

            if (internal_dark_spectrum == null || internal_white_spectrum == null || internal_oxid_spectrum == null)
            {
                throw new Exception(Catalog.GetString("Cannot provide external referencing without current internal referencing."));
            }

            if (ReferencingIsPending)
            {
                if (ExternalCalibrationStarted != null)
                {
                    ExternalCalibrationStarted();
                }
                UInt16 saved_avg = device.CurrentConfig.Average;
                try
                {
                    device.CurrentConfig.Average = external_reference_averaging;
                    device.WriteConfig();


                    Console.WriteLine("\n=== Show dark reference");
                    Console.Beep();
                    Thread.Sleep(5000);
                    SetFinderStatus(FinderStatus.AcquireBlackReference);
                    device.SetFinderPosition(5, idle_task_handler, false);
                    external_black_spectrum = device.Single(auto_finder_light, idle_task_handler);
                    external_black_spectrum.ProbeType = ProbeType;
                    if (!auto_finder_light)
                    {
                        device.SetFinderPosition(4, idle_task_handler, false);
                    }
                    device.SetAbsorbance(external_black_spectrum);
                    device.SetWavelengthCorrection(external_black_spectrum);
                    CheckBlackReference(external_black_spectrum);
                    SaveReferenceSpectrum(external_black_spectrum, SpectrumType.ExternalEmpty);
                    if (!external_black_spectrum.HasSystemFunctionCorrection)
                    {
                        external_black_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
                    }

                    Console.WriteLine("\n=== Show White Reference");
                    Console.Beep();
                    Thread.Sleep(5000);

                    SetFinderStatus(FinderStatus.AcquireWhiteReference);
                    if (!auto_finder_light)
                    {
                        device.SetFinderPosition(5, idle_task_handler, false);
                    }
                    external_white_spectrum = device.Single(auto_finder_light, idle_task_handler);
                    external_white_spectrum.ProbeType = ProbeType;
                    if (!auto_finder_light)
                    {
                        device.SetFinderPosition(4, idle_task_handler, false);
                    }
                    device.SetAbsorbance(external_white_spectrum);
                    device.SetWavelengthCorrection(external_white_spectrum);
                    CheckWhiteReference(external_white_spectrum);
                    SaveReferenceSpectrum(external_white_spectrum, SpectrumType.ExternalWhite);
                    if (!external_white_spectrum.HasSystemFunctionCorrection)
                    {
                        external_white_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
                    }

                    current_ref_spectra.Clear();
                    current_ref_spectra.Add(new Spectrum(internal_oxid_spectrum));
                    current_ref_spectra.Add(new Spectrum(internal_oxid_spectrum.Reference));
                    current_ref_spectra.Add(new Spectrum(internal_oxid_spectrum.Reference.RawIntensity.X, internal_oxid_spectrum.GetCorrectedDarkIntensity(correction_mask).Intensity, internal_oxid_spectrum.WavelengthLimits));

                    if (DateTime.Now - this.RecalibrationTimestamp > this.referencing_max_duration)
                    {
                        ResetReferences();
                        throw new ReferencingTimeoutException(Catalog.GetString("The reference procedure must be finished a short time period (max. 3 Minutes) after acquisition of the first spectrum. This condition was not fulfilled. Please repeat measurement."));
                    }
                    referencing_time = DateTime.Now;
                    referencing_success = true;
                }
                catch (Exception)
                {
                    if (ExternalCalibrationFailed != null)
                    {
                        ExternalCalibrationFailed();
                    }
                    ResetReferences();
                    referencing_success = false;
                    throw;
                }
                finally
                {
                    device.CurrentConfig.Average = saved_avg;
                    device.WriteConfig();
                    SetFinderStatus(FinderStatus.Idle);
                    if (ExternalCalibrationFinished != null)
                    {
                        ExternalCalibrationFinished(referencing_success);
                    }

                    Console.WriteLine("\n === Referencing finished");
                }
            }
        }

        /// <summary>
        /// Measures a dark into external_black_spectrum with the external averaging and returns 0
        /// on success or 1 on any failure. Exceptions are only printed, so callers must check the
        /// result. With intern true the wheel goes to position 1 with the light off and Single gets
        /// false; otherwise it goes to position 5 with auto_finder_light. The wheel ends at
        /// position 4 either way.
        /// </summary>
        public virtual int AcquireDarkSpectrum(bool intern = false)
        {
            UInt16 saved_avg = device.CurrentConfig.Average;
            try
            {
                device.CurrentConfig.Average = external_reference_averaging;
                device.WriteConfig();

                Console.WriteLine("\n=== Acquire Dark Spectrum start ===");

                if (intern)
                {
                    SetFinderStatus(FinderStatus.AcquireInternalDark);

                    device.SetFinderPosition(1, idle_task_handler, false);
                    device.SetFinderLightSource(false);
                    external_black_spectrum = device.Single(false, idle_task_handler);
                }
                else
                {
                    SetFinderStatus(FinderStatus.AcquireBlackReference);
                    device.SetFinderPosition(5, idle_task_handler, false);
                    external_black_spectrum = device.Single(auto_finder_light, idle_task_handler);
                }

                external_black_spectrum.ProbeType = ProbeType;
                device.SetFinderPosition(4, idle_task_handler, false);
                device.SetAbsorbance(external_black_spectrum);
                device.SetWavelengthCorrection(external_black_spectrum);

                // A failed black check may also clear external_white_spectrum through
                // ResetReferences, so a white acquired earlier must then be taken again.
                CheckBlackReference(external_black_spectrum);
                SaveReferenceSpectrum(external_black_spectrum, SpectrumType.ExternalEmpty);
                if (!external_black_spectrum.HasSystemFunctionCorrection)
                {
                    external_black_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
                }
            } catch (Exception ex)
            {
                Console.WriteLine("AcquireDarkSpectrum: " + ex.Message);
                return 1;
            }
            finally
            {
                device.CurrentConfig.Average = saved_avg;
                device.WriteConfig();
                SetFinderStatus(FinderStatus.Idle);
                Console.WriteLine("\n === Acquire Dark Spectrum finish ===");
            }

            return 0;
        }


        /// <summary>
        /// Same scheme for the white: position 1 for intern and 5 otherwise, auto_finder_light in
        /// both cases. The result goes through CheckWhiteReference into external_white_spectrum; 0
        /// means success and 1 failure.
        /// </summary>
        public virtual int AcquireWhiteSpectrum(bool intern = false)
        {
            UInt16 saved_avg = device.CurrentConfig.Average;
            try
            {
                device.CurrentConfig.Average = external_reference_averaging;
                device.WriteConfig();

                Console.WriteLine("\n=== Acquire White Spectrum start === ");

                SetFinderStatus(FinderStatus.AcquireWhiteReference);

                if (intern)
                {
                    device.SetFinderPosition(1, idle_task_handler, false);
                }
                else
                {
                    device.SetFinderPosition(5, idle_task_handler, false);
                }


                external_white_spectrum = device.Single(auto_finder_light, idle_task_handler);
                external_white_spectrum.ProbeType = ProbeType;
                device.SetFinderPosition(4, idle_task_handler, false);
                device.SetAbsorbance(external_white_spectrum);
                device.SetWavelengthCorrection(external_white_spectrum);

                CheckWhiteReference(external_white_spectrum);
                SaveReferenceSpectrum(external_white_spectrum, SpectrumType.ExternalWhite);
                if (!external_white_spectrum.HasSystemFunctionCorrection)
                {
                    external_white_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Acquire White Spectrum: " + ex.Message);
                return 1;
            }
            finally
            {
                device.CurrentConfig.Average = saved_avg;
                device.WriteConfig();
                SetFinderStatus(FinderStatus.Idle);
                Console.WriteLine("\n === Acquire White Spectrum finish ===");
            }

            return 0;
        }


        /// <summary>
        /// Completes referencing from the black and white already stored by the two methods above,
        /// without moving hardware or changing the averaging. It runs whether or not referencing is
        /// pending and always raises ExternalCalibrationStarted.
        /// </summary>
        internal void ReferenceExternal_PreAcquired()
        {
            Console.WriteLine("\n=== ReferenceExternal_PreAcquired start ===");
            bool referencing_success = false;
            if (device == null)
            {
                throw new Exception(Catalog.GetString("No device available."));
            }

            if (internal_dark_spectrum == null || internal_white_spectrum == null || internal_oxid_spectrum == null)
            {
                throw new Exception(Catalog.GetString("Cannot provide external referencing without current internal referencing."));
            }

            // Both pre-acquired references must exist; a failed check in AcquireDarkSpectrum or
            // AcquireWhiteSpectrum can leave either one null.
            if (external_black_spectrum == null)
            {
                throw new Exception("Dark reference not acquired");
            }
            if (external_white_spectrum == null)
            {
                throw new Exception("White reference not acquired");
            }

            if (ExternalCalibrationStarted != null)
            {
                ExternalCalibrationStarted();
            }

            try
            {
                current_ref_spectra.Clear();
                current_ref_spectra.Add(new Spectrum(internal_oxid_spectrum));
                current_ref_spectra.Add(new Spectrum(internal_oxid_spectrum.Reference));
                current_ref_spectra.Add(new Spectrum(internal_oxid_spectrum.Reference.RawIntensity.X, internal_oxid_spectrum.GetCorrectedDarkIntensity(correction_mask).Intensity, internal_oxid_spectrum.WavelengthLimits));

                // The window is measured from the last RecalibrationTimestamp to the moment of
                // this call, so it must come within three minutes of the internal recalibration.
                if (DateTime.Now - this.RecalibrationTimestamp > this.referencing_max_duration)
                {
                    ResetReferences();
                    throw new ReferencingTimeoutException(Catalog.GetString("The reference procedure must be finished a short time period (max. 3 Minutes) after acquisition of the first spectrum. This condition was not fulfilled. Please repeat measurement."));
                }
                referencing_time = DateTime.Now;
                referencing_success = true;
            }
            catch (Exception)
            {
                if (ExternalCalibrationFailed != null)
                {
                    ExternalCalibrationFailed();
                }
                ResetReferences();
                referencing_success = false;
                throw;
            }
            finally
            {
                
                if (ExternalCalibrationFinished != null)
                {
                    ExternalCalibrationFinished(referencing_success);
                }

                Console.WriteLine("\n === ReferenceExternal_PreAcquired finish ===");
            }

        }

        // <summary>
        // Set the light source damage threshold to a value sufficient for this device,
        // which is dependent on the device type.
        // </summary>
        public void SetLightSourceDamageThreshold()
        {
            // An environment override takes priority. It is parsed with the invariant culture, so
            // 1.5 must be written with a dot, and a parse error falls back to the product-id
            // table.
            string thresh_str = Environment.GetEnvironmentVariable("APOIDENT_LIGHT_SOURCE_DAMAGE_THRESHOLD");
            if (!String.IsNullOrEmpty(thresh_str))
            {
                try
                {
                    LightSourceDamageThreshold = double.Parse(thresh_str, CultureInfo.InvariantCulture);
                    Console.WriteLine("Set light source damaged threshold to: {0}.", LightSourceDamageThreshold);
                    return;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Cannot read light source damaged threshold from environment variable: {0}", e.Message);
                    Console.WriteLine("Continue with setting light source threshold depending from product id.");
                }
            }

            if (Device != null)
            {
                // Product ids 39, 41 and 40048 get fixed thresholds. For any other id the current
                // value, initially 0, is kept and only logged.
                UInt32 pid = Device.Info.ProductId;
                switch (pid)
                {
                    case 39:
                        LightSourceDamageThreshold = 1.6;
                        break;
                    case 41:
                        LightSourceDamageThreshold = 1.2;
                        break;
                    case 40048:
                        LightSourceDamageThreshold = 1.8;
                        break;
                }
                Console.WriteLine("Set light source damaged threshold to: {0}.", LightSourceDamageThreshold);
            }
        }

        // <summary>
        // used when no finder id available
        // </summary>
        private void UnsetLightSourceDamageThreshold()
        {
            // With threshold 0, the oxide test in CheckLightSource fails only if the oxide maximum
            // is negative.
            LightSourceDamageThreshold = 0;
            Console.WriteLine("Set light source damaged threshold to: {0}.", LightSourceDamageThreshold);
        }

        /// <summary>
        /// Devices with LightSourceMonitor are asked directly, and any negative answer means
        /// damage. For other devices, the oxide's maximum intensity is taken from a clone with ADC
        /// correction removed, leaving the caller's spectrum unchanged, and compared with
        /// LightSourceDamageThreshold. A maximum of 1.4 against a threshold of 1.6 throws.
        /// </summary>
        private void CheckLightSource(Spectrum oxid_spectrum)
        {
            if ((HardwareFeatures & HardwareFeatures.LightSourceMonitor) != 0)
            {
                int retval = device.LightSourceReady();
                if (retval < 0)
                {
                    throw new LightSourceDamagedException(Catalog.GetString("Light source is damaged."));
                }
            }
            else
            {
                oxid_spectrum = oxid_spectrum.Clone();
                oxid_spectrum.AdcCorrection = null;
                Console.WriteLine("CheckLightSource; YMax(Oxide): {0}, Threshold; {1}", oxid_spectrum.Intensity.YMax(), LightSourceDamageThreshold);
                if (oxid_spectrum.Intensity.YMax() < LightSourceDamageThreshold)
                {
                    throw new LightSourceDamagedException(Catalog.GetString("Light source is damaged."));
                }
            }
        }

        // <summary>
        // minimum oxide intensity below which the light source is considered damaged
        // </summary>
        public double LightSourceDamageThreshold { get; private set; } = 0;

        #region To support multiple probe types (i.e., Spinner Mode, In Vial Mode, Sample Insert Mode) and multiple averaging modes

        // <summary>
        // set probe type as reported by the device
        // </summary>
        private void SetProbeType(IDevice probe_type_device)
        {
            // The probe type reported by the device replaces the current one, and every set is
            // rebuilt.
            ProbeType = probe_type_device.GetFinderProbeType();

            InitAfterSettingProbeType();
        }

        /// <summary>
        /// Sets the probe type chosen by the caller and rebuilds the sets, discarding spectra held
        /// in the previous ones.
        /// </summary>
        public void SetProbeType(ProbeType probe_type)
        {
            ProbeType = probe_type;
            InitAfterSettingProbeType();
        }

        // <summary>
        // initialize recalibration, referencing and sample sets
        // </summary>
        private void InitAfterSettingProbeType()
        {
            // Standard mode clears all nine sets, so CanInsertMode is false and the set-based
            // acquisition methods have no set to fill.
            switch (ProbeType)
            {
                case Obrinex.Spectroscopy.ProbeType.StandardMode:
                    StandardRecalibrationSet = null;
                    InsertRecalibrationSet = null;
                    RecalibrationSet = null;
                    StandardReferencingSet = null;
                    InsertReferencingSet = null;
                    ReferencingSet = null;
                    SampleSet = null;
                    StandardSampleSet = null;
                    InsertSampleSet = null;
                    break;
                // In-vial with sample insert, and spinner with solids insert, form pairs. Both
                // members of a pair get fresh sets, and the active set matches the probe type, so
                // SampleInsertMode starts with the insert sets active.
                case Obrinex.Spectroscopy.ProbeType.InVialMode:
                case Obrinex.Spectroscopy.ProbeType.SampleInsertMode:
                    StandardRecalibrationSet = new RecalibrationSet(Obrinex.Spectroscopy.ProbeType.InVialMode);
                    InsertRecalibrationSet = new RecalibrationSet(Obrinex.Spectroscopy.ProbeType.SampleInsertMode);
                    StandardReferencingSet = new ReferencingSet(Obrinex.Spectroscopy.ProbeType.InVialMode);
                    InsertReferencingSet = new ReferencingSet(Obrinex.Spectroscopy.ProbeType.SampleInsertMode);
                    StandardSampleSet = new SampleSet(Obrinex.Spectroscopy.ProbeType.InVialMode);
                    InsertSampleSet = new SampleSet(Obrinex.Spectroscopy.ProbeType.SampleInsertMode);
                    if (ProbeType == Obrinex.Spectroscopy.ProbeType.InVialMode)
                    {
                        RecalibrationSet = StandardRecalibrationSet;
                        ReferencingSet = StandardReferencingSet;
                        SampleSet = StandardSampleSet;
                    }
                    else
                    {
                        RecalibrationSet = InsertRecalibrationSet;
                        ReferencingSet = InsertReferencingSet;
                        SampleSet = InsertSampleSet;
                    }
                    break;
                case Obrinex.Spectroscopy.ProbeType.SpinnerMode:
                case Obrinex.Spectroscopy.ProbeType.SolidsInsertMode:
                    StandardRecalibrationSet = new RecalibrationSet(Obrinex.Spectroscopy.ProbeType.SpinnerMode);
                    InsertRecalibrationSet = new RecalibrationSet(Obrinex.Spectroscopy.ProbeType.SolidsInsertMode);
                    StandardReferencingSet = new ReferencingSet(Obrinex.Spectroscopy.ProbeType.SpinnerMode);
                    InsertReferencingSet = new ReferencingSet(Obrinex.Spectroscopy.ProbeType.SolidsInsertMode);
                    StandardSampleSet = new SampleSet(Obrinex.Spectroscopy.ProbeType.SpinnerMode);
                    InsertSampleSet = new SampleSet(Obrinex.Spectroscopy.ProbeType.SolidsInsertMode);
                    if (ProbeType == Obrinex.Spectroscopy.ProbeType.SpinnerMode)
                    {
                        RecalibrationSet = StandardRecalibrationSet;
                        ReferencingSet = StandardReferencingSet;
                        SampleSet = StandardSampleSet;
                    }
                    else
                    {
                        RecalibrationSet = InsertRecalibrationSet;
                        ReferencingSet = InsertReferencingSet;
                        SampleSet = InsertSampleSet;
                    }
                    break;
                // Sample spinner creates only standard sets and does not assign the insert
                // properties.
                case Obrinex.Spectroscopy.ProbeType.SampleSpinnerMode:
                    StandardRecalibrationSet = new RecalibrationSet(Obrinex.Spectroscopy.ProbeType.SampleSpinnerMode);
                    RecalibrationSet = StandardRecalibrationSet;
                    StandardReferencingSet = new ReferencingSet(Obrinex.Spectroscopy.ProbeType.SampleSpinnerMode);
                    ReferencingSet = StandardReferencingSet;
                    StandardSampleSet = new SampleSet(Obrinex.Spectroscopy.ProbeType.SampleSpinnerMode);
                    SampleSet = StandardSampleSet;
                    break;
                default:
                    throw new Exception(String.Format(Catalog.GetString("Unknown probe type {0}"), ProbeType));
            }
            Console.WriteLine("Set Finder probe type to {0}", ProbeType);
        }

        /// <summary>
        /// RecalibrationSet, ReferencingSet and SampleSet point at either the standard or the
        /// insert instance of their kind, and the Acquire methods below write into whichever is
        /// active.
        /// </summary>
        public RecalibrationSet RecalibrationSet { get; set; }

        /// <summary>
        /// The standard and insert recalibration sets are private, while the referencing and sample
        /// pairs are public.
        /// </summary>
        private RecalibrationSet StandardRecalibrationSet { get; set; }

        private RecalibrationSet InsertRecalibrationSet { get; set; }

        public void ChangeProbeType(bool insert)
        {
            // Needs the sets built by InitAfterSettingProbeType; standard mode has none and
            // throws.
            if (!CanInsertMode)
            {
                throw new Exception(String.Format(Catalog.GetString("Cannot change probe type {0} to 'Insert'"), ProbeType));
            }
            // Already in the requested mode, so nothing changes.
            if (IsInsertMode == insert)
            {
                return;
            }

            // Only the three active references are swapped. The ProbeType property keeps its
            // value, while SampleSet.ProbeType reflects the new mode.
            if (insert)
            {
                RecalibrationSet = InsertRecalibrationSet;
                ReferencingSet = InsertReferencingSet;
                SampleSet = InsertSampleSet;
            }
            else
            {
                RecalibrationSet = StandardRecalibrationSet;
                ReferencingSet = StandardReferencingSet;
                SampleSet = StandardSampleSet;
            }
            if (SampleSet != null)
            {
                Console.WriteLine("Change Finder probe type to {0}", SampleSet.ProbeType);
            }
        }

        public bool IsInsertMode {
            get {
                // Decided by reference identity of the active recalibration set; no sets means not
                // insert.
                if (this.RecalibrationSet == null)
                {
                    return false;
                }
                if (this.RecalibrationSet == StandardRecalibrationSet)
                {
                    return false;
                }
                if (this.RecalibrationSet == this.InsertRecalibrationSet)
                {
                    return true;
                }
                return false;
            }
        }

        public bool CanInsertMode {
            get {
                // True whenever a recalibration set exists, including sample spinner mode, which
                // only has standard sets.
                return this.RecalibrationSet != null;
            }
        }

        /// <summary>
        /// Assigning this property directly does not rebuild the sets; SetProbeType does.
        /// </summary>
        public Obrinex.Spectroscopy.ProbeType ProbeType { get; set; }

        /// <summary>
        /// Guards the set-based acquisition methods against a Finder built without a device.
        /// </summary>
        protected void CheckForExistingDevice()
        {
            if (Device == null)
            {
                throw new Exception(Catalog.GetString("No device available."));
            }
        }

        /// <summary>
        /// Uses the averaging of the active RecalibrationSet and stores the result in its Dark
        /// slot, measured at position 1 with false as the light argument. Averaging is restored on
        /// both paths, and a failure also empties the slot.
        /// </summary>
        public void AcquireInternalDark()
        {
            CheckForExistingDevice();
            SetNewAveraging(this.RecalibrationSet.Average);
            try
            {
                SetFinderStatus(FinderStatus.AcquireInternalDark);
                Device.SetFinderPosition(1, idle_task_handler, false);
                this.RecalibrationSet.Dark = Device.Single(false, idle_task_handler);
                RestoreAveraging();
            } catch (Exception)
            {
                this.RecalibrationSet.Dark = null;
                RestoreAveraging();
                throw;
            }
        }

        /// <summary>
        /// Same scheme for the White slot, at position 1 with auto_finder_light.
        /// </summary>
        public void AcquireInternalWhite()
        {
            CheckForExistingDevice();
            SetNewAveraging(this.RecalibrationSet.Average);
            try
            {
                SetFinderStatus(FinderStatus.AcquireInternalWhite);
                Device.SetFinderPosition(1, idle_task_handler, false);
                this.RecalibrationSet.White = Device.Single(auto_finder_light, idle_task_handler);
                RestoreAveraging();
            }
            catch (Exception)
            {
                this.RecalibrationSet.White = null;
                RestoreAveraging();
                throw;
            }
        }

        /// <summary>
        /// Stores the oxide in the Oxid slot from position 2; no wavelength fit, light-source or
        /// plausibility check runs here.
        /// </summary>
        public void AcquireInternalOxid()
        {
            CheckForExistingDevice();
            SetNewAveraging(this.RecalibrationSet.Average);
            try
            {
                SetFinderStatus(FinderStatus.Recalibration);
                Device.SetFinderPosition(2, idle_task_handler, false);
                this.RecalibrationSet.Oxid = Device.Single(auto_finder_light, idle_task_handler);
                RestoreAveraging();
            }
            catch (Exception)
            {
                this.RecalibrationSet.Oxid = null;
                RestoreAveraging();
                throw;
            }
        }

        /// <summary>
        /// Active referencing set, switched by ChangeProbeType; its Average drives the external
        /// acquisitions below.
        /// </summary>
        public ReferencingSet ReferencingSet { get; set; }

        public ReferencingSet StandardReferencingSet { get; set; }

        public ReferencingSet InsertReferencingSet { get; set; }

        /// <summary>
        /// Stores the external black in ReferencingSet.Black from position 5 using the set's
        /// averaging, without a plausibility check.
        /// </summary>
        public void AcquireExternalBlack()
        {
            CheckForExistingDevice();
            SetNewAveraging(this.ReferencingSet.Average);
            try
            {
                SetFinderStatus(FinderStatus.AcquireBlackReference);
                Device.SetFinderPosition(5, idle_task_handler, false);
                this.ReferencingSet.Black = Device.Single(auto_finder_light, idle_task_handler);
                RestoreAveraging();
            } catch (Exception)
            {
                this.ReferencingSet.Black = null;
                RestoreAveraging();
                throw;
            }
        }

        /// <summary>
        /// Stores the external white in ReferencingSet.White, with the same flow as the black.
        /// </summary>
        public void AcquireExternalWhite()
        {
            CheckForExistingDevice();
            SetNewAveraging(this.ReferencingSet.Average);
            try
            {
                SetFinderStatus(FinderStatus.AcquireWhiteReference);
                Device.SetFinderPosition(5, idle_task_handler, false);
                this.ReferencingSet.White = Device.Single(auto_finder_light, idle_task_handler);
                RestoreAveraging();
            }
            catch (Exception)
            {
                this.ReferencingSet.White = null;
                RestoreAveraging();
                throw;
            }
        }

        /// <summary>
        /// Stores the transflectance spectrum in ReferencingSet.Transflectance while reporting the
        /// AcquireWhiteReference status.
        /// </summary>
        public void AcquireExternalTransflectance()
        {
            CheckForExistingDevice();
            SetNewAveraging(this.ReferencingSet.Average);
            try
            {
                SetFinderStatus(FinderStatus.AcquireWhiteReference);
                Device.SetFinderPosition(5, idle_task_handler, false);
                this.ReferencingSet.Transflectance = Device.Single(auto_finder_light, idle_task_handler);
                RestoreAveraging();
            }
            catch (Exception)
            {
                this.ReferencingSet.Transflectance = null;
                RestoreAveraging();
                throw;
            }
        }

        /// <summary>
        /// Stores the sample in SampleSet.Sample using SampleSet.Averaging and records whether it
        /// is a fluid. A failure clears the slot and restores averaging, and the status returns to
        /// Idle either way.
        /// </summary>
        public void AcquireSample(bool fluid)
        {
            CheckForExistingDevice();
            SetNewAveraging(this.SampleSet.Averaging);
            try
            {
                SetFinderStatus(FinderStatus.AcquireSample);
                SampleSet.IsFluid = fluid;
                Device.SetFinderPosition(5, idle_task_handler, false);
                SampleSet.Sample = Device.Single(auto_finder_light, idle_task_handler);
            }
            catch (Exception)
            {
                this.SampleSet.Sample = null;
                RestoreAveraging();
                throw;
            }
            finally
            {
                SetFinderStatus(FinderStatus.Idle);
            }
        }

        /// <summary>
        /// Active sample set, switched together with the other two by ChangeProbeType.
        /// </summary>
        public SampleSet SampleSet { get; set; }

        public SampleSet StandardSampleSet { get; set; }

        public SampleSet InsertSampleSet { get; set; }

        /// <summary>
        /// Validates first, so an out-of-range value throws before anything is stored. It then
        /// keeps the current average in the single StoredAveraging slot and writes the new value
        /// only if it differs. A nested call overwrites the stored value.
        /// </summary>
        protected void SetNewAveraging(UInt16 value)
        {
            if (Device == null)
            {
                return;
            }
            CheckAverage(value);
            StoreAveraging();
            Console.WriteLine("Set Finder current device average to: {0}", value);
            if (Device.CurrentConfig.Average != value)
            {
                Device.CurrentConfig.Average = value;
                device.WriteConfig();
            }
        }

        public UInt16 RecalbrationAveraging {
            // Zero makes the getter fall back to the device's current average. The setter
            // range-checks against the device and copies the value into both recalibration sets
            // when they exist.
            get { 
                if (recalbration_averaging == 0)
                {
                    return Device.CurrentConfig.Average;
                }
                return recalbration_averaging; 
            }
            set {
                CheckAverage(value);
                recalbration_averaging = value;
                if (StandardRecalibrationSet != null)
                {
                    StandardRecalibrationSet.Average = value;
                }
                if (InsertRecalibrationSet != null)
                {
                    InsertRecalibrationSet.Average = value;
                }
                Console.WriteLine("Set Finder recalibration average to: {0}", value);
            }
        }

        public UInt16 ReferencingAveraging {
            // No zero fallback here; the setter copies the value into both referencing sets.
            get { return referencing_averaging; }
            set {
                CheckAverage(value);
                referencing_averaging = value;
                if (StandardReferencingSet != null)
                {
                    StandardReferencingSet.Average = value;
                }
                if (InsertReferencingSet != null)
                {
                    InsertReferencingSet.Average = value;
                }
                Console.WriteLine("Set Finder referencing average to: {0}", value);
            }
        }

        public UInt16 StandardSampleAveraging {
            // Zero falls back to the device average; the setter updates only the standard sample
            // set.
            get {
                if (standard_sample_averaging == 0)
                {
                    return Device.CurrentConfig.Average;
                }
                return standard_sample_averaging;
            }
            set {
                CheckAverage(value);
                standard_sample_averaging = value;
                if (StandardSampleSet != null)
                {
                    StandardSampleSet.Averaging = value;
                }
                Console.WriteLine("Set Finder standard sample average to: {0}", value);
            }
        }

        public UInt16 InsertSampleAveraging {
            // Zero falls back to the device average; the setter updates only the insert sample
            // set.
            get {
                if (insert_sample_averaging == 0)
                {
                    return Device.CurrentConfig.Average;
                }

                return insert_sample_averaging; 
            }
            set {
                CheckAverage(value);
                insert_sample_averaging = value;
                if (InsertSampleSet != null)
                {
                    InsertSampleSet.Averaging = value;
                }
                Console.WriteLine("Set Finder insert sample average to: {0}", value);
            }
        }

        protected void CheckAverage(UInt16 value)
        {
            // The device limits are inclusive, and every caller gets the same internal-reference
            // wording in the message.
            if (value < Device.MinAverage || value > Device.MaxAverage)
            {
                throw new ArgumentException(string.Format(Catalog.GetString("Cannot set replicate count for internal reference  measurement: Value {0} is not supported by the device."), value));
            }
        }

        /// <summary>
        /// Zero means nothing is stored, which RestoreAveraging treats as nothing to restore.
        /// </summary>
        protected UInt16 StoredAveraging { get; set; }

        protected void StoreAveraging()
        {
            if (Device == null)
            {
                return;
            }
            this.StoredAveraging = device.CurrentConfig.Average;
        }

        protected void RestoreAveraging()
        {
            if (Device == null)
            {
                return;
            }
            // Skipped when nothing was stored, and the device is written only when the value
            // differs.
            if (this.StoredAveraging == 0)
            {
                return;
            }
            Console.WriteLine("Restore Finder current device average to: {0}", this.StoredAveraging);
            if (Device.CurrentConfig.Average != this.StoredAveraging)
            {
                Device.CurrentConfig.Average = this.StoredAveraging;
                device.WriteConfig();
            }
        }

        /// <summary>
        /// Product id 41 always gets 500. Other products get 500, or 2000 for insert mode, matching
        /// DEFAULT_STANDARD_SAMPLE_AVERAGING and DEFAULT_INSERT_SAMPLE_AVERAGING.
        /// </summary>
        public static UInt16 GetApoIdentSampleAverage(IDevice device, bool insert)
        {
            UInt16 normal_average = 500;
            if (device.Info.ProductId != 41)
            {
                if (insert)
                {
                    normal_average = 2000;
                }
            }
            return normal_average;
        }
        #endregion

        /// <summary>
        /// Passed to device calls that accept an idle task; null until the IdleTaskHandler property
        /// is set.
        /// </summary>
        protected IdleTaskHandler idle_task_handler = null;
    }
}
