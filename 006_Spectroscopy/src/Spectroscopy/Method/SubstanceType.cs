/*
 * Classifies a substance by its solid or fluid form and by its use of the sample insert.
 */
namespace Obrinex.Spectroscopy.Method
{
    public enum SubstanceType
    {
        AllowSampleInsert,

        Fluid,

        SampleInsertOnly,

        NotMeasurable,

        Solid,

    }
}
