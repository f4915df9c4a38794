/*
 * Represents one device's line in the access definitions: a serial number, an active flag, and
 * either a wildcard (no model list) or a set of model-file-name prefixes. Each prefix carries a
 * flag recording whether a lookup matched it. HasAccessTo normalizes a model-class name, applies a
 * shared ES20 restriction, then matches prefixes and marks the hit; Clean later drops prefixes
 * that were never hit. Wildcard entries skip the prefix edits and checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Obrinex.Common.LogWriter;
using Obrinex.Common.IO;
using Obrinex.Unix;
using Obrinex.AnalysisModule.Access;
using Obrinex.AnalysisModule.Compiler;
using Obrinex.AnalysisModule.CustomClassification;
using Obrinex.AnalysisModule.Identification;
using Obrinex.AnalysisModule.PlsStructure;
using Obrinex.AnalysisModule.Quantification;
using Obrinex.Common.Cryptography;
using static Obrinex.Common.Cryptography.StandardAes;
using Obrinex.Common.I18n;
using Obrinex.Spectroscopy.Method;

namespace Obrinex.AnalysisModule.Access
{
    public class AccessDefinitionEntry : IComparable<AccessDefinitionEntry>
    {
        #region members
        /// <summary>
        /// Maps each model-file-name prefix to whether HasAccessTo has matched it; every flag
        /// starts false.
        /// </summary>
        private Dictionary<string, bool> ModelFileNames { get; set; } = new Dictionary<string, bool>();

        public string SerialNumber { get; private set; } = string.Empty;

        /// <summary>
        /// A null model_names makes the entry a wildcard. Duplicate names in the array are kept
        /// only once.
        /// </summary>
        public AccessDefinitionEntry(string serial, string[] model_names, bool is_active)
        {
            this.SerialNumber = serial;
            this.IsActive = is_active;
            this.IsWildCard = (model_names == null);
            if (model_names != null)
            {
                foreach (string model_name in model_names)
                {
                    if(!this.ModelFileNames.ContainsKey(model_name))
                    {
                        this.ModelFileNames.Add(model_name, false);
                    }
                }
            }
        }
        #endregion

        #region methods
        /// <summary>
        /// Sorts by the serial number. Active entry precedes the inactive one.
        /// </summary>
        public int CompareTo(AccessDefinitionEntry other)
        {
            var result = string.Compare(this.SerialNumber, other.SerialNumber, StringComparison.InvariantCulture);
            if (result != 0)
            {
                return result;
            }

            // bool orders false before true, so negating the result puts active entries first. For
            // the same serial, active.CompareTo(inactive) gives 1 * -1 = -1.
            return this.IsActive.CompareTo(other.IsActive) * (-1);
        }

        /// <summary>
        /// Rebuilds the dictionary with keys inserted in List.Sort order, keeping each key's
        /// accessed flag.
        /// </summary>
        public void SortModelFileNames()
        {
            var keys = new List<string>(this.ModelFileNames.Keys);
            keys.Sort();

            var temp = new Dictionary<string, bool>();
            foreach (var key in keys)
            {
                temp.Add(key, this.ModelFileNames[key]);
            }
            
            this.ModelFileNames = temp;
        }
        
        /// <summary>
        /// Check if this entry has the access to the model class.
        /// </summary>
        /// <param name="original_model_name">Model class name to access</param>
        /// <returns>True, if this entry has the access to the model class.</returns>
        public bool HasAccessTo(string original_model_name)
        {
            // The name is normalized before both the ES20 check and the prefix match, so prefixes
            // are compared against the normalized file-name form.
            original_model_name = FileIOHelper.MakeSubstanceClassToFileName(original_model_name);
            
            if (!HasDeviceAccessToES20ModelClasses(original_model_name))
            {
                return false;
            }

            if (this.IsWildCard)
            {
                return true;
            }

            // The first key that is a prefix wins; for example, key Abc matches Abc_2. The hit is
            // recorded so that Clean keeps that key.
            var found = this.ModelFileNames.Keys.FirstOrDefault(m => original_model_name.StartsWith(m, StringComparison.InvariantCulture));

            if (found == null)
            {
                return false;
            }

            this.ModelFileNames[found] = true;

            return true;
        }

        /// <summary>
        /// Returns false or throws only when the name falls under a prefix in the static ES20 list
        /// and the device is not ES20. A wildcard device is then simply denied. A device that
        /// explicitly lists a matching prefix is treated as a definition error and throws.
        /// </summary>
        private bool HasDeviceAccessToES20ModelClasses(string original_model_name)
        {
            if (ES20ModelClassFileNames == null)
            {
                return true;
            }

            if (ES20ModelClassFileNames.FirstOrDefault(m => original_model_name.StartsWith(m, StringComparison.InvariantCulture)) == null)
            {
                return true;
            }
            
            // An explicit entry with no matching prefix passes here, and HasAccessTo then denies
            // it itself.
            if (!this.IsWildCard && this.ModelFileNames.Keys.FirstOrDefault(m => original_model_name.StartsWith(m, StringComparison.InvariantCulture)) == null)
            {
                return true;
            }
            
            if (!this.IsES20)
            {
                if (this.IsWildCard)
                {
                    return false;
                }

                throw new Exception(
                    string.Format(Catalog.GetString("Device {0} is not an ES20 and cannot access model class {1}."),
                                  this.SerialNumber,
                                  original_model_name));
            }

            return true;
        }
        
        public bool Replace(string old_name, string new_name)
        {
            // Wildcards report success without changing anything. The clash check runs before the
            // existence check, so an existing new_name throws even when old_name is absent.
            // Otherwise, a missing old_name returns false, and a renamed key keeps its accessed
            // flag.
            if (this.IsWildCard)
            {
                return true;
            }

            if (this.ModelFileNames.ContainsKey(new_name))
            {
                throw new Exception(
                    string.Format(Catalog.GetString("Cannot replace old name {0} by new name {1}, because model file name already exists in entry {2}."),
                    old_name,
                    new_name,
                    this.SerialNumber));
            }

            if (!this.ModelFileNames.ContainsKey(old_name))
            {
                return false;
            }
            
            var value = this.ModelFileNames[old_name];
            this.ModelFileNames.Remove(old_name);
            this.ModelFileNames.Add(new_name, value);

            this.SortModelFileNames();
            return true;
        }

        public void Add(string new_name)
        {
            if (this.IsWildCard)
            {
                return;
            }

            if (this.ModelFileNames.ContainsKey(new_name))
            {
                throw new Exception(
                    string.Format(Catalog.GetString("Cannot add new name {0}, because model file name already exists in entry {1}"),
                    new_name,
                    this.SerialNumber));
            }

            // The new name takes the flag of the first enumerated value, or false when the set is
            // empty.
            var value = this.ModelFileNames.Values.FirstOrDefault();
            this.ModelFileNames.Add(new_name, value);
            this.SortModelFileNames();
        }

        /// <summary>
        /// Removes entries that have not been accessed.
        /// </summary>
        /// <returns>The number of removed entries.</returns>
        public int Clean()
        {
            if (this.IsWildCard)
            {
                return 0;
            }

            var former_count = this.ModelFileNames.Count;

            // Keeps only the prefixes that HasAccessTo marked. For example, three names with one
            // hit leave one name and return 2.
            this.ModelFileNames = (from m in this.ModelFileNames
                                   where m.Value
                                   select m).ToDictionary(m => m.Key, m => m.Value);
            
            return former_count - this.ModelFileNames.Count;
        }

        public List<string> GetModelFileNames()
        {
            return new List<string>(this.ModelFileNames.Keys);
        }

        public bool CheckModelFileNames(out List<string> errors)
        {
            errors = new List<string>();

            if (this.IsWildCard)
            {
                return true;
            }

            var keys = new List<string>(this.ModelFileNames.Keys);

            // Checks every ordered pair, so each prefix overlap is reported once, from the longer
            // key's side: Ab and Abc give the single error Abc <==> Ab. Overlaps matter because
            // HasAccessTo flags only the first matching prefix.
            for (var i = 0; i < keys.Count; i++)
            {
                for (var j = 0; j < keys.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    var key_one = keys[i];
                    var key_other = keys[j];

                    if (key_one.StartsWith(key_other, StringComparison.InvariantCulture))
                    {
                        var error = string.Format(Catalog.GetString("Device {0} has conflicting entries: {1} <==> {2}"),
                                                  this.SerialNumber,
                                                  key_one,
                                                  key_other);
                        errors.Add(error);
                    }
                }
            }
            
            return errors.Count == 0;
        }

        public bool HasDefinitions
        {
            get
            {
                if (this.IsWildCard)
                {
                    return true;
                }
                
                return this.ModelFileNames.Count > 0;
            }
        }

        public bool IsES20
        {
            get
            {
                // Indexing [0] throws on an empty serial. Otherwise the result is true for serials
                // starting with E or equal to the one literal serial.
                return this.SerialNumber[0] == 'E' || this.SerialNumber == "X9999999";
            }
        }

        public bool IsWildCard { get; private set; }

        public bool IsActive { get; private set; }
        
        /// <summary>
        /// Shared by all entries, and a null value turns the ES20 restriction off. Set it before
        /// any call to HasAccessTo.
        /// </summary>
        public static string[] ES20ModelClassFileNames { get; set; }
        #endregion
    }
}
