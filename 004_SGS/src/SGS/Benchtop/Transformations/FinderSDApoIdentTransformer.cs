/*
 * Corrects the intensity of processed solid spectra from the flow-through cell probe using a
 * lookup curve. The curve comes from an embedded two-column CSV, loaded once into
 * TransformationFunction and read as straight-line segments. For each point, reflectance is
 * averaged over a window of up to nine points, the curve is evaluated at that average, and the
 * intensity divided by the curve value becomes the spectrum's new Reference. All other processed
 * spectra pass through unchanged.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Reflection;

using Obrinex.Unix;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.IO;

namespace Obrinex.SGS.Benchtop.Transformations
{
    public static class FinderSDApoIdentTransformer
        {
        static void LoadTransformationFunction()
        {
			// The curve is loaded once; later calls reuse the cached DataSet.
			if(TransformationFunction != null)
			{
				return;
			}
			
			// This sets the separator for every later PlainCSV user, not only this read.
			Obrinex.Spectroscopy.IO.PlainCSV.Separator = ',';
		
			Dictionary<int, List<string>> parsed_transformation_function_file = null;
			using(var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SGS.Benchtop.Transformations.transform_finder_sd_apo_ident.csv"))
			{
				parsed_transformation_function_file = PlainCSV.Read(stream);
			}
			var culture_info = new CultureInfo("en-US");
			
			var tmp_x_list = new List<double>();
			var tmp_y_list = new List<double>();
			foreach(var key in parsed_transformation_function_file.Keys)
			{
				// The row with key 1 is skipped. Columns 0 and 1 of every other row are parsed
				// with en-US number format as x and y.
				if(key != 1) {
					double tmp_x = Double.Parse(parsed_transformation_function_file[key][0], culture_info);
					tmp_x_list.Add(tmp_x);
					
					double tmp_y = Double.Parse(parsed_transformation_function_file[key][1], culture_info);
					tmp_y_list.Add(tmp_y);
				}
			}
			
			TransformationFunction = new DataSet(tmp_x_list, tmp_y_list);
        }
        
        /// <summary>
        /// Averages reflectance from index−range to index+range, clipped at both ends. Example:
        /// index 0 with range 4 averages points 0–4 (five values); an interior point averages nine.
        /// </summary>
        static double GetAverageReflectances(Spectrum spechtrum, int index, int range)
		{
			var average_list = new List<double>();
			
			for(int i = index-1; (i >= 0) && i >= index-range; i--) {
				average_list.Add(spechtrum.Reflectance.Y[i]);
			}
			
			for(int i = index+1; i < spechtrum.Reflectance.Count && i <= index+range; i++) {
				average_list.Add(spechtrum.Reflectance.Y[i]);
			}
		
			average_list.Add(spechtrum.Reflectance.Y[index]);
			
			double sum = 0;
			foreach(var val in average_list)
			{
				 sum += val;
			}
			
			return sum / average_list.Count;
        }
        
        static double GetApoCorrectionFactor(double finder_reflection)
        {
			// get correct polynomial fit
			int index = 0;
			// Finds the first curve x that is at least the input, clamped to the last point. Index
			// 0 is raised to 1 so the first segment is used below the curve's range.
			foreach(var x in TransformationFunction.X)
			{
				if(finder_reflection <= x) {
					break;
				} else {
					if(index < (TransformationFunction.X.Count-1))
					{
						index++;
					}
				}
			}
			
			if(index == 0) {
				index = 1;
			}
			
			var x2 = TransformationFunction.X[index];
			var x1 = TransformationFunction.X[index-1];
			
			var y2 = TransformationFunction.Y[index];
			var y1 = TransformationFunction.Y[index-1];
			
			var m = (y2 - y1) / (x2 - x1);
			var n = y2 - m*x2;
			
			// Interpolated y divided by the input. With points (0.2, 0.3) and (0.4, 0.5) and input
			// 0.3: m = 1, n = 0.1, y = 0.4, factor ≈ 1.333.
			return (m * finder_reflection + n) / finder_reflection;
        }

		public static void ApplyTransformation(Spectrum spectrum)
		{
			if(spectrum.SpectrumType != SpectrumType.ProcessedFluidSpecimen && spectrum.SpectrumType != SpectrumType.ProcessedSolidSpecimen)
			{
				throw new ArgumentException(Catalog.GetString("Spectrum must be a processed spectrum"));
			}
			
			if(spectrum.ProbeType != ProbeType.FixTwoGlassProbe && spectrum.ProbeType != ProbeType.FlowThroughCellProbe)
			{
				throw new ArgumentException(Catalog.GetString("Spectrum must be a Finder SD spectrum"));
			}
			
			// only correct the FinderSD spectra
            // skip already corrected spectra
			if(spectrum.ProbeType == ProbeType.FixTwoGlassProbe || spectrum.SpectrumType == SpectrumType.ProcessedFluidSpecimen)
			{
				return;
			}
			
			// load transformation function (uses lazy evaluation and only loads csv once)
			LoadTransformationFunction();
			
			var spectrum_intensity = new DataSet(spectrum.Reflectance.X, 0d);

			// for all data points in spectrum
			for(int i = 0; i < spectrum.Reflectance.X.Count; i++) {
				// get current average reflectance value
				var finder_reflection = GetAverageReflectances(spectrum, i, 4);
							
				// get apo correction factor
				var apo_correction_factor = GetApoCorrectionFactor(finder_reflection);

				// original intensity value
				var ident_intensity_val = spectrum.Intensity.Y[i];

				// corrected intensity value
				var finder_sd_intensity = ident_intensity_val / finder_reflection / apo_correction_factor;

				// overwrite spectrum data
				spectrum_intensity.Y[i] = finder_sd_intensity;
			}
			// The existing Reference must be non-null because its wavelength limits are reused for
			// the new one.
			spectrum.Reference = new Spectrum(spectrum_intensity, spectrum.Reference.WavelengthLimits);
		}
		
		static DataSet TransformationFunction { get; set; }
    }

}
