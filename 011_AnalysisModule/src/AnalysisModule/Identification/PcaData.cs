/*
 * Holds the outcome of a PCA identification: the model used and its result list. Its read-only
 * accessors return neutral values instead of failing when either the model or the result list is
 * missing.
 */
using System;
using System.Linq;
using Obrinex.Chemometrics.Method.PCA;
using static Obrinex.Common.Cryptography.StandardAes;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Method;
using Obrinex.AnalysisModule.Access;

namespace Obrinex.AnalysisModule.Identification
{
    public class PcaData : ResultData
    {
        public PcaData()
        {
        }

        public string MatchId
        {
            get
            {
                // The first result entry is treated as the match. A null or empty result gives an
                // empty ID here, and Match below returns null in the same case.
                if (this.Result == null || this.Result.Count == 0)
                {
                    return string.Empty;
                }

                return this.Result[0].Id;
            }
        }

        public PcaMatch Match
        {
            get
            {
                if (this.Result == null || this.Result.Count == 0)
                {
                    return null;
                }

                return this.Result[0];
            }
        }

        public string IdentifierName
        {
            get
            {
                if (this.Model == null)
                {
                    return string.Empty;
                }

                return this.Model.Name;
            }
        }

        public DateTime TimeStamp
        {
            get
            {
                if (this.Model == null)
                {
                    // A missing model gives DateTime.MaxValue, not a minimum or the current time.
                    return DateTime.MaxValue;
                }

                return this.Model.Timestamp;
            }
        }

        public int RankingLimit
        {
            get
            {
                if (this.Model == null || this.Result == null)
                {
                    return 0;
                }

                // Caps the model's ranking limit at the number of results. A limit of 10 with 3
                // results gives 3, and a limit of 2 with 3 results gives 2.
                if (this.Model.RankingLimit >= this.Result.Count)
                {
                    return this.Result.Count;
                }

                return this.Model.RankingLimit;
            }
        }

        public PcaModel Model { get; set; }

        public PcaResult Result { get; set; }
    }
}
