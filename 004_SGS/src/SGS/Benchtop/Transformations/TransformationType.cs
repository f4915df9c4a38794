/*
 * Transformation type codes, where zero means None and one names the single transformation.
 */
namespace Obrinex.SGS.Benchtop.Transformations
{
    public enum TransformationTypes
    {
        None = 0x00,
        FinderSD_ApoIdent = 0x01
    }
}
