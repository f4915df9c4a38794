/*
 * Extends the standard white reference result for sample insert checks with a maximum intensity
 * and its threshold. Correlation, mean intensity and the internal white spectrum go to
 * StandardWhiteReferenceCheckResult. That class in turn hands success, spectrum, exception and
 * reference system to ReferenceCheckResult, so one constructor call fills three levels.
 */
using System.Runtime.Serialization;
using System;
using Obrinex.Spectroscopy.Processing;

namespace Obrinex.Spectroscopy.ReferenceChecks
{
    [Serializable]
    [DataContract]
    public class SampleInsertWhiteReferenceCheckResult : StandardWhiteReferenceCheckResult {
        /// <summary>
        /// The first ten arguments match the standard white constructor's order and are forwarded
        /// unchanged; only the last two parameters are new here.
        /// </summary>
        internal SampleInsertWhiteReferenceCheckResult (bool success,
                                                        Spectrum spectrum,
                                                        Exception exception,
                                                        InstrumentReferenceSystem intrument_reference_system,
                                                        Spectrum internal_white_spectrum,
                                                        DataSet correlation_dataset,
                                                        double correlation,
                                                        double correlation_threshold,
                                                        double intensity_mean,
                                                        double intensity_mean_threshold,
                                                        double intensity_max,
                                                        double intensity_max_threshold)
                : base (success,
                        spectrum,
                        exception,
                        intrument_reference_system,
                        internal_white_spectrum,
                        correlation_dataset,
                        correlation,
                        correlation_threshold,
                        intensity_mean,
                        intensity_mean_threshold)
        {
            IntensityMax = intensity_max;
            IntensityMaxThreshold = intensity_max_threshold;
        }

        /// <summary>
        /// Marked as a data member like the inherited values, so both maximum fields are written
        /// alongside mean and correlation when serialized.
        /// </summary>
        [DataMember]
        public double IntensityMax { get; private set; }

        [DataMember]
        public double IntensityMaxThreshold { get; private set; }
    }
}
