/*
 * Turns the model structure and substance structure into the tables of an identification database.
 * Run fills ModelTable with one PCA entry per model class that has calibration models, with its
 * submodels nested beneath it. It flattens that tree by ID into FlattenModelTable and builds an
 * IdentModelClass with classifications and substances for each such class in ModelClassTable.
 * Optionally, it appends a user-defined class for substances that no model measures. The steps
 * share data only through the IdentADBData tables and must run in this order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrinex.AnalysisModule.Access;
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Spectroscopy.Method;

namespace Obrinex.AnalysisModule.Identification
{
    public class IdentModelClassCreator
    {
        public static void Run(IdentADBData adb_data)
        {
            IdentModelClassCreator modelClassCreator = new IdentModelClassCreator(adb_data);

            modelClassCreator.CreateModelEntries();
            modelClassCreator.CreateFlattenModelTable();
            modelClassCreator.CreateidentModelClassEntries();

            // This step runs last because it compares against the names of every substance already
            // placed in ModelClassTable.
            if (adb_data.CreateNotMeasurableSubstances)
            {
                modelClassCreator.CreateNotMeasurableSubstances();
            }
        }

        private IdentADBData ADBData { get; set; }

        /// <summary>
        /// Set per model class before CreateClassificationEnties runs. Both nested builders filter
        /// substances against it, so they are only valid while one class is being built.
        /// </summary>
        private HashSet<string> CurrentVisibleSubstanceIds { get; set; }

        private Model CurrentPrimaryModel { get; set; }

        /// <summary>
        /// Set per classification just before CreateSubstanceEnties, which reads it instead of
        /// taking a parameter.
        /// </summary>
        private Classification CurrentClassification { get; set; }

        private IdentModelClassCreator(IdentADBData adb_data)
        {
            this.ADBData = adb_data;
        }

        private void CreateModelEntries()
        {
            foreach (ModelClass modelClass in this.ADBData.ModelStructure.ModelClasses)
            {
                // Model classes without calibration models get no entry here.
                // CreateidentModelClassEntries applies the same test, so both tables cover the
                // same classes.
                if (this.ADBData.ModelStructure.HasCalibrationModels(modelClass.Id) == false)
                {
                    continue;
                }

                // ModelTable is keyed by the model class ID, while the entry itself carries the
                // primary model's ID and name.
                ModelCryptorEntry primaryModelEntry = new ModelCryptorEntry();
                primaryModelEntry.Name = modelClass.PrimaryModel.Name;
                primaryModelEntry.Id = modelClass.PrimaryModel.Id;
                primaryModelEntry.ModelType = AnalysisResultType.Pca;

                foreach (SubmodelAssignment submodelAssignment in modelClass.SubmodelAssignments)
                {
                    Model submodel = this.ADBData.ModelStructure.GetModel(submodelAssignment.SubmodelId);

                    ModelCryptorEntry subModelEntry = new ModelCryptorEntry();
                    subModelEntry.Name = submodel.Name;
                    subModelEntry.Id = submodel.Id;
                    subModelEntry.ModelType = AnalysisResultType.Pca;
                    // AccessIds takes the primary model identity IDs listed in this submodel
                    // assignment.
                    subModelEntry.AccessIds = submodelAssignment.PrimaryModelIdentityIds;

                    primaryModelEntry.SubModels.Add(subModelEntry);
                }

                this.ADBData.ModelTable.Add(modelClass.Id, primaryModelEntry);
            }
        }

        /// <summary>
        /// The first call has no argument and starts from the ModelTable roots. Each recursive call
        /// passes an entry's SubModels, so the whole tree is walked depth first.
        /// </summary>
        private void CreateFlattenModelTable(List<ModelCryptorEntry> models = null)
        {
            if (models == null)
            {
                models = new List<ModelCryptorEntry>(this.ADBData.ModelTable.Values);
            }

            foreach (ModelCryptorEntry modelCryptorEntry in models)
            {
                // Entries of type None are not registered, but their children still are. An ID
                // that is already present keeps its first entry, so a submodel shared by two
                // primary models is stored once.
                if (   modelCryptorEntry.ModelType != AnalysisResultType.None
                    && this.ADBData.FlattenModelTable.ContainsKey(modelCryptorEntry.Id) == false)
                {
                    this.ADBData.FlattenModelTable.Add(modelCryptorEntry.Id, modelCryptorEntry);
                }

                this.CreateFlattenModelTable(modelCryptorEntry.SubModels);
            }
        }

        private void CreateidentModelClassEntries()
        {
            foreach (ModelClass modelClass in this.ADBData.ModelStructure.ModelClasses)
            {
                if (this.ADBData.ModelStructure.HasCalibrationModels(modelClass.Id) == false)
                {
                    continue;
                }

                // AccessDefinitionName falls back to the display name when OriginalName is null or
                // empty.
                string accessDefinitionName = modelClass.OriginalName;
                if (string.IsNullOrEmpty(accessDefinitionName))
                {
                    accessDefinitionName = modelClass.Name;
                }

                IdentModelClass identModelClass = new IdentModelClass();

                identModelClass.Id = modelClass.Id;
                identModelClass.SubstanceType = modelClass.SubstanceType;
                identModelClass.HasValidationDocument = modelClass.ValidationDocument;
                identModelClass.DefaultSupplierName = modelClass.DefaultSupplierName;
                identModelClass.Name = modelClass.Name;
                identModelClass.AccessDefinitionName = accessDefinitionName;
                // Each class built here is tied to the Master access database. Only the
                // not-measurable class further below uses the user-defined one.
                identModelClass.DatabaseInfo = new Obrinex.AnalysisModule.Authentication.AccessDatabaseInfo("Master", Authentication.AccessDatabaseType.Master, AnalysisType.Identification);

                this.CurrentPrimaryModel = modelClass.PrimaryModel;
                this.CurrentVisibleSubstanceIds = modelClass.VisibleSubstanceIds;

                identModelClass.Classifications = this.CreateClassificationEnties();

                // ModelClassTable is keyed by the class Name, unlike ModelTable, which uses the
                // model class ID.
                this.ADBData.ModelClassTable.Add(identModelClass.Name, identModelClass);
            }
        }

        private List<IdentClassification> CreateClassificationEnties()
        {
            List<IdentClassification> className = new List<IdentClassification>();

            foreach (Classification classification in this.CurrentPrimaryModel.Classifications)
            {
                // Only substances in the current class's visible set are counted. For example,
                // with three substances of which two are visible, the count is 2 and the type is
                // Multiple. One visible substance gives Single, and none drops the classification
                // entirely.
                int count = classification.Substances.Where(s => this.CurrentVisibleSubstanceIds.Contains(s.Id)).Count();

                if (count == 0)
                {
                    continue;
                }

                ClassificationType classificationType = count == 1 ? ClassificationType.Single : ClassificationType.Multiple;

                IdentClassification identClassification = new IdentClassification();

                identClassification.Id = classification.Id;
                identClassification.Name = classification.Name;
                identClassification.ClassificationType = classificationType;

                this.CurrentClassification = classification;

                // CurrentClassification must be set before this call, because
                // CreateSubstanceEnties reads it.
                identClassification.Substances = this.CreateSubstanceEnties();

                className.Add(identClassification);
            }

            return className;
        }

        private List<IdentSubstance> CreateSubstanceEnties()
        {
            List<IdentSubstance> identSubstances = new List<IdentSubstance>();

            foreach (Substance substance in this.CurrentClassification.Substances)
            {
                if (this.CurrentVisibleSubstanceIds.Contains(substance.Id) == false)
                {
                    continue;
                }

                string substanceId = substance.Id;

                IdentSubstance identSubstance = new IdentSubstance();
                identSubstance.Id = substance.Id;
                identSubstance.IsVisible = true;
                identSubstance.CanInsert = substance.CanSampleInsert;
                // The names, additional info and marking text are looked up in the substance
                // structure by substance ID, not taken from the model structure.
                identSubstance.PrimaryDefaultName = this.ADBData.SubstanceStructure.GetPrimaryName(substanceId);
                identSubstance.PrimaryLatinName = this.ADBData.SubstanceStructure.GetPrimaryLatinName(substanceId);
                identSubstance.OtherDefaultNames = this.ADBData.SubstanceStructure.GetAlternativeNames(substanceId);
                identSubstance.OtherLatinNames = this.ADBData.SubstanceStructure.GetAlternativeLatinNames(substanceId);
                identSubstance.AdditionalSubstanceInfo = this.ADBData.SubstanceStructure.GetAdditionalInfo(substanceId);
                identSubstance.BAKMarking = this.ConvertBakMaring(this.ADBData.SubstanceStructure.GetBAKMarking(substanceId));

                identSubstance.Samples = new List<IdentSample>();

                // Samples are gathered across all identities of the substance. A sample is kept
                // when its usage flags include Calibration, even if other flags are also set.
                foreach (Sample sample in substance.Identities.SelectMany(i => i.Samples))
                {
                    if (sample.SampleUsage.HasFlag(SampleUsageType.Calibration))
                    {
                        IdentSample identSample = new IdentSample();
                        identSample.Id = sample.Id;
                        identSubstance.Samples.Add(identSample);
                    }
                }

                identSubstances.Add(identSubstance);
            }

            return identSubstances;
        }

        private void CreateNotMeasurableSubstances()
        {
            // The user-defined class uses the fixed ID NO_ID and a name that depends on the
            // substance structure's locale.
            IdentModelClass identModelClass = new IdentModelClass();

            identModelClass.Id = "NO_ID";
            identModelClass.SubstanceType = SubstanceType.NotMeasurable;
            identModelClass.HasValidationDocument = false;
            identModelClass.DefaultSupplierName = string.Empty;
            identModelClass.Name = IdentModelClass.GetUserDefinedModelClassName(this.ADBData.SubstanceStructure.Locale);
            identModelClass.AccessDefinitionName = string.Empty;
            identModelClass.DatabaseInfo = new Obrinex.AnalysisModule.Authentication.AccessDatabaseInfo(
                "userdefined",
                Authentication.AccessDatabaseType.UserDefined, AnalysisType.Identification);

            // Collects every primary, Latin and alternative name of the substances already in
            // model classes. Null name lists count as empty.
            HashSet<string> measurableSubstanceNames = new HashSet<string>();

            foreach (IdentSubstance modelSubstance in this.ADBData.ModelClassTable.Values.OfType<IdentModelClass>().SelectMany(m => m.Classifications).SelectMany(c => c.Substances))
            {
                measurableSubstanceNames.Add(modelSubstance.PrimaryDefaultName);
                measurableSubstanceNames.Add(modelSubstance.PrimaryLatinName);
                measurableSubstanceNames.UnionWith(modelSubstance.OtherDefaultNames ?? Enumerable.Empty<string>());
                measurableSubstanceNames.UnionWith(modelSubstance.OtherLatinNames ?? Enumerable.Empty<string>());
            }

            // Only substances flagged IsModelClassExtension are candidates. A candidate counts as
            // measurable when its primary name, or any of its alternative or Latin names, exactly
            // matches a collected name.
            foreach (Obrinex.Chemometrics.CID.SubstanceStructure.Substance substance in this.ADBData.SubstanceStructure.Substances.Where(s => s.IsModelClassExtension))
            {
                bool isMeasurable = false;

                if (measurableSubstanceNames.Contains(substance.GetPrimaryName()))
                {
                    isMeasurable = true;
                }

                foreach (string name in substance.AlternativeNames)
                {
                    if (measurableSubstanceNames.Contains(name))
                    {
                        isMeasurable = true;
                    }
                }
                foreach (string name in substance.LatinNames)
                {
                    if (measurableSubstanceNames.Contains(name))
                    {
                        isMeasurable = true;
                    }
                }

                // Each unmatched substance gets its own NotMeasurable classification, with the
                // substance's ID and primary name. It holds a single substance that has no samples
                // and no marking.
                if (isMeasurable == false)
                {
                    IdentClassification classification = new IdentClassification();
                    classification.Id = substance.Id;
                    classification.Name = substance.GetPrimaryName();
                    classification.ClassificationType = ClassificationType.NotMeasurable;
                    identModelClass.Classifications.Add(classification);

                    IdentSubstance identSubstance = new IdentSubstance();
                    identSubstance.Id = substance.Id;
                    identSubstance.PrimaryDefaultName = substance.GetPrimaryName();
                    identSubstance.PrimaryLatinName = substance.GetPrimaryLatinName();
                    identSubstance.OtherDefaultNames = substance.AlternativeNames;
                    identSubstance.OtherLatinNames = substance.LatinNames;
                    identSubstance.BAKMarking = BAKMarkingState.None;
                    identSubstance.CanInsert = false;
                    identSubstance.IsVisible = true;
                    identSubstance.Samples = new List<IdentSample>();
                    identSubstance.AdditionalSubstanceInfo = string.Empty;
                    identSubstance.PdfLinkAdditionalTest = string.Empty;
                    classification.Substances.Add(identSubstance);
                }
            }

            // The class is added only when at least one substance was left over, so an empty
            // user-defined class is never stored.
            if (identModelClass.Classifications.Count > 0)
            {
                this.ADBData.ModelClassTable.Add(identModelClass.Name, identModelClass);
            }
        }

        /// <summary>
        /// Maps the marking text to flags by substring tests on its lower-cased form. Null, empty
        /// text, or text containing keine gives None. Text containing rot gives Red alone and stops
        /// there. Otherwise blau, gelb and orange are combined: "Blau/Gelb" becomes Blue | Yellow,
        /// and text with none of these gives None.
        /// </summary>
        private BAKMarkingState ConvertBakMaring(string data)
        {
            data = (data ?? string.Empty).ToLower();

            if (string.IsNullOrEmpty(data))
            {
                return BAKMarkingState.None;
            }

            if (data.Contains("keine"))
            {
                return BAKMarkingState.None;
            }

            if (data.Contains("rot"))
            {
                return BAKMarkingState.Red;
            }

            BAKMarkingState retVal = BAKMarkingState.None;

            if (data.Contains("blau"))
            {
                retVal |= BAKMarkingState.Blue;
            }

            if (data.Contains("gelb"))
            {
                retVal |= BAKMarkingState.Yellow;
            }

            if (data.Contains("orange"))
            {
                retVal |= BAKMarkingState.Orange;
            }

            return retVal;
        }
    }
}
