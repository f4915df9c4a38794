/*
 * Selects the PCA classification algorithm and the spectral preprocessing chain. PcaAlgorithm
 * gives each member an explicit integer, so reordering members does not change their values.
 * PcaPreprocessingType relies on implicit numbering from None = 0 upward, so inserting a member in
 * the middle shifts the value of every member after it. Each preprocessing member carries an I18N
 * attribute that supplies its display label.
 */
using Obrinex.Common;
using Obrinex.Common.I18n;

namespace Obrinex.Chemometrics.Method.PCA
{
  public enum PcaAlgorithm
  {
    NormalizedDistance          = 0,
    Correlation                 = 1,
    SimplifiedProbabilityDensity = 2,
    MahalanobisDistanceQR       = 3,
    ProbabilityDensity          = 4,
    CosineMeasure               = 5,
    SharedNearestNeighbor       = 6,
    BackProjection              = 7,
    MahalanobisSNN              = 8,
    EuclideanDistance           = 9,
    Submodel                    = 10,
    SubmodelBruteForce          = 11,
    DiscriminantAnalysis        = 12,
    /// <summary>
    /// Placed last with value 13, so None does not take the default zero; zero is
    /// NormalizedDistance.
    /// </summary>
    None = 13
  }

  public enum PcaPreprocessingType
  {
    /// <summary>
    /// Uses the plural-string attribute with "-" for both forms, so "no preprocessing" shows as a
    /// dash.
    /// </summary>
    [I18NEnumGetPluralString("-", "-")]
    None = 0,

    [I18NEnumGetString("SNV")]
    SNV,

    [I18NEnumGetString("SG Derivative")]
    SGDerivative,

    [I18NEnumGetString("SG Derivative SNV")]
    SGDerivativeSNV,

    [I18NEnumGetString("FIR Lowpass")]
    FIRLowpass,

    [I18NEnumGetString("FIR Lowpass SNV")]
    FIRLowpassSNV,

    [I18NEnumGetString("Mean")]
    Mean,

    [I18NEnumGetString("FIR Lowpass Mean")]
    FIRLowpassMean,

    [I18NEnumGetString("FIR Lowpass Baseline Correction")]
    FIRLowpassLinearRegression,

    [I18NEnumGetString("FIR Lowpass Baseline Correction SNV")]
    FIRLowpassLinearRegressionSNV,

    [I18NEnumGetString("Auto Scale")]
    AutoScale,

    [I18NEnumGetString("FIR Lowpass PEC SNV")]
    FIRLowpassProbeErrorCorrectionSNV,

    [I18NEnumGetString("FIR Lowpass 6nm Baseline Correction SNV")]
    FIRLowpass6nmLinearRegressionSNV,

    [I18NEnumGetString("FIR Lowpass 6nm PEC SNV")]
    FIRLowpass6nmProbeErrorCorrectionSNV,

    [I18NEnumGetString("SG Filter Linear Regression SNV")]
    SGFilterLinearRegressionSNV,

    [I18NEnumGetString("SG Filter Probe Error Correction SNV")]
    SGFilterProbeErrorCorrectionSNV
  }
}
