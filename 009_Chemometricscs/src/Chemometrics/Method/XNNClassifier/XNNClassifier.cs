/*
 * Classifies a PCA score vector by its k nearest training rows. Train only stores the training
 * definitions, so it must run before Predict. Predict measures the distance from the score to
 * every training score row and keeps the nearest k. It then attaches each row's specification by
 * row index and turns the neighbors' classifications into probabilities, returned highest first.
 * Each neighbor gets either an equal share or a share proportional to its inverse distance.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

using Obrinex.Unix;

namespace Obrinex.Chemometrics.Method.XNNClassifier
{
    public class XNNClassifier
    {
        public const string VERSION = "1.0";

        /// <summary>
        /// Added to every distance before inverse weighting, so a training row at distance zero
        /// yields a large finite weight instead of a division by zero.
        /// </summary>
        protected const double DISTANCE_OFFSET = 1e-9;

        public XNNClassifier(int number_of_neighbors,
                             XNNWeightTypes weight,
                             XNNMetricTypes metric,
                             double distance_offset = DISTANCE_OFFSET)
        {
            NumberOfNeighbors = number_of_neighbors;

            Weight = weight;
            Metric = metric;
            DistanceOffset = distance_offset;
        }

        public virtual void Train(XNNClassificationDefinitions train_data)
        {
            TrainData = train_data;
        }

        public List<XNNClassification> Predict(Vector<double> score)
        {
            // The score needs one entry per training score column, that is one per principal
            // component used in training.
            if (score.Count != TrainData.Scores.ColumnCount)
            {
                throw new Exception(Catalog.GetString("The vector lengths of train scores with this score does not match."));
            }

            var distances = GetDistances(score);
            var results = CutResult(distances);

            SearchClassifications(results);

            return CalcProbabilities(results);
        }

        protected Vector<double> GetDistances(Vector<double> score)
        {
            if(Metric == XNNMetricTypes.Euclidean)
            {
                return CalcEuclidean(score);
            }
            else
            {
                throw new Exception(string.Format(Catalog.GetString("Metric {0} is not supported"), Metric));
            }
        }

        protected Vector<double> CalcEuclidean(Vector<double> score)
        {
            int row_count = TrainData.Scores.RowCount;
            // Entry i holds the distance to training row i, which keeps the row index for the
            // later specification lookup.
            var typed_score = Vector<double>.Build.Dense(row_count);

            for (int i = 0; i < row_count; i++)
            {
                var train_score = TrainData.Scores.Row(i);
                typed_score[i] = Distance.Euclidean(train_score, score);
            }

            return typed_score;
        }

        protected virtual List<DistanceResult> CutResult(Vector<double> distances)
        {
            var sorted_results = Sort(distances);

            // Take returns fewer items when there are fewer training rows than NumberOfNeighbors,
            // so k then becomes the row count.
            return sorted_results.Take(NumberOfNeighbors).ToList();
        }

        protected List<DistanceResult> Sort(Vector<double> distances)
        {
            // OrderBy is stable, so rows at equal distance keep their training order and the
            // earlier row wins a tie at the cut.
            var results = distances.Select((d, i) => new DistanceResult(i, d)).OrderBy(d => d.Distance);

            return results.ToList();
        }

        protected void SearchClassifications(List<DistanceResult> distances)
        {
            for (int i = 0; i < distances.Count; i++)
            {
                // Relies on specification i describing training score row i; the extractor fills
                // both from identities in the same sorted order.
                distances[i].Specification = TrainData.GetSpecifications()[distances[i].Index];
            }
        }

        protected List<XNNClassification> CalcProbabilities(List<DistanceResult> distances)
        {
            List<XNNClassification> results = null;

            switch (Weight)
            {
                case XNNWeightTypes.None:
                    results = CalcUniformWeightedResult(distances);
                    break;
                case XNNWeightTypes.ReciprocalsDistance:
                    results = CalcDistanceWeightedResult(distances);
                    break;
                default:
                    throw new Exception(string.Format(Catalog.GetString("Weight {0} is not supported"), Weight));
            }

            return results.OrderByDescending(c => c.ResultProbability).ToList();
        }

        protected virtual List<XNNClassification> CalcUniformWeightedResult(List<DistanceResult> distances)
        {
            var results = TrainData.GetClassifications();
            int k = distances.Count;

            foreach (var distance_result in distances)
            {
                // First throws if a neighbor's classification ID is missing from the
                // classification list.
                var result = results.First(c => c.Id == distance_result.Specification.Classification.Id);
                // Each neighbor adds 1/k to its class. With k = 3 and neighbors in classes A, A
                // and B, class A gets 2/3 and class B gets 1/3, and classes with no neighbor keep
                // their starting value.
                result.ResultProbability += 1.0 / k;
            }

            return results;
        }

        protected virtual List<XNNClassification> CalcDistanceWeightedResult(List<DistanceResult> distances)
        {
            var classifications = TrainData.GetClassifications();
            // The shifted distances go into new DistanceResult objects, so the caller's list is
            // left unchanged.
            distances = CorrectDistances(distances);

            double sum_reciprocals = distances.Select(d => 1.0 / d.Distance).Sum();

            foreach (var distance_result in distances)
            {
                var result = classifications.First(c => c.Id == distance_result.Specification.Classification.Id);
                // Each neighbor adds its reciprocal distance divided by the sum of all
                // reciprocals, so the shares add up to 1. Ignoring the tiny offset, distances 1
                // and 3 give reciprocals 1 and 1/3 with a sum of 4/3, so the shares are 0.75 and
                // 0.25.
                result.ResultProbability += (1.0 / distance_result.Distance) / sum_reciprocals;
            }

            return classifications;
        }

        private List<DistanceResult> CorrectDistances(List<DistanceResult> distances)
        {
            var corrected_distances = new List<DistanceResult>();

            foreach (var distance in distances)
            {
                var corrected_distance = new DistanceResult(distance.Index, distance.Distance + DistanceOffset);
                corrected_distance.Specification = distance.Specification;
                corrected_distances.Add(corrected_distance);
            }

            return corrected_distances;
        }

        protected int NumberOfNeighbors { get; set; }

        protected XNNMetricTypes Metric { get; set; }

        protected XNNWeightTypes Weight { get; set; }

        protected XNNClassificationDefinitions TrainData { get; set; }

        protected double DistanceOffset { get; set; }

        /// <summary>
        /// Pairs a training row index with its distance and, once SearchClassifications has run,
        /// with that row's specification.
        /// </summary>
        protected class DistanceResult
        {
            public DistanceResult(int index, double distance)
            {
                Index = index;
                Distance = distance;
            }

            public int Index { get; private set; }
            public double Distance { get; set; }

            public XNNSpecification Specification { get; set; }
        }
    }
}
