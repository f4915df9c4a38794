/*
 * Result of a validation run. It adds to ResultSet a foreign sample id with its distance and
 * correlation, a nominal distance and correlation, and an optional CustomFilter. All four numeric
 * members start as NaN, and HasFilter tells whether a filter is attached.
 */
using System;
using System.Runtime.Serialization;

using Obrinex.AnalysisModule.CustomClassification;

namespace Obrinex.AnalysisModule.Identification.Result;

[Serializable]
[DataContract]
public class ValidationResultSet : ResultSet
{
    [DataMember(Order = 1)]
    public string ForeignSampleId { get; set; } = string.Empty;

    [DataMember(Order = 2)]
    public double ForeignDistance { get; set; } = double.NaN;

    [DataMember(Order = 3)]
    public double ForeignCorrelation { get; set; } = double.NaN;

    [DataMember(Order = 4)]
    public double NominalDistance { get; set; } = double.NaN;

    [DataMember(Order = 5)]
    public double NominalCorrelation { get; set; } = double.NaN;
    
    public ValidationResultSet()
    {
    }

    public bool HasFilter
    {
        get {
            return Filter != null;
        }
    }

    [DataMember(Order = 6)]
    public CustomFilter Filter { get; set; }
}
