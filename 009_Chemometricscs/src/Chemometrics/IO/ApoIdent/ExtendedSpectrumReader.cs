/*
 * Builds and runs a threaded pipeline that finds spectrum files and turns them into filtered
 * spectrum file infos. Init chains the file finder, an optional file-content filter, the
 * initializer, an optional blacklist filter and an optional duplicate filter. Filters from an
 * earlier run are carried over and placed after these. ReadSpectra gives each stage its own
 * thread, starts them all, waits for all of them, and exposes the last filter as CollectedSpectra.
 * Configuration picks the search directory and file patterns for customer or calibration data.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Obrinex.Chemometrics.CID.SubstanceStructure;
using Obrinex.Chemometrics.IO.ModelStructure;
using Obrinex.Chemometrics.IO.Toolchain;
using Obrinex.Common.RegularExpressions;

namespace Obrinex.Chemometrics.IO.ApoIdent
{
    public class ExtendedSpectrumReader
    {
        public Configuration Config { get; private set; }

        public FileFinder SpectrumFileFinder { get; private set; }

        public FileContentFilter FileContentFilter { get; private set; }

        /// <summary>
        /// Keyed by SpectrumFilterType name. ReadSpectra links the filters in this dictionary's
        /// enumeration order, with each one fed by the one before.
        /// </summary>
        public Dictionary<string, SpectrumFilter> AllActiveFilters { get; private set; } = new Dictionary<string, SpectrumFilter>();

        public SpectrumFilter CollectedSpectra { get; private set; }

        /// <summary>
        /// The substance structure is set without replace, so if an earlier reader has already set
        /// one, that one stays in use.
        /// </summary>
        public ExtendedSpectrumReader(Structure substance_structure, bool customer_data = false)
        {
            ExtendedSpectrumFileInfo.SetSubstanceStructure(substance_structure);
            this.Config = new Configuration(customer_data);
        }

        public void Run()
        {
            // Init must come before ReadSpectra, because it creates the finder and the filters
            // that ReadSpectra starts. Each Run builds them again.
            this.Init();
            this.ReadSpectra();
        }

        private void Init()
        {
            // Entries already in the dictionary, from a previous run or added by a caller, are
            // kept so they can be appended again after the rebuild.
            var old_active_filters = this.AllActiveFilters;

            this.AllActiveFilters = new Dictionary<string, SpectrumFilter>();

            this.SpectrumFileFinder = new FileFinder(this.Config.SearchDirectory, this.Config.SearchRegex, this.Config.ExcludeDirectories);

            // The initializer reads from whichever stage comes last before it: the finder, or the
            // content filter when one is configured.
            Selector<FileInfo, SpectrumReaderState> last_filter = this.SpectrumFileFinder;
            if (this.Config.HasFileContentFilters)
            {
                this.FileContentFilter = new FileContentFilter(this.Config.Threads, this.SpectrumFileFinder,
                                                               this.Config.FileContentFilters);
                last_filter = this.FileContentFilter;
            }

            var spec_reader = new ExtendedSpectraInitializer(this.Config.Threads, last_filter);
            this.AllActiveFilters.Add(SpectrumFilterType.SpectumInitializer.ToString(), spec_reader);

            if (this.Config.BlackList != null && !this.Config.BlackList.IsEmpty)
            {
                var filter = new BlacklistFilter(this.Config.Threads, this.Config.BlackList);

                this.AllActiveFilters.Add(SpectrumFilterType.Blacklist.ToString(), filter);
            }

            if (this.Config.CheckForDuplicates)
            {
                var filter = new DuplicatedSpectrumFilter(this.Config.Threads);

                this.AllActiveFilters.Add(SpectrumFilterType.Duplicated.ToString(), filter);
            }

            // Built-in filters are always new instances, and old entries under the same keys are
            // dropped. Other old entries are added after the built-in filters, so they run later
            // in the chain.
            foreach (string key in old_active_filters.Keys)
                if (!this.AllActiveFilters.ContainsKey(key))
                    this.AllActiveFilters.Add(key, old_active_filters[key]);
        }

        private void ReadSpectra()
        {

            var REader_steps = new List<Thread> { new Thread(this.SpectrumFileFinder.DoReadSpectra) };
            if (this.Config.HasFileContentFilters)
                REader_steps.Add(new Thread(this.FileContentFilter.DoReadSpectra));

            SpectrumFilter previous_filter = null;
            foreach (var filter in this.AllActiveFilters.Values)
            {
                // The first filter gets a null PreviousFilter; it is fed by the Selector passed to
                // its constructor instead.
                filter.PreviousFilter = previous_filter;
                previous_filter = filter;
                REader_steps.Add(new Thread(filter.DoReadSpectra));
            }


            // Every stage must be started before any Join, because the stages pass data along
            // while running at the same time. Joining one before starting the next would process
            // the stages one after another.
            foreach (var thread in REader_steps)
                thread.Start();
            
            foreach (var thread in REader_steps)
                thread.Join();
            
            // The initializer is always added, so after Run this is the last filter in the chain
            // and never null.
            this.CollectedSpectra = previous_filter;

        }

        /// <summary>
        /// Customer and calibration data use different environment variables and file name
        /// patterns. If the variable is unset or empty, the search uses the current directory.
        /// </summary>
        public class Configuration
        {
            public Configuration(bool customer_data)
            {
                this.SearchRegex = new List<Regex>();
                this.ExcludeDirectories = new List<Regex>();

                if (customer_data)
                {
                    this.SearchDirectory = System.Environment.GetEnvironmentVariable("C_VALIDATION_CUSTOMER_PROCESSED_DIR");
                    this.SearchRegex.Add(new Regex(GlobalRegex.xCompleteWithCsvExtension(".+__.+__.+")));
                    this.SearchRegex.Add(new Regex(GlobalRegex.xCompleteWithCsvExtension(GlobalRegex.SpectrumRegex.CustomerValidationFilename)));

                    // Leaves out directories whose names match the referencing pattern when
                    // searching customer data.
                    this.ExcludeDirectories.Add(new Regex(GlobalRegex.xComplete(@"(\.?Referencing)|(\.?Referenzierung)")));
                }
                else
                {
                    this.SearchDirectory = System.Environment.GetEnvironmentVariable("AB_CALIBRATION_VALIDATION_PROCESSED_DIR");
                    this.SearchRegex.Add(new Regex(GlobalRegex.xCompleteWithCsvExtension(GlobalRegex.SpectrumRegex.SpectrumId)));
                }
                
                if (string.IsNullOrEmpty(this.SearchDirectory))
                    this.SearchDirectory = Directory.GetCurrentDirectory();

                // Guards against a processor count of zero so at least one thread is used.
                this.Threads = System.Environment.ProcessorCount == 0 ? 1 : System.Environment.ProcessorCount;
                // The duplicate check is on by default. The blacklist and content filters stay off
                // until a caller sets them.
                CheckForDuplicates = true;
            }

            public bool HasFileContentFilters => this.FileContentFilters != null && this.FileContentFilters.Count > 0;

            public string SearchDirectory { get; set; }

            public List<Regex> ExcludeDirectories { get; set; }

            public List<Regex> SearchRegex { get; set; }

            public Blacklist BlackList { get; set; }

            public bool CheckForDuplicates { get; set; }

            public int Threads { get; set; }

            public List<FileContentFilter.FileContentFilterMethod> FileContentFilters { get; set; }

        }
    }
}
