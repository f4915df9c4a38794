/*
 * Upper, Center and Lower take values 0 to 2, and Unknown is 4.
 */
namespace Obrinex.SGS.SgsNt
{
    public enum SampleHolderPosition
    {
        Upper,
        Center,
        Lower,
        Unknown = 4
    }
}
