/*
 * Describes an IM response by id and name, serialized as a data contract, and validates ids that
 * may carry a NOID prefix. ConvertSubstanceId normalizes the letter case of that prefix.
 * CheckSubstanceId builds on it to reject a bare NOID and ids without usable characters. IsValid
 * applies that check to IMResponseId.
 */
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Obrinex.AnalysisModule.CustomClassification
{
    [DataContract]
    public class CustomNegativeIMResponse
    {
        #region Properties

        [DataMember(Order = 1)]
        public string IMResponseId { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the name of the IM response.
        /// </summary>
        /// <value>The name of the IM response.</value>
        [DataMember(Order = 2)]
        public string IMResponseName { get; set; } = string.Empty;

        #endregion

        #region Methods

        /// <summary>
        /// clear ids and names
        /// </summary>
        public void Clear()
        {
            IMResponseId   = string.Empty;
            IMResponseName = string.Empty;
        }

        #endregion

        #region Static Methods

        public static string ConvertSubstanceId(string substance_id)
        {
            string start = string.Empty;

            // The prefix is matched without regard to case and rewritten in upper case, so
            // "noid42" becomes "NOID42"; other ids come back unchanged. A null id throws on
            // ToLower.
            if (substance_id.ToLower().StartsWith("NOID".ToLower(), StringComparison.InvariantCulture))
            {
                start = "NOID";
                substance_id = substance_id.Substring("NOID".Length);
            }

            return start+substance_id;
        }

        public static bool CheckSubstanceId(string substance_id)
        {
            substance_id = CustomNegativeIMResponse.ConvertSubstanceId(substance_id);

            // A bare prefix in any letter case, such as "noid", counts as invalid.
            if (substance_id.ToLower() == "NOID".ToLower())
            {
                return false;
            }

            if (substance_id.ToLower().StartsWith("NOID".ToLower(), StringComparison.InvariantCulture))
            {
                substance_id = substance_id.Substring("NOID".Length);
            }
            // The pattern is not anchored, so it succeeds when at least one digit or upper-case
            // letter appears anywhere: "NOIDab1" passes on the "1", while "NOIDabc" and an empty
            // string fail.
            if (!Regex.Match(substance_id, "[0-9A-Z]+").Success)
            {
                return false;
            }

            return true;
        }

        public bool IsValid
        {
            get
            {
                return CheckSubstanceId(IMResponseId);
            }
        }

        #endregion
    }
}
