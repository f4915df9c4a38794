/*
 * Kinds of access database: none, master, extension or user defined.
 */
using System;

namespace Obrinex.AnalysisModule.Authentication;

[Serializable]
public enum AccessDatabaseType
{
    None,
    Master,
    Extension,
    UserDefined
}
