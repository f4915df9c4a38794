using System;

namespace Obrinex.SGS.Benchtop.LightSourceControl
{
    /// <summary>
    /// Lamp 1 = Vis Lamp
    /// Lamp 2 = IR Lamp
    /// Lamp 3 = Laser (SGS.W only)
    /// </summary>
    [Flags]
    public enum LampSelection : byte
    {
        None = 0x00,
        Lamp1 = 0x01,
        Lamp2 = 0x02,
        Lamp3 = 0x04,
        Lamp1AndLamp2 = Lamp1 | Lamp2,
        Lamp1AndLamp3 = Lamp1 | Lamp3,
        Lamp2AndLamp3 = Lamp2 | Lamp3,
        /// <summary>
        /// All sets bits 0x07. Test for a single lamp with a mask or HasFlag, not with equality.
        /// </summary>
        All = Lamp1 | Lamp2 | Lamp3
    }

    public enum LightSourceState : ushort
    {
        Off = 0x0000,
        On = 0x0001,
        /// <summary>
        /// OnAndStabilized is its own code, not On plus a bit.
        /// </summary>
        OnAndStabilized = 0x0002,
        Error = 0x0003
    }
}
