/*
 * Outcomes of the neighbour classifier; its attribute displays Neutral as "No match".
 */
using System;

using Obrinex.Common.I18n;

namespace Obrinex.AnalysisModule.NeighborResults;

[Serializable]
public enum NeighborClassifierResultType
{
    [I18NEnumGetString ("Negative")]
    Negative,

    [I18NEnumGetString ("No match")]
    Neutral,

    [I18NEnumGetString ("Match")]
    Positive
}
