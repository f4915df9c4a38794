/*
 * Base for pipeline stages that pass on ExtendedSpectrumFileInfo items with SpectrumReaderState.
 * PreviousFilter links a stage to its upstream filter, and ExtendedSpectrumReader.ReadSpectra sets
 * it when chaining.
 */
using Obrinex.Chemometrics.IO.Toolchain;

namespace Obrinex.Chemometrics.IO.ApoIdent
{

    public abstract class SpectrumFilter : Selector<ExtendedSpectrumFileInfo, SpectrumReaderState>
    {

        protected SpectrumFilter(int thread_count, SpectrumFilter previous_filter = null) :
            base(thread_count, true)
        {
            this.PreviousFilter = previous_filter;
        }

        public SpectrumFilter PreviousFilter { protected get; set; }
    }


}
