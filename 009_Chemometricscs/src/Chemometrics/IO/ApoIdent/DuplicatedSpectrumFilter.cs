/*
 * Passes on the first spectrum of each kind and eliminates every later one that the
 * SpectrumComparer treats as equal, reporting both file paths. The dictionary lives as long as the
 * filter, so duplicates are found across everything this instance sees.
 */
using Obrinex.Chemometrics.IO.Toolchain;
using Obrinex.Unix;

using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Obrinex.Chemometrics.IO.ApoIdent;

public class DuplicatedSpectrumFilter : SpectrumFilter
{
    public DuplicatedSpectrumFilter(int thread_count, SpectrumFilter? previous_filter = null) : base(thread_count, previous_filter)
    {
        this.FileLoadMutex        = new();
        this.AlreadyLoadedFiles = new(new SpectrumComparer());
    }

    protected override void Eliminate()
    {
        while (true)
        {
            var csv_spectrum = this.PreviousFilter.RemoveFromSelected();
            if (csv_spectrum == null)
            {
                break;
            }

            // The lookup and the insert must happen as one step; otherwise two equal spectra
            // handled at once could both miss the key and both be selected.
            lock (this.FileLoadMutex)
            {
                if (!this.AlreadyLoadedFiles.ContainsKey(csv_spectrum))
                {
                    this.AlreadyLoadedFiles.Add(csv_spectrum, csv_spectrum.File.FullName);
                    this.AddToSelected(csv_spectrum);
                    continue;
                }

                var message = string.Format(Catalog.GetString("Spectrum {0} is identical to Spectrum {1}."), csv_spectrum.File.FullName, this.AlreadyLoadedFiles[csv_spectrum]);
                var state   = new SpectrumReaderState { State = SpectrumReaderExceptionType.Duplicated, Message = message };
                this.AddToEliminated(state);
            }
        }
    }

    #region properties

    /// <summary>
    /// Maps each kept spectrum to its full path, so a later duplicate's message can name the file
    /// it repeats.
    /// </summary>
    private Dictionary<ExtendedSpectrumFileInfo, string> AlreadyLoadedFiles { get; set; }

    private Mutex FileLoadMutex { get; set; }

    #endregion
}
