/*
 * Holds three named double constants grouped as light-source damage thresholds.
 */
namespace Obrinex.SGS.Benchtop
{
    public static class LightSourceDamagedThresholds
    {
        public const double APOIDENT_1 = 1.8;
        public const double APOIDENT_2 = 1.6;
        public const double APOIDENT_2_1 = 1.2;
    }
}
