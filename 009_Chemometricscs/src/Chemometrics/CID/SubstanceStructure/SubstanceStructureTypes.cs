using System;
using System.Runtime.Serialization;

using Obrinex.Common;

namespace Obrinex.Chemometrics.CID.SubstanceStructure
{
  /// <summary>
  /// All custom field IDs required by CID
  /// </summary>
  [DataContract(Name = "CustomField", Namespace = "http://www.obrinex.com/cid/substance-structure")]
  public enum CustomFieldType
  {
    /// <summary>
    /// These numbers are fixed field IDs with gaps (no 9, 14-16, 19, 24 or 27), so renumbering
    /// breaks the ID mapping. The data contract writes member names, so renaming also changes the
    /// wire format.
    /// </summary>
    [EnumMember]
    SubstanceClassName = 3,

    [EnumMember]
    Monograph = 4,

    /// <summary>
    /// Contains a value if the associated substance has a identical sample or is it's partner sample (equivalent)
    /// <para />
    /// [Substance (Output)]
    /// </summary>
    [EnumMember]
    SampleId = 5,

    [EnumMember]
    BatchId = 6,

    /// <summary>
    /// Contains strings of all newly selected remove reasons
    /// <para />
    /// [Component]
    /// </summary>
    [EnumMember]
    RemoveComment = 7,

    /// <summary>
    /// Small amount of sample
    /// <para />
    /// [Substance Tracker (Input)]
    /// </summary>
    [EnumMember]
    SmallQuantity = 8,

    [EnumMember]
    Supplier = 10,

    [EnumMember]
    ExpirationDate = 11,

    [EnumMember]
    TestReportRequired = 12,

    [EnumMember]
    TestLaboratory = 13,

    [EnumMember] ReasonForInclusion = 17,

    [EnumMember]
    RejectComment = 18,

    /// <summary>
    /// Pharmazentralnummer
    /// <para />
    /// [Substance (Input)]
    /// </summary>
    [EnumMember]
    PZN = 20,

    [EnumMember]
    Quantity = 21,

    [EnumMember]
    OrderDate = 22,

    [EnumMember]
    StorageLocation = 23,

    [EnumMember]
    HazardStatements = 25,

    [EnumMember]
    PrecautionaryStatements = 26,

    [EnumMember]
    SafetyDatasheetSupplier = 28,

    [EnumMember]
    SafetyDatasheetCreationDate = 29,

    [EnumMember]
    GHSClassOrCategory = 30,

    [EnumMember]
    DangerousSubstancesDirective = 31,

    /// <summary>
    /// "Besondere Anlagen- und Kanalisationsmarkierung" (BAK) (special labeling of pipe sewers)
    /// </summary>
    [EnumMember]
    BAKMarking = 32,

    [EnumMember]
    AcquisitionLocation = 33,

    /// <summary>
    /// Comma separated list of alternate names
    /// </summary>
    [EnumMember]
    AlternateNames = 34,

    /// <summary>
    /// Comma separated list of latin names
    /// </summary>
    [EnumMember]
    LatinNames = 35,

    [EnumMember]
    SubstanceId = 36,

    /// <summary>
    /// All special properties of a quantitive method, which supports it
    /// </summary>
    [EnumMember]
    SpecialProperties = 37,

    [EnumMember]
    TestReport = 38,

    [EnumMember]
    AnalysisCertificate = 39,

    [EnumMember]
    TestReportNegative = 41,

    [EnumMember]
    AdditionalSubstanceText = 42,

    /// <summary>
    /// CAS-Number (Chemical Abstract Service)
    /// </summary>
    [EnumMember]
    CASNumber = 43,

    [EnumMember]
    Source = 45,

    [EnumMember]
    AcquisitionType = 48,

    [EnumMember]
    TestReportAlwaysCreatable = 49,

    [EnumMember]
    NotNIRActive = 50,

    [EnumMember]
    TestLaboratoryDate = 51,

    [EnumMember]
    SupplierSpectraId = 52,

    [EnumMember]
    Tags = 53,

    [EnumMember]
    AnalysisSampleOfSupplier = 54,

    [EnumMember]
    EnglishNames = 55,

    /// <summary>
    /// Nebeneinander von True und False enthaltener Stringvektor der Länge gleich der Zahl der Status
    /// der Stoffe.
    /// <para>
    /// Beispiel: Der dritte Eintrag des Vektors gibt an, ob für Stoff in Status Nr. 3 eine
    /// Testberichtserstellung möglich ist.
    /// </para>
    /// </summary>
    [EnumMember]
    TestReportCreatableIn = 65,

    [EnumMember]
    Producer = 66,

    [EnumMember]
    LandOfProduction = 67,

    [EnumMember]
    UNNumber = 68,

    [EnumMember]
    AdditionalTestSubstanceIssueId = 72,

    /// <summary>
    /// Duplicated Substance
    /// </summary>
    [EnumMember]
    [Obsolete]
    DuplicatedSubstance = 122,

    /// <summary>
    /// Associated Substance
    /// </summary>
    [EnumMember]
    AssociatedSubstances = 127
  }

  /// <summary>
  /// All possible substance statuses
  /// </summary>
  public enum SubstanceStatusType
  {
    /// <summary>
    /// Declared order is not numeric order (SampleAcquisition 18 comes before Complete 14).
    /// Statuses shared with SampleStatusType use the same numbers, but casting SampleAcquisition
    /// (18) gives an undefined SampleStatusType.
    /// </summary>
    New = 1,
    InclusionPossible = 7,
    SampleAcquisition = 18,
    Complete = 14,
    Released = 15,
    NotAvailable = 16,
    Rejected = 6,
    Removed = 19,
    Deleted = 36
  }

  /// <summary>
  /// All possible sample statuses
  /// </summary>
  public enum SampleStatusType
  {
    /// <summary>
    /// Numeric order differs from the listing (Rejected 6 sits below Ordered 8), so sorting or
    /// comparing by value does not follow this order.
    /// </summary>
    New = 1,
    Complete = 14,
    Released = 15,
    NotAvailable = 16,
    Rejected = 6,
    Removed = 19,
    Ordered = 8,
    InformationAcquired = 9,
    SamplesAcquired = 10,
    SpectraVerified = 11,
    SpectraEnabled = 12,
    ChemometricalVerified = 13,
    SampleReacquisition = 17,
    InTestLaboratory = 21,
    TestCertificateNegative = 20,
    OrderDelayed = 27,
    Validation = 28,
    Deleted = 36
  }

  /// <summary>
  /// See the "Typen" sheet in the CID Survey.
  /// </summary>
  [DataContract(Name = "AssignedTo", Namespace = "http://www.obrinex.com/cid/substance-structure")]
  public enum AssignedToType
  {
    /// <summary>
    /// Nobody (0) is the default. Named is int.MaxValue (2147483647), the largest value this
    /// int-backed enum can hold. Members serialize by name.
    /// </summary>
    [EnumMember]
    Nobody = 0,

    [EnumMember]
    Chemometrics = 20,

    [EnumMember]
    Service = 18,

    [EnumMember]
    Laboratory = 19,

    [EnumMember]
    SpectrumAdmin = 21,

    [EnumMember]
    QualityAssurance = 24,

    [EnumMember]
    Named = 2147483647
  }

  /// <summary>
  /// All possible project IDs
  /// </summary>
  [DataContract(Name = "Project", Namespace = "http://www.obrinex.com/cid/substance-structure")]
  public enum ProjectType
  {
    /// <summary>
    /// Unknown, which is also the default 0, has no [EnumMember], so the data contract serializer
    /// refuses it. Only the marked projects can cross the service boundary.
    /// </summary>
    Unknown = 0,

    [EnumMember]
    Primary = 31,

    /// <summary>
    /// DEV/QS
    /// </summary>
    [EnumMember]
    TestEnvironment = 57,

    [EnumMember]
    AdditionalTests = 92,

    [EnumMember]
    Usa = 103,

    [EnumMember]
    Brazil = 99
  }

  /// <summary>
  /// Explicit, non-contiguous numbers. Default 0 matches no tracker and has no [EnumMember].
  /// </summary>
  [DataContract(Name = "Tracker", Namespace = "http://www.obrinex.com/cid/substance-structure")]
  public enum TrackerType
  {
    [EnumMember] SampleAcquisition = 7,

    [EnumMember] SubstanceAcquisition = 8,

    [EnumMember] SubsequentlyTestReport = 11,

    [EnumMember] AdditionalTest = 14
  }

  /// <summary>
  /// Aquisition Type (UR=Diffuse, XT=Transflectans, Sample Insert)
  /// This is the only enum that does not follow the naming scheme
  /// </summary>
  public enum AcquisitionType
  {
    /// <summary>
    /// Numbering starts at 1, so default(AcquisitionType) matches no member and has no StringValue
    /// text.
    /// </summary>
    [StringValue("Diffuse Reflexion")] DiffuseReflectance = 1,
    [StringValue("Transflexion")] Transflectance = 2,
    [StringValue("Probeneinsatz")] SampleInsert = 3
  }

  /// <summary>
  /// Current status of additional test sample
  /// </summary>
  public enum AdditionalTestStatusType
  {
    /// <summary>
    /// New, Released and Removed share their numbers with the substance and sample statuses.
    /// InProgress (2), Inactive and NotConsidered do not.
    /// </summary>
    New = 1,
    InProgress = 2,
    Released = 15,
    Removed = 19,
    Inactive = 38,
    NotConsidered = 39
  }

  /// <summary>
  /// Priority of the task/request
  /// </summary>
  [DataContract(Name = "Priority", Namespace = "http://www.obrinex.com/cid/substance-structure")]
  public enum PriorityType
  {
    /// <summary>
    /// Values rise with urgency, so Low (3) &lt; Immediately (7) compares as expected. Default 0 is
    /// not a member.
    /// </summary>
    [EnumMember] Low = 3,

    [EnumMember] Normal = 4,

    [EnumMember] High = 5,

    [EnumMember] Urgent = 6,

    [EnumMember] Immediately = 7
  }
}
