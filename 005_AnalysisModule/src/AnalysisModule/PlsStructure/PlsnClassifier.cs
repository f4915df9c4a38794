/*
 * Data-contract classifier made of an Id, a display name and the detection criteria that Classify
 * checks for it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obrinex.AnalysisModule.PlsnStructure;

namespace Obrinex.AnalysisModule.PlsStructure
{
    [Serializable]
    [DataContract]
    public class PlsnClassifier
    {
        public const string NO_RESULT_CLASSIFIER_ID = "NoClassifierResult";
        /// <summary>
        /// True only when Id equals the constant exactly; a null Id gives false.
        /// </summary>
        public bool IsNoResult => this.Id == NO_RESULT_CLASSIFIER_ID;
    
        [DataMember(Order = 1)]
        public string Id { get; set; }
        [DataMember(Order = 2)]
        public string Name { get; set; }
        [DataMember(Order = 3)]
        public List<PlsnDetectionCriterion> DetectionCriteria { get; set; } = new();
    }
}
