/*
 * Reads and writes PLS model template files: a header of "# KEY=value" lines, a delimiter line,
 * then optional body sections, each introduced by a "<<...>>" marker line. ReadFromLines parses
 * the header into the public properties and cross-checks them. It then hands each body section to
 * a Read... helper, which starts on the line after the marker and returns the index just past the
 * lines it consumed. The header has to be parsed first, because every body reader sizes its
 * matrices from PropertyNames, Wavelengths, MaxPlsDimension or NoObservationsCount and splits
 * fields with TemplateListSepRegex. Read finally returns a Pls1Model, Pls2Model or PlsDaModel
 * chosen by the algorithm and built from this instance, while Write and Create emit only the
 * header part.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Obrinex.Unix;
using Obrinex.Common.LogWriter;
using Obrinex.Spectroscopy.Method;
using MathNet.Numerics.LinearAlgebra.Double;

namespace Obrinex.PlsnLib
{
    /// <summary>
    /// Every parsed value lives in a property with a private setter, so a Template is filled only
    /// from inside this class. The model returned by Read receives the whole instance and takes its
    /// values from these properties.
    /// </summary>
    public class Template
    {
        /// <summary>
        /// A file's PLS_VERSION must equal this text exactly; any other value, older or newer,
        /// aborts parsing with a FormatException. Create writes this value into the headers it
        /// produces.
        /// </summary>
        const string version              = "1.5.0";
        /// <summary>
        /// Every header line begins with this marker. ReadFromLines splits on it and parses
        /// whatever text remains as KEY=value.
        /// </summary>
        const string HEADER_PREFIX        = "#";
        /// <summary>
        /// Header keys. The trimmed text before '=' must match one of these exactly and
        /// case-sensitively; anything else reaches the default branch of the header switch, which
        /// rejects the whole file.
        /// </summary>
        const string PLS_VERSION          = "PLS_VERSION";
        const string CULTURE              = "CULTURE";
        const string CREATION_TIME        = "CREATION_TIME";
        const string IDENTIFIER           = "IDENTIFIER";
        const string SUBSTANCE_TYPE       = "SUBSTANCE_TYPE";
        const string INPUT_WAVELENGTHS    = "INPUT_WAVELENGTHS";
        const string PRECONDITIONER       = "PRECONDITIONER";
        const string SG_PARAMETERS        = "SG_PARAMETERS";
        const string SAMPLE_REPRESENTATIVE = "SAMPLE_REPRESENTATIVE";
        const string CORRECTION_SLOPE     = "CORRECTION_SLOPE";
        const string CORRECTION_BIAS      = "CORRECTION_BIAS";
        const string PROPERTY_NAME        = "PROPERTY_NAME";
        const string PROPERTY_UNIT        = "PROPERTY_UNIT";
        const string PREDICTION_LIMIT     = "PREDICTION_LIMIT";
        public  const string ALGORITHM           = "ALGORITHM";
        const string CROSS_VALIDATION     = "CROSS_VALIDATION";
        const string NO_SEGMENTS          = "NO_SEGMENTS";
        const string NO_REPETITIONS       = "NO_REPETITIONS";
        const string T_OUTLIER_THRESHOLD  = "T_OUTLIER_THRESHOLD";
        const string D_OUTLIER_THRESHOLD  = "D_OUTLIER_THRESHOLD";
        const string H_OUTLIER_THRESHOLD  = "H_OUTLIER_THRESHOLD";
        const string S_OUTLIER_THRESHOLD  = "S_OUTLIER_THRESHOLD";
        const string R_PACKAGE            = "R_PACKAGE";
        const string PLS_COMPONENTS       = "PLS_COMPONENTS";
        const string MAX_PLS_COMPONENTS   = "MAX_PLS_COMPONENTS";

        /// <summary>
        /// Used by Create and Write for CREATION_TIME. The underscore keeps the value free of
        /// spaces, and the reader turns it back into a space before calling DateTime.TryParse.
        /// </summary>
        public const string DATE_TIME_FORMAT = "yyyy-MM-dd_HH:mm:ss";

        // Content of the template file
        const string HEADER_DELIMITER      = "<<HEADER_DELIMITER>>";
        /// <summary>
        /// Body section markers, compared against the trimmed line. The marker text differs from
        /// the constant name in two cases: the coefficient marker carries "(B)", and SSE_LOO is
        /// written as PRESS_LOO.
        /// </summary>
        const string COEFF_MATRIX_CUMULATED = "<<COEFF_MATRIX_CUMULATED(B)>>";
        const string OFFSET_CUMULATED      = "<<OFFSET_CUMULATED(B0)>>";
        const string PROJECTION_MATRIX     = "<<PROJECTION_MATRIX>>";
        const string SCORE_VALUES          = "<<SCORE_VALUES>>";
        const string XMEANS                = "<<XMEANS>>";
        const string YMEANS                = "<<YMEANS>>";
        const string SSE_CAL               = "<<SSE_CAL>>";
        const string NSPEC                 = "<<NSPEC>>";
        const string TT_INV                = "<<TTinv>>";
        const string MEAN_LEVERAGE         = "<<MEAN_LEVERAGE>>";
        const string MAX_LEVERAGE          = "<<MAX_LEVERAGE>>";
        const string MEAN_SRE              = "<<MEAN_SRE>>";
        const string SSE_LOO               = "<<PRESS_LOO>>";
        const string MIN_PROPERTY          = "<<MIN_PROPERTY>>";
        const string MAX_PROPERTY          = "<<MAX_PROPERTY>>";

        /// <summary>
        /// Kept as a field rather than a property, because the CREATION_TIME branch passes it to
        /// DateTime.TryParse as an out argument, which a property cannot be.
        /// </summary>
        public DateTime CreationTime;

        public string   FileName                            { get; private set; }

        public string   PlsVersion                          { get; private set; }
        /// <summary>
        /// Set to the current culture when the object is built. It is handed to the model
        /// constructors and copied into TemplateCulture by Create. It is independent of the culture
        /// the file declares.
        /// </summary>
        public CultureInfo Culture                          { get; private set; }
        /// <summary>
        /// The culture named by the CULTURE key. Its list separator and number format govern every
        /// list and number in the file. It stays null until CULTURE has been read or Create has
        /// run.
        /// </summary>
        public CultureInfo TemplateCulture                  { get; private set; }
        /// <summary>
        /// A regex whose pattern is the template culture's list separator text. Body readers split
        /// data lines with it, and Write and Create turn it back into the separator text through
        /// ToString.
        /// </summary>
        public Regex    TemplateListSepRegex                { get; private set; }
        public string   Identifier                          { get; private set; }
        public SubstanceType SubstanceType                  { get; private set; }
        /// <summary>
        /// Holds one entry per integer wavelength, expanded from the INPUT_WAVELENGTHS ranges in
        /// file order. Its Count sets the number of fields read per line in the coefficient,
        /// projection and XMEANS sections.
        /// </summary>
        public List<double> Wavelengths                     { get; private set; }
        public PlsPreprocessingType Preprocessor            { get; private set; }
        public SgFilterInfo SgFilter                        { get; private set; }
        public SampleRepresentativeType SampleRepresentative { get; private set; }
        /// <summary>
        /// Per-property lists, in the same order as PropertyNames. ReadFromLines requires the slope
        /// and bias lists to have exactly PropertyNames.Count entries, and the limit list too when
        /// any limit is given.
        /// </summary>
        public List<double> CorrectionSlopes                { get; private set; }
        public List<double> CorrectionBiases                { get; private set; }
        public List<string> PropertyNames                   { get; private set; }
        public List<string> PropertyUnits                   { get; private set; }
        /// <summary>
        /// Each entry is a two-element array holding the lower and then the upper bound of one
        /// property.
        /// </summary>
        public List<double[]> PredictionLimits              { get; private set; }
        public PlsAlgorithmType Algorithm                   { get; private set; }
        public PlsCrossValidationType CrossValidation       { get; private set; }
        /// <summary>
        /// Index 0 is the outer and index 1 the inner cross-validation segment count. The array
        /// stays {0, 0} when NO_SEGMENTS is absent, and no cross-validation rule accepts that.
        /// </summary>
        public int[]    SegmentCounts                       { get; private set; }
        public int      RepetitionCounts                    { get; private set; }
        /// <summary>
        /// NaN means the key was absent. IsOutlierThresholdComplete becomes true only when none of
        /// the four thresholds is NaN.
        /// </summary>
        public double   TOutlierThreshold                   { get; private set; } = double.NaN;
        public double   DOutlierThreshold                   { get; private set; } = double.NaN;
        public double   HOutlierThreshold                   { get; private set; } = double.NaN;
        public double   SOutlierThreshold                   { get; private set; } = double.NaN;
        public string   RPackage                            { get; private set; }

        /// <summary>
        /// Must not exceed MaxPlsDimension; both stay 0 when their keys are missing.
        /// </summary>
        public int      PlsDimension                        { get; private set; }
        /// <summary>
        /// Sets how many blocks, lines or rows and columns the coefficient, offset, projection,
        /// score, SSE_CAL, TTinv and PRESS_LOO sections hold.
        /// </summary>
        public int      MaxPlsDimension                     { get; private set; }
        public bool     IsOutlierThresholdComplete          { get; private set; }
        /// <summary>
        /// Becomes true only after a coefficient section has been read.
        /// </summary>
        public bool     IsCalibrated                        { get; private set; }
        public bool     HasPredictionLimit                  { get; private set; }
        /// <summary>
        /// Becomes true when the PRESS_LOO section yields at least one vector, which needs
        /// MaxPlsDimension to be above zero.
        /// </summary>
        public bool     HasPdfPredictionIntervalPrerequisites { get; private set; }

        /// <summary>
        /// Read from the NSPEC section and used as the row count of ScoreMatrix.
        /// </summary>
        public int      NoObservationsCount                 { get; private set; }

        // Model
        public List<Matrix> Bs                              { get; private set; }
        /// <summary>
        /// Bs and B0s hold MaxPlsDimension + 1 coefficient matrices of size properties ×
        /// wavelengths and as many offset vectors of length properties, in the order of the stacked
        /// blocks in the file.
        /// </summary>
        public List<Vector> B0s                             { get; private set; }
        /// <summary>
        /// Wavelengths × MaxPlsDimension; each data line of its section becomes one column.
        /// </summary>
        public Matrix   PMatrix                             { get; private set; }
        /// <summary>
        /// NoObservationsCount × MaxPlsDimension, with one file line per row.
        /// </summary>
        public Matrix   ScoreMatrix                         { get; private set; }
        /// <summary>
        /// One-row matrices: one value per wavelength for XMeansMatrix and one per property for
        /// YMeansMatrix.
        /// </summary>
        public Matrix   XMeansMatrix                        { get; private set; }
        public Matrix   YMeansMatrix                        { get; private set; }
        /// <summary>
        /// MaxPlsDimension vectors, each holding one value per property.
        /// </summary>
        public List<Vector> SseCalibrationValues            { get; private set; }
        /// <summary>
        /// MaxPlsDimension × MaxPlsDimension; data line k of its section is stored as column k.
        /// </summary>
        public Matrix   TtInv                               { get; private set; }
        /// <summary>
        /// One value per property each, read from a single line.
        /// </summary>
        public Vector   MinProperty                         { get; private set; }
        public Vector   MaxProperty                         { get; private set; }
        public double   MeanLeverage                        { get; private set; }
        public double   MaxLeverage                         { get; private set; }
        public double   MeanSre                             { get; private set; }
        /// <summary>
        /// MaxPlsDimension vectors, each holding one value per property, read from the PRESS_LOO
        /// section.
        /// </summary>
        public List<Vector> SseLooValues                    { get; private set; }

        /// <summary>
        /// Starts every list empty so that header keys can append to them. TemplateCulture and
        /// TemplateListSepRegex stay null, so a file has to name its CULTURE before any key that
        /// splits lists or parses numbers.
        /// </summary>
        public Template()
        {
            Culture             = CultureInfo.CurrentCulture;
            Wavelengths         = new List<double>();
            CorrectionSlopes    = new List<double>();
            CorrectionBiases    = new List<double>();
            PropertyNames       = new List<string>();
            PropertyUnits       = new List<string>();
            PredictionLimits    = new List<double[]>();
            SegmentCounts       = new int[2];
            Bs                  = new List<Matrix>();
            B0s                 = new List<Vector>();

            IsCalibrated        = false;
            HasPdfPredictionIntervalPrerequisites = false;
            HasPredictionLimit  = false;
        }

        public PlsModel Read(FileInfo fi)
        {
            // Delegates to the path overload, so FileName is recorded as the full path.
            return Read(fi.FullName);
        }

        public PlsModel Read(string file_name)
        {
            // Recorded before the file is opened, because several cross-check errors quote it.
            // Calling Read(Stream) directly leaves it unchanged.
            FileName = file_name;
            // FileMode.Open throws when the file does not exist. The stream is disposed once
            // parsing finishes or fails.
            using (var fs = File.Open(file_name, FileMode.Open, FileAccess.Read))
                return Read(fs);
        }

        public PlsModel Read(Stream stream)
        {
            // Decodes the stream as UTF-8. Disposing the reader also disposes the stream passed
            // in.
            using var r = new StreamReader(stream, Encoding.UTF8);
            // Splitting on both CR and LF with RemoveEmptyEntries means a CRLF pair leaves no
            // empty entry and blank lines vanish entirely. The body loop's stop on an empty line
            // therefore only fires for lines that contain whitespace alone.
            var lines = r.ReadToEnd().Split(['\n', '\r'], System.StringSplitOptions.RemoveEmptyEntries).ToList();
            return ReadFromLines(lines);
        }

        /// <summary>
        /// Works in three phases: header lines up to the delimiter, cross-checks of the header
        /// values, then the body sections. The order matters because body readers size their
        /// matrices from header values. Returns a model of the class that matches Algorithm, built
        /// from this Template.
        /// </summary>
        internal PlsModel ReadFromLines(List<string> lines)
        {
            // Holds the position of the delimiter so that body parsing can start on the line after
            // it.
            int index = 0;

            for (int i = 0; i < lines.Count; i++)
            {
                // The comparison is exact and does not trim. A delimiter line with surrounding
                // spaces falls through as a header line without '=' and is skipped.
                if (lines[i].Equals(HEADER_DELIMITER))
                {
                    index = i;
                    break;
                }

                // "# KEY=v" splits into the single entry "KEY=v" and a lone "#" into none. A line
                // without the prefix, such as "KEY=v", also gives one entry and is accepted. Text
                // containing a second '#' yields several entries and the line is ignored.
                var entries = lines[i].Trim().Split([HEADER_PREFIX], StringSplitOptions.RemoveEmptyEntries);
                // A one-element placeholder, so that lines not split further fail the Length >= 2
                // test below and are skipped.
                string[] items = new string[1];

                if (entries.Length == 1)
                {
                    if (Settings.VerboseMode)
                        Console.WriteLine("In template " + entries[0].Trim());

                    // Empty pieces are dropped, so "KEY=" yields one piece; that line is skipped
                    // and the property keeps its default. A value containing another '=' keeps
                    // only the text before that second '='.
                    items = entries[0].Trim().Split(["="], StringSplitOptions.RemoveEmptyEntries);
                }

                if (items.Length >= 2)
                {
                    var item     = items[0].Trim();
                    var argument = items[1].Trim();

                    // A repeated list-valued key (wavelengths, slopes, biases, names, units,
                    // limits) appends to what was already read, while a repeated scalar key
                    // overwrites the earlier value.
                    switch (item)
                    {
                        case PLS_VERSION:

                            PlsVersion = argument;

                            // Only an exact match leaves the case; any other version falls through
                            // to the throw.
                            if (version == PlsVersion)
                                break;

                            throw new FormatException(string.Format(Catalog.GetString("Version mismatch: Cannot parse PLS template version '{0}'. Current version is '{1}'"), PlsVersion, version));

                        case CULTURE:

                            // Constructing a CultureInfo from an unknown name throws, and that
                            // exception is not wrapped here.
                            TemplateCulture = new CultureInfo(argument);
                            // The separator text is used as a regex pattern for splitting body
                            // lines later on.
                            TemplateListSepRegex = new Regex(TemplateCulture.TextInfo.ListSeparator);

                            break;

                        case CREATION_TIME:

                            // Reverses the underscore of DATE_TIME_FORMAT. TryParse then
                            // interprets the text in the current culture, not in TemplateCulture.
                            string correct_DateTime = argument.Replace("_", " ");

                            if (!DateTime.TryParse(correct_DateTime, out CreationTime))
                                throw new ArgumentException(string.Format(Catalog.GetString("Unknown DateTime format '{0}' in template file."), correct_DateTime));

                            break;

                        case IDENTIFIER:

                            Identifier = argument;

                            break;

                        case SUBSTANCE_TYPE:

                            try
                            {
                                // Unlike the other enum keys, this parse is case-sensitive; any
                                // failure, including an unknown name, is rethrown as
                                // ArgumentException.
                                SubstanceType = (SubstanceType)System.Enum.Parse(typeof(SubstanceType), argument);
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Unknown substance type '{0}' in template file."), argument), exception);
                            }

                            break;

                        case INPUT_WAVELENGTHS:

                            try
                            {
                                // Each list entry is a "start-end" range of integer wavelengths.
                                // Any failure inside the try, including a missing end value,
                                // surfaces as one ArgumentException that quotes the whole
                                // argument.
                                string[] strings = argument.Split((TemplateCulture.TextInfo.ListSeparator).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                                foreach (string stringWavelengths in strings)
                                {
                                    string[] wavelengths = stringWavelengths.Split(['-'], StringSplitOptions.RemoveEmptyEntries);

                                    if (!int.TryParse(wavelengths[0].Trim([' ', '\n', 'r', 't']), NumberStyles.Any, TemplateCulture, out var start))
                                        throw new ArgumentException(string.Format(Catalog.GetString("Can't read input wavelength string '{0}' in template file."), argument));

                                    if (!int.TryParse(wavelengths[1].Trim([' ', '\n', 'r', 't']), NumberStyles.Any, TemplateCulture, out var end))
                                        throw new ArgumentException(string.Format(Catalog.GetString("Can't read input wavelength string '{0}' in template file."), argument));

                                    // The range is inclusive: "1050-1400" gives 1400 − 1050 + 1 =
                                    // 351 wavelengths, 1050 through 1400. Equal start and end
                                    // gives one wavelength. An end below the start makes the count
                                    // zero or negative; Trace.Assert reports that, and
                                    // Enumerable.Range then rejects a negative count.
                                    var wavelength_count = end - start + 1;
                                    Trace.Assert((wavelength_count > 0), "wavelength_count > 0");

                                    // Values are appended in file order and not sorted, so the
                                    // order of ranges in the file is the order of columns in every
                                    // spectral section.
                                    Wavelengths.AddRange(Enumerable.Range(start, wavelength_count).Select(w => (double)w));
                                }
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read input wavelength string '{0}' in template file."), argument), exception);
                            }

                            break;

                        case PRECONDITIONER:

                            try
                            {
                                // Parsed ignoring case; any failure, including an unknown name, is
                                // rethrown as ArgumentException.
                                Preprocessor = (PlsPreprocessingType)Enum.Parse(typeof(PlsPreprocessingType), argument, true);
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Unknown preconditioner '{0}' in template file."), argument), exception);
                            }

                            break;

                        case SAMPLE_REPRESENTATIVE:

                            try
                            {
                                SampleRepresentative = (SampleRepresentativeType)Enum.Parse(typeof(SampleRepresentativeType), argument, true);
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Unknown sample representative type '{0}' in template file."), argument), exception);
                            }

                            break;

                        case SG_PARAMETERS:

                            try
                            {
                                // Exactly the first three entries are used. Fewer entries, or
                                // values outside the Int16 range, raise an exception that is
                                // rethrown as ArgumentException quoting the argument.
                                string[] paramStrings = argument.Split(TemplateCulture.TextInfo.ListSeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                                // The three values are taken in the order
                                // ConvertSgParametersToString writes them: polynomial order,
                                // window size, derivative order.
                                this.SgFilter = new SgFilterInfo(Convert.ToInt16(paramStrings[0].Trim()),
                                                                 Convert.ToInt16(paramStrings[1].Trim()),
                                                                 Convert.ToInt16(paramStrings[2].Trim()));
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read SG parameters string '{0}' in template file."), argument), exception);
                            }

                            break;

                        case CORRECTION_SLOPE:

                            // This split and the parse below are not wrapped in a try: an entry
                            // that fails to parse throws ArgumentException directly.
                            // NumberStyles.Any accepts surrounding spaces, thousands separators
                            // and currency symbols in the template culture's format.
                            string[] temp = argument.Split(TemplateCulture.TextInfo.ListSeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                            for (int j = 0; j < temp.Length; j++)
                            {
                                if (!double.TryParse(temp[j], NumberStyles.Any, TemplateCulture, out var tempValue))
                                    throw new ArgumentException(string.Format(Catalog.GetString("Can't read correction slope string '{0}' in template file."), argument));

                                CorrectionSlopes.Add(tempValue);
                            }

                            break;

                        case CORRECTION_BIAS:

                            try
                            {
                                // Same scheme as the slopes, but inside a try, so the specific
                                // error is wrapped once more in an ArgumentException carrying the
                                // same message.
                                foreach (var bias_entry in argument.Split((TemplateCulture.TextInfo.ListSeparator).ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                                {
                                    if (!double.TryParse(bias_entry, NumberStyles.Any, TemplateCulture, out var bias))
                                        throw new ArgumentException(string.Format(Catalog.GetString("Can't read correction bias string '{0}' in template file."), argument));

                                    CorrectionBiases.Add(bias);
                                }
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read correction bias string '{0}' in template file."), argument), exception);
                            }

                            break;

                        case PROPERTY_NAME:

                            try
                            {
                                string[] strs = argument.Split((TemplateCulture.TextInfo.ListSeparator).ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                char[] invalidChars = Path.GetInvalidFileNameChars();     // Filter forbidden characters contained in description which are used for naming a directory, e.g. ":", "/", etc.

                                // Each name is trimmed, then stripped of every character
                                // Path.GetInvalidFileNameChars reports, a set that depends on the
                                // operating system. When anything is removed, a warning records
                                // the former text.
                                for (int i_invalidChars = 0; i_invalidChars < strs.Length; i_invalidChars++)
                                {
                                    strs[i_invalidChars] = strs[i_invalidChars].Trim();

                                    if (strs[i_invalidChars].IndexOfAny(invalidChars) != -1)
                                    {
                                        string tmp = strs[i_invalidChars];                //  logging purpose only

                                        for (int invalidCharsIndex = 0; invalidCharsIndex < invalidChars.Length; invalidCharsIndex++)
                                            strs[i_invalidChars] = Regex.Replace(strs[i_invalidChars], Regex.Escape(invalidChars[invalidCharsIndex].ToString()), string.Empty);

                                        LogWriter.AddEntry(LogType.Warning, strs[i_invalidChars], Catalog.GetString("Property name"), Catalog.GetString("in model template file"), string.Format(Catalog.GetString("Renamed due to forbidden characters. Former name: '{0}'"), tmp), false);
                                    }

                                    // Trimmed again, because removing characters can expose
                                    // leading or trailing spaces.
                                    this.PropertyNames.Add(strs[i_invalidChars].Trim());
                                }
                            }
                            catch ( Exception exception )
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read property name string '{0}' in template file."), argument), exception);
                            }

                            break;

                        case PROPERTY_UNIT:

                            try
                            {
                                // StringSplitOptions.None keeps empty entries, so an empty unit
                                // between two separators stays in its slot and the units keep
                                // their positions relative to the names.
                                string[] strs = argument.Split(TemplateCulture.TextInfo.ListSeparator.ToCharArray(), StringSplitOptions.None);

                                for ( int i_strs = 0; i_strs < strs.Length; i_strs++)
                                {
                                    strs[i_strs] = strs[i_strs].Trim();
                                    this.PropertyUnits.Add(strs[i_strs]);
                                }
                            }
                            catch ( Exception exception )
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read property unit string '{0}' in template file."), argument), exception);
                            }

                            break;

                        case PREDICTION_LIMIT:

                            string[] prediction_limit_strings = argument.Split(TemplateCulture.TextInfo.ListSeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                            // The argument consisted of separators only. HasPredictionLimit stays
                            // false, so no count check against the property names follows.
                            if (prediction_limit_strings.Length == 0)
                                break;

                            for (int i_prediction_limit_strings = 0; i_prediction_limit_strings < prediction_limit_strings.Length; i_prediction_limit_strings++)
                            {
                                double[] prediction_limit_double = new double[2];

                                // Splits "low-high" at the dash that separates the bounds, keeping
                                // sign and exponent dashes; "-5--2" gives "-5" and "-2".
                                string[] limits_string = SplitPredictionLimit(prediction_limit_strings[i_prediction_limit_strings].Trim());

                                // An entry without a separating dash yields a single element, and
                                // the access to index 1 below then throws
                                // IndexOutOfRangeException, which is not wrapped here.
                                if (!double.TryParse(limits_string[0], NumberStyles.Any, TemplateCulture, out prediction_limit_double[0]))
                                    throw new ArgumentException(string.Format(Catalog.GetString("Wrong prediction limit format '{0}' in template file."), limits_string[0]));

                                if (!double.TryParse(limits_string[1], NumberStyles.Any, TemplateCulture, out prediction_limit_double[1]))
                                    throw new ArgumentException(string.Format(Catalog.GetString("Wrong prediction limit format '{0}' in template file."), limits_string[1]));

                                this.PredictionLimits.Add(prediction_limit_double);
                            }

                            // Once any limit has been parsed, the cross-checks require one limit
                            // pair per property name.
                            HasPredictionLimit = true;

                            break;

                        case ALGORITHM:

                            try
                            {
                                Algorithm = (PlsAlgorithmType)Enum.Parse(typeof(PlsAlgorithmType), argument, true);
                            }
                            catch (Exception exc)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Unknown algorithm '{0}' in template file."), argument), exc);
                            }

                            // This value is accepted by Enum.Parse but then rejected with
                            // NotSupportedException.
                            if (Algorithm == PlsAlgorithmType.PLS1NoYDeflation)
                                throw new NotSupportedException(string.Format(Catalog.GetString("PLS algorithm '{0}' is not supported."), this.Algorithm));

                            break;

                        case CROSS_VALIDATION:

                            try
                            {
                                CrossValidation = (PlsCrossValidationType)Enum.Parse(typeof(PlsCrossValidationType), argument, true);
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Unknown cross validation type '{0}' in template file."), argument), exception);
                            }

                            break;

                        case NO_SEGMENTS:

                            string[] seg_strings = argument.Split(TemplateCulture.TextInfo.ListSeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                            // Exactly two entries are required: outer and then inner segment
                            // count.
                            if (seg_strings.Length != 2)
                                throw new ArgumentException( string.Format(Catalog.GetString("Wrong number ({0} instead of 2) of segment entries."), seg_strings.Length.ToString()));

                            for (int j = 0; j < seg_strings.Length; j++)
                            {
                                // TryParse without a provider reads each count in the current
                                // culture, unlike the other list values, which use
                                // TemplateCulture.
                                if (!int.TryParse(seg_strings[j], out SegmentCounts[j]))
                                    throw new ArgumentException(string.Format(Catalog.GetString("Can't read number of segments string '{0}' in template file."), argument));
                            }

                            break;

                        case NO_REPETITIONS:

                            try
                            {
                                // Parsed in the current culture; NO_REPETITIONS stays 0 when the
                                // key is missing.
                                RepetitionCounts = int.Parse(argument);
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read number of repetitions string '{0}' in template file."), argument), exception);
                            }

                            break;

                        case PLS_COMPONENTS:

                            try
                            {
                                // Parsed in the current culture; zero is accepted, and a negative
                                // count is rejected just below.
                                PlsDimension = int.Parse(argument);
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read property name string '{0}' in template file."), argument), exception);
                            }

                            if (PlsDimension < 0)
                                throw new ArgumentException(Catalog.GetString("Number of PLS components (PLS_COMPONENTS) is smaller than 0."));

                            break;

                        case T_OUTLIER_THRESHOLD:

                            try
                            {
                                // NumberStyles.Any in the template culture accepts values such as
                                // "3" or "3.5" written with that culture's decimal sign.
                                TOutlierThreshold = double.Parse(argument, NumberStyles.Any, this.TemplateCulture);
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read T_OUTLIER_THRESHOLD string '{0}' in template file."), argument), exception);
                            }

                            break;

                        case D_OUTLIER_THRESHOLD:

                            try
                            {
                                DOutlierThreshold = double.Parse(argument, NumberStyles.Any, this.TemplateCulture);
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read D_OUTLIER_THRESHOLD string '{0}' in template file."), argument), exception);
                            }

                            break;

                        case H_OUTLIER_THRESHOLD:

                            try
                            {
                                HOutlierThreshold = double.Parse(argument, NumberStyles.Any, this.TemplateCulture);
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read H_OUTLIER_THRESHOLD string '{0}' in template file."), argument), exception);
                            }

                            break;

                        case S_OUTLIER_THRESHOLD:

                            try
                            {
                                SOutlierThreshold = double.Parse(argument, NumberStyles.Any, this.TemplateCulture);
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read property name string '{0}' in template file."), argument), exception);
                            }

                            break;

                        case R_PACKAGE:

                            // Trims the value and replaces every "PLS" with "Pls", so "PLSFoo"
                            // becomes "PlsFoo".
                            RPackage = argument.Trim().Replace("PLS", "Pls");

                            break;

                        case MAX_PLS_COMPONENTS:

                            try
                            {
                                // Parsed as Int16, so values outside −32768 to 32767 fail and are
                                // rethrown as ArgumentException; negative values are rejected
                                // below.
                                MaxPlsDimension = short.Parse(argument);
                            }
                            catch (Exception exception)
                            {
                                throw new ArgumentException(string.Format(Catalog.GetString("Can't read max PLS dimension string '{0}' in template file."), argument), exception);
                            }

                            if (MaxPlsDimension < 0)
                                throw new ArgumentException(Catalog.GetString("Number of maximum PLS components (MAX_PLS_COMPONENTS) is smaller than 0."));

                            break;

                        default:
                            throw new ArgumentException(string.Format(Catalog.GetString("Unknown parameter in template file: '{0}' '{1}'"), item, argument));
                    }
                    
                }
            }

            // Header cross-checks start here; they run only after the whole header has been read,
            // so the order of keys within the header does not affect them.
            if (this.PropertyNames.Count < 1)
                throw new Exception(string.Format(Catalog.GetString("Template file '{0}' does not contain a property name."), this.FileName));

            // With PLS_COMPONENTS=6 and MAX_PLS_COMPONENTS=10 the check passes; 11 against 10
            // throws. Both default to 0, so omitting both also passes.
            if (PlsDimension > MaxPlsDimension)
                throw new ArgumentException(string.Format(Catalog.GetString("Number of PLS components '{0}' is larger than the maximal number of PLS components '{1}'."), this.PlsDimension, this.MaxPlsDimension));

            if (PropertyNames.Count != CorrectionSlopes.Count)
                throw new Exception(string.Format(Catalog.GetString("Unequal number of correction slope and property name entries in template file '{0}'."), this.FileName));

            if (PropertyNames.Count != CorrectionBiases.Count)
                throw new Exception(string.Format(Catalog.GetString("Unequal number of correction bias and property name entries in template file '{0}'."), this.FileName));

            // Prediction limits are optional; they are counted only when at least one was read.
            if (HasPredictionLimit && PropertyNames.Count != PredictionLimits.Count)
                throw new Exception(string.Format(Catalog.GetString("Unequal number of prediction limit intervals and property name entries in template file '{0}'."), this.FileName));

            // Required (outer, inner, repetitions): None (1, 1, 1); Single (1, >1, 1);
            // RepeatedSingle (1, >1, >1); Double (>1, ≥1, 1); RepeatedDouble (>1, ≥1, >1). For
            // example, DoubleCrossValidation with NO_SEGMENTS 5 and 1 and NO_REPETITIONS 1 passes,
            // while missing keys leave (0, 0, 0) and fail for every type.
            switch (CrossValidation)
            {
                case PlsCrossValidationType.None:

                    if (SegmentCounts[0] != 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of outer cross-validation segments needs to be 1 for cross-validation type '{0}'"), CrossValidation));

                    if (SegmentCounts[1] != 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of inner cross-validation segments needs to be 1 for cross-validation type '{0}'"), CrossValidation));

                    if (RepetitionCounts != 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of repetitions needs to be 1 for cross-validation type '{0}'"), CrossValidation));

                    break;

                case PlsCrossValidationType.SingleCrossValidation:

                    if (SegmentCounts[0] != 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of outer cross-validation segments needs to be 1 for cross-validation type '{0}'"), CrossValidation));

                    if (SegmentCounts[1] <= 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of inner cross-validation segments needs to be larger than 1 for cross-validation type '{0}'"), CrossValidation));

                    if (RepetitionCounts != 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of repetitions needs to be 1 for cross-validation type '{0}'"), CrossValidation));

                    break;

                case PlsCrossValidationType.RepeatedSingleCrossValidation:

                    if (SegmentCounts[0] != 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of outer cross-validation segments needs to be 1 for cross-validation type '{0}'"), CrossValidation));

                    if (SegmentCounts[1] <= 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of inner cross-validation segments needs to be larger than 1 for cross-validation type '{0}'"), CrossValidation));

                    if (RepetitionCounts <= 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of repetitions needs to be larger than 1 for cross-validation type '{0}'"), CrossValidation));

                    break;

                case PlsCrossValidationType.DoubleCrossValidation:

                    if (SegmentCounts[0] <= 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of outer cross-validation segments needs to be larger than 1 for cross-validation type '{0}'"), CrossValidation));

                    if (SegmentCounts[1] < 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of inner cross-validation segments needs to be larger than zero for cross-validation type '{0}'"), CrossValidation));

                    if (RepetitionCounts != 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of repetitions needs to be 1 for cross-validation type '{0}'"), CrossValidation));

                    break;

                case PlsCrossValidationType.RepeatedDoubleCrossValidation:

                    if (SegmentCounts[0] <= 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of outer cross-validation segments needs to be larger than 1 for cross-validation type '{0}'"), CrossValidation));

                    if (SegmentCounts[1] < 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of inner cross-validation segments needs to be larger than zero for cross-validation type '{0}'"), CrossValidation));

                    if (RepetitionCounts <= 1)
                        throw new ArgumentException(string.Format(Catalog.GetString("Number of repetitions needs to be larger than 1 for cross-validation type '{0}'"), CrossValidation));

                    break;

                default:
                    throw new ArgumentException(string.Format(Catalog.GetString("Unknown cross-validation type: '{0}'"), CrossValidation));
            }

            // NaN is the "not given" mark, so the flag says whether all four thresholds appeared
            // in the header.
            if (!double.IsNaN(TOutlierThreshold) && !double.IsNaN(DOutlierThreshold) && !double.IsNaN(HOutlierThreshold) && !double.IsNaN(SOutlierThreshold))
                IsOutlierThresholdComplete = true;
            else
                IsOutlierThresholdComplete = false;

            // Moves past the delimiter line to the first body line.
            index++;

            // Parsing stops at the end of the lines or at a whitespace-only line; anything after
            // such a line is never read.
            while (index < lines.Count && lines[index].Trim() != string.Empty)
            {
                switch (lines[index].Trim())
                {
                    case COEFF_MATRIX_CUMULATED:
                        // The pre-increment hands the helper the first data line after the marker.
                        // The helper returns the index just past its block, so the next iteration
                        // lands on the following marker.
                        index = ReadCoefficientMatrix(lines, ++index);
                        break;

                    case OFFSET_CUMULATED:
                        index = ReadOffsetB0(lines, ++index);
                        break;

                    case PROJECTION_MATRIX:
                        index = ReadProjectionMatrix(lines, ++index);
                        break;

                    // NoObservationsCount comes from the NSPEC section, which therefore has to
                    // come earlier. Otherwise the count is 0, no lines are consumed, and the first
                    // score line reaches the default branch below and throws.
                    case SCORE_VALUES:
                        index = ReadScoreValueMatrix(lines, ++index);
                        break;

                    case XMEANS:
                        index = ReadXMeansVector(lines, ++index);
                        break;

                    case YMEANS:
                        index = ReadYMeansVector(lines, ++index);
                        break;

                    case SSE_CAL:
                        index = ReadSSECalVector(lines, ++index);
                        break;

                    case TT_INV:
                        index = ReadTtInvMatrix(lines, ++index);
                        break;

                    case NSPEC:
                        index = ReadNoObservations(lines, ++index);
                        break;

                    case MIN_PROPERTY:
                        index = ReadMinProperty(lines, ++index);
                        break;

                    case MAX_PROPERTY:
                        index = ReadMaxProperty(lines, ++index);
                        break;

                    case MEAN_LEVERAGE:
                        index = ReadMeanLeverage(lines, ++index);
                        break;

                    case MAX_LEVERAGE:
                        index = ReadMaxLeverage(lines, ++index);
                        break;

                    case MEAN_SRE:
                        index = ReadMeanSre(lines, ++index);
                        break;

                    case SSE_LOO:
                        // Reads MaxPlsDimension vectors. The list is empty only when
                        // MaxPlsDimension is 0, and then the flag below stays false.
                        index = ReadSseLooMatrix(lines, ++index);

                        if (SseLooValues.Count > 0)
                            HasPdfPredictionIntervalPrerequisites = true;

                        break;

                    default:
                        // Reached by an unknown marker and by any data line a helper did not
                        // consume, for example when a section holds more lines than the header
                        // dimensions imply.
                        throw new ArgumentException(Catalog.GetString("Unknown parameter in template file: ") + lines[index]);
                }
            }

            // At least one property name is guaranteed by the earlier check; the PLS1 variants
            // additionally require exactly one.
            switch (Algorithm)
            {
                case PlsAlgorithmType.PLS1_Kernel:
                    if (PropertyNames.Count > 1)
                        throw new Exception(string.Format(Catalog.GetString( "Template file '{0}' contains more than one property name for PLS1 model calibration."), this.FileName));
                    // Each model receives this Template and the current culture captured by the
                    // constructor, not TemplateCulture.
                    return new Pls1Model(this, this.Culture);

                case PlsAlgorithmType.PLS1_Nipals:
                    if (PropertyNames.Count > 1)
                        throw new Exception(string.Format(Catalog.GetString("Template file '{0}' contains more than one property name for PLS1 model calibration."), this.FileName));
                    return new Pls1Model(this, this.Culture);

                case PlsAlgorithmType.PLS1_Simpls:
                    if (PropertyNames.Count > 1)
                        throw new Exception(string.Format(Catalog.GetString("Template file '{0}' contains more than one property name for PLS1 model calibration."), this.FileName));
                    return new Pls1Model(this, this.Culture);

                case PlsAlgorithmType.PLS2_Kernel:
                    return new Pls2Model(this, this.Culture);

                case PlsAlgorithmType.PLS2_Nipals:
                    return new Pls2Model(this, this.Culture);

                case PlsAlgorithmType.PLS2_Simpls:
                    return new Pls2Model(this, this.Culture);

                case PlsAlgorithmType.PLSDA_Kernel:
                    return new PlsDaModel(this, this.Culture);

                case PlsAlgorithmType.PLSDA_Nipals:
                    return new PlsDaModel(this, this.Culture);

                case PlsAlgorithmType.PLSDA_Simpls:
                    return new PlsDaModel(this, this.Culture);

                default:
                    throw new ArgumentException(string.Format(Catalog.GetString("Unknown algorithm '{0}' in template file."), this.Algorithm));
            }
        }

        /// <summary>
        /// Reads MaxPlsDimension + 1 stacked blocks of PropertyNames.Count lines each. Every line
        /// holds Wavelengths.Count fields and fills one row of a properties × wavelengths matrix,
        /// and each finished block is appended to Bs.
        /// </summary>
        int ReadCoefficientMatrix(List<string> lines, int line_index)
        {
            // Only the first data line is checked up front; later lines are checked as they are
            // reached.
            if ( string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read coefficient matrix"));

            Bs = new List<Matrix>();

            var matrix = new DenseMatrix(PropertyNames.Count, Wavelengths.Count);

            // For example, two properties and MaxPlsDimension 10 give 2 × 11 = 22 data lines and
            // 11 matrices.
            int max = line_index + PropertyNames.Count * (MaxPlsDimension + 1);    // number of lines with data

            while (line_index < max)
            {
                if (lines[line_index] == null)
                    throw new Exception( Catalog.GetString( "Cannot read coefficient matrix"));

                for (int i_prop = 0; i_prop < PropertyNames.Count; i_prop++)
                {
                    // Fields beyond Wavelengths.Count are ignored, while a line with too few
                    // fields throws inside the try and is reported as an unreadable coefficient
                    // matrix.
                    string[] str = TemplateListSepRegex.Split(lines[line_index]);

                    for (int i_wl = 0; i_wl < Wavelengths.Count; i_wl++)
                    {
                        try
                        {
                            // These flags allow no surrounding whitespace and no thousands
                            // separators, so a field such as " 1.5" fails to parse.
                            matrix[i_prop, i_wl] = double.Parse(str[i_wl], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);
                        }
                        catch (Exception exception)
                        {
                            throw new Exception(Catalog.GetString("Cannot read coefficient matrix: ") + exception.Message, exception);
                        }
                    }

                    line_index++;
                }

                // The same matrix object is refilled for every block, so each block is cloned;
                // storing the object itself would leave every list entry holding the last block's
                // values.
                Bs.Add((Matrix)matrix.Clone());
            }

            // Marks the template as calibrated, since it now carries coefficients.
            IsCalibrated = true;

            return line_index;
        }

        /// <summary>
        /// Reads MaxPlsDimension + 1 lines, each giving one offset per property, and appends one
        /// vector per line to B0s.
        /// </summary>
        int ReadOffsetB0(List<string> lines, int line_index)
        {
            if ( string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n") )
                throw new Exception(Catalog.GetString("Cannot read cumulated offset B0"));

            B0s = new List<Vector>();

            var vector = new DenseVector(PropertyNames.Count);

            // MaxPlsDimension 10 gives 11 lines and therefore 11 vectors.
            int max = line_index + MaxPlsDimension + 1;    // number of lines with properties

            while (line_index < max)
            {
                if (lines[line_index] == null)
                    throw new Exception(Catalog.GetString("Cannot read cumulated offset B0"));

                string[] str = TemplateListSepRegex.Split(lines[line_index]);

                for (int i_prop = 0; i_prop < PropertyNames.Count; i_prop++)
                {
                    try
                    {
                        vector[i_prop] = double.Parse(str[i_prop], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);
                    }
                    catch (Exception exception)
                    {
                        throw new Exception(Catalog.GetString("Cannot read cumulated offset B0: ") + exception.Message, exception);
                    }
                }

                line_index++;

                // The vector object is reused for every line, so each one is cloned before it is
                // stored.
                B0s.Add((Vector)vector.Clone());
            }

            return line_index;
        }

        /// <summary>
        /// Reads MaxPlsDimension lines of Wavelengths.Count fields each; line k fills column k of
        /// PMatrix.
        /// </summary>
        int ReadProjectionMatrix(List<string> lines, int line_index)
        {
            if (string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read projection matrix"));

            PMatrix = new DenseMatrix(Wavelengths.Count, MaxPlsDimension);

            int max = line_index + MaxPlsDimension;    // number of lines with data

            while (line_index < max)
            {
                if (lines[line_index] == null)
                    throw new Exception(Catalog.GetString("Cannot read projection matrix"));

                // The inner loop already consumes all MaxPlsDimension lines, so the surrounding
                // while runs exactly once; with MaxPlsDimension 0 it does not run and nothing is
                // consumed.
                for (var i_pc = 0; i_pc < this.MaxPlsDimension; i_pc++)
                {
                    string[] str = TemplateListSepRegex.Split(lines[line_index]);

                    for (var i_wl = 0; i_wl < Wavelengths.Count; i_wl++)
                    {
                        try
                        {
                            PMatrix[i_wl, i_pc] = double.Parse(str[i_wl], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);
                        }
                        catch (Exception exception)
                        {
                            throw new Exception(Catalog.GetString("Cannot read projection matrix: ") + exception.Message, exception);
                        }
                    }

                    line_index++;
                }
            }

            return line_index;
        }

        /// <summary>
        /// Reads NoObservationsCount lines of MaxPlsDimension fields each, one matrix row per line.
        /// </summary>
        int ReadScoreValueMatrix(List<string> lines, int line_index)
        {
            if (string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read score value matrix"));

            // The row count comes from NSPEC, so that section has to be parsed before this one.
            ScoreMatrix = new DenseMatrix(NoObservationsCount, MaxPlsDimension);

            // With a count of 0, no line is consumed and the returned index still points at the
            // first data line.
            int max = line_index + NoObservationsCount;    // number of lines with data

            while (line_index < max)
            {
                if (lines[line_index] == null)
                    throw new Exception(Catalog.GetString("Cannot read score value matrix"));

                for (var no_spec = 0; no_spec < NoObservationsCount; no_spec++)
                {
                    string[] str = TemplateListSepRegex.Split(lines[line_index]);

                    for ( int i_score = 0; i_score < this.MaxPlsDimension; i_score++)
                    {
                        try
                        {
                            ScoreMatrix[no_spec, i_score] = double.Parse(str[i_score], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);
                        }
                        catch (Exception exception)
                        {
                            throw new Exception(Catalog.GetString("Cannot read score value matrix: ") + exception.Message, exception);
                        }
                    }

                    line_index++;
                }
            }

            return line_index;
        }

        /// <summary>
        /// Reads exactly one line of Wavelengths.Count fields into the single row of XMeansMatrix
        /// and returns the index after it.
        /// </summary>
        int ReadXMeansVector(List<string> lines, int line_index)
        {
            if (string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read Xmeans vector"));

            XMeansMatrix = new DenseMatrix(1, Wavelengths.Count);

            var xmeans_row = new double[Wavelengths.Count];

            // The loop bound is line_index + 1, so the body runs once.
            for (int max = line_index + 1; line_index < max; line_index++)
            {
                if (lines[line_index] == null)
                    throw new Exception(Catalog.GetString("Cannot read Xmeans vector"));

                string[] str = TemplateListSepRegex.Split(lines[line_index]);

                for (int i_wl = 0; i_wl < Wavelengths.Count; i_wl++)
                {
                    try
                    {
                        xmeans_row[i_wl] = double.Parse(str[i_wl], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);
                    }
                    catch (Exception exception)
                    {
                        throw new Exception(Catalog.GetString("Cannot read Xmeans vector: ") + exception.Message, exception);
                    }
                }

                XMeansMatrix.SetRow(0, xmeans_row);
            }

            return line_index;
        }

        /// <summary>
        /// Reads exactly one line of PropertyNames.Count fields into the single row of YMeansMatrix
        /// and returns the index after it.
        /// </summary>
        int ReadYMeansVector(List<string> lines, int line_index)
        {
            if (string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read Ymeans vector"));

            YMeansMatrix = new DenseMatrix(1, PropertyNames.Count);

            var ymeans_row = new double[PropertyNames.Count];

            for (int max = line_index + 1; line_index < max; line_index++)
            {
                if (lines[line_index] == null)
                    throw new Exception(Catalog.GetString("Cannot read Ymeans vector"));

                string[] str = TemplateListSepRegex.Split(lines[line_index]);

                for (int i_prop = 0; i_prop < PropertyNames.Count; i_prop++)
                {
                    try
                    {
                        ymeans_row[i_prop] = double.Parse(str[i_prop], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);
                    }
                    catch (Exception exception)
                    {
                        throw new Exception(Catalog.GetString( "Cannot read Ymeans vector: ") + exception.Message, exception);
                    }
                }

                YMeansMatrix.SetRow(0, ymeans_row);
            }

            return line_index;
        }

        /// <summary>
        /// Reads MaxPlsDimension lines, each giving one value per property, and appends one cloned
        /// vector per line to SseCalibrationValues.
        /// </summary>
        int ReadSSECalVector(List<string> lines, int line_number)
        {
            if (string.IsNullOrEmpty(lines[line_number]) || lines[line_number].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read SSE_CAL vectors"));

            SseCalibrationValues = new List<Vector>();

            var vector = new DenseVector(PropertyNames.Count);

            int max = line_number + MaxPlsDimension;    // number of lines with properties

            while (line_number < max)
            {
                if (lines[line_number] == null)
                    throw new Exception(Catalog.GetString("Cannot read SSE_CAL vectors"));

                string[] str = TemplateListSepRegex.Split(lines[line_number]);

                for (int i_prop = 0; i_prop < PropertyNames.Count; i_prop++)
                {
                    try
                    {
                        vector[i_prop] = double.Parse(str[i_prop], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);
                    }
                    catch (Exception exception)
                    {
                        throw new Exception(Catalog.GetString("Cannot read SSE_CAL vectors: ") + exception.Message, exception);
                    }
                }

                line_number++;

                SseCalibrationValues.Add((Vector)vector.Clone());
            }

            return line_number;
        }

        /// <summary>
        /// Reads MaxPlsDimension lines of MaxPlsDimension fields each.
        /// </summary>
        int ReadTtInvMatrix(List<string> lines, int line_index)
        {
            if (string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read TTinv matrix"));

            TtInv = new DenseMatrix(MaxPlsDimension, MaxPlsDimension);

            int max = line_index + MaxPlsDimension;    // number of lines with data

            while (line_index < max)
            {
                if (lines[line_index] == null)
                    throw new Exception(Catalog.GetString("Cannot read TTinv matrix"));

                for (int i_pc1 = 0; i_pc1 < this.MaxPlsDimension; i_pc1++)
                {
                    string[] str = TemplateListSepRegex.Split(lines[line_index]);

                    for ( int i_pc2 = 0; i_pc2 < this.MaxPlsDimension; i_pc2++)
                    {
                        try
                        {
                            // The indices are swapped relative to the loops: field j of line k
                            // lands in row j, column k, so each file line becomes a column of
                            // TtInv.
                            TtInv[i_pc2, i_pc1] = double.Parse(str[i_pc2], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);
                        }
                        catch (Exception exception)
                        {
                            throw new Exception(Catalog.GetString("Cannot read TTinv matrix: ") + exception.Message, exception);
                        }
                    }

                    line_index++;
                }
            }

            return line_index;
        }

        /// <summary>
        /// Reads one line of PropertyNames.Count fields into MinProperty and returns the index of
        /// the next line.
        /// </summary>
        int ReadMinProperty(List<string> lines, int line_index)
        {
            if ( string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read MIN_PROPERTY values"));

            var min_property = new DenseVector(PropertyNames.Count);

            string[] str = TemplateListSepRegex.Split(lines[line_index]);

            for (int i_prop = 0; i_prop < PropertyNames.Count; i_prop++)
            {
                try
                {
                    min_property[i_prop] = double.Parse(str[i_prop], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);
                }
                catch (Exception exception)
                {
                    throw new Exception(Catalog.GetString("Cannot read MIN_PROPERTY values: ") + exception.Message, exception);
                }
            }

            this.MinProperty = min_property;

            return ++line_index;
        }

        /// <summary>
        /// Reads one line of PropertyNames.Count fields into MaxProperty and returns the index of
        /// the next line.
        /// </summary>
        int ReadMaxProperty(List<string> lines, int line_index)
        {
            if ( string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read MAX_PROPERTY values"));

            var max_property = new DenseVector(PropertyNames.Count);

            string[] str = TemplateListSepRegex.Split(lines[line_index]);

            for (int i_prop = 0; i_prop < PropertyNames.Count; i_prop++)
            {
                try
                {
                    max_property[i_prop] = double.Parse(str[i_prop], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);
                }
                catch (Exception exception)
                {
                    throw new Exception(Catalog.GetString("Cannot read MAX_PROPERTY values: ") + exception.Message, exception);
                }
            }

            this.MaxProperty = max_property;

            return ++line_index;
        }

        /// <summary>
        /// The whole line must be a single number: no field splitting takes place, and surrounding
        /// spaces make the parse fail.
        /// </summary>
        int ReadMeanLeverage(List<string> lines, int line_index)
        {
            if (string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read MEAN_LEVERAGE value"));

            MeanLeverage = double.Parse(lines[line_index], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);

            return ++line_index;
        }

        /// <summary>
        /// Same single-number format as MEAN_LEVERAGE, stored in MaxLeverage.
        /// </summary>
        int ReadMaxLeverage(List<string> lines, int line_index)
        {
            if (string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read MAX_LEVERAGE value"));

            MaxLeverage = double.Parse(lines[line_index], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);

            return ++line_index;
        }

        /// <summary>
        /// Same single-number format, stored in MeanSre.
        /// </summary>
        int ReadMeanSre(List<string> lines, int line_index)
        {
            if (string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read MEAN_SRE value"));

            MeanSre = double.Parse(lines[line_index], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);

            return ++line_index;
        }

        /// <summary>
        /// Reads MaxPlsDimension lines, each giving one value per property, into a fresh
        /// SseLooValues list of cloned vectors.
        /// </summary>
        int ReadSseLooMatrix(List<string> lines, int line_index)
        {
            if (string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read PRESS_LOO vectors"));

            SseLooValues = new List<Vector>();

            var vector = new DenseVector(PropertyNames.Count);

            int max = line_index + MaxPlsDimension;    // number of lines with properties

            while (line_index < max)
            {
                if (lines[line_index] == null)
                    throw new Exception(Catalog.GetString("Cannot read PRESS_LOO vectors"));

                string[] str = TemplateListSepRegex.Split(lines[line_index]);

                for (int i_prop = 0; i_prop < PropertyNames.Count; i_prop++)
                {
                    try
                    {
                        vector[i_prop] = double.Parse(str[i_prop], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, TemplateCulture);
                    }
                    catch (Exception exception)
                    {
                        throw new Exception(Catalog.GetString("Cannot read PRESS_LOO vectors: ") + exception.Message, exception);
                    }
                }

                line_index++;

                SseLooValues.Add((Vector)vector.Clone());
            }

            return line_index;
        }

        /// <summary>
        /// Integer count for the score section. AllowDecimalPoint is not set, so a value such as
        /// "12.0" fails to parse.
        /// </summary>
        int ReadNoObservations(List<string> lines, int line_index)
        {
            if (string.IsNullOrEmpty(lines[line_index]) || lines[line_index].Equals("\n"))
                throw new Exception(Catalog.GetString("Cannot read number of observations"));

            NoObservationsCount = int.Parse(lines[line_index], NumberStyles.AllowLeadingSign | NumberStyles.AllowExponent, TemplateCulture);

            return ++line_index;
        }

        /// <summary>
        /// Finds the dash that separates a lower and an upper bound. Scanning starts at index 1 so
        /// that a leading minus on the lower bound never splits, and dashes that follow another
        /// dash or an 'e'/'E' are skipped as signs.
        /// </summary>
        private static string[] SplitPredictionLimit(string s)
        {
            // Traces: "-5--2" splits at index 2 into "-5" and "-2"; "1E-3-2" skips the dash after
            // 'E' and splits at index 4 into "1E-3" and "2".
            for (int i = 1; i < s.Length; i++)
                if (s[i] == '-' && s[i - 1] != '-' && char.ToUpperInvariant(s[i - 1]) != 'E')
                    return [s.Substring(0, i), s.Substring(i + 1)];

            // With no separating dash the whole text comes back as a single element.
            return [s];
        }

        /// <summary>
        /// Writes only the header, from the current property values, in the same key order Create
        /// uses, and ends it with the delimiter line; no body sections are written. It needs
        /// TemplateCulture and TemplateListSepRegex to be set and Wavelengths to be non-empty.
        /// </summary>
        public void Write(string file_path)
        {
            using var w = new StreamWriter(file_path);

            // A lone "#" line splits into no entries and is skipped by the reader.
            w.WriteLine(HEADER_PREFIX);
            w.WriteLine(HEADER_PREFIX + " " + PLS_VERSION       + "=" + PlsVersion);
            // CultureInfo.ToString returns the culture name, for example "en-US", which the
            // CULTURE branch passes back to the CultureInfo constructor.
            w.WriteLine(HEADER_PREFIX + " " + CULTURE           + "=" + TemplateCulture);
            // The reader turns the underscore of this format back into a space before parsing.
            w.WriteLine(HEADER_PREFIX + " " + CREATION_TIME     + "=" + CreationTime.ToString(DATE_TIME_FORMAT));
            w.WriteLine(HEADER_PREFIX + " " + IDENTIFIER        + "=" + Identifier);
            w.WriteLine(HEADER_PREFIX + " " + SUBSTANCE_TYPE    + "=" + SubstanceType);
            w.WriteLine(HEADER_PREFIX + " " + INPUT_WAVELENGTHS + "=" + ConvertWavelengthsToString());
            w.WriteLine(HEADER_PREFIX + " " + PRECONDITIONER    + "=" + Preprocessor);
            w.WriteLine(HEADER_PREFIX + " " + SG_PARAMETERS     + "=" + ConvertSgParametersToString());
            w.WriteLine(HEADER_PREFIX + " " + SAMPLE_REPRESENTATIVE + "=" + SampleRepresentative.ToString());
            // TemplateListSepRegex.ToString gives back the separator text. Values are formatted
            // with TemplateCulture, the same culture the reader parses them with.
            w.WriteLine(HEADER_PREFIX + " " + CORRECTION_SLOPE  + "=" + string.Join(TemplateListSepRegex.ToString(), CorrectionSlopes.Select(v => v.ToString(TemplateCulture))));
            w.WriteLine(HEADER_PREFIX + " " + CORRECTION_BIAS   + "=" + string.Join(TemplateListSepRegex.ToString(), CorrectionBiases.Select(v => v.ToString(TemplateCulture))));
            w.WriteLine(HEADER_PREFIX + " " + PROPERTY_NAME     + "=" + string.Join(TemplateListSepRegex.ToString(), PropertyNames));
            w.WriteLine(HEADER_PREFIX + " " + PROPERTY_UNIT     + "=" + string.Join(TemplateListSepRegex.ToString(), PropertyUnits));
            w.WriteLine(HEADER_PREFIX + " " + PREDICTION_LIMIT  + "=" + ConvertPredictionLimitToString());
            w.WriteLine(HEADER_PREFIX + " " + ALGORITHM         + "=" + Algorithm);
            w.WriteLine(HEADER_PREFIX + " " + CROSS_VALIDATION  + "=" + CrossValidation);
            // Segment counts are formatted without a provider and are read back with int.TryParse,
            // which likewise uses the current culture.
            w.WriteLine(HEADER_PREFIX + " " + NO_SEGMENTS       + "=" + string.Join(TemplateListSepRegex.ToString(), new List<int>(SegmentCounts).ConvertAll<string>(delegate (int i) { return i.ToString(); }).ToArray()));
            w.WriteLine(HEADER_PREFIX + " " + NO_REPETITIONS    + "=" + RepetitionCounts);
            w.WriteLine(HEADER_PREFIX + " " + T_OUTLIER_THRESHOLD + "=" + TOutlierThreshold.ToString(TemplateCulture));
            w.WriteLine(HEADER_PREFIX + " " + D_OUTLIER_THRESHOLD + "=" + DOutlierThreshold.ToString(TemplateCulture));
            w.WriteLine(HEADER_PREFIX + " " + H_OUTLIER_THRESHOLD + "=" + HOutlierThreshold.ToString(TemplateCulture));
            w.WriteLine(HEADER_PREFIX + " " + S_OUTLIER_THRESHOLD + "=" + SOutlierThreshold.ToString(TemplateCulture));
            w.WriteLine(HEADER_PREFIX + " " + R_PACKAGE           + "=" + RPackage);
            w.WriteLine(HEADER_PREFIX + " " + PLS_COMPONENTS      + "=" + PlsDimension);
            w.WriteLine(HEADER_PREFIX + " " + MAX_PLS_COMPONENTS  + "=" + MaxPlsDimension);
            w.WriteLine(HEADER_PREFIX);
            w.WriteLine(HEADER_DELIMITER);
        }

        /// <summary>
        /// Writes a starter header with fixed values chosen to pass the header cross-checks: one
        /// property with one slope, bias and limit, PLS1_Kernel, no cross-validation with counts 1,
        /// 1 and 1, and 6 components against a maximum of 10.
        /// </summary>
        public void Create(FileInfo file)
        {
            // TemplateCulture and the regex are set first, because the range and parameter lines
            // below concatenate TemplateListSepRegex, which turns into the separator text.
            this.TemplateCulture = this.Culture;
            TemplateListSepRegex = new Regex(TemplateCulture.TextInfo.ListSeparator);

            using var w = new StreamWriter(file.FullName);
            w.WriteLine(HEADER_PREFIX);
            w.WriteLine(HEADER_PREFIX + " " + PLS_VERSION + "=" + Template.version);
            w.WriteLine(HEADER_PREFIX + " " + CULTURE + "=" + this.TemplateCulture);
            w.WriteLine(HEADER_PREFIX + " " + CREATION_TIME + "=" + DateTime.Now.ToString(Template.DATE_TIME_FORMAT));
            w.WriteLine(HEADER_PREFIX + " " + IDENTIFIER + "=" + "Modelname");
            w.WriteLine(HEADER_PREFIX + " " + SUBSTANCE_TYPE + "=" + SubstanceType.Solid);
            // Two ranges: 1050–1400 gives 351 wavelengths and 1520–1850 gives 331, for 682 in
            // total when read back.
            w.WriteLine(HEADER_PREFIX + " " + INPUT_WAVELENGTHS + "=" + "1050-1400" + TemplateListSepRegex + "1520-1850");
            w.WriteLine(HEADER_PREFIX + " " + PRECONDITIONER + "=" + "FIRLowpassLinearRegressionSNV");
            w.WriteLine(HEADER_PREFIX + " " + SG_PARAMETERS + "=" + "3" + TemplateListSepRegex + "39" + TemplateListSepRegex + "0");
            w.WriteLine(HEADER_PREFIX + " " + SAMPLE_REPRESENTATIVE + "=" + SampleRepresentativeType.Mean);
            w.WriteLine(HEADER_PREFIX + " " + CORRECTION_SLOPE  + "=" + "1");
            w.WriteLine(HEADER_PREFIX + " " + CORRECTION_BIAS   + "=" + "0");
            w.WriteLine(HEADER_PREFIX + " " + PROPERTY_NAME     + "=" + "Name");
            w.WriteLine(HEADER_PREFIX + " " + PROPERTY_UNIT     + "=" + "Unit");
            w.WriteLine(HEADER_PREFIX + " " + PREDICTION_LIMIT  + "=" + "0-100");
            w.WriteLine(HEADER_PREFIX + " " + ALGORITHM         + "=" + PlsAlgorithmType.PLS1_Kernel);
            w.WriteLine(HEADER_PREFIX + " " + CROSS_VALIDATION  + "=" + PlsCrossValidationType.None);
            w.WriteLine(HEADER_PREFIX + " " + NO_SEGMENTS       + "=" + "1" + TemplateListSepRegex + "1");
            w.WriteLine(HEADER_PREFIX + " " + NO_REPETITIONS    + "=" + "1");
            w.WriteLine(HEADER_PREFIX + " " + T_OUTLIER_THRESHOLD + "=" + "3");
            w.WriteLine(HEADER_PREFIX + " " + D_OUTLIER_THRESHOLD + "=" + "3");
            w.WriteLine(HEADER_PREFIX + " " + H_OUTLIER_THRESHOLD + "=" + "3");
            w.WriteLine(HEADER_PREFIX + " " + S_OUTLIER_THRESHOLD + "=" + "5");
            w.WriteLine(HEADER_PREFIX + " " + R_PACKAGE           + "=" + "PlsCalibrationLib");
            w.WriteLine(HEADER_PREFIX + " " + PLS_COMPONENTS      + "=" + "6");
            w.WriteLine(HEADER_PREFIX + " " + MAX_PLS_COMPONENTS  + "=" + "10");
            w.WriteLine(HEADER_PREFIX);
            w.WriteLine(HEADER_DELIMITER);
        }

        /// <summary>
        /// Compresses Wavelengths back into "start-end" ranges for INPUT_WAVELENGTHS. A new range
        /// starts wherever consecutive values differ by more than 1.0. The list must not be empty,
        /// because First throws otherwise.
        /// </summary>
        public string ConvertWavelengthsToString()
        {
            StringBuilder cWLSB = new StringBuilder();
            double cWLKey = Wavelengths.First();
            cWLSB.Append(cWLKey.ToString(TemplateCulture));
            for (int i = 1; i < Wavelengths.Count; i++)
            {
                // Trace for 1050..1400 followed by 1520..1850: at 1520 the gap to 1400 is 120, so
                // "-1400", the separator and "1520" are appended. The final append then adds
                // "-1850", giving "1050-1400" and "1520-1850" joined by the separator; a single
                // wavelength 1050 yields "1050-1050".
                if (Wavelengths[i] - cWLKey > 1.0)
                    cWLSB.AppendFormat("-{0}{1}{2}", cWLKey.ToString(TemplateCulture), TemplateCulture.TextInfo.ListSeparator, Wavelengths[i].ToString(TemplateCulture));
                cWLKey = Wavelengths[i];
            }
            cWLSB.AppendFormat("-{0}", Wavelengths[Wavelengths.Count - 1].ToString(TemplateCulture));

            return cWLSB.ToString();
        }

        public string ConvertSgParametersToString()
        {
            StringBuilder csgpSB = new StringBuilder();

            // Writes polynomial order, window size and derivative order in the order the
            // SG_PARAMETERS reader passes them on, joined by the template's list separator.
            csgpSB.AppendFormat("{0}{1}{2}{3}{4}", SgFilter.PolynomialOrder, TemplateCulture.TextInfo.ListSeparator, SgFilter.WindowSize, TemplateCulture.TextInfo.ListSeparator, SgFilter.DerivativeOrder);

            return csgpSB.ToString();
        }

        /// <summary>
        /// Writes each limit pair as "low-high" followed by the list separator, so the text ends
        /// with a separator, which the reader drops as an empty entry. The pair [0, 100] becomes
        /// "0-100" plus the separator, and a negative upper bound such as [0, −5] gives "0--5",
        /// which SplitPredictionLimit divides at the first dash.
        /// </summary>
        public string ConvertPredictionLimitToString()
        {
            StringBuilder sb = new StringBuilder();

            for ( int i = 0; i < PredictionLimits.Count; i++)
                sb.AppendFormat(TemplateCulture, "{0}-{1}{2}", PredictionLimits[i][0], PredictionLimits[i][1], TemplateCulture.TextInfo.ListSeparator);

            return sb.ToString();
        }
    }
}
