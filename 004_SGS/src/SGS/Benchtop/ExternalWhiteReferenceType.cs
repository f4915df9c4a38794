/*
 * Kinds of external white reference; Unknown is the default value, 0.
 */
namespace Obrinex.SGS.Benchtop
{
    public enum ExternalWhiteReferenceType
    {
        Unknown,
        Titaniumdioxide,
        Labsphere,
        Zenith
    };
}
