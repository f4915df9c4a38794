namespace Obrinex.SGS.Benchtop
{
    // light paths of the Finder X motor, as motor positions (see MotorPositions)
    public enum FinderLightPathType
    {
        /// <summary>
        /// No two members may share a position, or casting a position back to this enum gives an
        /// ambiguous name.
        /// </summary>
        White          = MotorPositions.Fix2GlassWhite,
        Oxide          = MotorPositions.Fix2GlassOxid,
        Black          = MotorPositions.Fix2GlassBlack,
        Sample         = MotorPositions.Standby,
        Transflectance = MotorPositions.Sample1,
        Close          = MotorPositions.ParkPosition,
        EmptySlide     = MotorPositions.LeftSample
    }
}
