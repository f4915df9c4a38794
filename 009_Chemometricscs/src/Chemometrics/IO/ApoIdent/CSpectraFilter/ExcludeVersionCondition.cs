/*
 * Parses the one or two bound strings as System.Version values, so "1.2.3" works and text that is
 * not a version throws during construction.
 */
using System;
using System.Collections.Generic;

namespace Obrinex.Chemometrics.IO.ApoIdent.CSpectraFilter
{
    public class ExcludeVersionCondition : ExcludeCondition<Version>
    {
        public ExcludeVersionCondition(String condition) : base(condition, false)
        {
        }

  
        protected override void ParseValues(List<String> values)
        {            
            
            StartValue = new Version(values[0]);
            if (values.Count == 2)
            {                
                EndValue = new Version(values[1]);
            }

        }
    }
}
