/*
 * Outcome categories a spectrum reader can report, covering errors, filtering, skipping,
 * blacklisting and duplicates, with None meaning no problem.
 */
namespace Obrinex.Chemometrics.IO.Toolchain
{
  public enum SpectrumReaderExceptionType
  {
    None,

    FileError,

    FileContentError,

    DirectoryError,

    BlacklistError,

    SgsFiltered,

    SgsBlacklisted,

    ExcludeListFiltered,

    UndocumentedFiltered,
    
    UnreadableCopySpectrum,

    FileSkipped,

    DirectorySkipped,

    Blacklisted,

    Duplicated
  }
}
