/*
 * Holds the custom RNN classifier's result for one spectrum. MatchId is the response id of the
 * neighbor result's first row.
 */
using System;
using Obrinex.AnalysisModule.NeighborResults;

namespace Obrinex.AnalysisModule.Identification
{
    /// <summary>
    /// Result of the custom RNN classifier on a spectrum.
    /// </summary>
    public class RnnData : ResultData
    {
        public RnnData()
        {
        }

        public string MatchId
        {
            get
            {
                // A null or empty result gives an empty string rather than null.
                if (this.NeighborResult == null || this.NeighborResult.Count == 0)
                {
                    return string.Empty;
                }

                // Only row 0 counts as the match.
                return this.NeighborResult[0].ResponseId;
            }
        }

        public string IdentifierName { get; set; }

        public DateTime TimeStamp { get; set; }

        public NeighborClassifierResult NeighborResult { get; set; }
    }
}
