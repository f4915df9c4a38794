using Obrinex.Common.I18n;

namespace Obrinex.SGS.CalibrationDevice
{
    /// <summary>
    /// Same scheme as MotorPositions: 0 is Initial, and Moving and Unknown are int.MaxValue - 1 and
    /// int.MaxValue.
    /// </summary>
    public static class CalibrationFilterPosition
    {
        /// <summary>
        /// Initial motor position.
        /// </summary>
        [I18NConstGetString("Initial")]
        public const int Initial = 0;

        /// <summary>
        /// Darkness and laser.
        /// </summary>
        [I18NConstGetString("Dark/Laser")]
        public const int DarkOrLaser = 1;

        /// <summary>
        /// White reference (glass, white side)
        /// </summary>
        [I18NConstGetString("White reference")]
        public const int White = 2;

        /// <summary>
        /// Interference filter
        /// </summary>
        [I18NConstGetString("Interference filter")]
        public const int InterferenceFilter = 3;

        /// <summary>
        /// Rare earth oxides
        /// </summary>
        [I18NConstGetString("Rare earth oxides")]
        public const int RareEarthOxides = 4;

        /// <summary>
        /// Codes 5 and 6 are taken by these entries and have their own labels.
        /// </summary>
        [I18NConstGetString("Reserved1")]
        public const int Reserved1 = 5;

        [I18NConstGetString("Reserved2")]
        public const int Reserved2 = 6;

        [I18NConstGetString("Moving")]
        public const int Moving = 0x7FFFFFFE;

        [I18NConstGetString("Unknown")]
        public const int Unknown = 0x7FFFFFFF;
    }
}
