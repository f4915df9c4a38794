/*
 * Turns a PLS model into a class-assignment model in which each property's response is read as a
 * class score. The highest score becomes 1.0 and all others 0.0, and a hit list keeps every class
 * ranked by score. Validate predicts either each sample's averaged spectrum or every single
 * spectrum, encodes the responses as binary, counts confusion outcomes per class against the 0/1
 * references and fills per-property error statistics. Predict applies the same encoding to new
 * spectra and replaces the stored responses. CheckProperties requires one-hot calibration
 * references.
 */
using Obrinex.Common;
using Obrinex.Spectroscopy;

using Obrinex.Unix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using static System.Math;

using Obrinex.Common.LogWriter;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra.Double;

namespace Obrinex.PlsnLib
{
    public class PlsDaModel : PlsModel
    {
        /// <summary>
        /// Keys of the four counters kept per property in the confusion table built by
        /// GetConfusionMatrix and read back in Validate.
        /// </summary>
        private const string FALSE_POSITIVE_NAME = "FP";
        private const string FALSE_NEGATIVE_NAME = "FN";
        private const string TRUE_POSITIVE_NAME = "TP";
        private const string TRUE_NEGATIVE_NAME = "TN";

        public PlsDaModel(Template template, System.Globalization.CultureInfo culture) : base(template, culture)
        {
            AllowOptimizeComplexity = false;
        }

        /// <summary>
        /// Validates the model.
        /// </summary>
        /// <param name="out_dir_path">Path to directory where to save the results.</param>
        /// <param name="on_sample_mean">Validates of sample mean rather than individual ratio spectra.</param>
        public override Validation Validate(string out_dir_path, bool on_sample_mean)
        {
            // Results are collected in a validation object tagged with the model identifier and
            // the chosen mode; responses are keyed by sample key in mean mode and by spectrum key
            // otherwise.
            PlsDaValidation new_validation = new PlsDaValidation(this.Identifier, on_sample_mean);

            PlsResponses pls_responses = new PlsResponses();
            int count = 0;

            if (on_sample_mean)
            {
                // Means must be computed and preprocessed before the loop, since each set's
                // PreprocessedMeanSpectrum is read from the result.
                PlsSampleSet.AverageSampleSpectra(Preprocessing, Wavelengths, SgFilter);

                foreach (var set in PlsSampleSet.SampleSets)
                {
                    ConsoleSpinner.Turn(count++, PlsSampleSet.SampleSets.Count - 1);

                    PlsResponses.Response tmp = new PlsResponses.Response();

                    DataSet preprocessed_mean_spectrum = set.Value.PreprocessedMeanSpectrum.Absorbance;

                    double[] responses = Predict(preprocessed_mean_spectrum);
                    var properties = set.Value.PlsProperties.Properties.Keys;

                    // Predicted values are paired with this set's property keys by position, so
                    // the i-th key receives responses[i]; the raw values are stored before
                    // SortByResponseValue rearranges the same array in place.
                    int i = 0;
                    foreach (string prop in properties)
                    {
                        tmp.PropertyResponses.Add(prop, responses[i]);
                        ++i;
                    }

                    pls_responses.SampleResponses.Add(set.Key, tmp);

                    // The hit list gets the same scores ranked from highest to lowest; this has to
                    // come after the raw values were copied, because the sort rearranges responses
                    // and a fresh name array.
                    new_validation.HitList.Add(set.Key,
                        SortByResponseValue(PlsSampleSet.PropertyNames.ToArray(), responses));
                }
            }
            else
            {
                foreach (var set in PlsSampleSet.SampleSets)
                {
                    ConsoleSpinner.Turn(count++, PlsSampleSet.SampleSets.Count - 1);

                    foreach (var sp in set.Value.Spectra)
                    {
                        PlsResponses.Response tmp = new PlsResponses.Response();

                        // Every spectrum is preprocessed on its own with the model's
                        // preprocessing, wavelengths and filter settings before prediction.
                        var sp_tmp = PlsSampleSet.Preprocess(sp.Value, Preprocessing, Wavelengths, SgFilter);
                        double[] responses = Predict(sp_tmp);
                        int i = 0;
                        foreach (string prop in PlsSampleSet.PropertyNames)
                        {
                            tmp.PropertyResponses.Add(prop, responses[i]);
                            ++i;
                        }

                        // Spectrum keys must be unique across all sets, since Add throws on a
                        // repeated key.
                        pls_responses.SampleResponses.Add(sp.Key, tmp);

                        new_validation.HitList.Add(sp.Key,
                            SortByResponseValue(PlsSampleSet.PropertyNames.ToArray(), responses));
                    }
                }
            }

            // Binary encoding has to come before the confusion table, which compares the reference
            // values with these 0/1 responses.
            new_validation.BinaryResponse = EncodeResponsesBinary(pls_responses);
            var conf_table = GetConfusionMatrix(on_sample_mean, new_validation);

            new_validation.SampleRepresentative = SampleRepresentative;
            new_validation.PlsDimension = PlsDimension;
            new_validation.ValidationSpectraCount = pls_responses.SampleResponses.Count;
            new_validation.PlsResponses = pls_responses;
            new_validation.Preprocessing = Preprocessing;
            // The outlier count is taken from the raw responses, not from the binary ones.
            new_validation.OutliersDetected = new_validation.PlsResponses.GetOutlierCount();

            // save the results
            foreach (var property_name in PropertyNames)
            {
                // One performance record per model property combines reference statistics from the
                // sample set with statistics of the raw predicted responses.
                var tmpPerformance = new PlsDaPerformance(property_name)
                {
                    PropertyMin = PlsSampleSet.GetPropertyMinimum(property_name),
                    PropertyMax = PlsSampleSet.GetPropertyMaximum(property_name),
                    PropertyMean = PlsSampleSet.GetPropertyMean(property_name, on_sample_mean),
                    PropertySD = PlsSampleSet.GetPropertySd(property_name, on_sample_mean),
                    ResponseMin = new_validation.PlsResponses.GetResponseMinimum(property_name),
                    ResponseMax = new_validation.PlsResponses.GetResponseMaximum(property_name),
                    ResponseMean = new_validation.PlsResponses.GetResponseMean(property_name),
                    ResponseSD = new_validation.PlsResponses.GetResponseSd(property_name),
                };

                // rmsep
                var residues = new DenseVector(GetResidues(property_name, new_validation.PlsResponses,
                    on_sample_mean).ToArray());
                // Largest and smallest absolute residue, so the sign of a residue affects neither
                // bound.
                tmpPerformance.ErrorMax = residues.AbsoluteMaximum();
                tmpPerformance.ErrorMin = residues.AbsoluteMinimum();

                // Mean squared error divides the residue sum of squares by the number of stored
                // responses; e.g. residues 0.1, -0.1, 0.3 over three responses give 0.11/3 ≈
                // 0.0367 and an RMSEP of about 0.191.
                tmpPerformance.Msep = residues.DotProduct(residues) / new_validation.ValidationSpectraCount;
                tmpPerformance.Rmsep = Sqrt(tmpPerformance.Msep);

                // sep
                tmpPerformance.Bias = residues.Sum() / residues.Count;
                // Bias is the mean residue, and a vector filled with it lets the standard error be
                // computed as a vector difference.
                var residues2 = DenseVector.Create(residues.Count, tmpPerformance.Bias);

                // SEP is the sample standard deviation of the residues around the bias: for 0.1,
                // -0.1, 0.3 the bias is 0.1, the squared deviations sum to 0.08, and dividing by 2
                // gives 0.04 and a SEP of 0.2; with one residue the divisor is zero and the result
                // is NaN.
                tmpPerformance.Sep = Sqrt(1.0 / (residues.Count - 1.0) *
                                          (residues - residues2).DotProduct(residues - residues2));

                // Ratio of the reference standard deviation to the SEP, e.g. 0.4 / 0.2 = 2.
                tmpPerformance.Rpd = tmpPerformance.PropertySD / tmpPerformance.Sep;

                // correction regression
                double[] correctionInterceptSlope = GetCorrectionInterceptSlope(property_name,
                    new_validation.PlsResponses, on_sample_mean);
                // Element 0 of the returned pair is taken as the intercept and element 1 as the
                // slope.
                tmpPerformance.CorrectionIntercept = correctionInterceptSlope[0];
                tmpPerformance.CorrectionSlope = correctionInterceptSlope[1];

                // global leverage
                foreach (var response in pls_responses.SampleResponses)
                {
                    // The average normalized leverage runs over all stored responses and does not
                    // depend on the property, so every performance record gets the same value.
                    tmpPerformance.AverageGlobalH += response.Value.LeverageNormalized;
                }

                tmpPerformance.AverageGlobalH /= pls_responses.SampleResponses.Count;

                // These lookups expect a row for every model property; GetConfusionMatrix adds
                // rows for the sample set's property names once some key has a binary response,
                // and CheckProperties requires the model names to be among them.
                tmpPerformance.FalsePositiveCount = conf_table[property_name][FALSE_POSITIVE_NAME];
                tmpPerformance.FalseNegativeCount = conf_table[property_name][FALSE_NEGATIVE_NAME];
                tmpPerformance.TruePositiveCount = conf_table[property_name][TRUE_POSITIVE_NAME];
                tmpPerformance.TrueNegativeCount = conf_table[property_name][TRUE_NEGATIVE_NAME];

                new_validation.Performances.Add(tmpPerformance.PropertyName, tmpPerformance);
            }

            return new_validation;
        }

        /// <summary>
        /// Counts per property how each binary response relates to the reference. Reference below
        /// response is a false positive and reference above response a false negative; equal values
        /// are a true positive when the response is 1 and a true negative when it is 0. Keys
        /// without a binary response are skipped. E.g. reference {A:1,B:0} and response {A:0,B:1}
        /// add a false negative to A and a false positive to B.
        /// </summary>
        private Dictionary<string, Dictionary<string, int>>
            GetConfusionMatrix(bool on_sample_mean, PlsDaValidation pls_da_validation)
        {
            var conf_table = new Dictionary<string, Dictionary<string, int>>();

            if (on_sample_mean)
            {
                foreach (var set in PlsSampleSet.SampleSets)
                {
                    if (!pls_da_validation.BinaryResponse.SampleResponses.ContainsKey(set.Key))
                    {
                        continue;
                    }

                    foreach (string property_name in PlsSampleSet.PropertyNames)
                    {
                        // The first time a property is met, its four counters are created at zero;
                        // tmp_response_values and conf_table[property_name] are then the same
                        // dictionary, so both ways of incrementing reach the same counter.
                        if (!conf_table.TryGetValue(property_name, out Dictionary<string, int> tmp_response_values))
                        {
                            tmp_response_values = new Dictionary<string, int>();
                            conf_table.Add(property_name, tmp_response_values);
                            conf_table[property_name].Add(FALSE_POSITIVE_NAME, 0);
                            conf_table[property_name].Add(FALSE_NEGATIVE_NAME, 0);
                            conf_table[property_name].Add(TRUE_POSITIVE_NAME, 0);
                            conf_table[property_name].Add(TRUE_NEGATIVE_NAME, 0);
                        }

                        // Reference values are looked up by property name, so every sample set's
                        // properties must contain each name in PlsSampleSet.PropertyNames.
                        if (set.Value.PlsProperties.Properties[property_name] <
                            pls_da_validation.BinaryResponse.SampleResponses[set.Key].PropertyResponses[
                                property_name])
                        {
                            tmp_response_values[FALSE_POSITIVE_NAME] += 1;
                        }
                        else if (set.Value.PlsProperties.Properties[property_name] >
                                 pls_da_validation.BinaryResponse.SampleResponses[set.Key].PropertyResponses[
                                     property_name])
                        {
                            conf_table[property_name][FALSE_NEGATIVE_NAME] += 1;
                        }
                        else if (Abs(pls_da_validation.BinaryResponse.SampleResponses[set.Key].PropertyResponses[
                            property_name] - 1.0) <= TOLERANCE)
                        {
                            // An equal reference and a response close to 1 within TOLERANCE count
                            // as a true positive; an equal pair near neither 1 nor 0 is not
                            // counted at all.
                            conf_table[property_name][TRUE_POSITIVE_NAME] += 1;
                        }
                        else if (Abs(pls_da_validation.BinaryResponse.SampleResponses[set.Key].PropertyResponses[
                                property_name] - 0.0) <= TOLERANCE)
                        {
                            conf_table[property_name][TRUE_NEGATIVE_NAME] += 1;
                        }
                    }
                }
            }
            else
            {
                foreach (var set in PlsSampleSet.SampleSets)
                {
                    foreach (var spectrum in set.Value.Spectra)
                    {
                        if (!pls_da_validation.BinaryResponse.SampleResponses.ContainsKey(spectrum.Key))
                        {
                            continue;
                        }

                        foreach (string property_name in PlsSampleSet.PropertyNames)
                        {
                            if (!conf_table.TryGetValue(property_name, out Dictionary<string, int> tmp_response_values))
                            {
                                tmp_response_values = new Dictionary<string, int>();
                                conf_table.Add(property_name, tmp_response_values);
                                conf_table[property_name].Add(FALSE_POSITIVE_NAME, 0);
                                conf_table[property_name].Add(FALSE_NEGATIVE_NAME, 0);
                                conf_table[property_name].Add(TRUE_POSITIVE_NAME, 0);
                                conf_table[property_name].Add(TRUE_NEGATIVE_NAME, 0);
                            }

                            if (set.Value.PlsProperties.Properties[property_name] <
                                pls_da_validation.BinaryResponse.SampleResponses[spectrum.Key].PropertyResponses[
                                    property_name])
                            {
                                tmp_response_values[FALSE_POSITIVE_NAME] += 1;
                            }
                            else if (set.Value.PlsProperties.Properties[property_name] >
                                     pls_da_validation.BinaryResponse.SampleResponses[spectrum.Key].PropertyResponses[
                                         property_name])
                            {
                                conf_table[property_name][FALSE_NEGATIVE_NAME] += 1;
                            }
                            else if (Abs(pls_da_validation.BinaryResponse.SampleResponses[spectrum.Key]
                                    .PropertyResponses[property_name] - 1.0) <= TOLERANCE)
                            {
                                conf_table[property_name][TRUE_POSITIVE_NAME] += 1;
                            }
                            else if (Abs(pls_da_validation.BinaryResponse.SampleResponses[spectrum.Key]
                                    .PropertyResponses[property_name] - 0.0) <= TOLERANCE)
                            {
                                conf_table[property_name][TRUE_NEGATIVE_NAME] += 1;
                            }
                        }
                    }
                }
            }

            return conf_table;
        }

        /// <summary>
        /// Predicts the properties of the given sample spectra using the model.
        /// </summary>
        public override PlsResponses Predict(Dictionary<string, Spectrum> spectra)
        {
            // Raw responses from the base prediction are stored first, then used both for the hit
            // list and for the binary encoding that replaces them.
            PlsResponses = base.Predict(spectra);
            var pls_class_responses =
                new Dictionary<string, Dictionary<string, double>>();
            foreach (var response in PlsResponses.SampleResponses)
            {
                // Values are copied in the order PropertyResponses enumerates them and are paired
                // with PropertyNames by position; a response with more entries than the model has
                // properties throws IndexOutOfRangeException here.
                double[] tmp_responses = new double[PropertyNames.Count];
                int i = 0;
                foreach (var property_response in response.Value.PropertyResponses)
                {
                    tmp_responses[i] = property_response.Value;
                    ++i;
                }

                pls_class_responses.Add(response.Key,
                    SortByResponseValue(PropertyNames.ToArray(), tmp_responses));
            }

            // The encoding copies the old HitList reference, which is then replaced by the ranked
            // scores built above.
            PlsResponses binary_responses = EncodeResponsesBinary(PlsResponses);

            PlsResponses = binary_responses;
            PlsResponses.HitList = pls_class_responses;
            return PlsResponses;
        }

        /// <summary>
        /// Array.Sort orders responses ascending and moves property_names in step, then both arrays
        /// are reversed to give descending order before the pairs are added. E.g. names A, B, C
        /// with scores 0.2, 0.9, 0.1 become B 0.9, A 0.2, C 0.1. Both passed arrays are rearranged
        /// in place, and duplicate names make Add throw.
        /// </summary>
        private static Dictionary<string, double> SortByResponseValue(string[] property_names, double[] responses)
        {
            var dict = new Dictionary<string, double>();
            Array.Sort(responses, property_names);
            Array.Reverse(property_names);
            Array.Reverse(responses);
            for (int i = 0; i < property_names.Length; ++i)
            {
                dict.Add(property_names[i], responses[i]);
            }

            return dict;
        }

        /// <summary>
        /// Calculates a binary encoding of reference and/or response values.
        ///
        /// A value of 1.0 is assigned to the class with the highest response value,
        /// all other classes are assigned a value of 0.0.
        /// </summary>
        private PlsResponses EncodeResponsesBinary(PlsResponses pls_responses)
        {
            // A new response set carries over the model type, names, units, interval flag and hit
            // list, but holds only 0/1 values per sample.
            var binary_responses = new PlsResponses();
            binary_responses.ModelType = pls_responses.ModelType;
            binary_responses.PropertyNames = pls_responses.PropertyNames;
            binary_responses.Units = pls_responses.Units;
            binary_responses.HasPdfBasedPredictionInterval = pls_responses.HasPdfBasedPredictionInterval;
            binary_responses.HitList = pls_responses.HitList;

            foreach (var response in pls_responses.SampleResponses)
            {
                // Starting from Double.MinValue and using a strict greater-than keeps the first of
                // several equal maxima in enumeration order; e.g. {A:0.3, B:0.8, C:-0.1} selects
                // B.
                double max_response_value = Double.MinValue;
                string max_response_name = string.Empty;

                foreach (var property_response in response.Value.PropertyResponses)
                {
                    if (property_response.Value > max_response_value)
                    {
                        max_response_value = property_response.Value;
                        max_response_name = property_response.Key;
                    }
                }

                var tmp = new PlsResponses.Response();

                // Output keys come from the model's PropertyNames, so the encoded set has one
                // entry per model property whatever the response held, and only the selected class
                // gets 1.0.
                foreach (var p in PropertyNames)
                {
                    if (max_response_name == p)
                    {
                        tmp.PropertyResponses.Add(p, 1.0);
                    }
                    else
                    {
                        tmp.PropertyResponses.Add(p, 0.0);
                    }
                }

                binary_responses.SampleResponses.Add(response.Key, tmp);
            }

            return binary_responses;
        }

        /// <summary>
        /// Fixes properties given as a list of properties.
        ///
        /// Sets properties that are not set to a default value.
        /// </summary>
        public override PropertyList HandleIncompletePropertyList(PropertyList property_list)
        {
            property_list.FillEmptyProperties();
            return property_list;
        }

        /// <summary>
        /// Checks properties given as a list of samples.
        ///
        /// Raises an exception on error, does silently return otherwise.
        /// </summary>
        public override void CheckProperties()
        {
            // Test in case properties.csv and template do not match.
            foreach (string property in PropertyNames)
            {
                if (!PlsSampleSet.PropertyNames.Contains(property))
                {
                    throw new Exception(Catalog.GetString(
                        "Property name(s) in properties.csv and *.template / *.plsn do not match."));
                }
            }

            foreach (var set in PlsSampleSet.SampleSets)
            {
                foreach (var spectrum in set.Value.Spectra)
                {
                    // Only calibration spectra are checked; since the property values belong to
                    // the set, a set with several calibration spectra is checked once per
                    // spectrum, and the error names that spectrum.
                    if (!set.Value.IsCalibrationSpectrum[spectrum.Key])
                    {
                        continue;
                    }

                    double property_value_sum = 0d;

                    foreach (var p in set.Value.PlsProperties.Properties)
                    {
                        // Each reference must lie within TOLERANCE of 0 or 1; e.g. 0.5 throws at
                        // once.
                        if (Abs(p.Value) <= TOLERANCE || Abs(p.Value - 1.0) <= TOLERANCE)
                        {
                            property_value_sum += p.Value;
                        }
                        else
                        {
                            throw new
                                Exception(string.Format(
                                    Catalog.GetString("Found property value unequal to 0 or 1 for '{0}'."),
                                    spectrum.Key));
                        }
                    }

                    // The values must sum to 1 so that exactly one class is set: {A:1, B:0, C:0}
                    // passes, while {A:1, B:1} sums to 2 and {A:0, B:0} to 0, and both throw.
                    if (Abs(property_value_sum - 1.0) >= TOLERANCE)
                    {
                        throw new
                            Exception(string.Format(
                                Catalog.GetString(
                                    "Summing up property values for '{0}' results in '{1}' (!= 1)."),
                                spectrum.Key, property_value_sum));
                    }
                }
            }
        }
    }
}
