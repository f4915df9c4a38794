/*
 * Wraps a version string of the form a.b.c-dddd-dd-dddd(dd), which is checked by a regex on
 * construction. Every derived part is recomputed on each read by splitting FullVersion on '-' and
 * '.', and only FullVersion is serialized.
 */
using Obrinex.Unix;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Obrinex.AnalysisModule
{
    [Serializable]
    [DataContract]
    public class AnalysisModuleVersion
    {
        /// <summary>
        /// Private, so code outside the class can only create instances through the validating
        /// constructors.
        /// </summary>
        private AnalysisModuleVersion()
        {
        }

        public AnalysisModuleVersion(string full_version)
        {
            var expr = new Regex(@"^\d+\.\d+\.\d+-\d{4}-\d{2}-\d{4,6}$");                       // must match: 0.6.2-2019-01-0001
            if (!expr.Match(full_version).Success)
            {
                throw new ArgumentException(Catalog.GetString("IdentServer ID has invalid format."));
            }

            FullVersion = full_version;
        }

        /// <summary>
        /// The three parts are joined with '-', so module_version must itself contain one dash:
        /// "1.2.3", "4567-89" and "12345" give "1.2.3-4567-89-12345".
        /// </summary>
        public AnalysisModuleVersion(string assembly_version, string module_version, string module_subversion) : this($"{assembly_version}-{module_version}-{module_subversion}")
        {
        }

        public string ModuleVersion
        {
            get
            {
                var fv = FullVersion.Split('-');
                // For "1.2.3-4567-89-12345" this gives "1.2-4567-89".
                return $"{ShortAssemblyVersion}-{fv[1]}-{fv[2]}";
            }
        }

        public string ModuleSubVersion
        {
            get
            {
                // The fourth dash part, e.g. "12345".
                return FullVersion.Split('-')[3];
            }
        }

        public string AssemblyVersion
        {
            get
            {
                return FullVersion.Split('-')[0];
            }
        }

        public string ShortAssemblyVersion
        {
            get
            {
                // The range [0..2] keeps the first two dot parts, so "1.2.3" becomes "1.2".
                var assembly_version = AssemblyVersion.Split('.')[0..2];
                return string.Join( '.', assembly_version);
            }
        }

        public string AssemblyMajorVersion
        {
            get
            {
                return ShortAssemblyVersion.Split('.')[0];
            }
        }

        public string AssemblyMinorVersion
        {
            get
            {
                return ShortAssemblyVersion.Split('.')[1];
            }
        }

        [DataMember(Order = 1)]
        public string FullVersion { get; private set; }
    }
}
