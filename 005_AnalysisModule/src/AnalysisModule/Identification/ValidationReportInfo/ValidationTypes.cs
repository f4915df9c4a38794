/*
 * The three validation categories used as keys by ValidationTypeStringEntries.
 */
using System;

namespace Obrinex.AnalysisModule.Identification.ValidationReportInfo;

[Serializable]
public enum ValidationTypes
{
    A,
    B,
    C
}
