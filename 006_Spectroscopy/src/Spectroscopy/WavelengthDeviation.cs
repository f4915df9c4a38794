/*
 * Measures how far a spectrum's absorbance peaks sit from NIST reference wavelengths and returns
 * those offsets as a non-continuous data set. The spectrum's resolution picks either the 15 nm or
 * the 10 nm reference set.
 */
using System;
using Obrinex.Unix;

namespace Obrinex.Spectroscopy
{
    public static class WavelengthDeviation
    {
        private static readonly double EPSILON = 1e-20;

        public static DataSet CalculateNistDeviation (Spectrum spectrum, bool inRawNist = false)
        {
            // Without absorbance there are no peaks to compare, so null is returned instead of a
            // data set.
            if (!spectrum.HasAbsorbance) {
                return null;
            }

            spectrum = spectrum.Clone ();

            if (inRawNist) {
                spectrum.WavelengthCorrection = null;
            }

            spectrum.ApplyCorrectionsToRawData (CorrectionMask.All);

            WavelengthCorrection wlCorrection;

            // EPSILON is so small that only a resolution of exactly 15.0 selects NIST15nm. Any
            // other value uses NIST10nm with the optimized per-peak search.
            if (System.Math.Abs (spectrum.SpectralResolution - 15.0) < EPSILON) {
                wlCorrection = WavelengthCorrection.CreateFromExtremumDeviation (
                    spectrum, WavelengthCorrection.ReferenceType.NIST15nm);
            } else {
                wlCorrection = WavelengthCorrection.CreateFromExtremumDeviation (
                    spectrum, WavelengthCorrection.ReferenceType.NIST10nm, true);
            }

            return new DataSet (wlCorrection.Wavelengths, wlCorrection.Corrections) {
                       IsContinuous = false
            };
        }
    }
}
