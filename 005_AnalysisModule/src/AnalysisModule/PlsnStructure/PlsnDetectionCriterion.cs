/*
 * Ties one model, by ModelId, to a content window in percent. Each bound has its own operator, so
 * either end can be inclusive or exclusive.
 */
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.PlsnStructure {

    [DataContract]
    public class PlsnDetectionCriterion {
        public enum ComparisonOperator {
            LessThan,
            LessThanOrEqual,
            GreaterThan,
            GreaterThanOrEqual
        }
        /// <summary>
        /// Matched against PlsnSingleResult.ModelId in Classify and against PlsnModelData.Id in the
        /// consistency checks.
        /// </summary>
        [DataMember(Order = 1)]
        public string ModelId { get; set; }
        [DataMember(Order = 2)]
        public string ModelName { get; set; }
        [DataMember(Order = 3)]
        public double LowerLimitInPercent { get; set; }
        [DataMember(Order = 4)]
        public ComparisonOperator LowerLimitComparisonOperator { get; set; }
        [DataMember(Order = 5)]
        public double UpperLimitInPercent { get; set; }
        [DataMember(Order = 6)]
        public ComparisonOperator UpperLimitComparisonOperator { get; set; }
    }
}
