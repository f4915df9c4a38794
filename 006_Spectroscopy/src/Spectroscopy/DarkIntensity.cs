/*
 * Summarises a dark reading as one intensity level, its sigma and a timestamp, built from explicit
 * values, from a spectrum, or by copying another instance. The data contract writes those three
 * values in that order, and unknown members read in are kept in ExtensionData so they can be
 * written back out.
 */
using System;
using System.Runtime.Serialization;

using static Obrinex.Spectroscopy.CorrectionMask;

namespace Obrinex.Spectroscopy
{
    [Serializable]
    [DataContract(Name = "DarkIntensity", Namespace = "http://www.obrinex.com/spectroscopy")]
    public class DarkIntensity : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public double Intensity { get; private set; }

        [DataMember(Order = 2)]
        public double Sigma { get; private set; }

        [DataMember(Order = 3)]
        public DateTime Timestamp { get; private set; }

        internal string _CachedTimestamp;


        [NonSerialized]
        private ExtensionDataObject    extension_data;

        public ExtensionDataObject ExtensionData
        {
            get { return this.extension_data; }
            set { this.extension_data = value; }
        }

        private DarkIntensity() {}

        public DarkIntensity(double intensity, double sigma)
        {
            Intensity = intensity;
            Sigma = sigma;
            // Uses the local clock at construction, whereas the spectrum constructor takes the
            // spectrum's own timestamp.
            Timestamp = DateTime.Now;
        }

        public DarkIntensity(Spectrum spectrum)
        {
            spectrum = spectrum.Clone();
            // Only the wavelength-limit correction is applied, so the mean and sigma come from the
            // raw intensity after that limit alone.
            spectrum.ApplyCorrectionsToRawData(CorrectionMask.WavelengthLimits);

            Intensity = spectrum.RawIntensity.YMean();
            Sigma = spectrum.RawIntensity.YSigma();
            Timestamp = spectrum.Timestamp;
        }

        public DarkIntensity(DarkIntensity di)
        {
            // ExtensionData is not copied.
            Intensity = di.Intensity;
            Sigma = di.Sigma;
            Timestamp = di.Timestamp;
        }

        public void SetIntensity(double val) { Intensity = val; }
        public void SetSigma(double val) { Sigma = val; }
        public void SetTimestamp(DateTime val) { Timestamp = val; }
    }
}
