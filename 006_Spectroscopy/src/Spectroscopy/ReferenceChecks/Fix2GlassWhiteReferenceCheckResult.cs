/*
 * Holds the outcome of a Fix2 glass white reference check, shaped like the black check result: the
 * base fields plus a mean intensity and its threshold, both serialized as data members.
 */
using System;
using System.Runtime.Serialization;

using Obrinex.Spectroscopy.Processing;

namespace Obrinex.Spectroscopy.ReferenceChecks
{
    [Serializable]
    [DataContract]
    public class Fix2GlassWhiteReferenceCheckResult : ReferenceCheckResult
    {
        /// <summary>
        /// This constructor is internal, so instances come from within the assembly, and the values
        /// are stored without checks.
        /// </summary>
        internal Fix2GlassWhiteReferenceCheckResult (
            bool success,
            Spectrum spectrum,
            Exception exception,
            InstrumentReferenceSystem intrument_reference_system,
            double intensity_mean,
            double intensity_mean_threshold)
            : base (success, spectrum, intrument_reference_system, exception)
        {
            IntensityMean = intensity_mean;
            IntensityMeanThreshold = intensity_mean_threshold;
        }

        [DataMember]
        public double IntensityMean { get; private set; }

        [DataMember]
        public double IntensityMeanThreshold { get; private set; }
    }
}
