/*
 * Kinds of finder position, each member carrying a display string through the I18NEnumGetString
 * attribute. IDevice exposes the current kind through FinderPositionType.
 */
using Obrinex.Common.I18n;

namespace Obrinex.SGS.Benchtop
{
    public enum FinderPositionType
    {
        [I18NEnumGetString("None")]                             None,
        [I18NEnumGetString("Reference wheel")]                  FinderWheelPosition,
        [I18NEnumGetString("Motor position")]                   MotorPositions,
        [I18NEnumGetString("Calibration filter")]               CalibrationFilter,
        [I18NEnumGetString("Unknown")]                          Unknown,
    };
}
