/*
 * Immutable set of three integer filter settings (polynomial order, window size and derivative
 * order), fixed at construction and passed by value.
 */
namespace Obrinex.PlsnLib
{
    public readonly struct SgFilterInfo
    {
        public SgFilterInfo(int polynomial_order, int window_size, int derivative_order)
        {
            PolynomialOrder = polynomial_order;
            WindowSize = window_size;
            DerivativeOrder = derivative_order;
        }

        public int PolynomialOrder { get; }
        public int WindowSize { get; }
        public int DerivativeOrder { get; }
    }
}
