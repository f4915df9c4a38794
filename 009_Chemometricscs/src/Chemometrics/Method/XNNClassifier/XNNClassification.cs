using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrinex.Chemometrics.Method.XNNClassifier
{
    /// <summary>For storing a single classification.</summary>
    // ----------------------------------------------------------------------
    [DataContract]
    public class XNNClassification
    {
        // ----------------------------------------------------------------------
        [DataMember(Order = 1)]
        public string Id { get; set; } = string.Empty;

        // ----------------------------------------------------------------------
        [DataMember(Order = 2)]
        public string Name { get; set; } = string.Empty;

        // ----------------------------------------------------------------------
        [DataMember(Order = 3)]
        public HashSet<string> Identities { get; set; } = [];

        // ----------------------------------------------------------------------
        [DataMember(Order = 4)]
        public double Threshold { get; set; } = double.NaN;

        // ----------------------------------------------------------------------
        [DataMember(Order = 5)]
        public bool IsNoResultClassification { get; set; }

        // ----------------------------------------------------------------------
        [DataMember(Order = 6)]
        public double ResultProbability { get; set; }
    }
}
