/*
 * Byte-sized enums for heater status, capsule heater mode and detector sensor type, each starting
 * at zero.
 */
namespace Obrinex.SGS.Benchtop.TemperatureControl
{
    public enum HeaterState : byte
    {
        Off = 0x00,
        On = 0x01,
        OnAndStabilized = 0x02,
        Error = 0x03
    }

    public enum CapsuleHeaterMode : byte
    {
        Stable = 0x00,
        Manual = 0x01,
        Oscillating = 0x02
    }

    public enum DetectorSensorType : byte
    {
        Transistor = 0x00,
        Amplifier = 0x01
    }
}
