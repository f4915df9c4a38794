/*
 * Holds a serializable set of substances, each with its samples, names, class data and messages,
 * and answers lookups by substance, sample and class ID. ID lookups go through _UpdateCache, which
 * builds three dictionaries from the substance sets under a lock; adding a substance clears one of
 * them, so the next lookup rebuilds all three. The Check methods walk the active substances and
 * report duplicate names or badly formed additional text to the log writer. Write and the Read
 * overloads convert an instance to and from indented XML with DataContractSerializer, and every
 * file, byte, stream and HTTP reader ends in the stream reader, which also fills in default origin
 * projects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Net;
using System.Net.Http;

using Obrinex.Common.I18n;
using Obrinex.Common.LogWriter;
using Obrinex.Spectroscopy;
using Obrinex.Unix;

namespace Obrinex.Chemometrics.CID.SubstanceStructure
{
    /// <summary>
    /// Identity rests on the Guid alone: Equals and GetHashCode ignore the contents, so two
    /// instances with the same Guid are equal even when their substances differ.
    /// </summary>
    [Serializable]
    [DataContract(Name = "Structure", Namespace = "http://www.obrinex.com/cid/substance-structure")]
    public class Structure : IStructure, IExtensibleDataObject
    {
        /// <summary>
        /// Keeps XML content the serializer did not recognise, exposed through ExtensionData, so
        /// that it is written back out when the object is serialized again.
        /// </summary>
        [NonSerialized]
        ExtensionDataObject              extension_data;

        [NonSerialized]
        internal const CatalogLocale.LocaleType DEFAULT_LOCALE = CatalogLocale.LocaleType.en_GB;

        // additional members for caching

        [NonSerialized]
        Dictionary<string, Substance>    _substances;

        /// <summary>
        /// Maps sample ID to sample and is built only from active substances, together with the
        /// substance cache; it stays null until the first lookup that calls _UpdateCache.
        /// </summary>
        [NonSerialized]
        Dictionary<string, Sample>       _samples;

        /// <summary>
        /// Maps each sample ID to the ID of the active substance that owns it; IsSameSubstance
        /// reads it.
        /// </summary>
        [NonSerialized]
        Dictionary<string, string>       _sample_substance_relations;

        [DataMember(Order = 0)]
        public CatalogLocale.LocaleType  Locale { get; set; }

        /// <summary>
        /// Starts false and only ever turns true, through MarkAsTranslated; nothing in this class
        /// resets it.
        /// </summary>
        [DataMember(Order = 1)]
        public bool                      IsTranslated { get; private set; }

        /// <summary>
        /// Local time from DateTime.Now, set in the constructor; GetNewInstance gives its copy a
        /// fresh timestamp instead of copying this one.
        /// </summary>
        [DataMember(Order = 2)]
        public DateTime                  Timestamp { get; private set; }

        [DataMember(Order = 3)]
        public Guid                      Guid { get; private set; }

        [DataMember(Order = 4)]
        public ProjectType               OriginProject { get; internal set; }

        [DataMember(Order = 5)]
        public HashSet<Substance>        Substances { get; private set; }

        /// <summary>
        /// Can be null after deserialization, because DataContractSerializer does not run the
        /// constructor and an XML file without this member leaves it unset; the readers below
        /// therefore check it for null.
        /// </summary>
        [DataMember(Order = 6)]
        public HashSet<Substance>        DeactivatedSubstances { get; private set; }

        public bool IsPrimarySubstanceStructure { get { return RedmineApi.IsPrimarySubstanceStructure( OriginProject ); } }

        public IEnumerable<Substance> AllSubstances
        {
            get
            {
                // Union drops duplicates under Substance's own equality, so a substance held in
                // both sets is yielded once.
                return DeactivatedSubstances == null ?
                    Substances :
                    Substances.Union( DeactivatedSubstances );
            }
        }

        public IEnumerable<Substance> I18nRelevantSubstances
        {
            get
            {
                // Deactivated substances count here only when they have associated issue IDs;
                // GetAllMessages collects its messages from this sequence.
                return DeactivatedSubstances == null ?
                    Substances :
                        Substances.Union( DeactivatedSubstances.Where( s => s.HasAssociatedSubstanceIssueIds ) );
            }
        }

        /// <summary>
        /// Creates an empty structure with a new Guid, the default locale and the primary origin
        /// project.
        /// </summary>
        internal Structure()
        {
            Timestamp = DateTime.Now;
            Guid = Guid.NewGuid();
            Locale = DEFAULT_LOCALE;
            OriginProject = ProjectType.Primary;
            Substances = new HashSet<Substance>();
            DeactivatedSubstances = new HashSet<Substance>();
        }

        /// <summary>
        /// The copy keeps the origin project and locale, takes the caller's guid instead of this
        /// Guid, and gets a new timestamp and IsTranslated false from the constructor; passing
        /// this.Guid yields an instance that Equals this one.
        /// </summary>
        public Structure GetNewInstance( bool clear_substances,
                                                Guid guid )
        {
            var substances = clear_substances ?
                Enumerable.Empty<Substance>() :
                Substances.AsEnumerable();

            // A null deactivated set is read as empty, so the copy always has a non-null
            // DeactivatedSubstances.
            var deactivated_substances = clear_substances || DeactivatedSubstances == null ?
                Enumerable.Empty<Substance>() :
                DeactivatedSubstances.AsEnumerable();

            // The sets are new HashSet objects, so adding to or removing from the copy's sets
            // leaves this instance's sets unchanged.
            Structure new_instance = new Structure()
            {
                OriginProject = this.OriginProject,
                Locale = this.Locale,
                Substances = new HashSet<Substance>( substances ),
                DeactivatedSubstances = new HashSet<Substance>( deactivated_substances ),
                Guid = guid
            };

            return new_instance;
        }

        public void MarkAsTranslated()
        {
            // Marking is allowed once; a second call throws instead of doing nothing.
            if (IsTranslated)
                throw new InvalidOperationException( Catalog.GetString( "The Substance Structure is already marked as translated." ) );

            this.IsTranslated = true;
        }

        public void AddSubstance( Substance substance )
        {
            // HashSet.Add returns false when an equal element is already present, with equality
            // decided by Substance itself.
            bool is_successful = Substances.Add( substance );
            // Clearing just this cache is enough to force a full rebuild, because _UpdateCache
            // returns early only when all three caches are set; the reset happens before the
            // duplicate check, so a failed add also triggers a rebuild.
            _substances = null;

            if (!is_successful)
            {
                throw new ArgumentException( string.Format( Catalog.GetString( "Cannot add Substance {0}. A Substance with same ID is already present (Issue ID {1})." ),
                                               substance.Id,
                                               substance.IssueId ) );
            }
        }

        public void AddDeactivatedSubstance( Substance substance )
        {
            // Creates the set if deserialization left it null.
            if (this.DeactivatedSubstances == null)
                this.DeactivatedSubstances = new HashSet<Substance>();

            bool is_successful = DeactivatedSubstances.Add( substance );
            _substances = null;

            if (!is_successful)
            {
                throw new ArgumentException( string.Format( Catalog.GetString( "Cannot add Substance {0} as deactivated substance. A Substance with same ID is already present (Issue ID {1})." ),
                                               substance.Id,
                                               substance.IssueId ) );
            }
        }

        public Sample GetSample( string sample_id )
        {
            // Builds the caches on first use; this can throw InvalidDataException when substance
            // or sample IDs are not unique.
            _UpdateCache();

            // The ID is passed through SpectrumId.RemoveNoId before the lookup, so the error
            // message shows that result; ContainsSample looks up the ID exactly as given.
            sample_id = SpectrumId.RemoveNoId( sample_id );

            if (!_samples.ContainsKey( sample_id ))
            {
                throw new KeyNotFoundException( string.Format( Catalog.GetString( "Substance Structure does not contain a Sample with ID {0}." ),
                                                               sample_id ) );
            }

            return _samples[sample_id];
        }

        public bool ContainsSubstance( string substance_id )
        {
            // The substance cache covers deactivated substances as well, so this and GetSubstance
            // find them, while GetSubstances and the ID lists below look only at active ones.
            _UpdateCache();

            return _substances.ContainsKey( substance_id );
        }

        public IEnumerable<Substance> GetSubstances( string substance_class_id )
        {
            // Lazy query over active substances, run again on each enumeration, so it reflects
            // later additions.
            var substances = Substances
                .Where( s => s.SubstanceClassId == substance_class_id );

            return substances;
        }

        public IEnumerable<Sample> GetSamples( string substance_class_id )
        {
            // Filters on each sample's own SubstanceClassId, not on the class of its parent
            // substance.
            var samples = Substances
                .SelectMany( s => s.Samples )
                .Where( s => s.SubstanceClassId == substance_class_id );

            return samples;
        }

        public bool ContainsSample( string sample_id )
        {
            _UpdateCache();

            return _samples.ContainsKey( sample_id );
        }

        public IEnumerable<string> GetSampleIds( string substance_id )
        {
            // Throws KeyNotFoundException through GetSubstance when the ID is unknown.
            var substance = GetSubstance( substance_id );

            return substance.GetSampleIds();
        }

        public IEnumerable<string> GetSampleIds()
        {
            // Lists sample IDs of active substances only, in set order.
            return Substances
                .SelectMany( ( Substance substance ) => substance.Samples )
                .Select( ( Sample sample ) => sample.Id );
        }

        public IEnumerable<string> GetSubstanceIds()
        {
            return Substances
                .Select( ( Substance substance ) => substance.Id );
        }

        public IEnumerable<string> GetSubstanceClassIds()
        {
            // Distinct keeps the first occurrence of each class ID, in the enumeration order of
            // the set.
            var class_ids = Substances
                .Select( ( Substance substance ) => substance.SubstanceClassId )
                .Distinct();

            return class_ids;
        }

        public IEnumerable<string> GetSubstanceClassNames()
        {
            var class_names = Substances
                .Select( ( Substance substance ) => substance.SubstanceClassName )
                .Distinct();

            return class_names;
        }

        public IEnumerable<Message> GetAllMessages( Obrinex.Common.I18n.MessageType message_type )
        {
            // Reads from I18nRelevantSubstances, so deactivated substances with issue IDs
            // contribute messages too.
            return I18nRelevantSubstances.SelectMany( ( Substance substance ) => substance.GetAllMessages( message_type ) );
        }

        public IEnumerable<Message> GetAllMessages()
        {
            List<Message> messages = new List<Message>();

            // Queries once for each value of MessageType, so the result is grouped by type in enum
            // order rather than by substance.
            foreach (MessageType message_type in Enum.GetValues( typeof( MessageType ) ))
                messages.AddRange( GetAllMessages( message_type ) );

            return messages;
        }

        public string GetPrimaryName( string substance_id )
        {
            return GetSubstance( substance_id ).GetPrimaryName();
        }

        public string GetPrimaryLatinName( string substance_id )
        {
            // Deactivated substances are found here as well, because GetSubstance uses the full
            // cache.
            var latin_names = GetSubstance( substance_id ).LatinNames;

            // Returns an empty string instead of throwing when the substance has no Latin names.
            if (latin_names == null || latin_names.Count == 0)
                return string.Empty;
            else
                return latin_names[0];
        }

        public List<string> GetAlternativeNames( string substance_id )
        {
            var alt_names   = GetSubstance( substance_id ).AlternativeNames;

            // Returns a new list, so callers can change it without touching the substance.
            return alt_names == null ? new List<string>() : new List<string>( alt_names );
        }

        public List<string> GetAlternativeLatinNames( string substance_id )
        {
            var latin_names = GetSubstance( substance_id ).LatinNames;

            // The first Latin name is the primary one and is left out; for example, a list of
            // three names A, B, C gives B and C, and a list of one name gives an empty list.
            return latin_names == null || latin_names.Count < 2 ?
                new List<string>() :
                latin_names.GetRange( 1, latin_names.Count - 1 );
        }

        public string GetAdditionalInfo( string substance_id )
        {
            return GetSubstance( substance_id ).AdditionalSubstanceText;
        }

        public string GetBAKMarking( string substance_id )
        {
            return GetSubstance(substance_id).BAKMarking;
        }

        public string GetBatchNumber( string sample_id )
        {
            // Goes through GetSample, so the same ID normalisation and KeyNotFoundException apply.
            return GetSample( sample_id ).BatchNumber;
        }

        public string GetSubstanceId( string sample_id )
        {
            // Returns the ID of the sample's Parent substance.
            return GetSample( sample_id ).Parent.Id;
        }

        public string GetSubstanceClassName( string substance_class_id )
        {
            // Matches active substances only; a class used only by deactivated substances is
            // reported as not found.
            var substance_list = Substances.Where( s => s.SubstanceClassId == substance_class_id );

            if (!substance_list.Any())
            {
                string msg =
                    String.Format( Catalog.GetString( "Cannot find Substance Class with Substance Class ID {0}." ),
                                   substance_class_id );
                throw new KeyNotFoundException( msg );
            }

            // Single throws InvalidOperationException when substances of one class carry more than
            // one distinct class name.
            return substance_list.Select( s => s.SubstanceClassName ).Distinct().Single();
        }

        public IEnumerable<Substance> GetModelClassExtensions( string extension_id )
        {
            // A substance matches only when it is flagged as a model class extension and its
            // extension ID list contains the given ID.
            return Substances.Where( ( Substance s ) => s.IsModelClassExtension && s.ModelClassExtensionIds.Contains( extension_id ) );
        }

        public override bool Equals( object obj )
        {
            if (obj == null)
                return false;

            Structure structure = obj as Structure;

            if (structure == null)
                return false;

            // Only the Guid is compared; locale, timestamp and substances play no part.
            return structure.Guid == Guid;
        }

        public override int GetHashCode()
        {
            // Kept in line with Equals so instances work as keys in hash sets and dictionaries.
            return Guid.GetHashCode();
        }

        // methods for internal consistency checks (must be public for unit testing)

        public bool ContainsSubstanceClassId( string substance_class_id )
        {
            // Checks active substances only.
            return Substances.Any( s => s.SubstanceClassId == substance_class_id );
        }

        // methods for name consistency checks

        public Substance GetSubstance( string substance_id )
        {
            // Throws InvalidDataException here when active substance IDs or sample IDs are not
            // unique.
            _UpdateCache();

            // Substances with a null or empty ID are left out of the cache, so they can never be
            // found by ID.
            if (!_substances.ContainsKey( substance_id ))
            {
                throw new KeyNotFoundException( String.Format( Catalog.GetString( "Substance Structure does not contain a Substance with ID {0}." ),
                                                               substance_id ) );
            }

            return _substances[substance_id];
        }

        public bool TestConnection()
        {
            return false;
        }

        public bool CheckSubstanceNames( bool write_log )
        {
            // Maps each name to the first substance seen using it; because HashSet order is not
            // specified, which of two clashing substances is reported as the owner can vary.
            Dictionary<string, string> name_ids = new Dictionary<string, string>();
            foreach (var substance in Substances)
            {
                List<string> all_names = new List<string>();
                all_names.Add( substance.GetPrimaryName() ); // primary name needs to be added as well
                all_names.AddRange( substance.AlternativeNames );

                // A substance that repeats one name across its primary and alternative names
                // clashes with itself and is logged against its own ID.
                foreach (var name in all_names)
                {
                    // Duplicate names are only logged and never change the result; with write_log
                    // false the loop finds duplicates but does nothing with them.
                    if (!name_ids.ContainsKey( name ))
                    {
                        name_ids.Add( name,                                                                 // substance name
                                      substance.Id );                                                       // substance ID
                    }
                    else if (write_log)
                    {
                        string msg = string.Format( Catalog.GetString( "Name '{0}' for Substance with ID {1} is already in use by Substance with ID {2}." ),
                                                    name,
                                                    substance.Id,
                                                    name_ids[name] );

                        LogWriter.AddEntry( LogType.Error, substance.Id, "SubstanceID", substance.GetPrimaryName() + " (IssueID " + substance.IssueId.ToString() + ")", msg );
                    }
                }
            }

            // always return true
            return true;
        }

        public bool CheckLatinNames( bool write_log )
        {
            // Same approach as CheckSubstanceNames, applied to Latin names, and it also returns
            // true in every case.
            Dictionary<string, string> latin_name_ids = new Dictionary<string, string>();
            foreach (var substance in Substances)
            {
                // Substances whose primary Latin name is null or empty are skipped entirely, even
                // when they have further Latin names.
                if (!string.IsNullOrEmpty( substance.GetPrimaryLatinName() )) // skip substances for which no latin name is available
                {
                    foreach (var latin_name in substance.LatinNames)
                    {
                        if (!latin_name_ids.ContainsKey( latin_name ))
                        {
                            latin_name_ids.Add( latin_name,                                                                 // substance name
                                                substance.Id );                                                             // substance ID
                        }
                        else if (write_log)
                        {
                            string msg = string.Format( "Latin name '{0}' for Substance with ID {1} is already in use by Substance with ID {2}",
                                                        latin_name,
                                                        substance.Id,
                                                        latin_name_ids[latin_name] );

                            LogWriter.AddEntry( LogType.Error, substance.Id, "SubstanceID", substance.GetPrimaryName() + " (IssueID " + substance.IssueId.ToString() + ")", msg );
                        }
                    }
                }
            }

            // always return true
            return true;
        }

        public bool CheckAdditionalSubstanceInfos( bool write_log )
        {
            // Unlike the two name checks, this one returns false when any substance fails, and one
            // substance can log up to three entries.
            bool is_ok = true;

            foreach (var substance in Substances)
            {
                if (!string.IsNullOrEmpty( substance.AdditionalSubstanceText ))
                {
                    // A blank line, written as two newlines, becomes two spaces, so the tests
                    // below can look for a single-line delimiter; for example, "Title\n\nBody"
                    // becomes "Title  Body".
                    var text_to_check = substance.AdditionalSubstanceText.Replace( "\n\n", "  " );

                    // check if substance info contains a blank line (which acts as delimiter between title and text)
                    if (!Regex.Match( text_to_check, @"^.+  .+$" ).Success)
                    {
                        // Since . does not match a newline and no Singleline option is set, any
                        // other single newline in the text also makes this regex fail, as does an
                        // empty header or body.
                        is_ok = false;

                        if (write_log)
                        {
                            string msg = Catalog.GetString( "Invalid entry in Additional Substance Info (format: header - empty line - info text)." );
                            LogWriter.AddEntry( LogType.Critical,
                                                           substance.Id,
                                                           "SubstanceID",
                                                           substance.GetPrimaryName() + " (IssueId " + substance.IssueId.ToString() + ")",
                                                           msg );
                        }
                    }

                    // Two parts are required; "Title\n\n\n\nBody" turns into four spaces and
                    // splits into Title, an empty part and Body, three parts in all, and a double
                    // space anywhere in the body likewise adds a part.
                    var split_result = text_to_check.Split( new string[] { "  " }, StringSplitOptions.None );
                    if (split_result.Length != 2) // stuff before title or more than one blank line between title and text
                    {
                        is_ok = false;

                        if (write_log)
                        {
                            string msg = Catalog.GetString( "Invalid number of new lines or empty spaces in Additional Substance Info." );
                            LogWriter.AddEntry( LogType.Critical,
                                                           substance.Id,
                                                           "SubstanceId",
                                                           substance.GetPrimaryName() + " (IssueId " + substance.IssueId.ToString() + ")", msg );
                        }
                    }

                    // curly brackets '{' and '}' are reserved for markup, which is not used in this field
                    if (text_to_check.Contains( "{{" ) || text_to_check.Contains( "}}" ))
                    {
                        // A doubled brace in either direction fails the check, while a single
                        // brace passes.
                        is_ok = false;

                        if (write_log)
                        {
                            string msg = Catalog.GetString( "Invalid character sequence '{{' or '}}' in Additional Substance Info." );
                            LogWriter.AddEntry( LogType.Critical,
                                                           substance.Id,
                                                           "SubstanceId",
                                                           substance.GetPrimaryName() + " (IssueId " + substance.IssueId.ToString() + ")", msg );
                        }
                    }
                }
            }

            return is_ok;
        }

        /// <summary>
        /// Builds all three caches together under a lock on this instance, so concurrent lookups do
        /// not build them twice; duplicate checks run before any dictionary is filled, so a failure
        /// leaves the caches unbuilt and the next lookup throws again.
        /// </summary>
        void _UpdateCache()
        {
            lock (this)
            {
                // Returns only when all three caches exist; clearing any one of them leads to a
                // full rebuild.
                if (_samples != null && _substances != null && _sample_substance_relations != null)
                    return;

                // Skip(1) on each group keeps every copy after the first, so an ID used three
                // times appears twice in the message and the plural count is two.
                var duplicates_substance = Substances.GroupBy( s => s.Id ).SelectMany( g => g.Skip( 1 ) );
                if (duplicates_substance.Any())
                {
                    string msg = string.Format( Catalog.GetPluralString( "Substance with ID {0} is not unique in Substance Structure.", "Substances with IDs {0} are not unique in Substance Structure.", duplicates_substance.Count() ),
                                                string.Join( ",", duplicates_substance.Select( s => s.Id ) ) );

                    throw new InvalidDataException( msg );
                }

                // The duplicate check above covers active substances only; this dictionary is
                // built from active and deactivated ones, without null or empty IDs.
                _substances = AllSubstances.Where( s => !string.IsNullOrEmpty( s.Id ) ).ToDictionary( s => s.Id, s => s );

                // Samples come from active substances only, so samples of deactivated substances
                // cannot be looked up.
                var samples = Substances.SelectMany( s => s.Samples );
                var duplicates = samples.GroupBy( s => s.Id ).SelectMany( g => g.Skip( 1 ) );
                if (duplicates.Any())
                {
                    string msg = string.Format( Catalog.GetPluralString( "Sample with ID {0} is not unique in Substance Structure.", "Samples with IDs {0} are not unique in Substance Structure.", duplicates.Count() ),
                                                string.Join( ",", duplicates.Select( s => s.Id ) ) );

                    throw new InvalidDataException( msg );
                }

                // Safe to build as a dictionary because duplicate sample IDs were rejected just
                // above.
                _samples = samples.ToDictionary( s => s.Id, s => s );

                // Uses the same active substances and samples, so its keys are the same sample IDs
                // as in _samples.
                _sample_substance_relations = new Dictionary<string, string>();
                foreach (var substance in Substances)
                {
                    foreach (var sample in substance.Samples)
                    {
                        _sample_substance_relations.Add( sample.Id, substance.Id );
                    }
                }
            }
        }

        // methods for serialization:

        public virtual ExtensionDataObject ExtensionData
        {
            // Read and written by DataContractSerializer through IExtensibleDataObject.
            get { return extension_data; }
            set { extension_data = value;  }
        }

        public bool IsSameSubstance( string sample_id1, string sample_id2 )
        {
            // Both IDs are looked up exactly as given, without the normalisation GetSample
            // applies.
            _UpdateCache();

            if (!_sample_substance_relations.ContainsKey( sample_id1 ))
            {
                throw new KeyNotFoundException( string.Format( Catalog.GetString( "Cannot find Sample ID {0} in Substance Structure (parameter 1)." ),
                                                               sample_id1 ) );
            }
            if (!_sample_substance_relations.ContainsKey( sample_id2 ))
            {
                throw new KeyNotFoundException( string.Format( Catalog.GetString( "Cannot find Sample ID {0} in Substance Structure (parameter 2)." ),
                                                               sample_id2 ) );
            }

            // True when both samples belong to the same active substance, including when the two
            // IDs are equal.
            return _sample_substance_relations[sample_id1] == _sample_substance_relations[sample_id2];
        }

        public string GetSubstanceClassIds(string substance_class_name)
        {
            // Distinct class IDs of active substances that carry the given class name.
            var substance_class_ids = Substances.Where( s => s.SubstanceClassName == substance_class_name ).Select( s => s.SubstanceClassId ).Distinct();
            if (!substance_class_ids.Any())
            {
                throw new InvalidDataException( Catalog.GetString( "Cannot find Substance Class Name in Substance Structure." ) );
            }

            // The query is lazy, so Any, Count and Single each run it again over the set.
            if (substance_class_ids.Count() > 1)
            {
                throw new InvalidDataException( Catalog.GetString( "Substance Class name is not unique in Substance Structure." ) );
            }

            return substance_class_ids.Single();
        }

        public static void Write( Structure structure,
                                  string file_path )
        {
            // Tabs for indentation, each attribute on its own line and Unix line ends.
            XmlWriterSettings settings = new XmlWriterSettings() { Indent = true,
                                                                   IndentChars = "\t",
                                                                   NewLineOnAttributes = true,
                                                                   NewLineChars = "\n" };
            // XmlWriter.Create with a path creates the file or overwrites an existing one.
            using (XmlWriter xml_writer = XmlWriter.Create( file_path, settings ))
            {
                DataContractSerializer data_contract_serializer = new DataContractSerializer( typeof(Structure) );
                // Writing the start element on its own lets an extra namespace declaration be
                // added to the root before any content is written.
                data_contract_serializer.WriteStartObject( xml_writer, structure );
                // Declares the serialization arrays namespace once on the root with prefix p, so
                // collection items in that namespace can use the prefix instead of repeating the
                // declaration.
                xml_writer.WriteAttributeString( "xmlns", "p", null, "http://schemas.microsoft.com/2003/10/Serialization/Arrays" );
                data_contract_serializer.WriteObjectContent( xml_writer, structure );
                data_contract_serializer.WriteEndObject( xml_writer );
            }
        }

        /// <summary>
        /// All errors, including the SerializationException raised below, come out wrapped in one
        /// Exception whose message contains the inner message.
        /// </summary>
        public static Structure Read( Stream stream )
        {
            try
            {
                // Lifts the reader's default limit on string content length, so long text values
                // such as additional substance info can be read.
                XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas() { MaxStringContentLength = int.MaxValue };

                using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader( stream, quotas ))
                {
                    var serializer = new System.Runtime.Serialization.DataContractSerializer( typeof( Structure ) );
                    // Passing true makes ReadObject check that the root element name and namespace
                    // match the Structure data contract.
                    var structure = (Structure) serializer.ReadObject( reader, true );

                    // A document without a substances element leaves Substances null, because no
                    // constructor runs during deserialization; such a document is rejected here.
                    if (structure == null || structure.Substances == null)
                    {
                        var msg = Catalog.GetString( "Cannot deserialize Substance Structure." );
                        throw new System.Runtime.Serialization.SerializationException( msg );
                    }

                    // An Unknown origin project is replaced with Primary at every level: the
                    // structure, each substance and each sample.
                    if (structure.OriginProject == ProjectType.Unknown)
                        structure.OriginProject = ProjectType.Primary;

                    foreach (var substance in structure.Substances)
                    {
                        if (substance.OriginProject == ProjectType.Unknown)
                            substance.OriginProject = ProjectType.Primary;

                        // Each substance is handed SetParents and then SetParent with the
                        // structure; the caches stay null until the first ID lookup builds them.
                        substance.SetParents( );
                        substance.SetParent( structure );

                        foreach (var sample in substance.Samples)
                        {
                            if (sample.OriginProject == ProjectType.Unknown)
                                sample.OriginProject = ProjectType.Primary;

                            // Called on each sample of the active substances; deactivated
                            // substances and their samples are not handled by this loop.
                            sample.CleanNullStrings( );
                        }
                    }

                    return structure;
                }
            }
            catch (Exception e)
            {
                // Replaces the exception type with a plain Exception and keeps the original as
                // InnerException.
                throw new Exception( string.Format( Catalog.GetString( "Cannot read Substance Structure XML: {0}" ), e.Message ), e );
            }
        }

        /// <summary>
        /// The file is opened read-only with FileShare.Read, so other readers may have it open as
        /// well.
        /// </summary>
        public static Structure Read( string file_path )
        {
            try
            {
                // try twice to read the file
                using (var file_stream = new FileStream( file_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return Read( file_stream );
                }
            }
            catch (Exception)
            {
                // Any failure on the first attempt, including a parse error, leads to a pause of
                // 100 ms and one more attempt; if the second attempt fails, that exception reaches
                // the caller.
                Thread.Sleep( 100 );
                using (var file_stream = new FileStream( file_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return Read( file_stream );
                }
            }
        }

        /// <summary>
        /// The MemoryStream wraps the given array without copying it and is disposed after reading.
        /// </summary>
        public static Structure Read( byte[] buffer )
        {
            using (MemoryStream stream = new MemoryStream( buffer ))
            {
                return Read( stream );
            }
        }

        public static Task<Structure> ReadAsync( string file_path )
        {
            // Runs the synchronous reader on a thread-pool thread, retry and pause included.
            return Task<Structure>.Run( ( ) => Read( file_path ) );
        }

        public static Task<Structure> ReadAsync( Stream stream )
        {
            // The caller keeps ownership of the stream, and it must stay open until the task
            // finishes.
            return Task<Structure>.Run( ( ) => Read( stream ) );
        }

        public static async Task<Structure> ReadAsync( Uri uri,
                                                       bool verify_server_certificate )
        {
            // A new handler and client are made for each call and the client is disposed in
            // finally.
            HttpClientHandler handler = new HttpClientHandler();

            if (!verify_server_certificate)
            {
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.ServerCertificateCustomValidationCallback = ( _, _, _, _ ) => true;
            }

            var client = new HttpClient( handler );

            try
            {
                // GetAsync buffers the full response body before it returns, by default.
                using (var response = await client.GetAsync( uri ))
                {
                    // Only 200 is accepted, so other success codes such as 204 also throw.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new HttpRequestException( $"The HTTP server returned an error code: {response.StatusCode}" );
                    }

                    // The parse runs on the thread pool through ReadAsync(Stream) while this using
                    // block keeps the stream open until it completes.
                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    {
                        return await Structure.ReadAsync( stream );
                    }
                }
            }
            catch (HttpRequestException e)
            {
                // A TLS validation failure shows up as an HttpRequestException with an
                // AuthenticationException inside; that case is rethrown as an
                // AuthenticationException, and every other request error is rethrown unchanged.
                if (e.InnerException is System.Security.Authentication.AuthenticationException)
                {
                    throw new System.Security.Authentication.AuthenticationException( Catalog.GetString( "Cannot verify server certificate." ), e );
                }

                throw;
            }
            finally
            {
                client?.Dispose();
            }
        }

        public static Structure Read( Uri uri,
                                      bool verify_server_certificate = true )
        {
            // Blocks until the download and parse finish; because .Result is used, any failure
            // arrives wrapped in an AggregateException.
            return Task.Run( async ( ) => await ReadAsync( uri, verify_server_certificate ) ).Result;
        }
    }
}
