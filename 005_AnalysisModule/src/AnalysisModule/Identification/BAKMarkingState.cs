/*
 * Colour markings stored as bit flags so that several can be combined, e.g. Red | Blue is 0x05;
 * the attributes supply the translatable display names.
 */
using System;

using Obrinex.Common.I18n;

namespace Obrinex.AnalysisModule.Identification;

[Serializable, Flags]
public enum BAKMarkingState
{
    [I18NEnumGetPluralString("-", "-")]
    None = 0x00,
    [I18NEnumGetString("red")]
    Red = 0x01,
    [I18NEnumGetString("yellow")]
    Yellow = 0x02,
    [I18NEnumGetString("blue")]
    Blue = 0x04,
    [I18NEnumGetString("orange")]
    Orange = 0x08
}
