namespace Obrinex.Common.RegularExpressions
{
    public static class GlobalRegex
    {
        /// <summary>
        /// The expression must match the whole text.
        /// </summary>
        public static string xComplete(this string expression)
        {
            // The group keeps an alternation inside both anchors: "a|b" gives "^(a|b)$", whereas
            // "^a|b$" would match any text that merely ends in b.
            return "^(" + expression + ")$";
        }

        /// <summary>
        /// The expression must match the whole file name, which ends in ".csv".
        /// </summary>
        public static string xCompleteWithCsvExtension(this string expression)
        {
            return "^(" + expression + ")\\.csv$";
        }

        /// <summary>
        /// Names of samples and spectra: a sample ID (e.g. "4711"), its sequences ("4711_2") and their spectra ("4711_2_3").
        /// </summary>
        public static class SpectrumRegex
        {
            private const string SampleId                  = "[0-9A-Z]+";
            public const string SequenceId                 = SampleId + "_[0-9]+";
            /// <summary>
            /// A spectrum ID may end in "SI", as in "4711_2_3SI".
            /// </summary>
            public const string SpectrumId                 = SequenceId + "_[0-9]+(SI)?";
            public const string Identity                   = SampleId + ":=" + SampleId;
            /// <summary>
            /// A sample ID, then date-like and time-like digit groups, then any non-empty rest.
            /// </summary>
            public const string CustomerValidationFilename = SampleId + "_[0-9]{4}-[0-9]{2}-[0-9]{2}_[0-9]{2}-[0-9]{2}-[0-9]{2}_.+";
        }
    }
}
