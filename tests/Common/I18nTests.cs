/*
 * Checks the translation attributes on an enum and on a constant class, and the locale
 * conversions. Enum members carry a singular text or a singular and a plural one. Members without
 * a text give the NOT_TRANSLATED marker. Parsing maps a text back to its member, and constants are
 * looked up by their value.
 */
using System;
using Obrinex.Common.I18n;
using Xunit;

namespace Obrinex.Tests.Common
{
    public enum SampleState
    {
        [I18NEnumGetString("Released")]                        Released,
        /// <summary>
        /// Has a singular and a plural text; parsing accepts the singular.
        /// </summary>
        [I18NEnumGetPluralString("Blocked sample", "Blocked samples")] Blocked,
        Unknown,
    }

    public static class SampleStateNames
    {
        [I18NConstGetString("Released for production")] public const string RELEASED = "released";
    }

    /// <summary>The translation attributes; without a catalog (as in this process) the texts stay English.</summary>
    public class I18nTests
    {
        [Fact]
        public void EnumsAndConstantsCarryTheirTexts()
        {
            Assert.Equal("Released", SampleState.Released.xGetI18nString());
            Assert.Equal(I18NEnumExtension.NOT_TRANSLATED, SampleState.Unknown.xGetI18nString());
            // Released has only a singular text, so asking for the plural gives the marker.
            Assert.Equal(I18NEnumExtension.NOT_TRANSLATED, SampleState.Released.xGetI18nString(plural: true));

            Assert.Equal(SampleState.Released, "Released".xParseToI18nEnum(typeof(SampleState)));
            Assert.Equal(SampleState.Blocked, "Blocked sample".xParseToI18nEnum(typeof(SampleState)));
            // Unknown has no text, so its name cannot be parsed back.
            Assert.Throws<Exception>(() => "Unknown".xParseToI18nEnum(typeof(SampleState)));

            Assert.Equal("Released for production", I18nHelper.GetI18nConstString(typeof(SampleStateNames), "released"));
            // No constant in the class has the value "blocked".
            Assert.Throws<Exception>(() => I18nHelper.GetI18nConstString(typeof(SampleStateNames), "blocked"));
        }

        [Fact]
        public void LocaleNamesAndTypes()
        {
            // The encoding suffix after the dot is dropped.
            Assert.Equal(CatalogLocale.LocaleType.pt_BR, CatalogLocale.ConvertToLocaleType("pt-BR.UTF-8"));
            // A bare language code works when it maps to a single locale.
            Assert.Equal(CatalogLocale.LocaleType.de_DE, CatalogLocale.GetLocaleType("de"));
            Assert.Equal("de-DE", CatalogLocale.ConvertToCultureInfo(CatalogLocale.LocaleType.de_DE).Name);
            Assert.Throws<Exception>(() => CatalogLocale.GetLocaleType("en"));   // en_GB and en_US
            Assert.True(CatalogLocale.IsValidLocaleName("de-DE"));
            Assert.False(CatalogLocale.IsValidLocaleName("german"));
        }
    }
}
