/*
 * Distance metric and neighbor weighting options for the XNN classifier.
 */
using Obrinex.Common;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Method;
using Obrinex.Chemometrics.Method.PCA;

namespace Obrinex.Chemometrics.Method.XNNClassifier
{
  public enum XNNMetricTypes
  {
    Euclidean
  }

  public enum XNNWeightTypes
  {
    None,
    ReciprocalsDistance
  }
}
