/*
 * Bundles an RNN parameter set with its classification definitions under one Id and Name, which
 * AddCustomRnnDefinition copies into both nested objects.
 */
using Obrinex.Chemometrics.Method.XNNClassifier;

using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.CustomClassification;

[DataContract]
public class CustomSingleRnnClassifierDefinition
{
    [DataMember( Order = 1 )]
    public string Id { get; set; } = string.Empty;

    [DataMember( Order = 2 )]
    public string Name { get; set; } = string.Empty;

    [DataMember( Order = 3 )]
    public RNNParameter? RnnParameter { get; set; }

    [DataMember( Order = 4 )]
    public XNNClassificationDefinitions? ClassificationDefinitions { get; set; }
}
