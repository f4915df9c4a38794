/*
 * Holds one ValidationTypeStringEntries for each outcome: false positive, false negative, true
 * positive and true negative. Each starts with A, B and C as empty text, so every entry can be
 * read at once, and the private setters keep callers editing entries rather than replacing tables.
 */
using System;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.Identification.ValidationReportInfo;

[Serializable]
[DataContract]
public class ValidationsTable
{
    [DataMember(Order = 1)]
    public ValidationTypeStringEntries FalsePositive { get; private set; } = new(true);
        
    [DataMember(Order = 2)]
    public ValidationTypeStringEntries FalseNegative { get; private set; } = new(true);
        
    [DataMember(Order = 3)]
    public ValidationTypeStringEntries TruePositive { get; private set; } = new(true);
        
    [DataMember(Order = 4)]
    public ValidationTypeStringEntries TrueNegative { get; private set; } = new(true);
};
