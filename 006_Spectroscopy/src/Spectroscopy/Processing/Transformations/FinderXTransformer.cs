/*
 * Maps solid-specimen spectra from standard or line-scan Finder X probes with a fixed linear
 * transformation, changing the spectrum in place. The matrix and vector come from two embedded CSV
 * resources and are loaded once into static fields. Insert-probe and fluid spectra return
 * unchanged, and other spectra are rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Obrinex.Spectroscopy.IO;
using Obrinex.Spectroscopy.Math;
using Obrinex.Unix;

namespace Obrinex.Spectroscopy.Processing.Transformations
{
    /// <summary>
    /// The FinderSD transformer for FinderX spectra.
    /// </summary>
    public static class FinderXFinderSDTransformer
    {
        private static void LoadLinearTransformation()
        {
            // Double-checked load under the lock, so concurrent first callers build the
            // transformation only once.
            lock(_lock)
            {            
                if(loaded)
                    return;

                if(linear_transformation_function != null)
                    return;

                PlainCSV.Separator = ',';

                Dictionary<int, List<string>> matrix_file;
                Dictionary<int, List<string>> vector_file;

                using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Spectroscopy.Processing.Transformations.FinderX.transform_finder_x_finder_sd_matrix.csv"))
                    matrix_file = PlainCSV.Read(stream);

                using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Spectroscopy.Processing.Transformations.FinderX.transform_finder_x_finder_sd_vector.csv"))
                    vector_file = PlainCSV.Read(stream);

                // The matrix file is read as a diagonal array and the vector file as a plain
                // array; both feed one LinearTransformation.
                double[][] matrix = LinearTransformation.ReadDiagonalArrayFromCsv(matrix_file);
                linear_transformation_function = new LinearTransformation(LinearTransformation.ReadArrayFromCsv(vector_file), matrix, null);

                // Set last, so an unlocked reader that sees loaded as true also finds the function
                // assigned.
                loaded = true;
            }
        }

        private static LinearTransformation? linear_transformation_function = null; 
        private static volatile bool loaded = false;
        private static object _lock = new();

        /// <summary>
        /// Applies the Finder SD transformation to a Finder X spectrum.
        /// </summary>
        /// <param name="spectrum">Finder X spectrum to be corrected.</param>
        public static void ApplyTransformation(Spectrum spectrum)
        {
            if(spectrum.SpectrumType != SpectrumType.ProcessedFluidSpecimen &&
                spectrum.SpectrumType != SpectrumType.ProcessedSolidSpecimen)
            {
                throw new ArgumentException(Catalog.GetString("Spectrum must be a processed spectrum"));
            }

            if(spectrum.ProbeType != ProbeType.FinderXStandard &&
                spectrum.ProbeType != ProbeType.FinderXInsert &&
                spectrum.ProbeType != ProbeType.FinderXLineScan)
            {
                throw new ArgumentException(Catalog.GetString("Spectrum must be a Finder SD spectrum"));
            }

            // Insert probes and fluid specimens are left as they are.
            if(spectrum.ProbeType == ProbeType.FinderXInsert)
                return;

            if(spectrum.SpectrumType == SpectrumType.ProcessedFluidSpecimen)
                return;

            // The volatile flag lets later calls skip the lock; only first callers enter
            // LoadLinearTransformation.
            if(loaded)
                linear_transformation_function!.Transform(spectrum, true, false);
            else
            {
                LoadLinearTransformation();
                linear_transformation_function!.Transform(spectrum, true, false);
            }
        }
    }
}
