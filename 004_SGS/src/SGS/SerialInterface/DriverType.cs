/*
 * Driver back-ends with implicit values, where None comes last and so has the value four.
 */
namespace Obrinex.SGS.SerialInterface
{
    public enum DriverType
    {
        FTDI,
        LibFTDI,
        LibUSB,
        WinUSB,
        None
    }
}
