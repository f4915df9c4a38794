/*
 * Checks radius- and k-nearest-neighbour classification on PCA scores. A shared helper turns the
 * test model structure and the PCA test model into classification definitions. Each test then
 * fills the definitions' score matrix from the PCA model before training a classifier, since
 * training reads those scores. The radius test also round-trips the parameters and definitions
 * through XML files in a temporary folder. The vote test recomputes reciprocal-distance weights by
 * hand and compares them with the classifier's result.
 */
using System;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Obrinex.Chemometrics.Method.PCA;
using Obrinex.Chemometrics.Method.XNNClassifier;
using Xunit;
using MS = Obrinex.Chemometrics.CID.ModelStructure;

namespace Obrinex.Tests.Chemometrics
{
    /// <summary>
    /// XNN/RNN classification on the scores of the PCA test model, whose identities are the samples 4711, 4712SI
    /// (classification C1) and 0815 (C2) of the test model structure.
    /// </summary>
    public class XnnTests
    {
        /// <summary>
        /// Builds classification definitions from model class K1 and hands back the PCA model
        /// through pca, because the tests need it again to extract the training scores.
        /// </summary>
        static XNNClassificationDefinitions Definitions(out PcaModel pca)
        {
            MS.Structure structure = StructureTests.ModelStructure(Guid.NewGuid());
            MS.Model model = structure.GetModel("M1");
            model.ModelUsage = MS.ModelUsageType.Classifier;
            MS.ModelClass model_class = structure.GetModelClass("K1");
            model_class.VisibleSubstanceIds.Add("S1");
            model_class.VisibleSubstanceIds.Add("S2");

            // Renames the sample rows A, B and C at the start of their lines to the identity ids
            // the structure uses, so the PCA identities line up with the structure's samples.
            pca = PcaTests.ReadModel(PcaTests.ModelText().Replace("\nA,", "\n4711,").Replace("\nB,", "\n4712SI,").Replace("\nC,", "\n0815,"));
            foreach (PcaModel.Identity identity in pca.Identities.Values)
            {
                // Gives every score row a full name of the form id_1_n, counting from 1; the third
                // 0815 row becomes 0815_1_3, which the radius test looks up.
                for (int i = 0; i < identity.Scores.Count; i++)
                {
                    identity.FullNames.Add($"{identity.Id}_1_{i + 1}");
                }
            }

            return XNNClassificationDefinitionExtractor.Run(model_class, pca);
        }


        [Fact]
        public void Rnn_TrainedFromModelClassAndPcaScores()
        {
            XNNClassificationDefinitions definitions = Definitions(out PcaModel pca);
            // C1 gathers two identities, and they are sorted before comparing so the test does not
            // depend on the order of Identities.
            Assert.Equal(new[] { "4711", "4712SI" }, definitions.GetClassifications().Single(c => c.Id == "C1").Identities.OrderBy(i => i));
            Assert.Equal(new[] { "0815" }, definitions.GetClassifications().Single(c => c.Id == "C2").Identities);

            definitions.AddClassification(new XNNClassification { Id = "NORESULT", Name = "No result", IsNoResultClassification = true });
            // A second id that differs only in case is refused, so classification ids are compared
            // without regard to case.
            Assert.Throws<Exception>(() => definitions.AddClassification(new XNNClassification { Id = "noresult" }));

            XNNTrainDataExtractor.Run(definitions, pca);
            // 18 score rows in all, six of them from 0815 as the vote test shows, and one column
            // per principal component.
            Assert.Equal(18, definitions.Scores.RowCount);
            Assert.Equal(2, definitions.Scores.ColumnCount);
            Assert.Equal(new[] { "PC 1", "PC 2" }, definitions.GetColumns().Select(c => c.Name));
            // Each specification carries its classification, so a score row named after 0815 maps
            // to C2.
            Assert.Equal("C2", definitions.GetSpecifications().Single(s => s.Name == "0815_1_3").Classification.Id);

            // parameters and definitions travel as files
            string dir = Path.Combine(Path.GetTempPath(), "chemo_xnn_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                RNNParameter.Write(new RNNParameter { Id = "R1", Radius = 0.3, Metric = XNNMetricTypes.Euclidean }, Path.Combine(dir, "rnn.xml"));
                RNNParameter parameter = RNNParameter.Read(Path.Combine(dir, "rnn.xml"));
                Assert.Equal(0.3, parameter.Radius);
                // A parameter written without a distance offset reads back as having none defined.
                Assert.False(parameter.HasDefinedDistanceOffset);

                XNNClassificationDefinitions.Write(definitions, Path.Combine(dir, "definitions.xml"));
                XNNClassificationDefinitions copy = XNNClassificationDefinitions.Read(Path.Combine(dir, "definitions.xml"));
                Assert.Equal(3, copy.GetClassifications().Count);
                Assert.Null(copy.Scores);   // train data is not stored

                // Trains on the original definitions, not on the copy, because the copy has no
                // scores.
                var rnn = new RNNClassifier(parameter);
                rnn.Train(definitions);

                // all neighbours within the radius belong to C1
                var near_a = rnn.Predict(Vector<double>.Build.DenseOfArray(new[] { 1.0, 0.0 }));
                Assert.Equal("C1", near_a[0].Id);
                // Compared to 9 decimal places because the probability is computed rather than
                // set.
                Assert.Equal(1.0, near_a[0].ResultProbability, 9);

                // nothing within the radius: the no-result classification
                var far = rnn.Predict(Vector<double>.Build.DenseOfArray(new[] { 3.0, 3.0 }));
                Assert.Equal("NORESULT", far[0].Id);
                Assert.Equal(1.0, far[0].ResultProbability);

                // A three-component point does not match the two score columns and is refused.
                Assert.Throws<Exception>(() => rnn.Predict(Vector<double>.Build.DenseOfArray(new[] { 1.0, 0.0, 0.0 })));
            }
            finally
            {
                // Deletes the folder and its files even when an assertion above fails.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Xnn_NeighbourVotes()
        {
            XNNClassificationDefinitions definitions = Definitions(out PcaModel pca);
            XNNTrainDataExtractor.Run(definitions, pca);

            // k = 8 nearest of the point (-0.6, -0.6): the six C2 scores around (-1, -1) and two C1 scores
            var point = Vector<double>.Build.DenseOfArray(new[] { -0.6, -0.6 });
            var uniform = new XNNClassifier(8, XNNWeightTypes.None, XNNMetricTypes.Euclidean);
            uniform.Train(definitions);
            var votes = uniform.Predict(point);
            Assert.Equal("C2", votes[0].Id);
            // Uniform weights count each of the 8 neighbours as 1, so C2 gets 6/8 = 0.75 and C1,
            // listed second, gets 2/8 = 0.25; the results come ordered by probability.
            Assert.Equal(6.0 / 8.0, votes[0].ResultProbability, 9);
            Assert.Equal(2.0 / 8.0, votes[1].ResultProbability, 9);

            // reciprocal distances: the same neighbours, weighted by closeness
            var weighted = new XNNClassifier(8, XNNWeightTypes.ReciprocalsDistance, XNNMetricTypes.Euclidean);
            weighted.Train(definitions);
            var scores = definitions.Scores;
            // Brute-force reference: the Euclidean distance from the point to each score row,
            // keeping the 8 smallest together with their row index.
            var nearest = Enumerable.Range(0, scores.RowCount).Select(i => (i, d: (scores.Row(i) - point).L2Norm())).OrderBy(x => x.d).Take(8).ToList();
            var specs = definitions.GetSpecifications();
            // The reference weights are 1/(d + 1e-9); the 1e-9 keeps a neighbour at distance zero
            // from causing a division by zero.
            double sum = nearest.Sum(x => 1.0 / (x.d + 1e-9));
            // Computes C2's share of the total weight; specs[x.i] relies on the specifications
            // being in the same order as the score rows.
            double c2 = nearest.Where(x => specs[x.i].Classification.Id == "C2").Sum(x => 1.0 / (x.d + 1e-9)) / sum;
            var result = weighted.Predict(point);
            Assert.Equal(c2, result.Single(c => c.Id == "C2").ResultProbability, 9);
            // The weighted probabilities over all classifications still sum to 1.
            Assert.Equal(1.0, result.Sum(c => c.ResultProbability), 9);
        }
    }
}
