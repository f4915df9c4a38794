/*
 * Data-contract container for one measurement's outcome: identifier, date, absorbance data, method
 * version string, and one PlsnSingleResult per model in the list that Classify walks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obrinex.Spectroscopy;

namespace Obrinex.AnalysisModule.PlsnStructure {
    [Serializable]
    [DataContract]
    public class PlsnResultSet {
        /// <summary>
        /// Starts with empty strings, DateTime.MinValue, no absorbance and an empty result list, so
        /// a new set has no results until callers add them.
        /// </summary>
        public PlsnResultSet() {
            Identifier = String.Empty;
            Date = DateTime.MinValue;
            Absorbance = null;
            AnalysisMethodeVersion = String.Empty;
            SingleResults = new List<PlsnSingleResult>();
        }

        #region Serialization properties
        [DataMember(Order = 1)]
        public string Identifier { get; set; }

        [DataMember(Order = 2)]
        public DateTime Date { get; set; }

        [DataMember(Order = 3)]
        public DataSet Absorbance { get; set; }

        [DataMember(Order = 4)]
        public string AnalysisMethodeVersion { get; set; }

        [DataMember(Order = 5)]
        public List<PlsnSingleResult> SingleResults { get; set; }

        #endregion
    }
}
