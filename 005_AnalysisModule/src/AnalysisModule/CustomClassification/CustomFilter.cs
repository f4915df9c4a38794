/*
 * A correlation filter, named by Id and Name, that can be read from a file or stream and written
 * to a file through DataSerializer, and copied with Clone. A CorrelationThreshold of NaN means no
 * filter is set: IsActive is then false and Passed is always true. Otherwise Passed compares the
 * stored correlation against the threshold.
 */
using System;
using System.Runtime.Serialization;

using Obrinex.Common.IO;

namespace Obrinex.AnalysisModule.CustomClassification;

[Serializable]
[DataContract]
public class CustomFilter
{
    public CustomFilter()
    {
    }

    public CustomFilter Clone()
    {
        return new CustomFilter {
            IdentifierName = this.IdentifierName,
            Id = this.Id,
            Name = this.Name,
            AnalysisType = this.AnalysisType,
            Correleation = this.Correleation,
            CorrelationThreshold = this.CorrelationThreshold
        };
    }

    public static CustomFilter Read(string file_path)
    {
        return DataSerializer.Read<CustomFilter>(file_path);
    }

    public static CustomFilter Read(System.IO.Stream stream)
    {
        return DataSerializer.Read<CustomFilter>(stream);
    }
    
    public static void Write(CustomFilter data, string file_path)
    {
        DataSerializer.Write(data, file_path);
    }

    public bool HasCorrelationThreshold
    {
        get {
            return !double.IsNaN(CorrelationThreshold);
        }
    }

    public bool IsActive
    {
        get {
            return HasCorrelationThreshold;
        }
    }

    public bool Passed
    {
        get {
            bool ret = true;

            if (HasCorrelationThreshold)
                ret = Correleation > CorrelationThreshold;

            return ret;
        }
    }

    [DataMember(Order = 1)]
    public string Id { get; set; } = string.Empty;

    [DataMember(Order = 2)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// NaN is the default and leaves the filter inactive.
    /// </summary>
    [DataMember(Order = 3)]
    public double CorrelationThreshold { get; set; } = double.NaN;

    [DataMember(Order = 4)]
    public double Correleation { get; set; } = double.NaN;

    [DataMember(Order = 5)]
    public string IdentifierName { get; set; } = string.Empty;

    [DataMember(Order = 6)]
    public AnalysisResultType AnalysisType { get; set; }
}
