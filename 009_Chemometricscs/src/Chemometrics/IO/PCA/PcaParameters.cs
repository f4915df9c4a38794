/*
 * Reads PCA parameter sets from a tab-separated text file. Each line is tried first as a
 * "PCA_VERSION=" header, then as a "CULTURE=" header, and otherwise as data. ParseLine throws
 * InvalidDataException to mean "not this header", which Read catches to try the next step. A
 * culture header affects only the data lines after it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

using Obrinex.Chemometrics.Method.PCA;

namespace Obrinex.Chemometrics.IO.PCA
{
#region Public class methods
	public static class PcaParameters
	{
		public const string Version = "2.6";
        /// <summary>
        /// Captured once at class initialization; used until a CULTURE= header appears.
        /// </summary>
        private static CultureInfo CultureInfo = System.Globalization.CultureInfo.CurrentCulture;

		/// <summary>
		/// Opens read-only and logs to the console before parsing.
		/// </summary>
		public static PcaModel.ParameterSet[] Read(string file_path)
		{
			using (Stream stream = File.Open(file_path, FileMode.Open, FileAccess.Read))
			{
                Console.WriteLine("Read PCA Parameters file \"{0}\"...", file_path);

				return Read(stream);
			}
		}

		public static PcaModel.ParameterSet[] Read(Stream stream)
		{
            // Disposing the reader also disposes the caller's stream.
            using (StreamReader reader = new StreamReader(stream))
            {
                List<PcaModel.ParameterSet> parameters = new List<PcaModel.ParameterSet>();
                Regex separator = new Regex("\t");
                CultureInfo culture = CultureInfo;

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // parsing header
                    try {
                        string version = (string)ParseLine(line, Parser.PcaVersion, culture);

                        // Compared without trimming; a mismatch throws FormatException, which this
                        // loop does not catch.
                        if (version != "3.2")
                        {
                            throw new FormatException("Version mismatch: Cannot parse PCA version " + version);
                        }

                        continue;
                    } catch (InvalidDataException) { }

                    try {
                        // "CULTURE=de-DE" makes later decimals parse with that culture's
                        // separators.
                        culture = new CultureInfo((string)ParseLine(line, Parser.Culture, culture));
                        continue;
                    } catch (InvalidDataException) { }

                    // parsing data
                    string[] split = separator.Split(line);

                    // Lines with any other field count, or starting with '#', are skipped
                    // silently.
                    if (split.Length == 7 && !split[0].Trim().StartsWith("#", StringComparison.InvariantCulture))
                    {
                        // The fields are a name, five doubles in the active culture, and an
                        // integer parsed with the current culture.
                        PcaModel.ParameterSet parameter_set = new PcaModel.ParameterSet(split[0].Trim())
                        {
                            MatchFactor            = double.Parse(split[1].Trim(), culture),
                            OutlierFactor          = double.Parse(split[2].Trim(), culture),
                            SignificanceThreshold  = double.Parse(split[3].Trim(), culture),
                            ConfidenceThreshold    = double.Parse(split[4].Trim(), culture),
                            CorrelationThreshold   = double.Parse(split[5].Trim(), culture),
                            RankingLimit           = int.Parse(split[6].Trim())
                        };

                        parameters.Add(parameter_set);
                    }
                }

                Console.WriteLine("Read {0} parameter sets.", parameters.Count);

                return parameters.ToArray();
            }
		}
#endregion

#region Private class methods and parser
		private struct Parser
		{
			public const string PcaVersion     = "PCA_VERSION=";
            public const string Culture        = "CULTURE=";
		}

		/// <summary>
		/// The marker is used as a regex pattern, so "PCA_VERSION=3.2" splits into ["", "3.2"] and
		/// returns "3.2". A line without the marker leaves one piece and throws
		/// InvalidDataException.
		/// </summary>
		private static object ParseLine(string line, string regexp, CultureInfo culture)
		{
			Regex reg = new Regex(regexp);
            string[] split = reg.Split(line);

            if (split.Length > 1)
            {
                if (regexp == Parser.PcaVersion || regexp == Parser.Culture)
                {
                    return split[1];
                }

                throw new ArgumentException("Cannot parse header line: Unknown regexp.");
            }

            throw new InvalidDataException();
		}
#endregion
	}
}
