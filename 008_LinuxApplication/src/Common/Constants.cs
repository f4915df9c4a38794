/*
 * Collects environment variable names as string constants, grouped by nested static classes into
 * Common and Toolchain. Each constant's value is the exact name text, so editing a value changes
 * the name it stands for while code referring to the constant keeps compiling unchanged. Being
 * const, the values are copied at compile time into any assembly that uses them, so such
 * assemblies must be rebuilt after a change.
 */
namespace Obrinex.Common
{
    /// <summary>
    /// Names of environment variables
    /// </summary>
    public static class Envcs
    {
        /// <summary>
        /// Names outside the Toolchain group.
        /// </summary>
        public static class Common
        {
            public const string ACCESS_DEFINITION_FILE = "ACCESS_DEFINITION_FILE";

            public const string HCL_SGS_KEY_DIR        = "HCL_SGS_KEY_DIR";
        }

        /// <summary>
        /// Names for hosts, project names, base and data directories and a time span setting.
        /// </summary>
        public static class Toolchain
        {
            public const string TOOLCHAIN_ENV                 = "TOOLCHAIN_ENV";

            public const string CID_HOST                                   = "CID_HOST";
            public const string CID_HTTP_HOST                              = "CID_HTTP_HOST";
            public const string CID_SUBSTANCE_STRUCTURE_PRIMARY_PROJECT_NAME = "CID_SUBSTANCE_STRUCTURE_PRIMARY_PROJECT_NAME";
            public const string CID_SUBSTANCE_STRUCTURE_INTERNATIONAL_PROJECT_NAMES = "CID_SUBSTANCE_STRUCTURE_INTERNATIONAL_PROJECT_NAMES";

            public const string SPECTRAL_DATA_ADMIN                        = "SPECTRAL_DATA_ADMIN";
            public const string SPECTRAL_DATA_HOST                         = "SPECTRAL_DATA_HOST";
            public const string SPECTRAL_DATA_BASE_DIR                     = "SPECTRAL_DATA_BASE_DIR";
            public const string SPECTRAL_DATA_LOCAL_DIR                    = "SPECTRAL_DATA_LOCAL_DIR";

            public const string TOOLCHAIN_ENV_BASE_DIR                     = "TOOLCHAIN_ENV_BASE_DIR";

            public const string AB_CALIBRATION_VALIDATION_DIR              = "AB_CALIBRATION_VALIDATION_DIR";
            public const string C_VALIDATION_CUSTOMER_DIR                  = "C_VALIDATION_CUSTOMER_DIR";

            public const string AB_CALIBRATION_VALIDATION_USEDIDS_DIR      = "AB_CALIBRATION_VALIDATION_USEDIDS_DIR";

            /// <summary>
            /// The raw data directory has fluid, solid and solidsi variants, and the processed
            /// directories below mirror them one to one.
            /// </summary>
            public const string AB_CALIBRATION_VALIDATION_RAWDATA_DIR      = "AB_CALIBRATION_VALIDATION_RAWDATA_DIR";
            public const string AB_CALIBRATION_VALIDATION_RAWDATA_FLUID_DIR   = "AB_CALIBRATION_VALIDATION_RAWDATA_FLUID_DIR";
            public const string AB_CALIBRATION_VALIDATION_RAWDATA_SOLID_DIR   = "AB_CALIBRATION_VALIDATION_RAWDATA_SOLID_DIR";
            public const string AB_CALIBRATION_VALIDATION_RAWDATA_SOLIDSI_DIR = "AB_CALIBRATION_VALIDATION_RAWDATA_SOLIDSI_DIR";

            public const string AB_CALIBRATION_VALIDATION_PROCESSED_DIR    = "AB_CALIBRATION_VALIDATION_PROCESSED_DIR";
            public const string AB_CALIBRATION_VALIDATION_PROCESSED_FLUID_DIR   = "AB_CALIBRATION_VALIDATION_PROCESSED_FLUID_DIR";
            public const string AB_CALIBRATION_VALIDATION_PROCESSED_SOLID_DIR   = "AB_CALIBRATION_VALIDATION_PROCESSED_SOLID_DIR";
            public const string AB_CALIBRATION_VALIDATION_PROCESSED_SOLIDSI_DIR = "AB_CALIBRATION_VALIDATION_PROCESSED_SOLIDSI_DIR";

            public const string B_VALIDATION_OBRINEX_PROCESSED_DIR       = "B_VALIDATION_OBRINEX_PROCESSED_DIR";
            public const string C_VALIDATION_CUSTOMER_PROCESSED_DIR        = "C_VALIDATION_CUSTOMER_PROCESSED_DIR";

            /// <summary>
            /// Unlike every other constant here, the value differs from the identifier, so a search
            /// for the variable name must use the value text.
            /// </summary>
            public const string FIND_TIMESPAN_MIN                          = "FINDTIMESPAN";
        }
    }
}
