/*
 * Builds a substance record from a Redmine issue. It first checks that the issue's project is a
 * known ProjectType and that its tracker matches the structure kind, then fills typed properties
 * from custom fields. IsPrimarySubstanceStructure chooses between the primary field set and the
 * International field set. Fields the international structure lacks get empty defaults. Samples
 * are linked back through SetParents or ReassignSamples. GetAllMessages turns names and properties
 * into Message lists in three formats, and SetSubstanceId lets an associated substance pass on its
 * Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

using Redmine.Net.Api.Types;

using Obrinex.Common.I18n;
using Obrinex.Unix;

namespace Obrinex.Chemometrics.CID.SubstanceStructure
{
  [Serializable]
  [DataContract(Name = "Substance", Namespace = "http://www.obrinex.com/cid/substance-structure")]
 public class Substance : Issue
  {
    /// <summary>
    /// Required tracker ids: primary structures must use the first and all others the second,
    /// otherwise the constructor throws TypeLoadException.
    /// </summary>
    private const int SubstanceStructureTrackerId = 8;
    private const int InternationalSubstanceStructureTrackerId = 18;

    [DataMember]
    public HashSet<Sample> Samples { get; private set; }

    [DataMember]
    public string Id { get; private set; }

    [DataMember]
    public string CASNumber { get; private set; }

    [DataMember]
    public string RejectComment { get; private set; }

    [DataMember]
    public string DangerousSubstancesDirective { get; private set; }

    [DataMember]
    public string BAKMarking { get; private set; }

    [DataMember]
    public string HazardStatements { get; private set; }

    [DataMember]
    public string PrecautionaryStatements { get; private set; }

    [DataMember]
    public string SafetyDatasheetSupplier { get; private set; }

    [DataMember]
    public string GHSClassOrCategory { get; private set; }

    [DataMember(Name = "AdditionalSubstanceInfo")]
    public string AdditionalSubstanceText { get; private set; }

    [DataMember]
    public DateTime SafetyDatasheetCreationDate { get; private set; }

    [DataMember]
    public bool SmallQuantity { get; private set; }

    [DataMember]
    public bool IsModelClassExtension { get; private set; }

    [DataMember]
    public string AdditionalTestText { get; private set; }

    [DataMember]
    public SubstanceStatusType Status { get; private set; }

    [DataMember]
    public List<string> AlternativeNames { get; private set; }

    [DataMember]
    public List<string> LatinNames { get; private set; }

    [DataMember]
    public List<string> EnglishNames { get; private set; }

    [DataMember]
    public List<string> SpecialProperties { get; private set; }

    [DataMember]
    public List<string> ModelClassExtensionIds { get; private set; }

    [DataMember]
    public HashSet<int> AssociatedSubstanceIssueIds { get; private set; }

    public Structure Parent { get; private set; }

    /// <summary>
    /// The samples set is stored as given rather than copied. Parent is not set here, and samples
    /// are not linked until SetParents runs.
    /// </summary>
    public Substance(Redmine.Net.Api.Types.Issue issue, HashSet<Sample> samples) : base(issue)
      {
      this.Samples = samples;
      this.AssociatedSubstanceIssueIds = new HashSet<Int32>();

      // The project id is checked before any field is read, so an unknown project fails before a
      // partial object is filled.
      if (!Enum.IsDefined(typeof(ProjectType), issue.Project.Id))
        throw new TypeLoadException(Catalog.GetString("Invalid project type:") + " " + issue.Project.Id.ToString());

      if (this.IsPrimarySubstanceStructure)
        {
        if (issue.Tracker.Id != SubstanceStructureTrackerId)
          throw new TypeLoadException(Catalog.GetString("Invalid tracker type:") + " " + issue.Tracker.Id.ToString());
        }
      else
        {
        if (issue.Tracker.Id != InternationalSubstanceStructureTrackerId)
          throw new TypeLoadException(Catalog.GetString("Invalid tracker type:") + " " + issue.Tracker.Id.ToString());
        }

      // The primary path parses the numeric status id directly. The international path casts the
      // id to the international enum and parses that member's name, so statuses map across by
      // name, and a name missing from SubstanceStatusType makes Enum.Parse throw.
      if (this.IsPrimarySubstanceStructure)
        this.Status = (SubstanceStatusType)Enum.Parse(typeof(SubstanceStatusType), issue.Status.Id.ToString());
      else
        this.Status = (SubstanceStatusType)Enum.Parse(typeof(SubstanceStatusType), ((International.SubstanceStatusType)issue.Status.Id).ToString());

      // load structure specific fields
      if (this.IsPrimarySubstanceStructure)
        InitPrimarySubstanceIssues(issue);
      else
        InitInternationalSubstanceIssues(issue);

      // Runs last, after one of the Init methods has filled every field.
      CleanAllStrings();
      }

    void InitPrimarySubstanceIssues(Redmine.Net.Api.Types.Issue issue)
      {
      this.Id = RedmineApi.GetValue(issue, CustomFieldType.SubstanceId);
      this.AlternativeNames = RedmineApi.GetMultipleLineValue(issue, CustomFieldType.AlternateNames);
      this.LatinNames = RedmineApi.GetMultipleLineValue(issue, CustomFieldType.LatinNames);
      this.EnglishNames = RedmineApi.GetMultipleLineValue(issue, CustomFieldType.EnglishNames);
      this.SpecialProperties = RedmineApi.GetValueList(issue, CustomFieldType.SpecialProperties);

      this.CASNumber = RedmineApi.GetValue(issue, CustomFieldType.CASNumber);
      this.RejectComment = RedmineApi.GetValue(issue, CustomFieldType.RejectComment);
      this.DangerousSubstancesDirective = RedmineApi.GetValue(issue,  CustomFieldType.DangerousSubstancesDirective);
      this.BAKMarking = RedmineApi.GetValue(issue,  CustomFieldType.BAKMarking);
      this.HazardStatements = RedmineApi.GetValue(issue,  CustomFieldType.HazardStatements);
      this.PrecautionaryStatements = RedmineApi.GetValue(issue,  CustomFieldType.PrecautionaryStatements);
      this.SafetyDatasheetSupplier = RedmineApi.GetValue(issue,  CustomFieldType.SafetyDatasheetSupplier);
      this.GHSClassOrCategory = RedmineApi.GetValue(issue,  CustomFieldType.GHSClassOrCategory);
      this.AdditionalSubstanceText = RedmineApi.GetValue(issue,  CustomFieldType.AdditionalSubstanceText);

      // An empty or unparsable date becomes DateTime.MinValue; invariant culture keeps parsing
      // independent of machine locale.
      this.SafetyDatasheetCreationDate = DateTime.TryParse(RedmineApi.GetValue(issue, CustomFieldType.SafetyDatasheetCreationDate), CultureInfo.InvariantCulture, out var creation_date) ? creation_date : DateTime.MinValue;
      // Flags are true only for the exact string "1"; an empty value or any other text gives
      // false.
      this.SmallQuantity = RedmineApi.GetValue(issue, CustomFieldType.SmallQuantity) == "1";
      this.IsModelClassExtension = RedmineApi.GetValue(issue, CustomFieldType.TestReportAlwaysCreatable) == "1";
      this.ModelClassExtensionIds = RedmineApi.GetCsvLineValue(issue, CustomFieldType.TestReportCreatableIn);

      // One id per line with an optional leading '#'. For example "#12\n#34\n" yields {12, 34};
      // blank entries are skipped, duplicates collapse in the set, and a non-numeric entry makes
      // int.Parse throw FormatException.
      string[] ids = RedmineApi.GetValue(issue, CustomFieldType.AssociatedSubstances).Split('\n');
      foreach (var s in ids)
        if (!string.IsNullOrEmpty(s))
          this.AssociatedSubstanceIssueIds.Add(int.Parse(s.TrimStart('#')));
      }

    /// <summary>
    /// The international field set has no English names, special properties, safety data sheet data
    /// or model class extensions. These properties get empty strings, empty lists, MinValue or
    /// false instead of being left unset.
    /// </summary>
    void InitInternationalSubstanceIssues(Redmine.Net.Api.Types.Issue issue)
      {
      this.Id = RedmineApi.GetValue(issue, International.CustomFieldType.SubstanceId);
      this.AlternativeNames = RedmineApi.GetMultipleLineValue(issue, International.CustomFieldType.AlternateNames);
      this.LatinNames = RedmineApi.GetMultipleLineValue(issue, International.CustomFieldType.LatinNames);
      this.EnglishNames = new List<string>(0);
      this.SpecialProperties = new List<string>(0);

      this.CASNumber = RedmineApi.GetValue(issue, International.CustomFieldType.CASNumber);
      this.RejectComment = RedmineApi.GetValue(issue, International.CustomFieldType.RejectComment);
      this.DangerousSubstancesDirective = RedmineApi.GetValue(issue, International.CustomFieldType.DangerousSubstancesDirective);
      this.BAKMarking = string.Empty;
      this.HazardStatements = RedmineApi.GetValue(issue, International.CustomFieldType.HazardStatements);
      this.PrecautionaryStatements = RedmineApi.GetValue(issue, International.CustomFieldType.PrecautionaryStatements);
      this.SafetyDatasheetSupplier = string.Empty;
      this.GHSClassOrCategory = string.Empty;
      this.SafetyDatasheetCreationDate = DateTime.MinValue;
      this.SmallQuantity = false;
      this.IsModelClassExtension = false;
      this.ModelClassExtensionIds = new List<string>(0);

      this.AdditionalSubstanceText = RedmineApi.GetValue(issue, International.CustomFieldType.AdditionalSubstanceText);
      this.AdditionalTestText = string.Empty;

      // Parsed the same way as in the primary path: one optionally '#'-prefixed id per line.
      string[] ids = RedmineApi.GetValue(issue, International.CustomFieldType.AssociatedSubstances).Split('\n');
      foreach (var s in ids)
        if (!string.IsNullOrEmpty(s))
          this.AssociatedSubstanceIssueIds.Add(int.Parse(s.TrimStart('#')));
      }

    /// <summary>
    /// The old set is emptied before it is replaced, so any other holder of that same instance also
    /// sees it empty. The substance is detached from its parent and needs SetParent again, and
    /// every new sample is relinked to this substance.
    /// </summary>
    public void ReassignSamples(IEnumerable<Sample> samples)
      {
      this.Samples.Clear();
      this.Parent = null;
      this.Samples = new HashSet<Sample>(samples);
      SetParents();
      }

    internal void SetParent(Structure parent) => this.Parent = parent;

    internal void SetAdditionalTestText(string text) => this.AdditionalTestText = text;

    public override string ToString()
      => $"[SubstanceIssue: IssueId={IssueId}, Subject={Subject}, SubstanceId={Id}]";

    public IEnumerable<string> GetSampleIds()
      => this.Samples.Select(sample => sample.Id);

    /// <summary>
    /// Returns the first Latin name, or an empty string when there are none.
    /// </summary>
    public string GetPrimaryLatinName()
      => this.LatinNames.Count > 0 ? this.LatinNames[0] : string.Empty;

    /// <summary>
    /// Returns pairs of (name, kind label): the primary name first, then alternative names, then
    /// Latin names. English names are not included, and duplicates are kept.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> GetAllNames()
      {
      var names = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(this.GetPrimaryName(), "PrimaryName") };
      names.AddRange(this.AlternativeNames.Select(x => new KeyValuePair<string, string>(x, "AlternativeName")));
      names.AddRange(this.LatinNames.Select(x => new KeyValuePair<string, string>(x, "LatinName")));
      return names.AsEnumerable();
      }

    /// <summary>
    /// Raw gives one message per text field plus one per special property. Debug gives a single
    /// message keyed by the cleaned subject. LatinNameFASTA uses Latin names as the message text.
    /// </summary>
    public override List<Message> GetAllMessages(MessageType string_type)
      {
      var messages = new List<Message>();
      switch (string_type)
        {
        case MessageType.Raw:
          messages.Add(new Message(SubstanceClassName, "Substance Class"));
          messages.Add(new Message(Monograph, "Monograph"));
          messages.Add(new Message(AdditionalSubstanceText, "Additional Substance Information (displayed in user interface)"));

          foreach (var property in SpecialProperties)
            messages.Add(new Message(property, "Special substance property"));

          break;

        case MessageType.Debug:
          // Strips one trailing tag of uppercase letters and digits in brackets, so "Foo [AB12]"
          // becomes "Foo"; a lowercase tag or one without a leading space stays.
          var clean_name = Regex.Replace(Subject, @" \[[A-Z0-9]+\]$", string.Empty);
          var keys       = new List<string>
            {
            "Substance Class: " + SubstanceClassName.ToString(),
            "Issue ID: " + IssueId.ToString(),
            "Substance ID: " + Id
            };
          keys.AddRange(AlternativeNames);

          messages.Add(new Message(clean_name, keys));
          break;

        case MessageType.LatinNameFASTA:
          var header = new List<string>
            {
            "Substance Class: " + this.SubstanceClassName,
            "Issue ID: " + IssueId.ToString(),
            "Substance ID: " + Id
            };
          // The two branches are exclusive; with no Latin names no message is added.
          if (LatinNames.Count == 1)
            messages.Add(new Message(this.LatinNames[0], header));
          if (LatinNames.Count > 1)
            {
            // Extra Latin names go after the three header lines; for ["A","B","C"] the text is "A"
            // and the header ends with "B", "C".
            header.AddRange(this.LatinNames.GetRange(1, this.LatinNames.Count - 1));
            messages.Add(new Message(this.LatinNames[0], header));
            }
          break;

        default:
          // Any MessageType without a case here is rejected instead of returning an empty list.
          throw new ArgumentException(Catalog.GetString("Unknown string type:") + " "+ string_type.ToString());
        }
      return messages;
      }

    /// <summary>
    /// Only points each sample back at this substance; a null set is left alone.
    /// </summary>
    internal void SetParents()
      {
      if (this.Samples is null)
        return;

      foreach (var s in this.Samples)
        s.SetParent(this);
      }

    public void SetAdditionalSubstanceText(string txt)
      {
      this.AdditionalSubstanceText = txt;
      }

    /// <summary>
    /// The hash is the issue id alone.
    /// </summary>
    public override int GetHashCode() => this.IssueId;

    public bool HasAdditionalTest => !string.IsNullOrEmpty(this.AdditionalTestText);

    public bool HasAssociatedSubstanceIssueIds => this.AssociatedSubstanceIssueIds.Any();

    /// <summary>
    /// Returns true without change if the id already matches. Otherwise the id is adopted only when
    /// origin's issue id is in AssociatedSubstanceIssueIds. For example, with associated {12}, an
    /// origin with issue 12 sets Id and returns true, while issue 99 returns false and leaves Id
    /// unchanged.
    /// </summary>
    public bool SetSubstanceId(string substance_id, Substance origin)
      {
      if (substance_id == Id)
        return true;

      if (!this.AssociatedSubstanceIssueIds.Contains(origin.IssueId))
        return false;

      Id = substance_id;
      return true;
      }
    }
  }
