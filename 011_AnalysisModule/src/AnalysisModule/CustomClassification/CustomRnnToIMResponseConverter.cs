/*
 * Maps one set of RNN responses to a single IM response. Order of the responses does not matter,
 * and only their ResponseIds are compared.
 */
using Obrinex.Spectroscopy;

using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.CustomClassification;

[DataContract]
public class CustomRnnToIMResponseConverter
{
    [DataMember( Order = 1 )]
    public string IMResponseId { get; set; } = string.Empty;

    [DataMember( Order = 2 )]
    public string IMResponseName { get; set; } = string.Empty;

    [DataMember( Order = 3 )]
    public List<CustomRnnResponse> RnnResponses { get; set; } = [];

    /// <summary>
    /// Requires equal counts and every id in each list to appear in the other. For example, {a,b}
    /// matches {b,a}, but {a,a} fails against {a,b} because b is absent. Duplicates can still slip
    /// through, such as {a,a,b} against {a,b,b}; CheckRnnResponses prevents duplicates on the
    /// stored side.
    /// </summary>
    public bool CanConvert( List<CustomRnnResponse> rnn_responses )
    {
        if ( RnnResponses.Count != rnn_responses.Count )
            return false;

        foreach ( var rnn_response in rnn_responses )
        {
            if ( !RnnResponses.Any( r => r.ResponseId == rnn_response.ResponseId ) )
                return false;
        }

        foreach ( var rnn_response in RnnResponses )
        {
            if ( !rnn_responses.Any( r => r.ResponseId == rnn_response.ResponseId ) )
                return false;
        }

        return true;
    }

    /// <summary>
    /// Passes only if each ResponseId and each ModelId occurs exactly once, so a converter holds at
    /// most one response per model.
    /// </summary>
    public bool CheckRnnResponses()
    {
        foreach ( var rnn_response in RnnResponses )
        {
            if ( RnnResponses.Where( r => r.ResponseId == rnn_response.ResponseId ).Count() != 1 )
                return false;

            if ( RnnResponses.Where( r => r.ModelId == rnn_response.ModelId ).Count() != 1 )
                return false;
        }

        return true;
    }
}
