/*
 * Contract for PCA models that classify a spectrum and expose their identities by string key.
 */
using System.Collections.Generic;

using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Method;

namespace Obrinex.Chemometrics.Method.PCA
{
  public interface IPcaModel
  {
    PcaResult Classify(Spectrum spectrum);

    Dictionary<string, PcaModel.Identity> Identities { get; }
  }
}
