/*
 * Adds confusion counts for discriminant models to the shared statistics; PlsDaValidation writes
 * the four counts in its performance table.
 */
using System;

namespace Obrinex.PlsnLib
{
    [Serializable()]
	public class PlsDaPerformance : Performance
	{	
        public PlsDaPerformance (string property_name) : base(property_name)
        {
            
        }


		public int FalsePositiveCount { get; set; }
		public int FalseNegativeCount { get; set; }
		public int TruePositiveCount { get; set; }
		public int TrueNegativeCount { get; set; }
		public double [] InterceptSlopeParameters { get; set; }
	}
}
