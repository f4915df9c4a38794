/*
 * Kinds of analysis: none, identification, quantification or by customer; AccessDatabaseInfo
 * carries one of them.
 */
using System;

namespace Obrinex.AnalysisModule;

[Serializable]
public enum AnalysisType
{
    None,
    Identification,
    Quantification,
    ByCustomer
}
