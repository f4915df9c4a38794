/*
 * Identifies one response produced by one RNN model; it is the unit that converters match.
 */
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.CustomClassification;

[DataContract]
public class CustomRnnResponse
{
    [DataMember( Order = 1 )]
    public string ResponseId { get; set; } = string.Empty;

    [DataMember( Order = 2 )]
    public string ResponseName { get; set; } = string.Empty;

    [DataMember( Order = 3 )]
    public string ModelId { get; set; } = string.Empty;

    [DataMember( Order = 4 )]
    public string ModelName { get; set; } = string.Empty;

    public override string ToString()
    {
        // Uses a localised format string, so only the field order is fixed.
        return string.Format( Unix.Catalog.GetString( "Rnn Response: Model id: {0}, Model name: {1}, Id = {2}, Name = {3}" ), ModelId, ModelName, ResponseId, ResponseName );
    }
}
