/*
 * Attaches an optional customer-specific classifier to the identification model tree. Run first
 * logs what the classifier defines: it resolves each entry's model class ID to a model class name
 * and warns about entries that do not resolve. It then adds a Dll-type sub-model entry under every
 * model in ModelTable that the classifier references. Both steps do nothing when
 * HasCustomClassifier is false. The second step only has an effect once model class creation has
 * filled ModelTable.
 */
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Obrinex.AnalysisModule.CustomClassification;
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Common.LogWriter;
using Obrinex.Unix;

namespace Obrinex.AnalysisModule.Identification
{
    public class IdentCustomerClassifierCreator
    {
        public static void Run(IdentADBData adb_data)
        {
            IdentCustomerClassifierCreator classifier_creator = new IdentCustomerClassifierCreator(adb_data);
            // ListInfo must run first, because it is the only place that assigns Classifier, which
            // the tree step queries.
            classifier_creator.ListInfo();
            classifier_creator.AddCustomClassfierToModelTree();
        }

        private IdentADBData ADBData { get; set; }

        private ICustomClassifier Classifier { get; set; }

        private IdentCustomerClassifierCreator(IdentADBData adb_data)
        {
            this.ADBData = adb_data;
        }

        private void ListInfo()
        {
            if (this.ADBData.HasCustomClassifier == false)
            {
                LogWriter.AddEntry(LogType.Debug, Catalog.GetString("No definition for custom classifier"), true);
                return;
            }

            this.Classifier = this.ADBData.CustomClassifierInstance;
            string message = string.Empty;
            message = string.Format(Catalog.GetString("Custom classifier test mode: {0}"), this.Classifier.IsTestMode);
            LogWriter.AddEntry(LogType.Debug, message, true);

            // An empty classifier list only produces a warning. Classifier stays assigned, so the
            // tree step still runs and simply finds no matches.
            if (this.Classifier.GetInfo().Count == 0)
            {
                message = string.Format(Catalog.GetString("Custom classifier has no classifiers."));
                LogWriter.AddEntry(LogType.Warning, message, true);
                return;
            }

            List<CustomClassificationInfo> customClassificationInfos = this.Classifier.GetInfo();

            for (int i = 0; i < customClassificationInfos.Count; i++)
            {
                // This looks up the model class whose Id equals the entry's ModelClassId. When
                // nothing matches, ParentModelName stays null and the entry gets a warning instead
                // of the debug line.
                customClassificationInfos[i].ParentModelName = this.ADBData.ModelStructure.ModelClasses.FirstOrDefault(m => m.Id == customClassificationInfos[i].ModelClassId)?.Name;

                if (string.IsNullOrEmpty(customClassificationInfos[i].ParentModelName))
                {
                    message = string.Format(Catalog.GetString("Custom classifier with parent model ID {0} has no reference to existing models."), customClassificationInfos[i].ModelClassId);
                    LogWriter.AddEntry(LogType.Warning, message, true);
                    continue;
                }

                message = string.Format(Catalog.GetString("Add custom classofier: {0}"), customClassificationInfos[i]);
                LogWriter.AddEntry(LogType.Debug, message, true);
            }
        }


        private void AddCustomClassfierToModelTree()
        {
            if(this.ADBData.HasCustomClassifier == false)
            {
                return;
            }

            // ModelTable keys are model class IDs, which is the value the classifier info's
            // ModelClassId is compared with.
            foreach (string key in this.ADBData.ModelTable.Keys)
            {
                ModelCryptorEntry model_cryptor_entry = this.ADBData.ModelTable[key];
                
                if (this.CustomerClassifierContains(key))
                {
                    // The sub-model uses CustomerId as both name and ID. Every referenced model
                    // gets its own child entry, but all of them share one ID. For example, if
                    // model classes A and B are both referenced, A and B each gain a child, while
                    // FlattenModelTable receives a single entry.
                    ModelCryptorEntry customModelCryptorEntry = new ModelCryptorEntry();
                    customModelCryptorEntry.Name = this.ADBData.CustomerId;
                    customModelCryptorEntry.Id = this.ADBData.CustomerId;
                    customModelCryptorEntry.ModelType = AnalysisResultType.Dll;
                    model_cryptor_entry.SubModels.Add(customModelCryptorEntry);
                    if (!this.ADBData.FlattenModelTable.ContainsKey(customModelCryptorEntry.Id))
                    {
                        this.ADBData.FlattenModelTable.Add(customModelCryptorEntry.Id, customModelCryptorEntry);
                    }
                }
            }
        }

        private bool CustomerClassifierContains(string model_class_id)
        {
            return this.Classifier.GetInfo().Any(i => i.ModelClassId == model_class_id);
        }

        private List<SubmodelAssignment> GetCustomAssignments(string model_class_id)
        {
            return this.Classifier.GetInfo().Where(i => i.ModelClassId == model_class_id).Select(i => i.Assignment).ToList();
        }
    }
}
