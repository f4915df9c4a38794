/*
 * Keeps an ordered list of spectrum file paths and hands out spectra by index, parsing the CSV
 * file on demand. When caching is on, every spectrum that is read or added is kept in a concurrent
 * dictionary keyed by the file's full path, so the indexer and Preload share one parsed copy.
 * Without a cache, each indexer access rereads the file. Adding an in-memory Spectrum creates the
 * cache if it is missing, so that spectrum is later returned from memory instead of from a file
 * read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.IO;

namespace Obrinex.Chemometrics.Method
{
    // --------------------------------------------------------------------------
    public class SpectrumList
    {
        // ----------------------------------------------------------------------
        public SpectrumList(bool use_cache)
        {
            file_infos = [];

            // The cache stays null when caching is off; Preload and ClearCache then do nothing,
            // and the indexer reads the file on every access.
            if (use_cache)
            {
                cache = new ConcurrentDictionary<string, Spectrum>();
            }
        }

        // ----------------------------------------------------------------------
        public void Add(FileInfo fi)
        {
            file_infos.Add(fi);
        }

        // ----------------------------------------------------------------------
        public void Add(Spectrum spectrum)
        {
            // Removes a leading "digits_digits_" prefix from the id, so "12_3_sample.csv" becomes
            // "sample.csv". FileInfo treats the remainder as a path, and a relative path resolves
            // against the current directory.
            Regex r = new(@"^[0-9]*_[0-9]*_");
            FileInfo fi = new(r.Replace(spectrum.Id, string.Empty));

            // The key is the same full path the indexer looks up for this entry. If two ids map to
            // one path, TryAdd keeps the first spectrum.
            file_infos.Add(fi);
            (cache ??= new ConcurrentDictionary<string, Spectrum>()).TryAdd(fi.FullName, spectrum);
        }

        // ----------------------------------------------------------------------
        public void Preload(int ix)
        {
            // Performs the indexer's read-and-cache step without returning anything, so the cache
            // can be filled ahead of access.
            if (cache == null)
            {
                return;
            }

            if (!cache.ContainsKey(file_infos[ix].FullName))
            {
                cache.TryAdd(file_infos[ix].FullName, CSV.Read(file_infos[ix].FullName, CSVParseOptions.GuessWhiteSpaceDecimalFormat));
            }
        }

        // ----------------------------------------------------------------------
        public Spectrum this[int ix]
        {
            get
            {
                if (cache == null)
                {
                    return CSV.Read(file_infos[ix].FullName, CSVParseOptions.GuessWhiteSpaceDecimalFormat);
                }

                // Check and add are separate steps, so two threads may both parse the same file.
                // TryAdd stores only one copy, and the lookup below returns that stored copy.
                if (!cache.ContainsKey(file_infos[ix].FullName))
                {
                    cache.TryAdd(file_infos[ix].FullName, CSV.Read(file_infos[ix].FullName, CSVParseOptions.GuessWhiteSpaceDecimalFormat));
                }
                return cache[file_infos[ix].FullName];
            }
        }

        // ----------------------------------------------------------------------
        public void ClearCache()
        {
            if (cache == null)
            {
                return;
            }

            cache.Clear();
            // Forces a collection right after dropping the references, so the memory of the
            // released spectra is reclaimed at once.
            GC.Collect();
        }

        // ----------------------------------------------------------------------
        public int Count { get { return file_infos.Count; } }

        // ----------------------------------------------------------------------
        public FileInfo[] FileInfos { get { return [.. file_infos]; } }

        // ----------------------------------------------------------------------
        readonly List<FileInfo> file_infos;
        /// <summary>
        /// Null unless caching was requested or a Spectrum was added.
        /// </summary>
        ConcurrentDictionary<string, Spectrum> cache;
    }
}
