/*
 * Loads an access definition file of per-device lines, keeps them as AccessDefinitionEntry objects
 * and can write them back in the same form. ReadFile first takes the model class list from the
 * line holding ES_20_EXPRESSION and stores it in a static on AccessDefinitionEntry. It then parses
 * every line into an entry, and the constructor sorts the entries and each entry's model file
 * names. A line looks like "A1234567:foo*,bar*", where a leading '#' marks the entry inactive;
 * Write produces this form and reading strips the '*' again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Obrinex.Common;
using Obrinex.Unix;

namespace Obrinex.AnalysisModule.Access {
    public class AccessDefinition {
        #region Constants
        private const string ES_20_EXPRESSION = "ES-20-SubstanzKlassen";
        #endregion

        public List<AccessDefinitionEntry> AllEntries { get; private set; } = new List<AccessDefinitionEntry>();
        /// <summary>
        /// Built anew from AllEntries on every access, so changes made to the returned list are not
        /// kept.
        /// </summary>
        public List<AccessDefinitionEntry> ActiveEntries => AllEntries.Where(e => e.IsActive).ToList();
        /// <summary>
        /// Recomputed on each access; it covers inactive entries too but skips wildcard entries,
        /// whose names are not listed.
        /// </summary>
        public HashSet<string> AllKnownAccessFileNames {
            get {
                HashSet<string> result = new HashSet<string>();
                foreach (AccessDefinitionEntry entry in AllEntries) {
                    if (entry.IsWildCard) continue;
                    foreach (string model_file in entry.GetModelFileNames()) {
                        result.Add(model_file);
                    }
                }
                return result;
            }
        }

        public AccessDefinition(string access_file) {
            ReadFile(access_file);
            Sort();
            // A file whose entries are all wildcards or carry no names counts as empty and throws,
            // even if it holds valid serial numbers.
            if (AllKnownAccessFileNames.Count == 0) throw new Exception(Catalog.GetString("There is no definition in this file."));
        }

        public List<string> CheckEntriesForErrors() {
            var result = new List<string>();
            foreach (AccessDefinitionEntry entry in AllEntries) {
                // Errors are checked on all entries, inactive ones included, while warnings below
                // look only at active entries.
                if (!entry.CheckModelFileNames(out List<string> messages)) {
                    result.AddRange(messages);
                }
            }
            return result;
        }

        public List<string> CheckEntriesForWarnings() {
            var result = new List<string>();
            foreach (AccessDefinitionEntry entry in ActiveEntries) {
                if (!entry.HasDefinitions) {
                    var message = string.Format(Catalog.GetString("Device {0} does not have any definitions."), entry.SerialNumber);
                    result.Add(message);
                }
            }
            return result;
        }

        private void ReadFile(string file) {
            // A serial number is one capital letter and seven digits, e.g. A1234567; a line whose
            // text before the first ':' does not match is skipped without error.
            var entry_regex = new Regex(@"^[A-Z]\d{7}$");
            string[] file_content = null;
            using (StreamReader sr = new StreamReader(file, System.Text.Encoding.UTF8)) {
                // Blank lines are dropped here, so line_count counts only non-empty lines; a '\r'
                // left at a line end is removed by the Trim below.
                file_content = sr.ReadToEnd().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }

            // Static state, set before any entry is built; loading another file replaces the value
            // for the whole type.
            AccessDefinitionEntry.ES20ModelClassFileNames = GetES20ModelClasses(file_content);
            HashSet<string> sgs_numbers = new HashSet<string>();

            int line_count = 0;
            foreach (string line in file_content) {
                bool is_entry_active = true;
                line_count++;
                var parse_line = line.Trim();
                parse_line = parse_line.xRemoveControlChars();
                if (parse_line.StartsWith("#", StringComparison.InvariantCulture)) {
                    is_entry_active  = false;
                    // All leading '#' are removed, so "##A1234567:x" gives an inactive entry
                    // A1234567.
                    parse_line = parse_line.TrimStart(new char[] { '#' });
                }
                if (string.IsNullOrEmpty(parse_line)) continue;
                var entry_sgs = parse_line.Split(new char[] { ':' })[0].Trim();
                if (!entry_regex.Match(entry_sgs).Success) continue;
                string[] model_class_file_names = ExtractModelClassNames(parse_line, line_count);
                var entry = new AccessDefinitionEntry(entry_sgs, model_class_file_names, is_entry_active);
                // Only active serial numbers must be unique; a commented-out line may repeat an
                // active one.
                if (is_entry_active && !sgs_numbers.Add(entry.SerialNumber)) {
                    throw new Exception(string.Format("SGS number {0} already exists", entry.SerialNumber));
                }
                this.AllEntries.Add(entry);
            }
        }

        public void Sort() {
            AllEntries.Sort();
            for (int i = 0; i < AllEntries.Count; ++i) {
                AllEntries[i].SortModelFileNames();
            }
        }

        public void Write(string file_name) {
            using (StreamWriter sw = new StreamWriter(file_name, false, System.Text.Encoding.UTF8)) {
                foreach (AccessDefinitionEntry entry in AllEntries) {
                    string line = string.Empty;
                    if (!entry.IsActive) line += "#";
                    line = line + entry.SerialNumber + ":";
                    if (!entry.IsWildCard) {
                        foreach (string model_file in entry.GetModelFileNames()) {
                            // Each name gets a '*' suffix and the last comma is trimmed, e.g.
                            // "#A1234567:foo*,bar*"; a wildcard entry is written as "A1234567:*".
                            line = line + model_file + "*,";
                        }
                        line = line.TrimEnd(',');
                    } else {
                        line += "*";
                    }
                    sw.WriteLine(line);
                }
            }
        }

        private string[] GetES20ModelClasses(string[] content) {
            // OrderBy on a bool puts false first and is stable, so the first uncommented matching
            // line wins, and the first commented one otherwise.
            var first = content.Select((l, i) => new { line = l, line_cout = i })
                               .Where(d => d.line.Contains(ES_20_EXPRESSION))
                               .OrderBy(d => d.line.Trim().StartsWith("#", StringComparison.InvariantCulture))
                               .FirstOrDefault();
            if (first == null) return null;

            // The whole line goes in, serial part included; ExtractModelClassNames only uses the
            // last ':'-separated part.
            return ExtractModelClassNames(first.line.xRemoveControlChars(), first.line_cout);
        }

        private string[] ExtractModelClassNames(string data, int line_count) {
            string[] d = data.Split(new char[] { ':' });
            // At most two ':' are allowed, so "A1234567:x:y:z" throws.
            if (d.Length > 3) throw new Exception(string.Format(Catalog.GetString("Malformed entry in line {0}."), line_count));
            var result = new string[] { };
            // A line with no ':' yields an empty array rather than null.
            if (d.Length == 2 || d.Length == 3) {
                if (!string.IsNullOrEmpty(d[d.Length - 1])) result = d[d.Length - 1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            for (int i = 0; i < result.Length; ++i) {
                // Example: "A1234567:foo*, bar*" splits to "foo*" and " bar*", trimmed to "foo"
                // and "bar". A name that is only '*' or spaces, as in "A1234567:*", turns the
                // whole result into null.
                result[i] = result[i].Trim(new char[] { ' ', '*' });
                if (string.IsNullOrEmpty(result[i])) {
                    result = null;
                    break;
                }
            }
            return result;
        }
    }
}
