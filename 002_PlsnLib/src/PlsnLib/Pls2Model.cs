using Obrinex.Chemometrics;
using Obrinex.PlsnLib;
using Obrinex.Unix;
using System;

namespace Obrinex.PlsnLib
{
    /// <summary>
    /// Multi-property model. Complexity optimization is switched off.
    /// </summary>
    public class Pls2Model : PlsModel
    {
        public Pls2Model(Template template, System.Globalization.CultureInfo culture) : base(template, culture)
        {
            AllowOptimizeComplexity = false;
        }

        /// <summary>
        /// Checks properties given as a list of samples.
        ///
        /// Raises an exception on error, does silently return otherwise.
        /// </summary>
        public override void CheckProperties()
        {
            // Test in case properties.csv and template do not match.
            foreach (string property in PropertyNames)
            {
                // Every template property must exist in the sample set. Extra names in the sample
                // set are accepted.
                if (!PlsSampleSet.PropertyNames.Contains(property))
                {
                    throw new Exception(Catalog.GetString(
                        "Property name(s) in properties.csv and *.template / *.plsn do not match."));
                }
            }
        }
    }
}
