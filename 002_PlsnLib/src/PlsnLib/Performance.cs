/*
 * Serializable, abstract set of per-property validation statistics: ranges, means and deviations
 * of actual and predicted values, error figures, average leverages and a correction line.
 * Validation keys these by property to write its CSV tables.
 */
using System;

namespace Obrinex.PlsnLib
{
    [Serializable()]
	public abstract class Performance
	{
        protected Performance (string property_name)
        {
            PropertyName = property_name;
        }


		public string PropertyName { get; set; }
		public double PropertyMin { get; set; }
		public double PropertyMax { get; set; }
		public double PropertyMean { get; set; }
		public double PropertySD { get; set; }
		/// <summary>
		/// Written under the Predicted columns of the summary CSV; the Property* values go under
		/// the Actual columns.
		/// </summary>
		public double ResponseMin { get; set; }
		public double ResponseMax { get; set; }
		public double ResponseMean { get; set; }
		public double ResponseSD { get; set; }
		public double ErrorMin { get; set; }
		public double ErrorMax { get; set; }
        public double Rmsep { get; set; }
        public double Msep { get; set; }
        public double Sep { get; set; }
		public double Bias { get; set; }
		public double Rpd { get; set; }
		public double R2 { get; set; }
		public double Irv { get; set; }
		public double Isv { get; set; }
		public double AverageGlobalH { get; set; }
		public double AverageNeighborhoodH { get; set; }
		public double PropertySpan { get; set; }
		public double CorrectionIntercept { get; set; }
		public double CorrectionSlope { get; set; }
	}
}
