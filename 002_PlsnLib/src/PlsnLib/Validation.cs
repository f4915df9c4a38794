/*
 * Holds per-property performance statistics and per-spectrum responses from one model validation,
 * and writes them as CSV using the culture's list separator with F4 or F2 number formats.
 * WriteSummaryCsv writes one row per property and repeats the model settings on each row.
 * WriteAllObservationCsv combines a performance table and a response table; both come from virtual
 * builders, so subclasses can replace either layout. Callers must set PlsResponses and the
 * settings properties before writing. The parameterless constructor leaves Performances null.
 */
using System;
using Obrinex.Unix;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace Obrinex.PlsnLib
{
    [Serializable()]
    public abstract class Validation
    {
        /// <summary>
        /// Leaves every property at its default, including a null Performances; the parameterless
        /// constructors of subclasses use it.
        /// </summary>
        protected Validation ()
        {
        }


        /// <summary>
        /// Starts with an empty Performances map; the other settings keep their defaults until the
        /// caller sets them.
        /// </summary>
        public Validation (string identifier, bool on_sample_mean)
        {
            ModelIdentifier = identifier;
            Performances = new Dictionary<string, Performance> ();
            OnSampleMean = on_sample_mean;
        }


        /// <summary>
        /// Keyed by property name; the enumeration order sets the row order of both performance
        /// tables.
        /// </summary>
        public Dictionary<string, Performance> Performances { get; set; }

        /// <summary>
        /// Identifier of the model validated.
        /// </summary>
        public string ModelIdentifier { get; set; }

        /// <summary>
        /// True if sample mean is validated.
        /// </summary>
        public bool OnSampleMean { get; set; }

        /// <summary>
        /// Type of the replicate treatment before calibration: All, Mean, First or Last.
        /// </summary>
        public SampleRepresentativeType SampleRepresentative { get; set; }

        /// <summary>
        /// Size of the validation set.
        /// </summary>
        public int ValidationSpectraCount { get; set; }
        
        
        public int PlsDimension { get; set; }
        
        public PlsPreprocessingType Preprocessing { get; set; }
        
        /// <summary>
        /// Only written to the summary; nothing in this class computes it.
        /// </summary>
        public int OutliersDetected { get; set; }
        
        /// <summary>
        /// The base response table reads this, so it must be set before the base
        /// WriteAllObservationCsv runs.
        /// </summary>
        public PlsResponses PlsResponses { get; set; }


        /// <summary>
        /// Column titles for the base performance table; the two empty columns mirror the gap each
        /// row leaves before the correction values.
        /// </summary>
        protected virtual string GetHeaderAllObservations (CultureInfo culture)
        {
            string list_separator = culture.TextInfo.ListSeparator;
            StringBuilder sb = new StringBuilder ();
            sb.Append (Catalog.GetString ("Property") + list_separator);
            sb.Append (Catalog.GetString ("Minimum Error") + list_separator);
            sb.Append (Catalog.GetString ("Maximum Error") + list_separator);
            sb.Append (Catalog.GetString ("RMSEP") + list_separator);
            sb.Append (Catalog.GetString ("MSEP") + list_separator);
            sb.Append (Catalog.GetString ("SEP (Standard Error of Prediction)") + list_separator);
            sb.Append (Catalog.GetString ("Bias") + list_separator);
            sb.Append (Catalog.GetString ("RPD (SEP-based)") + list_separator);
            sb.Append (list_separator + list_separator);
            sb.Append (Catalog.GetString ("Correction Bias") + list_separator);
            sb.Append (Catalog.GetString ("Correction Slope"));
            return sb.ToString ();
        }


        /// <summary>
        /// Every title is followed by a separator, which matches the separator written after the
        /// last value of each summary row.
        /// </summary>
        protected static string HeaderSummary (CultureInfo culture)
        {
            string list_separator = culture.TextInfo.ListSeparator;
            
            StringBuilder sb = new StringBuilder ();
            sb.Append (Catalog.GetString ("Model") + list_separator);
            sb.Append (Catalog.GetString ("Property") + list_separator);
            sb.Append (Catalog.GetString ("Preprocessing") + list_separator);
            sb.Append (Catalog.GetString ("Replicates treatment") + list_separator);
            sb.Append (Catalog.GetString ("N predictions") + list_separator);
            sb.Append (Catalog.GetString ("PLS components") + list_separator);
            sb.Append (Catalog.GetString ("Outliers detected") + list_separator);
            sb.Append (Catalog.GetString ("RMSEP") + list_separator);
            sb.Append (Catalog.GetString ("SEP") + list_separator);
            sb.Append (Catalog.GetString ("R2") + list_separator);
            sb.Append (Catalog.GetString ("RPD") + list_separator);
            sb.Append (Catalog.GetString ("Bias") + list_separator);
            sb.Append (Catalog.GetString ("Intercept") + list_separator);
            sb.Append (Catalog.GetString ("Slope") + list_separator);
            sb.Append (Catalog.GetString ("Average GH") + list_separator);
            sb.Append (Catalog.GetString ("Average NH") + list_separator);
            sb.Append (Catalog.GetString ("Predicted Min") + list_separator);
            sb.Append (Catalog.GetString ("Predicted Max") + list_separator);
            sb.Append (Catalog.GetString ("Predicted Mean") + list_separator);
            sb.Append (Catalog.GetString ("Predicted SD") + list_separator);
            sb.Append (Catalog.GetString ("Actual Min") + list_separator);
            sb.Append (Catalog.GetString ("Actual Max") + list_separator);
            sb.Append (Catalog.GetString ("Actual Mean") + list_separator);
            sb.Append (Catalog.GetString ("Actual SD") + list_separator);
            sb.Append (Catalog.GetString ("Actual Span (%)") + list_separator);
            return sb.ToString ();
        }
        

        /// <summary>
        /// Builds the whole file in memory before opening and overwriting it. Each property's row
        /// repeats the model identifier, preprocessing, replicate treatment, counts and dimension,
        /// then adds that property's statistics at four decimals.
        /// </summary>
        public void WriteSummaryCsv (string file_path, CultureInfo culture)
        {     
            string list_separator = culture.TextInfo.ListSeparator;
            string replicates_treatment = GetReplicatesTreatment ();
            
            StringBuilder sb_file = new StringBuilder ();
            sb_file.AppendLine (HeaderSummary (culture));
            foreach (KeyValuePair<string, Performance> p in Performances)
            {
                sb_file.Append ($"{ModelIdentifier}{list_separator}");
                sb_file.Append ($"{p.Value.PropertyName}{list_separator}");
                // Writes the enum name as is, for example SGDerivativeSNV.
                sb_file.Append ($"{Preprocessing}{list_separator}");
                sb_file.Append ($"{replicates_treatment}{list_separator}");
                sb_file.Append ($"{ValidationSpectraCount}{list_separator}");
                sb_file.Append ($"{PlsDimension}{list_separator}");
                sb_file.Append ($"{OutliersDetected}{list_separator}");
                sb_file.Append ($"{p.Value.Rmsep.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.Sep.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.R2.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.Rpd.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.Bias.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.CorrectionIntercept.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.CorrectionSlope.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.AverageGlobalH.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.AverageNeighborhoodH.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.ResponseMin.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.ResponseMax.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.ResponseMean.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.ResponseSD.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.PropertyMin.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.PropertyMax.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.PropertyMean.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.PropertySD.ToString ("F4", culture)}{list_separator}");
                sb_file.Append ($"{p.Value.PropertySpan.ToString ("F4", culture)}{list_separator}");
                sb_file.AppendLine ();
            }
            
            using (StreamWriter writer = new StreamWriter (file_path, false))
            {
                if (sb_file.Length > 0)
                {
                    writer.Write (sb_file);
                }
            }
        }


        /// <summary>
        /// Returns "Mean" whenever validation ran on sample means, whatever SampleRepresentative
        /// holds. Otherwise a SampleRepresentative of Mean is reported as "All", and every other
        /// value by its enum name; for example, First gives "First".
        /// </summary>
        protected string GetReplicatesTreatment ()
        {
            if (OnSampleMean)
            {
                return "Mean";
            }
            else if (SampleRepresentative.Equals (SampleRepresentativeType.Mean))
            {
                return "All";
            }
            else
            {
                return SampleRepresentative.ToString ();
            }
        }


        /// <summary>
        /// Both tables are built before the file is opened, so a failed lookup leaves an existing
        /// file untouched. Empty tables are skipped, and WriteLine adds a line break after each
        /// table.
        /// </summary>
        public virtual void WriteAllObservationCsv (string file_path, CultureInfo culture, PlsSampleSet pls_sample_set)
        {
            string list_separator = culture.TextInfo.ListSeparator;
            string predictions_string = GetPerformanceTableString (culture, list_separator);
            string responses_string = GetResponseTableString (pls_sample_set, culture, list_separator);
            using (StreamWriter writer = new StreamWriter (file_path, false))
            {
                if (predictions_string.Length > 0)
                {
                    writer.WriteLine (predictions_string);
                }
                if (responses_string.Length > 0)
                {
                    writer.WriteLine (responses_string);
                }
            }
        }


        /// <summary>
        /// Writes one row per property, named by the dictionary key, with errors, RMSEP, MSEP, SEP,
        /// bias and RPD at four decimals, two empty columns, then the correction intercept and
        /// slope. A blank line closes the table.
        /// </summary>
        protected virtual string GetPerformanceTableString (CultureInfo culture, string list_separator)
        {
            StringBuilder sb = new StringBuilder ();
            sb.AppendLine (GetHeaderAllObservations (culture));
            foreach (KeyValuePair<string, Performance> p in Performances)
            {
                sb.Append ($"{p.Key.ToString (culture)}{list_separator}");
                sb.Append ($"{p.Value.ErrorMin.ToString ("F4", culture)}{list_separator}");
                sb.Append ($"{p.Value.ErrorMax.ToString ("F4", culture)}{list_separator}");
                sb.Append ($"{p.Value.Rmsep.ToString ("F4", culture)}{list_separator}");
                sb.Append ($"{p.Value.Msep.ToString ("F4", culture)}{list_separator}");
                sb.Append ($"{p.Value.Sep.ToString ("F4", culture)}{list_separator}");
                sb.Append ($"{p.Value.Bias.ToString ("F4", culture)}{list_separator}");
                sb.Append ($"{p.Value.Rpd.ToString ("F4", culture)}{list_separator}");
                sb.Append ($"{list_separator}{list_separator}");
                sb.Append ($"{p.Value.CorrectionIntercept.ToString ("F4", culture)}{list_separator}");
                sb.Append ($"{p.Value.CorrectionSlope.ToString ("F4", culture)}{list_separator}");
                sb.AppendLine ();
            }
            sb.AppendLine ();

            return sb.ToString ();
        }


        /// <summary>
        /// Header rows come from the first spectrum only, so all spectra should list the same
        /// properties in the same order. Each property then gets Predicted, Actual and Residue
        /// columns, followed by four diagnostic columns per spectrum. A null PlsResponses throws
        /// here.
        /// </summary>
        protected virtual string GetResponseTableString (PlsSampleSet pls_sample_set, CultureInfo culture,
		                                                       string list_separator)
        {
            StringBuilder sb = new StringBuilder ();
            sb.Append (list_separator);
            foreach (KeyValuePair<string, PlsResponses.Response> sr in PlsResponses.SampleResponses)
            {
                foreach (KeyValuePair<string, double> pr in sr.Value.PropertyResponses)
                {
                    // Name plus three separators, so it spans its three value columns.
                    sb.Append (pr.Key.ToString (culture) + list_separator + list_separator + list_separator);
                }
                sb.AppendLine ();
                
                sb.Append ($"{Catalog.GetString ("Spectrum")}{list_separator}");
                foreach (KeyValuePair<string, double> pr in sr.Value.PropertyResponses)
                {
                    sb.Append ($"{Catalog.GetString ("Predicted")}{list_separator}{Catalog.GetString ("Actual")}{list_separator}{Catalog.GetString ("Residue")}{list_separator}");
                }
                sb.Append ($"{Catalog.GetString ("Neighborhood H")}{list_separator}");
                sb.Append ($"{Catalog.GetString ("Leverage normalized (H)")}{list_separator}");
                sb.Append ($"{Catalog.GetString ("SRE normalized (S)")}{list_separator}");
                sb.Append (Catalog.GetString ("Outlier"));
                // The first entry is enough to build the header.
                break;
            }
            sb.AppendLine ();

            foreach (KeyValuePair<string, PlsResponses.Response> sr in PlsResponses.SampleResponses)
            {
                sb.Append (sr.Key.ToString (culture));
                foreach (KeyValuePair<string, double> pr in sr.Value.PropertyResponses)
                {
                    double temp2 = pr.Value;

                    // The sample id is the text before the first underscore; for example, "A12_3"
                    // gives "A12". Here the underscore is fixed rather than taken from
                    // IdSampleSeparator.
                    string id_sample = sr.Key.Split (new string [] { "_" }, StringSplitOptions.None) [0];
                    string std_ref_value_string = pls_sample_set.SampleSets [id_sample].PlsProperties.Properties [pr.Key].ToString ("F2", culture);
                    string pred_res_string = temp2.ToString ("F2", culture);
                    // Residue is actual minus predicted; for example, actual 5.20 and predicted
                    // 4.95 give 0.25.
                    string diff_string = (pls_sample_set.SampleSets [id_sample].PlsProperties.Properties [pr.Key] - temp2).ToString("F2", culture);
                    sb.Append ($"{list_separator}{pred_res_string}{list_separator}{std_ref_value_string}{list_separator}{diff_string}");
                }
                sb.Append ($"{list_separator}{sr.Value.NeighborhoodH.ToString ("F2", culture)}");
                sb.Append ($"{list_separator}{sr.Value.LeverageNormalized.ToString ("F2", culture)}");
                sb.Append ($"{list_separator}{sr.Value.SreNormalized.ToString ("F2", culture)}");
                sb.Append ($"{list_separator}{sr.Value.GetOutlierString ()}");
                sb.AppendLine ();
            }
            return sb.ToString ();
        }
    }
}
