namespace Obrinex.Spectroscopy.Method
{
    public enum SubstanceType
    {
        AllowSampleInsert,

        Fluid,

        SampleInsertOnly,

        NotMeasurable,

        Solid,

        // Names used for the virtual "no identity" model class
        MIXTURE     = NotMeasurable,
        Any         = NotMeasurable,
        Unspecified = NotMeasurable,
    }
}
