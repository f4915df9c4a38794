/*
 * Builds a serializable snapshot of a Redmine issue for substance-structure tracking. The
 * constructor reads standard issue fields and custom fields, choosing between the primary enums
 * and the `International` enums according to the origin project. It splits the substance class
 * text "Name [ID]" into a name and an id. `CleanNullStrings` and `CleanAllStrings` use reflection
 * to normalise every string property, including those of derived types. `International` holds the
 * enum values used when the project is not the primary one, plus the Brazil/US selection of the
 * class-name and supplier custom fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

using RedmineIssue = Redmine.Net.Api.Types.Issue;

using Obrinex.Common.I18n;

namespace Obrinex.Chemometrics.CID.SubstanceStructure
{
    /// <summary>
    /// Enum values here are the ones passed to, or compared with, Redmine data when
    /// `RedmineApi.IsPrimarySubstanceStructure` is false for the origin project.
    /// </summary>
    static class International
    {
        /// <summary>
        /// Returns the Brazil or US variant of the substance-class custom field. Any other project
        /// type, including the primary one, throws.
        /// </summary>
        internal static CustomFieldType GetSubstanceClassField ( ProjectType project_type )
        {
            switch ( project_type )
            {
                case ProjectType.Brazil:
                    return CustomFieldType.SubstanceClassNameBR;

                case ProjectType.Usa:
                    return CustomFieldType.SubstanceClassNameUS;

                default:
                    throw new Exception ( "Unallowed project type '{0}' for field SubstanceClassName" );
            }
        }


        /// <summary>
        /// Same Brazil/US split as `GetSubstanceClassField`, applied to the supplier field.
        /// </summary>
        internal static CustomFieldType GetSupplierField ( ProjectType project_type )
        {
            switch ( project_type )
            {
                case ProjectType.Brazil:
                    return CustomFieldType.SupplierBR;

                case ProjectType.Usa:
                    return CustomFieldType.SupplierUS;

                default:
                    throw new Exception ( "Unallowed project type '{0}' for field Supplier" );
            }
        }


        public enum SubstanceStatusType
        {
            New                 = 50,
            InclusionPossible   = 51,
            SampleAcquisition   = 52,
            Complete            = 53,
            Released            = 54,
            Rejected            = 55,
            NotAvailable        = 56,
            Removed             = 57,
            Deleted             = 58,
        }


        /// <summary>
        /// Values 50 and 53–58 carry the same names and numbers as in `SubstanceStatusType`. Values
        /// from 59 up exist only for samples.
        /// </summary>
        public enum SampleStatusType
        {
            New                    = 50,
            Complete               = 53,
            Released               = 54,
            Rejected               = 55,
            NotAvailable           = 56,
            Removed                = 57,
            Deleted                = 58,
            OrderDelayed           = 59,
            Ordered                = 60,
            InformationAcquired    = 62,
            SamplesAcquired        = 63,
            SpectraVerified        = 64,
            SpectraEnabled         = 65,
            ChemometricalVerified  = 66,
            SampleReacquisition    = 67,
            InTestLaboratory       = 68,
            TestCertificateNegative = 69,
            Validation             = 71,
        }


        /// <summary>
        /// The constructor casts a Redmine assignee id to this enum and converts it to its member
        /// name, so names here must match the primary `AssignedToType` names for the mapping to
        /// carry over.
        /// </summary>
        public enum AssignedToType
        {
            Nobody              = 0,

            Chemometrics        = 148,
            Service             = 149,
            Laboratory          = 150,
            QualityAssurance    = 151,
        }


        /// <summary>
        /// `EnumMember` lets these values take part in data-contract serialization.
        /// </summary>
        public enum TrackerType
        {
            [ EnumMember ] SubstanceAcquisition = 18,
            [ EnumMember ] SampleAcquisition    = 19,
        }


        /// <summary>
        /// Each value carries a display text through `Common.StringValue`.
        /// </summary>
        public enum AcquisitionTypeInternational
        {
            [ Common.StringValue ( "Diffuse reflection" ) ]   DiffuseReflectance   = 1,
            [ Common.StringValue ( "Transflectance" ) ]       Transflectance       = 2,
            [ Common.StringValue ( "Sample insert" ) ]        SampleInsert         = 3,
        }


        /// <summary>
        /// The BR/US pairs (class name, supplier) are chosen by project type through the two
        /// methods above. Fields without a pair are read directly.
        /// </summary>
        public enum CustomFieldType
        {
#pragma warning disable CS0618 // Type or member is obsolete
            SubstanceId                 = 96,
            AlternateNames              = 97,
            LatinNames                  = 98,
            SubstanceClassNameBR        = 99,
            SubstanceClassNameUS        = 124,
            CASNumber                   = 100,
            RejectComment               = 101,
            DangerousSubstancesDirective = 102,
            HazardStatements            = 103,
            PrecautionaryStatements     = 104,
            SpecialProperties           = 105,
            AdditionalSubstanceText     = 106,
            NotNIRActive                = 108,
            Tags                        = 109,
            SampleId                    = 110,
            BatchId                     = 111,
            SupplierBR                  = 112,
            SupplierUS                  = 125,
            ExpirationDate              = 113,
            ReasonForInclusion          = 114,
            AcquisitionType             = 115,
            OrderDate                   = 116,
            TestReport                  = 117,
            AnalysisCertificate         = 118,
            TestReportNegative          = 119,
            RemoveComment               = 120,
            [ Obsolete ]
            DuplicatedSubstance         = 121,
            AssociatedSubstances        = 126,
#pragma warning restore CS0618 // Type or member is obsolete
        }
    }


    /// <summary>
    /// Abstract base for issue-backed records. Derived types supply their messages through
    /// `GetAllMessages`. `IExtensibleDataObject` keeps data members it doesn't recognise, so they
    /// survive a deserialize/serialize round trip.
    /// </summary>
    [ DataContract (  Name = "Issue", Namespace = "http://www.obrinex.example/cid/substance-structure" ) ]
    [ Serializable ]
    public abstract class Issue : IExtensibleDataObject
    {
        /// <summary>
        /// Matches "text [ID]" where the id is digits or uppercase letters. The greedy first group
        /// takes everything up to the last " [", so "A [B] [C1]" gives name "A [B]" and id "C1".
        /// Lowercase ids do not match.
        /// </summary>
        private const string NAME_ID_REGEX = @"^(.*) \[([0-9A-Z]+)\]$";

        public abstract List<Message> GetAllMessages ( MessageType string_type );

        #region Public properties

        [ DataMember ( Order = 0 ) ]
        public ProjectType OriginProject
        {
            get;
            internal set;
        }


        [ DataMember ]
        public int IssueId
        {
            get;
            private set;
        }


        [ DataMember ]
        public int? ParentIssueId
        {
            get;
            private set;
        }


        [ DataMember ]
        public string Subject
        {
            get;
            internal set;
        }


        [ DataMember ]
        public string Description
        {
            get;
            internal set;
        }


        [ DataMember ]
        public string Release
        {
            get;
            internal set;
        }


        [ DataMember ]
        public string SubstanceClassId
        {
            get;
            internal set;
        }


        [ DataMember ]
        public string SubstanceClassName
        {
            get;
            internal set;
        }


        [ DataMember ]
        public string Monograph
        {
            get;
            internal set;
        }


        [ DataMember ]
        public string Tags
        {
            get;
            internal set;
        }


        [ DataMember ]
        public string Author
        {
            get;
            internal set;
        }


        [ DataMember ]
        public PriorityType Priority
        {
            get;
            internal set;
        }


        [ DataMember ]
        public AssignedToType AssignedTo
        {
            get;
            internal set;
        }


        [ DataMember ]
        public DateTime StartDate
        {
            get;
            internal set;
        }


        [ DataMember ]
        public DateTime UpdatedOn
        {
            get;
            internal set;
        }


        [ DataMember ]
        public DateTime CreatedOn
        {
            get;
            internal set;
        }


        [ DataMember ]
        public bool NotNIRActive
        {
            get;
            internal set;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// `OriginProject` is set first because `IsPrimarySubstanceStructure`, read several times
        /// below, derives from it. Missing Redmine dates become `DateTime.MinValue`.
        /// </summary>
        protected Issue ( RedmineIssue issue )
        {
            OriginProject           = (ProjectType) issue.Project.Id;
            IssueId                 = issue.Id;
            ParentIssueId           = issue.ParentIssue?.Id;
            StartDate               = issue.StartDate.GetValueOrDefault();
            UpdatedOn               = issue.UpdatedOn.GetValueOrDefault();
            CreatedOn               = issue.CreatedOn.GetValueOrDefault();
            Author                  = issue.Author.Name;
            Subject                 = issue.Subject;
            Description             = issue.Description;
            // `Enum.Parse` accepts the numeric id string and yields that value even if no member
            // has it.
            Priority                = (PriorityType) Enum.Parse ( typeof ( PriorityType ), issue.Priority.Id.ToString() );

            try
            {
                if ( IsPrimarySubstanceStructure )
                {
                    // Parses the assignee id as a number. An unassigned issue falls back to the
                    // name of the `Nobody` member.
                    AssignedTo = (AssignedToType) Enum.Parse ( typeof ( AssignedToType ), issue.AssignedTo?.Id.ToString() ?? AssignedToType.Nobody.ToString() );
                }
                else
                {
                    // Translates between enums by name. For example, id 148 becomes
                    // `International.AssignedToType.Chemometrics`, its name "Chemometrics" is
                    // parsed into the primary `AssignedToType`, and an id with no international
                    // member stays a numeric string.
                    AssignedTo = (AssignedToType) Enum.Parse ( typeof ( AssignedToType ), ( (International.AssignedToType) ( issue.AssignedTo?.Id ?? (int) International.AssignedToType.Nobody ) ).ToString() );
                }
                // Parsed ids that match no member collapse into `Named`.
                if ( !Enum.IsDefined ( typeof ( AssignedToType ), AssignedTo ) )
                {
                    AssignedTo = AssignedToType.Named;
                }
            }
            catch ( FormatException ) // in case of unassigned issues
            {
                AssignedTo = AssignedToType.Named;
            }

            Release                 = issue.FixedVersion?.Name;

            // Primary projects read one class-name field. Others read the Brazil or US field, so
            // an unsupported project type throws here.
            var substance_class_name = IsPrimarySubstanceStructure ? RedmineApi.GetValue (  issue, CustomFieldType.SubstanceClassName ) : RedmineApi.GetValue (  issue, International.GetSubstanceClassField ( OriginProject ) );

            // A class value without the " [ID]" suffix aborts construction with `FormatException`.
            if ( !Regex.IsMatch ( substance_class_name, NAME_ID_REGEX ) )
            {
                throw new FormatException ( string.Format ( "Invalid Substance Class name: {0}", substance_class_name ) );
            }

            // Example: "Alkaloids [AB12]" gives `SubstanceClassId` "AB12" and `SubstanceClassName`
            // "Alkaloids".
            SubstanceClassId        = Regex.Match ( substance_class_name, NAME_ID_REGEX ).Groups[2].Value;
            SubstanceClassName      = Regex.Match ( substance_class_name, NAME_ID_REGEX ).Groups[1].Value;
            // Non-primary projects get an empty `Monograph` rather than a field lookup.
            Monograph               = IsPrimarySubstanceStructure ? RedmineApi.GetValue (  issue, CustomFieldType.Monograph ) : string.Empty;
            Tags                    = IsPrimarySubstanceStructure ? RedmineApi.GetValue (  issue, CustomFieldType.Tags ) : RedmineApi.GetValue (  issue, International.CustomFieldType.Tags );

            // Only the exact text "1" counts as true. Anything else, including empty, is false.
            NotNIRActive            = IsPrimarySubstanceStructure ? RedmineApi.GetValue (  issue, CustomFieldType.NotNIRActive ) == "1" : RedmineApi.GetValue (  issue, International.CustomFieldType.NotNIRActive ) == "1";
        }


        /// <summary>
        /// Walks every instance property of the runtime type, public or not, and replaces null
        /// strings with `string.Empty`. Non-string properties and non-null strings are left alone.
        /// </summary>
        public void CleanNullStrings()
        {
            var fields = GetType().GetProperties ( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );

            foreach ( var field in fields )
            {
                if ( field.PropertyType == typeof ( string ) )
                {
                    var val = (string) field.GetValue ( this, null );

                    if ( val == null )
                    {
                        val = string.Empty;
                        field.SetValue ( this, val );
                    }
                }
            }
        }


        /// <summary>
        /// Removes every carriage return, then trims spaces, tabs and line feeds at both ends. For
        /// example, " a\r\nb \r\n" becomes "a\nb". Inner line feeds stay.
        /// </summary>
        public void CleanAllStrings()
        {
            var chars_to_trim = new[] { ' ', '\t', '\n' };

            var fields = GetType().GetProperties ( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );

            foreach ( var field in fields )
            {
                if ( field.PropertyType == typeof ( string ) )
                {
                    var val = (string) field.GetValue ( this, null );

                    if ( val != null )
                    {
                        val = val.Replace ( "\r", string.Empty ).Trim ( chars_to_trim );
                        field.SetValue ( this, val );
                    }
                }

                // `List<string>` properties are cleaned element by element in place, and null
                // elements are skipped.
                if ( field.PropertyType == typeof ( List<string> ) )
                {
                    var list = (List<string>) field.GetValue ( this, null );
                    if ( list != null )
                    {
                        for ( int i = 0; i < list.Count; i++ )
                        {
                            if ( list[ i ] != null )
                            {
                                list[ i ] = list[ i ].Replace ( "\r", string.Empty ).Trim ( chars_to_trim );
                            }
                        }
                    }

                    field.SetValue ( this, list );
                }
            }
        }


        /// <summary>
        /// Returns the subject without a trailing " [ID]". For example, "Caffeine [X1]" gives
        /// "Caffeine". A subject that does not match is returned unchanged.
        /// </summary>
        public string GetPrimaryName()
        {
            if ( Regex.IsMatch ( Subject, NAME_ID_REGEX ) )
            {
                return Regex.Match ( Subject, NAME_ID_REGEX ).Groups[1].Value;
            }
            return Subject;
        }


        /// <summary>
        /// Hashes by Redmine issue id alone, so instances with the same `IssueId` share a hash
        /// value.
        /// </summary>
        public override int GetHashCode()
        {
            return IssueId;
        }


        public void SetSubject ( string subject )
        {
            Subject = subject;
        }


        /// <summary>
        /// Changes only the name. `SubstanceClassId` keeps the id parsed in the constructor.
        /// </summary>
        public void SetSubstanceClass ( string substance_class )
        {
            SubstanceClassName = substance_class;
        }


        public void SetMonograph ( string monograph )
        {
            Monograph = monograph;
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Excluded from `[Serializable]` binary serialization. Only the data-contract path uses it
        /// through `ExtensionData`.
        /// </summary>
        [ NonSerialized ]
        private ExtensionDataObject data;


        public virtual ExtensionDataObject ExtensionData
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
            }
        }

        #endregion

        /// <summary>
        /// Re-evaluated on every read from `OriginProject`, so it is valid only after the
        /// constructor has assigned that property.
        /// </summary>
        public bool IsPrimarySubstanceStructure => RedmineApi.IsPrimarySubstanceStructure ( OriginProject );
    }
}
