/*
 * Holds one identification result as a property bag: the spectrum, authentication set, model entry
 * and class, the final result type, and optional PCA, RNN and custom-filter parts.
 */
using Obrinex.AnalysisModule.Authentication;
using Obrinex.AnalysisModule.CustomClassification;
using Obrinex.Spectroscopy;

namespace Obrinex.AnalysisModule.Identification
{
  public class IMResultData
  {
    #region Constructors


    public IMResultData()
    {
    }


    #endregion
    #region Public Members
    
    /// <summary>
    /// The Has flags are recomputed on every read from whether the matching property is null, so
    /// they never need separate updating.
    /// </summary>
    public bool HasPcaData
    {
      get => PcaData != null;
    }

    public bool HasRNNData
    {
      get => RNNData != null;
    }

    public bool HasFilter
    {
      get => Filter != null;
    }

    #endregion
    #region Public Properties


    public PcaData PcaData
    {
      get;
      set;
    }
    
    public RnnData RNNData
    {
      get;
      set;
    }

    public CustomFilter Filter
    {
      get;
      set;
    }

    public Spectrum Spectrum
    {
      get;
      set;
    }

    public AuthentificationSet Authentication
    {
      get;
      set;
    }

    public ModelCryptorEntry ModelEntry
    {
      get;
      set;
    }

    public AnalysisModelClass ModelClass
    {
      get;
      set;
    }

    public AnalysisResultType FinalAnalysisType
    {
      get;
      set;
    }

    #endregion
  }
}
