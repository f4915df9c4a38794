/*
 * Holds the outcome of a standard white reference check: correlation against an internal white
 * spectrum with its threshold, mean intensity with its threshold, and the correlation data behind
 * them. The sample insert and sample spinner results derive from it.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Obrinex.Spectroscopy.Processing;


namespace Obrinex.Spectroscopy.ReferenceChecks
{
    [Serializable]
    [DataContract]
    public class StandardWhiteReferenceCheckResult : ReferenceCheckResult
    {
        /// <summary>
        /// CorrelationDataSet and InternalWhiteSpectrum have no DataMember attribute. Only the four
        /// doubles and the base data members survive data contract serialization.
        /// </summary>
        [XmlIgnore]
        public DataSet CorrelationDataSet { get; private set; }

        [DataMember]
        public double Correlation { get; private set; }

        [DataMember]
        public double CorrelationThreshold { get; private set; }

        [DataMember]
        public double IntensityMean { get; private set; }

        [DataMember]
        public double IntensityMeanThreshold { get; private set; }

        [XmlIgnore]
        public Spectrum InternalWhiteSpectrum { get; private set; }

        /// <summary>
        /// The base gets exception and reference system swapped relative to this parameter list.
        /// The other values are stored as given, with no null or range checks.
        /// </summary>
        internal StandardWhiteReferenceCheckResult (bool success, Spectrum spectrum, Exception exception, InstrumentReferenceSystem intrument_reference_system,
                                                    Spectrum internal_white_spectrum, DataSet correlation_dataset, double correlation, double correlation_threshold,
                                                    double intensity_mean, double intensity_mean_threshold) :
            base (success, spectrum, intrument_reference_system, exception)
        {
            CorrelationThreshold = correlation_threshold;
            Correlation = correlation;
            IntensityMean = intensity_mean;
            IntensityMeanThreshold = intensity_mean_threshold;
            this.InternalWhiteSpectrum = internal_white_spectrum;
            CorrelationDataSet = correlation_dataset;
        }
    }
}
