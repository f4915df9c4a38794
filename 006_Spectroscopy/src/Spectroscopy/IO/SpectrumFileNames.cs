/*
 * Builds file names for each kind of stored spectrum from the spectrum's Id. The first two
 * characters of the Id are cut off and a fixed suffix naming the kind, ending in .csv, is
 * appended. Every public method goes through the same private helper, so the methods differ only
 * in their suffix. Master variants exist for the internal white, the internal dark and the
 * Fix2Glass dark and black names.
 */
namespace Obrinex.Spectroscopy.IO
{
    public static class SpectrumFileNames
    {
        private const string FILE_EXTENSION = ".csv";


        public static string GetInternalWhite(Spectrum spectrum)
        {
            // For example, an Id of "ab42" gives "42_intwhite.csv".
            return GetCorrectedSpectrumId(spectrum) + "_intwhite.csv";
        }

        public static string GetInternalWhiteMaster(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_intwhitemaster.csv";
        }

        public static string GetInternalDark(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_intdark.csv";
        }

        public static string GetInternalDarkMaster(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_intdarkmaster.csv";
        }

        public static string GetInternalOxide(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_intoxid.csv";
        }

        public static string GetExternalBlack(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_extblack.csv";
        }

        public static string GetExternalWhite(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_extwhite.csv";
        }


        public static string GetExternalWhiteZenith(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_extzenith.csv";
        }

        /// <summary>
        /// Unlike GetExternalWhiteZenith's "_extzenith.csv", this suffix has no "ext" prefix, so
        /// the two names stay distinct.
        /// </summary>
        public static string GetExternalWhiteZenithInsert(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_zenith_insert.csv";
        }

        public static string GetExternalTransflectance(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_transflectref.csv";
        }

        public static string GetSample(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_sample.csv";
        }

        public static string GetLabsphere(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_labsphere.csv";
        }


        /// <summary>
        /// The Fix2Glass names carry their own prefix, so they never match the internal or external
        /// names for the same reference kind.
        /// </summary>
        public static string GetFix2GlassWhite(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_fix2glass_white.csv";
        }

        public static string GetFix2GlassBlack(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_fix2glass_black.csv";
        }

        public static string GetFix2GlassOxid(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_fix2glass_oxid.csv";
        }

        public static string GetFix2GlassDark(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_fix2glass_dark.csv";
        }

        public static string GetFix2GlassDarkMaster(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_fix2glass_darkmaster.csv";
        }

        public static string GetFix2GlassBlackMaster(Spectrum spectrum)
        {
            return GetCorrectedSpectrumId(spectrum) + "_fix2glass_blackmaster.csv";
        }


        /// <summary>
        /// String.Remove(0, 2) throws ArgumentOutOfRangeException for an Id shorter than two
        /// characters, and a null Id throws NullReferenceException, so every method here needs an
        /// Id of at least two characters.
        /// </summary>
        private static string GetCorrectedSpectrumId(Spectrum spectrum)
        {
            return spectrum.Id.Remove(0, 2);
        }
    }
}
