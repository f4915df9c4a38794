/*
 * Turns a Redmine issue into a sample record and can write it to a file. The constructor checks
 * the issue's project and tracker, maps its status, then fills the fields through one of two
 * layouts chosen by the inherited IsPrimarySubstanceStructure flag. One layout is for primary
 * samples and one is for international samples. After that it runs CleanAllStrings on the result
 * and leaves Parent empty until SetParent links a Substance. Write serializes the data-contract
 * members to a file, and IsCertified and IgnoreChecks are computed from the stored values on each
 * read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;

using Obrinex.Unix;
using Redmine.Net.Api.Types;
using Obrinex.Common;
using Obrinex.Common.I18n;

namespace Obrinex.Chemometrics.CID.SubstanceStructure
{
    [Serializable]
    [DataContract(Name = "Sample", Namespace = "http://schemas.example/cid/substance-structure")]
    public class Sample : Issue
    {
        [DataMember] public string Id { get; private set; }
        [DataMember] public string BatchNumber { get; private set; }
        [DataMember] public string Supplier { get; private set; }
        [DataMember] public string Source { get; private set; }
        [DataMember] public string TestReport { get; private set; }
        [DataMember] public string AnalysisCertificate { get; private set; }
        [DataMember] public string TestLaboratory { get; private set; }
        [DataMember] public DateTime ExpirationDate { get; private set; }
        [DataMember] public string ReasonForInclusion { get; private set; }
        [DataMember] public string PZN { get; private set; }
        [DataMember] public DateTime OrderDate { get; private set; }
        [DataMember] public string Quantity { get; private set; }
        [DataMember] public string AcquisitionLocation { get; private set; }
        [DataMember] public string StorageLocation { get; private set; }
        [DataMember] public string RemoveComment { get; private set; }
        [DataMember] public DateTime TestLaboratoryDate { get; private set; }
        [DataMember] public string SupplierSpectraId { get; private set; }
        [DataMember] public AcquisitionType AcquisitionType { get; private set; }
        [DataMember] public bool TestReportRequired { get; private set; }
        [DataMember] public bool TestReportNegative { get; private set; }
        [DataMember] public bool AnalysisSampleOfSupplier { get; private set; }
        [DataMember] public string Producer { get; private set; }
        [DataMember] public string LandOfProduction { get; private set; }
        [DataMember] public SampleStatusType Status { get; private set; }
        /// <summary>
        /// Parent has no DataMember, so Write does not store it and it is null after
        /// deserialization.
        /// </summary>
        public Substance Parent { get; private set; }


        public Sample (Redmine.Net.Api.Types.Issue issue)
            : base (issue)
        {
            // The project id must be a defined ProjectType value, otherwise construction stops
            // with a TypeLoadException naming the issue id.
            if (!Enum.IsDefined (typeof (ProjectType), issue.Project.Id))
            {
                throw new TypeLoadException (
                    string.Format (Catalog.GetString ("Invalid Project type in Issue {0}."), issue.Id)
                );
            }

            // Each variant accepts exactly one tracker id, and any other tracker is rejected the
            // same way as a bad project.
            if (IsPrimarySubstanceStructure)
            {
                // Sample
                if (issue.Tracker.Id != 7)
                {
                    throw new TypeLoadException (
                        string.Format (Catalog.GetString ("Invalid Tracker type in Issue {0}."), issue.Id)
                    );
                }
            }
            else
            {
                // SampleInternational
                if (issue.Tracker.Id != 19)
                {
                    throw new TypeLoadException (
                        string.Format (Catalog.GetString ("Invalid Tracker type in Issue {0}."), issue.Id)
                    );
                }
            }

            // The primary path parses the numeric status id as a string, so Enum.Parse accepts it
            // even when it is not a named SampleStatusType value. The international path casts the
            // id to the international enum and parses its name into SampleStatusType, so it maps
            // by name and throws if that name is missing there.
            if (IsPrimarySubstanceStructure)
            {
                // Sample
                Status = (SampleStatusType)Enum.Parse (typeof (SampleStatusType), issue.Status.Id.ToString ());
            }
            else
            {
                // SampleInternational
                Status = (SampleStatusType)Enum.Parse (typeof (SampleStatusType), ((International.SampleStatusType)issue.Status.Id).ToString ());
            }

            // This dispatch must use the same flag as the tracker check above, so that each issue
            // is read with the custom-field layout its tracker implies.
            if (IsPrimarySubstanceStructure)
            {
                InitPrimarySampleIssue (issue);
            }
            else
            {
                InitInternationalSampleIssue (issue);
            }


            // This runs after either init method, so it also sees the "SI" suffix and the empty
            // strings set by the international path.
            CleanAllStrings ();

            Parent = null;
        }


        private void InitPrimarySampleIssue (Redmine.Net.Api.Types.Issue issue)
        {
            // dt only receives the TryParse output and is reused for all three dates.
            DateTime dt = DateTime.MinValue;
            // A missing or unparseable value gives DateTime.MinValue, which serves as the "no
            // date" marker. Parsing uses the invariant culture so the result does not depend on
            // the machine's locale.
            ExpirationDate = DateTime.TryParse (
                RedmineApi.GetValue (issue, CustomFieldType.ExpirationDate),
                CultureInfo.InvariantCulture, out dt) ? dt : DateTime.MinValue;

            OrderDate = DateTime.TryParse (
                RedmineApi.GetValue (issue, CustomFieldType.OrderDate),
                CultureInfo.InvariantCulture, out dt) ? dt : DateTime.MinValue;

            TestLaboratoryDate = DateTime.TryParse (
                RedmineApi.GetValue (issue, CustomFieldType.TestLaboratoryDate),
                CultureInfo.InvariantCulture, out dt) ? dt : DateTime.MinValue;


            Id = RedmineApi.GetValue (issue, CustomFieldType.SampleId);
            BatchNumber = RedmineApi.GetValue (issue, CustomFieldType.BatchId);
            Supplier = RedmineApi.GetValue (issue, CustomFieldType.Supplier);
            Source = RedmineApi.GetValue (issue, CustomFieldType.Source);
            TestLaboratory = RedmineApi.GetValue (issue, CustomFieldType.TestLaboratory);
            ReasonForInclusion = RedmineApi.GetValue (issue, CustomFieldType.ReasonForInclusion);
            PZN = RedmineApi.GetValue (issue, CustomFieldType.PZN);
            Quantity = RedmineApi.GetValue (issue, CustomFieldType.Quantity);
            AcquisitionLocation = RedmineApi.GetValue (issue, CustomFieldType.AcquisitionLocation);
            StorageLocation = RedmineApi.GetValue (issue, CustomFieldType.StorageLocation);
            RemoveComment = RedmineApi.GetValue (issue, CustomFieldType.RemoveComment);
            TestReport = RedmineApi.GetValue (issue, CustomFieldType.TestReport);
            AnalysisCertificate = RedmineApi.GetValue (issue, CustomFieldType.AnalysisCertificate);
            SupplierSpectraId = RedmineApi.GetValue (issue, CustomFieldType.SupplierSpectraId);
            Producer = RedmineApi.GetValue (issue, CustomFieldType.Producer);
            LandOfProduction = RedmineApi.GetValue (issue, CustomFieldType.LandOfProduction);


            // If StringEnum.Parse returns null, the acquisition type is treated as unknown or
            // unset, and construction fails with an ArgumentException instead of keeping a default
            // value.
            object acq_tag = StringEnum.Parse (typeof (AcquisitionType), RedmineApi.GetValue (issue, CustomFieldType.AcquisitionType));
            if (acq_tag is null)
            {
                throw new ArgumentException (Catalog.GetString ("Unknown or unset AcquisitionType in issue") + " " + issue.Id);
            }
            else
            {
                AcquisitionType = (AcquisitionType)acq_tag;
            }


            // Only the exact text "1" counts as true, so "0", an empty value or any other text
            // gives false.
            TestReportRequired = RedmineApi.GetValue (issue, CustomFieldType.TestReportRequired) == "1";
            TestReportNegative = RedmineApi.GetValue (issue, CustomFieldType.TestReportNegative) == "1";
            AnalysisSampleOfSupplier = RedmineApi.GetValue (issue, CustomFieldType.AnalysisSampleOfSupplier) == "1";

            // A non-empty Id of a sample insert gets the suffix, so "12345" becomes "12345SI". An
            // empty Id is left unchanged.
            if (!string.IsNullOrEmpty (Id) && (AcquisitionType == AcquisitionType.SampleInsert))
            {
                Id += "SI";
            }
        }


        private void InitInternationalSampleIssue (Redmine.Net.Api.Types.Issue issue)
        {
            DateTime dt = DateTime.MinValue;
            ExpirationDate = DateTime.TryParse (
                RedmineApi.GetValue (issue, International.CustomFieldType.ExpirationDate),
                CultureInfo.InvariantCulture, out dt) ? dt : DateTime.MinValue;

            OrderDate = DateTime.TryParse (
                RedmineApi.GetValue (issue, International.CustomFieldType.OrderDate),
                CultureInfo.InvariantCulture, out dt) ? dt : DateTime.MinValue;

            // The international layout has no test laboratory date, so it uses the same MinValue
            // marker as an unparsed date.
            TestLaboratoryDate = DateTime.MinValue;


            Id = RedmineApi.GetValue (issue, International.CustomFieldType.SampleId);
            BatchNumber = RedmineApi.GetValue (issue, International.CustomFieldType.BatchId);
            // The field that holds the supplier depends on the inherited OriginProject, so
            // OriginProject must already be set by the base constructor.
            Supplier = RedmineApi.GetValue (issue, International.GetSupplierField (OriginProject));
            // Fields the international layout does not carry are set to empty strings rather than
            // null.
            Source = string.Empty;
            TestLaboratory = string.Empty;
            ReasonForInclusion = RedmineApi.GetValue (issue, International.CustomFieldType.ReasonForInclusion);
            PZN = string.Empty;
            Quantity = string.Empty;
            AcquisitionLocation = string.Empty;
            StorageLocation = string.Empty;
            RemoveComment = string.Empty;
            TestReport = RedmineApi.GetValue (issue, International.CustomFieldType.TestReport);
            AnalysisCertificate = RedmineApi.GetValue (issue, International.CustomFieldType.AnalysisCertificate);
            SupplierSpectraId = string.Empty;
            Producer = string.Empty;
            LandOfProduction = string.Empty;



            object acq_tag = StringEnum.Parse (typeof (International.AcquisitionTypeInternational), RedmineApi.GetValue (issue, International.CustomFieldType.AcquisitionType));
            if (acq_tag is null)
            {
                throw new ArgumentException (Catalog.GetString ("Unknown or unset AcquisitionType in issue") + " " + issue.Id);
            }
            else
            {
                // This goes through int, so the mapping is by numeric value. For example, an
                // international tag with value 2 becomes the AcquisitionType whose value is 2,
                // whatever its name is. This differs from the name-based status mapping.
                AcquisitionType = (AcquisitionType)(int)acq_tag;
            }


            // The international layout has no field for "test report required", so it is always
            // false here.
            TestReportRequired = false;
            TestReportNegative = RedmineApi.GetValue (issue, International.CustomFieldType.TestReportNegative) == "1";
            // This value is derived, not read from a field: it is true when a certificate is
            // present and is not the literal placeholder "to be recorded".
            AnalysisSampleOfSupplier = !string.IsNullOrEmpty (AnalysisCertificate) && (AnalysisCertificate != "to be recorded");

            if (!string.IsNullOrEmpty (Id) && (AcquisitionType == AcquisitionType.SampleInsert))
            {
                Id += "SI";
            }
        }

        public override string ToString ()
        {
            // This includes the issue id, the subject and the sample Id, which may carry the "SI"
            // suffix.
            return string.Format ("[SampleIssue: IssueId={0}, Subject={1}, SampleId={2}]", IssueId, Subject, Id);
        }

        public override List<Message> GetAllMessages (MessageType string_type)
        {
            // Returns a new empty list for every MessageType.
            return [];
        }

        /// <summary>
        /// This is internal, so only code in this assembly can link the sample to its owning
        /// Substance after construction.
        /// </summary>
        internal void SetParent (Substance parent)
        {
            Parent = parent;
        }


        public static void Write (Sample sample, string file_path)
        {
            // The serializer is built for Sample, so it writes the DataMember properties under the
            // contract name and namespace declared on the class.
            var serializer = new DataContractSerializer (typeof (Sample));

            // FileMode.Create makes a new file or truncates an existing one at file_path.
            using (Stream stream = new FileStream (file_path, FileMode.Create))
            {
                using (StreamWriter stream_writer = new (stream))
                {
                    serializer.WriteObject (stream, sample);
                }
            }
        }

        public override int GetHashCode ()
        {
            // The hash is the Redmine issue id, so two samples from the same issue hash the same.
            return IssueId;
        }


        public bool IsCertified
        {
            // This is true only when a test report is present, is not marked negative, and is not
            // one of the two literal "not required" values. For example, TestReport "not required"
            // gives false.
            get => !string.IsNullOrEmpty (TestReport) && !TestReportNegative && TestReport != "nicht erforderlich" && TestReport != "not required";
        }

        public bool IgnoreChecks
        {
            // This is true for rejected or deleted samples, which callers can use to skip
            // validation.
            get => Status == SampleStatusType.Rejected || Status == SampleStatusType.Deleted;
        }
    }
}
