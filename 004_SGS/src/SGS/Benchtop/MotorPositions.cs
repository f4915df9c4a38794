using Obrinex.Common.I18n;

namespace Obrinex.SGS.Benchtop
{
    /// <summary>
    /// Positions are plain int constants, so callers may pass any int. Codes are not in physical
    /// order: Sample1 is 5, ParkPosition is 6 and Sample2 is 7.
    /// </summary>
    public static class MotorPositions
    {
        /// <summary>
        /// Initial motor position.
        /// </summary>
        [I18NConstGetString("Initial")]
        public const int Initial = 0;

        /// <summary>
        /// White reference (glass, white side)
        /// </summary>
        [I18NConstGetString("Fix 2 Glass White")]
        public const int Fix2GlassWhite = 1;

        [I18NConstGetString("Fix 2 Glass Oxid")]
        public const int Fix2GlassOxid = 2;

        [I18NConstGetString("Fix 2 Glass Black")]
        public const int Fix2GlassBlack = 3;

        /// <summary>
        /// Standby.
        /// </summary>
        [I18NConstGetString("Standby")]
        public const int Standby = 4;

        /// <summary>
        /// Sample 1.
        /// </summary>
        [I18NConstGetString("Sample 1")]
        public const int Sample1 = 5;

        /// <summary>
        /// Parking position.
        /// </summary>
        [I18NConstGetString("Parking Position")]
        public const int ParkPosition = 6;

        /// <summary>
        /// Sample 2.
        /// </summary>
        [I18NConstGetString("Sample 2")]
        public const int Sample2 = 7;

        /// <summary>
        /// Sample 3.
        /// </summary>
        [I18NConstGetString("Sample 3")]
        public const int Sample3 = 8;

        /// <summary>
        /// Right side of the reference glass.
        /// </summary>
        [I18NConstGetString("Right Sample")]
        public const int RightSample = 9;

        /// <summary>
        /// Left side of the reference glass.
        /// </summary>
        [I18NConstGetString("Left Sample")]
        public const int LeftSample = 10;

        /// <summary>
        /// Moving and Unknown sit at the top of the int range, far above the numbered positions 0
        /// to 10, so they cannot clash with them.
        /// </summary>
        [I18NConstGetString("Moving")]
        public const int Moving = 0x7FFFFFFE;

        /// <summary>
        /// Equals int.MaxValue, so adding any offset to it overflows.
        /// </summary>
        [I18NConstGetString("Unknown")]
        public const int Unknown = 0x7FFFFFFF;
    }
}
