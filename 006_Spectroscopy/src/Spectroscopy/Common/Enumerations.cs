namespace Obrinex.Spectroscopy
{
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
        All                 = 59,
        AdcCorrection       = Adc,
        LinearityCorrection = 64,
        Absorbance          = 128,
        ExternalWhiteReference = Absorbance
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
        SampleSpinnerMode,
        Dip = SpinnerMode,
        SampleSpinner = SampleSpinnerMode,
        InlineCuvetteHolder3x1ml = InVialMode,
        FinderXProbe = FinderXStandard,
        Dry = FinderXStandard,
        Finder = FinderStandard,
        Undefined = Unknown,
        DRIFT = FinderStandard,
        RamanSpot = FinderStandard,
        TransmissiveRaman = FinderSDStandard,
        SpotBreakDetection = FinderSDSampleSpinner,
        RamanFiberInsert = FinderInsert,
        TransmissionInsert = FinderSDInsert
    }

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
        FixTwoGlassOxide,
        IntWhite = InternalWhite,
        MasterWhite = FixTwoGlassWhite,
        IntDark = InternalDark,
        MasterDark = InternalDark,
        IntOxid = InternalOxid,
        InternalOxide = InternalOxid,
        ExtWhite = ExternalWhite,
        ExtEmpty = ExternalEmpty,
        ExternalBlack = ExternalEmpty,
        ExternalTransflectance = ExternalFluidWhite,
        TfliTransflectanceInsert = ExternalFluidWhite,
        ReferenceIntensityTransflectAccessory = ExternalFluidWhite,
        EmptyDie = ExternalFluidWhite,
        Sample = SolidSpecimen,
        SampleRaw = SolidSpecimen,
        Texture = SolidSpecimen,
        ReflectanceFinderDataAbs = SolidSpecimen,
        Liquid = FluidSpecimen,
        Fluid = FluidSpecimen,
        SampleFluid = FluidSpecimen,
        SampleRawFluid = FluidSpecimen,
        TransflectanceFinderDataAbs = FluidSpecimen,
        Processed = ProcessedSolidSpecimen,
        ProcessedSample = ProcessedSolidSpecimen,
        SampleProcessed = ProcessedSolidSpecimen,
        ProcessedProbe = ProcessedSolidSpecimen,
        ReflectanceNew = ProcessedSolidSpecimen,
        ProcessedLiquid = ProcessedFluidSpecimen,
        ProcessedSampleFluid = ProcessedFluidSpecimen,
        SampleProcessedLiquid = ProcessedFluidSpecimen,
        ProcessedFluid = ProcessedFluidSpecimen,
        TransflectanceNew = ProcessedFluidSpecimen,
        ReferenceIntensityWhite = FixTwoGlassWhite,
        ReferenceIntensityBlack = FixTwoGlassBlackMeasurement,
        ReferenceIntensityOxide = FixTwoGlassOxide,
        Fix2GlassReference = ReferenceSet,
        SingleScan = Single,
        Timed = Single,
        Continuous = Stream,
        Quick = QuickStream,
        Substance = SolidSpecimen,
        Material = FluidSpecimen
    }
}
