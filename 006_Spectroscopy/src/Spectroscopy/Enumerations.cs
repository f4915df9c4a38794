/*
 * Shared enumerations for the spectroscopy code: one bit-flag set of correction steps that can be
 * combined, and plain value lists for data kinds, interpolation methods, plot marker and line
 * styles, probe kinds and spectrum kinds.
 */
namespace Obrinex.Spectroscopy
{
    /// <summary>
    /// Every member except None and All is a distinct power of two, so steps combine with | and are
    /// tested with HasFlag or &amp;.
    /// </summary>
    [System.Flags]
    public enum CorrectionMask
    {
        None                = 0,
        Adc                 = 1,
        WavelengthCorrection = 2,
        SystemFunction      = 4,
        DarkIntensity       = 8,
        LinearDistortion    = 16,
        WavelengthLimits    = 32,
        /// <summary>
        /// 59 is 1+2+8+16+32, so All covers Adc, WavelengthCorrection, DarkIntensity,
        /// LinearDistortion and WavelengthLimits, but not SystemFunction and none of the flags from
        /// 64 upward.
        /// </summary>
        All                 = 59,
        LinearityCorrection = 64,
        Absorbance          = 128,
        ExternalWhiteReference = 256
    }

    public enum DataType
    {
        Intensity = 0,
        Absorbance,
        Reference,
        Correction,
        Preview,
        Reflectance
    }

    public enum InterpolationType
    {
        Linear = 0,
        NaturalCubic
    }

    public enum MarkerStyle
    {
        Cross1 = 0,
        Square,
        Circle,
        Diamond
    }

    public enum LineStyle
    {
        Solid = 0,
        Inherit
    }

    public enum ProbeType
    {
        Unknown = 0,
        FinderStandard,
        FinderInsert,
        FinderSDStandard,
        FinderSDInsert,
        FinderSDSampleSpinner,
        FinderXStandard,
        FinderXInsert,
        FinderXLineScan,
        StandardMode,
        SpinnerMode,
        InVialMode,
        SampleInsertMode,
        SolidsInsertMode,
        SampleSpinnerMode
    }

    /// <summary>
    /// Members after Unknown take consecutive numbers in declaration order, so inserting one
    /// mid-list renumbers every later member.
    /// </summary>
    public enum SpectrumType
    {
        Unknown = 0,
        Single,
        Stream,
        QuickStream,
        Preview,
        InternalWhite,
        InternalDark,
        InternalOxid,
        ExternalWhite,
        ExternalEmpty,
        SolidSpecimen,
        FluidSpecimen,
        ProcessedSolidSpecimen,
        ProcessedFluidSpecimen,
        ExternalFluidWhite,
        ReferenceSet,
        CalibrationReference,
        BandwidthReference,
        ProcessedIntensitySpecimen,
        ExternalWhiteInsert,
        FixTwoGlassWhite,
        FixTwoGlassBlackMeasurement,
        FixTwoGlassOxide
    }
}
