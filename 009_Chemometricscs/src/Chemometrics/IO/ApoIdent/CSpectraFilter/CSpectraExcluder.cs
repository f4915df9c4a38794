/*
 * Loads spectrum exclusion rules from a CSV file and tests customer spectrum file infos against
 * them. The constructor skips the header line and builds one SingleCondition per remaining line,
 * keeping only those whose HasNoConditions is false. Exclude then asks each kept condition in file
 * order and stops at the first one that excludes.
 */
using System;
using System.Collections.Generic;
using Obrinex.Spectroscopy.IO;
using Catalog = Obrinex.Unix.Catalog;

namespace Obrinex.Chemometrics.IO.ApoIdent.CSpectraFilter
{
    
    public class CSpectraExcluder
    {
        private List<SingleCondition> AllConditions { get; set; } = new List<SingleCondition>();

        public CSpectraExcluder(string file)
        {
            var csv_reader = PlainCSV.Read(file);
            // An empty file or a header-only file leaves the rule list empty, so Exclude returns
            // false for every spectrum.
            if (csv_reader.Count < 2)
                return;

            // first line is header
            bool first_line = true;
            foreach (int line_number in csv_reader.Keys)
            {
                if (first_line)
                {
                    first_line = false;
                    continue;
                }

                var line = csv_reader[line_number];
                try
                {
                    var condition = new SingleCondition(line, line_number);

                    if (!condition.HasNoConditions)
                        this.AllConditions.Add(condition);
                }
                catch (Exception e)
                {
                    // The file path and line number are added to the message so a bad rule can be
                    // found in the CSV; the parse error stays as the inner exception.
                    throw new Exception(string.Format(Catalog.GetString("Cannot parse line {0}:{1}: {2}"), file, line_number, e.Message), e);
                }
            }
        }

        public bool Exclude(ExtendedCustomerSpectrumFileInfo csv_info, out string comment)
        {
            foreach (var condition in AllConditions)
            {
                // The first matching condition decides, and its comment is handed back; later
                // conditions are not checked.
                if (condition.Exclude(csv_info, out comment))
                    return true;
            }

            comment = String.Empty;
            return false;
        }
    }
}
