namespace Obrinex.Chemometrics.CID.ModelStructure
{
  /// <summary>
  /// Model type.
  /// </summary>
  public enum ModelClassType
  {
    /// <summary>
    /// Implicit values start at 0, so default(ModelClassType) is Classifier, unlike ModelUsageType
    /// where Unassigned is 0.
    /// </summary>
    Classifier,
    Validation,
    Unassigned
  }

  /// <summary>
  /// Model usage type of CID models.
  /// </summary>
  public enum ModelUsageType
  {
    Unassigned,
    /// <summary>
    /// Classifier models
    /// </summary>
    Classifier,
    /// <summary>
    /// Validation models
    /// </summary>
    Validation,
    /// <summary>
    /// Additional classifier models
    /// </summary>
    AdditionalClassifier,
    /// <summary>
    /// External classifier models
    /// </summary>
    ExternalClassifier
  }

  /// <summary>
  /// Determines the type of sample usage.
  /// </summary>
  [System.Flags()]
  public enum SampleUsageType
  {
    /// <summary>
    /// Each member is its own bit, so values combine, e.g. Validation | Excluded = 0x6.
    /// </summary>
    None        = 0x0,
    Calibration = 0x1,
    Validation  = 0x2,
    Excluded    = 0x4,
    Deactivated = 0x8
  }
}
