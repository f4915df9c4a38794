/*
 * Result type for sample spinner white reference checks. It adds no members to
 * StandardWhiteReferenceCheckResult, so its properties and serialized members match the standard
 * result. Only the runtime type differs, which code can test with is or pattern matching.
 */
using System;
using System.Runtime.Serialization;
using Obrinex.Spectroscopy.Processing;

namespace Obrinex.Spectroscopy.ReferenceChecks
{
    [Serializable]
    [DataContract]
    public class SampleSpinnerWhiteReferenceCheckResult : StandardWhiteReferenceCheckResult
    {
        /// <summary>
        /// All ten arguments go to the standard white constructor in the same order. The body is
        /// empty because no extra state is kept.
        /// </summary>
        internal SampleSpinnerWhiteReferenceCheckResult (bool success,
                                                         Spectrum spectrum,
                                                         Exception exception,
                                                         InstrumentReferenceSystem intrument_reference_system,
                                                         Spectrum internal_white_spectrum,
                                                         DataSet correlation_dataset,
                                                         double correlation,
                                                         double correlation_threshold,
                                                         double intensity_mean,
                                                         double intensity_mean_threshold)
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
        }
    }
}
