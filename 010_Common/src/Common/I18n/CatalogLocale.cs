/*
 * Maps locale names such as "de-DE.UTF-8" or "pt" to the LocaleType enum and to a CultureInfo. It
 * applies a choice by setting the process variable LANGUAGE and the current UI culture. The read
 * side works the other way round. LanguageName, CountryName, GetLocaleType() and FullName look up
 * the key "LANGUAGE_COUNTRY" through Unix.Catalog and split the text that comes back. Getting the
 * key back unchanged is treated as the default "C" or as Unknown. Info combines these reads into
 * one status line.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obrinex.Common.I18n
{
public static class CatalogLocale
{
    public static void SetEnvironmentLanguage(string locale_name)
    {
        // Normalizes before parsing by turning dashes into underscores and dropping everything
        // from the first dot, so "de-DE.UTF-8" becomes "de_DE".
        string name = locale_name.Replace("-", "_").Split('.').First();

        try
        {
            // A name with an underscore is parsed as a full LocaleType name, ignoring case. A bare
            // code goes through GetLocaleType, so "pt" gives pt_BR, while "en" matches both en_GB
            // and en_US and throws.
            SetEnvironmentLanguage(name.Contains('_') ? (LocaleType)Enum.Parse(typeof(LocaleType), name, ignoreCase: true)
                                                      : GetLocaleType(name));
        }
        catch
        {
            // Any exception ends with en_US, whether it comes from parsing or from applying the
            // locale. The inner call also sits inside the try, so a failure after LANGUAGE was set
            // is overwritten by this fallback.
            SetEnvironmentLanguage(LocaleType.en_US);            
        }
    }

    public static void SetEnvironmentLanguage(LocaleType locale_type)
    {
        Environment.SetEnvironmentVariable(LANGUAGE, locale_type.ToString());
        CultureInfo.CurrentUICulture = ConvertToCultureInfo(locale_type);
    }

    public static T ConvertToLocaleEnum<T>(string locale_name, bool ignore_case = false)
    {
        string name = locale_name.Replace("-", "_").Split('.').First();
        // Enum.Parse throws ArgumentException when the normalized name matches no member of T.
        return (T)Enum.Parse(typeof(T), name, ignore_case);
    }

    public static LocaleType ConvertToLocaleType(string locale_name)
    {
        return ConvertToLocaleEnum<LocaleType>(locale_name, ignore_case: true);
    }

    public static CultureInfo ConvertToCultureInfo(LocaleType locale_type)
    {
        // Turns the underscore back into the dash CultureInfo expects, so en_GB becomes "en-GB".
        return new CultureInfo(locale_type.ToString().Replace('_', '-'));
    }

    public static LocaleType GetLocaleType(string language_code)
    {
        LocaleType result              = LocaleType.Unknown;
        bool       got_match           = false;
        // Null is treated like an empty code. Lower-casing lets "DE" match the lower-case start of
        // the enum names.
        string     lower_language_code = (language_code ?? string.Empty).ToLower();

        // Only two-letter codes are searched. Any other length, including null, returns Unknown.
        if (lower_language_code.Length != 2)
            return result;

        foreach (string name in Enum.GetNames(typeof(LocaleType)))
        {
            // Does a prefix match against each member name, so "de" finds de_DE. A code that
            // matches no name leaves Unknown.
            if (name.StartsWith(lower_language_code, StringComparison.InvariantCulture))
            {
                // A second prefix match means the code is ambiguous, so the method throws instead
                // of picking one of the matches.
                if (got_match)
                    throw new Exception(string.Format("Language code '{0}' is not unique.", lower_language_code));

                got_match = true;

                result = (LocaleType)Enum.Parse(typeof(LocaleType), name, ignoreCase: true);
            }
        }

        return result;
    }
    
    public static bool IsValidLocaleName(string locale_name)
    {
        Regex regex = new Regex(@"[a-z]{2}-[A-Z]{2}");
        return regex.IsMatch(locale_name);    
    }

    public static string FullName
    {
        get
        {
            // Switches on the language part read from the catalog. Any language not listed here
            // throws, so a new LocaleType member needs a matching case.
            switch (LanguageName)
            {
                case "de": return "Deutsch";
                case "en": return "English";
                case "cs": return "Česky";
                case "it": return "Italiano";
                case "es": return "Español";
                case "ru": return "Русский";
                case "pt": return "Português";
                case DEFAULT_LOCALE_NAME: return "Posix default";
                default:
                    throw new ArgumentException(Unix.Catalog.GetString("Unknown locale language:") + " " + LanguageName);
            }
        }
    }

    public static LocaleType GetLocaleType()
    {
        // The catalog's text for the key "LANGUAGE_COUNTRY" names the active locale. Getting the
        // key back unchanged means no translation for it is loaded.
        string lc = Unix.Catalog.GetString(LANGUAGE + "_" + COUNTRY);

        if (lc == LANGUAGE + "_" + COUNTRY)
            return LocaleType.Unknown;

        try
        {
            // Parsing is case-sensitive here, unlike in SetEnvironmentLanguage, so the text must
            // match a member name exactly, e.g. "pt_BR".
            return (LocaleType)Enum.Parse(typeof(LocaleType), lc);
        }
        catch (Exception e)
        {
            throw new ArgumentException(string.Format(Unix.Catalog.GetString("Unknown locale type: {0}"), lc), e);
        }
    }
    
    public static string LanguageName
    {
        get
        {
            // Takes the part before the first '_' or '-', so "pt_BR" gives "pt". An untranslated
            // key yields "LANGUAGE", which is reported as DEFAULT_LOCALE_NAME.
            string lc = Unix.Catalog.GetString(LANGUAGE + "_" + COUNTRY).Split('_', '-').First();
            return lc == LANGUAGE ? DEFAULT_LOCALE_NAME : lc;
        }
    }
    
    public static string CountryName
    {
        get
        {
            // Takes the second part, so "pt-BR" gives "BR". An untranslated key yields "COUNTRY",
            // which is reported as DEFAULT_LOCALE_NAME.
            string lc = Unix.Catalog.GetString(LANGUAGE + "_" + COUNTRY).Split('_', '-').Skip(1).First();
            return lc == COUNTRY ? DEFAULT_LOCALE_NAME : lc;
        }
    }
    
    public static string Info
    {
        get
        {
            if (LanguageName == DEFAULT_LOCALE_NAME && string.IsNullOrEmpty(CountryName))
            {
                return string.Format("Internationalization is set to: {0} ({1}; CurrentCulture = {2})",
                             LanguageName,
                             FullName,
                             CultureInfo.CurrentUICulture);
            }
            else
            {
                return string.Format("Internationalization is set to: {0}-{1} ({2}; CurrentCulture = {3})",
                             LanguageName,
                             CountryName,
                             FullName,
                             CultureInfo.CurrentUICulture);
            }
        }
    }
    
    /// <summary>
    /// Member names double as locale names in language_COUNTRY form, and ConvertToCultureInfo and
    /// the parsers rely on that spelling. GetLocaleType(string) throws for any two-letter prefix
    /// that several members share.
    /// </summary>
    public enum LocaleType
    {
        Unknown,
        de_DE,
        en_GB,
        en_US,
        pt_BR
    }
    
    /// <summary>
    /// LANGUAGE names both the environment variable set in SetEnvironmentLanguage and the first
    /// half of the catalog key "LANGUAGE_COUNTRY".
    /// </summary>
    private const string LANGUAGE  = "LANGUAGE";
    private const string COUNTRY   = "COUNTRY";

    public const string DEFAULT_LOCALE_NAME = "C";
    public const string DEFAULT_LANGUAGE_NAME = "en";
}
}
