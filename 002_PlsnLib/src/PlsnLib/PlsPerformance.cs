/*
 * Concrete performance record that adds nothing to the shared statistics.
 */
using System;

namespace Obrinex.PlsnLib
{
    [Serializable()]
	public class PlsPerformance : Performance
	{
        public PlsPerformance (string property_name) : base(property_name)
        {
            
        }
	}
}
