/*
 * Integer constants for finder wheel positions, each tagged with a display string through
 * I18NConstGetString. They share the int type of IDevice.FinderPosition and of the position
 * argument of SetFinderPosition.
 */
using Obrinex.Common.I18n;

namespace Obrinex.SGS.Benchtop
{
    public static class FinderWheelPosition
    {
        [I18NConstGetString("Initial")]                         public const int Initial     = 0;
        [I18NConstGetString("White reference")]                 public const int White       = 1;
        [I18NConstGetString("Wavelength reference")]            public const int Reference   = 2;
        [I18NConstGetString("Reserved position 1")]             public const int Reserved1   = 3;
        [I18NConstGetString("Standby")]                         public const int Standby     = 4;
        [I18NConstGetString("Sample")]                          public const int Sample      = 5;
        [I18NConstGetString("Reserved Position 2")]             public const int Reserved2   = 6;
        /// <summary>
        /// Moving and Unknown sit at the top of the int range, far above the slot numbers 0 to 6,
        /// so they cannot clash with a real slot.
        /// </summary>
        [I18NConstGetString("Moving")]                          public const int Moving      = int.MaxValue - 1;
        [I18NConstGetString("Unknown")]                         public const int Unknown     = int.MaxValue;
    }
}
