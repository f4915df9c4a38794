/*
 * Holds a single named serial-number string constant.
 */
namespace Obrinex.SGS
{
    public static class SpecialSerialNumbers
    {
        public const string DEVICE_X9999999 = "X9999999";
    }
}
