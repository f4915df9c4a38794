/*
 * Byte-sized codes for a peripheral attached to the setup, with zero meaning none.
 */
namespace Obrinex.SGS.Benchtop.FinderSetup
{
    public enum FinderPeripheralType : byte
    {
        None = 0,
        SampleSpinner = 1
    }
}
