/*
 * Data-contract result of one model for one measurement. Classify compares its ContentInPercent
 * with that model's criterion, found by ModelId.
 */
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.PlsnStructure
{
    [DataContract]
    public class PlsnSingleResult {

        [DataMember(Order = 1)]
        public string ModelId {get;set;}
        [DataMember(Order = 2)]
        public string ModelName {get;set;}
        [DataMember(Order = 3)]
        public double ContentInPercent {get;set;}
        [DataMember(Order = 5)]
        public double StandardError {get;set;}
    }
}
