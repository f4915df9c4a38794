/*
 * Extension methods that read tagged lines of the form "[Apo-Ident::Tag]value" from a spectrum's
 * Comment, split on '\n'. Most of them call Split on Comment directly, so a null comment throws.
 * xIsValidCustomerSpectrum is the only one that checks for null.
 */
using System;
using System.Text.RegularExpressions;
using Obrinex.Common.RegularExpressions;
using Obrinex.Spectroscopy;

namespace Obrinex.Chemometrics.IO.ApoIdent
{
    public static class SpectrumExtension
    {
        /// <summary>
        /// Takes the text after "IsMatch]" on the first IsMatch line. A missing line leaves the
        /// string empty, and bool.Parse then throws.
        /// </summary>
        public static bool xPositiveIdentified(this Spectrum spectrum)
        {
            string is_match = string.Empty;
            foreach (var line in spectrum.Comment.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("[Apo-Ident::IsMatch]", StringComparison.InvariantCulture))
                {
                    is_match = line.Split(new[] { "IsMatch]" }, StringSplitOptions.RemoveEmptyEntries)[1];
                    break;
                }
            }

            return bool.Parse(is_match.ToLower());
        }

        /// <summary>
        /// The first attempt takes the text after "identmodule" up to the first '-'. For example,
        /// "IdentModule 2.3.1-beta" gives 2.3.1. If that fails, "apo-ident" is removed and the
        /// first two words split on space, dot or comma become major.minor. For example, "Apo-Ident
        /// 4,2" gives 4.2. If both fail, the exception is wrapped.
        /// </summary>
        public static Version xSoftwareVersion(this Spectrum spectrum)
        {
            try
            {
                var lwr_creator = spectrum.Creator?.ToLower() ?? string.Empty;
                return new Version(lwr_creator.Split(new[] { "identmodule" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim().Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim());
            }
            catch (Exception)
            {
                try
                {
                    string[] version_words = (spectrum.Creator?.ToLower() ?? string.Empty).Replace("apo-ident", string.Empty).Split(new[] { ' ', '.', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    return new Version(version_words[0] + "." + version_words[1]);
                }
                catch (Exception exception)
                {
                    throw new Exception("Customer spectrum has invalid software version.", exception);
                }
            }
        }

        /// <summary>
        /// Selected ids and match names must match this expression, which is built from upper-case
        /// letters and digits.
        /// </summary>
        private static Regex SampleIdExpression { get; set; } = new Regex(GlobalRegex.xComplete("[0-9A-Z]+"));

        /// <summary>
        /// A SelectedSubstanceId line is preferred, and a later one overwrites an earlier one. A
        /// Version line with a second "::" is used only while no id has been found. For example,
        /// "[Apo-Ident::Version]1.0::ABC12 x" splits into "[Apo-Ident", "Version]1.0" and "ABC12
        /// x", giving "ABC12". If no id is found but IsMatch is true, the MatchName text is used.
        /// The result must pass SampleIdExpression, or the method throws.
        /// </summary>
        public static string xSelectedId(this Spectrum spectrum)
        {
            string selected_id = string.Empty;
            var comments = spectrum.Comment.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            bool is_match = false;
            string match_name = string.Empty;
            foreach (var line in comments)
            {
                if (line.StartsWith("[Apo-Ident::SelectedSubstanceId]", StringComparison.InvariantCulture))
                    selected_id = line.Replace("[Apo-Ident::SelectedSubstanceId]", string.Empty);

                if (string.IsNullOrEmpty(selected_id))
                {
                    if (line.StartsWith("[Apo-Ident::Version]", StringComparison.InvariantCulture) && Regex.IsMatch(line, "::.*::"))
                        selected_id = line.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries)[2].Split(new[] { ' ', '(' })[0];
                }

                if (line.StartsWith("[Apo-Ident::IsMatch]", StringComparison.InvariantCulture))
                    is_match = bool.Parse(line.Split(new[] { "IsMatch]" }, StringSplitOptions.RemoveEmptyEntries)[1]);
                if (line.StartsWith("[Apo-Ident::MatchName]", StringComparison.InvariantCulture))
                    match_name = line.Split(new[] { "MatchName]" }, StringSplitOptions.RemoveEmptyEntries)[1];
            }

            selected_id = (selected_id ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(selected_id) && is_match == false)
                throw new Exception(Unix.Catalog.GetString("Cannot find valid Selected Sample ID."));

            if (string.IsNullOrEmpty(selected_id))
                selected_id = (match_name ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(selected_id))
                throw new Exception(Unix.Catalog.GetString("Cannot find valid Selected Sample ID."));

            if (!SampleIdExpression.Match(selected_id).Success)
                throw new Exception(string.Format(Unix.Catalog.GetString("Invalid selected Sample ID: {0}"), selected_id));

            return selected_id;
        }

        /// <summary>
        /// Only the first Batch line is read. Leading zeros and all spaces are removed, and a
        /// result shorter than four characters becomes empty. For example, " 00 12 34" gives
        /// "1234".
        /// </summary>
        public static string xBatchNumber(this Spectrum spectrum)
        {
            var batch_no = string.Empty;
            foreach (var line in spectrum.Comment.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("[Apo-Ident::Batch]", StringComparison.InvariantCulture))
                {
                    batch_no = line.Replace("[Apo-Ident::Batch]", string.Empty).Trim();
                    batch_no = batch_no.TrimStart('0').Replace(" ", string.Empty).Trim();

                    if (batch_no.Length >= 4)
                        break;

                    batch_no = string.Empty;
                    break;
                }
            }

            return batch_no;
        }

        /// <summary>
        /// A MatchName line ends the search. A value taken from an earlier Version line is kept
        /// only if no MatchName line follows it. A missing name or one that fails
        /// SampleIdExpression throws.
        /// </summary>
        public static string xMatchName(this Spectrum spectrum)
        {
            string match_name = string.Empty;
            var comments = spectrum.Comment.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in comments)
            {
                if (line.StartsWith("[Apo-Ident::MatchName]", StringComparison.InvariantCulture))
                {
                    match_name = line.Split(new[] { "MatchName]" }, StringSplitOptions.RemoveEmptyEntries)[1];
                    break;
                }

                if (string.IsNullOrEmpty(match_name))
                {
                    if (line.StartsWith("[Apo-Ident::Version]", StringComparison.InvariantCulture) && Regex.IsMatch(line, "::.*::"))
                        match_name = line.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries)[2].Split(new[] { ' ', '(' })[0];
                }
            }

            if (string.IsNullOrEmpty(match_name))
                throw new Exception(Unix.Catalog.GetString("Cannot find valid match name (Match ID)."));

            if (!SampleIdExpression.Match(match_name).Success)
                throw new Exception(string.Format(Unix.Catalog.GetString("Invalid Match ID: {0}"), match_name));

            return match_name;
        }

        /// <summary>
        /// Returns the untrimmed text after the first Supplier tag, or empty when there is none.
        /// </summary>
        public static string xSupplier(this Spectrum spectrum)
        {
            string supplier = string.Empty;
            foreach (var line in spectrum.Comment.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("[Apo-Ident::Supplier]", StringComparison.InvariantCulture))
                {
                    supplier = line.Replace("[Apo-Ident::Supplier]", string.Empty);
                    break;
                }
            }

            return supplier;
        }

        /// <summary>
        /// The date is parsed with the current culture. A missing line or unreadable text gives
        /// DateTime.MaxValue, which acts as never expiring.
        /// </summary>
        public static DateTime xExpiryDate(this Spectrum spectrum)
        {
            var expiry_date = DateTime.MaxValue;
            foreach (var line in spectrum.Comment.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("[Apo-Ident::ExpireDate]", StringComparison.InvariantCulture))
                {
                    try
                    {
                        expiry_date = DateTime.Parse(line.Replace("[Apo-Ident::ExpireDate]", string.Empty));
                    }
                    catch (Exception)
                    {
                        expiry_date = DateTime.MaxValue;
                    }
                    break;
                }
            }

            return expiry_date;
        }

        /// <summary>
        /// Any comment that contains the tag prefix anywhere counts as a customer spectrum, even if
        /// no line starts with it.
        /// </summary>
        public static bool xIsValidCustomerSpectrum(this Spectrum spectrum)
        {
            return !string.IsNullOrEmpty(spectrum.Comment) && spectrum.Comment.Contains("[Apo-Ident::");
        }

        /// <summary>
        /// True if any line starts with the Zenith white-reference tag; the loop does not stop at
        /// the first hit.
        /// </summary>
        public static bool xIsZenith(this Spectrum spectrum)
        {
            var is_zenith = false;
            foreach (var line in spectrum.Comment.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("[Apo-Ident::WhiteReference]Zenith", StringComparison.InvariantCulture))
                    is_zenith = true;
            }

            return is_zenith;
        }
    }
}
