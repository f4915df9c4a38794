using System;

namespace Obrinex.AnalysisModule.Identification;

/// <summary>
/// None is zero, so an unassigned classification type reads as None.
/// </summary>
[Serializable]
public enum ClassificationType
{
    None,
    Single,
    Multiple,
    NotMeasurable,
    UserDefined // not associated with a database entry
}
