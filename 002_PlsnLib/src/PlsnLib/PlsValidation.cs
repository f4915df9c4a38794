/*
 * Concrete validation that keeps the base CSV layout; the private parameterless constructor leaves
 * Performances null.
 */
using System;
using Obrinex.Unix;

namespace Obrinex.PlsnLib
{
    [Serializable()]
    public class PlsValidation : Validation
    {
        private PlsValidation () : base()
        {
        }
        
        

        public PlsValidation (string identifier, bool on_sample_mean) : base(identifier, on_sample_mean)
		{
        }
    }
}
