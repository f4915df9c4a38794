/*
 * Enumerations that configure PLS modelling: model kind, operating mode, spectral preprocessing
 * chain, regression algorithm for each model kind, how replicate spectra represent a sample, and
 * cross-validation scheme.
 */
using System;

namespace Obrinex.PlsnLib
{
    public enum PlsModelType
    {
        Pls1,
        Pls2,
        PlsDa,
    }


    public enum PlsModeType
    {
        None,
        Calibration,
        Validation,
        Prediction,
    }


    public enum PlsPreprocessingType
    {
        None,
        SNV,
        SGDerivative,
        SGDerivativeSNV,
        FIRLowpass,
        FIRLowpassSNV,
        FIRBandpass,
        FIRBandpassSNV,
        Detrend,
        MSC,
        FIRLowpassLinearRegressionSNV,
        Mean,
        FIRLowpassMean,
        FIRLowpassLinearRegression,
        FIRLowpassProbeErrorCorrectionSNV
    }


    public enum PlsAlgorithmType
    {
        PLS1NoYDeflation,
        PLS1_Kernel,
        PLS1_Simpls,
        PLS1_Nipals,
        PLS2_Kernel,
        PLS2_Nipals,
        PLS2_Simpls,
        PLSDA_Kernel,
        PLSDA_Nipals,
        PLSDA_Simpls,
    }


    /// <summary>
    /// In summaries, Validation.GetReplicatesTreatment writes Mean as "All". It reports "Mean" only
    /// when validation runs on sample means.
    /// </summary>
    public enum SampleRepresentativeType
    {
        Random,
        First,
        Last,
        All,
        Mean,
    }


    public enum PlsCrossValidationType
    {
        None,
        SingleCrossValidation,
        RepeatedSingleCrossValidation,
        DoubleCrossValidation,
        RepeatedDoubleCrossValidation
    }
}
