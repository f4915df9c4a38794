using System;

namespace Obrinex.Spectroscopy.Processing
{
    /// <summary>
    /// Represent the result of a whole processing run, including the intermediate
    /// data as well as the final results.
    /// </summary>
    public class ProcessingResult
    {
        #region constructors

        /// <summary>
        /// Construct an instance.
        /// </summary>
        
        internal ProcessingResult(SpectrumProcessor spectrum_processor, 
                                  Spectrum          processed_spectrum,
                                  TimeSpan          duration)
        {
            // Captures the processor's state at the moment of construction. The bool and enum
            // settings are copied values, so later changes to the processor do not reach this
            // result.
            ProcessedSampleSpectrum      = processed_spectrum;
            // Process sets this to a clone of the sample taken after its raw data settings were
            // applied but before any corrections, so it differs from ProcessedSampleSpectrum.
            CorrectedSampleSpectrum      = spectrum_processor.LastCorrectedSampleSpectrum;
            // Stores what the processor's Clone returns rather than the processor itself.
            ProcessedReferences          = spectrum_processor.Clone();
            ReferenceWheelVersion        = spectrum_processor.ReferenceWheelVersion;
            HasWavelengthCorrection      = spectrum_processor.WithWavelengthCorrection;
            HasForcedMasterOxidSpectrum  = spectrum_processor.HasForcedMasterOxidReference;
            TransformationType           = spectrum_processor.TransformationType;
            ExternalBackgroundType       = spectrum_processor.ExternalBackgroundType;
            RawSpectrumLimitBandwidthMode         = spectrum_processor.RawSpectrumLimitBandwidthMode;
            ProcessedSpectrumLimitBandwidthMode   = spectrum_processor.ProcessedSpectrumLimitBandwidthMode;
            InstrumentReferenceSystem    = spectrum_processor.InstrumentReferenceSystem;
            ProcessingDuration           = duration;
            ExternalWhiteReferenceType   = spectrum_processor.ExternalWhiteReferenceType;
            // Local time read when the result is built, which is after processing has finished.
            // The duration is measured by the caller and passed in.
            ProcessingTimestamp          = DateTime.Now;
        }

        #endregion constructors

        #region properties

        /// <summary>
        /// Current set of spectra including the raw spectrum, the background
        /// spectrum, the normalized spectrum, the modulus spectrum and the
        /// processed spectrum.
        /// </summary>

        public Spectrum ProcessedSampleSpectrum { get; private set; }

        /// <summary>
        /// Corrected sample spectrum before calculation according to the
        /// reference measurements.
        /// </summary>
        
        public Spectrum CorrectedSampleSpectrum { get; private set; }

        /// <summary>
        /// The timestamp of the processing operation.
        /// </summary>
        
        public DateTime ProcessingTimestamp { get; private set; }

        /// <summary>
        /// The duration of the processing operation.
        /// </summary>

        public TimeSpan ProcessingDuration  { get; private set; }
        
        /// <summary>
        /// Intermediate data and references used for processing.
        /// </summary>
        
        public ProcessingReferences ProcessedReferences { get; private set; }

        /// <summary>
        /// Version of the reference wheel.
        /// </summary>
        
        public ReferenceWheelVersion ReferenceWheelVersion { get; private set; }

        /// <summary>
        /// Indicate whether the wavelength correction has been enabled.
        /// </summary>
         
        public bool HasWavelengthCorrection { get; private set; }  

        /// <summary>
        /// Indicates whether a forced master oxid spectrum is used.
        /// </summary>
        
        public bool HasForcedMasterOxidSpectrum { get; private set; }
        
        /// <summary>
        /// Spectrum transformation type.
        /// </summary>
        
        public Transformations.TransformationTypes TransformationType { get; private set; }
                
        /// <summary>
        /// The type of background normalization.
        /// </summary>

        public ExternalBackgroundType ExternalBackgroundType { get; private set; }
        
        /// <summary>
        /// Ways of limiting the bandwidth for raw spectra.
        /// </summary>
        
        public LimitBandwidthMode RawSpectrumLimitBandwidthMode { get; private set; }

        /// <summary>
        /// Ways of limiting the bandwidth for processed spectra.
        /// </summary>
        
        public LimitBandwidthMode ProcessedSpectrumLimitBandwidthMode { get; private set; }

        /// <summary>
        /// External white reference type the processor had when this result was built.
        /// </summary>
        public ExternalWhiteReferenceType ExternalWhiteReferenceType { get; private set; }

        /// <summary>
        /// Instrument reference system used for measurement.
        /// </summary>
        
        public InstrumentReferenceSystem InstrumentReferenceSystem { get; private set; }

        #endregion properties
        
        #region operator

        /// <summary>
        /// Lets a result be used where a Spectrum is expected. Only the processed sample spectrum
        /// is handed over.
        /// </summary>
        public static implicit operator Spectrum(ProcessingResult processing_set) 
        {
            // A null result throws NullReferenceException here instead of converting to null.
            return processing_set.ProcessedSampleSpectrum;
        }
        
        #endregion operator
    }
}
