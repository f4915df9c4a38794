/*
 * Writes a discriminant model's validation results to one CSV file in three sections: a
 * per-property table of confusion counts and correction line, a table of actual versus predicted
 * binary responses per spectrum, and a hit list of scores per spectrum. It overrides the base
 * table builders and adds the hit list. All columns use the culture's list separator. Spectrum
 * keys are split on the sample set's IdSampleSeparator to find the sample whose reference values
 * are looked up, so each key's prefix must name a sample in the set.
 */
using System;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Obrinex.Unix;
using System.IO;

namespace Obrinex.PlsnLib
{
    public class PlsDaValidation : Validation
    {
        public PlsDaValidation (string identifier, bool on_sample_mean) : base(identifier, on_sample_mean)
        {
            
        }
        
        
        /// <summary>
        /// Predicted responses per spectrum and property; the response table reads this instead of
        /// the base PlsResponses.
        /// </summary>
        public PlsResponses BinaryResponse { get; set; } = new PlsResponses ();

        /// <summary>
        /// Outer key is a spectrum; the inner map pairs each candidate with its score, written at
        /// two decimals in the order the dictionary yields them.
        /// </summary>
        public Dictionary<string, Dictionary<string, double>> HitList { get; set; } = new Dictionary<string, Dictionary<string, double>> ();


        /// <summary>
        /// Starts with a separator so the titles line up after the property-name column; the two
        /// empty columns match the gap each row leaves before intercept and slope.
        /// </summary>
        protected override string GetHeaderAllObservations (CultureInfo culture)
        {
            string @delim = culture.TextInfo.ListSeparator;
            return
                @delim + Catalog.GetString ("false positive") + @delim +
                Catalog.GetString ("false negative") + @delim +
                Catalog.GetString ("true positive") + @delim +
                Catalog.GetString ("true negative") + @delim +
                @delim + @delim +
				Catalog.GetString ("Intercept") + @delim +
				Catalog.GetString ("Slope");
        }

        
        /// <summary>
        /// All sections are built before the file is opened and overwritten, so a failed lookup
        /// leaves an existing file untouched. Empty sections are skipped, and WriteLine adds a line
        /// break after each.
        /// </summary>
        public override void WriteAllObservationCsv (string file_path, CultureInfo culture, PlsSampleSet pls_sample_set)
        {
            string list_separator = culture.TextInfo.ListSeparator;
            string predictions_string = GetPerformanceTableString (culture, list_separator);
            string outliers_string = GetResponseTableString (pls_sample_set, culture, list_separator);
            string hitlist_string = GetHitListString (pls_sample_set, culture, list_separator);

            using (StreamWriter writer = new StreamWriter (file_path, false))
            {
                if (predictions_string.Length > 0)
                {
                    writer.WriteLine (predictions_string);
                }
                if (outliers_string.Length > 0)
                {
                    writer.WriteLine (outliers_string);
                }
                if (hitlist_string.Length > 0)
                {
                    writer.WriteLine (hitlist_string);
                }
            }
        }       
        
        
        /// <summary>
        /// Casts every entry to PlsDaPerformance, so Performances must hold only that type here.
        /// Each row ends with a separator, and a blank line closes the table.
        /// </summary>
        protected override string GetPerformanceTableString (CultureInfo culture, string list_sep)
        {
            StringBuilder sb = new StringBuilder ();
            sb.AppendLine (GetHeaderAllObservations (culture));
            foreach (KeyValuePair<string, Performance> p in Performances)
            {
                PlsDaPerformance pDa = (PlsDaPerformance)p.Value;
                sb.Append ($"{pDa.PropertyName.ToString (culture)}{list_sep}");
                sb.Append ($"{pDa.FalsePositiveCount.ToString (culture)}{list_sep}");
                sb.Append ($"{pDa.FalseNegativeCount.ToString (culture)}{list_sep}");
                sb.Append ($"{pDa.TruePositiveCount.ToString (culture)}{list_sep}");
                sb.Append ($"{pDa.TrueNegativeCount.ToString (culture)}{list_sep}");
                sb.Append ($"{list_sep}{list_sep}");
                sb.Append ($"{pDa.CorrectionIntercept.ToString ("F4", culture)}{list_sep}");
                sb.Append ($"{pDa.CorrectionSlope.ToString ("F4", culture)}{list_sep}");
                sb.AppendLine ();
            }
            sb.AppendLine ();
            
            return sb.ToString ();
        }


        /// <summary>
        /// Header rows come from the first spectrum only, because the loop breaks after one pass.
        /// All spectra should therefore list the same properties in the same order. Each property
        /// spans two columns, Actual then Predicted.
        /// </summary>
        protected override string GetResponseTableString (PlsSampleSet pls_sample_set, CultureInfo culture, string list_separator)
        {
            StringBuilder sb = new StringBuilder ();
            sb.Append (culture.TextInfo.ListSeparator);
            foreach (KeyValuePair<string, PlsResponses.Response> sr in BinaryResponse.SampleResponses)
            {
                foreach (KeyValuePair<string, double> pr in sr.Value.PropertyResponses)
                {
                    sb.Append ($"{pr.Key.ToString (culture)}{list_separator}{list_separator}");
                }
                sb.AppendLine ();
                
                sb.Append (list_separator);
                foreach (KeyValuePair<string, double> pr in sr.Value.PropertyResponses)
                {
                    sb.Append (Catalog.GetString ("Actual") + list_separator + Catalog.GetString ("Predicted") + list_separator);
                }
                break;
            }
            sb.AppendLine ();
            
            foreach (KeyValuePair<string, PlsResponses.Response> sr in BinaryResponse.SampleResponses)
            {
                sb.Append (sr.Key);
                foreach (KeyValuePair<string, double> pr in sr.Value.PropertyResponses)
                {
                    // The sample id is the text before the first separator; for example, "S1_2"
                    // with a separator of "_" gives "S1".
                    string id_sample = sr.Key.Split (pls_sample_set.IdSampleSeparator, StringSplitOptions.None) [0];
                    // Both the sample and the property must exist in the sample set for this
                    // lookup.
                    string std_ref_value_string = pls_sample_set.SampleSets [id_sample].PlsProperties.Properties [pr.Key].ToString (culture);
                    string pred_res_string = pr.Value.ToString (culture);
                    sb.Append ($"{list_separator}{std_ref_value_string}{list_separator}{pred_res_string}");
                }
                sb.AppendLine ();
            }
            
            sb.AppendLine ();

            return sb.ToString ();
        }


        private string GetHitListString (PlsSampleSet pls_sample_set, CultureInfo culture, string list_separator)
        {
            StringBuilder sb = new StringBuilder ();
            sb.AppendLine ($"{Catalog.GetString ("Spectrum")}{list_separator}{Catalog.GetString ("Actual")}{list_separator}{Catalog.GetString ("Hitlist")}");
            foreach (KeyValuePair<string, Dictionary<string, double>> h in HitList)
            {
                sb.Append (h.Key.ToString (culture));
                string id_sample = h.Key.Split (pls_sample_set.IdSampleSeparator, StringSplitOptions.None) [0];
                // The actual class is the first property whose reference value is exactly 1. If no
                // property has that value, the default key is null and the cell stays empty.
                string hitlist_true_value = pls_sample_set.SampleSets [id_sample].PlsProperties.Properties.FirstOrDefault (x => x.Value == 1 ).Key;
                sb.Append (list_separator + hitlist_true_value);
                sb.Append (list_separator);
                foreach (KeyValuePair<string, double> sm in h.Value)
                {
                    sb.Append ($"{sm.Key}{list_separator}{sm.Value.ToString ("F2", culture)}{list_separator}");
                }
                sb.AppendLine ();
            }
            return sb.ToString ();
        }
    }
}
