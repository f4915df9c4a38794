/*
 * Refills a classification definition's training data from a PCA model. It clears the old data,
 * then adds one column per principal component and one specification per full name of each
 * identity. Last it adds a score matrix with one row per stored score vector. Identities are
 * re-sorted by ascending ID on every access, so specifications and score rows follow the same
 * order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;

namespace Obrinex.Chemometrics.Method.XNNClassifier
{
    public class XNNTrainDataExtractor
    {
        public static void Run(XNNClassificationDefinitions classification_definition, PCA.PcaModel pca_model)
        {
            classification_definition.ClearTrainData();

            var extractor = new XNNTrainDataExtractor(classification_definition, pca_model);
            extractor.SetColumns();
            extractor.SetSpecifications();
            extractor.SetScoreMatrix();
        }

        private XNNTrainDataExtractor(XNNClassificationDefinitions classification_definition, PCA.PcaModel pca_model)
        {
            ClassificationDefinition = classification_definition;
            PcaModel = pca_model;
        }

        private void SetColumns()
        {
            for (int i = 0; i < PcaModel.PcaDimension; i++)
            {
                // Column names count from one, so a model with PcaDimension 3 yields PC 1, PC 2
                // and PC 3.
                var name = string.Format("PC {0}", i + 1);
                ClassificationDefinition.AddColumn(name);
            }
        }

        private void SetSpecifications()
        {
            foreach (var pca_identity in Identities)
            {
                var identity_classification = GetClassification(pca_identity.Id);

                foreach (var name in pca_identity.FullNames)
                {
                    ClassificationDefinition.AddSpecification(identity_classification, name);
                }
            }
        }

        private void SetScoreMatrix()
        {
            // Score rows line up with specifications only where each identity has as many full
            // names as score vectors. For example, identities with 3 and 2 score vectors give a
            // matrix of 5 rows by PcaDimension columns.
            var table = Identities.SelectMany(i => i.Scores).ToList();

            // Every score vector must hold at least PcaDimension values, since column j reads
            // entry j of each vector.
            Matrix<double> matrix = Matrix<double>.Build.Dense(
                table.Count, PcaModel.PcaDimension, (i, j) => table[i][j]);

            ClassificationDefinition.Scores = matrix;
        }

        private XNNClassification GetClassification(string identity)
        {
            var classifications = ClassificationDefinition.GetClassifications();
            // Single throws when no classification, or more than one, lists the identity.
            return classifications.Single(c => c.Identities.Contains(identity));
        }

        private List<PCA.PcaModel.Identity> Identities
        {
            get
            {
                return PcaModel.Identities.Values.OrderBy(i => i.Id).ToList();
            }
        }

        private PCA.PcaModel PcaModel { get; set; }

        private XNNClassificationDefinitions ClassificationDefinition { get; set; }
    }
}
