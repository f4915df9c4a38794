/*
 * First stage of the filter chain: it has no previous filter and instead drains FileInfo objects
 * from the given selector until that returns null. CreateInstance turns each file into a spectrum
 * object. Valid ones are selected and everything else is eliminated with a reason, so no file is
 * dropped silently.
 */
using Obrinex.Chemometrics.IO.Toolchain;
using Obrinex.Unix;
using System;
using System.IO;

namespace Obrinex.Chemometrics.IO.ApoIdent;

public class ExtendedSpectraInitializer : SpectrumFilter
{
    public ExtendedSpectraInitializer(int thread_count, Selector<FileInfo, SpectrumReaderState> finder) : base(thread_count, null)
    {
        this.Files = finder;
    }

    protected override void Eliminate()
    {
        while (true)
        {
            var csv_file = this.Files.RemoveFromSelected();
            if (csv_file == null)
            {
                break;
            }

            ExtendedSpectrumFileInfo? csv_spectrum = null;
            try
            {
                csv_spectrum = ExtendedSpectrumFileInfo.CreateInstance(csv_file);
                if (csv_spectrum != null)
                {
                    // Only Valid spectra go on. Undocumented maps to UndocumentedFiltered and
                    // every other status to FileError, with the path and the spectrum's Comment as
                    // the message.
                    if (csv_spectrum.FileStatus == SpectrumFileStatusType.Valid)
                    {
                        this.AddToSelected(csv_spectrum);
                        continue;
                    }

                    var state = new SpectrumReaderState();

                    if (csv_spectrum.FileStatus == SpectrumFileStatusType.Undocumented)
                    {
                        state.State = SpectrumReaderExceptionType.UndocumentedFiltered;
                    }
                    else
                    {
                        state.State = SpectrumReaderExceptionType.FileError;
                    }

                    state.Message = csv_spectrum.File.FullName + ": " + csv_spectrum.Comment;

                    this.AddToEliminated(state);
                }
                else
                {
                    // A null result from CreateInstance is recorded as FileSkipped with only the
                    // path, kept apart from read errors.
                    var state = new SpectrumReaderState();
                    state.State   = SpectrumReaderExceptionType.FileSkipped;
                    state.Message = csv_file.FullName;
                    this.AddToEliminated(state);
                }
            }
            catch (Exception ex)
            {
                // An exception while reading eliminates just this file as a FileError, and the
                // loop continues with the next one.
                var message = string.Format(Catalog.GetString("Cannot read spectrum {0}: {1}"), csv_file.FullName, ex.Message);
                var state   = new SpectrumReaderState();
                state.State   = SpectrumReaderExceptionType.FileError;
                state.Message = message;
                this.AddToEliminated(state);
            }
        }
    }
    #region properties

    private Selector<FileInfo, SpectrumReaderState> Files { get; set; }

    #endregion
}
