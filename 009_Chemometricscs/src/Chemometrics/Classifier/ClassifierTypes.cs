using Obrinex.Common;
using Obrinex.Unix;
using Obrinex.Spectroscopy;
using Obrinex.Chemometrics.Method.PCA;

namespace Obrinex.Chemometrics.Classifier
{
  /// <summary>
  /// Classifier item could either be a Model or a model class.
  /// </summary>
  public enum ClassifierType
  {
    Model,
    ModelClass
  }

  /// <summary>
  /// Sample type of a classifier model.
  /// </summary>
  public enum SampleType
  {
    /// <summary>
    /// Explicit values match Legacy.SampleType, so a cast between the two keeps the member.
    /// </summary>
    Calibration = 0,
    Validation = 1,
    Customer = 2,
    All = 3
  }
}
