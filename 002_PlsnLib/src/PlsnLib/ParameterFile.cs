/*
 * Loads and combines parameter lists from several files, handling the files in the order given.
 * Whitelists and blacklists are each read from one path at a time and merged into a single new
 * list. Property lists are parsed with the given culture and joined. A failure while reading a
 * whitelist or blacklist stops the whole load, while property parse errors are only logged and the
 * partly parsed list is still used.
 */
using Obrinex.Chemometrics.IO.ModelStructure;

using Obrinex.Common.LogWriter;
using System;

using System.Collections.Generic;

using System.Globalization;

using MathNet.Numerics.LinearAlgebra.Single;
using MathNet.Numerics.Statistics;

namespace Obrinex.PlsnLib
{
    public static class ParameterFile
    {
        public static Whitelist ReadWhitelistFiles(List<string> file_paths)
        {
            Whitelist whitelist = new Whitelist();
            foreach (var path in file_paths)
            {
                try
                {
                    // Each file is read on its own and merged into the accumulated list, so later
                    // files add to earlier ones; with no paths an empty list is returned.
                    whitelist.Merge(Whitelist.Read(path, false), false);
                }
                catch (Exception exception)
                {
                    // Any failure in reading or merging stops the loop and is rethrown wrapped,
                    // with the inner exception's full text in the message.
                    throw new Exception("Cannot read whitelist file: " + exception, exception);
                }
            }

            return whitelist;
        }

        public static Blacklist ReadBlacklistFiles(List<string> file_paths)
        {
            Blacklist blacklist = new Blacklist();
            foreach (var path in file_paths)
            {
                try
                {
                    blacklist.Merge(Blacklist.Read(path, false, null), false);
                }
                catch (Exception exception)
                {
                    throw new Exception("Cannot read blacklist file: " + exception, exception);
                }
            }

            return blacklist;
        }

        public static PropertyList ReadPropertiesListFiles(List<string> file_paths, CultureInfo culture)
        {
            var combined_property_list = new PropertyList(culture);
            foreach (var path in file_paths)
            {
                PropertyList current_property_list = new PropertyList(path, culture);
                if (current_property_list.HasErrors)
                {
                    // If there were parsing errors, log them.
                    foreach (string error in current_property_list.Errors)
                        LogWriter.AddEntry(LogType.Error, error);
                }

                // An empty combined list is replaced by the current one rather than merged into
                // it; e.g. if the first file is empty, the second becomes the base and the third
                // is added through AddIdList.
                if (combined_property_list.IsEmpty)
                {
                    combined_property_list = current_property_list;
                    continue;
                }

                combined_property_list.AddIdList(current_property_list);
                combined_property_list.IsMerged = true;
            }

            return combined_property_list;
        }
    }
}
