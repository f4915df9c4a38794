/*
 * Turns raw spectra from a reference-block instrument into processed spectra, using one dark
 * measurement, a fixed two-glass cell oxide, black and white, and optional insert references. Each
 * reference setter stores a clone and clears derived state. The Update overrides rebuild the
 * corrected processing copies, and UpdateOxidOfReference derives one wavelength correction that
 * serves both the reference side and the sample side. Process clones the sample, applies
 * corrections, subtracts the dark, limits intensities and hands the rest to the base class.
 */
using Obrinex.Common;
using Obrinex.Common.Information;
using Obrinex.Spectroscopy.Processing.Deserialization;
using Obrinex.Spectroscopy.Processing.Serialization;
using MathNet.Numerics.LinearAlgebra.Double;

namespace Obrinex.Spectroscopy.Processing
{
    /// <summary>
    /// Processes spectra acquired with the reference block option.
    /// </summary>

    public class ReferenceBlockProcessor : SpectrumProcessor
    {
        #region private members

        /// <summary>
        /// Clone of the two-glass cell oxide measurement. The FixTwoGlassOxideReference getter
        /// attaches the dark intensity and white reference to it lazily.
        /// </summary>
        private Spectrum fix_two_glass_oxide;
        /// <summary>
        /// Single dark measurement. Its setter builds one DarkIntensity that both the reference
        /// side and the sample side use.
        /// </summary>
        private Spectrum dark_reference;

        /// <summary>
        /// Starts true and is set again by the dark and oxide setters. The next read of
        /// FixTwoGlassOxideReference then reattaches the current dark and white.
        /// </summary>
        bool recalc_fix_two_glass_oxide = true;

        #endregion private members
        
        #region constructors

        /// <summary>
        /// Construct an instance.
        /// </summary>
        
        public ReferenceBlockProcessor(string creator) : base(creator)
        {
            // Bandwidth limiting is forced off for raw and processed spectra, and the default
            // system function correction is not used here.
            InstrumentReferenceSystem           = Processing.InstrumentReferenceSystem.ReferenceBlock;
            RawSpectrumLimitBandwidthMode       = LimitBandwidthMode.ForcedSwitchOff;
            ProcessedSpectrumLimitBandwidthMode = LimitBandwidthMode.ForcedSwitchOff;

            use_default_system_function         = false;
        }
        
        #endregion constructors

        #region methods

        /// <summary>
        /// Minimum threshold used to limit intensities.
        /// </summary>
        
        protected override double IntensityLimit
        {
            // Minimum threshold for limiting intensities. The reference wheel processor uses 0.001
            // instead.
            get { return 0.0001; }
        }

        /// <summary>
        /// Process a given spectrum with the available references.
        /// </summary>
        
        public override Spectrum Process(Spectrum sample_spectrum)
        {
            // Works on a clone, so the caller's spectrum keeps its raw data. The original is still
            // passed to CreateProcessedSampleSpectrum.
            var ss = sample_spectrum.Clone();
            SetSampleRawspectrumData(ss);
            
            // Snapshot taken after the sample raw-spectrum data is set but before any correction
            // is applied. ProcessingResult reads it as the corrected sample spectrum.
            LastCorrectedSampleSpectrum = ss.Clone();

            // The AND with the complement clears only the ExternalWhiteReference flag, so every
            // other enabled correction runs. All references in this class use the same mask.
            ss.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);

            // Dark-subtracted intensities: a raw value of 1200 with a processing dark of 200 gives
            // 1000.
            var differential_raw     = ss.RawIntensity - ProcessingDark;
            var background_intensity = new DataSet(ProcessingBackground);
            
            LimitingIntensities(differential_raw);

            var spectrum  = CreateProcessedSampleSpectrum(
                ss, sample_spectrum, differential_raw, background_intensity);

            // Transformation runs only for a type other than None, but bandwidth configuration
            // always follows.
            if (TransformationType != Transformations.TransformationTypes.None)
            {
                TransformSpectrum(spectrum);
            }

            ConfigureLimitBandwidth(spectrum, false);
            
            return spectrum;
        }
        
        /// <summary>
        /// Rebuilds processing_black from the black reference with reference-side raw data and the
        /// masked corrections, or clears it when no black reference is set. The white and
        /// sample-insert updates follow the same pattern.
        /// </summary>
        protected override void UpdateBlackReference()
        {
            if (black_reference != null)
            {
                var sp = black_reference.Clone();
                SetReferenceRawspectrumData(sp);

                sp.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);
                
                processing_black = sp;
            }
            else
            {
                processing_black = null;
            }
        }
        
        protected override void UpdateSampleInsertWhiteReference()
        {
            if (sample_insert_white_reference != null)
            {
                var sp = sample_insert_white_reference.Clone();
                SetReferenceRawspectrumData(sp);

                sp.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);
                
                processing_sample_insert_white = sp;
            }
            else
            {
                processing_sample_insert_white = null;
            }
        }

        /// <summary>
        /// Unlike the other references, the transflectance insert is prepared with sample-side
        /// raw-spectrum data.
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

                sp.ApplyCorrectionsToRawData(CorrectionMask & ~CorrectionMask.ExternalWhiteReference);

                processing_white = sp;
            }
            else
            {
                processing_white = null;
            }
        }
        
        protected override void UpdateOxidOfReference()
        { 
            // Runs only when the oxide, black and white are all set. Otherwise the earlier
            // corrected oxides and wavelength corrections stay in place.
            if (fix_two_glass_oxide != null && black_reference != null && white_reference != null)
            {
                var t = fix_two_glass_oxide.Clone();
                
                t.Reference = white_reference.Clone();
                // Black is subtracted both from the attached white and from the oxide's own raw
                // intensities, so both share the same baseline.
                t.Reference.RawIntensity -= black_reference.RawIntensity;
                t.RawIntensity           -= black_reference.RawIntensity;

                // With black already removed, the dark level becomes double.Epsilon and the
                // existing sigma is kept. The wavelength limits come from the stored oxide.
                t.DarkIntensity    = new DarkIntensity(double.Epsilon, t.DarkIntensity.Sigma);
                t.WavelengthLimits = fix_two_glass_oxide.WavelengthLimits;

                var wavelength_correction = CalculateWavelengthCorrection(t, true);
                t.WavelengthCorrection    = wavelength_correction;
                
                // The correction is wrapped in a separate WavelengthCorrection instance for each
                // side, and one corrected oxide object is shared by both sides.
                wavelength_correction_of_references = new WavelengthCorrection(wavelength_correction);
                wavelength_correction_of_sample     = new WavelengthCorrection(wavelength_correction);

                corrected_oxide_of_reference = t;
                corrected_oxide_of_sample    = t;
            }
        }

        protected override void UpdateOxidOfSample()
        {
            // There is only one oxide measurement, so the sample side reuses the reference-side
            // computation.
            UpdateOxidOfReference();
        }
        
        #endregion methods
        
        #region properties

        /// <summary>
        /// Spectrum of the internal dark reference measurement for sample
        /// and reference spectra.
        /// </summary>

        public Spectrum DarkReference
        {
            get 
            {
                return dark_reference; 
            }

            set
            {
                dark_reference = value?.Clone();

                ConfigureLimitBandwidth(dark_reference, true);
                
                if (value != null)
                {
                    // Both sides share one DarkIntensity object built from the dark, and a null
                    // value clears both.
                    reference_dark_intensity   = new DarkIntensity(dark_reference);
                    sample_dark_intensity      = reference_dark_intensity;
                }
                else
                {
                    reference_dark_intensity   = null;
                    sample_dark_intensity      = null;
                }
                
                recalc_fix_two_glass_oxide = true;

                ResetExternalReferences();

            }
        }
        
        /// <summary>
        /// Spectrum of a volume oxide reference spectrum measurement with a
        /// fix two glass cell.
        /// </summary>

        public Spectrum FixTwoGlassOxideReference
        {
            get
            {
                // Lazy step on the first read after a change: the oxide receives the reference
                // dark intensity and a clone of the white, each only if it is present. The flag is
                // cleared either way.
                if (recalc_fix_two_glass_oxide && fix_two_glass_oxide != null)
                { 
                    if (reference_dark_intensity != null)
                    {
                        fix_two_glass_oxide.DarkIntensity = new DarkIntensity(reference_dark_intensity);
                    }
                    
                    if (white_reference != null)
                    {
                        fix_two_glass_oxide.Reference = white_reference.Clone();
                    }
                    
                    recalc_fix_two_glass_oxide = false;

                }
            
                return fix_two_glass_oxide;
            }

            set
            {
                fix_two_glass_oxide = value?.Clone();

                recalc_fix_two_glass_oxide = true;

                ConfigureLimitBandwidth(fix_two_glass_oxide, true);

                ResetExternalReferences();

            }
        }
        
        /// <summary>
        /// Spectrum of a background reference measurement.
        /// </summary>
        
        public Spectrum FixTwoGlassBlackReference
        {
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
        /// Spectrum of a background reference measurement with a fixed two
        /// glass cell.
        /// </summary>

        public Spectrum FixTwoGlassWhiteReference
        {
            get
            {
                return WhiteReference;
            }

            set
            {
                // The white also becomes the background for both sides, each held as its own
                // clone. ResetAll then clears the derived state.
                WhiteReference      = value?.Clone();

                reference_background  = value?.Clone();

                sample_background       = value?.Clone();

                ResetAll();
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
