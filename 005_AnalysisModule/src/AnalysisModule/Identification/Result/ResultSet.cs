/*
 * Abstract base for classification results, shared by ApoIdentResultSet and ValidationResultSet: a
 * positive flag, a minimum rating, an identifier name, a date, the best match id and its rating,
 * the method version and an optional Rnn neighbour result.
 */
using System;
using System.Runtime.Serialization;

using Obrinex.AnalysisModule.NeighborResults;

namespace Obrinex.AnalysisModule.Identification.Result;

[Serializable]
[DataContract]
[KnownType (typeof (ApoIdentResultSet))]
[KnownType (typeof (ValidationResultSet))]

[ProtoBuf.ProtoInclude (500, typeof (ApoIdentResultSet))]
[ProtoBuf.ProtoInclude (1000, typeof (ValidationResultSet))]
public abstract class ResultSet
{
    public ResultSet()
    {
        PositiveIdentified = false;
        MinRating = 0;

        IdentifierName = string.Empty;
        MatchId = string.Empty;
        MatchRating = 0;

        // DateTime.MinValue stays the date until one is assigned.
        Date = DateTime.MinValue;
    }

    public bool HasRnnResult
    {
        get {
            return RnnResult != null;
        }
    }

    [DataMember(Order = 1)]
    public bool PositiveIdentified { get; set; }

    [DataMember(Order = 2)]
    public double MinRating { get; set; }

    [DataMember(Order = 3)]
    public string IdentifierName { get; set; }

    [DataMember(Order = 4)]
    public DateTime Date { get; set; }

    [DataMember(Order = 5)]
    public string MatchId { get; set; }

    [DataMember(Order = 6)]
    public double MatchRating { get; set; }

    [DataMember(Order = 7)]
    public string AnalysisMethodVersion { get; set; }

    [DataMember(Order = 8)]
    public NeighborClassifierResult RnnResult { get; set; }
}
