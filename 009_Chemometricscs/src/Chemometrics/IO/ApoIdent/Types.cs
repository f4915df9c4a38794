/*
 * Processing job kinds for spectrum files, and the status of a spectrum file after it is checked.
 */
namespace Obrinex.Chemometrics.IO.ApoIdent
{
  public enum SpectrumJobType
  {
    None,
    ProcessTransform,
    ProcessSolid,
    ProcessInsert,
    Copy,
    NoRawSpectrumFound
  }

  public enum SpectrumFileStatusType
  {
    None,
    Valid,
    Missing,
    Unreadable,
    Undocumented
  }
}
