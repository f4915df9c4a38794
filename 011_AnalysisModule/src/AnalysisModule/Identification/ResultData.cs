namespace Obrinex.AnalysisModule.Identification
{
    /// <summary>
    /// Result of one analysis method (PCA, RNN) on a spectrum.
    /// </summary>
    public abstract class ResultData
    {
    }
}
