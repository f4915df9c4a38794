/*
 * Builds XNNClassificationDefinitions from a model class and a PCA model. The constructor creates
 * one entry per visible classification, failing when there are fewer than two, and records every
 * PCA identity as not yet referenced. Run then fills each entry's identities from the samples of
 * its substances and marks those identities as referenced. It throws if any PCA identity is left
 * without a classification. Only Run is public, so these steps always run in this order. Sample
 * ids that have no matching PCA identity are silently dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Obrinex.Unix;
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Chemometrics.Method.PCA;
using ModelClass = Obrinex.Chemometrics.CID.ModelStructure.ModelClass;

namespace Obrinex.Chemometrics.Method.XNNClassifier
{
    // --------------------------------------
    public class XNNClassificationDefinitionExtractor
    {
        // ----------------------------------------------------------------------
        public static XNNClassificationDefinitions Run(ModelClass model_class, PcaModel pca_model)
        {
            // The constructor already creates the classification entries and the table of
            // unreferenced identities.
            XNNClassificationDefinitionExtractor extractor = new(model_class, pca_model);

            extractor.CompleteClassifications();
            // Must follow CompleteClassifications, which is the only place a flag is set to true.
            extractor.CheckNotReferencedIdentities();

            return extractor.ClassificationDefinition;
        }

        // ------------------------------------------------------------------
        private Dictionary<string, bool> KnownIdentities { get; set; } = [];

        // ------------------------------------------------------------------
        private XNNClassificationDefinitionExtractor(ModelClass model_class, PcaModel pca_model)
        {
            ClassificationDefinition = new XNNClassificationDefinitions();
            ModelClass = model_class;
            PcaModel = pca_model;

            // InitClassifications reads ModelClass and InitKnownIdentities reads PcaModel, so both
            // properties must be assigned first.
            InitClassifications();
            InitKnownIdentities();
        }

        // ------------------------------------------------------------------
        private void InitClassifications()
        {
            List<XNNClassification> classifications = [];

            // Only Id and Name are copied here; the identities are filled in later by
            // SetClassificationIdentities.
            foreach (Classification classification in ModelClass.VisibleClassifications)
            {
                XNNClassification xnn_classification = new()
                {
                    Id = classification.Id,
                    Name = classification.Name
                };

                classifications.Add(xnn_classification);
            }

            // The count is checked before anything is added. AddClassification then rejects empty
            // ids and ids that differ only in case.
            CheckClassifications(classifications);

            foreach (XNNClassification classification in classifications)
            {
                ClassificationDefinition.AddClassification(classification);
            }
        }

        // ------------------------------------------------------------------
        private void InitKnownIdentities()
        {
            foreach (PcaModel.Identity identity in PcaModel.Identities.Values)
            {
                // Dictionary.Add throws if two PCA identities share an id.
                KnownIdentities.Add(identity.Id, false);
            }
        }

        // ------------------------------------------------------------------
        private void SetClassificationIdentities(XNNClassification classification)
        {
            // SingleOrDefault also throws if two visible classifications share this id.
            Classification model_class_classification = ModelClass.VisibleClassifications.SingleOrDefault(c => c.Id == classification.Id);

            if (model_class_classification == null)
            {
                // The error message lists every visible classification as "id => name", sorted by
                // id.
                string message = string.Format(Catalog.GetString("Cannot find classification id {0} in model class {1}."), classification.Id, ModelClass.Name);
                message += "\n" + string.Format(Catalog.GetString("Following classifications are known in model class {0}:"), ModelClass.Name) + "\n";

                foreach (Classification c in ModelClass.VisibleClassifications.OrderBy(c => c.Id))
                {
                    message += string.Format("{0} => {1}\n", c.Id, c.Name);
                }

                throw new Exception(message);
            }

            // Plain identities contribute their sample ids unchanged.
            List<string> normal_ids = [.. model_class_classification.Substances.SelectMany(s => s.Identities).Where(i => !i.NoId).SelectMany(i => i.Samples).Select(s => s.Id)];
            // No-id identities get a "NOID" prefix, so sample "17" matches the PCA identity
            // "NOID17".
            List<string> no_ids = [.. model_class_classification.Substances.SelectMany(s => s.Identities).Where(i => i.NoId).SelectMany(i => i.Samples).Select(s => "NOID" + s.Id)];
            no_ids.AddRange(normal_ids);

            HashSet<string> sample_ids = [.. no_ids];
            // Keeps only the ids that exist in the PCA model, which is the intersection of the two
            // sets.
            classification.Identities = PcaModel.Identities.Values.Where(i => sample_ids.Contains(i.Id)).Select(i => i.Id).ToHashSet();
        }

        // ------------------------------------------------------------------
        private void CompleteClassifications()
        {
            List<XNNClassification> classifications = ClassificationDefinition.GetClassifications();

            for (int i = 0; i < classifications.Count; i++)
            {
                XNNClassification classification = classifications[i];

                SetClassificationIdentities(classification);

                foreach (string id in classification.Identities)
                {
                    // No check for uniqueness is made, so one PCA identity may belong to several
                    // classifications; any single claim marks it as referenced.
                    KnownIdentities[id] = true;
                }
            }
        }

        // ------------------------------------------------------------------
        private void CheckNotReferencedIdentities()
        {
            // Collects the PCA identities that no classification claimed.
            string[] not_is = KnownIdentities.Where(i => !i.Value).Select(i => i.Key).ToArray();

            if (not_is.Length > 0)
            {
                throw new Exception(string.Format(Catalog.GetString("Following identities of the pca model couldn't classified: {0}"), string.Join(", ", not_is)));
            }
        }

        // ------------------------------------------------------------------
        private void CheckClassifications(List<XNNClassification> classifications)
        {
            // Fewer than two visible classifications, including none at all, is rejected.
            if (classifications.Count < 2)
            {
                throw new Exception(string.Format(Catalog.GetString("More than one classification is needed.")));
            }
        }

        // ------------------------------------------------------------------
        private ModelClass ModelClass { get; set; }
        private PcaModel PcaModel { get; set; }
        private XNNClassificationDefinitions ClassificationDefinition { get; set; }
    }
}
