/*
 * Holds the three coefficients of a PID controller, where NaN means the value is not available.
 * ToString shows each coefficient with two decimals, or "n/a" if it is NaN, and Clone copies all
 * three into a new object.
 */
using Obrinex.SGS.Common;
using Obrinex.Spectroscopy;

namespace Obrinex.SGS.Benchtop.TemperatureControl
{
    public class PidControl
    {
        public double ProportionalComponent
        {
            get; set;
        } = double.NaN;

        public double IntegralComponent
        {
            get; set;
        } = double.NaN;

        public double DerivativeComponent
        {
            get; set;
        } = double.NaN;

        /// <summary>
        /// For example, P = 1.5, I = NaN, D = 0.25 gives "P-Component: 1.50; I-Component: n/a;
        /// D-Component: 0.25; ". A NaN D gives "D-Component: n/a " with no semicolon.
        /// </summary>
        public override string ToString()
        {
            string rep = string.Empty;
            if (Double.IsNaN(this.ProportionalComponent))
            {
                rep += "P-Component: n/a; ";

            }
            else
            {
                rep += string.Format("P-Component: {0:F2}; ", ProportionalComponent);
            }

            if (Double.IsNaN(this.IntegralComponent))
            {
                rep += "I-Component: n/a; ";

            }
            else
            {
                rep += string.Format("I-Component: {0:F2}; ", IntegralComponent);
            }

            if (Double.IsNaN(this.DerivativeComponent))
            {
                rep += "D-Component: n/a ";

            }
            else
            {
                rep += string.Format("D-Component: {0:F2}; ", DerivativeComponent);
            }

            return rep;
        }

        //!< Clone constructor
        public PidControl Clone()
        {
            return new PidControl()
            {
                DerivativeComponent = this.DerivativeComponent,
                ProportionalComponent = this.ProportionalComponent,
                IntegralComponent = this.IntegralComponent
            };
        }
    }
}
