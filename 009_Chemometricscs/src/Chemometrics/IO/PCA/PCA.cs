/*
 * Reads and writes PCA identification models as text: a header of "# key=value" lines, a delimiter
 * line, then the transformation matrix rows, the centering vector and per-identity rows of mean
 * spectra and score vectors. Read walks the header one line at a time. It offers each line to
 * ParseLine with one key after another and treats InvalidDataException as "not this key", then
 * reads the numeric body with the list separator of the culture named in the header. Write emits
 * the current layout in fixed en-US, Write2_6 emits the older 2.6 layout, and ReadVersion1_x reads
 * a keyless, fixed-order legacy layout. The Culture property and the Parser key constants are
 * shared by every reader and writer, so key text written on one side must match what the other
 * side searches for.
 */
using Obrinex.Chemometrics.Method;
using Obrinex.Chemometrics.Method.PCA;
using Obrinex.Spectroscopy;
using static Obrinex.Spectroscopy.DataSet;
using Obrinex.Spectroscopy.Method;
using Obrinex.Unix;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrinex.Chemometrics.IO.PCA
{
    /// <summary>
    /// Offers only static entry points and holds no instance state; shared settings come from the
    /// constants, the Culture property and the Parser keys at the end of the class.
    /// </summary>
    public class PCA
    {
        /// <summary>
        /// Written into every header by Write. Read compares only the part before the first dot
        /// with the file's version. With "3.2", a file stating 3.0 or 3.9 is accepted, while 2.5 or
        /// 4.0 throws unless mismatches are ignored.
        /// </summary>
        public const string VERSION = "3.2";

        /// <summary>
        /// Used when opening legacy models (VERSION < 3.0). Since legacy models do not have an ID, a name for the model, regardless of unknown or user-defined, has to be found.
        /// </summary>
        private const string UNKNOWN_MODEL_ID = "UNKNOWN";

        /// <summary>
        /// Reads PCA model
        /// </summary>
        /// <param name="file_path">The path of the file to be read.</param>
        /// <param name="is_template">Set this to false to read full model. If this is true, then only meta data will be read; wavelengths, projection dimension and transformation matrix as well as PCA dimension will be ignored.</param>
        /// <param name="ignore_version_mismatch">Set this to true, if model contains version != PCA (2.6, 3.0). However, this version mismatch may lead to unexpected behavior.</param>
        /// <returns></returns>
        public static PcaModel Read(string file_path, bool is_template = false, bool ignore_version_mismatch = false)
        {
            using FileStream stream = File.Open(file_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The file is opened read-only with FileShare.Read, so other readers may keep it open
            // at the same time; it is disposed once the stream overload has consumed it.
            return Read(stream, is_template, ignore_version_mismatch);
        }

        /// <summary>
        /// Reads PCA model
        /// </summary>
        /// <param name="fstream"></param>
        /// <param name="is_template">Set this to false to read full model. If this is true, then only meta data will be read; wavelengths, projection dimension and transformation matrix as well as PCA dimension will be ignored.</param>
        /// <param name="ignore_version_mismatch">Set this to true, if model contains version != PCA (2.6, 3.0). However, this version mismatch may lead to unexpected behavior.</param>
        /// <returns></returns>
        public static PcaModel Read(Stream fstream, bool is_template, bool ignore_version_mismatch)
        {
            using StreamReader tr = new(fstream);

            // Set when the header reports version 2.6. It switches the outlier factor to a square
            // root and makes every body row after the centering vector a score row, since such
            // files have no mean-spectrum rows.
            bool is_v2_6 = false;

            // Filled field by field from the header lines; any property without a matching line
            // keeps whatever default PcaModel gives it.
            PcaModel? pca_model = new();

            // Header parsing starts in fixed en-US and switches to the file's own culture once its
            // culture line is seen, so lines before that line are parsed with en-US separators.
            CultureInfo culture = Culture;

            // Splits the numeric body rows. It is rebuilt whenever the culture changes, so the
            // body is split with the file's list separator, a comma for en-US; the separator is
            // used as a regex pattern.
            Regex regex_list_separator = new(culture.TextInfo.ListSeparator);

            String? line;

            // A header that never reaches the delimiter line is refused, because the body sections
            // after it are located only by position.
            bool found_header_delimiter = false;

            // The two MSC lists are kept apart until the header ends, since the model gets an
            // MscParameter only when both lines were present; one without the other is dropped.
            List<double>? msc_wavelengths = null;
            List<double>? msc_means = null;

            // read meta information
            while ((line = tr.ReadLine()) != null)
            {
                // The delimiter ends the header; the line itself is consumed, and body reading
                // starts on the next line.
                if (line == Parser.HeaderDelimiter)
                {
                    found_header_delimiter = true;
                    break;
                }

                // Guards against decimal points in a comma-decimal culture. Example: after a
                // culture line naming a culture whose decimal separator is a comma, a line ending
                // in "=0.5" holds the digit-dot-digit pattern and throws. Version and identifier
                // lines are exempt, so "3.2" passes. Before any culture line the culture is en-US,
                // whose separator is a dot, so the check cannot fire there.
                if (!line.Contains(Strings.PCA_VERSION + "=") && !line.Contains(Strings.IDENTIFIER + "=") &&
                    culture.NumberFormat.NumberDecimalSeparator == "," && Regex.IsMatch(line, @"\d\.\d"))
                {
                    throw new FormatException(Catalog.GetString("Found invalid number of decimal separators in header line:") + " " + line);
                }

                // Each try below offers the line to ParseLine with one key. A missing key throws
                // InvalidDataException and falls through to the next try, while any other
                // exception, such as a malformed number, leaves Read. The first key found anywhere
                // in the line wins, so the order of these tries decides where a line lands.
                try
                {
                    string pca_version = (string)ParseLine(line, Parser.PcaVersion, culture);

                    // A 2.6 file is always accepted, whatever the caller passed. Forcing the flag
                    // here also lets the missing Model ID of such files fall back to UNKNOWN at
                    // the end.
                    if (pca_version == "2.6")
                    {
                        ignore_version_mismatch = true;
                        is_v2_6 = true;
                    }

                    // Only major versions are compared. Example: VERSION "3.2" against "3.0"
                    // compares "3" with "3" and passes; against "2.5" it compares "2" with "3" and
                    // throws. That FormatException is not an InvalidDataException, so the catch
                    // below does not swallow it.
                    if (pca_version.Split('.')[0] != VERSION.Split('.')[0] && !ignore_version_mismatch)
                    {
                        throw new FormatException(String.Format(Catalog.GetString("Version mismatch: Cannot parse PCA version {0}."), pca_version));
                    }

                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    // The culture line replaces the culture used for all later header lines and
                    // for the body, and the separator regex is rebuilt to match; the culture name
                    // is also kept on the model.
                    culture = new CultureInfo((string)ParseLine(line, Parser.Culture, culture));
                    pca_model.Culture = culture.ToString();
                    regex_list_separator = new Regex(culture.TextInfo.ListSeparator);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    // A timestamp that does not fit Parser.DateTimeFormat makes ParseLine throw
                    // FormatException, which ends the read instead of skipping the line.
                    pca_model.Timestamp = (DateTime)ParseLine(line, Parser.CreationTime, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    pca_model.Name = (string)ParseLine(line, Parser.Identifier, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    pca_model.ModelId = (string)ParseLine(line, Parser.ModelId, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    pca_model.SubstanceType = (SubstanceType)ParseLine(line, Parser.SubstanceType, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    // AddRange appends, so a header with two wavelength lines yields both lists
                    // joined rather than only the last one.
                    pca_model.InputWavelengths.AddRange((List<double>)ParseLine(line, Parser.InputWavelengths, culture));
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    // Only collected here; its length is checked against the wavelength count
                    // after the header, when both lists are complete.
                    pca_model.WeightingVector.AddRange((List<double>)ParseLine(line, Parser.WeightingVector, culture));
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    msc_wavelengths = (List<double>)ParseLine(line, Parser.MscWavelengths, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    msc_means = (List<double>)ParseLine(line, Parser.MscMeans, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    pca_model.Preprocessing = (PcaPreprocessingType)ParseLine(line, Parser.Preconditioner, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    // ParseLine returns the three values in file order. Example with en-US:
                    // "2,11,1" sets polynomial order 2, window size 11 and derivative order 1.
                    int[] sg = (int[])ParseLine(line, Parser.SgParameters, culture);
                    pca_model.PolynomialOrder = sg[0];
                    pca_model.WindowSize = sg[1];
                    pca_model.DerivativeOrder = sg[2];
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    pca_model.Algorithm = (PcaAlgorithm)ParseLine(line, Parser.Algorithm, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    pca_model.MatchFactor = (double)ParseLine(line, Parser.MatchFactor, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    // 2.6 files store the square of the outlier factor, which is also what
                    // Write2_6 writes; the root restores the model value. Example: a stored 4
                    // becomes 2.
                    if (is_v2_6)
                    {
                        pca_model.OutlierFactor = Math.Sqrt((double)ParseLine(line, Parser.OutlierFactor, culture));
                    }
                    else
                    {
                        pca_model.OutlierFactor = (double)ParseLine(line, Parser.OutlierFactor, culture);
                    }

                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    pca_model.SignificanceThreshold = (double)ParseLine(line, Parser.SignificanceThreshold, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    pca_model.ConfidenceThreshold = (double)ParseLine(line, Parser.ConfidenceThreshold, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    pca_model.CorrelationThreshold = (double)ParseLine(line, Parser.CorrelationThreshold, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    pca_model.RankingLimit = (int)ParseLine(line, Parser.RankingLimit, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    // Each such line adds one set. Its seven fields follow the order Write emits:
                    // ID, match factor, outlier factor, significance, confidence and correlation
                    // thresholds, then ranking limit.
                    pca_model.AddParameterSet((PcaModel.ParameterSet)ParseLine(line, Parser.ParameterSet, culture));
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    // Sets how many matrix rows are read after the header and how many values each
                    // identity score row must carry.
                    pca_model.ProjectionDimension = (int)ParseLine(line, Parser.ProjectionDimension, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                try
                {
                    pca_model.PcaDimension = (int)ParseLine(line, Parser.PcaDimension, culture);
                    continue;
                }
                catch (InvalidDataException) { }

                // A line that matched no key is accepted only if it is a bare "#" or starts with
                // the fix-PCA-dimension prefix; that prefixed line is tolerated, but its value is
                // not stored. Any other text is rejected, so a misspelled key fails the read
                // instead of being ignored.
                if (!line.StartsWith("# " + Parser._FixPcaDimension, StringComparison.InvariantCulture) &&
                    line.Trim() != "#")
                {
                    throw new FormatException(String.Format(Catalog.GetString("Invalid line in model header: {0}"), " " + line));
                }
            }

            if (!found_header_delimiter)
            {
                throw new FormatException(Catalog.GetString("Header is not complete."));
            }

            // An empty weighting vector means none is used; otherwise it needs one weight per
            // input wavelength. Example: 200 wavelengths with 199 weights throws.
            if (pca_model.WeightingVector.Count > 0 && pca_model.InputWavelengths.Count != pca_model.WeightingVector.Count)
            {
                throw new InvalidDataException(Catalog.GetString("Dimension of weighting vector does not match selected input wavelengths."));
            }

            if (msc_wavelengths != null && msc_means != null)
            {
                pca_model.MscParameter = new MscParameter(msc_wavelengths, msc_means);
            }

            // Templates stop after the header. The rest of the stream is drained, and the model is
            // returned without matrix, centering vector or identities, and without the Model ID
            // check further down.
            if (is_template)
            {
                tr.ReadToEnd();

                return pca_model;
            }

            // Example: projection dimension 3 and 200 wavelengths give a 3 x 200 matrix, read from
            // the next three lines.
            int projection_dimension = pca_model.ProjectionDimension;

            double[,] t_matrix_arr = new double[projection_dimension, pca_model.InputWavelengths.Count];

            // read transformation matrix T
            for (int i = 0; i < projection_dimension; i++)
            {
                if ((line = tr.ReadLine()) == null)
                {
                    throw new FormatException(Catalog.GetString("Cannot read Transformation Matrix."));
                }

                // The writers end every value with a separator, so a row splits into one field
                // more than there are wavelengths. That trailing empty field is never read,
                // because only the first Count fields are parsed. A row with too few fields fails
                // on the index and is reported as a FormatException.
                string[] value_list = regex_list_separator.Split(line);

                for (int j = 0; j < pca_model.InputWavelengths.Count; j++)
                {
                    try
                    {
                        // The style accepts a sign, a decimal point and an exponent, so values
                        // such as "-1.230000E-03" from Write parse, while thousands separators and
                        // surrounding spaces are rejected.
                        t_matrix_arr[i, j] = double.Parse(value_list[j],
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                            culture);
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException(
                            string.Format(Catalog.GetString("Cannot read Transformation Matrix: {0}"), ex.Message), ex);
                    }
                }
            }

            pca_model.TMatrix = (DenseMatrix)Matrix<double>.Build.DenseOfArray(t_matrix_arr);

            // The centering vector is a single line with one value per input wavelength, read by
            // the same rules as a matrix row.
            double[] xcent_arr = new double[pca_model.InputWavelengths.Count];

            // read xcent vector
            if ((line = tr.ReadLine()) == null)
            {
                throw new FormatException(Catalog.GetString("Cannot read Xcent Vector."));
            }

            {
                string[] value_list = regex_list_separator.Split(line);

                for (int i = 0; i < pca_model.InputWavelengths.Count; i++)
                {
                    try
                    {
                        xcent_arr[i] = double.Parse(value_list[i],
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                            culture);
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException(
                            string.Format(Catalog.GetString("Cannot read Xcent Vector: {0}"), ex.Message), ex);
                    }
                }
            }

            pca_model.XCenter = new DenseVector(xcent_arr);

            // A projection dimension of 3 with a PCA dimension of 5 is rejected here, after the
            // matrix and the vector have already been read.
            if (pca_model.ProjectionDimension < pca_model.PcaDimension)
            {
                throw new InvalidDataException(Catalog.GetString(
                    "Projection dimension count must not be less than PCA dimension."));
            }

            int total_scores_count = 0;
            int total_identities_count = 0;
            // Holds the ID of the previous mean-spectrum row. A row whose ID differs from it
            // starts a new identity with its mean spectrum, and rows repeating it are that
            // identity's scores. Starting empty makes the first data row a mean row.
            string id_name_last = string.Empty;

            // read models
            while ((line = tr.ReadLine()) != null)
            {
                // Trailing semicolons are stripped before splitting, so in a culture whose
                // separator is ';' a row ending in one yields no empty trailing fields.
                line = line.TrimEnd(';');

                string[] value_list = regex_list_separator.Split(line);

                // A row with a single field, such as a blank line, carries no data and is skipped.
                if (value_list.Length != 1)
                {
                    string id_name_current = value_list[0];

                    // The length rule applies only to score rows: those with the same ID as the
                    // last mean row, and every row of a 2.6 file. Such a row holds the ID,
                    // projection_dimension scores and optionally a full name. Example with
                    // dimension 3: "A,1,2,3" and "A,1,2,3,Name" pass, while "A,1,2" throws. This
                    // throw sits outside the try, so it stays an InvalidDataException.
                    if (value_list.Length != (projection_dimension + 1) &&
                        value_list.Length != (projection_dimension + 2) &&
                        (id_name_current == id_name_last || is_v2_6))
                    {
                        throw new InvalidDataException(Catalog.GetString(
                            "Cannot read substance data: Wrong projection dimension."));
                    }

                    try
                    {
                        // Mean-spectrum row: every field after the ID becomes one spectrum value
                        // paired with the input wavelengths. The choice compares only with the
                        // previous mean row, so an ID that reappears after another identity's rows
                        // counts as a new mean row and meets the duplicate check below.
                        if (id_name_current != id_name_last && !is_v2_6)
                        {
                            List<double> emx_d = new();

                            for (uint i = 1; i < value_list.Length; i++)
                            {
                                emx_d.Add(double.Parse(value_list[i],
                                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                                    culture));
                            }

                            // The throw is inside the try, so the caller receives it wrapped in a
                            // FormatException.
                            if (pca_model.Identities.ContainsKey(id_name_current))
                            {
                                throw new InvalidDataException(string.Format(Catalog.GetString("Identity with ID {0} already exists."), id_name_current));
                            }

                            DataSet mean_spectrum = new(pca_model.InputWavelengths, emx_d);

                            PcaModel.Identity identity = new(
                                id_name_current,
                                projection_dimension,
                                pca_model.PcaDimension,
                                mean_spectrum);

                            pca_model.Identities.Add(id_name_current, identity);
                            total_identities_count++;

                            id_name_last = id_name_current;
                        }
                        else
                        {
                            // Only the first projection_dimension values after the ID form the
                            // score; an extra last field is the optional full name, handled below.
                            List<double> em = new();

                            for (uint i = 1; i < projection_dimension + 1; i++)
                            {
                                em.Add(double.Parse(value_list[i],
                                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                                    culture));
                            }

                            // Only 2.6 rows reach this point with an unknown ID, because in newer
                            // files the mean row registers the identity first; identities created
                            // here have no mean spectrum.
                            if (!pca_model.Identities.ContainsKey(id_name_current))
                            {
                                PcaModel.Identity new_identity = new(
                                    id_name_current,
                                    projection_dimension,
                                    pca_model.PcaDimension,
                                    null);

                                pca_model.Identities.Add(id_name_current, new_identity);
                                total_identities_count++;
                            }

                            pca_model.Identities[id_name_current].Scores.Add(em);

                            // A full name is appended only for rows that carry one, so FullNames
                            // lines up with Scores only when every score row has a name or none
                            // does.
                            if (value_list.Length == projection_dimension + 2)
                            {
                                pca_model.Identities[id_name_current].FullNames.Add(value_list[projection_dimension + 1]);
                            }

                            total_scores_count++;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException(
                            string.Format(Catalog.GetString("Cannot read Identity data: {0}"), ex.Message), ex);
                    }
                }
            }

            // Checked after the body, so a legacy file is read in full first. Without a Model ID
            // line the model gets UNKNOWN when mismatches are ignored, which 2.6 files always are;
            // otherwise the read fails.
            if (string.IsNullOrEmpty(pca_model.ModelId))
            {
                if (ignore_version_mismatch)
                {
                    pca_model.ModelId = UNKNOWN_MODEL_ID;
                }
                else
                {
                    throw new FormatException(Catalog.GetString("Cannot find Model ID in PCA file."));
                }
            }

            return pca_model;
        }

        /// <summary>
        /// Writes a complete PCA model
        /// </summary>
        /// <param name="file_path">Path where to write the model.</param>
        /// <param name="model">PCA model.</param>
        /// <param name="use_full_names">If true, then writes full names into model file. This option does not write the model in a version i.e. {@link #VERSION} that can be read by App, since full names are only needed to report the identified substance to users.</param>
        public static void Write(string file_path, PcaModel model, bool use_full_names = false)
        {
            // Passes is_template as false, so this overload always writes the full body.
            Write(file_path, model, use_full_names, false);
        }

        /// <summary>
        /// Writes a complete PCA model
        /// </summary>
        /// <param name="file_path">Path where to write the model.</param>
        /// <param name="model">PCA model.</param>
        /// <param name="use_full_names">If true, then writes full names into model file.</param>
        /// <param name="is_template">If true, then writes only model meta data without logic (i.e. no transformation matrix nor numerous score(s)).</param>
        public static void Write(string file_path, PcaModel model, bool use_full_names = false, bool is_template = false)
        {
            // Any other extension is replaced: "model.txt" becomes "model.pca", and "model" gets
            // ".pca" appended. The comparison ignores case, so "MODEL.PCA" is kept as it is.
            if (!Path.GetExtension(file_path).Equals(".pca", StringComparison.CurrentCultureIgnoreCase))
            {
                file_path = Path.ChangeExtension(file_path, ".pca");
            }

            using FileStream fstream = new(file_path, FileMode.Create, FileAccess.Write);
            // FileMode.Create truncates an existing file, so a failed write leaves a partial model
            // behind.
            Write(fstream, model, use_full_names, is_template);
        }

        /// <summary>
        /// Joins the three Savitzky-Golay values with the culture's list separator, in the order
        /// Read expects. Example with en-US: 2, 11 and 1 give "2,11,1".
        /// </summary>
        public static string ConvertSgParametersToString(PcaModel model, CultureInfo culture)
        {
            StringBuilder sb = new();
            sb.AppendFormat("{0}{1}{2}{3}{4}",
                model.PolynomialOrder,
                culture.TextInfo.ListSeparator,
                model.WindowSize,
                culture.TextInfo.ListSeparator,
                model.DerivativeOrder
            );
            return sb.ToString();
        }

        /// <summary>
        /// Writes a complete PCA model
        /// </summary>
        /// <param name="fstream"></param>
        /// <param name="model">PCA model.</param>
        /// <param name="use_full_names">If true, then writes full names into model file.</param>
        /// <param name="is_template">If true, then writes only model meta data without logic (i.e. no transformation matrix nor numerous score(s)).</param>
        public static void Write(Stream fstream, PcaModel model, bool use_full_names = false, bool is_template = false)
        {
            using StreamWriter tw = new(fstream);

            // The header always declares and uses fixed en-US, whatever culture the model was read
            // in, so Read switches to en-US for the body. Each key line is "# " plus a Strings
            // constant plus "=", the same text Parser and ParseLine search for.
            tw.WriteLine("#");
            tw.WriteLine("# " + Strings.PCA_VERSION + "=" + VERSION);
            tw.WriteLine("# " + Strings.CULTURE + "=" + Culture.ToString());
            // ':' in a custom format stands for the current culture's time separator, both here
            // and in ParseLine's ParseExact. Timestamps therefore follow the running thread's
            // culture, not the file culture.
            tw.WriteLine("# " + Strings.CREATION_TIME + "=" + model.Timestamp.ToString(Parser.DateTimeFormat));
            tw.WriteLine("# " + Strings.IDENTIFIER + "=" + model.Name);
            tw.WriteLine("# " + Strings.MODEL_ID + "=" + model.ModelId);
            tw.WriteLine("# " + Strings.SUBSTANCE_TYPE + "=" + model.SubstanceType.ToString());
            // Formatted by FactorAnalysis with Parser.Range as the range mark, the same "-" that
            // ParseLine hands to WavelengthsFromString.
            tw.WriteLine("# " + Strings.INPUT_WAVELENGTHS + "=" + FactorAnalysis.WavelengthsToString(
                model.InputWavelengths, Parser.Range, Culture));

            if (model.WeightingVector.Count > 0)
            {
                tw.Write("# " + Strings.WEIGHTING_VECTOR + "=");

                // The loop covers InputWavelengths.Count - 1 weights and the last weight is
                // written after it, so the weighting vector must be exactly as long as the
                // wavelength list, the rule Read enforces. Example: 3 wavelengths with weights 1,
                // 2 and 3 give "1,2,3".
                for (int i = 0; i < model.InputWavelengths.Count - 1; ++i)
                {
                    tw.Write("{0}{1}", model.WeightingVector[i].ToString(Culture), Culture.TextInfo.ListSeparator);
                }

                tw.WriteLine(model.WeightingVector[model.WeightingVector.Count - 1].ToString(Culture));
            }

            if (model.MscParameter != null)
            {
                // Written as two parallel lists, X values as MSC wavelengths and Y values as MSC
                // means; Read rebuilds MscParameter only when both lines are present.
                tw.WriteLine("# " + Strings.MSC_WAVELENGTHS + "=" + string.Join(Culture.TextInfo.ListSeparator, model.MscParameter.Means.X.Select(x => x.ToString(Culture))));
                tw.WriteLine("# " + Strings.MSC_MEANS + "=" + string.Join(Culture.TextInfo.ListSeparator, model.MscParameter.Means.Y.Select(y => y.ToString(Culture))));
            }

            tw.Write("# " + Strings.PRECONDITIONER + "=");
            tw.WriteLine(model.Preprocessing.ToString());
            tw.WriteLine("# " + Strings.SG_PARAMETERS + "=" + ConvertSgParametersToString(model, Culture));
            tw.Write("# " + Strings.ALGORITHM + "=");
            tw.WriteLine(model.Algorithm.ToString());
            tw.Write("# " + Strings.MATCH_FACTOR + "=");
            tw.WriteLine(model.MatchFactor.ToString(Culture));
            tw.Write("# " + Strings.OUTLIER_FACTOR + "=");
            tw.WriteLine(model.OutlierFactor.ToString(Culture));
            tw.Write("# " + Strings.SIGNIFICANCE_THRESHOLD + "=");
            tw.WriteLine(model.SignificanceThreshold.ToString(Culture));
            tw.Write("# " + Strings.CONFIDENCE_THRESHOLD + "=");
            tw.WriteLine(model.ConfidenceThreshold.ToString(Culture));
            tw.Write("# " + Strings.CORRELATION_THRESHOLD + "=");
            tw.WriteLine(model.CorrelationThreshold.ToString(Culture));
            tw.Write("# " + Strings.RANKING_LIMIT + "=");
            tw.WriteLine(model.RankingLimit.ToString(Culture));

            // One line per set with seven fields, in the order ParseLine reads them back by index
            // 0 to 6; the format string holds seven values and six separators.
            foreach (PcaModel.ParameterSet ps in model.ParameterSets.Values)
            {
                tw.Write("# " + Strings.PARAMETER_SET + "=");
                tw.WriteLine("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}{11}{12}",
                    ps.Id, Culture.TextInfo.ListSeparator,
                    ps.MatchFactor.ToString(Culture), Culture.TextInfo.ListSeparator,
                    ps.OutlierFactor.ToString(Culture), Culture.TextInfo.ListSeparator,
                    ps.SignificanceThreshold.ToString(Culture), Culture.TextInfo.ListSeparator,
                    ps.ConfidenceThreshold.ToString(Culture), Culture.TextInfo.ListSeparator,
                    ps.CorrelationThreshold.ToString(Culture), Culture.TextInfo.ListSeparator,
                    ps.RankingLimit.ToString());
            }

            tw.Write("# " + Strings.PROJECTION_DIMENSION + "=");
            tw.WriteLine(model.ProjectionDimension.ToString());
            tw.Write("# " + Strings.PCA_DIMENSION + "=");
            tw.WriteLine(model.PcaDimension.ToString());
            tw.WriteLine("#");
            // Must follow the last header line, since Read stops its header scan at this line.
            tw.WriteLine(Parser.HeaderDelimiter);

            // Template files end right after the header; Read with is_template set drains whatever
            // follows anyway.
            if (is_template)
            {
                return;
            }

            // write transformation matrix T
            for (int i = 0; i < model.ProjectionDimension; ++i)
            {
                for (int j = 0; j < model.InputWavelengths.Count; ++j)
                {
                    // Every value, including the last in a row, is followed by a separator; Read
                    // ignores the resulting trailing field. The format keeps six decimals in
                    // exponent form, so 0.00123 becomes "1.230000E-03" and values are stored to
                    // seven significant digits.
                    tw.Write("{0}{1}", model.TMatrix[i, j].ToString("#.000000E+00", Culture), Culture.TextInfo.ListSeparator);
                }

                tw.WriteLine();
            }

            // Progress goes to standard output, not to the model stream.
            Console.WriteLine("Wrote transformation matrix: {0}x{1}",
                model.ProjectionDimension, model.InputWavelengths.Count);

            // write xcent vector
            for (int i = 0; i < model.InputWavelengths.Count; ++i)
            {
                tw.Write("{0}{1}", model.XCenter[i].ToString("#.000000E+00", Culture), Culture.TextInfo.ListSeparator);
            }

            tw.WriteLine();

            Console.WriteLine("Wrote Xcent vector: 1x{0}", model.InputWavelengths.Count);

            int total_scores_count = 0;

            // write models
            foreach (PcaModel.Identity identity in model.Identities.Values)
            {
                // Each identity writes its mean-spectrum row first and then one row per score;
                // Read depends on this order, taking the first row of a new ID as the mean row.
                // Every identity needs a MeanSpectrum here, as its Count and Y values are read.
                tw.Write(identity.Id);

                for (int i = 0; i < identity.MeanSpectrum.Count; i++)
                {
                    tw.Write("{0}{1}", Culture.TextInfo.ListSeparator, identity.MeanSpectrum.Y[i].ToString("#.000000E+00", Culture));
                }

                tw.WriteLine();

                for (int i = 0; i < identity.Scores.Count; ++i)
                {
                    List<double> score = identity.Scores[i];

                    tw.Write(identity.Id);

                    for (int j = 0; j < score.Count; ++j)
                    {
                        tw.Write("{0}{1}", Culture.TextInfo.ListSeparator, score[j].ToString("#.000000E+00", Culture));
                    }

                    // The full name is indexed by score position, so a non-empty FullNames needs
                    // at least as many entries as Scores. Without use_full_names, rows hold only
                    // the ID and the scores.
                    if (use_full_names && identity.FullNames.Count > 0)
                    {
                        tw.Write("{0}{1}", Culture.TextInfo.ListSeparator, identity.FullNames[i]);
                    }

                    tw.WriteLine();

                    ++total_scores_count;
                }
            }

            Console.WriteLine("Wrote {0} scores for {1} identities.", total_scores_count, model.Identities.Count);
        }

        /// <summary>
        /// Write the model
        /// </summary>
        /// <param name="file_path">Path where to write the model.</param>
        /// <param name="model">Model.</param>
        // Note: This method is basically just here for historical reasons, but may be convenient when creating a template.
        public static void Write2_6(string file_path, PcaModel model)
        {
            // Same extension rule as Write: anything but ".pca", in any case, is replaced by
            // ".pca".
            if (!Path.GetExtension(file_path).Equals(".pca", StringComparison.CurrentCultureIgnoreCase))
            {
                file_path = Path.ChangeExtension(file_path, ".pca");
            }

            using FileStream fstream = new(file_path, FileMode.Create, FileAccess.Write);
            Write2_6(fstream, model);
        }

        /// <summary>
        /// Write a complete PCA model
        /// </summary>
        /// <param name="stream">Stream where to write the model.</param>
        /// <param name="pca_model">PCA model.</param>
        public static void Write2_6(Stream stream, PcaModel pca_model)
        {
            using StreamWriter tw = new(stream);

            // Writes the 2.6 layout: no Model ID or MSC lines, and a squared outlier factor.
            // Reading such a file back sets is_v2_6, takes the square root and names the model
            // UNKNOWN.
            tw.WriteLine("#");
            tw.WriteLine("# " + Strings.PCA_VERSION + "=2.6");
            tw.WriteLine("# " + Strings.CULTURE + "=" + Culture.ToString());
            tw.WriteLine("# " + Strings.CREATION_TIME + "=" + pca_model.Timestamp.ToString(Parser.DateTimeFormat));
            tw.WriteLine("# " + Strings.IDENTIFIER + "=" + pca_model.Name);
            tw.WriteLine("# " + Strings.SUBSTANCE_TYPE + "=" + pca_model.SubstanceType.ToString());

            // write wavelengths range
            tw.Write("# " + Strings.INPUT_WAVELENGTHS + "=");
            {
                // Collapses runs of wavelengths with steps of at most 1 into "start-end" pairs
                // joined by the list separator. Example: 400, 401, 402, 410, 411 gives
                // "400-402,410-411", and an isolated 405 appears as "405-405". At least one
                // wavelength is needed, since index 0 is read first.
                double w1 = pca_model.InputWavelengths[0];
                tw.Write(w1.ToString(Culture));

                for (int i = 1; i < pca_model.InputWavelengths.Count; i++)
                {
                    if (pca_model.InputWavelengths[i] - w1 > 1)
                    {
                        tw.Write("-{0}{1}{2}", w1.ToString(Culture), Culture.TextInfo.ListSeparator,
                            pca_model.InputWavelengths[i].ToString(Culture));
                    }

                    w1 = pca_model.InputWavelengths[i];
                }

                tw.WriteLine("-{0}", pca_model.InputWavelengths[^1].ToString(Culture));
            }

            if (pca_model.WeightingVector.Count > 0)
            {
                tw.Write("# " + Strings.WEIGHTING_VECTOR + "=");

                for (int i = 0; i < pca_model.InputWavelengths.Count - 1; i++)
                {
                    tw.Write("{0}{1}", pca_model.WeightingVector[i].ToString(Culture), Culture.TextInfo.ListSeparator);
                }

                tw.WriteLine(pca_model.WeightingVector[pca_model.WeightingVector.Count - 1].ToString(Culture));
            }

            tw.Write("# " + Strings.PRECONDITIONER + "=");
            tw.WriteLine(pca_model.Preprocessing.ToString());
            tw.Write("# " + Strings.SG_PARAMETERS + "=");
            tw.WriteLine("{0}{1}{2}{3}{4}",
                pca_model.PolynomialOrder, Culture.TextInfo.ListSeparator,
                pca_model.WindowSize, Culture.TextInfo.ListSeparator,
                pca_model.DerivativeOrder
            );
            tw.Write("# " + Strings.ALGORITHM + "=");
            tw.WriteLine(pca_model.Algorithm.ToString());
            tw.Write("# " + Strings.MATCH_FACTOR + "=");
            tw.WriteLine(pca_model.MatchFactor.ToString(Culture));
            tw.Write("# " + Strings.OUTLIER_FACTOR + "=");
            // Squared on write. Read takes the square root for 2.6 files, so a factor of 2 is
            // stored as 4 and read back as 2.
            tw.WriteLine(Math.Pow(pca_model.OutlierFactor, 2).ToString(Culture));
            tw.Write("# " + Strings.SIGNIFICANCE_THRESHOLD + "=");
            tw.WriteLine(pca_model.SignificanceThreshold.ToString(Culture));
            tw.Write("# " + Strings.CONFIDENCE_THRESHOLD + "=");
            tw.WriteLine(pca_model.ConfidenceThreshold.ToString(Culture));
            tw.Write("# " + Strings.CORRELATION_THRESHOLD + "=");
            tw.WriteLine(pca_model.CorrelationThreshold.ToString(Culture));
            tw.Write("# " + Strings.RANKING_LIMIT + "=");
            tw.WriteLine(pca_model.RankingLimit.ToString(Culture));

            foreach (PcaModel.ParameterSet ps in pca_model.ParameterSets.Values)
            {
                tw.Write("# " + Strings.PARAMETER_SET + "=");
                tw.WriteLine("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}{11}{12}",
                    ps.Id, Culture.TextInfo.ListSeparator,
                    ps.MatchFactor.ToString(Culture), Culture.TextInfo.ListSeparator,
                    ps.OutlierFactor.ToString(Culture), Culture.TextInfo.ListSeparator,
                    ps.SignificanceThreshold.ToString(Culture), Culture.TextInfo.ListSeparator,
                    ps.ConfidenceThreshold.ToString(Culture), Culture.TextInfo.ListSeparator,
                    ps.CorrelationThreshold.ToString(Culture), Culture.TextInfo.ListSeparator,
                    ps.RankingLimit.ToString());
            }

            tw.Write("# " + Strings.PROJECTION_DIMENSION + "=");
            tw.WriteLine(pca_model.ProjectionDimension.ToString());
            tw.Write("# " + Strings.PCA_DIMENSION + "=");
            tw.WriteLine(pca_model.PcaDimension.ToString());
            tw.WriteLine("#");
            // Written as a literal rather than from Parser.HeaderDelimiter, so Read finds the end
            // of this header only while that constant holds the same text.
            tw.WriteLine("<<HEADER_DELIMITER>>");

            // write transformation matrix T
            for (int i = 0; i < pca_model.ProjectionDimension; ++i)
            {
                for (int j = 0; j < pca_model.InputWavelengths.Count; ++j)
                {
                    tw.Write("{0}{1}",
                        pca_model.TMatrix[i, j].ToString("#.000000E+00", Culture), Culture.TextInfo.ListSeparator);
                }

                tw.WriteLine();
            }

            Console.WriteLine("Wrote transformation matrix: {0}x{1}",
                pca_model.ProjectionDimension, pca_model.InputWavelengths.Count);

            // write xcent vector
            for (int i = 0; i < pca_model.InputWavelengths.Count; ++i)
            {
                tw.Write("{0}{1}",
                    pca_model.XCenter[i].ToString("#.000000E+00", Culture), Culture.TextInfo.ListSeparator);
            }

            tw.WriteLine();

            Console.WriteLine("Wrote Xcent vector: 1x{0}", pca_model.InputWavelengths.Count);

            int total_scores_count = 0;

            // write models
            foreach (PcaModel.Identity identity in pca_model.Identities.Values)
            {
                // Only score rows are written, with no mean-spectrum rows or full names, matching
                // Read's 2.6 path, where every row is a score row.
                foreach (List<double> score in identity.Scores)
                {
                    tw.Write(identity.Id);

                    for (int i = 0; i < score.Count; ++i)
                    {
                        tw.Write("{0}{1}",
                            Culture.TextInfo.ListSeparator, score[i].ToString("#.000000E+00", Culture));
                    }

                    tw.WriteLine();
                    ++total_scores_count;
                }
            }

            Console.WriteLine("Wrote {0} scores for {1} identities.",
                total_scores_count, pca_model.Identities.Count);
        }

        /// <summary>
        /// Parses a line from the header and returns the parameter of the given param name
        /// </summary>
        /// <param name="line"></param>
        /// <param name="param_name"></param>
        private static object ParseLine(string line, string param_name, CultureInfo culture)
        {
            // The key, prefixed with "# ", is used as a regex pattern, and the line is split on
            // it; output[1] is the text after the key. Example: "# KEY=0.5" split on "# KEY="
            // gives "" and "0.5". A line without the key stays in one piece and throws
            // InvalidDataException, which Read takes as a signal to try the next key.
            Regex regex_param = new("# " + param_name);
            string[] output = regex_param.Split(line);

            // Used by the list-valued keys and built from the culture Read is using at that
            // moment.
            Regex regex_list_separator = new(culture.TextInfo.ListSeparator);

            if (output.Length <= 1)
            {
                throw new InvalidDataException();
            }

            switch (param_name)
            {
                case Parser.Identifier:
                case Parser.ModelId:
                case Parser.PcaVersion:
                case Parser.Culture:
                    return output[1];

                case Parser.CreationTime:
                    DateTime time;

                    try
                    {
                        // Parsed with the current thread's date format info, the same one Write
                        // uses when formatting the timestamp.
                        time = DateTime.ParseExact(output[1], Parser.DateTimeFormat, DateTimeFormatInfo.CurrentInfo);
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException(
                            String.Format("Cannot parse header line: Invalid time format: {0}", output[1]), ex);
                    }

                    return time;

                case Parser.SubstanceType:
                    return (SubstanceType)Enum.Parse(typeof(SubstanceType), output[1]);

                case Parser.InputWavelengths:
                    // Range expansion is done by FactorAnalysis, with "-" as the range mark.
                    return FactorAnalysis.WavelengthsFromString(output[1], "-", culture);

                case Parser.WeightingVector:
                case Parser.MscWavelengths:
                case Parser.MscMeans:
                    {
                        // Every piece must parse as a number. An empty piece, such as one from a
                        // trailing separator, throws FormatException, which Read does not catch.
                        string[] str_list = regex_list_separator.Split(output[1]);
                        List<double> list = [];

                        foreach (string s in str_list)
                        {
                            list.Add(double.Parse(s, culture));
                        }

                        return list;
                    }

                case Parser.Preconditioner:
                    return (PcaPreprocessingType)Enum.Parse(typeof(PcaPreprocessingType), output[1]);

                case Parser.SgParameters:

                    // Expects at least three separated integers; fewer raise
                    // IndexOutOfRangeException, which also ends the read. The integers are parsed
                    // with the thread's current culture, not the file culture.
                    return new int[]
                    {
                        int.Parse(regex_list_separator.Split(output[1])[0]),
                        int.Parse(regex_list_separator.Split(output[1])[1]),
                        int.Parse(regex_list_separator.Split(output[1])[2])
                    };

                case Parser.Algorithm:
                    return (PcaAlgorithm)Enum.Parse(typeof(PcaAlgorithm), output[1]);

                case Parser.OutlierFactor:
                case Parser.MatchFactor:
                case Parser.SignificanceThreshold:
                case Parser.ConfidenceThreshold:
                case Parser.CorrelationThreshold:
                    return double.Parse(output[1], culture);

                case Parser.RankingLimit:
                case Parser.PcaDimension:
                case Parser.ProjectionDimension:
                    // Parsed without a culture argument, so the thread's current culture applies.
                    return int.Parse(output[1]);

                case Parser.ParameterSet:
                    // Fields 0 to 6 of the value are the ID, five doubles in the file culture,
                    // then the ranking limit; the value is split again for each field.
                    return new PcaModel.ParameterSet(regex_list_separator.Split(output[1])[0])
                    {
                        MatchFactor = double.Parse(regex_list_separator.Split(output[1])[1], culture),
                        OutlierFactor = double.Parse(regex_list_separator.Split(output[1])[2], culture),
                        SignificanceThreshold = double.Parse(regex_list_separator.Split(output[1])[3], culture),
                        ConfidenceThreshold = double.Parse(regex_list_separator.Split(output[1])[4], culture),
                        CorrelationThreshold = double.Parse(regex_list_separator.Split(output[1])[5], culture),
                        RankingLimit = int.Parse(regex_list_separator.Split(output[1])[6])
                    };

                default:
                    // Reached only when Read passes a key this switch lacks. It is not an
                    // InvalidDataException, so it ends the read.
                    throw new ArgumentException("Cannot parse header line: Unknown regexp.");
            }
        }

        public static PcaModel ReadVersion1_x(string file_path)
        {
            // Reads the full legacy model, not only its header.
            return ReadVersion1_x(file_path, false);
        }

        /// <summary>
        /// Reads a PCA model in the legacy 1.x format
        /// </summary>
        /// <param name="file_path">The path of the file to be read.</param>
        /// <param name="is_template">If true, then only meta data will be read.</param>
        public static PcaModel ReadVersion1_x(string file_path, bool is_template)
        {
            // The legacy layout has no keys. Values come in a fixed line order: wavelengths,
            // preconditioner, Savitzky-Golay parameters, algorithm, match factor, threshold,
            // dimensions, then matrix rows, centering vector and score rows. Decimal values use
            // fixed en-US, and no Model ID, name or culture is read.
            FileInfo file_info = new(file_path);

            using StreamReader tr = file_info.OpenText();

            PcaModel pca_model = new();

            Regex regex_list_separator = new(Culture.TextInfo.ListSeparator);

            string? line;

            // read wavelength ranges
            if ((line = tr.ReadLine()) == null)
            {
                tr.Close();
                throw new Exception("Cannot read wavelengths");
            }

            // Each field is a "min-max" range. An empty field ends the list, so a trailing
            // separator does no harm.
            foreach (string range in regex_list_separator.Split(line))
            {
                if (string.IsNullOrEmpty(range))
                {
                    break;
                }

                Regex regex_range = new("-");
                string[] limits = regex_range.Split(range);

                if (limits.Length != 2)
                {
                    tr.Close();
                    throw new Exception("Cannot parse wavelength range");
                }

                Console.WriteLine("Wavelength range: " + range);

                double min_wavelength = double.Parse(limits[0], Culture);
                double max_wavelength = double.Parse(limits[1], Culture);

                // Ranges must strictly increase, so a single-value range such as "400-400" is
                // rejected.
                if (!(min_wavelength < max_wavelength))
                {
                    tr.Close();
                    throw new Exception("Cannot read wavelengths: Invalid range");
                }

                // Steps by 1 from min while below max, then appends max itself. Example:
                // "400-403.5" gives 400, 401, 402, 403 and 403.5, while "400-402" gives 400, 401
                // and 402.
                for (double wavelength = min_wavelength; wavelength < max_wavelength; wavelength++)
                {
                    pca_model.InputWavelengths.Add(wavelength);
                }

                pca_model.InputWavelengths.Add(max_wavelength);
            }

            if (pca_model.InputWavelengths.Count == 0)
            {
                tr.Close();
                throw new Exception("Cannot read wavelengths");
            }

            // read preconditioner
            if ((line = tr.ReadLine()) == null)
            {
                tr.Close();
                throw new Exception("Cannot read PCA preconditioner");
            }

            try
            {
                // Stored 1-based in the file and shifted to the 0-based enum value, so "1" becomes
                // the member with value 0; the algorithm line below uses the same shift.
                pca_model.Preprocessing = (PcaPreprocessingType)(int.Parse(regex_list_separator.Split(line)[0]) - 1);
                Console.WriteLine("Preconditioner: " + Enum.GetName(typeof(PcaPreprocessingType), pca_model.Preprocessing));
            }
            catch (Exception ex)
            {
                tr.Close();
                throw new Exception(string.Format("Cannot read PCA preconditioner: {0}", ex.Message), ex);
            }

            // read Savitzky-Golay parameters
            if ((line = tr.ReadLine()) == null)
            {
                tr.Close();
                throw new Exception("Cannot read Savitzky-Golay parameters");
            }

            try
            {
                // Same three-value order as the keyed header: polynomial order, window size,
                // derivative order.
                pca_model.PolynomialOrder = int.Parse(regex_list_separator.Split(line)[0]);
                pca_model.WindowSize = int.Parse(regex_list_separator.Split(line)[1]);
                pca_model.DerivativeOrder = int.Parse(regex_list_separator.Split(line)[2]);
                Console.WriteLine("Polynomial order: " + pca_model.PolynomialOrder.ToString());
                Console.WriteLine("Window size: " + pca_model.WindowSize.ToString());
                Console.WriteLine("Derivative order: " + pca_model.DerivativeOrder.ToString());
            }
            catch (Exception ex)
            {
                tr.Close();
                throw new Exception(string.Format("Cannot read Savitzky-Golay parameters: {0}", ex.Message), ex);
            }

            // read algorithm
            if ((line = tr.ReadLine()) == null)
            {
                tr.Close();
                throw new Exception("Cannot read PCA algorithm");
            }

            try
            {
                pca_model.Algorithm = (PcaAlgorithm)(int.Parse(regex_list_separator.Split(line)[0]) - 1);
                Console.WriteLine("Algorithm: " + Enum.GetName(typeof(PcaAlgorithm), pca_model.Algorithm));
            }
            catch (Exception ex)
            {
                tr.Close();
                throw new Exception(string.Format("Cannot read PCA algorithm: {0}", ex.Message), ex);
            }

            // read match factor
            if ((line = tr.ReadLine()) == null)
            {
                tr.Close();
                throw new Exception("Cannot read match factor");
            }

            try
            {
                // The style lacks AllowLeadingSign, so a negative match factor fails to parse; the
                // threshold below follows the same rule.
                pca_model.MatchFactor = double.Parse(regex_list_separator.Split(line)[0],
                    NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, Culture);
                Console.WriteLine("Match factor: " + pca_model.MatchFactor.ToString("f5"));
            }
            catch (Exception ex)
            {
                tr.Close();
                throw new Exception(string.Format("Cannot read match factor: {0}", ex.Message), ex);
            }

            // read threshold
            if ((line = tr.ReadLine()) == null)
            {
                tr.Close();
                throw new Exception("Cannot read threshold");
            }

            try
            {
                // The single legacy threshold is stored as the significance threshold.
                pca_model.SignificanceThreshold = double.Parse(regex_list_separator.Split(line)[0],
                    NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, Culture);
                Console.WriteLine("Threshold: " + pca_model.SignificanceThreshold.ToString("f3"));
            }
            catch (Exception ex)
            {
                tr.Close();
                throw new Exception(string.Format("Cannot read threshold: {0}", ex.Message), ex);
            }

            // read dimensions
            if ((line = tr.ReadLine()) == null)
            {
                tr.Close();
                throw new Exception("Cannot read PCA dimension");
            }

            int projection_dimension;

            try
            {
                // uint.Parse rejects negative dimensions before the cast. The first field is the
                // projection dimension and the second is the PCA dimension.
                projection_dimension = (int)uint.Parse(regex_list_separator.Split(line)[0]);
                pca_model.PcaDimension = (int)uint.Parse(regex_list_separator.Split(line)[1]);
                pca_model.ProjectionDimension = projection_dimension;
                Console.WriteLine("Projection dimension: " + projection_dimension.ToString());
                Console.WriteLine("PCA dimension: " + pca_model.PcaDimension.ToString());
            }
            catch (Exception ex)
            {
                tr.Close();
                throw new Exception(string.Format("Cannot read PCA dimension: {0}", ex.Message), ex);
            }

            // Template reads return after the dimensions; the using declaration still closes the
            // reader.
            if (is_template)
            {
                return pca_model;
            }

            double[,] t_matrix_arr = new double[projection_dimension, pca_model.InputWavelengths.Count];

            // read transformation matrix T
            for (int i = 0; i < projection_dimension; i++)
            {
                if ((line = tr.ReadLine()) == null)
                {
                    tr.Close();
                    throw new Exception("Cannot read transformation matrix");
                }

                string[] value_list = regex_list_separator.Split(line);

                for (int j = 0; j < pca_model.InputWavelengths.Count; j++)
                {
                    try
                    {
                        t_matrix_arr[i, j] = double.Parse(value_list[j],
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                            Culture);
                    }
                    catch (Exception ex)
                    {
                        tr.Close();
                        throw new Exception(string.Format("Cannot read transformation matrix: {0}", ex.Message), ex);
                    }
                }
            }

            Console.WriteLine("Transformation matrix: {0}x{1}", projection_dimension, pca_model.InputWavelengths.Count);

            pca_model.TMatrix = (DenseMatrix)Matrix<double>.Build.DenseOfArray(t_matrix_arr);

            double[] xcent_arr = new double[pca_model.InputWavelengths.Count];

            // read xcent vector
            if ((line = tr.ReadLine()) == null)
            {
                tr.Close();
                throw new Exception("Cannot read Xcent vector");
            }

            {
                string[] value_list = regex_list_separator.Split(line);

                for (int i = 0; i < pca_model.InputWavelengths.Count; i++)
                {
                    try
                    {
                        xcent_arr[i] = double.Parse(value_list[i],
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                            Culture);
                    }
                    catch (Exception ex)
                    {
                        tr.Close();
                        throw new Exception(string.Format("Cannot read Xcent vector: {0}", ex.Message), ex);
                    }
                }
            }

            Console.WriteLine("Xcent vector: 1x{0}", pca_model.InputWavelengths.Count);

            pca_model.XCenter = new DenseVector(xcent_arr);

            int total_projections_count = 0;
            int total_distributions_count = 0;

            // read distributions
            while ((line = tr.ReadLine()) != null)
            {
                line = line.TrimEnd(';');

                string[] value_list = regex_list_separator.Split(line);

                // Single-field rows are skipped. Every other row must hold the ID plus exactly
                // projection_dimension scores, with no mean-spectrum or full-name fields.
                if (value_list.Length == 1)
                {
                    continue;
                }

                if (value_list.Length != projection_dimension + 1)
                {
                    tr.Close();
                    throw new Exception("Cannot read substance data: Wrong projection dimension.");
                }

                try
                {
                    string id_name = value_list[0];

                    List<double> score = new();

                    for (int i = 1; i < projection_dimension + 1; i++)
                    {
                        score.Add(double.Parse(value_list[i],
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                            Culture));
                    }

                    // A row with a known ID adds a score to that identity wherever it appears in
                    // the file, while in Read the ID must repeat on consecutive rows.
                    if (pca_model.Identities.ContainsKey(id_name))
                    {
                        pca_model.Identities[id_name].Scores.Add(score);
                    }
                    else
                    {
                        PcaModel.Identity identity = new(id_name, projection_dimension, pca_model.PcaDimension, null);
                        identity.Scores.Add(score);
                        pca_model.Identities.Add(id_name, identity);
                        total_distributions_count++;
                    }

                    Console.WriteLine("Distribution: " + id_name);
                    total_projections_count++;
                }
                catch (Exception ex)
                {
                    tr.Close();
                    throw new Exception(string.Format("Cannot read distribution data: {0}", ex.Message), ex);
                }
            }

            Console.WriteLine("Successfully read {0} projections for {1} distributions.",
                total_projections_count, total_distributions_count);

            tr.Close();

            return pca_model;
        }

        /// <summary>
        /// Fixed en-US culture for all writing and as the starting culture of Read; its list
        /// separator is a comma and its decimal separator a dot.
        /// </summary>
        private static CultureInfo Culture { get; } = new CultureInfo("en-US");

        /// <summary>
        /// Each header key is a Strings constant plus "="; ParseLine prefixes "# ", matching the "#
        /// KEY=" lines the writers emit.
        /// </summary>
        private struct Parser
        {
            // static class not supported -> struct as a workaround
            public const string PcaVersion = Strings.PCA_VERSION + "=";
            public const string Culture = Strings.CULTURE + "=";
            public const string CreationTime = Strings.CREATION_TIME + "=";
            public const string Identifier = Strings.IDENTIFIER + "=";
            public const string ModelId = Strings.MODEL_ID + "=";
            public const string SubstanceType = Strings.SUBSTANCE_TYPE + "=";
            public const string InputWavelengths = Strings.INPUT_WAVELENGTHS + "=";
            public const string WeightingVector = Strings.WEIGHTING_VECTOR + "=";
            public const string Preconditioner = Strings.PRECONDITIONER + "=";
            public const string SgParameters = Strings.SG_PARAMETERS + "=";
            public const string MscWavelengths = Strings.MSC_WAVELENGTHS + "=";
            public const string MscMeans = Strings.MSC_MEANS + "=";
            public const string Algorithm = Strings.ALGORITHM + "=";
            public const string MatchFactor = Strings.MATCH_FACTOR + "=";
            public const string OutlierFactor = Strings.OUTLIER_FACTOR + "=";
            public const string SignificanceThreshold = Strings.SIGNIFICANCE_THRESHOLD + "=";
            public const string ConfidenceThreshold = Strings.CONFIDENCE_THRESHOLD + "=";
            public const string CorrelationThreshold = Strings.CORRELATION_THRESHOLD + "=";
            public const string RankingLimit = Strings.RANKING_LIMIT + "=";
            public const string ProjectionDimension = Strings.PROJECTION_DIMENSION + "=";
            public const string PcaDimension = Strings.PCA_DIMENSION + "=";
            public const string ParameterSet = Strings.PARAMETER_SET + "=";
            /// <summary>
            /// Carries no "=", since Read compares it with whole lines instead of handing it to
            /// ParseLine.
            /// </summary>
            public const string HeaderDelimiter = Strings.HEADER_DELIMITER;
            /// <summary>
            /// Shared by Write, Write2_6 and ParseLine so that timestamps round-trip.
            /// </summary>
            public const string DateTimeFormat = "yyyy-MM-dd_HH:mm:ss";
            public const string Range = "-";
            /// <summary>
            /// Prefix of a header line that Read tolerates without storing its value.
            /// </summary>
            public const string _FixPcaDimension = Strings.FIX_PCA_DIMENSION;
        }
    }
}
