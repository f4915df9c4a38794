/*
 * Derives identifiers from spectrum file names and edits marker text on ids. The spectrum id is
 * the file name without extension, and the sample id is its part before the first underscore. A
 * leading NOID and a trailing SI are tested, added or removed with regular expressions.
 */
using System;
using System.Text.RegularExpressions;

namespace Obrinex.Spectroscopy
{
    public static class SpectrumId
    {
        public static string GetSampleId (Spectrum spectrum)
        {
            return SpectrumId.GetSampleId (spectrum.FileInfo.Name);
        }

        /// <summary>
        /// For example, "/data/AB12_03.spc" gives spectrum id "AB12_03" and sample id "AB12". A
        /// file name with no underscore throws.
        /// </summary>
        public static string GetSampleId (string file_path)
        {
            string spectrum_id = GetSpectrumId (file_path);
            int idx = spectrum_id.IndexOf ('_');

            if (idx < 0) {
                throw new Exception (Unix.Catalog.GetString ("Spectrum filename:") + " " + file_path);
            }

            return spectrum_id.Substring (0, idx);
        }

        public static string GetSpectrumId (Spectrum spectrum)
        {
            return SpectrumId.GetSpectrumId (spectrum.FileInfo.Name);
        }

        public static string GetSpectrumId (string file_path)
        {
            return System.IO.Path.GetFileNameWithoutExtension (file_path);
        }

        /// <summary>
        /// Only a leading NOID is removed, and Trim then drops surrounding spaces, so "NOID 42 "
        /// becomes "42".
        /// </summary>
        public static string RemoveNoId (string id)
        {
            return Regex.Replace (id, "^NOID", string.Empty).Trim ();
        }

        public static bool IsNoId (string id)
        {
            return Regex.IsMatch (id, "^NOID");
        }

        public static string AddNoId (string id)
        {
            return "NOID" + id;
        }

        /// <summary>
        /// SI matches only at the end, so "AB12SI" gives true and "SIAB12" false.
        /// </summary>
        public static bool IsSampleInsert (string id)
        {
            return Regex.IsMatch (id, "SI$");
        }

        public static string RemoveSampleInsert (string id)
        {
            return Regex.Replace (id, "SI$", string.Empty).Trim ();
        }

        /// <summary>
        /// Unlike GetSampleId this never throws on a missing underscore, because Split returns the
        /// whole string as element 0.
        /// </summary>
        public static string GetSubstanceId (string entry)
        {
            return entry.Split ('_')[0];
        }
    }
}
