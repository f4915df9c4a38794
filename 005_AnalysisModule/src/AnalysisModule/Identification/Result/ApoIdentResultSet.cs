/*
 * Identification result that adds Pca detail to ResultSet: whether the classification matched, the
 * matched classification id, two back-projection data sets, a rating and the list of Pca matches.
 * NormalizedPcaMatch holds one such match with its significance, correlation, confidence and
 * distance scores, and a display name for reports.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Obrinex.Common;
using Obrinex.Spectroscopy;
using Obrinex.SGS;

using Obrinex.Unix;

namespace Obrinex.AnalysisModule.Identification.Result;

[Serializable]
[DataContract]
public class ApoIdentResultSet : ResultSet
{
    public ApoIdentResultSet()
    {
        Rating                = 0;
        ClassificationMatch   = false;
        ClassificationId      = "NOID";
        SpectrumBackProjection = null;
        MatchBackProjection   = null;
        // PcaMatches starts as an empty list, so HasPcaResult is true for a new instance and turns
        // false only when the list is set to null.
        PcaMatches            = [];
    }

    public bool TruePositive
    {
        get {
            // True only when the result was positively identified and the classification also
            // matched.
            return PositiveIdentified && ClassificationMatch;
        }
    }

    public bool HasPcaResult
    {
        get {
            return PcaMatches != null;
        }
    }

    [DataMember(Order = 1)]
    public bool ClassificationMatch { get; set; }

    [DataMember(Order = 2)]
    public string ClassificationId { get; set; }

    [DataMember(Order = 3)]
    public DataSet SpectrumBackProjection { get; set; }

    [DataMember(Order = 4)]
    public DataSet MatchBackProjection { get; set; }

    [DataMember(Order = 5)]
    public List<NormalizedPcaMatch> PcaMatches { get; set; }

    [DataMember(Order = 6)]
    public double Rating { get; set; } // [0..1]
    
}

[Serializable]
[DataContract]
public class NormalizedPcaMatch
{
    public NormalizedPcaMatch()
    {
        ClassificationName = string.Empty;
        SampleId           = string.Empty;
        Correlation        = 0;
        Confidence         = 0;
        Significance       = 0;
        Distance           = 0;
    }

    public string EvaluationClassificationName
    {
        get {
            // The "NOID" classification is shown as the translated text "Rejection area" instead
            // of its raw name.
            if (ClassificationName == "NOID")
                return Catalog.GetString("Rejection area");

            return ClassificationName;
        }
    }
    
    [DataMember(Order = 1)]
    public string ClassificationName { get; set; }

    [DataMember(Order = 2)]
    public string SampleId { get; set; }

    [DataMember(Order = 3)]
    public double Significance { get; set; } // [0..1]

    [DataMember(Order = 4)]
    public double Correlation { get; set; } // [0..1]

    [DataMember(Order = 5)]
    public double Confidence { get; set; } // [0..1]

    [DataMember(Order = 6)]
    public double Distance { get; set; } // [0..]
}
