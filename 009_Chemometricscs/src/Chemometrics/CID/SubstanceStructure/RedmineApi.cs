/*
 * Reads and updates Redmine issues and checks sample and substance issues against consistency
 * rules. Static helpers read a custom field by its numeric id and return it as one string, a
 * filtered list, or text split at line breaks or commas; the enum-typed overloads only cast the
 * enum to that id. UpdateIssueProperty loads one issue, writes a single custom field or a property
 * chosen by name, and posts the whole issue back. The CheckIssue overloads and their helpers
 * report broken rules as error entries in the log instead of throwing. Sample checks also record
 * each sample's acquisition type in a static map keyed by substance class, and
 * CheckSampleIssuesFinal reads that map afterwards, so all samples must be checked before the
 * final pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Obrinex.Common.LogWriter;
using Obrinex.Unix;

using Redmine.Net.Api;
using Redmine.Net.Api.Types;
using RedmineIssue = Redmine.Net.Api.Types.Issue;

namespace Obrinex.Chemometrics.CID.SubstanceStructure
{
    /// <summary>
    /// Extends RedmineManager, so the inherited GetObject, GetObjects and UpdateObject calls go to
    /// the host and API key given to the constructor.
    /// </summary>
    public class RedmineApi : RedmineManager
    {
        /// <summary>
        /// Maximum limit (rows) per page
        /// </summary>
        private const int LIMIT = 100;


        /// <summary>
        /// Activated if any error occured. No further act will be finished if set to 'true'.
        /// </summary>
        private bool abort = false;
        

        public Structure SubstanceStructure { get; private set; }
        private readonly object mutex = new object();
        private readonly StringBuilder abort_message_builder = new StringBuilder();
        /// <summary>
        /// Shared by all instances and filled by CheckIssue(Sample) under a lock: substance class
        /// name maps to each sample and its normalised acquisition type. Entries are only added,
        /// never cleared, so data from earlier check runs stays in place for later final passes.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<Sample, AcquisitionType>> substance_class_acquisition_types = new Dictionary<string, Dictionary<Sample, AcquisitionType>>();


        public RedmineApi(string host, string api_key) : base(host, api_key)
        {
        }



        /// <summary>
        /// Defines the Redmine project and tracker of the sample and substance structure, respectively.
        /// </summary>
        private struct SubstanceStructureInfo
        {
            public SubstanceStructureInfo(int project_id, int tracker_id)
            {
                ProjectId = project_id;
                TrackerId = tracker_id;
            }


            public int ProjectId { get; private set; }
            public int TrackerId { get; private set; }
        }



        /// <summary>
        /// Determines if a project type is used for primary substance structure.
        /// </summary>
        /// <param name="project_type">project type</param>
        /// <returns>true if project type is primary, false otherwise</returns>
        public static bool IsPrimarySubstanceStructure(ProjectType project_type)
        {
            bool is_primary;

            // Primary and TestEnvironment count as primary; Brazil and Usa do not. AdditionalTests
            // and any other value throw ArgumentException. For example, GetProjectType(pt_BR)
            // gives Brazil, and this method then returns false.
            switch (project_type)
            {
                case ProjectType.Primary:
                case ProjectType.TestEnvironment:
                {
                    is_primary = true;
                    break;
                }
                case ProjectType.Brazil:
                case ProjectType.Usa:
                {
                    is_primary = false;
                    break;
                }
                case ProjectType.AdditionalTests:
                {
                    throw new ArgumentException(string.Format(Catalog.GetString("Invalid project type '{0}'"), project_type));
                }
                default:
                {
                    throw new ArgumentException(string.Format(Catalog.GetString("Unknown project type '{0}'"), project_type));
                }
            }

            return is_primary;
        }


        public static ProjectType GetProjectType(Common.I18n.CatalogLocale.LocaleType locale)
        {
            ProjectType project_type;

            // Only pt_BR, de_DE and en_US are mapped; any other locale throws rather than falling
            // back to a default project type.
            switch (locale)
            {
                case Common.I18n.CatalogLocale.LocaleType.pt_BR:
                {
                    project_type = ProjectType.Brazil;
                    break;
                }
                case Common.I18n.CatalogLocale.LocaleType.de_DE:
                {
                    project_type = ProjectType.Primary;
                    break;
                }
                case Common.I18n.CatalogLocale.LocaleType.en_US:
                {
                    project_type = ProjectType.Usa;
                    break;
                }
                default:
                {
                    throw new Exception(string.Format(Catalog.GetString("Cannot find project type of LocalType {0}."), locale));
                }
            }

            return project_type;
        }


        private static string GetValue(RedmineIssue issue, int custom_field_id)
        {
            // Single throws InvalidOperationException when the issue has no field with this id, or
            // more than one. A field with a null or empty value list, or a first value whose Info
            // is null, gives an empty string, so callers get "" rather than null.
            return issue.CustomFields.Single(f => f.Id == custom_field_id).Values?.FirstOrDefault()?.Info ?? string.Empty;
        }


        public static string GetValue(RedmineIssue issue, CustomFieldType custom_field_type)
        {
            return GetValue(issue, (int)custom_field_type);
        }


        internal static string GetValue(RedmineIssue issue, International.CustomFieldType custom_field_type)
        {
            return GetValue(issue, (int)custom_field_type);
        }


        public static List<string> GetValueList(RedmineIssue issue, CustomFieldType custom_field_type)
        {
            // Unlike GetValue, this keeps every value of the field and drops those that are empty
            // or whitespace-only after trimming. The values it returns are the untrimmed Info
            // strings.
            return issue.CustomFields.Single(f => f.Id == (int)custom_field_type).Values.Where(v => !string.IsNullOrEmpty(v.Info.Trim())).Select(v => v.Info).ToList();
        }


        private static List<string> GetMultipleLineValue(RedmineIssue issue, int custom_field_id)
        {
            // Splits on CR and LF separately and removes empty pieces, so "a\r\nb" gives ["a",
            // "b"]. An empty field gives an empty list.
            return GetValue(issue, custom_field_id).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }


        internal static List<string> GetMultipleLineValue(RedmineIssue issue, International.CustomFieldType custom_field_type)
        {
            return GetMultipleLineValue(issue, (int)custom_field_type);
        }


        public static List<string> GetMultipleLineValue(RedmineIssue issue, CustomFieldType custom_field_type)
        {
            return GetMultipleLineValue(issue, (int)custom_field_type);
        }


        private static List<string> GetCsvLineValue(RedmineIssue issue, int custom_field_id)
        {
            // Splits on commas only and does not trim, so "a,,b" gives ["a", "b"] but "a, b" gives
            // ["a", " b"].
            return GetValue(issue, custom_field_id).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }


        internal static List<string> GetCsvLineValue(RedmineIssue issue, International.CustomFieldType custom_field_type)
        {
            return GetCsvLineValue(issue, (int)custom_field_type);
        }


        public static List<string> GetCsvLineValue(RedmineIssue issue, CustomFieldType custom_field_type)
        {
            return GetCsvLineValue(issue, (int)custom_field_type);
        }


        private RedmineIssue GetIssue(int issue_id)
        {
            // Fetches one issue by id with no extra query parameters.
            return GetObject<RedmineIssue>(issue_id.ToString(), null);
        }


        private List<RedmineIssue> GetIssues(NameValueCollection parameters)
        {
            // A null result from GetObjects is replaced by an empty list, so callers can enumerate
            // the result without a null check.
            return GetObjects<RedmineIssue>(parameters) ?? new List<RedmineIssue>();
        }


        /// <summary>
        /// Update an Issue's details.
        /// </summary>
        public void UpdateIssueProperty(int issue_id, ProjectType project_type, string name, string value)
        {
            // The issue is loaded first so that the later UpdateObject call sends every existing
            // field back together with the one changed value.
            RedmineIssue issue = GetIssue(issue_id);

            // map projectType to project_id
            if (issue.Project.Id != (int)project_type)
            {
                // The numeric value of the ProjectType enum is compared with the Redmine project
                // id, so the enum values must equal those ids.
                throw new ArgumentException(Catalog.GetString("Issue does not match given Project ID."));
            }
            
            
            
            // Names that parse as a CustomFieldType are written as custom fields; every other name
            // is handled as a property of the issue class. Enum.TryParse also accepts numeric
            // text, so a name such as "12" is taken as custom field id 12.
            if (Enum.TryParse(name, out CustomFieldType field_type))
            {
                // update custom field
                try
                {
                    // Single throws InvalidOperationException when the issue's tracker has no such
                    // field; the catch below turns that into an ArgumentException that names the
                    // tracker.
                    IList<CustomFieldValue> cf = issue.CustomFields.Single(c => c.Id == (int)field_type).Values;

                    // A field with no value yet gets a new one-element value list; otherwise only
                    // the first value is overwritten and any further values stay unchanged.
                    if (cf == null || cf.Count < 1)
                    {
                        IList<CustomFieldValue> vals = new List<CustomFieldValue>();
                        CustomFieldValue val = new CustomFieldValue { Info = value };
                        vals.Add(val);
                        issue.CustomFields.Single(c => c.Id == (int)field_type).Values = vals;
                    }
                    else
                    {
                        cf[0].Info = value;
                    }
                }
                catch (InvalidOperationException ex)
                {
                    throw new ArgumentException(string.Format(Catalog.GetString("Issues of type \"{0}\" do not contain field {1}."), issue.Tracker.Name, name), ex);
                }
            }
            else
            {
                // update non custom fields
                Type issue_type = issue.GetType();

                PropertyInfo p;
                try
                {
                    // Property names are matched exactly, including case. No match, or more than
                    // one, throws InvalidOperationException, which the catch turns into a message
                    // listing the valid names.
                    p = issue_type.GetProperties().Single(p => p.Name == name);
                }
                catch (InvalidOperationException ex)
                {
                    // The hint lists only string-typed issue properties plus every CustomFieldType
                    // name, because value is always a string.
                    string message = string.Format(Catalog.GetString("Unknown property name: {0}. Valid names are: "), name);
                    foreach (PropertyInfo info in issue_type.GetProperties())
                    {
                        if (info.PropertyType == typeof(string))
                        {
                            message = string.Concat(message, " ", info.Name);
                        }
                    }
                    foreach (string x in Enum.GetNames(typeof(CustomFieldType)))
                    {
                        message = string.Concat(message, " ", x);
                    }
                    throw new ArgumentException(message, ex);
                }


                // Status cannot be set as a plain string. The value must be the name of a status
                // enum member, and the enum is chosen by tracker id: 7 uses SampleStatusType, 19
                // International.SampleStatusType, 8 SubstanceStatusType and 18
                // International.SubstanceStatusType. That member's numeric value becomes the
                // Redmine status id.
                if (name == "Status")
                {
                    // Enum.Parse throws ArgumentException when value names no member of the chosen
                    // enum, so an unknown status never reaches the server.
                    if (issue.Tracker.Id == 7)
                    {
                        issue.Status = IdentifiableName.Create<IssueStatus>((int)Enum.Parse(typeof(SampleStatusType), value));
                    }
                    else if (issue.Tracker.Id == 19)
                    {
                        issue.Status = IdentifiableName.Create<IssueStatus>((int)Enum.Parse(typeof(International.SampleStatusType), value));
                    }
                    else if (issue.Tracker.Id == 8)
                    {
                        issue.Status = IdentifiableName.Create<IssueStatus>((int)Enum.Parse(typeof(SubstanceStatusType), value));
                    }
                    else if (issue.Tracker.Id == 18)
                    {
                        issue.Status = IdentifiableName.Create<IssueStatus>((int)Enum.Parse(typeof(International.SubstanceStatusType), value));
                    }
                    else
                    {
                        throw new ArgumentException(Catalog.GetString("Unknown tracker ID."));
                    }
                }
                else
                {
                    // SetValue with a string value throws ArgumentException when the property is
                    // not of type string.
                    p.SetValue(issue, value);
                }
            }

            // commit
            {
                int id = issue.Id;
                // The entire issue object is posted back under its own id, so this is the only
                // step that reaches the server. Any exception thrown above happens before it, and
                // nothing is then written.
                UpdateObject(id.ToString(), issue);
            }
        }


        private static void CheckIssue(Sample sample)
        {
            // Samples marked IgnoreChecks skip every rule below, including the recording of their
            // acquisition type for CheckSampleIssuesFinal.
            if (sample.IgnoreChecks)
            {
                return;
            }


            // allow placeholder text
            if (sample.TestReport != "entfällt" &&
                sample.TestReport != "nicht erforderlich" &&
                sample.TestReport != "beim Lieferant" &&
                sample.TestReport != "kein Zertifikat beschaffbar" &&
                sample.TestReport != "zu erfassen" &&
                sample.TestReport != "not required" &&
                sample.TestReport != "not applicable" &&
                sample.TestReport != "not available" &&
                sample.TestReport != "at supplier" &&
                !string.IsNullOrEmpty(sample.TestReport) &&
                !Regex.IsMatch(sample.TestReport, @"^[0-9A-Z -]+$"))
            {
                // A TestReport is accepted when it is empty, is one of the listed placeholder
                // texts, or consists only of uppercase letters, digits, spaces and hyphens. For
                // example, "ABC-123" passes and "abc-123" is logged.
                string message = string.Format(Catalog.GetString("Sample Issue has invalid value in field TestReport: {0}"), sample);
                LogWriter.AddEntry(LogType.Error, message, true);
            }
   
            // Samples in Removed, Rejected or Deleted status may keep the "to be recorded"
            // placeholder in Supplier; every other status may not.
            if (sample.Status != SampleStatusType.Removed && sample.Status != SampleStatusType.Rejected && sample.Status != SampleStatusType.Deleted)
            {
                if (sample.Supplier == "zu erfassen" || sample.Supplier == "to be recorded")
                {
                    string message = string.Format(Catalog.GetString("Sample Issue has invalid value in field Supplier: {0}"), sample);
                    LogWriter.AddEntry(LogType.Error, message, true);
                }
            }


            // Same rule as the Supplier check above, applied to the batch number.
            if (sample.Status != SampleStatusType.Removed && sample.Status != SampleStatusType.Rejected && sample.Status != SampleStatusType.Deleted)
            {
                if (sample.BatchNumber == "zu erfassen" || sample.BatchNumber == "to be recorded")
                {
                    string message = string.Format(Catalog.GetString("Sample Issue has invalid value in field Batch ID: {0}"), sample);
                    LogWriter.AddEntry(LogType.Error, message, true);
                }
            }


            // The "nicht verfügbar" report text is allowed only for samples in Released, Removed
            // or Deleted status.
            if (sample.Status != SampleStatusType.Released && sample.Status != SampleStatusType.Removed && sample.Status != SampleStatusType.Deleted && sample.TestReport == "nicht verfügbar")
            {
                string message = string.Format(Catalog.GetString("Sample Issue has invalid value in field Test Report: {0}"), sample);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // A sample flagged with a negative test report must not be in Released or Validation
            // status.
            if (sample.TestReportNegative)
            {
                if (sample.Status == SampleStatusType.Released || sample.Status == SampleStatusType.Validation)
                {
                    string message = string.Format(Catalog.GetString("Sample Issue with negative test report has invalid status: {0}"), sample);
                    LogWriter.AddEntry(LogType.Error, message, true);
                }
            }


            // Order dates are compared with the local clock, so any order date later than now is
            // reported.
            if (sample.OrderDate > DateTime.Now)
            {
                string message = string.Format(Catalog.GetString("Sample Issue has invalid value in Order Date: {0}"), sample);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // Reported only when an expiration date is set (later than DateTime.MinValue), the
            // author is not "Redmine Admin", the expiration comes before the start date, and the
            // sample is neither Rejected nor Removed.
            if (sample.ExpirationDate > DateTime.MinValue && sample.Author != "Redmine Admin" && sample.ExpirationDate < sample.StartDate && sample.Status != SampleStatusType.Rejected && sample.Status != SampleStatusType.Removed)
            {
                string message = string.Format(Catalog.GetString("Sample Issue has invalid value in Expiration Date: {0}"), sample);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // check for sample acquisitions which remain in the pipeline much too long
            if (sample.Status == SampleStatusType.SamplesAcquired && DateTime.Now - sample.UpdatedOn > new TimeSpan(120, 0, 0, 0))
            {
                // More than 120 days since the last update while in SamplesAcquired is reported.
                string message = string.Format(Catalog.GetString("Sample Issue has exceeded allowed time period for Status SamplesAcquired: {0}"), sample);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // check for internal obrinex inconsistecy
            if (sample.Status == SampleStatusType.TestCertificateNegative && !sample.TestReportNegative)
            {
                // The TestCertificateNegative status and the TestReportNegative flag must agree in
                // this direction; a set flag with another status is not covered here.
                string message = string.Format(Catalog.GetString("Sample Issue has invalid state in TestReportNegative property: {0}"), sample);
                LogWriter.AddEntry(LogType.Error, message, true);
            }
            
 
            // check test laboratory not required but test report negative or available
            if (sample.TestReportNegative || sample.Status == SampleStatusType.TestCertificateNegative || !string.IsNullOrEmpty(sample.TestReport) && sample.TestReport != "entfällt" && sample.TestReport != "nicht erforderlich" && sample.TestReport != "beim Lieferant" && sample.TestReport != "zu erfassen" && sample.TestReport != "kein Zertifikat beschaffbar" && sample.TestReport != "not required" && sample.TestReport != "not applicable" && sample.TestReport != "not available" && sample.TestReport != "at supplier")
            {
                // Because && binds tighter than ||, the outer condition is true when the report is
                // flagged negative, or the status is TestCertificateNegative, or the report is a
                // non-empty value outside the same placeholder list used above. In any of these
                // cases, "nicht erforderlich" as laboratory is reported.
                if (sample.TestLaboratory == "nicht erforderlich")
                {
                    string message = string.Format(Catalog.GetString("Sample Issue has invalid value in Test Laboratory: {0}"), sample);
                    LogWriter.AddEntry(LogType.Error, message, true);
                }
            }


            // ensure that different batches have different test reports
            if (!string.IsNullOrEmpty(sample.TestReport) && !string.IsNullOrEmpty(sample.BatchNumber) && sample.TestReport != "zu erfassen" && sample.TestReport.Contains(sample.BatchNumber))
            {
                // A test report that contains the batch number as a substring is reported. For
                // example, batch "B12" with report "REP B12" is logged; a "zu erfassen" report is
                // exempt.
                string message = string.Format(Catalog.GetString("Sample Issue has invalid value in Test Report: {0}"), sample);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // check acquisition type and sampleinsert tag
            if (!string.IsNullOrEmpty(sample.Id))
            {
                // check acquisition type sampleinsert
                if (       Spectroscopy.SpectrumId.IsSampleInsert(sample.Id) && sample.AcquisitionType != AcquisitionType.SampleInsert
                        || !Spectroscopy.SpectrumId.IsSampleInsert(sample.Id) && sample.AcquisitionType == AcquisitionType.SampleInsert)
                {
                    // The sample id's sample-insert classification and the AcquisitionType must
                    // agree both ways: an insert id needs SampleInsert, and a non-insert id must
                    // not use it.
                    string info = string.Format(Catalog.GetString("Sample Issue has invalid value in Acquisition Type: {0}"), sample);
                    LogWriter.AddEntry(LogType.Error, info, true);
                }
            }


            // check plausibility of acquisition types
            {
                // Runs for every sample that passed the IgnoreChecks test, whatever its status,
                // and feeds the cross-sample comparison in CheckSampleIssuesFinal.
                AcquisitionType t = sample.AcquisitionType;

                // ignore additional readings; SI type is DiffRef 
                if (t == AcquisitionType.SampleInsert)
                {
                    t = AcquisitionType.DiffuseReflectance;
                }

                // The lock lets CheckIssue run for many samples in parallel while they share the
                // static map. Dictionary.Add throws if a sample equal to one already stored for
                // the class is added again.
                lock (substance_class_acquisition_types)
                {
                    if (!substance_class_acquisition_types.ContainsKey(sample.SubstanceClassName))
                    {
                        substance_class_acquisition_types.Add(sample.SubstanceClassName, new Dictionary<Sample, AcquisitionType>());
                    }

                    substance_class_acquisition_types[sample.SubstanceClassName].Add(sample, t);
                }
            }


            // validate PZN
            if (sample.PZN != "keine" && !string.IsNullOrEmpty(sample.PZN))
            {
                // Seven-digit PZNs get a leading zero so that every valid value has eight digits
                // before the pattern and checksum tests.
                string pzn = (sample.PZN.Length == 7 ? "0" + sample.PZN : sample.PZN) ?? string.Empty;

                Regex regex = new Regex(@"^\d{8}$");

                // Anything that is not exactly eight digits after padding is reported, and the
                // checksum is then not tested.
                if (!regex.Match(pzn).Success)
                {
                    string info = string.Format(Catalog.GetString("Sample Issue has invalid value in PZN: {0}"), sample);
                    LogWriter.AddEntry(LogType.Error, info, true);
                }
                else
                {
                    // Digits one to seven are weighted 1 to 7, and the sum modulo 11 must equal
                    // the eighth digit. Worked example: "1234562" pads to "01234562";
                    // 0·1+1·2+2·3+3·4+4·5+5·6+6·7 = 112, and 112 mod 11 = 2, which matches the
                    // last digit, so it passes.
                    int sum = 0, checksum = int.Parse(pzn[pzn.Length - 1].ToString());

                    for (int i = 0; i < pzn.Length - 1; i++)
                    {
                        int d = int.Parse(pzn[i].ToString());
                        sum += d * (i + 1);
                    }

                    // A remainder of 10 can never equal a single digit, so any PZN whose weighted
                    // sum leaves 10 is always reported.
                    if (sum % 11 != checksum)
                    {
                        string info = string.Format(Catalog.GetString("Sample Issue has invalid PZN checksum: {0}"), sample);
                        LogWriter.AddEntry(LogType.Error, info, true);
                    }
                }
            }


            // check subject values
            if (sample.Subject.Contains("  ") || sample.Subject.Contains("\n"))
            {
                // Double spaces or a line feed anywhere in the subject are reported.
                string message = string.Format(Catalog.GetString("Sample Issue has invalid Subject: {0}"), sample);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // Service only must verify samples
            if (sample.Status == SampleStatusType.ChemometricalVerified && sample.AssignedTo != AssignedToType.Service)
            {
                // A sample in ChemometricalVerified status must be assigned to Service.
                string message = string.Format(Catalog.GetString("Sample Issue has invalid assignee for Status ChemometricalVerified: {0}"), sample);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // valid batch ID?
            if (!string.IsNullOrEmpty(sample.BatchNumber))
            {
                // Placeholder texts are skipped here because the status-dependent check above
                // already handles them.
                if (sample.BatchNumber != "zu erfassen" && sample.BatchNumber != "to be recorded")
                {
                    // Batch IDs must be 3 to 40 characters long: the first 2 to 39 from letters
                    // (including German umlauts and ß), digits and . - / _ ( ), and the last a
                    // letter, digit or closing parenthesis. For example, "AB-12" passes, "AB-"
                    // fails on its last character, and "A" is too short.
                    if (!Regex.IsMatch(sample.BatchNumber, @"^[0-9A-Za-zßäÄüÜöÖ\.\-\/_\(\)]{2,39}[0-9A-Za-zßäÄüÜöÖ\)]$"))
                    {
                        string message = string.Format(Catalog.GetString("Sample Issue has invalid Batch ID ('{1}' violates policy): {0}"), sample, sample.BatchNumber);
                        LogWriter.AddEntry(LogType.Error, message, true);
                    }
                }
            }
        }


        private static void CheckIssue(Substance substance)
        {
            // These checks run before the early return below, so substances without any sample
            // issues still get the time limit, name list and subject checks.
            CheckNewTimePeriode(substance);

            CheckNameList(substance, CustomFieldType.AlternateNames);
            CheckNameList(substance, CustomFieldType.LatinNames);
            CheckNameList(substance, CustomFieldType.EnglishNames);


            // Same subject rule as for samples: a double space or a line feed is reported.
            if (substance.Subject.Contains("  ") || substance.Subject.Contains("\n"))
            {
                string message = string.Format(Catalog.GetString("Substance Issue has invalid Subject: {0}"), substance);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // Every check from here on concerns the parent and child relation, so a substance
            // without samples ends here.
            if (substance.Samples == null || substance.Samples.Count < 1)
            {
                return;
            }


            // Any sample issue at all under a substance in New status is reported.
            if (substance.Status == SubstanceStatusType.New)
            {
                string message = string.Format(Catalog.GetString("Substance Issues with Status 'New' must not define Sample Issues: {0}"), substance);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // Only a Released substance may contain Released samples.
            if (substance.Status != SubstanceStatusType.Released)
            {
                if (substance.Samples.Any(x => x.Status == SampleStatusType.Released))
                {
                    string message = string.Format(Catalog.GetString("Unreleased Substance Issue must not contain released samples: {0}"), substance);
                    LogWriter.AddEntry(LogType.Error, message, true);
                }
            }


            // Filled during the loop and evaluated after it, because these two rules depend on the
            // samples as a whole rather than on any single one.
            bool completed_sample_issues_present = false;
            bool pending_sample_issues_present = false;

            foreach (Sample sample in substance.Samples)
            {
                // While the substance is in SampleAcquisition, every active sample (not Deleted,
                // Rejected or Removed) must give the new-inclusion reason in German or English.
                if (substance.Status == SubstanceStatusType.SampleAcquisition && sample.Status != SampleStatusType.Deleted && sample.Status != SampleStatusType.Rejected && sample.Status != SampleStatusType.Removed)
                {
                    if (string.IsNullOrEmpty(sample.ReasonForInclusion) || (sample.ReasonForInclusion != "Substanzneuaufnahme" && sample.ReasonForInclusion != "New substance inclusion"))
                    {
                        string message = string.Format(Catalog.GetString("Sample Issue has inconsistent value in Reason For Inclusion: {0}"), sample);
                        LogWriter.AddEntry(LogType.Error, message, true);
                    }
                }


                // On primary structures, sample-insert samples of substances without SmallQuantity
                // must carry the "ESI" tag unless they are Rejected or Deleted.
                if (substance.IsPrimarySubstanceStructure && !substance.SmallQuantity && sample.AcquisitionType == AcquisitionType.SampleInsert && !sample.Tags.Contains("ESI") && sample.Status != SampleStatusType.Rejected && sample.Status != SampleStatusType.Deleted)
                {
                    string message = string.Format(Catalog.GetString("SI Sample Issue has inconsistent value in Tags: {0}"), sample);
                    LogWriter.AddEntry(LogType.Error, message, true);
                }


                // Logged once for each non-deleted sample, so a deleted substance with three live
                // samples produces three identical entries.
                if (substance.Status == SubstanceStatusType.Deleted)
                {
                    if (sample.Status != SampleStatusType.Deleted)
                    {
                        string message = string.Format(Catalog.GetString("All Sample Issues of a Substance Issue with Status Deleted must have Status Deleted: {0}"), substance);
                        LogWriter.AddEntry(LogType.Error, message, true);
                    }
                }


                if (sample.Status == SampleStatusType.Complete)
                {
                    completed_sample_issues_present = true;
                }


                // These statuses count as open work; for example, one sample in Ordered is enough
                // to flag a Removed or Rejected substance below.
                if (sample.Status == SampleStatusType.New ||
                    sample.Status == SampleStatusType.OrderDelayed ||
                    sample.Status == SampleStatusType.Ordered ||
                    sample.Status == SampleStatusType.InformationAcquired ||
                    sample.Status == SampleStatusType.SamplesAcquired ||
                    sample.Status == SampleStatusType.SpectraVerified ||
                    sample.Status == SampleStatusType.SpectraEnabled)
                {
                    pending_sample_issues_present = true;
                }


                // A class mismatch is logged as Critical rather than Error, the only check in this
                // file that uses that level.
                if (substance.SubstanceClassId != sample.SubstanceClassId)
                {
                    string message = string.Format(Catalog.GetString("Sample issue has not the same substance class as the parent substance issue: {0}"), sample.ToString());
                    LogWriter.AddEntry(LogType.Critical, message, true);
                }
            }


            // A substance still in SampleAcquisition must not have any sample in Complete status.
            if (substance.Status == SubstanceStatusType.SampleAcquisition & completed_sample_issues_present)
            {
                string message = string.Format(Catalog.GetString("Substance Issue with completed Sample Issues has inconsistent Status: {0}"), substance);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // Removed or Rejected substances must not have any sample that is still open.
            if ((substance.Status == SubstanceStatusType.Removed | substance.Status == SubstanceStatusType.Rejected) & pending_sample_issues_present)
            {
                string message = string.Format(Catalog.GetString("Substance issue with open sample issues has inconsistent status: {0}"), substance);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // check subject values
            if (substance.Subject.Contains("  ") || substance.Subject.Contains("\n"))
            {
                string message = string.Format(Catalog.GetString("Substance Issue has invalid subject: {0}"), substance);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // A substance marked as model class extension must list at least one extension id.
            if (substance.IsModelClassExtension && substance.ModelClassExtensionIds.Count == 0)
            {
                string message = string.Format(Catalog.GetString("Substance Issue has no definition as Model Class Extension: {0}"), substance);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // check for substance acquisitions which remain in the pipeline much too long
            if (substance.Status == SubstanceStatusType.New && DateTime.Now - substance.UpdatedOn > new TimeSpan(7, 0, 0, 0))
            {
                // The same seven-day rule applies here as in CheckNewTimePeriode.
                string message = string.Format(Catalog.GetString("Substance Issue has exceeded allowed time period for Status New: {0}"), substance);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            // Model class extension substances must leave the additional substance text empty.
            if (substance.IsModelClassExtension && !string.IsNullOrEmpty(substance.AdditionalSubstanceText))
            {
                string message = string.Format(Catalog.GetString("Substance Issue with activated Test Report Always Creatable cannot define an Additional Substance Info: {0}"), substance);
                LogWriter.AddEntry(LogType.Error, message, true);
            }


            CheckNameList(substance, CustomFieldType.AlternateNames);
            CheckNameList(substance, CustomFieldType.LatinNames);
            CheckNameList(substance, CustomFieldType.EnglishNames);

            // The BAK marking is validated only for substances that reach this point, that is,
            // those with at least one sample issue.
            CheckBAKMarking(substance);
        }


        private static void CheckNameList(Substance substance, CustomFieldType type)
        {
            List<string> names;

            // Only the three name list fields are supported; any other field type throws instead
            // of logging.
            switch (type)
            {
                case CustomFieldType.AlternateNames:
                {
                    names = substance.AlternativeNames;
                    break;
                }
                case CustomFieldType.LatinNames:
                {
                    names = substance.LatinNames;
                    break;
                }
                case CustomFieldType.EnglishNames:
                {
                    names = substance.EnglishNames;
                    break;
                }
                default:
                {
                    throw new Exception(Catalog.GetString("Invalid field type"));
                }
            }


            // Each entry is checked on its own, so one bad entry can log several errors. For
            // example, " Aspirin" logs a leading character error, and "\tAspirin" logs both the
            // tab and the leading character error.
            foreach (string name in names)
            {
                // An entry made only of tabs and spaces logs one blank-entry error and skips the
                // finer checks, which would otherwise repeat it.
                if (string.IsNullOrEmpty(name.Trim(new char[] { '\t', ' ' })))
                {
                    string message = string.Format(Catalog.GetString("Substance Issue has invalid name list entries: {0} ({1})"), substance, type);
                    LogWriter.AddEntry(LogType.Error, message, true);
                }
                else
                {
                    // A double space or a tab anywhere inside the name is reported, including
                    // within an otherwise valid name such as "Acid  X".
                    if (name.Contains("  ") || name.Contains("\t"))
                    {
                        string message = string.Format(Catalog.GetString("Substance Issue has invalid characters in name: {0} ({1}, {2})"), substance, type, name);
                        LogWriter.AddEntry(LogType.Error, message, true);
                    }


                    // Comparing lengths before and after trimming detects leading tabs or spaces
                    // without allocating further copies to compare.
                    if (name.Length != name.TrimStart(new char[] { '\t', ' ' }).Length)
                    {
                        string message = string.Format(Catalog.GetString("Substance Issue has invalid start characters in name: {0} ({1}, {2})"), substance, type, name);
                        LogWriter.AddEntry(LogType.Error, message, true);
                    }


                    if (name.Length != name.TrimEnd(new char[] { '\t', ' ' }).Length)
                    {
                        string message = string.Format(Catalog.GetString("Substance Issue has invalid end characters in name: {0} ({1}, {2})"), substance, type, name);
                        LogWriter.AddEntry(LogType.Error, message, true);
                    }
                }
            }
        }



        /// <summary>
        /// Must run after CheckIssue has seen every sample, because it reads the static map that
        /// those calls fill. Within each substance class, the most common acquisition type wins,
        /// and every sample that uses a different type is reported.
        /// </summary>
        private static void CheckSampleIssuesFinal(ParallelOptions parallel_options)
        {
            foreach (string key in substance_class_acquisition_types.Keys)
            {
                Dictionary<Sample, AcquisitionType> acquisition_types = substance_class_acquisition_types[key];

                // Shared by the parallel loop below, so all updates to it, max_count and
                // max_acquisition_type happen inside one lock.
                Dictionary<AcquisitionType, int> counts = [];
                int max_count = int.MinValue;
                AcquisitionType max_acquisition_type = AcquisitionType.DiffuseReflectance;

                // Counts samples per acquisition type. For example, types DR, DR and T give DR=2
                // and T=1, so DR becomes the majority and the T sample is reported later. With a
                // tie, the type that first reached the top count is kept.
                Parallel.ForEach(acquisition_types.Keys, parallel_options, (sample) =>
                {
                    AcquisitionType t = acquisition_types[sample];

                    lock (counts)
                    {
                        if (!counts.ContainsKey(t))
                        {
                            counts.Add(t, 0);
                        }

                        counts[t]++;

                        if (counts[t] > max_count)
                        {
                            max_count = counts[t];
                            max_acquisition_type = t;
                        }
                    }
                });

                // A class whose samples all share a single type has nothing to report, so the
                // second pass is skipped for it.
                if (counts.Count < 2)
                {
                    continue;
                }


                Parallel.ForEach(
                    acquisition_types.Keys, parallel_options, (sample) =>
                {
                    // Samples with the majority type are left alone; each other sample gets one
                    // log entry.
                    if (acquisition_types[sample] == max_acquisition_type)
                    {
                        return;
                    }

                    string info = string.Format(Catalog.GetString("Sample Issue has inconsistent value in AquisitionType: {0}"), sample);

                    LogWriter.AddEntry(LogType.Error, info, true);
                });
            }
        }


        private static void CheckSubstanceIssuesFinal(IEnumerable<Substance> substances)
        {
            // Only model class extension substances take part, each mapped to the keys returned by
            // its GetAllNames. ToDictionary throws if the same substance appears twice in the
            // input.
            Dictionary<Substance, IEnumerable<string>> model_class_extension_substance_issues = substances.Where(x => x.IsModelClassExtension).ToDictionary(x => x, y => y.GetAllNames().Select(x => x.Key));

            foreach (KeyValuePair<Substance, IEnumerable<string>> substance_name_key_value in model_class_extension_substance_issues)
            {
                // Every other such substance whose names overlap with this one is reported.
                // Because the outer loop visits both sides, a colliding pair A and B produces two
                // entries, one for A against B and one for B against A.
                foreach (KeyValuePair<Substance, IEnumerable<string>> x in
                    model_class_extension_substance_issues
                        .Where(x => x.Key.Id != substance_name_key_value.Key.Id)
                        .Where(x => x.Value.Intersect(substance_name_key_value.Value).Any()))
                {
                    string info = string.Format(Catalog.GetString("Red Substance Issue ({0}) has name collision with red Substance Issue: {1}"), substance_name_key_value.Key, x.Key);
                    LogWriter.AddEntry(LogType.Error, info, true);
                }
            }
        }


        private static void CheckNewTimePeriode(Substance substance)
        {
            // check for substance acquisitions which remain in the pipeline much too long
            if (substance.Status == SubstanceStatusType.New && DateTime.Now - substance.UpdatedOn > new TimeSpan(7, 0, 0, 0))
            {
                // A substance that stays in New status for more than seven days after its last
                // update is reported, measured against the local clock.
                string message = string.Format(Catalog.GetString("Substance Issue has exceeded allowed time period for Status New: {0}"), substance);
                LogWriter.AddEntry(LogType.Error, message, true);
            }
        }


        private static void CheckBAKMarking(Substance substance)
        {
            // A null or whitespace-only marking counts as empty, so that substance has nothing to
            // check.
            string value = substance.BAKMarking?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            // Entries may be separated by spaces, commas, semicolons, tabs or line breaks; empty
            // pieces are dropped.
            string[] values = value.Split([' ', ',', ';', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            // Filled with the lower-cased entries, so "Rot" and "rot" count as duplicates.
            HashSet<string> unique = [];
            // Makes sure that several duplicates in one marking produce only one log entry.
            bool duplicateReported = false;

            foreach (string item in values)
            {
                if (!unique.Add(item.ToLower()))
                {
                    if (!duplicateReported)
                    {
                        string message = string.Format(Catalog.GetString("Substance Issue -> 'BAK Designation' has duplicate entries: {0}"), substance);
                        LogWriter.AddEntry(LogType.Error, message, true);
                        duplicateReported = true;
                    }
                }
            }

            // "keine" must stand alone. For example, "keine rot" logs this error; "keine" is then
            // removed, and "rot" alone passes the next check.
            if (unique.Contains("keine"))
            {
                if (unique.Count > 1)
                {
                    string message = string.Format(Catalog.GetString("Substance Issue -> 'BAK Designation' -> if 'none' is defined, no further entries may exist: {0}"), substance);
                    LogWriter.AddEntry(LogType.Error, message, true);
                }
                unique.Remove("keine");
            }

            // Known values are removed once checked, so any entry that is still left at the end is
            // unknown. For example, "rot, blau" logs the exclusive-red error because two entries
            // exist, then both are removed, leaving nothing to flag.
            if (unique.Contains("rot"))
            {
                if (unique.Count > 1)
                {
                    string message = string.Format(Catalog.GetString("Substance Issue -> 'BAK Designation' -> if 'red'is defined, no further entries may exist: {0}"), substance);
                    LogWriter.AddEntry(LogType.Error, message, true);
                }
                unique.Remove("rot");
            }

            // Blue, yellow and orange may appear in any combination, so they are simply removed.
            unique.Remove("blau");
            unique.Remove("gelb");
            unique.Remove("orange");

            // Anything left after removing the known values is an undefined entry.
            if (unique.Count > 0)
            {
                string message = string.Format(Catalog.GetString("Substance Issue -> 'BAK Designation' -> there are undefined entries: {0}"), substance);
                LogWriter.AddEntry(LogType.Error, message, true);
            }
        }
    }
}
