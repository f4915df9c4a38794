/*
 * Contract for models that turn a spectrum into a preprocessed data set.
 */
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Method;

namespace Obrinex.Chemometrics.Method
{
  public interface IModel
  {
    DataSet Preprocess(Spectrum spectrum);
  }
}
