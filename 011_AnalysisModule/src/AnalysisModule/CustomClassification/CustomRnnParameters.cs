/*
 * Defines one custom RNN classification: its identity, the per-model RNN definitions, and the
 * optional positive and negative IM response mappings. All of these are serialised as a data
 * contract.
 */
using Obrinex.Chemometrics.Method.XNNClassifier;

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.CustomClassification;

[DataContract]
public class CustomRnnParameters
{
    [DataMember( Order = 1 )]
    public string Id { get; set; } = string.Empty;

    [DataMember( Order = 2 )]
    public string Name { get; set; } = string.Empty;

    [DataMember( Order = 3 )]
    public List<CustomSingleRnnClassifierDefinition> RnnDefinitions { get; set; } = [];

    [DataMember( Order = 4 )]
    public CustomPositiveIMResponses? PositiveIMReponses { get; set; }

    [DataMember( Order = 5 )]
    public CustomNegativeIMResponse? NegativeIMResponse { get; set; }

    /// <summary>
    /// Stamps one id and name onto the definition and onto its nested RNN parameter and
    /// classification definitions. Both nested objects must be non-null, or a
    /// NullReferenceException is thrown before anything is added.
    /// </summary>
    public void AddCustomRnnDefinition( string id, string name, CustomSingleRnnClassifierDefinition parameter )
    {
        parameter.Id = id;
        parameter.Name = name;
        parameter.RnnParameter!.Id = id;
        parameter.RnnParameter!.Name = name;
        parameter.ClassificationDefinitions!.Id = id;
        parameter.ClassificationDefinitions!.Name = name;

        RnnDefinitions.Add( parameter );
    }
}
