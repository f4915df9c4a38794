/*
 * Maps an AnalysisType to the product name constant of its server, and returns a placeholder text
 * for any other value.
 */
using Obrinex.Common;

namespace Obrinex.AnalysisModule
{
    public static class AnalysisTypeExtension
    {
        public static string GetProductName(this AnalysisType type)
        {
            return type switch
            {
                AnalysisType.Identification => DefaultNames.IdentServer.PRODUCTNAME,
                AnalysisType.Quantification => DefaultNames.QuantifierServer.PRODUCTNAME,
                _ => "(no product name associated)",
            };
        }
    }
}
