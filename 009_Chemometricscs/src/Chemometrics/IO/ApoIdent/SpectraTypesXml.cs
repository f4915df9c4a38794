/*
 * Kinds of filters applied to spectra in this IO area.
 */
namespace Obrinex.Chemometrics.IO.ApoIdent
{
  public enum SpectrumFilterType
  {
    SpectumInitializer,
    Blacklist,
    Duplicated
  }
}
