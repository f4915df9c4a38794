/*
 * Turns raw spectra from a reference-wheel instrument into processed spectra, using dark, white
 * and oxide measurements from the internal spectrometer and the reference spectrometer, plus
 * external black, white and insert references. Each internal setter stores a clone, updates dark
 * or background state and calls ResetExternalReferences, which here also drops the
 * temperature-dependent correction. The black, white and sample-insert updates rebuild that
 * correction when it is missing and apply it to their reference-side spectra. Process either
 * applies the full correction mask and returns, or subtracts the dark and builds the processed
 * spectrum.
 */
using System.Collections.Generic;
using System.Linq;
using Obrinex.Common;
using Obrinex.Common.Information;
using Obrinex.Spectroscopy.Processing.Serialization;
using Obrinex.Spectroscopy.Processing.Deserialization;
using MathNet.Numerics.LinearAlgebra.Double;

namespace Obrinex.Spectroscopy.Processing
{
    /// <summary>
    /// Processes spectra coming from instruments using the reference wheel system.
    /// </summary>

    public class ReferenceWheelProcessor : SpectrumProcessor
    {
        #region private members

        /// <summary>
        /// Clones of the internal (sample-side) dark, white and oxide measurements.
        /// </summary>
        private Spectrum internal_dark;
        private Spectrum internal_white;
        private Spectrum internal_oxid;
        /// <summary>
        /// Clones of the same three measurements taken in the reference spectrometer.
        /// </summary>
        private Spectrum internal_dark_reference;
        private Spectrum internal_white_reference;
        private Spectrum internal_oxid_reference;

        #endregion private members

        #region temperature dependend calibration

        /// <summary>
        /// Calculate a temperature depended correction vector cancel the 
        /// spectral response of the spectometer.
        /// </summary>
        
        private void CalculateTemperatureDependedCorrection()
        {
            // Works on clones of all six spectra, so the stored measurements stay unchanged. Clone
            // is called on each one, so all six must be set. The oxides come from
            // CorrectedOxideOfSample and CorrectedOxideOfReferences.
            var internal_dark = InternalDark.Clone();
            
            var internal_white = InternalWhite.Clone();

            var oxid = CorrectedOxideOfSample.Clone();

            var internal_dark_reference = InternalDarkReference.Clone();

            var internal_white_reference = InternalWhiteReference.Clone();

            var oxid_of_reference = CorrectedOxideOfReferences.Clone();

            // the ADC correction has to be off for the linear distortion calculation
            // the ADC correction contains a system response calculation which would
            // failure the linear distortion calculation
            
            // the system function has to be explictly enable for distortion 
            // calculation
            
            if (HasAdcCorrection == false)
            {
                internal_dark.AdcCorrection            = null;
                internal_white.AdcCorrection           = null;
                oxid.AdcCorrection                     = null;
                internal_dark_reference.AdcCorrection  = null;
                internal_white_reference.AdcCorrection = null;
                oxid_of_reference.AdcCorrection        = null;
            }
            
            // Only when use_default_system_function is set (true in this constructor) does a
            // spectrum without its own system function correction get the default coefficients
            // from DataSet. Spectra that already have one keep it.
            if (use_default_system_function && internal_dark.HasSystemFunctionCorrection == false)
            {
                internal_dark.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
            }
            
            if (use_default_system_function && internal_white.HasSystemFunctionCorrection == false)
            {
                internal_white.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
            }
            
            if (use_default_system_function && oxid.HasSystemFunctionCorrection == false)
            {
                oxid.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
            }
            
            if (use_default_system_function && internal_dark_reference.HasSystemFunctionCorrection == false)
            {
                internal_dark_reference.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
            }
            
            if (use_default_system_function && internal_white_reference.HasSystemFunctionCorrection == false)
            {
                internal_white_reference.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
            }
            
            if (use_default_system_function && oxid_of_reference.HasSystemFunctionCorrection == false)
            {
                oxid_of_reference.SystemFunctionCorrection = DataSet.GetDefaultSystemFunctionCorrectionCoefficients();
            }

            
            // Both lists are built in the same order (oxide, white, dark). Each entry is a further
            // clone with the masked corrections applied before matching.
            var sample_spectra = new List<Spectrum>() { oxid.Clone(), internal_white.Clone(), internal_dark.Clone() };

            foreach (Spectrum r in sample_spectra)
            {
                r.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);
            }
            
            var reference_spectra = new List<Spectrum>() { oxid_of_reference.Clone(), internal_white_reference.Clone(), internal_dark_reference.Clone() };
            
            foreach (Spectrum r in reference_spectra)
            {
                r.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);
            }

            // Computes the linear distortion between the corrected reference-side and sample-side
            // lists. The values 1100 and 1700 are passed unchanged.
            var linear_distortion = Spectrum.MatchIntensities(
                reference_spectra, sample_spectra, 
                1100, 1700);
        
            // The distortion is attached to the reference white before its corrections run. The
            // sample white gets its corrections without it, and the ratio below compares the two.
            internal_white_reference.LinearDistortion = linear_distortion;
            internal_white_reference.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);

            internal_white.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);
        
            // Element-wise ratio of sample white to reference white, smoothed by Filter(3, 51). A
            // value of 2000 over 1000 at one point gives 2 before smoothing.
            var x = internal_white.RawIntensity / internal_white_reference.RawIntensity;
            x = x.Filter(3, 51);
            
            // Both results are cached. HasTemperatureDependedCorrection is true only when both are
            // non-null.
            this.linear_distortion = linear_distortion;
            
            this.correction_vector = x;
        }

        /// <summary>
        /// Set by the setters and by ResetInternalReferences. The oxide flags make the oxide
        /// getters reattach dark and white on the next read.
        /// </summary>
        private bool recalc_internal_white           = true;
        private bool recalc_internal_white_reference = true;
        private bool recalc_internal_oxid            = true;
        private bool recalc_internal_oxid_reference  = true;

        /// <summary>
        /// Cached temperature-dependent correction. ResetExternalReferences clears it, and the
        /// first update that needs it rebuilds it.
        /// </summary>
        private LinearDistortion linear_distortion;
        private DataSet correction_vector;

        #endregion temperature dependend calibration

        #region constructors

        /// <summary>
        /// Construct an instance.
        /// </summary>
        
        public ReferenceWheelProcessor(string creator) : base(creator)
        {
            // Raw bandwidth is left unchanged, processed bandwidth limiting is forced off, the
            // default system function is enabled and ordinate correction is on.
            InstrumentReferenceSystem           = Processing.InstrumentReferenceSystem.ReferenceWheel;
            RawSpectrumLimitBandwidthMode       = LimitBandwidthMode.Unchangend;
            ProcessedSpectrumLimitBandwidthMode = LimitBandwidthMode.ForcedSwitchOff;

            use_default_system_function         = true;

            NoOrdinateCorrection                = false;
        }
    
        #endregion constructors

        #region methods

        /// <summary>
        /// Minimum threshold used to limit intensities.
        /// </summary>
        
        protected override double IntensityLimit
        {		
            // Minimum threshold for limiting intensities. The reference block processor uses
            // 0.0001.
            get { return 0.001; }
        }

        /// <summary>
        /// Process a given spectrum with the available references.
        /// </summary>
        
        public override Spectrum Process(Spectrum sample_spectrum)
        {
            var ss = sample_spectrum.Clone();
            SetSampleRawspectrumData(ss);
            
            // Snapshot taken before any correction, exactly as in the normal path.
            LastCorrectedSampleSpectrum = ss.Clone();

            // With ordinate correction disabled, the full mask runs, including the external white
            // reference flag. The clone is then returned with no dark subtraction, limiting,
            // transformation or bandwidth configuration.
            if (NoOrdinateCorrection)
            {
                ss.ApplyCorrectionsToRawData(CorrectionMask);
                return ss;
            }
            
            // Normal path: all corrections except the external white reference, then dark
            // subtraction, so raw 1200 minus dark 200 gives 1000.
            ss.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);

            var differential_raw     = ss.RawIntensity - ProcessingDark;
            var background_intensity = new DataSet(ProcessingBackground);
            
            LimitingIntensities(differential_raw);

            var spectrum  = CreateProcessedSampleSpectrum(
                ss, sample_spectrum, differential_raw, background_intensity);

            if (TransformationType != Transformations.TransformationTypes.None)
            {
                TransformSpectrum(spectrum);
            }

            ConfigureLimitBandwidth(spectrum, false);
            
            return spectrum;
        }

        /// <summary>
        /// Prepares processing_black with reference-side raw data, computing the
        /// temperature-dependent correction first if it is missing. The white and sample-insert
        /// updates use the same sequence.
        /// </summary>
        protected override void UpdateBlackReference()
        {
            if (black_reference != null)
            {
                var sp = black_reference.Clone();
                SetReferenceRawspectrumData(sp);

                // needed by CalculateTemperatureDependedCorrection()
                if (HasTemperatureDependedCorrection == false)
                {
                    // recalc only to set private members
                    CalculateTemperatureDependedCorrection();
                }
                
                // The distortion must be attached before the masked corrections run, and the white
                // ratio scales the result afterward. A corrected value of 50 where the ratio is 2
                // becomes 100.
                sp.LinearDistortion = linear_distortion;
                sp.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);

                sp.RawIntensity *= correction_vector;
                
                processing_black = sp;
            }
            else
            {
                processing_black = null;
            }
        }

        protected override void UpdateOxidOfReference()
        { 
            // Checks the field but reads through InternalOxidReference, so the current reference
            // dark and white are attached first when flagged.
            if (internal_oxid_reference != null)
            {
                var t = InternalOxidReference.Clone();

                // The flag passed is true on the reference side and false in the sample-side
                // update. The result is attached to the oxide and also stored as its own
                // WavelengthCorrection.
                var wavelength_correction = CalculateWavelengthCorrection(t, true);
                t.WavelengthCorrection    = wavelength_correction;
                
                wavelength_correction_of_references = new WavelengthCorrection(wavelength_correction);

                corrected_oxide_of_reference = t;

            }
        }

        protected override void UpdateOxidOfSample()
        {
            // Sample-side counterpart, which fills wavelength_correction_of_sample and
            // corrected_oxide_of_sample from InternalOxid.
            if (internal_oxid != null)
            {
                var t = InternalOxid.Clone();

                var wavelength_correction  = CalculateWavelengthCorrection(t, false);
                t.WavelengthCorrection     = wavelength_correction;

                wavelength_correction_of_sample = new WavelengthCorrection(wavelength_correction);
                corrected_oxide_of_sample       = t;

            }
        }

        protected override void UpdateSampleInsertWhiteReference()
        {
            if (sample_insert_white_reference != null)
            {
                var sp = sample_insert_white_reference.Clone();
                SetReferenceRawspectrumData(sp);

                // needed by CalculateTemperatureDependedCorrection()
                if (HasTemperatureDependedCorrection == false)
                {
                    // recalc only to set private members
                    CalculateTemperatureDependedCorrection();
                }
                
                sp.LinearDistortion = linear_distortion;
                sp.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);

                sp.RawIntensity *= correction_vector;
                
                // After scaling, the white is converted by WhiteReferenceConversionMode unless
                // that mode is None.
                if (WhiteReferenceConversionMode != WhiteReferenceConversionMode.None)
                {
                    sp.RawIntensity = ConvertWhiteReference(WhiteReferenceConversionMode, sp.RawIntensity);
                }
                
                processing_sample_insert_white = sp;
            }
            else
            {
                processing_sample_insert_white = null;
            }
        }

        /// <summary>
        /// The transflectance insert uses sample-side raw data and only the masked corrections,
        /// without the distortion or the white ratio.
        /// </summary>
        protected override void UpdateTransflactenceInsertReference()
        {
            if (transflectance_insert_reference != null)
            {
                var sp = transflectance_insert_reference.Clone();
                SetSampleRawspectrumData(sp);

                sp.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);

                processing_transflectance_insert = sp;
            }
            else
            {
                processing_transflectance_insert = null;
            }
        }

        protected override void UpdateWhiteReference()
        {
            if (white_reference != null)
            {
                var sp = white_reference.Clone();
                SetReferenceRawspectrumData(sp);

                // needed by CalculateTemperatureDependedCorrection()
                if (HasTemperatureDependedCorrection == false)
                {
                    // recalc only to set private members
                    CalculateTemperatureDependedCorrection();
                }
                
                sp.LinearDistortion = linear_distortion;
                sp.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);

                sp.RawIntensity *= correction_vector;
                
                if (WhiteReferenceConversionMode != WhiteReferenceConversionMode.None)
                {
                    sp.RawIntensity = ConvertWhiteReference(WhiteReferenceConversionMode, sp.RawIntensity);
                }
                
                processing_white = sp;
            }
            else
            {
                processing_white = null;
            }
        }

        /// <summary>
        /// Clearing either field makes HasTemperatureDependedCorrection false, so the next black,
        /// white or sample-insert update recomputes both.
        /// </summary>
        private void ResetTemperatureDependedCorrection()
        {
            linear_distortion  = null;
            correction_vector = null;
        }

        /// <summary>
        /// Every internal setter calls this, so any change to an internal spectrum also discards
        /// the temperature-dependent correction after the base reset.
        /// </summary>
        protected override void ResetExternalReferences()
        {
            base.ResetExternalReferences();
            ResetTemperatureDependedCorrection();
        }
        
        protected override void ResetAll()
        {
            base.ResetAll();
            // In addition to the base reset, all internal oxide and white spectra are marked for
            // recalculation.
            ResetInternalReferences();
        }

        protected void ResetInternalReferences()
        {
            recalc_internal_oxid            = true;
            recalc_internal_white           = true;
            recalc_internal_oxid_reference  = true;
            recalc_internal_white_reference = true;
        }

        #endregion methods
        
        #region properties

        /// <summary>
        /// Disable correction of sample spectrum ordinate using the reference
        /// spectra.
        /// </summary>

        public bool NoOrdinateCorrection { get; set; }

        private bool HasTemperatureDependedCorrection
        {
            get
            {
                return linear_distortion != null && correction_vector != null;
            }
        }

        /// <summary>
        /// Spectrum of a dark measurement in the internal spectrometer.
        /// </summary>

        public Spectrum InternalDark
        {
            get 
            {
                return internal_dark; 
            }

            set
            {
                // Stores a clone and builds the sample-side DarkIntensity from it, cleared on
                // null. The sample oxide and white are flagged for recalculation.
                internal_dark = value?.Clone();

                ConfigureLimitBandwidth(internal_dark, true);
                
                if (value != null)
                {
                    sample_dark_intensity = new DarkIntensity(internal_dark);
                }
                else
                {
                    sample_dark_intensity = null;
                }
    
                recalc_internal_oxid  = true;
                recalc_internal_white = true;
                
                ResetExternalReferences();

            }
        }

        /// <summary>
        /// Spectrum of a dark measurement in the reference spectrometer.
        /// </summary>
        
        public Spectrum InternalDarkReference
        {
            get 
            {
                return internal_dark_reference; 
            }

            set 
            {
                // Reference-spectrometer counterpart, which fills reference_dark_intensity and
                // flags the reference-side oxide and white.
                internal_dark_reference = value?.Clone();

                ConfigureLimitBandwidth(internal_dark_reference, true);
                
                if (value != null)
                {
                    reference_dark_intensity = new DarkIntensity(internal_dark_reference);
                }
                else
                {
                    reference_dark_intensity = null;
                }
    
                recalc_internal_oxid_reference  = true;
                recalc_internal_white_reference = true;
                
                ResetExternalReferences();
            }
        }
 
        /// <summary>
        /// Spectrum of a native white reference measurement in the 
        /// internal spectrometer.
        /// </summary>
        
        public Spectrum InternalWhite
        {
            get
            {
                if (recalc_internal_white)
                {
                    // empty for now
                    recalc_internal_white = false;
                }

                return internal_white; 
            }

            set
            {
                // The white is kept twice as separate clones: as itself and as the sample
                // background. The sample oxide is flagged so its getter attaches this white.
                internal_white = value?.Clone();
                
                sample_background = value?.Clone();

                ConfigureLimitBandwidth(internal_white, true);
                
                recalc_internal_oxid  = true;
                
                ResetExternalReferences();

            }
        }
        
        /// <summary>
        /// Spectrum of a native white reference measurement in the
        /// reference spectrometer.
        /// </summary>
        
        public Spectrum InternalWhiteReference
        {
            get
            {
                if (recalc_internal_white_reference)
                {
                    // empty for now
                    recalc_internal_white_reference = false;
                }

                return internal_white_reference; 
            }

            set 
            {
                // Reference-side counterpart: it also becomes the reference background, and the
                // reference oxide is flagged.
                internal_white_reference  = value?.Clone();
                
                reference_background = value?.Clone();

                ConfigureLimitBandwidth(internal_white_reference, true);
                
                recalc_internal_oxid_reference = true;
                
                ResetExternalReferences();

            }
        }
        
        /// <summary>
        /// Spectrum of a volume oxide reference spectrum measurement in the
        /// internal spectrometer.
        /// </summary>
        
        public Spectrum InternalOxid
        {
            get
            {
                // Lazy step on the first read after a change: writes a new DarkIntensity from the
                // sample dark and a clone of the internal white into the oxide, each only if
                // present. The flag is cleared either way.
                if (recalc_internal_oxid && internal_oxid != null)
                {
                    if (sample_dark_intensity != null)
                    {
                        internal_oxid.DarkIntensity = new DarkIntensity(sample_dark_intensity);
                    }
                    
                    if (internal_white != null)
                    {
                        internal_oxid.Reference = internal_white.Clone();
                    }

                    recalc_internal_oxid = false;
                
                }
            
                return internal_oxid;
            }

            set
            {
                internal_oxid = value?.Clone();

                recalc_internal_oxid = true;

                ConfigureLimitBandwidth(internal_oxid, true);

                ResetExternalReferences();

            }
        }
        
        /// <summary>
        /// Spectrum of a volume oxide reference spectrum measurement in the
        /// reference spectrometer.
        /// </summary>
        
        public Spectrum InternalOxidReference
        {
            get
            {
                // Same lazy step for the reference spectrometer, using reference_dark_intensity
                // and the internal white reference.
                if (recalc_internal_oxid_reference && internal_oxid_reference != null)
                {
                    if (reference_dark_intensity != null)
                    {
                        internal_oxid_reference.DarkIntensity = new DarkIntensity(reference_dark_intensity);
                    }
                    
                    if (internal_white_reference != null)
                    {
                        internal_oxid_reference.Reference = internal_white_reference.Clone();
                    }

                    recalc_internal_oxid_reference = false;
                
                }
            
                return internal_oxid_reference;
            }

            set
            {
                internal_oxid_reference = value?.Clone();

                recalc_internal_oxid_reference = true;

                ConfigureLimitBandwidth(internal_oxid_reference, true);

                ResetExternalReferences();

            }
        }
        
        /// <summary>
        /// Spectrum of an external background reference measurement.
        /// </summary>
        
        public Spectrum ExternalBlackReference
        {
            // The external properties only forward to the matching base reference properties.
            get
            {
                return BlackReference;
            }

            set
            {
                BlackReference = value;
            }
        }

        /// <summary>
        /// Spectrum of a external white reference measurement.
        /// </summary>

        public Spectrum ExternalWhiteReference
        {
            get
            {
                return WhiteReference;
            }

            set
            {
                WhiteReference = value;
            }
        }

        /// <summary>
        /// Spectrum of a sample insert white reference measurement.
        /// </summary>
        
        public Spectrum ExternalSampleInsertWhiteReference
        {
            get
            {
                return SampleInsertWhiteReference;
            }

            set
            {
                SampleInsertWhiteReference = value;
            }
        }
        
        /// <summary>
        /// Spectrum of a transflactence white reference measurement.
        /// </summary>
        
        public Spectrum ExternalTransflectanceWhiteReference
        {
            get
            {
                return TransflectanceInsertReference;
            }

            set
            {
                TransflectanceInsertReference = value;
            }
        }
      
        #endregion properties
    }
}
