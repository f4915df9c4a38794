/*
 * Data-contract description of one model in an application: its Id, name, limits, order and label.
 */
using System;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.PlsnStructure {
    [DataContract]
    public class PlsnModelData {
        [DataMember(Order = 1)]
        public string Id { get; set; } = String.Empty;
        [DataMember(Order = 2)]
        public string Name { get; set; }
        [DataMember(Order = 3)]
        public double LowerLimit { get; set; }
        [DataMember(Order = 4)]
        public double UpperLimit { get; set; }
        [DataMember(Order = 5)]
        public int Order { get; set; } = 1;
        [DataMember(Order = 6)]
        public string Label { get; set; }
    }
}
