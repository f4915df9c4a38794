/*
 * Enumerations for an instrument's reference setup: the reference system, the wheel version, the
 * external white reference and background kinds, and the direction of white-reference conversion.
 */
namespace Obrinex.Spectroscopy.Processing
{
    public enum InstrumentReferenceSystem
    {
        Unknown,
        ReferenceWheel,
        ReferenceBlock
    }

    public enum ReferenceWheelVersion : byte
    {
        TitaniumDioxide,
        BariumSulfate,
        ZenithApoIdent1,
        ZenithOEM1,
        ZenithApoIdent2,
        ZenithOEM2,
        TitaniumDioxideZenithApoIdent,
        TitaniumDioxideZenithOEMSD,
        TitaniumDioxideZenithOEM,
        TitaniumDioxideZenithOEMSD2,
        TitaniumDioxideZenithApoIdent2,
        TitaniumDioxideZenithFinder2,
        TitaniumDioxideZenithFinderX,
        TitaniumDioxideZenithApoIdentES20,
        /// <summary>
        /// These two values are pinned at the top of the byte range, while the others count up from
        /// 0 to 13, so new members can go before 254 without moving them.
        /// </summary>
        TitaniumDioxideOEM = 254,
        Auto               = 255,
    }

    public enum ExternalWhiteReferenceType
    {
        Unknown,
        Titaniumdioxide,
        Labsphere,
        Zenith
    }

    public enum ExternalBackgroundType
    {
        Unknown,
        White,
        SampleInsertWhite,
        TransflectanceWhite
    }

    public enum WhiteReferenceConversionMode
    {
        None,
        TitaniumdioxideToZenith,
        ZenithToTitaniumdioxide
    }
}
