/*
 * Quantification model class that can present itself as an identification model class.
 * ConvertToIdentModelClass copies the shared base fields, then builds a single-type classification
 * holding one substance named after SubstanceName. It adds one sample per entry in
 * PlsnApplication.Classifiers. The resolver is initialised only after the classification and its
 * samples are in place.
 */
using System;
using Obrinex.AnalysisModule.PlsStructure;

namespace Obrinex.AnalysisModule.Quantification
{
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class QuantifierModelClass : AnalysisModelClass
    {
        #region Constructors
        public QuantifierModelClass()
        {

        }
        #endregion
        #region Serialization Properties

        [System.Runtime.Serialization.DataMember(Order=1)]
        public string SubstanceName { get; set; }

        [System.Runtime.Serialization.DataMember(Order=2)]
        public string LatinName { get; set; }

        [System.Runtime.Serialization.DataMember(Order=3)]
        public string PdfFileAdditionalTest { get; set; }
        #endregion
        #region Conversions
        public Identification.IdentModelClass ConvertToIdentModelClass()
        {
            Identification.IdentModelClass modelClass = new();
            modelClass.Id = this.Id;
            modelClass.Name = this.Name;
            modelClass.AccessDefinitionName = this.AccessDefinitionName;
            modelClass.DefaultSupplierName = this.DefaultSupplierName;
            modelClass.SubstanceType = this.SubstanceType;
            modelClass.HasValidationDocument = this.HasValidationDocument;
            modelClass.HasAdditionalTestDocument = this.HasAdditionalTestDocument;
            // DatabaseInfo is cloned, while PlsnApplication is assigned as is. A null DatabaseInfo
            // throws here.
            modelClass.DatabaseInfo = this.DatabaseInfo.Clone();
            modelClass.PlsnApplication = PlsnApplication;

            Identification.IdentClassification classification = new();
            // The classification and the substance both reuse this model's Id.
            classification.Id = this.Id;
            classification.Name = this.SubstanceName;
            classification.ClassificationType = Identification.ClassificationType.Single;
            Identification.IdentSubstance substance = new();
            substance.Id = this.Id;
            substance.PrimaryDefaultName = this.SubstanceName;
            substance.PrimaryLatinName = this.LatinName;
            substance.PdfLinkAdditionalTest = this.PdfFileAdditionalTest;
            substance.BAKMarking = Identification.BAKMarkingState.None;
            substance.CanInsert = false;
            substance.IsVisible = true;
            // Only Classifiers is walked, so NoResultClassifier gives no sample. Each sample takes
            // the classifier's Id, with its Name as Info. A null PlsnApplication throws here.
            foreach (var item in PlsnApplication.Classifiers)
            {
                IdentSample identSample = new()
                {
                    Id = item.Id,
                    Info = item.Name
                };
                substance.Samples.Add(identSample);
            }

            classification.Substances.Add(substance);
            modelClass.Classifications.Add(classification);
            modelClass.InitResolver();
            return modelClass;
        }
        #endregion
    }
}
