using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

using Catalog = Obrinex.Unix.Catalog; using Obrinex.Spectroscopy; using Obrinex.Spectroscopy.IO; using Obrinex.Spectroscopy.Math; using Obrinex.Spectroscopy.Processing; using Obrinex.Spectroscopy.Processing.Transformations;

namespace Obrinex.Spectroscopy.Processing
{
  using LmOptimParams = Obrinex.Spectroscopy.Math.LevenbergMarquardt.OptimParams;


  /// <summary>
  /// Manages and applies the correction methods to process a spectrum
  /// </summary>
  public abstract class SpectrumProcessor : ProcessingReferences
  {
    #region constants

    protected const double DEFAULT_SPECTRAL_RESOLUTION = 10.0;

    #endregion constants


    #region private static fields


    private static DataSet factor_tio2_to_zenith = null;


    /// <summary>
    /// Entries are never removed. Auto never becomes a key, because GetWavelengthReference throws
    /// for it before Add. The cached Spectrum instances are passed to WavelengthCorrection without
    /// cloning.
    /// </summary>
    private static Dictionary<ReferenceWheelVersion, Spectrum> _oxid_references = new Dictionary<ReferenceWheelVersion, Spectrum>();

    private static List<double> zenith_recalibration_wavelengths = null;
    /// <summary>
    /// Guards only _oxid_references. The other static caches in this class are filled without it.
    /// </summary>
    private static object __lock_ref = new object ();


    #endregion private static fields


    #region public events

    /// <summary>
    /// Datatype, which will be passed on each <see cref="WlcMaxIterationReachedHandler"/>
    /// </summary>
    public class WlcMaxIterationReachedEventArgs : EventArgs
    {
      /// <summary>
      /// Create a new object instance
      /// </summary>
      /// <param name="is_correction_of_reference">Indicates whether the failing wavelength correction relates either to a reference or to a sample spectrum</param>
      /// <param name="max_iteration">How many iteration should we be allowed to perform at most</param>
      public WlcMaxIterationReachedEventArgs (bool is_correction_of_reference, int max_iteration)
      {
        LevenbergMarquardtMaxIteration = max_iteration;
        IsCorrectionOfReference        = is_correction_of_reference;
      }


      /// <summary>
      /// Create a new object instance
      /// </summary>
      /// <param name="is_correction_of_reference">Indicates whether the failing wavelength correction relates either to a reference or to a sample spectrum</param>
      /// <param name="max_iteration">How many iteration should we be allowed to perform at most</param>
      /// <param name="ex">Exception, which was thrown by <see cref="WavelengthCorrection"/></param>
      public WlcMaxIterationReachedEventArgs (bool is_correction_of_reference, int max_iteration, Exception ex) : this (is_correction_of_reference, max_iteration)
      {
        Exception = ex;
      }




      /// <summary>
      /// How many iteration should we be allowed to perform at most
      /// </summary>
      public int LevenbergMarquardtMaxIteration { get; private set; }


      /// <summary>
      /// Exception, which was thrown by <see cref="WavelengthCorrection"/>
      /// </summary>
      public Exception Exception { get; private set; }


      /// <summary>
      /// Indicates whether the failing wavelength correction relates either to a reference or to a sample spectrum
      /// </summary>
      public bool IsCorrectionOfReference { get; private set; }
    }


    /// <summary>
    /// Indicates what the library (or rather the <see cref="SpectrumProcessor"/> subclasses) shall do when the
    /// <see cref="WavelengthCorrection"/> fails because of too many iterations in the  Levenberg-Marquard optimization
    /// </summary>
    public enum WlcMaxIterationReachedBehavior
    {
      /// <summary>
      /// Ignore the instance where wavelength correction would be applied and process the spectrum without applying wavelength correction
      /// (i.e. <see cref="LevenbergMarquardtMaxIterations"/> will not be respected!)
      /// </summary>
      Ignore,


      /// <summary>
      /// Raise an exception
      /// </summary>
      ThrowException,


      /// <summary>
      /// Fire a <see cref="WavelengthCorrectionMaxIterationReached"/> event and proceed processing ignoring wavelength correction (i.e. <see cref="LevenbergMarquardtMaxIterations"/> will not be respected!)
      /// </summary>
      RaiseEventAndIgnore,


      /// <summary>
      /// Proceed with the wavelength correction of the last iteration step
      /// </summary>
      UseLastValidIterationStep,
    }


    /// <summary>
    /// Add a handler here. Each <see cref="SpectrumProcessor"/> will call the event handler(s) when a problem with calculation ot
    /// wavelength correction occurs (i.e. too many iterations in the Levenberg-Marquard optimization)
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="event_args"></param>
    public delegate void WlcMaxIterationReachedHandler (object sender, WlcMaxIterationReachedEventArgs event_args);


    /// <summary>
    /// Add a handler here. Each <see cref="SpectrumProcessor"/> will call the event handler(s) when a problem with calculation ot
    /// wavelength correction occurs (i.e. too many iterations in the Levenberg-Marquard optimization)
    /// </summary>
    public event WlcMaxIterationReachedHandler WavelengthCorrectionMaxIterationReached;


    #endregion public events


    #region private fields

    /// <summary>
    /// If <c>true</c>, the processed spectrum keeps the creator of the raw spectrum instead of the creator of this processor
    /// </summary>
    public bool NoCreatorUpdate { get; set; }


    /// <summary>
    /// Specifies whether we need to recalc the corrected black spectrum, because a change to some of the basic
    /// spectra occurred
    /// </summary>
    bool recalc_black_reference                   = false;


    /// <summary>
    /// Specifies whether we need to recalc the corrected white spectrum, because a change to some of the basic
    /// spectra occurred
    /// </summary>
    bool recalc_white_reference                   = false;


    /// <summary>
    /// Specifies whether we need to recalc the corrected sample insert white spectrum, because a change to some of the basic
    /// spectra occurred
    /// </summary>
    bool recalc_sample_insert_white_reference     = false;


    /// <summary>
    /// Specifies whether we need to recalc the corrected transflectance insert spectrum, because a change to some of the basic
    /// spectra occurred
    /// </summary>
    bool recalc_transflectance_insert_reference   = false;

    /// <summary>
    /// With None, ConvertWhiteReference returns the intensity unchanged.
    /// </summary>
    WhiteReferenceConversionMode white_reference_conversion_mode = WhiteReferenceConversionMode.None;


    protected Spectrum black_reference                   = null;
    protected Spectrum white_reference                   = null;
    protected Spectrum sample_insert_white_reference     = null;
    protected Spectrum transflectance_insert_reference   = null;
    protected Spectrum reference_background           = null;
    protected Spectrum sample_background              = null;
    protected Spectrum last_corrected_sample_spectrum = null;


    /// <summary>
    /// Adc is not in the default mask, so HasAdcCorrection is false until the mask is changed.
    /// </summary>
    CorrectionMask correction_mask = CorrectionMask.WavelengthCorrection
                                   | CorrectionMask.DarkIntensity
                                   | CorrectionMask.LinearDistortion
                                   | CorrectionMask.WavelengthLimits;


    protected DarkIntensity reference_dark_intensity = null;
    protected DarkIntensity sample_dark_intensity    = null;


    bool dont_reapply_wavelength_correction = false;


    int levenberg_marquardt_max_iterations    = 400;
    double levenberg_marquardt_tolerance      = 1E-8;
    LmOptimParams levenberg_marquardt_options = null;




    /// <summary>
    /// Auto is resolved from each oxid spectrum's hardware info when a correction is calculated.
    /// </summary>
    ReferenceWheelVersion reference_wheel_version = ReferenceWheelVersion.Auto;


    Spectrum forced_master_oxid_reference = null;






    LimitBandwidthMode raw_spectrum_limit_bandwidth_mode       = LimitBandwidthMode.ForcedSwitchOff;
    LimitBandwidthMode processed_spectrum_limit_bandwith_mode  = LimitBandwidthMode.ForcedSwitchOff;


    protected bool use_default_system_function = true;
    #endregion private fields


    #region public fields

    /// <summary>
    /// What the library (or rather the <see cref="SpectrumProcessor"/> subclasses) shall do when the
    /// <see cref="WavelengthCorrection"/> fails because of too many iterations in the  Levenberg-Marquard optimization
    /// </summary>
    public WlcMaxIterationReachedBehavior MaxIterationReachedBehavior { get; set; }


    /// <summary>
    /// Get the <see cref="InstrumentReferenceSystem"/> of the <see cref="SpectrumProcessor"/>, i.e. the version/revision of the hardware which was the base for the processor creation.
    /// Note that, deliberately there is no public setter: The <see cref="InstrumentReferenceSystem"/> is fixed for each concrete implementation and thus should not be mucked up by
    /// manually assigning a different one.
    /// </summary>
    public InstrumentReferenceSystem InstrumentReferenceSystem { get; protected set; }


    /// <summary>
    /// Get or set the type of the external white reference
    /// </summary>
    public ExternalWhiteReferenceType ExternalWhiteReferenceType { get; set; } = ExternalWhiteReferenceType.Zenith;


    /// <summary>
    /// Get or set which corrections are applied during processing; setting it resets all references
    /// </summary>
    public CorrectionMask CorrectionMask { get => correction_mask;
      set
      {
        correction_mask = value;

        // Any mask change discards all cached references and wavelength corrections.
        ResetAll ();
      }
    }


    /// <summary>
    /// Decide whether wavelength correction should be calculated
    /// </summary>
    public bool WithWavelengthCorrection { get; set; } = true;


    /// <summary>
    /// Decides, which external white reference is used during normalization
    /// </summary>
    public WhiteReferenceConversionMode WhiteReferenceConversionMode { get => white_reference_conversion_mode;
      set
      {
        white_reference_conversion_mode = value;

        // Only the external references are reset here. The wavelength corrections are kept.
        ResetExternalReferences ();
      }
    }


    /// <summary>
    /// Indicates which spectrum is used as external background
    /// </summary>
    public override ExternalBackgroundType ExternalBackgroundType
    {
      get
      {
        // Unknown marks the value as not yet determined. Both the no-dark path and the failure
        // path leave it Unknown, so every read retries the update.
        if (external_background_type == ExternalBackgroundType.Unknown)
          UpdateProcessingBackground ();

        return external_background_type;
      }
    }


    /// <summary>
    /// Indicates whether ADC correction is part of the <see cref="CorrectionMask"/>
    /// </summary>
    public bool HasAdcCorrection => (CorrectionMask & CorrectionMask.Adc) != 0;


    /// <summary>
    /// Get or set a master oxid reference which overrules the one given by the <see cref="ReferenceWheelVersion"/>
    /// </summary>
    public Spectrum ForcedMasterOxidReference
    {
      get => forced_master_oxid_reference;

      // Stores a Clone, so later changes to the caller's spectrum do not affect the corrections.
      set => forced_master_oxid_reference = value?.Clone ();
    }


    /// <summary>
    /// Decide which white reference to use to calculate <see cref="WavelengthCorrection"/>.
    /// Setting this property will overrule the built-in default associated with hardware version and
    /// use the one you specify as reference (i.e. as highest level of wavelength correction)
    /// </summary>
    public ReferenceWheelVersion ReferenceWheelVersion
    {
      get => reference_wheel_version;

      set
      {
        reference_wheel_version  = value;
        // Assigning a wheel version discards any forced master reference, so whichever of the two
        // setters ran last decides. No cached reference is reset here.
        forced_master_oxid_reference = null;
      }
    }


    /// <summary>
    /// Specifies whether we use a <see cref="ForcedMasterOxidReference"/>
    /// </summary>
    public bool HasForcedMasterOxidReference { get => forced_master_oxid_reference != null; }


    /// <summary>
    /// The switch RawSpectrumLimitBandwidthMode forces limiting the bandwidth on or off for RAW spectra
    /// </summary>
    public LimitBandwidthMode RawSpectrumLimitBandwidthMode { get => raw_spectrum_limit_bandwidth_mode;

      set
      {
        raw_spectrum_limit_bandwidth_mode = value;
        // Resets everything because this mode is applied while the raw references are completed.
        ResetAll ();
      }
    }


    /// <summary>
    /// The switch ProcessedSpectrumLimitBandwidthMode forces limiting the bandwidth on or off for PROCESSED spectra
    /// </summary>
    public LimitBandwidthMode ProcessedSpectrumLimitBandwidthMode { get => processed_spectrum_limit_bandwith_mode;

      // Unlike the raw mode, changing this does not reset any cached reference.
      set => processed_spectrum_limit_bandwith_mode = value;
    }

    /// <summary>
    /// Specifies whether wavelength correction shall be re-calculated.
    /// False -> wavelength correction is calculated from the reference
    /// True -> the wavelength correction already stored in the spectrum is used
    /// </summary>
    public bool DontReapplyWavelengthCorrection { get => dont_reapply_wavelength_correction;
      set
      {
        dont_reapply_wavelength_correction = value;
        // Switches between reusing a stored correction and fitting a new one, so existing
        // corrections are discarded.
        ResetAll ();
      }
    }


    /// <summary>
    /// Specifies after how many iterations performed by Levenberg Marquardt optimization, we should end with a <see cref="Obrinex.Spectroscopy.Math.LevenbergMarquardt.MaxIterationNumberException"/>
    /// </summary>
    public int LevenbergMarquardtMaxIterations { get => levenberg_marquardt_max_iterations;
      set
      {
        levenberg_marquardt_max_iterations = value;

        // The options object is rebuilt first, then all corrections are reset so the next fit uses
        // the new limit.
        UpdateLevenbergMarquardtOptions ();
        ResetAll ();
      }
    }


    /// <summary>
    /// Tolerance for argument, gradient and function used by the Levenberg Marquardt optimization
    /// </summary>
    public double LevenbergMarquadtTolerance { get => levenberg_marquardt_tolerance;
      set
      {
        levenberg_marquardt_tolerance = value;

        UpdateLevenbergMarquardtOptions ();
        ResetAll ();
      }
    }


    /// <summary>
    /// Indicates if we should apply spectrum transformation and which one
    /// </summary>
    public Transformations.TransformationTypes TransformationType { get; set; }

    #endregion public fields


    #region public properties

    public override Spectrum ProcessingBlack
    {
      get
      {
        // A null value triggers the subclass update. If that leaves it null, every access repeats
        // the update.
        if (processing_black == null)
          UpdateBlackReference ();

        return processing_black;
      }
    }

    public override Spectrum ProcessingWhite
    {
      get
      {
        if (processing_white == null)
          UpdateWhiteReference ();

        return processing_white;
      }
    }

    public override Spectrum CorrectedOxideOfSample
    {
      get
      {
        if (corrected_oxide_of_sample == null)
          UpdateOxidOfSample ();

        return corrected_oxide_of_sample;
      }
    }

    public override Spectrum CorrectedOxideOfReferences
    {
      get
      {
        // The corrected oxide of reference is only filled as a by-product of UpdateOxidOfSample.
        // If that leaves it null, every access repeats the update.
        if (corrected_oxide_of_reference == null) // sic! don't make the mistake of calling UpdateOxidOfReference, as the oxid of sample is very instrumental for correcting the oxid of reference!
          UpdateOxidOfSample ();

        return corrected_oxide_of_reference;
      }
    }

    public override Spectrum ProcessingSampleInsertWhite
    {
      get
      {
        if (processing_sample_insert_white == null)
          UpdateSampleInsertWhiteReference ();

        return processing_sample_insert_white;
      }
    }


    public override Spectrum ProcessingTransflectanceInsert
    {
      get
      {
        if (processing_transflectance_insert == null)
          UpdateTransflactenceInsertReference ();

        return processing_transflectance_insert;
      }
    }


    public override DataSet ProcessingBackground
    {
      get
      {
        if (processing_external_background == null)
          UpdateProcessingBackground ();

        return processing_external_background;
      }
    }


    public override DataSet ProcessingDark
    {
      get
      {
        // Goes through ProcessingBlack, which may in turn run UpdateBlackReference.
        if (processing_external_dark == null)
          UpdateProcessingBlack ();

        return processing_external_dark;
      }
    }


    protected Spectrum BlackReference
    {
      get
      {
        // Completing the raw reference can run UpdateOxidOfReference through
        // SetReferenceRawspectrumData. The flag is cleared only afterwards, so an exception leaves
        // it set and the next read retries.
        if (black_reference != null && recalc_black_reference)
        {
          SetReferenceRawspectrumData (black_reference);

          recalc_black_reference = false;
        }

        return black_reference;
      }

      set
      {
        // The setter stores a clone, so the completion added by the getter never reaches the
        // caller's spectrum. Setting null also clears the pending recalculation.
        black_reference = value?.Clone ();

        if (black_reference != null)
          recalc_black_reference = true;
        else
          recalc_black_reference = false;
      }
    }


    protected Spectrum WhiteReference
    {
      get
      {
        if (white_reference != null && recalc_white_reference)
        {
          SetReferenceRawspectrumData (white_reference);

          recalc_white_reference = false;
        }

        return white_reference;
      }

      set
      {
        white_reference = value?.Clone ();

        if (white_reference != null)
          recalc_white_reference = true;
        else
          recalc_white_reference = false;
      }
    }


    protected Spectrum SampleInsertWhiteReference
    {
      get
      {
        if (sample_insert_white_reference != null && recalc_sample_insert_white_reference)
        {
          SetReferenceRawspectrumData (sample_insert_white_reference);

          recalc_sample_insert_white_reference = false;
        }

        return sample_insert_white_reference;
      }

      set
      {
        sample_insert_white_reference = value?.Clone ();

        if (sample_insert_white_reference != null)
          recalc_sample_insert_white_reference = true;
        else
          recalc_sample_insert_white_reference = false;
      }
    }


    protected Spectrum TransflectanceInsertReference
    {
      get
      {
        if (transflectance_insert_reference != null && recalc_transflectance_insert_reference)
        {
          SetReferenceRawspectrumData (transflectance_insert_reference);

          recalc_transflectance_insert_reference = false;
        }

        return transflectance_insert_reference;
      }

      set
      {
        transflectance_insert_reference = value?.Clone ();

        if (transflectance_insert_reference != null)
          recalc_transflectance_insert_reference = true;
        else
          recalc_transflectance_insert_reference = false;
      }
    }


    /// <summary>
    /// Get the last processed sample spectrum
    /// </summary>
    public Spectrum LastCorrectedSampleSpectrum
    {
      get => last_corrected_sample_spectrum;

      protected set => last_corrected_sample_spectrum = value;
    }


    protected abstract double IntensityLimit { get; }

    #endregion public properties


    #region constructors

    /// <summary>
    /// Abstract base class for all possible procedures to process sample spectra
    /// </summary>
    /// <param name="creator">Author of the spectrum to be processed</param>
    protected SpectrumProcessor (String creator) : base (creator)
    {
      // Unknown until the concrete subclass assigns its own system.
      InstrumentReferenceSystem         = Obrinex.Spectroscopy.Processing.InstrumentReferenceSystem.Unknown;  // subclass has to set
      MaxIterationReachedBehavior       = WlcMaxIterationReachedBehavior.ThrowException;
      use_default_system_function       = true;

      dont_reapply_wavelength_correction  = false;

      // The options must exist before any call to CalculateWavelengthCorrection, which
      // dereferences them without a null check.
      levenberg_marquardt_max_iterations   = 400;
      levenberg_marquardt_tolerance        = 1E-08;

      UpdateLevenbergMarquardtOptions ();
    }

    #endregion constructors


    #region public methods

    /// <summary>
    /// Instruct the <see cref="SpectrumProcessor"/> to actually process a <see cref="Spectrum"/> and return both the result and
    /// how long the processing lasted
    /// </summary>
    /// <param name="sample_spectrum">Spectrum to be processed</param>
    /// <returns>See <see cref="ProcessingResult"/> and <see cref="Spectrum"/></returns>
    public ProcessingResult GetProcessingResult (Spectrum sample_spectrum)
    {
      // Only the Process call is timed. Building the result is not included.
      Stopwatch sw = new Stopwatch ();

      sw.Start ();
      Spectrum processed = Process (sample_spectrum);
      sw.Stop ();

      return new ProcessingResult (this, processed, sw.Elapsed);
    }


    public abstract Spectrum Process (Spectrum sample_spectrum);


    protected abstract void UpdateBlackReference  ();
    protected abstract void UpdateWhiteReference  ();


    protected abstract void UpdateSampleInsertWhiteReference  ();
    protected abstract void UpdateTransflactenceInsertReference ();


    protected abstract void UpdateOxidOfReference ();
    protected abstract void UpdateOxidOfSample    ();


    /// <summary>
    /// Reset the processed external references, so that they are recalculated on next access
    /// </summary>
    protected virtual void ResetExternalReferences ()
    {
      processing_black                      = null;
      processing_white                      = null;
      processing_transflectance_insert      = null;
      processing_sample_insert_white        = null;

      corrected_oxide_of_sample             = null;
      corrected_oxide_of_reference          = null;

      // The raw references keep their data, but they are marked so the next getter re-applies
      // background, dark and wavelength correction.
      recalc_black_reference                   = true;
      recalc_white_reference                   = true;
      recalc_sample_insert_white_reference     = true;
      recalc_transflectance_insert_reference   = true;

      processing_external_dark           = null;
      processing_external_background     = null;
    }


    /// <summary>
    /// Reset any and all internal references, including the wavelength corrections
    /// </summary>
    protected virtual void ResetAll ()
    {
      ResetExternalReferences ();

      corrected_oxide_of_sample            = null;
      corrected_oxide_of_reference         = null;
      // Dropping both wavelength corrections makes the next SetReferenceRawspectrumData or
      // SetSampleRawspectrumData recalculate them through the oxid updates.
      wavelength_correction_of_sample      = null;
      wavelength_correction_of_references     = null;
    }


    /// <summary>
    /// Maps a wheel version to an embedded CSV resource. Auto and any version without a case throw
    /// NotSupportedException. Some pairs of versions share one file.
    /// </summary>
    public static Spectrum GetWavelengthReference (ReferenceWheelVersion wheel_version)
    {
      string srm;


      switch (wheel_version)
      {
        case ReferenceWheelVersion.TitaniumDioxide:               srm = "wavelength_reference_tio2.csv";
          break;

        case ReferenceWheelVersion.TitaniumDioxideOEM:            srm = "wavelength_reference_tio2_oem.csv";
          break;

        case ReferenceWheelVersion.BariumSulfate:                 srm = "wavelength_reference_baso4.csv";
          break;

        case ReferenceWheelVersion.ZenithApoIdent1:               srm = "wavelength_reference_zenith_apo-ident1.csv";
          break;

        case ReferenceWheelVersion.ZenithApoIdent2:               srm = "wavelength_reference_zenith_apo-ident2.csv";
          break;

        case ReferenceWheelVersion.ZenithOEM1:                    srm = "wavelength_reference_zenith_oem1.csv";
          break;

        case ReferenceWheelVersion.ZenithOEM2:                    srm = "wavelength_reference_zenith_oem2.csv";
          break;

        case ReferenceWheelVersion.TitaniumDioxideZenithApoIdent:
        case ReferenceWheelVersion.TitaniumDioxideZenithApoIdent2:srm = "wavelength_reference_tio2-zenith_apo-ident.csv";
          break;

        case ReferenceWheelVersion.TitaniumDioxideZenithOEM:      srm = "wavelength_reference_tio2-zenith_oem.csv";
          break;

        case ReferenceWheelVersion.TitaniumDioxideZenithOEMSD:
        case ReferenceWheelVersion.TitaniumDioxideZenithOEMSD2:   srm = "wavelength_reference_tio2-zenith_oemsd.csv";
          break;

        case ReferenceWheelVersion.TitaniumDioxideZenithFinder2:  srm = "wavelength_reference_tio2-zenith_finder2.csv";
          break;

        case ReferenceWheelVersion.TitaniumDioxideZenithFinderX:  srm = "wavelength_reference_tio2-zenith_finderx.csv";
          break;

        case ReferenceWheelVersion.TitaniumDioxideZenithApoIdentES20:  srm = "wavelength_reference_tio2-zenith_apo-ident_es20.csv";
          break;

        default:  throw new NotSupportedException (string.Format (Catalog.GetString ("Unknown finder wheel version {0}."), wheel_version));
      }


      Assembly executing_assembly = Assembly.GetExecutingAssembly ();
      return CSV.Read (executing_assembly.GetManifestResourceStream ("Spectroscopy.Processing.WavelengthReferences." + srm));
    }


    /// <summary>
    /// Indicates whether a wheel version has Zenith recalibration calculations hardwired
    /// or needs a manual correction
    /// </summary>
    /// <param name="wheel_version">To test</param>
    /// <returns>True if the reference wheel version is recalibratable</returns>
    public static bool HasZenithRecalibrationReference (ReferenceWheelVersion wheel_version) =>
                       wheel_version == ReferenceWheelVersion.ZenithApoIdent1 ||
                       wheel_version == ReferenceWheelVersion.ZenithOEM1      ||
                       wheel_version == ReferenceWheelVersion.ZenithApoIdent2 ||
                       wheel_version == ReferenceWheelVersion.ZenithOEM2      ||
                       wheel_version == ReferenceWheelVersion.TitaniumDioxideZenithFinderX;


    /// <summary>
    /// Calculate wavelength correction from an oxid spectrum against the wavelength reference of the
    /// reference wheel version (or the <see cref="ForcedMasterOxidReference"/>). Always returns an object;
    /// if no correction is calculated, an empty <see cref="WavelengthCorrection"/> is returned
    /// </summary>
    /// <param name="oxid_spectrum">Oxid spectrum to calculate the correction from</param>
    /// <param name="correction_of_reference">Indicates whether the correction relates to a reference or to a sample spectrum</param>
    /// <returns>A correction which can be assigned to <see cref="Spectrum.WavelengthCorrection"/></returns>
    protected WavelengthCorrection CalculateWavelengthCorrection (Spectrum oxid_spectrum, bool correction_of_reference)
    {
      // Returns an empty correction rather than null, so callers can always assign the result.
      if (! WithWavelengthCorrection)                // let the user decide whether he needs wl correction or not
        return new WavelengthCorrection ();


      // Reuses a copy of the correction already stored in the oxid spectrum. If it has none, the
      // result is an empty correction and no fit is run.
      if (DontReapplyWavelengthCorrection)
      {
        if (oxid_spectrum.HasWavelengthCorrection)
          return new WavelengthCorrection (oxid_spectrum.WavelengthCorrection);

        return new WavelengthCorrection ();                    // do not return null here
      }

      // ----------------------------------------------------------------------------------- from here and on we may safely assume that DontReapplyWavelengthCorrection == false

      // --------------------------------------------------- determine if we have to apply syst fn corr using its default parameters


      if (use_default_system_function && ! oxid_spectrum.HasSystemFunctionCorrection)
        oxid_spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients ();   // This is in order to ensure exact wavelength calculation in any case


      // Work on a clone, so that the correction calculation does not modify the given oxid spectrum

      Spectrum oxid_clone = oxid_spectrum.Clone ();


      // ---------------------------------------- Use instrument default reference if user has not done otherwise


      ReferenceWheelVersion wheel_version = reference_wheel_version;        // read the field only once, as it may be changed concurrently

      Spectrum oxid_reference = null;
      bool has_zenith_recalibration_reference = false;


      // A forced master reference bypasses the cache and the Zenith recalibration path.
      // has_zenith_recalibration_reference stays false, so the fit runs without the recalibration
      // wavelength list.
      if (ForcedMasterOxidReference == null)
      {
        // Auto is resolved per oxid spectrum from HardwareInfo[1]. The resolved version, not Auto,
        // is used as the cache key and for the Zenith recalibration check.
        if (wheel_version == ReferenceWheelVersion.Auto)
          wheel_version = (ReferenceWheelVersion)oxid_clone.HardwareInfo[1];

        has_zenith_recalibration_reference = HasZenithRecalibrationReference (wheel_version);


        // The cache is static and shared by every processor instance. Lookup and Add run under one
        // lock because Dictionary.Add throws on a duplicate key when two threads miss at once. The
        // resource is read while the lock is held.
        lock (__lock_ref)
        {
          if (! _oxid_references.TryGetValue (wheel_version, out oxid_reference))
          {
            oxid_reference = GetWavelengthReference (wheel_version);

            _oxid_references.Add (wheel_version, oxid_reference);
          }
        }
      }

      else
        oxid_reference = ForcedMasterOxidReference;


      // ---------------------------------------- Determine WavelengthCorrection here


      WavelengthCorrection result = null;

      // This flag is written into the options object on every call, just before the fit, so a
      // change of MaxIterationReachedBehavior takes effect on the next calculation. It also
      // survives UpdateLevenbergMarquardtOptions replacing the options object.
      levenberg_marquardt_options.WarnOnIterationExceeded = (MaxIterationReachedBehavior == WlcMaxIterationReachedBehavior.UseLastValidIterationStep);
      try
      {
        if (has_zenith_recalibration_reference)
          result = new WavelengthCorrection (oxid_reference, oxid_clone, ZenithRecalibrationWavelengths, false,  levenberg_marquardt_options);

        else
          result = new WavelengthCorrection (oxid_reference, oxid_clone, null, true, levenberg_marquardt_options);
      }

      catch (Math.LevenbergMarquardt.MaxIterationNumberException ex)
      {
         // UseLastValidIterationStep has no case of its own. It reaches the default branch and
         // returns result as it stands after the catch.
         switch (MaxIterationReachedBehavior)
         {
           case WlcMaxIterationReachedBehavior.Ignore:    result = new WavelengthCorrection ();
                                                          return result;  // proceed without wavelength correction


           case WlcMaxIterationReachedBehavior.RaiseEventAndIgnore:
                                                          // The event args carry the configured iteration
                                                          // limit and the caught exception. With no
                                                          // subscriber, the ?. makes this a no-op, and
                                                          // processing still continues without correction.
                                                          WavelengthCorrectionMaxIterationReached?.Invoke (this, new WlcMaxIterationReachedEventArgs (correction_of_reference, levenberg_marquardt_max_iterations, ex));
                                                          result = new WavelengthCorrection ();
                                                          return result;  // proceed without wavelength correction


           case WlcMaxIterationReachedBehavior.ThrowException:
                                                          // A bare throw rethrows the caught exception with
                                                          // its original stack trace.
                                                          throw;  // Re-throw; this is the library's current default.


           default:                                       break;
         }
      }

      return result;
    }


    /// <summary>
    /// To be used in special cases, invokes update of the wavelength correction. Set parameter to true to 
    /// update the oxid of sample, set it to false to update the oxid of reference.
    /// </summary>
    /// <param name="wavelength_correction_of_sample"></param>
    public void ForceUpdateWavelengthCorrection (bool wavelength_correction_of_sample)
    {
      if (wavelength_correction_of_sample)
        UpdateOxidOfSample ();
      else
        UpdateOxidOfReference ();
    }


    void UpdateLevenbergMarquardtOptions ()
    {
      levenberg_marquardt_options = new LmOptimParams { MaxIterations      = levenberg_marquardt_max_iterations,
                                                        ToleranceArgument  = levenberg_marquardt_tolerance,
                                                        ToleranceGradient  = levenberg_marquardt_tolerance,
                                                        ToleranceFunction  = levenberg_marquardt_tolerance
                                                      };
    }

    #endregion public methods


    #region static functions


    /// <summary>
    /// Specific conversion between the Zenith reference material and TiO2
    /// </summary>
    /// <param name="mode">Correction factor points into which direction</param>
    /// <param name="corrected_intensity">Spectrum to be transformed</param>
    /// <returns></returns>
    public static DataSet ConvertWhiteReference (WhiteReferenceConversionMode mode, DataSet corrected_intensity)
    {
      // Loaded lazily on first use and then kept for all callers.
      if (factor_tio2_to_zenith == null)
        InitFactorTiO2ToZenith ();


      switch (mode)
      {
        // Returns the same instance, unconverted.
        case WhiteReferenceConversionMode.None:                 return corrected_intensity;

        // The factor is interpolated at the intensity's own X values, so the two wavelength grids
        // need not match.
        case WhiteReferenceConversionMode.TitaniumdioxideToZenith:    return corrected_intensity / factor_tio2_to_zenith.Interpolate (corrected_intensity.X);

        case WhiteReferenceConversionMode.ZenithToTitaniumdioxide:    throw new NotSupportedException ("Conversion Zenith => TiO2 is not supported anymore.");

        default:                                        throw new ArgumentException (Catalog.GetString ("Unknown conversion mode:")+" "+mode.ToString ());
      }
    }


    static void InitFactorTiO2ToZenith ()
    {
      Assembly executing_assembly = Assembly.GetExecutingAssembly ();

      Spectrum acquired_tio2   = CSV.Read (executing_assembly.GetManifestResourceStream ("Spectroscopy.Processing.WhiteReferences.average_reflectance_tio2.csv"));
      Spectrum acquired_zenith = CSV.Read (executing_assembly.GetManifestResourceStream ("Spectroscopy.Processing.WhiteReferences.average_reflectance_zenith.csv"));
      // Each ratio is measured intensity over its own reference intensity. For example, 0.95 for
      // TiO2 and 0.98 for Zenith at one wavelength give a factor of about 0.969, so converting
      // divides a value of 0.5 into about 0.516.
      DataSet  ratio_tio2      = acquired_tio2.Intensity / acquired_tio2.Reference.Intensity;
      DataSet  ratio_zenith    = acquired_zenith.Intensity / acquired_zenith.Reference.Intensity;


      factor_tio2_to_zenith    = (ratio_tio2 / ratio_zenith);
    }


    #endregion static functions


    #region private methods

    // ---------------------------------------------------------------------- ext ref update & normalisation


    void UpdateProcessingBackground ()
    {
      DataSet external_dark = ProcessingDark;

      // Without a dark spectrum there is no background. This case returns quietly and does not
      // throw.
      if (external_dark == null)
      {
        external_background_type         = ExternalBackgroundType.Unknown;
        processing_external_background   = null;

        return;
      }

      DataSet external_background         = null;
      ExternalBackgroundType background_type  = ExternalBackgroundType.Unknown;


      // Exactly one background source is chosen. White only applies when neither insert is
      // available. Sample insert white only applies when white and transflectance are absent.
      // Transflectance applies whenever sample insert white is absent, even if white is present.
      // Each Processing* getter here may run a subclass update on every read while its value is
      // null.
      if (ProcessingWhite != null && ProcessingSampleInsertWhite == null && ProcessingTransflectanceInsert == null)
      {
        external_background   = new DataSet (ProcessingWhite.RawIntensity);
        background_type       = ExternalBackgroundType.White;
      }

      else if (ProcessingWhite == null && ProcessingSampleInsertWhite != null && ProcessingTransflectanceInsert == null)
      {
        external_background   = new DataSet (ProcessingSampleInsertWhite.RawIntensity);
        background_type       = ExternalBackgroundType.SampleInsertWhite;
      }

      else if (ProcessingSampleInsertWhite == null && ProcessingTransflectanceInsert != null)
      {
        external_background   = new DataSet (ProcessingTransflectanceInsert.RawIntensity);
        background_type       = ExternalBackgroundType.TransflectanceWhite;
      }


      else
      {
        // The type is reset before throwing, so the ExternalBackgroundType getter will try again
        // on its next read.
        external_background_type  = ExternalBackgroundType.Unknown;
        throw new Exception (Catalog.GetString ("Cannot find matching background spectrum for processing"));
      }


      external_background_type     = background_type;
      processing_external_background   = external_background;

      // The background is assigned first and the dark is subtracted afterwards, so
      // processing_external_background holds background minus dark.
      processing_external_background -= external_dark;       // subtract the dark intensity
    }


    void UpdateProcessingBlack ()
    {
      if (ProcessingBlack != null)
        processing_external_dark = new DataSet (ProcessingBlack.RawIntensity);
      else
        processing_external_dark = null;
    }


    /// <summary>
    /// Limit intensities in order to prevent FPE (floating point exceptions) in further computations
    /// </summary>
    /// <param name="intensity">Processed spectra intensity values, e.g. in <see cref="Spectrum.Intensity"/> or in a temporary Spectrum instance</param>

    protected void LimitingIntensities (DataSet intensity)
    {
      // Only a lower bound is enforced. For example, with a limit of 0.001, a value of -0.2 or
      // 0.0004 becomes 0.001, while values above the limit are untouched.
      List<int> idx = intensity.Find ('Y', '<', IntensityLimit);

          if (idx.Count > 0)
            foreach (int i in idx)
              intensity.Y[i] = IntensityLimit;
    }


    protected void TransformSpectrum (Spectrum spectrum)
    {
      switch (TransformationType)
      {
        // Any other transformation type leaves the spectrum unchanged.
        case Transformations.TransformationTypes.FinderSD_ApoIdent:   FinderSDApoIdentTransformer.ApplyTransformation    (spectrum);
                                                                      break;

        case Transformations.TransformationTypes.FinderX_FinderSD:    FinderXFinderSDTransformer.ApplyTransformation    (spectrum);
                                                                      break;
      }
    }


    /// <summary>
    /// Switches limiting the bandwidth of the spectrum on or off according to the configured mode
    /// </summary>
    /// <param name="spectrum">Spectrum object to be processed</param>
    /// <param name="bandwidth_mode_is_raw_spectrum">True means <see cref="RawSpectrumLimitBandwidthMode"/>, false <see cref="ProcessedSpectrumLimitBandwidthMode"/></param>

    protected void ConfigureLimitBandwidth (Spectrum spectrum, bool bandwidth_mode_is_raw_spectrum = true)
    {
      if (spectrum == null)
        return;


      switch (bandwidth_mode_is_raw_spectrum ? RawSpectrumLimitBandwidthMode : ProcessedSpectrumLimitBandwidthMode)
      {
        case LimitBandwidthMode.ForceSwitchOn:        spectrum.LimitBandwidth = true;
                                                      break;

        case LimitBandwidthMode.ForcedSwitchOff:      spectrum.LimitBandwidth = false;
                                                      break;

        // Any mode other than the two forced ones leaves the spectrum's current LimitBandwidth
        // value in place.
        default:                                      break; // do not modify spectrum in any other case
      }
    }


    public Spectrum CreateProcessedSampleSpectrum (Spectrum corrected_sample_spectrum, Spectrum raw_sample_spectrum, DataSet intensity, DataSet background)
    {
      // sample_dark_intensity must be set before this is called. The result carries a dark of
      // Double.Epsilon, the smallest positive double, rather than zero, together with the sample's
      // sigma.
      Spectrum result = new Spectrum (intensity, corrected_sample_spectrum.WavelengthLimits)
                        { Reference                      = new Spectrum (background, corrected_sample_spectrum.WavelengthLimits),
                          DarkIntensity                  = new DarkIntensity (Double.Epsilon, sample_dark_intensity.Sigma),
                          Id                             = raw_sample_spectrum.Id + "_processed",                            // to avoid confusion in a GUI app etc - e.g. file names!
                          Label                          = raw_sample_spectrum.Label + " " + Catalog.GetString ("(processed)")
                        };

      // NoCreatorUpdate keeps the raw spectrum's creator. Otherwise the processor's creator is
      // used.
      result.Creator                 = NoCreatorUpdate ? raw_sample_spectrum.Creator : Creator;
      result.Timestamp               = raw_sample_spectrum.Timestamp;
      result.Serial                  = raw_sample_spectrum.Serial;
      result.FirmwareVersion         = raw_sample_spectrum.FirmwareVersion;
      result.FirmwareRevision        = raw_sample_spectrum.FirmwareRevision;
      result.LutTimestamp            = raw_sample_spectrum.LutTimestamp;

      result.HardwareInfo            = raw_sample_spectrum.HardwareInfo;
      result.AverageCount            = raw_sample_spectrum.AverageCount;

      result.WavelengthCorrection    = corrected_sample_spectrum.WavelengthCorrection;
      result.LinearDistortion        = corrected_sample_spectrum.LinearDistortion;
      result.WavelengthLimits        = corrected_sample_spectrum.WavelengthLimits;

      result.SpectralResolution      = corrected_sample_spectrum.SpectralResolution;

      result.Comment                 = (String.IsNullOrEmpty (corrected_sample_spectrum.Comment) ? string.Empty :
                                                                                                   corrected_sample_spectrum.Comment + "\n");    // keep a comment already assigned to the corrected spectrum

      // Appends a line such as "origin_has_adc_correction=True", using the bool's ToString text.
      result.Comment                += "origin_has_adc_correction=" + raw_sample_spectrum.HasAdcCorrection + "\n";

      result.SpectrumType            = IsFluid ? SpectrumType.ProcessedFluidSpecimen : SpectrumType.ProcessedSolidSpecimen;

      result.ProbeType               = corrected_sample_spectrum.ProbeType;


      return result;
    }


    protected static void SetRawspectrumData (Spectrum spectrum, Spectrum background, DarkIntensity dark_intensity, WavelengthCorrection wavelength_correction, bool use_default_system_function)
    {
      // Reference is always replaced, so a null background clears an existing reference. Dark
      // intensity and wavelength correction are only overwritten when given.
      spectrum.Reference       = background?.Clone ();


      if (dark_intensity != null)
      {
        if (spectrum.Reference != null)
          spectrum.Reference.DarkIntensity  = new DarkIntensity (dark_intensity);

        spectrum.DarkIntensity              = new DarkIntensity (dark_intensity);
      }


      if (wavelength_correction != null)
        spectrum.WavelengthCorrection      = new WavelengthCorrection (wavelength_correction);


      if (use_default_system_function && ! spectrum.HasSystemFunctionCorrection)
        spectrum.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients ();   // This is in order to ensure exact wavelength calculation in any case
    }


    /// <summary>
    /// Copy reference background, reference dark intensity and wavelength correction of the references
    /// to a raw reference spectrum
    /// </summary>
    /// <param name="spectrum">Reference spectrum to be completed</param>

    protected void SetReferenceRawspectrumData (Spectrum spectrum)
    {
      // Relies on the subclass's UpdateOxidOfReference to fill
      // wavelength_correction_of_references. If it stays null, no correction is copied.
      if (wavelength_correction_of_references == null)
        UpdateOxidOfReference ();

      SetRawspectrumData (spectrum, reference_background, reference_dark_intensity, wavelength_correction_of_references, use_default_system_function);

      // A reference only gets the bandwidth setting once it has a wavelength correction, whereas a
      // sample spectrum always gets it.
      if (spectrum.HasWavelengthCorrection)
        ConfigureLimitBandwidth (spectrum, true);
    }


    /// <summary>
    /// Copy sample background, sample dark intensity and wavelength correction of the sample
    /// to a raw sample spectrum
    /// </summary>
    /// <param name="spectrum">Sample spectrum to be completed</param>
    public void SetSampleRawspectrumData (Spectrum spectrum)
    {
      // Relies on UpdateOxidOfSample to fill wavelength_correction_of_sample before the data is
      // copied.
      if (wavelength_correction_of_sample == null)
        UpdateOxidOfSample ();

      SetRawspectrumData (spectrum, sample_background, sample_dark_intensity, wavelength_correction_of_sample, use_default_system_function);

      ConfigureLimitBandwidth (spectrum, true);
    }


    /// <summary>
    /// need_wavelength_correction set to false accepts a spectrum that has a reference and a dark
    /// intensity but no wavelength correction.
    /// </summary>
    protected bool IsRawspectrumComplete (Spectrum spectrum, bool need_wavelength_correction = true) => spectrum.HasReference         &&
                                                                                                        spectrum.HasDarkIntensity      &&
                                                                                                       (spectrum.HasWavelengthCorrection || ! need_wavelength_correction);

    #endregion private methods


    #region public properties

    /// <summary>
    /// Property which will always return a list containing all Zenith recalibration wavelengths; the list
    /// is only calculated when the getter is invoked for the first time.
    /// </summary>
    public static List<double> ZenithRecalibrationWavelengths
    {
      get
      {
        if (zenith_recalibration_wavelengths == null)
        {
          zenith_recalibration_wavelengths = new List<double> ();


          // Two inclusive integer ranges: 1020 to 1310 gives 291 values, and 1410 to 1890 gives
          // 481, for 772 in total. The range 1311 to 1409 is left out.
          for (int i = 1020; i <= 1310; i++)
            zenith_recalibration_wavelengths.Add (i);


          for (int i = 1410; i <= 1890; i++)
            zenith_recalibration_wavelengths.Add (i);
        }

        // The same list instance is returned to every caller.
        return zenith_recalibration_wavelengths;
      }
    }
    #endregion public properties
  }
}
