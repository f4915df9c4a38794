/*
 * Names the spectrum transformations between instrument families, with None for no transformation.
 */
namespace Obrinex.Spectroscopy.Processing.Transformations
{
    public enum TransformationTypes
    {
        None,
        FinderSD_ApoIdent,
        FinderX_FinderSD
    }
}
