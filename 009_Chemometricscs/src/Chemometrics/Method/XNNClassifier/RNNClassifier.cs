/*
 * Radius-based form of the XNN classifier: only training points whose distance lies strictly below
 * Radius take part in the result. Train records the id of the single no-result classification.
 * When no point falls inside the radius, both weighting paths return all classifications with that
 * entry at probability 1.0 and the rest at 0.0, instead of calling the base computation. All other
 * distance and weighting work is left to the base class.
 */
using System.Linq;
using System.Collections.Generic;

using MathNet.Numerics.LinearAlgebra;

using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Chemometrics.Method.PCA;

namespace Obrinex.Chemometrics.Method.XNNClassifier
{
    // ----------------------------------------------------------------------
    public class RNNClassifier : XNNClassifier
    {
        // ----------------------------------------------------------------------
        public RNNClassifier(RNNParameter parameter) : base(-1, parameter.Weight, parameter.Metric, double.IsNaN(parameter.DistanceOffset) ? 1E-09 : parameter.DistanceOffset)
        {
            // A NaN distance offset, which is the parameter default, is replaced with 1E-09 in the
            // base call above.
            Radius = parameter.Radius;
        }

        // ----------------------------------------------------------------------
        public RNNClassifier(double radius, XNNWeightTypes weight, XNNMetricTypes metric, double distance_offset) : base(0, weight, metric, distance_offset)
        {
            Radius = radius;
        }

        // ----------------------------------------------------------------------
        public override void Train(XNNClassificationDefinitions train_data)
        {
            base.Train(train_data);

            // Single throws unless exactly one classification in the training data is flagged as
            // the no-result classification.
            NoResultClassificationId = train_data.GetClassifications().Single(c => c.IsNoResultClassification).Id;
        }

        // ----------------------------------------------------------------------
        protected override List<DistanceResult> CutResult(Vector<double> distances)
        {
            // The comparison is strict, so with Radius 2.0 a point at distance 2.0 is excluded. A
            // NaN radius makes every comparison false, which yields an empty list and therefore a
            // no-result answer.
            return Sort(distances).Where(d => d.Distance < Radius).ToList();
        }

        // ----------------------------------------------------------------------
        protected override List<XNNClassification> CalcUniformWeightedResult(List<DistanceResult> distances)
        {
            if (distances.Count == 0)
            {
                // GetClassifications resets every ResultProbability to 0.0, so only the no-result
                // entry ends up nonzero.
                List<XNNClassification> xnn_classifications = TrainData.GetClassifications();
                xnn_classifications.Single(c => c.Id == NoResultClassificationId).ResultProbability = 1.0;
                return xnn_classifications;
            }

            return base.CalcUniformWeightedResult(distances);
        }

        // ----------------------------------------------------------------------
        protected override List<XNNClassification> CalcDistanceWeightedResult(List<DistanceResult> distances)
        {
            // The same empty-sphere fallback as in the uniform-weight path.
            if (distances.Count == 0)
            {
                List<XNNClassification> xnn_classifications = TrainData.GetClassifications();
                xnn_classifications.Single(c => c.Id == NoResultClassificationId).ResultProbability = 1.0;
                return xnn_classifications;
            }

            return base.CalcDistanceWeightedResult(distances);
        }

        // ----------------------------------------------------------------------
        protected double Radius { get; set; }
        /// <summary>
        /// Stays null until Train has run.
        /// </summary>
        protected string NoResultClassificationId { get; set; }
        public const string VERSION = "1.0";
    }
}
