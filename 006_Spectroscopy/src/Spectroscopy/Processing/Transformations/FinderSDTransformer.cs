/*
 * Builds a corrected reference for solid-specimen spectra from a standard Finder SD probe, while
 * insert-probe and fluid spectra pass through unchanged and other spectra are rejected. On first
 * use a piecewise-linear curve is loaded from an embedded CSV into a static field. For each
 * wavelength, the reflectance is averaged over a window of neighbours, the curve gives a factor
 * for that average, and the intensity divided by both becomes the new reference value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Obrinex.Spectroscopy.IO;
using Obrinex.Unix;

namespace Obrinex.Spectroscopy.Processing.Transformations
{
    /// <summary>
    /// The Finder SD Apo identity transformer for Finder SD spectra.
    /// </summary>
    public static class FinderSDApoIdentTransformer
    {
        /// <summary>
        /// Lazy, unlocked load: the null check on the static function makes repeat calls return at
        /// once.
        /// </summary>
        private static void LoadTransformationFunction()
        {
            if(TransformationFunction != null)
                return;

            // Sets the shared parser's separator for every later PlainCSV user, not just this
            // read.
            PlainCSV.Separator = ',';

            Dictionary<int, List<string>> transform_file;

            using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Spectroscopy.Transformations.FinderSD.transform_finder_sd_apo_ident.csv"))
            {
                transform_file = PlainCSV.Read(stream);

                System.Globalization.CultureInfo c_info = new("en-US");

                List<double> func_x = new();
                List<double> func_y = new();

                // Entry 1 is skipped; every other entry must hold two numbers in en-US format (x,
                // then y), or Parse throws.
                foreach(int line in transform_file.Keys)
                {
                    if(line != 1)
                    {
                        double x = double.Parse(transform_file[line][0], c_info);
                        func_x.Add(x);

                        double y = double.Parse(transform_file[line][1], c_info);
                        func_y.Add(y);
                    }
                }

                TransformationFunction = new DataSet(func_x, func_y);
            }
        }

        private static DataSet? TransformationFunction { get; set; }

        /// <summary>
        /// Averages the point at index with up to range neighbours on each side, clipped to the
        /// array ends. With range 4, index 0 averages points 0..4 (5 values) and an interior index
        /// averages 9.
        /// </summary>
        private static double GetAverageReflectances(Spectrum spechtrum, int index, int range)
        {
            List<double> reflectance_values = new();

            for(int i = (index - 1); (i >= 0) && (i >= (index - range)); i--)
                reflectance_values.Add(spechtrum.Reflectance.Y[i]);

            for(int i = (index + 1); (i < spechtrum.Reflectance.Count) && (i <= (index + range)); i++)
                reflectance_values.Add(spechtrum.Reflectance.Y[i]);

            reflectance_values.Add(spechtrum.Reflectance.Y[index]);

            double avg_reflectance = 0;
            foreach(double ref_val in reflectance_values)
                avg_reflectance += ref_val;

            return avg_reflectance / reflectance_values.Count;
        }

        private static double GetApoCorrectionFactor(double finder_reflection)
        {
            // Finds the first curve point whose X is at or above the input; above the last X, idx
            // stops at Count-1, so the last segment is used.
            int idx = 0;
            foreach(double temp in TransformationFunction!.X)
            {
                if(finder_reflection <= temp)
                    break;
                else
                {
                    if(idx < TransformationFunction!.X.Count - 1)
                        idx++;
                }
            }

            // Inputs at or below the first X would give idx 0, so they use the first segment
            // instead.
            if(idx == 0)
                idx = 1;

            double x_up = TransformationFunction!.X[idx];
            double x_lo = TransformationFunction!.X[idx - 1];

            double y_up = TransformationFunction!.Y[idx];
            double y_lo = TransformationFunction!.Y[idx - 1];

            double m = (y_up - y_lo) / (x_up - x_lo);
            double n = y_up - m * x_up;

            // Returns the interpolated curve value divided by the input. With X=[0.1,0.2],
            // Y=[0.2,0.3] and input 0.15: m=1, n=0.1, curve value 0.25, factor 0.25/0.15≈1.667.
            return (m * finder_reflection + n) / finder_reflection;
        }

        /// <summary>
        /// Applies the Finder SD Apo identity transformation to a Finder SD spectrum.
        /// </summary>
        /// <param name="spectrum">Finder SD spectrum to be corrected.</param>
        public static void ApplyTransformation(Spectrum spectrum)
        {
            if(spectrum.SpectrumType != SpectrumType.ProcessedFluidSpecimen &&
                spectrum.SpectrumType != SpectrumType.ProcessedSolidSpecimen)
            {
                throw new ArgumentException(Catalog.GetString("Spectrum must be a processed spectrum"));
            }

            if(spectrum.ProbeType != ProbeType.FinderSDInsert &&
                spectrum.ProbeType != ProbeType.FinderSDStandard)
            {
                throw new ArgumentException(Catalog.GetString("Spectrum must be a Finder SD spectrum"));
            }

            // Insert probes and fluid specimens leave the spectrum untouched.
            if(spectrum.ProbeType == ProbeType.FinderSDInsert)
                return;

            if(spectrum.SpectrumType == SpectrumType.ProcessedFluidSpecimen)
                return;

            LoadTransformationFunction();

            DataSet corrected_reference = new(spectrum.Reflectance.X, 0);

            for(int idx = 0; idx < spectrum.Reflectance.X.Count; idx++)
            {
                double avg_reflectance = GetAverageReflectances(spectrum, idx, 4);
                double corr_factor_apo = GetApoCorrectionFactor(avg_reflectance);

                double intensity = spectrum.Intensity.Y[idx];

                // Since avg_reflectance × factor equals the curve value at avg_reflectance, this
                // is the intensity divided by that interpolated value.
                double corrected_intensity = intensity / avg_reflectance / corr_factor_apo;

                corrected_reference.Y[idx] = corrected_intensity;
            }

            // Replaces the reference while keeping the old reference's wavelength limits.
            spectrum.Reference = new Spectrum(corrected_reference, spectrum.Reference.WavelengthLimits);
        }        
    }
}
