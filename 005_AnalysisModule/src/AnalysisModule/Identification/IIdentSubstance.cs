using System.Collections.Generic;
using Obrinex.AnalysisModule.Identification.Result;

namespace Obrinex.AnalysisModule.Identification;

/// <summary>
/// AllSubstanceNames, HasAlternativeNames, AnalysisType, FuzzyScore and BestReferenceName are
/// read-only to callers. The other members are settable.
/// </summary>
public interface IIdentSubstance
{
    HashSet<string> AllSubstanceNames { get; }

    bool HasAlternativeNames { get; }

    AnalysisType AnalysisType { get; }

    string Id { get; set; }

    string PrimaryDefaultName { get; set; }

    string PrimaryLatinName { get; set; }

    List<string> OtherDefaultNames { get; set; }

    List<string> OtherLatinNames { get; set; }

    List<IdentSample> Samples { get; set; }

    string AdditionalSubstanceInfo { get; set; }

    // allow identification to insert spectrum data
    bool CanInsert { get; set; }

    // substance data is visible on results tab
    bool IsVisible { get; set; }

    string PdfLinkAdditionalTest { get; set; }

    /// <summary>
    /// Flags value that may hold several colours at once.
    /// </summary>
    BAKMarkingState BAKMarking { get; set; }

    // substance/product was set by the user and not by the classification algorithms using all substances of the model class
    bool FromUserSelected { get; set; }

    IdentClassification Classification { get; set; }

    IdentModelClass ModelClass { get; set; }

    double FuzzyScore { get; }

    string BestReferenceName { get; }
}
