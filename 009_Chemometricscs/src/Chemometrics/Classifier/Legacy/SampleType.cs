/*
 * Sample role in the older classifier code, with fixed integer values 0 to 3.
 */
using Obrinex.Common;
using Obrinex.Unix;
using Obrinex.Spectroscopy;
using Obrinex.Chemometrics.Method.PCA;

namespace Obrinex.Chemometrics.Classifier.Legacy
{
  public enum SampleType
  {
    Calibration = 0,
    Validation  = 1,
    Customer    = 2,
    All         = 3
  }
}
