/*
 * Collects the header keys of the PCA model file as string constants; every value equals its own
 * name except HEADER_DELIMITER. Because these are const, their values are copied into code that
 * uses them at compile time, so after a value changes, dependent assemblies must be rebuilt before
 * they see it. The values are the exact key text in the file, so renaming a value makes files that
 * were written earlier use keys the code no longer knows.
 */
namespace Obrinex.Chemometrics.IO.PCA
{
    /// <summary>
    /// Header keys of the PCA model file (# KEY=value).
    /// </summary>
    public static class Strings
    {
        public const string PCA_VERSION            = "PCA_VERSION";
        public const string CULTURE                = "CULTURE";
        public const string CREATION_TIME          = "CREATION_TIME";
        public const string IDENTIFIER             = "IDENTIFIER";
        public const string MODEL_ID               = "MODEL_ID";
        public const string SUBSTANCE_TYPE         = "SUBSTANCE_TYPE";
        public const string INPUT_WAVELENGTHS      = "INPUT_WAVELENGTHS";
        public const string WEIGHTING_VECTOR       = "WEIGHTING_VECTOR";
        public const string PRECONDITIONER         = "PRECONDITIONER";
        public const string SG_PARAMETERS          = "SG_PARAMETERS";
        public const string MSC_WAVELENGTHS        = "MSC_WAVELENGTHS";
        public const string MSC_MEANS              = "MSC_MEANS";
        public const string ALGORITHM              = "ALGORITHM";
        public const string MATCH_FACTOR           = "MATCH_FACTOR";
        public const string OUTLIER_FACTOR         = "OUTLIER_FACTOR";
        public const string SIGNIFICANCE_THRESHOLD = "SIGNIFICANCE_THRESHOLD";
        public const string CONFIDENCE_THRESHOLD   = "CONFIDENCE_THRESHOLD";
        public const string CORRELATION_THRESHOLD  = "CORRELATION_THRESHOLD";
        public const string RANKING_LIMIT          = "RANKING_LIMIT";
        public const string PROJECTION_DIMENSION   = "PROJECTION_DIMENSION";
        public const string PCA_DIMENSION          = "PCA_DIMENSION";
        public const string PARAMETER_SET          = "PARAMETER_SET";
        public const string FIX_PCA_DIMENSION      = "FIX_PCA_DIMENSION";
        /// <summary>
        /// Unlike every other constant here, its value is not its name but the name wrapped in
        /// double angle brackets.
        /// </summary>
        public const string HEADER_DELIMITER       = "<<HEADER_DELIMITER>>";
    }
}
