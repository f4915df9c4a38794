/*
 * Whether and in which direction a white reference is converted, with None as zero.
 */
namespace Obrinex.SGS.Benchtop
{
    public enum WhiteReferenceConversionMode
    {
        None,
        TitaniumdioxideToZenith,
        ZenithToTitaniumdioxide
    }
}
