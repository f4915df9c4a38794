using static System.Math;

using Obrinex.Chemometrics;
using Obrinex.Common;

using Obrinex.Spectroscopy;
using Obrinex.Unix;

using System;

using System.Linq;
using MathNet.Numerics.LinearAlgebra.Double;

using Obrinex.Common.LogWriter;

namespace Obrinex.PlsnLib
{
    /// <summary>
    /// Single-property model, the only one here that permits complexity optimization.
    /// </summary>
    public class Pls1Model : PlsModel
    {
        public Pls1Model(Template template, System.Globalization.CultureInfo culture) : base(template, culture)
        {
            AllowOptimizeComplexity = true;
        }

        /// <summary>
        /// Checks properties given as a list of samples.
        ///
        /// Raises an exception on error, does silently return otherwise.
        /// </summary>
        public override void CheckProperties()
        {
            // Only the first template property name is checked against the sample set. First()
            // throws if PropertyNames is empty.
            if (!PlsSampleSet.PropertyNames.Contains(PropertyNames.ToArray().First()))
            {
                throw new Exception(Catalog.GetString(
                    "Property name(s) in properties.csv and *.template / *.plsn do not match."));
            }
        }
    }
}
