/*
 * Lists the kinds of analysis result, from None through Pca, Plsn, Dll and Rnn.
 */
using System;

namespace Obrinex.AnalysisModule;

[Serializable]
public enum AnalysisResultType
{
    None,
    Pca,
    Plsn,
    Dll,
    Rnn
}
