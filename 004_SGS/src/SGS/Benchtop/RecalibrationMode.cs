/*
 * Three recalibration policies with the implicit values zero, one and two.
 */
namespace Obrinex.SGS.Benchtop
{
    public enum RecalibrationMode
    {
        Auto,
        Always,
        Never
    }
}
