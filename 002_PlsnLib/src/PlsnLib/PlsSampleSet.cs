using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

using Obrinex.Common.LogWriter;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.IO;

using Obrinex.Unix;

namespace Obrinex.PlsnLib
{
    /// <summary>
    /// Groups spectra into samples keyed by the part of the file name before the first separator,
    /// and attaches one set of property values to each sample.
    /// </summary>
    public class PlsSampleSet
    {
        public Dictionary<string, PlsSampleSet.SampleSet> SampleSets { get; set; }

        /// <summary>
        ///  This is a list of all property names in the same order as the respective
        ///  list of values
        /// </summary>
        public List<string> PropertyNames { get; private set; }

        /// <summary>
        //  This is a list of all property units in the same order as the respective
        //  list of values
        /// </summary>
        public List<string> PropertyUnits { get; private set; }

        public bool ContainsProperties { get; private set; }
        /// <summary>
        /// Example with "_": file "A12_3.csv" gives spectrum name "A12_3" and sample id "A12".
        /// </summary>
        public string[] IdSampleSeparator { get; private set; }
        public SampleRepresentativeType SampleRepresentative { get; private set; }

        /// <summary>
        /// This is a regular expression for spectrum files to include.
        /// </summary>
        public string FileNameRegex { get; private set; }

        /// <summary>
        /// Order matters here. Spectra are read first because AssignProperties throws for a
        /// property row whose sample has no spectrum, and the calibration flags need the spectra in
        /// place. Only files matching file_name_regex whose sample id appears in property_list are
        /// read.
        /// </summary>
        public PlsSampleSet(List<FileInfo> spectrum_files,
            PropertyList property_list,
            SampleRepresentativeType sample_representative,
            string file_name_regex)
        {
            SampleSets = new Dictionary<string, PlsSampleSet.SampleSet>();
            IdSampleSeparator = new string[] { "_" };
            SampleRepresentative = sample_representative;
            FileNameRegex = file_name_regex;

            ReadSpectra(spectrum_files, property_list);

            AssignProperties(property_list);
            AssignCalibrationSpectra();
            CheckMissingProperties();

            ContainsProperties = true;
        }

        /// <summary>
        /// SampleRepresentative keeps its default value here, and every file is read regardless of
        /// its name or the property list.
        /// </summary>
        public PlsSampleSet(List<FileInfo> spectrum_files,
            PropertyList property_list,
            string[] id_separator)
        {
            SampleSets = new Dictionary<string, PlsSampleSet.SampleSet>();
            IdSampleSeparator = id_separator;

            // No need to check for Spectrum and Properties keys.

            ReadSpectra(spectrum_files);
            // Throws for any property row without a matching spectrum.
            AssignProperties(property_list);
            AssignCalibrationSpectra();
            CheckMissingProperties();
        }


        /// <summary>
        /// Returns the minimum value of the given property.
        /// </summary>
        /// <param name="property_name">Property name to search for</param>
        /// <returns>Minimum value of the property</returns>
        public double GetPropertyMinimum(string property_name)
        {
            // With no samples this returns double.MaxValue; a sample lacking the property throws
            // KeyNotFoundException.
            double min = double.MaxValue;
            foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
            {
                if (kvp.Value.PlsProperties.Properties[property_name] < min)
                    min = kvp.Value.PlsProperties.Properties[property_name];
            }

            return min;
        }

        /// <summary>
        /// Returns the maximum value of the given property.
        /// </summary>
        /// <param name="property_name">Property name to search for</param>
        /// <returns>Maximum value of the property</returns>
        public double GetPropertyMaximum(string property_name)
        {
            // With no samples this returns double.MinValue.
            double max = double.MinValue;
            foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
            {
                if (kvp.Value.PlsProperties.Properties[property_name] > max)
                    max = kvp.Value.PlsProperties.Properties[property_name];
            }

            return max;
        }

        /// <summary>
        /// Returns the mean value of the given property
        /// </summary>
        /// <param name="property_name">Property to search for</param>
        /// <param name="on_sample_mean">If true averages over all mean spectra, otherwise over all spectra</param>
        /// <returns>Mean value of the property</returns>
        public double GetPropertyMean(string property_name, bool on_sample_mean)
        {
            // With on_sample_mean true, each sample counts once; with false, each sample counts
            // once per spectrum. Example: A = 2 with three spectra and B = 5 with one give 3.5 for
            // true and (2·3 + 5) / 4 = 2.75 for false. No samples gives 0 / 0 = NaN.
            double sum = 0;
            double c = 0;

            if (on_sample_mean)
            {
                foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
                {
                    sum += kvp.Value.PlsProperties.Properties[property_name];
                    c += 1;
                }
            }
            else
            {
                foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp_s in SampleSets)
                {
                    foreach (KeyValuePair<string, Spectrum> kvp_spec in kvp_s.Value.Spectra)
                    {
                        sum += kvp_s.Value.PlsProperties.Properties[property_name];
                        c += 1;
                    }
                }
            }
            return sum / c;
        }

        /// <summary>
        /// Returns the standard deviation of the given property
        /// </summary>
        /// <param name="property_name">Property to search for</param>
        /// <param name="on_sample_mean">If true, returns value averaged over all spectra. If false, returns value averaged over all spectra means</param>
        /// <returns>Standard deviation of property</returns>
        public double GetPropertySd(string property_name, bool on_sample_mean)
        {
            double sum = 0;
            double c = 0;
            // Uses the same weighting as GetPropertyMean and divides by c - 1. Example: values 2
            // and 4 give mean 3, squared sum 2 and a result of sqrt(2 / 1) ≈ 1.414. A single term
            // gives 0 / 0 = NaN.
            double mean = GetPropertyMean(property_name, on_sample_mean);

            if (on_sample_mean)
            {
                foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
                {
                    sum += Math.Pow((kvp.Value.PlsProperties.Properties[property_name] - mean), 2);
                    c += 1;
                }
            }
            else
            {
                foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp_s in SampleSets)
                {
                    foreach (KeyValuePair<string, Spectrum> kvp_spec in kvp_s.Value.Spectra)
                    {
                        sum += Math.Pow((kvp_s.Value.PlsProperties.Properties[property_name] - mean), 2);
                        c += 1;
                    }
                }
            }

            sum = Math.Sqrt(sum / (c - 1));
            return sum;
        }

        /// <summary>
        /// Returns the total sum of squares (SST) for the given property
        /// </summary>
        /// <param name="property_name">Property to search for</param>
        /// <param name="on_sample_mean">If true, returns value averaged over all spectra. If false, returns value averaged over all spectra means</param>
        /// <returns>Total sum of squares (SST)</returns>
        public double GetPropertySst(string property_name, bool on_sample_mean)
        {
            // Same weighting as GetPropertyMean, without division. Example: values 2 and 4 give 2.
            double sum = 0;
            double mean = GetPropertyMean(property_name, on_sample_mean);

            if (on_sample_mean)
            {
                foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
                {
                    sum += Math.Pow((kvp.Value.PlsProperties.Properties[property_name] - mean), 2);
                }
            }
            else
            {
                foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp_s in SampleSets)
                {
                    foreach (KeyValuePair<string, Spectrum> kvp in kvp_s.Value.Spectra)
                    {
                        sum += Math.Pow((kvp_s.Value.PlsProperties.Properties[property_name] - mean), 2);
                    }
                }
            }
            return sum;
        }

        // Makes sure that every spectrum has associated properties.
        public void CheckMissingProperties()
        {
            foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
            {
                if (kvp.Value.PlsProperties.Properties == null)
                {
                    ContainsProperties = false;
                }
            }
        }


        /// <summary>
        /// New sample ids are consecutive numbers from start_id, assigned in dictionary order.
        /// Spectrum names become prefix, id, "_" plus additional_characters, "_" and a count
        /// starting at 1. Example: prefix "S", start_id 10 and additional_characters "x" name the
        /// second spectrum of the first sample "S10_x_2". The renamed data is written to
        /// out_dir_path, and the source files are left as they are.
        /// </summary>
        public void RenameSpectrumFiles(string prefix, int start_id, string additional_characters, string out_dir_path)
        {
            string add_char = "";
            if (!String.IsNullOrEmpty(additional_characters))
            {
                add_char = "_" + additional_characters;
            }

            if (String.IsNullOrEmpty(prefix))
            {
                LogWriter.AddEntry(LogType.Warning, Catalog.GetString("Null or empty string for prefix found. Prefix set to empty string."));
                prefix = "";
            }

            int id_counter = start_id;

            // Because variables within a foreach statement are not allowed
            // to be externally modified, we first have to get all keys.
            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
            {
                keys.Add(kvp.Key);
            }


            Dictionary<string, PlsSampleSet.SampleSet> renamed_sets = new Dictionary<string, PlsSampleSet.SampleSet>();
            for (int i = 0; i < keys.Count; i++)
            {
                List<string> spectrum_keys = new List<string>();
                PlsSampleSet.SampleSet entry = SampleSets[keys[i]];

                // Getting all spectrum keys on current property id so we can modify the collection
                // in the following for loop safely.
                foreach (KeyValuePair<string, Spectrum> kvp in entry.Spectra)
                {
                    spectrum_keys.Add(kvp.Key);
                }

                int spectrum_id_count = 1;
                for (int j = 0; j < spectrum_keys.Count; j++)
                {
                    string new_key = prefix + id_counter.ToString() + add_char + "_" + spectrum_id_count.ToString();
                    Spectrum el = entry.Spectra[spectrum_keys[j]];

                    LogWriter.AddEntry(LogType.Info, spectrum_keys[j], "", "renamed as", String.Format("{0}", new_key));
                    Console.WriteLine(String.Format("'{0}' => '{1}'", spectrum_keys[j], new_key));

                    // Add throws ArgumentException if new_key equals a name in this sample that
                    // has not been renamed yet.
                    entry.Spectra.Remove(spectrum_keys[j]);
                    entry.Spectra.Add(new_key, el);
                    spectrum_id_count++;
                }

                SampleSets.Remove(keys[i]);
                // The sample key is the bare counter without the prefix; only spectrum names carry
                // the prefix.
                renamed_sets.Add(id_counter.ToString(), entry);
                id_counter++;
            }
            // The loop empties the old dictionary, and it is replaced here, so no stale entries
            // remain.
            SampleSets = renamed_sets;

            // Write renamed spectra as csv and PLS properties file.
            WriteCsv(out_dir_path);
            WritePropertiesAll(out_dir_path);
        }

        public void WriteCsv(string out_dirpath)
        {
            // Re-Write spectra as csv (for quick PLS creation afterwards).
            foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp_s in SampleSets)
            {
                foreach (KeyValuePair<string, Spectrum> kvp in kvp_s.Value.Spectra)
                {
                    CSV.Write(kvp.Value, Path.Combine(out_dirpath, kvp.Key + ".csv"));
                }
            }
        }

        public string WritePlainCsv(CultureInfo culture, PlsPreprocessingType preconditioner, List<double> wavelengths, SgFilterInfo sg_filter)
        {
            // Each call creates a new randomly named folder under the temp path, and the caller is
            // responsible for deleting it. Mean writes one file per sample; other modes write only
            // the spectra flagged for calibration.
            string temp_feature_folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(temp_feature_folder);

            if (this.SampleRepresentative == SampleRepresentativeType.Mean)
            {
                AverageSampleSpectra(preconditioner, wavelengths, sg_filter);

                foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
                {
                    CSV.Write(kvp.Value.PreprocessedMeanSpectrum.Absorbance, Path.Combine(temp_feature_folder, kvp.Key + ".csv"));
                }
            }
            else
            {
                foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp_s in SampleSets)
                {
                    foreach (KeyValuePair<string, Spectrum> kvp in kvp_s.Value.Spectra)
                    {
                        // Every spectrum has a flag once AssignCalibrationSpectra has run, and the
                        // constructors run it before returning.
                        if (kvp_s.Value.IsCalibrationSpectrum[kvp.Key])
                        {
                            CSV.Write(Preprocess(kvp.Value, preconditioner, wavelengths, sg_filter), Path.Combine(temp_feature_folder, kvp.Key + ".csv"));
                        }
                    }
                }
            }

            return temp_feature_folder;
        }

        public void AverageSampleSpectra(PlsPreprocessingType preprocessing, List<double> wavelengths, SgFilterInfo sg_filter)
        {
            foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp_s in SampleSets)
            {
                // The limits are taken from the last spectrum enumerated; a sample without spectra
                // passes null.
                WavelengthLimits wavelength_limits = null;

                List<DataSet> input_absorbances = new List<DataSet>();

                foreach (KeyValuePair<string, Spectrum> kvp in kvp_s.Value.Spectra)
                {
                    input_absorbances.Add(Preprocess(kvp.Value, preprocessing, wavelengths, sg_filter));
                    var culture_info = kvp.Value.CultureInfo;
                    wavelength_limits = kvp.Value.WavelengthLimits;

                }
                kvp_s.Value.PreprocessedMeanSpectrum = Spectrum.GetMeanAbsorbance(input_absorbances, wavelength_limits);
            }
        }

        public void SaveMeanSpectra(string output_dir_path, string model_identifier, PlsPreprocessingType preprocessing, List<double> wavelengths, SgFilterInfo sg_filter)
        {
            // CreateDirectory succeeds if the folder already exists.
            DirectoryInfo meanspec = Directory.CreateDirectory(Path.Combine(output_dir_path, "mean_spectra-" + model_identifier));

            AverageSampleSpectra(preprocessing, wavelengths, sg_filter);

            foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
            {
                CSV.Write(kvp.Value.PreprocessedMeanSpectrum, Path.Combine(meanspec.FullName, kvp.Key + ".csv"));
            }
        }

        public static DataSet Preprocess(Spectrum input_spectrum, PlsPreprocessingType preprocessing, List<double> wavelengths, SgFilterInfo sg_filter)
        {
            Spectrum spectrum = input_spectrum.Clone();
            spectrum.LimitBandwidth = false;

            DataSet intensities = spectrum.Absorbance;

            DataSet intensities_prepro;

            // Every branch ends on the wavelengths grid, so all outputs share the same x values.
            // Derivatives and FIR filtering work on the original sampling before interpolation,
            // and SNV is always the last step.
            switch (preprocessing)
            {
                case PlsPreprocessingType.None:
                    intensities_prepro = intensities.Interpolate(wavelengths);
                    break;

                case PlsPreprocessingType.SNV:
                    DataSet interpolated = intensities.Interpolate(wavelengths);
                    intensities_prepro = interpolated.SNV();
                    break;

                case PlsPreprocessingType.SGDerivative:
                    intensities_prepro = intensities
                        .Derivative(sg_filter.PolynomialOrder, sg_filter.WindowSize, sg_filter.DerivativeOrder)
                        .Interpolate(wavelengths);
                    break;

                case PlsPreprocessingType.SGDerivativeSNV:
                    intensities_prepro = intensities
                        .Derivative(sg_filter.PolynomialOrder, sg_filter.WindowSize, sg_filter.DerivativeOrder)
                        .Interpolate(wavelengths)
                        .SNV();
                    break;

                case PlsPreprocessingType.FIRLowpass:
                    intensities_prepro = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients()).Absorbance
                        .Interpolate(wavelengths);
                    break;

                case PlsPreprocessingType.FIRLowpassSNV:
                    intensities_prepro = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients()).Absorbance
                        .Interpolate(wavelengths)
                        .SNV();
                    break;

                case PlsPreprocessingType.Mean:
                    interpolated = intensities.Interpolate(wavelengths);
                    intensities_prepro = interpolated - new DataSet.Operand(0, interpolated.YMean());
                    break;

                case PlsPreprocessingType.FIRLowpassMean:
                    interpolated = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients()).Absorbance.Interpolate(wavelengths);
                    intensities_prepro = interpolated - new DataSet.Operand(0, interpolated.YMean());
                    break;

                case PlsPreprocessingType.FIRLowpassLinearRegression:
                    interpolated = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients()).Absorbance.Interpolate(wavelengths);
                    var regression = interpolated.LinearRegressionCurve(interpolated.LinearRegression());
                    intensities_prepro = interpolated - regression;
                    break;

                case PlsPreprocessingType.FIRLowpassLinearRegressionSNV:
                    interpolated = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients()).Absorbance.Interpolate(wavelengths);
                    regression = interpolated.LinearRegressionCurve(interpolated.LinearRegression());
                    var minus_regression = interpolated - regression;
                    intensities_prepro = minus_regression.SNV();
                    break;

                // This case also applies the FIR lowpass before detrending.
                case PlsPreprocessingType.Detrend:
                    interpolated = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients()).Absorbance.Interpolate(wavelengths);
                    intensities_prepro = interpolated.Detrend();
                    break;

                case PlsPreprocessingType.FIRLowpassProbeErrorCorrectionSNV:
                    interpolated = spectrum.FirLowpassFilter(DataSet.Get15nmFirLowpassCoefficients()).Absorbance.Interpolate(wavelengths);
                    var corrected = SGS.Benchtop.FinderSetup.ProbeErrorCharacteristic.CorrectDataSet(interpolated);
                    intensities_prepro = corrected;
                    break;

                default:
                    // Any enum member without a case here throws, so a new preprocessing type
                    // needs its own branch.
                    throw new Exception(Catalog.GetString("Unknown PLS preconditioner: ") + Enum.GetName(typeof(PlsPreprocessingType), preprocessing));
            }

            return intensities_prepro;
        }

        /// <summary>
        /// Each field is preceded by the list separator, so both lines start with a separator and
        /// leave the first column, the row key, empty. Example with the invariant culture and names
        /// A, B: ,"A","B" and then ,"u1","u2" on the next line. Quotes are added only for the
        /// invariant culture.
        /// </summary>
        public string GetHeader(CultureInfo culture)
        {
            string quote = "";
            if (culture.Equals(CultureInfo.InvariantCulture))
                quote = @"""";

            string str = "";
            for (int i = 0; i < PropertyNames.Count; ++i)
            {
                str += String.Format("{0}{2}{1}{2}", culture.TextInfo.ListSeparator, PropertyNames[i], quote);

            }
            // The two header lines are separated by "\n" on every platform.
            str += "\n"; // New Line
            for (int i = 0; i < PropertyUnits.Count; ++i)
                str += String.Format("{0}{2}{1}{2}", culture.TextInfo.ListSeparator, PropertyUnits[i], quote);

            return str;
        }

        public void WriteProperties(string temp_dir_path, CultureInfo culture)
        {
            string quote = "";
            if (culture.Equals(CultureInfo.InvariantCulture))
            {
                quote = @"""";
            }

            string properties_file_name = "properties.csv";

            if (Path.GetExtension(properties_file_name).Equals(".csv", StringComparison.CurrentCultureIgnoreCase) == false)
            {
                properties_file_name += ".csv";
            }

            using (StreamWriter temp_properties_file = new StreamWriter(Path.Combine(temp_dir_path, properties_file_name), false))
            {
                string header = this.GetHeader(culture);

                if (!String.IsNullOrEmpty(header))
                {
                    // The trim matters only when there are no units, in which case the header ends
                    // in "\n". WriteLine then adds Environment.NewLine, while the data rows below
                    // end with '\n'.
                    temp_properties_file.WriteLine(header.TrimEnd(new char[] { '\n' }));
                }

                if (SampleRepresentative == SampleRepresentativeType.Mean)
                {
                    foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
                    {
                        temp_properties_file.Write(quote + kvp.Key.ToString(culture) + quote);

                        // Values come out in the order they were added to Properties.
                        // AssignProperties adds them in property_list.Names order, so the columns
                        // line up with the header.
                        foreach (KeyValuePair<string, double> p_kvp in kvp.Value.PlsProperties.Properties)
                            temp_properties_file.Write(culture.TextInfo.ListSeparator + p_kvp.Value.ToString(culture));

                        temp_properties_file.Write('\n');
                    }
                }
                else
                {
                    // One row per calibration spectrum, keyed by spectrum name instead of sample
                    // id.
                    foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp_s in SampleSets)
                    {
                        foreach (KeyValuePair<string, Spectrum> kvp in kvp_s.Value.Spectra)
                        {
                            if (kvp_s.Value.IsCalibrationSpectrum[kvp.Key])
                            {
                                temp_properties_file.Write(quote + kvp.Key.ToString(culture) + quote);

                                foreach (KeyValuePair<string, double> p_kvp in kvp_s.Value.PlsProperties.Properties)
                                    temp_properties_file.Write(culture.TextInfo.ListSeparator + p_kvp.Value.ToString(culture));

                                temp_properties_file.Write('\n');
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always uses the invariant culture and writes one row per spectrum, ignoring calibration
        /// flags. Row keys are not quoted, although header fields are.
        /// </summary>
        public void WritePropertiesAll(string temp_dir_path)
        {
            String properties_file_name = "properties.csv";
            if (!properties_file_name.ToLower().EndsWith(".csv")) properties_file_name += ".csv";
            string full_properties_name = Path.Combine(temp_dir_path, properties_file_name);

            CultureInfo orig_ci = CultureInfo.InvariantCulture;

            using (StreamWriter temp_properties_file = new StreamWriter(full_properties_name, false))
            {
                string header = this.GetHeader(orig_ci);

                if (!String.IsNullOrEmpty(header))
                {
                    temp_properties_file.WriteLine(header.TrimEnd(new char[] { '\n' }));
                }

                foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
                {
                    foreach (KeyValuePair<string, Spectrum> kvp_p in kvp.Value.Spectra)
                    {
                        temp_properties_file.Write(kvp_p.Key.ToString(orig_ci));

                        foreach (KeyValuePair<string, double> p_kvp in kvp.Value.PlsProperties.Properties)
                        {
                            temp_properties_file.Write(orig_ci.TextInfo.ListSeparator + p_kvp.Value.ToString(orig_ci));
                        }
                        temp_properties_file.Write('\n');
                    }
                }
            }
        }

        private void AssignProperties(PropertyList property_list)
        {
            // Assign properties to spectra
            PropertyNames = property_list.Names;
            PropertyUnits = property_list.Units;

            foreach (var entry in property_list.Properties)
            {
                // Splitting with RemoveEmptyEntries drops leading separators, while ReadSpectra
                // keeps them: key "_A1" maps to "A1" here but to "" there.
                string id_base = entry.Key.Split(IdSampleSeparator, StringSplitOptions.RemoveEmptyEntries)[0];

                // In the first constructor only samples listed in property_list are read, so a
                // listed sample without a matching file ends up here and throws.
                if (!SampleSets.TryGetValue(id_base, out PlsSampleSet.SampleSet ss) || ss.Spectra.Count == 0)
                {
                    throw new Exception(String.Format(Catalog.GetString("Missing spectrum file '{0}'"), entry.Key));
                }

                for (int i = 0; i < property_list.Names.Count; ++i)
                {
                    // The first row to reach a sample wins; if two property keys share a sample
                    // id, the later values are ignored. Values are taken by index, so each row
                    // must follow the order of property_list.Names.
                    if (!SampleSets[id_base].PlsProperties.Properties.ContainsKey(property_list.Names[i]))
                    {
                        SampleSets[id_base].PlsProperties.Properties.Add(property_list.Names[i], entry.Value[i]);
                        SampleSets[id_base].PlsProperties.Units.Add(property_list.Names[i], property_list.Units[i]);
                    }
                }
            }
        }

        private void AssignCalibrationSpectra()
        {
            // Called once per set. All and Mean flag every spectrum, while Random, First and Last
            // flag exactly one per sample. A second call would throw on duplicate keys.
            switch (this.SampleRepresentative)
            {
                case SampleRepresentativeType.All:
                    foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
                    {
                        foreach (KeyValuePair<string, Spectrum> kvp_spec in kvp.Value.Spectra)
                        {
                            kvp.Value.IsCalibrationSpectrum.Add(kvp_spec.Key, true);
                        }
                    }
                    break;

                case SampleRepresentativeType.Mean:
                    foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp in SampleSets)
                    {
                        foreach (KeyValuePair<string, Spectrum> kvp_spec in kvp.Value.Spectra)
                        {
                            kvp.Value.IsCalibrationSpectrum.Add(kvp_spec.Key, true);
                        }
                    }
                    break;

                case SampleRepresentativeType.Random:
                    // Unseeded, so the choice differs between runs. The upper bound is exclusive;
                    // a sample without spectra gets 0 and flags nothing.
                    Random rand_select = new Random();

                    foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp_s in SampleSets)
                    {
                        int rsel = rand_select.Next(0, kvp_s.Value.Spectra.Count);
                        int c = 0;
                        foreach (KeyValuePair<string, Spectrum> kvp in kvp_s.Value.Spectra)
                        {
                            if (rsel == c)
                            {
                                kvp_s.Value.IsCalibrationSpectrum.Add(kvp.Key, true);
                            }
                            else
                            {
                                kvp_s.Value.IsCalibrationSpectrum.Add(kvp.Key, false);
                            }
                            c++;
                        }
                    }
                    break;

                // First and Last follow the enumeration order of the Spectra dictionary.
                case SampleRepresentativeType.First:
                    foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp_s in SampleSets)
                    {
                        int c = 0;
                        foreach (KeyValuePair<string, Spectrum> kvp in kvp_s.Value.Spectra)
                        {
                            if (c == 0)
                            {
                                kvp_s.Value.IsCalibrationSpectrum.Add(kvp.Key, true);
                            }
                            else
                            {
                                kvp_s.Value.IsCalibrationSpectrum.Add(kvp.Key, false);
                            }
                            c++;
                        }
                    }
                    break;

                case SampleRepresentativeType.Last:
                    foreach (KeyValuePair<string, PlsSampleSet.SampleSet> kvp_s in SampleSets)
                    {
                        int rsel = kvp_s.Value.Spectra.Count - 1;
                        int c = 0;
                        foreach (KeyValuePair<string, Spectrum> kvp in kvp_s.Value.Spectra)
                        {
                            if (c == rsel)
                            {
                                kvp_s.Value.IsCalibrationSpectrum.Add(kvp.Key, true);
                            }
                            else
                            {
                                kvp_s.Value.IsCalibrationSpectrum.Add(kvp.Key, false);
                            }
                            c++;
                        }
                    }
                    break;

                default:
                    throw new System.NotImplementedException(String.Format(Catalog.GetString("Sample representative of type '{0}' not implemented yet."), this.SampleRepresentative));
            }
        }

        /// <summary>
        /// The name is the text before the first ".csv", matched case-sensitively, and the sample
        /// id is the text before the first separator. Example: "B7_2.csv" gives "B7_2" and "B7"; a
        /// name without a separator is its own sample id. A repeated name throws.
        /// </summary>
        public void ReadSpectra(List<FileInfo> spectrum_files)
        {
            for (int i = 0; i < spectrum_files.Count; ++i)
            {
                // Get identifiers
                string name = spectrum_files[i].Name.Split(new String[] { ".csv" }, StringSplitOptions.None)[0];
                string id_base = name.Split(IdSampleSeparator, StringSplitOptions.None)[0];

                if (!SampleSets.TryGetValue(id_base, out SampleSet entry))
                {
                    PlsSampleSet.SampleSet new_set = new PlsSampleSet.SampleSet();
                    new_set.AddSpectrum(name, GetSpectrum(spectrum_files[i]));
                    SampleSets.Add(id_base, new_set);
                }
                else if (!entry.Spectra.ContainsKey(name))
                {
                    entry.AddSpectrum(name, GetSpectrum(spectrum_files[i]));
                }
                else
                {
                    throw new ArgumentException(String.Format(Catalog.GetString("Duplicate spectrum file names '{0}' found."), name));
                }
            }
        }

        public void ReadSpectra(List<FileInfo> spectrum_files, PropertyList property_list)
        {
            for (int i = 0; i < spectrum_files.Count; ++i)
            {
                // The pattern may match anywhere in the file name unless it is anchored.
                // Non-matching files are logged and skipped; matching files whose sample id is not
                // in property_list are skipped silently.
                if (Regex.Match(spectrum_files[i].Name, this.FileNameRegex).Success)
                {
                    // Get identifiers
                    string name = spectrum_files[i].Name.Split(new String[] { ".csv" }, StringSplitOptions.None)[0];
                    string id_base = name.Split(IdSampleSeparator, StringSplitOptions.None)[0];

                    if (property_list.Properties.ContainsKey(id_base))
                    {
                        if (!SampleSets.TryGetValue(id_base, out SampleSet entry))
                        {
                            PlsSampleSet.SampleSet new_set = new PlsSampleSet.SampleSet();
                            new_set.AddSpectrum(name, GetSpectrum(spectrum_files[i]));
                            SampleSets.Add(id_base, new_set);
                        }
                        else if (!entry.Spectra.ContainsKey(name))
                        {
                            entry.AddSpectrum(name, GetSpectrum(spectrum_files[i]));
                        }
                        else
                        {
                            throw new ArgumentException(String.Format(Catalog.GetString("Duplicate spectrum file names '{0}' found."), name));
                        }
                    }
                }
                else
                {
                    LogWriter.AddEntry(LogType.Warning, spectrum_files[i].Name, "", "", Catalog.GetString("File skipped due to file name format mismatch."));
                }
            }
        }

        private static Spectrum GetSpectrum(FileInfo file_info)
        {
            // Values are parsed with scientific notation allowed.
            return CSV.Read(file_info.ToString(), CSVParseOptions.ScientificNotation);
        }

        public class PlsProperties
        {
            public Dictionary<string, double> Properties { get; set; }
            public Dictionary<string, string> Units { get; set; }

            public PlsProperties()
            {
                Properties = new Dictionary<string, double>();
                Units = new Dictionary<string, string>();
            }
        }

        public class SampleSet
        {
            public Dictionary<string, Spectrum> Spectra { get; set; }
            public PlsProperties PlsProperties { get; set; }
            public Spectrum PreprocessedMeanSpectrum { get; set; }
            /// <summary>
            /// Keyed by spectrum name, with the same keys as Spectra once calibration flags are
            /// assigned.
            /// </summary>
            public Dictionary<string, Boolean> IsCalibrationSpectrum { get; set; }

            public SampleSet()
            {
                Spectra = new Dictionary<string, Spectrum>();
                PlsProperties = new PlsProperties();
                IsCalibrationSpectrum = new Dictionary<string, bool>();
            }

            public void AddSpectrum(string file_name, Spectrum spec)
            {
                // Adding an existing name throws ArgumentException.
                Spectra.Add(file_name, spec);
            }
        }
    }
}
