/*
 * Holds the user-defined mapping from combinations of RNN responses to IM responses. Each mapping
 * is a CustomRnnToIMResponseConverter, serialised as a data contract.
 */
using Obrinex.Spectroscopy;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule.CustomClassification;

/// <summary>
/// Lookups match an input set against each converter's response set. CheckConsistency enforces that
/// the mapping is unambiguous.
/// </summary>
[DataContract]
public class CustomPositiveIMResponses
{
    [DataMember( Order = 1 )]
    public List<CustomRnnToIMResponseConverter> IMResponses { get; private set; } = [];

    public bool ContainsNegativeResponse( CustomNegativeIMResponse negative_im_response )
    {
        // Identifiers are compared after both pass through SpectrumId.RemoveNoId, not as raw
        // strings.
        return IMResponses.Any( r => SpectrumId.RemoveNoId( r.IMResponseId ) == SpectrumId.RemoveNoId( negative_im_response.IMResponseId ) );
    }

    public CustomRnnToIMResponseConverter? GetIMResponse( IEnumerable<string> rnn_response_ids )
    {
        // The wrapped responses carry only ResponseId, which is all CanConvert compares.
        List<CustomRnnResponse> rnn_responses = [];
        foreach ( string response_id in rnn_response_ids )
            rnn_responses.Add( new() { ResponseId = response_id } );

        return GetIMResponse( rnn_responses );
    }

    /// <summary>
    /// Returns null when no converter matches. SingleOrDefault throws if more than one converter
    /// matches the same set.
    /// </summary>
    public CustomRnnToIMResponseConverter? GetIMResponse( List<CustomRnnResponse> rnn_responses )
        => IMResponses.SingleOrDefault( r => r.CanConvert( rnn_responses ) );

    public bool CanAddResponse( CustomRnnResponse rnn_response, int model_count )
    {
        // Counts the occurrences of this response id across all converters. Adding is refused once
        // that count reaches model_count.
        if ( IMResponses.SelectMany( r => r.RnnResponses ).Count( r => r.ResponseId == rnn_response.ResponseId ) >= model_count )
            return false;

        return true;
    }

    /// <summary>
    /// Requires, per converter: unique RNN and model ids; a unique IM id; no other converter
    /// accepting the same set; equal set sizes across all converters; and each response id used at
    /// most as many times as a set has members. For example, two converters of two responses each
    /// allow an id to appear twice.
    /// </summary>
    public bool CheckConsistency()
    {
        foreach ( var im_response in IMResponses )
        {
            if ( !im_response.CheckRnnResponses() )
                return false;

            if ( IMResponses.Where( r => r.IMResponseId == im_response.IMResponseId ).Count() != 1 )
                return false;

            if ( IMResponses.Where( r => r.IMResponseId != im_response.IMResponseId ).Any( r => r.CanConvert( im_response.RnnResponses ) ) )
                return false;

            if ( IMResponses.Where( r => r.IMResponseId != im_response.IMResponseId ).Any( r => r.RnnResponses.Count != im_response.RnnResponses.Count ) )
                return false;

            int model_count = im_response.RnnResponses.Count;
            foreach ( var rnn_response in im_response.RnnResponses )
            {
                if ( IMResponses.SelectMany( r => r.RnnResponses ).Count( r => r.ResponseId == rnn_response.ResponseId ) > model_count )
                    return false;
            }
        }

        return true;
    }

    public void Clear()
    {
        IMResponses.Clear();
    }
}
