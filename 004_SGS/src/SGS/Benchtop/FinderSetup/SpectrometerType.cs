/*
 * Spectrometer kind codes, where All equals 3, which is the bitwise OR of SGS and ES20.
 */
namespace Obrinex.SGS.Benchtop.FinderSetup
{
    public enum SpectrometerType
    {
        Unknown = 0x00,
        SGS = 0x01,
        ES20 = 0x02,
        All = 0x03
    }
}
