/*
 * Parse options for spectrum CSV files, and constant folder names for the reference, sample,
 * processed and error spectra.
 */
namespace Obrinex.Spectroscopy.IO
{
    /// <summary>
    /// Plain values numbered from 0 in declaration order, not flags.
    /// </summary>
    public enum CSVParseOptions
    {
        OnlyHeaderInfos,
        WithoutInitializing,
        All,
        GuessWhiteSpaceDecimalFormat,
        ScientificNotation
    }

    public static class SpectrumDirNames
    {
        /// <summary>
        /// Unlike the other names this one starts with a dot, which hides it in default listings on
        /// Unix-like systems.
        /// </summary>
        public const string REFERENCING             = ".Referencing";
        public const string INTERNAL_WHITE          = "White";
        public const string INTERNAL_DARK           = "Dark";
        public const string INTERNAL_OXIDE          = "Oxide";
        public const string EXTERNAL_BLACK          = "Black Reference";
        public const string EXTERNAL_WHITE          = "White Reference";
        public const string EXTERNAL_WHITE_INSERT   = "White Insert";
        public const string EXTERNAL_TRANSFLECTANCE = "Transflectance Insert";
        public const string FIX2GLASS_WHITE         = "Fix2Glass White Reference";
        public const string FIX2GLASS_BLACK         = "Fix2Glass Black Reference";
        public const string FIX2GLASS_OXIDE         = "Fix2Glass Oxide";
        public const string SAMPLE                  = "Sample";
        public const string REFERENCE_SET           = "ReferenceSet";
        public const string PROCESSED               = "Processed";
        public const string ERROR                   = "Error";
    }
}
