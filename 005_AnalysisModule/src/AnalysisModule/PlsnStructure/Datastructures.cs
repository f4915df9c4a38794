/*
 * Small data contracts for quantification: PlsnReferenceValue uses NaN to mark an absent reference
 * value, and PlsnSep holds a sigma count and an output format used to scale and print a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace AnalysisModule.PlsnStructure
{
    [DataContract]
    public class PlsnReferenceValue
    {
        public const Double NO_VALUE = Double.NaN;

        /// <summary>
        /// NaN never equals itself, so the check must use IsNaN rather than a comparison with
        /// NO_VALUE.
        /// </summary>
        public Boolean HasReferenceValue { get { return !Double.IsNaN(ReferenceValue); } }

        [DataMember(Order = 1)]
        public string ModelId { get; set; }

        [DataMember(Order = 2)]
        public string ModelName { get; set; }

        [DataMember(Order = 3)]
        public Double ReferenceValue { get; set; }
    }

    [DataContract]
    public class PlsnSep
    {
        public static Dictionary<Int32 , Double> StandardStatisticalPercentages { get; private set; } = new Dictionary<Int32, Double>()
        {
            { 1, 68.3 },
            { 2, 95.4 },
            { 3, 99.7 },
        };

        /// <summary>
        /// Multiplies the argument by Sigma before formatting: 1.5 with Sigma 2 and format "F2"
        /// gives "3.00", with the current culture's decimal separator.
        /// </summary>
        public String GetSep(Double sep_in_percent)
        {
            sep_in_percent *= Sigma;
            return sep_in_percent.ToString(OutputFormat);
        }

        public String GetSigma(Boolean as_text)
        {
            var val = Sigma.ToString();
            // Sigma 2 yields "2 sigma" or "2σ".
            return as_text ? String.Concat(val, " sigma") : String.Concat(val, "σ");
        }

        public Double GetStandardStatisticalPercentage()
        {
            // Only Sigma values 1, 2 and 3 have entries; any other value makes the lookup throw
            // KeyNotFoundException.
            return StandardStatisticalPercentages[Sigma];
        }

        [DataMember(Order = 1)]
        public Int32 Sigma { get; set; }

        [DataMember(Order = 2)]
        public String OutputFormat { get; set; }
    }
}
