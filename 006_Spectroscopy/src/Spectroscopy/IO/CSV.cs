/*
 * Converts spectra and data sets to and from a line-based text format of "Key<separator>Value"
 * header lines and bracketed data blocks. Writing opens a UTF-8 file without a byte-order mark and
 * puts the culture line first. WriteSpectrum then emits the header, the ADC block and the [Data]
 * block, and recurses for a reference spectrum wrapped in [Reference] and [End]. Reading loads
 * every non-blank line into memory and hands the lines to a Reader, whose methods advance one
 * shared position. A CultureInfo line switches the separator and number culture for every line
 * after it, so it has to come before the lines that depend on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Obrinex.Unix;

namespace Obrinex.Spectroscopy.IO
{
    /// <summary>
    /// Reads and writes spectra in the spectrum CSV format.
    ///
    /// A file starts with a header of "Key;Value" lines, followed by the "[Data]" block with one
    /// "wavelength;intensity" line per data point. A reference spectrum follows in a "[Reference]"
    /// block in the same layout, the ADC correction in an "[AdcCorrection]" data block.
    /// The list separator and the number format are those of the spectrum's CultureInfo, which the
    /// first line names ("CultureInfo;de-DE"). Files without that line are read as en-US.
    /// </summary>
    public static class CSV
    {
        #region Constants

        private const string FILE_EXTENSION = ".csv";
        /// <summary>
        /// Block markers are matched by exact string equality, so they must stand alone on their
        /// line. Any line starting with "[" also ends a data block in ReadData.
        /// </summary>
        private const string DATA = "[Data]";
        private const string REFERENCE = "[Reference]";
        private const string ADC_CORRECTION = "[AdcCorrection]";
        /// <summary>
        /// Only a nested reference read treats this as a terminator. At top level the line falls
        /// through to the header switch and is ignored as an unknown key.
        /// </summary>
        private const string END = "[End]";

        /// <summary>
        /// Header keys are matched by the switch in Reader after the key is trimmed. Lines with
        /// unknown keys are skipped, not rejected.
        /// </summary>
        private const string CULTURE_INFO = "CultureInfo";
        private const string ID = "Id";
        private const string LABEL = "Label";
        private const string TIMESTAMP = "Timestamp";
        private const string SPECTRUM_TYPE = "SpectrumType";
        private const string PROBE_TYPE = "ProbeType";
        private const string SERIAL = "Serial";
        private const string FIRMWARE_VERSION = "FirmwareVersion";
        private const string FIRMWARE_REVISION = "FirmwareRevision";
        private const string LUT_TIMESTAMP = "LutTimestamp";
        private const string AVERAGE_COUNT = "AverageCount";
        private const string CREATOR = "Creator";
        private const string COMMENT = "Comment";
        private const string SPECTRAL_RESOLUTION = "SpectralResolution";
        private const string HARDWARE_INFO = "HardwareInfo";
        private const string ADD_DATA = "AddData";
        private const string DARK_INTENSITY = "DarkIntensity";
        private const string WAVELENGTH_LIMITS = "WavelengthLimits";
        private const string WAVELENGTH_CORRECTION = "WavelengthCorrection";
        private const string LINEAR_DISTORTION = "LinearDistortion";
        private const string SYSTEM_FUNCTION_CORRECTION = "SystemFunctionCorrection";
        private const string LIMIT_BANDWIDTH = "LimitBandwidth";
        private const string DATA_TYPE = "DataType";

        /// <summary>
        /// Used when a spectrum has no CultureInfo, for every data set file, and by the reader
        /// until a CultureInfo line says otherwise.
        /// </summary>
        private static readonly CultureInfo DEFAULT_CULTURE = new CultureInfo("en-US");

        #endregion

        #region Write

        /// <summary>
        /// Writes a spectrum (with its reference spectrum) to a file. ".csv" is appended
        /// to the path if it does not end with it.
        /// </summary>
        public static void Write(Spectrum spectrum, string path)
        {
            // The false argument overwrites an existing file. UTF8Encoding(false) omits the
            // byte-order mark, and ReadLines accepts files with or without one.
            using (var writer = new StreamWriter(GetFilePath(path), false, new UTF8Encoding(false)))
            {
                // The culture chosen here is also passed to the reference spectrum, so a single
                // file never mixes two separators.
                WriteSpectrum(writer, spectrum, spectrum.CultureInfo ?? DEFAULT_CULTURE);
            }
        }


        /// <summary>
        /// Writes a data set to a file. ".csv" is appended to the path if it does not end with it.
        /// </summary>
        public static void Write(DataSet data_set, string path)
        {
            using (var writer = new StreamWriter(GetFilePath(path), false, new UTF8Encoding(false)))
            {
                // Data set files always use en-US, and the reader picks this up from the culture
                // line written next.
                CultureInfo culture = DEFAULT_CULTURE;
                string separator = culture.TextInfo.ListSeparator;

                writer.WriteLine(CULTURE_INFO + separator + culture.Name);
                WriteText(writer, separator, ID, data_set.Id);
                WriteText(writer, separator, LABEL, data_set.Label);
                WriteText(writer, separator, DATA_TYPE, data_set.DataType.ToString());
                WriteData(writer, DATA, data_set, culture);
            }
        }


        /// <summary>
        /// Example: "scan" becomes "scan.csv", while "scan.CSV" is returned unchanged because the
        /// comparison ignores case.
        /// </summary>
        private static string GetFilePath(string path)
        {
            if (path.EndsWith(FILE_EXTENSION, StringComparison.OrdinalIgnoreCase))
                return path;
            return path + FILE_EXTENSION;
        }


        private static void WriteSpectrum(TextWriter writer, Spectrum spectrum, CultureInfo culture)
        {
            string separator = culture.TextInfo.ListSeparator;

            // A reference spectrum repeats this line inside its [Reference] block. Reading it
            // calls SetCulture again with the same culture.
            writer.WriteLine(CULTURE_INFO + separator + culture.Name);
            WriteText(writer, separator, ID, spectrum.Id);
            WriteText(writer, separator, LABEL, spectrum.Label);
            WriteText(writer, separator, TIMESTAMP, FormatTimestamp(spectrum.Timestamp));
            WriteText(writer, separator, SPECTRUM_TYPE, spectrum.SpectrumType.ToString());
            WriteText(writer, separator, PROBE_TYPE, spectrum.ProbeType.ToString());
            WriteText(writer, separator, SERIAL, spectrum.Serial);
            WriteText(writer, separator, FIRMWARE_VERSION, spectrum.FirmwareVersion);
            WriteText(writer, separator, FIRMWARE_REVISION, spectrum.FirmwareRevision);
            WriteText(writer, separator, LUT_TIMESTAMP, spectrum.LutTimestamp);
            // Formatted with the file's culture because the reader parses it with int.Parse(value,
            // culture).
            WriteText(writer, separator, AVERAGE_COUNT, spectrum.AverageCount.ToString(culture));
            WriteText(writer, separator, CREATOR, spectrum.Creator);
            WriteText(writer, separator, COMMENT, spectrum.Comment);
            WriteText(writer, separator, SPECTRAL_RESOLUTION, spectrum.SpectralResolution.ToString("R", culture));

            // The bytes are joined with spaces in invariant format, e.g. {1, 20} becomes "1 20". A
            // space is not a list separator, so the reader gets the whole list as one value.
            if (spectrum.HardwareInfo != null && spectrum.HardwareInfo.Length > 0)
                WriteText(writer, separator, HARDWARE_INFO, string.Join(" ", spectrum.HardwareInfo.Select(b => b.ToString(CultureInfo.InvariantCulture))));

            if (spectrum.HasAddData)
                WriteText(writer, separator, ADD_DATA, string.Join(" ", spectrum.AddData.Select(v => v.ToString(CultureInfo.InvariantCulture))));

            // Written as intensity, sigma and timestamp. The reader treats the timestamp as
            // optional and sets it only when a third field exists.
            if (spectrum.DarkIntensity != null)
                writer.WriteLine(DARK_INTENSITY + separator + Format(spectrum.DarkIntensity.Intensity, culture) + separator
                                 + Format(spectrum.DarkIntensity.Sigma, culture) + separator + FormatTimestamp(spectrum.DarkIntensity.Timestamp));

            if (spectrum.HasWavelengthLimits)
                writer.WriteLine(WAVELENGTH_LIMITS + separator + Format(spectrum.WavelengthLimits.Minimum, culture) + separator
                                 + Format(spectrum.WavelengthLimits.Maximum, culture));

            // The timestamp comes first and the fit parameters follow. The reader relies on this
            // order and skips the first field when it builds the parameter array.
            if (spectrum.HasWavelengthCorrection)
                writer.WriteLine(WAVELENGTH_CORRECTION + separator + FormatTimestamp(spectrum.WavelengthCorrection.Timestamp)
                                 + string.Concat(spectrum.WavelengthCorrection.FitParameters.Select(p => separator + Format(p, culture))));

            if (spectrum.HasLinearDistortion)
                writer.WriteLine(LINEAR_DISTORTION + separator + Format(spectrum.LinearDistortion.Offset, culture) + separator
                                 + Format(spectrum.LinearDistortion.Factor, culture));

            if (spectrum.HasSystemFunctionCorrection)
                writer.WriteLine(SYSTEM_FUNCTION_CORRECTION + string.Concat(spectrum.SystemFunctionCorrection.Select(c => separator + Format(c, culture))));

            // bool.ToString writes "True" or "False", which bool.Parse reads back.
            WriteText(writer, separator, LIMIT_BANDWIDTH, spectrum.LimitBandwidth.ToString());

            // The ADC block is written before [Data]. Each ReadData call stops at the next "["
            // line, so the two blocks stay apart. ReadDataSet skips the ADC block and returns the
            // raw intensity.
            if (spectrum.HasAdcCorrection)
                WriteData(writer, ADC_CORRECTION, spectrum.AdcCorrection, culture);

            WriteData(writer, DATA, spectrum.RawIntensity, culture);

            // The reference is written as a full nested spectrum and closed with [End]. The
            // reader's nested ReadSpectrum(true) returns at that line, and parsing of the outer
            // spectrum resumes.
            if (spectrum.HasReference)
            {
                writer.WriteLine(REFERENCE);
                WriteSpectrum(writer, spectrum.Reference, culture);
                writer.WriteLine(END);
            }
        }


        /// <summary>
        /// Writes the block marker, then one "x&lt;separator&gt;y" line for each index below Count.
        /// </summary>
        private static void WriteData(TextWriter writer, string block, DataSet data_set, CultureInfo culture)
        {
            string separator = culture.TextInfo.ListSeparator;

            writer.WriteLine(block);
            for (int i = 0; i < data_set.Count; ++i)
                writer.WriteLine(Format(data_set.X[i], culture) + separator + Format(data_set.Y[i], culture));
        }


        /// <summary>
        /// A null value becomes an empty field, which reads back as an empty string, not as null.
        /// </summary>
        private static void WriteText(TextWriter writer, string separator, string key, string value)
        {
            writer.WriteLine(key + separator + Escape(value ?? string.Empty));
        }


        /// <summary>
        /// Backslashes are doubled first, so the backslashes introduced for CR and LF are not
        /// escaped again. Example: "a\nb" becomes "a\\nb", which keeps the value on one line. The
        /// list separator is not escaped; text values survive because the reader splits header
        /// lines only at the first separator.
        /// </summary>
        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }


        /// <summary>
        /// A backslash followed by 'n' or 'r' becomes LF or CR; any other escaped character is kept
        /// as-is, so a doubled backslash becomes one. A lone trailing backslash is copied
        /// unchanged.
        /// </summary>
        private static string Unescape(string text)
        {
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; ++i)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    char c = text[++i];
                    builder.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else
                    builder.Append(text[i]);
            }
            return builder.ToString();
        }


        /// <summary>
        /// "R" gives a round-trippable text using the culture's decimal separator, e.g. 1.5 in
        /// de-DE is written as "1,5".
        /// </summary>
        private static string Format(double value, CultureInfo culture)
        {
            return value.ToString("R", culture);
        }


        private static string FormatTimestamp(DateTime timestamp)
        {
            // The "o" format is ISO 8601 and keeps the DateTimeKind. ParseTimestamp restores the
            // kind with DateTimeStyles.RoundtripKind.
            return timestamp.ToString("o", CultureInfo.InvariantCulture);
        }

        #endregion

        #region Read

        /// <summary>
        /// Reads a spectrum file.
        /// </summary>
        public static Spectrum Read(string path)
        {
            return Read(path, CSVParseOptions.All);
        }


        /// <summary>
        /// Reads a spectrum file with the given parse options.
        /// </summary>
        public static Spectrum Read(string path, CSVParseOptions options)
        {
            Spectrum spectrum;

            using (var stream = File.OpenRead(path))
            {
                spectrum = Read(stream, options);
            }

            // These are set only in the path overload, after the stream is closed. The stream
            // overload marks the spectrum as from a file as well.
            spectrum.FileInfo = new FileInfo(path);
            spectrum.IsFromFile = true;

            return spectrum;
        }


        /// <summary>
        /// Reads a spectrum from a stream (e.g. an embedded resource).
        /// </summary>
        public static Spectrum Read(Stream stream)
        {
            return Read(stream, CSVParseOptions.All);
        }


        /// <summary>
        /// Reads a spectrum from a stream with the given parse options.
        /// </summary>
        public static Spectrum Read(Stream stream, CSVParseOptions options)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream), Catalog.GetString("Cannot read spectrum: no stream given."));

            // The whole stream is read into memory first, because the Reader indexes lines by
            // position and looks ahead with IsDataLine.
            var reader = new Reader(ReadLines(stream), options);
            // false marks the top level, where [End] lines are not treated as terminators.
            Spectrum spectrum = reader.ReadSpectrum(false);
            spectrum.IsFromFile = true;

            return spectrum;
        }


        /// <summary>
        /// Reads the data of a data set file (or the raw intensity of a spectrum file).
        /// </summary>
        public static DataSet ReadDataSet(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream), Catalog.GetString("Cannot read data set: no stream given."));

            var reader = new Reader(ReadLines(stream), CSVParseOptions.All);
            return reader.ReadDataSet();
        }


        private static List<string> ReadLines(Stream stream)
        {
            var lines = new List<string>();

            // The arguments detect a byte-order mark, use a 4096-character buffer and leave the
            // caller's stream open. The path overload disposes the stream itself.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Whitespace-only lines are dropped, so blank lines never end or break a data
                    // block, and the Reader never sees an empty line.
                    if (line.Trim().Length > 0)
                        lines.Add(line);
                }
            }

            return lines;
        }


        /// <summary>
        /// Parses the lines of one file.
        /// </summary>
        private class Reader
        {
            /// <summary>
            /// All parsing methods read and advance position. Culture and separator change whenever
            /// a CultureInfo line is read and stay changed for all later lines, including after a
            /// nested reference read returns.
            /// </summary>
            private readonly List<string> lines;
            private readonly CSVParseOptions options;
            private int position;
            private CultureInfo culture = DEFAULT_CULTURE;
            private string separator = DEFAULT_CULTURE.TextInfo.ListSeparator;


            public Reader(List<string> lines, CSVParseOptions options)
            {
                this.lines = lines;
                this.options = options;
            }


            /// <summary>
            /// Reads header lines until the first data block and returns it. Id, Label and DataType
            /// read before a [Data] marker are copied onto the result. A bare data line without a
            /// marker is returned directly, without those header values.
            /// </summary>
            public DataSet ReadDataSet()
            {
                var data_set = new DataSet();

                while (position < lines.Count)
                {
                    string line = lines[position];

                    if (line == DATA)
                    {
                        position++;
                        DataSet data = ReadData();
                        data.Id = data_set.Id;
                        data.Label = data_set.Label;
                        data.DataType = data_set.DataType;
                        return data;
                    }

                    if (line == ADC_CORRECTION)
                    {
                        position++;
                        // SkipData stops at the first line that is not data, normally the next
                        // block marker.
                        SkipData();
                        continue;
                    }

                    if (IsDataLine(line))
                        return ReadData();

                    SplitHeaderLine(line, out string key, out string value);
                    switch (key)
                    {
                        case CULTURE_INFO: SetCulture(value); break;
                        case ID: data_set.Id = Unescape(value); break;
                        case LABEL: data_set.Label = Unescape(value); break;
                        case DATA_TYPE: data_set.DataType = (DataType)Enum.Parse(typeof(DataType), value); break;
                    }
                    position++;
                }

                throw new FormatException(Catalog.GetString("The file contains no data."));
            }


            /// <summary>
            /// Id, label, reference and raw intensity are collected in locals during the loop. They
            /// are applied to the spectrum only after the whole block has been read.
            /// </summary>
            public Spectrum ReadSpectrum(bool is_reference)
            {
                var spectrum = new Spectrum();
                string id = null;
                string label = null;
                Spectrum reference = null;
                DataSet raw_intensity = null;

                while (position < lines.Count)
                {
                    string line = lines[position];

                    if (line == END && is_reference)
                    {
                        position++;
                        break;
                    }

                    if (line == REFERENCE)
                    {
                        position++;
                        // The nested call uses the same position and culture and returns just
                        // after the reference's [End] line.
                        reference = ReadSpectrum(true);
                        continue;
                    }

                    // A numeric line without a preceding marker also starts raw data.
                    if (line == DATA || line == ADC_CORRECTION || IsDataLine(line))
                    {
                        bool is_adc = line == ADC_CORRECTION;
                        // A marker line is consumed here. A bare data line is not, so ReadData
                        // starts parsing at that line.
                        if (line == DATA || is_adc) position++;

                        // With OnlyHeaderInfos the raw data is skipped but the ADC block is still
                        // read. raw_intensity stays null, so the spectrum ends up marked as not
                        // complete.
                        if (options == CSVParseOptions.OnlyHeaderInfos && ! is_adc)
                        {
                            SkipData();
                            continue;
                        }

                        DataSet data = ReadData();
                        if (is_adc)
                            spectrum.AdcCorrection = data;
                        else
                            raw_intensity = data;
                        continue;
                    }

                    SplitHeaderLine(line, out string key, out string value);
                    // This split serves only the multi-valued keys. Text keys use the unsplit
                    // value, so separators inside a comment are kept.
                    string[] values = value.Split(new[] { separator }, StringSplitOptions.None);

                    switch (key)
                    {
                        case CULTURE_INFO:
                            SetCulture(value);
                            // Stores the culture on the spectrum, so writing it again uses the
                            // same separator and number format.
                            spectrum.CultureInfo = culture;
                            break;
                        case ID: id = Unescape(value); break;
                        case LABEL: label = Unescape(value); break;
                        case TIMESTAMP: spectrum.Timestamp = ParseTimestamp(value); break;
                        case SPECTRUM_TYPE: spectrum.SpectrumType = (SpectrumType)Enum.Parse(typeof(SpectrumType), value); break;
                        case PROBE_TYPE: spectrum.ProbeType = (ProbeType)Enum.Parse(typeof(ProbeType), value); break;
                        case SERIAL: spectrum.Serial = Unescape(value); break;
                        case FIRMWARE_VERSION: spectrum.FirmwareVersion = Unescape(value); break;
                        case FIRMWARE_REVISION: spectrum.FirmwareRevision = Unescape(value); break;
                        case LUT_TIMESTAMP: spectrum.LutTimestamp = Unescape(value); break;
                        case AVERAGE_COUNT: spectrum.AverageCount = int.Parse(value, culture); break;
                        case CREATOR: spectrum.Creator = Unescape(value); break;
                        case COMMENT: spectrum.Comment = Unescape(value); break;
                        case SPECTRAL_RESOLUTION: spectrum.SpectralResolution = ParseNumber(value); break;
                        case HARDWARE_INFO:
                            spectrum.HardwareInfo = value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                                         .Select(v => byte.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                            break;
                        case ADD_DATA:
                            spectrum.AddData = value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                                    .Select(v => uint.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                            break;
                        case DARK_INTENSITY:
                            var dark_intensity = new DarkIntensity(ParseNumber(values[0]), ParseNumber(values[1]));
                            if (values.Length > 2) dark_intensity.SetTimestamp(ParseTimestamp(values[2]));
                            spectrum.DarkIntensity = dark_intensity;
                            break;
                        case WAVELENGTH_LIMITS:
                            spectrum.WavelengthLimits = new WavelengthLimits(ParseNumber(values[0]), ParseNumber(values[1]));
                            break;
                        case WAVELENGTH_CORRECTION:
                            // The first field is the timestamp and the rest are fit parameters,
                            // matching the order WriteSpectrum uses.
                            spectrum.WavelengthCorrection = new WavelengthCorrection(values.Skip(1).Select(ParseNumber).ToArray())
                                                                { Timestamp = ParseTimestamp(values[0]) };
                            break;
                        case LINEAR_DISTORTION:
                            spectrum.LinearDistortion = new LinearDistortion(ParseNumber(values[0]), ParseNumber(values[1]));
                            break;
                        case SYSTEM_FUNCTION_CORRECTION:
                            spectrum.SystemFunctionCorrection = values.Select(ParseNumber).ToArray();
                            break;
                        case LIMIT_BANDWIDTH: spectrum.LimitBandwidth = bool.Parse(value); break;
                    }

                    position++;
                }

                // A header-only block, or one read with OnlyHeaderInfos, leaves the spectrum
                // marked as not complete.
                if (raw_intensity != null)
                    spectrum.RawIntensity = raw_intensity;
                else
                    spectrum.IsComplete = false;

                if (id != null) spectrum.Id = id;
                if (label != null) spectrum.Label = label;
                if (reference != null) spectrum.Reference = reference;

                return spectrum;
            }


            private void SetCulture(string name)
            {
                // The name is trimmed before the lookup; a name the platform does not know makes
                // the CultureInfo constructor throw.
                culture = new CultureInfo(name.Trim());
                separator = culture.TextInfo.ListSeparator;
            }


            /// <summary>
            /// For the culture line, the value is everything after the first letter that follows
            /// the key. Both "CultureInfo;de-DE" and "CultureInfo,de-DE" therefore give "de-DE",
            /// whatever the current separator is.
            /// </summary>
            private void SplitHeaderLine(string line, out string key, out string value)
            {
                // the culture line is written with the separator of its own culture
                if (line.StartsWith(CULTURE_INFO, StringComparison.Ordinal))
                {
                    key = CULTURE_INFO;
                    value = new string(line.Substring(CULTURE_INFO.Length).SkipWhile(c => ! char.IsLetter(c)).ToArray());
                    return;
                }

                // The line is split at the first separator only, so "Comment;a;b" gives key
                // "Comment" and value "a;b". Only the key is trimmed.
                int index = line.IndexOf(separator, StringComparison.Ordinal);

                // A line without a separator becomes a key with an empty value.
                if (index < 0)
                {
                    key = line.Trim();
                    value = string.Empty;
                }
                else
                {
                    key = line.Substring(0, index).Trim();
                    value = line.Substring(index + separator.Length);
                }
            }


            private void SkipData()
            {
                while (position < lines.Count && IsDataLine(lines[position]))
                    position++;
            }


            /// <summary>
            /// The block runs until the file ends or a line starts with "[". Any other line that
            /// fails IsDataLine throws a FormatException. A block with no lines yields an empty
            /// DataSet.
            /// </summary>
            private DataSet ReadData()
            {
                var x = new List<double>();
                var y = new List<double>();

                // a data block ends at the file's end or at the next block ("[...]"); any other line in it must be data
                while (position < lines.Count && ! lines[position].StartsWith("[", StringComparison.Ordinal))
                {
                    if (! IsDataLine(lines[position]))
                        throw new FormatException(string.Format(Catalog.GetString("Invalid data line '{0}' in spectrum file."), lines[position]));

                    // Fields after the second are ignored.
                    string[] values = SplitDataLine(lines[position]);
                    x.Add(ParseNumber(values[0]));
                    y.Add(ParseNumber(values[1]));
                    position++;
                }

                return new DataSet(x, y);
            }


            /// <summary>
            /// A line counts as data when it has at least two fields and every field parses as a
            /// number. Header lines fail this test because their key is not numeric.
            /// </summary>
            private bool IsDataLine(string line)
            {
                string[] values = SplitDataLine(line);
                return values.Length >= 2 && values.All(v => TryParseNumber(v, out _));
            }


            /// <summary>
            /// With GuessWhiteSpaceDecimalFormat the line is split at spaces and tabs first. If
            /// that gives fewer than two fields, it is split at the culture separator. Empty fields
            /// are removed, so "1;;2" yields two values.
            /// </summary>
            private string[] SplitDataLine(string line)
            {
                string[] values = null;

                // columns separated by white space (the decimal separator may then be a comma)
                if (options == CSVParseOptions.GuessWhiteSpaceDecimalFormat)
                    values = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                if (values == null || values.Length < 2)
                    values = line.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);

                return values.Select(v => v.Trim()).ToArray();
            }


            private double ParseNumber(string text)
            {
                if (! TryParseNumber(text, out double value))
                    throw new FormatException(string.Format(Catalog.GetString("Invalid number '{0}' in spectrum file."), text));
                return value;
            }


            private bool TryParseNumber(string text, out double value)
            {
                text = text.Trim();

                if (options == CSVParseOptions.GuessWhiteSpaceDecimalFormat)
                {
                    // a decimal comma is taken as such if the number has no decimal point
                    string decimal_separator = text.Contains(',') && ! text.Contains('.') ? "," : ".";
                    var format = new NumberFormatInfo { NumberDecimalSeparator = decimal_separator };
                    return double.TryParse(text, NumberStyles.Float, format, out value);
                }

                // NumberStyles.Float allows surrounding white space, a sign, a decimal separator
                // and an exponent, but no group separators.
                return double.TryParse(text, NumberStyles.Float, culture, out value);
            }


            private static DateTime ParseTimestamp(string text)
            {
                return DateTime.Parse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
        }

        #endregion
    }
}
