/*
 * Holds one classification model of a parent Structure: its ids, name, usage type, PCA parameters
 * and a set of Classifications, each of which reaches Samples through Substances and their
 * Identities. Lookups by sample, substance or classification id go through _UpdateCache, which
 * walks that hierarchy once, fills nine dictionaries and sets, and throws on any duplicate id. The
 * handler on Classifications.CollectionChanged clears the id and key dictionaries and _substances.
 * Because _UpdateCache rebuilds everything when any of its fields is null, any change to the set
 * leads to a full rebuild on the next lookup. Parent is not a data member, so after
 * deserialization SetParent and SetParents have to run before ModelClasses or the classification
 * parents are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

using Obrinex.Unix;

using Obrinex.Spectroscopy.Method;
using Obrinex.Chemometrics;
using Obrinex.Chemometrics.Method.PCA;
using Obrinex.Chemometrics.CID.Validation;

namespace Obrinex.Chemometrics.CID.ModelStructure
{
    /// <summary>
    /// Implements %Model
    /// </summary>
    [DataContract (Name="Model", Namespace="http://www.obrinex.com/cid/model-structure")]
    public class Model : IExtensibleDataObject
    {
        /// <summary>
        /// Unknown XML elements read by DataContractSerializer are kept here through
        /// IExtensibleDataObject, so they are written back on the next save.
        /// </summary>
        [NonSerialized]
        private ExtensionDataObject extension_data;

        /// <summary>
        /// Maps a sample id to the id of the classification holding it; built by _UpdateCache.
        /// </summary>
        [NonSerialized]
        private Dictionary <string, string> _sample_classification_relations;

        /// <summary>
        /// Maps a classification id to its sample ids; _UpdateCache adds an entry for every
        /// classification, even one without samples.
        /// </summary>
        [NonSerialized]
        private Dictionary <string, HashSet <string>> _classification_sample_relations;

        /// <summary>
        /// Maps a classification id to its substance ids; like the sample relation, every
        /// classification gets an entry.
        /// </summary>
        [NonSerialized]
        private Dictionary <string, HashSet <string>> _classification_substance_relations;

        /// <summary>
        /// Maps a sample id to the id of the substance whose identities contain it.
        /// </summary>
        [NonSerialized]
        private Dictionary <string, string> _sample_substance_relations;

        /// <summary>
        /// Maps a substance id to the id of its classification; IsSameClassification uses it when
        /// an id names a substance rather than a sample.
        /// </summary>
        [NonSerialized]
        private Dictionary <string, string> _substance_classification_relations;

        [NonSerialized]
        private Dictionary <string, Substance> _substances;

        [NonSerialized]
        private Dictionary <string, Sample> _samples;

        /// <summary>
        /// Built lazily by ClassificationIdDictionary, not by _UpdateCache, and cleared by the
        /// Classifications change handler.
        /// </summary>
        [NonSerialized]
        private Dictionary <string, Classification> _classification_id_dict;

        [NonSerialized]
        private Dictionary <string, Classification> _classification_key_dict;

        /// <summary>
        /// Maps each sample id to its IdentitySampleId, or to itself when that is null or empty.
        /// </summary>
        [NonSerialized]
        private Dictionary <string, string> _identities;

        /// <summary>
        /// Ids of samples whose Parent reports NoId.
        /// </summary>
        [NonSerialized]
        private HashSet <string> _noids;

        /// <summary>
        /// Id is the only input to GetHashCode, and Equals compares it first.
        /// </summary>
        [DataMember (Order = 0)]
        public string Id { get; private set; }

        [DataMember (Order = 1)]
        public string Key { get; private set; }

        [DataMember (Order = 2)]
        public string Name { get; set; }

        [DataMember (Order = 3)]
        public string OriginalName { get; set; }

        [DataMember (Order = 4)]
        public ModelUsageType ModelUsage { get; set; }

        [DataMember (Order = 5)]
        public PcaModel ModelParameter { get; set; }

        [DataMember (Order = 6)]
        public ObservableHashSet <Classification> Classifications { get; private set; }

        [DataMember (Order = 7)]
        public HashSet <string> ExcludedCalibrationSpectrumIds { get; set; }

        [DataMember (Order = 8)]
        public HashSet <string> ExcludedValidationSpectrumIds { get; set; }

        [DataMember (Order = 9)]
        public PermissibleMisclassifications PermissibleMisclassifications { get; set; }

        /// <summary>
        /// Not a data member, so it is null after deserialization until SetParent runs.
        /// </summary>
        public Structure Parent { get; private set; }

        public virtual ExtensionDataObject ExtensionData
        {
            get { return extension_data; }
            set { extension_data = value; }
        }

        /// <summary>
        /// DataContractSerializer does not call this constructor, which is why _OnDeserialized
        /// attaches the change handler again. The exclusion sets start as null, and Equals treats
        /// null as different from an empty set.
        /// </summary>
        private Model ()
        {
            Id              = String .Empty;
            Key             = String .Empty;
            Name            = String .Empty;
            ModelUsage      = ModelUsageType .Unassigned;
            Classifications = new ObservableHashSet <Classification> ();
            // Nulling _substances is enough to force a full rebuild in _UpdateCache, because that
            // method refills all of its fields when any one of them is null. Only Add, Remove and
            // Clear called on this ObservableHashSet raise the event.
            Classifications .CollectionChanged += (sender, args) =>
            {
                _classification_id_dict  = null;
                _classification_key_dict = null;
                _substances              = null;
            };

            ExcludedCalibrationSpectrumIds = null;
            ExcludedValidationSpectrumIds  = null;
        }

        /// <summary>
        /// Runs after DataContractSerializer has filled the object without running a constructor,
        /// so the handler the constructor would attach is added here. Without it, changes to a
        /// loaded model's Classifications would leave the caches stale.
        /// </summary>
        [OnDeserialized]
        private void
        _OnDeserialized (StreamingContext context)
        {
            // If the stream held no Classifications, the property stays null and no handler is
            // attached.
            if (Classifications == null)
                return;

            Classifications .CollectionChanged += (sender, args) =>
            {
                _classification_id_dict  = null;
                _classification_key_dict = null;
                _substances              = null;
            };
        }

        /// <summary>
        /// %Model constructor.
        /// </summary>
        /// <param name="parent">A reference to the parent CID model structure</param>
        /// <param name="id">Unique identifier of this model</param>
        /// <param name="key">Unique key identifying this model</param>
        /// <param name="name">Human readable name for this model</param>
        public Model (Structure parent, string id, string key, string name)
            : this ()
        {
            Parent = parent;
            Id     = id;
            Key    = key;
            Name   = name;
        }

        /// <summary>
        /// Hashes only Id, which stays consistent with Equals because Equals also requires equal
        /// Ids.
        /// </summary>
        public override int GetHashCode ()
        {
            return Id .GetHashCode ();
        }

        /// <summary>
        /// Sets %Model's parent.
        /// </summary>
        /// <param name="parent">Parent CID model structure of this %Model</param>
        internal void
        SetParent (Structure parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Each classification first sets the parents of its own children and then receives this
        /// model as its parent.
        /// </summary>
        internal void
        SetParents ()
        {
            if (Classifications == null)
                return;

            foreach (Classification c in Classifications)
            {
                c .SetParents ();
                c .SetParent (this);
            }
        }

        /// <summary>
        /// Compares the ids, names, usage and the three sets by content. ModelParameter,
        /// PermissibleMisclassifications and Parent are not compared. A null exclusion set differs
        /// from an empty one.
        /// </summary>
        public override bool
        Equals (System. Object obj)
        {
            Model m = obj as Model;

            if (m == null)
                return false;

            if (!Id .Equals (m .Id) ||
                !Key .Equals (m .Key) ||
                !Name .Equals (m .Name) ||
                OriginalName != m .OriginalName ||
                !ModelUsage .Equals (m .ModelUsage))
            {
                return false;
            }

            if (Classifications == null && m .Classifications != null)
                return false;

            if (Classifications != null && !Classifications .SetEquals (m .Classifications))
                return false;

            if (ExcludedCalibrationSpectrumIds == null && m .ExcludedCalibrationSpectrumIds != null)
                return false;

            if (ExcludedCalibrationSpectrumIds != null && (m .ExcludedCalibrationSpectrumIds == null || !ExcludedCalibrationSpectrumIds .SetEquals (m .ExcludedCalibrationSpectrumIds)))
                return false;

            if (ExcludedValidationSpectrumIds == null && m .ExcludedValidationSpectrumIds != null)
                return false;

            if (ExcludedValidationSpectrumIds != null && (m .ExcludedValidationSpectrumIds == null || !ExcludedValidationSpectrumIds .SetEquals (m .ExcludedValidationSpectrumIds)))
                return false;

            return true;
        }

        /// <summary>
        /// Determines whether two sample IDs belong to the same Classification.
        /// </summary>
        /// <returns><c>true</c>, if same classification, <c>false</c> otherwise.</returns>
        /// <param name="id1">First sample ID.</param>
        /// <param name="id2">Second sample ID.</param>
        public bool
        IsSameClassification (string id1, string id2)
        {
            // Each id may name either a sample or a substance. An id matching neither makes the
            // result false rather than throwing.
            _UpdateCache ();

            if ((!_samples .ContainsKey (id1) && !_substances .ContainsKey (id1)) ||
                (!_samples .ContainsKey (id2) && !_substances .ContainsKey (id2)))
            {
                return false;
            }

            // Samples are looked up first. For example, sample "S1" in classification "C1" and
            // substance "X" in "C1" give "C1" on both sides, so the result is true.
            string classification_id1 = _samples .ContainsKey (id1) ? _sample_classification_relations [id1] : _substance_classification_relations [id1];
            string classification_id2 = _samples .ContainsKey (id2) ? _sample_classification_relations [id2] : _substance_classification_relations [id2];

            return classification_id1 == classification_id2;
        }

        /// <summary>
        /// Determines whether this model contains a Sample with the specified sample_id.
        /// </summary>
        /// <returns><c>true</c> if this Sample is contained, <c>false</c> if it is not.</returns>
        /// <param name="sample_id">Sample ID.</param>
        public bool ContainsSample (string sample_id)
        {
            _UpdateCache ();

            // Matches sample ids only, so a substance id gives false.
            return _sample_classification_relations .ContainsKey (sample_id);
        }

        /// <summary>
        /// Determines whether a sample with the specified sample_id and specified classification_id
        /// is contained in this model.
        /// </summary>
        /// <returns><c>true</c> if this Sample is contained, <c>false</c> if it is not.</returns>
        /// <param name="classification_id">Classification ID.</param>
        /// <param name="sample_id">Sample ID.</param>
        public bool ContainsSample (string classification_id, string sample_id)
        {
            _UpdateCache ();

            // Unlike the one-argument overload, an unknown classification id throws instead of
            // returning false.
            if (!_classification_sample_relations .ContainsKey (classification_id))
            {
                throw new System.Collections.Generic.KeyNotFoundException (string .Format (Catalog .GetString ("Cannot find Classification ID {0} in Model '{1}'."),
                                                                                            classification_id, Name));
            }

            return _classification_sample_relations [classification_id] .Contains (sample_id);
        }

        /// <summary>
        /// Returns one sample ID of the classification.
        /// </summary>
        /// <returns>Sample ID.</returns>
        /// <param name="classification_id">Classification ID.</param>
        public string GetFirstSampleId (string classification_id)
        {
            _UpdateCache ();

            if (!_classification_sample_relations .ContainsKey (classification_id))
            {
                throw new System.Collections.Generic.KeyNotFoundException (string .Format (Catalog .GetString ("Cannot find Classification ID {0} in Model '{1}'."),
                                                                                            classification_id, Name));
            }

            // Enumerable.First throws InvalidOperationException when the classification has no
            // samples. Which sample comes first depends on HashSet enumeration order.
            return _classification_sample_relations [classification_id] .First ();
        }

        public string GetSampleNameInfo (string sample_id)
        {
            _UpdateCache ();

            // An unknown sample id is returned unchanged as its own name. A known one resolves to
            // its substance's name through GetSubstanceNameInfo.
            if (!_sample_substance_relations .ContainsKey (sample_id))
                return sample_id;

            return GetSubstanceNameInfo (_sample_substance_relations [sample_id]);
        }

        /// <summary>
        /// Retrieve the classification for a specific classification ID
        /// </summary>
        /// <returns>Classification</returns>
        /// <param name="classification_id">Classification ID.</param>
        public Classification GetClassification (string classification_id)
        {
            // Relies on ClassificationIdDictionary rather than _UpdateCache, so duplicate
            // classification ids fail in ToDictionary with an ArgumentException.
            if (!ClassificationIdDictionary .ContainsKey (classification_id))
            {
                throw new System.Collections.Generic.KeyNotFoundException (
                    string .Format (Catalog .GetString ("Cannot find Classification with ID {0} in Model '{1}'."), classification_id, Name));
            }

            return ClassificationIdDictionary [classification_id];
        }

        public string GetSubstanceNameInfo (string substance_id)
        {
            _UpdateCache ();

            // An unknown substance id is returned unchanged.
            if (!_substance_classification_relations .ContainsKey (substance_id))
                return substance_id;

            string classification_id = _substance_classification_relations [substance_id];

            // Goes from the substance to its classification and back to the Substance object to
            // read PrimaryNameInfo.
            return GetClassification (classification_id) .GetSubstance (substance_id) .PrimaryNameInfo;
        }

        /// <summary>
        /// Returns the classification ID containing the specified sample.
        /// </summary>
        /// <returns>Classification ID.</returns>
        /// <param name="sample_id">Sample ID.</param>
        public string GetClassificationId (string sample_id)
        {
            _UpdateCache ();

            // Throws for an unknown sample, unlike ContainsSample, which returns false.
            if (!_sample_classification_relations .ContainsKey (sample_id))
            {
                throw new System.Collections.Generic.KeyNotFoundException (
                    string .Format (Catalog .GetString ("Cannot find Sample with ID {0} in Model '{1}'."), sample_id, Name));
            }

            return _sample_classification_relations [sample_id];
        }

        public IEnumerable <string> GetAllSampleIds (string classification_id)
        {
            HashSet <string> sample_ids = new HashSet <string> ();

            // Walks the classification's hierarchy directly instead of the cache. A duplicate
            // sample id within the classification throws even if _UpdateCache has not been run.
            foreach (Sample sample in GetClassification (classification_id) .Substances .SelectMany (s => s .Identities) .SelectMany (i => i .Samples))
            {
                if (!sample_ids .Add (sample .Id))
                {
                    throw new System .Exception (string .Format (Catalog .GetString ("Sample with ID {0} is not unique in Model '{1}'."), sample .Id, Name));
                }
            }

            return sample_ids;
        }

        /// <summary>
        /// Retrieves the Sample with the specified sample_id.
        /// </summary>
        /// <returns>The sample.</returns>
        /// <param name="sample_id">Sample identifier.</param>
        public Sample GetSample (string sample_id)
        {
            _UpdateCache ();

            if (!_samples .ContainsKey (sample_id))
            {
                throw new System.Collections.Generic.KeyNotFoundException (string .Format (Catalog .GetString ("Cannot find Sample ID {0}."), sample_id));
            }

            return _samples [sample_id];
        }

        public IEnumerable <ModelClass> ModelClasses
        {
            get
            {
                // Filters the Parent's model classes for those whose ModelIds list this model.
                // Count forces one evaluation, and the returned query runs again each time the
                // caller enumerates it.
                IEnumerable <ModelClass> model_classes = Parent .ModelClasses .Where (mc => mc .ModelIds .Contains (Id));

                if (model_classes .Count () == 0)
                {
                    throw new System.Exception (
                        string .Format (Catalog .GetString ("Cannot find Model Class with reference to Model with Model ID {0}."), Id));
                }

                return model_classes;
            }
        }

        public IEnumerable <string> CalibrationSampleIds
        {
            get
            {
                HashSet <string> sample_ids = new HashSet <string> ();

                // Walks every classification, substance and identity, and keeps only the samples
                // whose SampleUsage has the Calibration flag.
                foreach (Sample sample in Classifications .SelectMany (c => c .Substances) .SelectMany (s => s .Identities) .SelectMany (i => i .Samples))
                {
                    // Because of the &&, Add runs only for calibration samples. A repeated id
                    // among them throws InvalidDataException, while repeats among other samples
                    // are ignored here.
                    if (sample .SampleUsage .HasFlag (SampleUsageType .Calibration) && !sample_ids .Add (sample .Id))
                    {
                        throw new InvalidDataException (
                            string .Format (Catalog .GetString ("Calibration Sample with ID {0} is not unique in Model '{1}'."), sample .Id, Name));
                    }
                }

                return sample_ids;
            }
        }

        private void
        _UpdateCache ()
        {
            // Locks on this instance, so two threads cannot rebuild the caches at the same time.
            lock (this)
            {
                // Returns early only when all nine structures exist. The change handler nulls
                // _substances, which makes this check fail and starts a rebuild.
                if (_substances != null &&
                    _samples != null &&
                    _sample_substance_relations != null &&
                    _sample_classification_relations != null &&
                    _classification_sample_relations != null &&
                    _classification_substance_relations != null &&
                    _substance_classification_relations != null &&
                    _identities != null &&
                    _noids != null)
                {
                    return;
                }

                // New instances are allocated instead of clearing the old ones. References handed
                // out earlier by Identities or NoIds keep the old contents.
                _substances                         = new Dictionary <string, Substance> ();
                _samples                            = new Dictionary <string, Sample> ();
                _sample_substance_relations         = new Dictionary <string, string> ();
                _sample_classification_relations    = new Dictionary <string, string> ();
                _classification_sample_relations    = new Dictionary <string, HashSet <string>> ();
                _classification_substance_relations = new Dictionary <string, HashSet <string>> ();
                _substance_classification_relations = new Dictionary <string, string> ();
                _identities                         = new Dictionary <string, string> ();
                _noids                              = new HashSet <string> ();

                foreach (Classification classification in Classifications)
                {
                    // A classification id seen twice in the set throws before any of its
                    // substances are added.
                    if (_classification_sample_relations .ContainsKey (classification .Id) ||
                        _classification_substance_relations .ContainsKey (classification .Id))
                    {
                        throw new System .Exception (
                            string .Format (Catalog .GetString ("Classification with ID {0} is not unique in Model '{1}'."), classification .Id, Name));
                    }

                    _classification_sample_relations .Add (classification .Id, new HashSet <string> ());
                    _classification_substance_relations .Add (classification .Id, new HashSet <string> ());

                    foreach (Substance substance in classification .Substances)
                    {
                        // Substance ids must be unique across the whole model, not just within one
                        // classification.
                        if (_substances .ContainsKey (substance .Id))
                        {
                            throw new System .Exception (
                                string .Format (Catalog .GetString ("Substance with ID {0} is not unique in Model '{1}'."), substance .Id, Name));
                        }

                        _substances .Add (substance .Id, substance);

                        if (_substance_classification_relations .ContainsKey (substance .Id))
                        {
                            throw new System .Exception (
                                string .Format (Catalog .GetString ("Substance with ID {0} is not unique in Model '{1}'."), substance .Id, Name));
                        }

                        _substance_classification_relations .Add (substance .Id, classification .Id);
                        _classification_substance_relations [classification .Id] .Add (substance .Id);

                        foreach (Sample sample in substance .Identities .SelectMany (i => i .Samples))
                        {
                            // Sample ids must also be unique model-wide, across all
                            // classifications and substances.
                            if (_samples .ContainsKey (sample .Id))
                            {
                                throw new System .Exception (
                                    string .Format (Catalog .GetString ("Sample with ID {0} is not unique in Model '{1}'."), sample .Id, Name));
                            }

                            _samples .Add (sample .Id, sample);

                            if (_sample_substance_relations .ContainsKey (sample .Id))
                            {
                                throw new System .Exception (
                                    string .Format (Catalog .GetString ("Sample with ID {0} is not unique in Model '{1}'."), sample .Id, Name));
                            }

                            _sample_substance_relations .Add (sample .Id, substance .Id);

                            if (_sample_classification_relations .ContainsKey (sample .Id))
                            {
                                throw new System .Exception (
                                    string .Format (Catalog .GetString ("Sample with ID {0} is not unique in Model '{1}'."), sample .Id, Name));
                            }

                            _sample_classification_relations .Add (sample .Id, classification .Id);
                            _classification_sample_relations [classification .Id] .Add (sample .Id);

                            // For example, a sample "S2" with IdentitySampleId "S1" maps to "S1",
                            // while "S1" with an empty IdentitySampleId maps to itself.
                            if (string .IsNullOrEmpty (sample .IdentitySampleId))
                                _identities .Add (sample .Id, sample .Id);
                            else
                                _identities .Add (sample .Id, sample .IdentitySampleId);

                            if (sample .Parent .NoId)
                                _noids .Add (sample .Id);
                        }
                    }
                }
            }
        }

        public Dictionary <string, Classification> ClassificationIdDictionary
        {
            get
            {
                // Built on first use and kept until the change handler clears it. ToDictionary
                // throws ArgumentException when two classifications share an Id.
                if (_classification_id_dict == null)
                    _classification_id_dict = Classifications .ToDictionary (c => c .Id);

                return _classification_id_dict;
            }
        }

        public Dictionary <string, Classification> ClassificationKeyDictionary
        {
            get
            {
                // Keyed by classification Key, so duplicate keys throw in the same way as
                // duplicate ids.
                if (_classification_key_dict == null)
                    _classification_key_dict = Classifications .ToDictionary (c => c .Key);

                return _classification_key_dict;
            }
        }

        public Dictionary <string, string> Identities
        {
            get
            {
                // Returns the cache instance itself, not a copy, so changes made by the caller go
                // into the cache.
                _UpdateCache ();

                return _identities;
            }
        }

        public IEnumerable <string> NoIds
        {
            get
            {
                _UpdateCache ();

                return _noids;
            }
        }

        public Substance GetSubstance (string substance_id)
        {
            _UpdateCache ();

            // Searches substances model-wide, whatever their classification.
            if (!_substances .ContainsKey (substance_id))
            {
                throw new System.Collections.Generic.KeyNotFoundException (
                    string .Format (Catalog .GetString ("Cannot find Substance with ID {0} in Model '{1}'."), substance_id, Name));
            }

            return _substances [substance_id];
        }

        public bool ContainsSubstance (string substance_id)
        {
            _UpdateCache ();

            return _substances .ContainsKey (substance_id);
        }

        public bool ContainsSubstance (string classification_id, string substance_id)
        {
            _UpdateCache ();

            // Throws for an unknown classification id, while an unknown substance id just gives
            // false.
            if (!_classification_substance_relations .ContainsKey (classification_id))
            {
                throw new System.Collections.Generic.KeyNotFoundException (
                    string .Format (Catalog .GetString ("Cannot find Classification ID {0} in Model '{1}'."), classification_id, Name));
            }

            return _classification_substance_relations [classification_id] .Contains (substance_id);
        }
    }
}
