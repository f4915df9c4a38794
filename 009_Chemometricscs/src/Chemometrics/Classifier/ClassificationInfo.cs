/*
 * Holds the serializable report data for one classification: its ids, names, report number, three
 * sample sets and alternative names. The public constructor builds a fresh report stamped with the
 * current local time, while the internal constructor converts a legacy record by copying its
 * fields and rebuilding each sample set against a substance structure. Members are written in the
 * fixed DataMember order, and IExtensibleDataObject keeps elements this type does not know when
 * the object is read and written again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrinex.Chemometrics.Classifier
{
    [DataContract(Name = "ClassificationInfo", Namespace = "http://www.obrinex.example/validation")]
    public class ClassificationInfo : IExtensibleDataObject
    {
        /// <summary>
        /// Shared by every instance so that Randomize draws from one generator instead of seeding a
        /// new one on each call.
        /// </summary>
        [NonSerialized]
        static Random random = new Random();
        
        [DataMember(Order = 0, Name = "ClassificationId")]
        public String ClassificationId { get; set; }

        [DataMember(Order = 1, Name = "ClassificationName")]
        public String ClassificationNameInfo { get; set; }

        [DataMember(Order = 2, Name = "ModelName")]
        public String ModelNameInfo { get; set; }

        [DataMember(Order = 3, Name = "ModelId")]
        public String ModelId { get; set; }

        [DataMember(Order = 4, Name = "ReportTimestamp")]
        public DateTime ReportTimestamp { get; set; }

        [DataMember(Order = 5, Name = "ReportNumber")]
        public String ReportNumber { get; set; }

        [DataMember(Order = 6, Name = "CalibrationSamples")]
        public SampleInfos CalibrationSamples { get; set; }

        [DataMember(Order = 7, Name = "ValidationSamples")]
        public SampleInfos ValidationSamples { get; set; }

        [DataMember(Order = 8, Name = "CustomerSamples")]
        public SampleInfos CustomerSamples { get; set; }

        [DataMember(Order = 9, Name = "AlternativeNames")]
        public List<String> AlternativeNamesInfo { get; set; }

       

        /// <summary>
        /// Lets the legacy conversion constructor chain to a constructor that sets no defaults,
        /// because it assigns every member itself.
        /// </summary>
        private ClassificationInfo()
        {
        }

        public ClassificationInfo(
            String classification_id,
            String classification_name,
            String model_id,
            String model_name)
        {
            ClassificationId = classification_id;
            ClassificationNameInfo = classification_name;
            ModelNameInfo = model_name;
            ModelId = model_id;
            // Local time, so the date in ReportNumber is the local calendar date.
            this.ReportTimestamp = DateTime.Now;
            // For example, id "X" gives "X-" followed by the date as four-digit year, month and
            // day joined by hyphens.
            this.ReportNumber = classification_id + "-" + this.ReportTimestamp.ToString("yyyy-MM-dd");
            // Starts with empty collections so TotalEvaluationCount and callers can use them right
            // away.
            CalibrationSamples = new SampleInfos();
            ValidationSamples = new SampleInfos();
            CustomerSamples = new SampleInfos();
            AlternativeNamesInfo = new List<string>();
        }

        /// <summary>
        /// Only the display name changes; ids, samples and the report number stay as they were.
        /// </summary>
        public void Randomize()
        {
            ClassificationNameInfo = "Random Name " + random.Next().ToString();
        }

        public Int32 TotalEvaluationCount
        {
            get
            {
                // All three sample sets must be non-null here, or a NullReferenceException is
                // thrown.
                return CalibrationSamples.TotalEvaluationCount + ValidationSamples.TotalEvaluationCount + CustomerSamples.TotalEvaluationCount;
            }
        }

        #region IExtensibleDataObject implementation

        /// <summary>
        /// Holds the unknown XML elements that the serializer hands over on read, so it can write
        /// them back on the next write.
        /// </summary>
        [NonSerialized]
        private ExtensionDataObject extension_data;

        public virtual ExtensionDataObject ExtensionData
        {
            get
            {
                return extension_data;
            }
            set
            {
                extension_data = value;
            }
        }

        #endregion

        internal ClassificationInfo(Obrinex.Chemometrics.Classifier.Legacy.ClassificationInfo ci, Obrinex.Chemometrics.CID.SubstanceStructure.Structure substance_structure)
            : this()
        {
            ClassificationId = ci.MainId;
            ClassificationNameInfo = ci.Name;
            ModelNameInfo = ci.ClassName;
            ModelId = ci.ClassId;
            
            ReportTimestamp = ci.ReportTimestamp;
            ReportNumber = ci.ReportNumber;

            // Each legacy sample set is converted with the same substance structure, so the three
            // sets resolve substances the same way.
            CalibrationSamples = new SampleInfos(ci.CalibrationSamples, substance_structure);
            ValidationSamples = new SampleInfos(ci.ValidationSamples, substance_structure);
            CustomerSamples = new SampleInfos(ci.CustomerSamples, substance_structure);

            // Builds a new list from the legacy names, so later edits to either list do not affect
            // the other.
            AlternativeNamesInfo = new List<string>(ci.AlternativeNames);
        }

        

    }
}
