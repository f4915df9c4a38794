/*
 * Drains spectra from the previous filter until it yields null and sorts each into selected or
 * eliminated by looking it up in an optional blacklist. When there is no blacklist, every spectrum
 * passes. Customer spectra are looked up first by their ValidationName and, on a miss, by file
 * name; other spectra only by file name. The outcome and the exclusion comment are written back
 * onto the spectrum before it is routed. A failing lookup eliminates that spectrum as a
 * BlacklistError instead of stopping the loop.
 */
using Obrinex.Chemometrics.IO.ModelStructure;
using Obrinex.Chemometrics.IO.Toolchain;
using Obrinex.Unix;

using System;
using System.IO;
using System.Text;

namespace Obrinex.Chemometrics.IO.ApoIdent;

public class BlacklistFilter : SpectrumFilter
{
    public BlacklistFilter(int thread_count, Blacklist? blacklist, SpectrumFilter? previous_filter = null) : base(thread_count, previous_filter)
    {
        this.Blacklist = blacklist;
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

            if (this.Blacklist == null)
            {
                this.AddToSelected(csv_spectrum);
                continue;
            }

            try
            {
                var  exclude_comment = string.Empty;
                bool on_blacklist    = false;

                // Blacklisting/Validation only applies to customer spectra since the result in these files is know, not the ones in the Structure.
                if (csv_spectrum is ExtendedCustomerSpectrumFileInfo customer_spectrum)
                {
                    // On a miss this comment is replaced by the file-name lookup below, so only
                    // the comment of the lookup that decided the result survives.
                    on_blacklist = this.Blacklist.Contains(customer_spectrum.ValidationName, out exclude_comment);
                }

                // if no customer spectrum or not on blacklist yet: check for default blacklisting behavior.
                if (!on_blacklist)
                {
                    on_blacklist = this.Blacklist.Contains(csv_spectrum.File.Name, out exclude_comment);
                }

                csv_spectrum.IsOnBlackList = on_blacklist;
                csv_spectrum.ExcludeComments = exclude_comment;

                if (!csv_spectrum.IsOnBlackList)
                {
                    this.AddToSelected(csv_spectrum);
                    continue;
                }

                // An empty exclusion comment falls back to the fixed text, so the eliminated entry
                // always carries a reason.
                var state = new SpectrumReaderState
                {
                    State   = SpectrumReaderExceptionType.Blacklisted,
                    Message = string.IsNullOrEmpty(csv_spectrum.ExcludeComments) ? "blacklisted." : csv_spectrum.ExcludeComments,
                };

                this.AddToEliminated(state);
            }
            catch (Exception ex)
            {
                var message = string.Format(Catalog.GetString("Cannot execute Blacklist check for {0}: {1}"), csv_spectrum.File.FullName, ex.Message);
                var state   = new SpectrumReaderState { State = SpectrumReaderExceptionType.BlacklistError, Message = message };
                this.AddToEliminated(state);
            }
        }
    }

    #region properties

    private Blacklist? Blacklist { get; set; }

    #endregion
}
