/*
 * Describes one model class of a parent Structure: its ids, display settings, the set of model ids
 * it uses and the substance ids it shows or validates. PrimaryModel and Submodels resolve ModelIds
 * against Parent.Models and cache the result on first use. VisibleClassifications goes through the
 * primary model to the classifications that own the visible substances. Write and Read save and
 * load the class with DataContractSerializer. Parent is not saved, so SetParent and SetParents
 * must run after Read before any of these members are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

using Obrinex.Unix;

using Obrinex.Common.Extensions;

using Obrinex.Spectroscopy.Method;

using Obrinex.Chemometrics;
using Obrinex.Chemometrics.CID.Validation;

namespace Obrinex.Chemometrics.CID.ModelStructure
{
    /// <summary>
    /// Implements %ModelClass
    /// </summary>
    [DataContract (Name="ModelClass", Namespace="http://www.obrinex.com/cid/model-structure")]
    public class ModelClass : IExtensibleDataObject
    {
        /// <summary>
        /// Keeps unknown XML elements from a read so that Write emits them again.
        /// </summary>
        [NonSerialized]
        private ExtensionDataObject extension_data;

        /// <summary>
        /// Cached on the first read of PrimaryModel and not reset when ModelIds or Parent changes
        /// later.
        /// </summary>
        [NonSerialized]
        private Model _primary_model;

        /// <summary>
        /// Holds a deferred query rather than a list, so each enumeration filters Parent.Models
        /// again.
        /// </summary>
        [NonSerialized]
        private IEnumerable <Model> _submodels;

        [DataMember (Order = 0)]
        public string Key { get; private set; }

        [DataMember (Order = 1)]
        public string Id { get; private set; }

        [DataMember (Order = 2)]
        public string Name { get; set; }

        [DataMember (Order = 3)]
        public string OriginalName { get; set; }

        [DataMember (Order = 4)]
        public ModelClassType ModelClassType { get; set; }

        [DataMember (Order = 5)]
        public SubstanceType SubstanceType { get; set; }

        [DataMember (Order = 6)]
        public PdfType PdfType { get; set; }

        [DataMember (Order = 7)]
        public bool ValidationDocument { get; set; }

        [DataMember (Order = 8)]
        public string DefaultSupplierName { get; set; }

        [DataMember (Order = 9)]
        public bool AllowInterferences { get; set; }

        [DataMember (Order = 10)]
        public string ExtensionId { get; set; }

        /// <summary>
        /// Ids of models in the parent structure. PrimaryModel, Submodels and
        /// HasAdditionalClassifier each resolve these ids through Parent.
        /// </summary>
        [DataMember (Order = 11)]
        public HashSet <string> ModelIds { get; private set; }

        [DataMember (Order = 12)]
        public HashSet <SubmodelAssignment> SubmodelAssignments { get; private set; }

        [DataMember (Order = 13)]
        public HashSet <string> VisibleSubstanceIds { get; private set; }

        [DataMember (Order = 14)]
        public HashSet <string> ValidationSubstanceIds { get; private set; }

        /// <summary>
        /// Not a data member, so it is null after Read until SetParent runs.
        /// </summary>
        public Structure Parent { get; private set; }

        public virtual ExtensionDataObject ExtensionData
        {
            get { return extension_data; }
            set { extension_data = value; }
        }

        /// <summary>
        /// Not run by DataContractSerializer, so members absent from the XML can stay null after
        /// Read. Equals checks for null before comparing the sets.
        /// </summary>
        private ModelClass ()
        {
            Id                      = String .Empty;
            Key                     = String .Empty;
            Name                    = String .Empty;
            OriginalName            = String .Empty;
            PdfType                 = PdfType .None;
            ValidationDocument      = false;
            SubstanceType           = default (SubstanceType);
            DefaultSupplierName     = String .Empty;
            ExtensionId             = String .Empty;

            ModelIds                = new HashSet <string> ();
            VisibleSubstanceIds     = new HashSet <string> ();
            ValidationSubstanceIds  = new HashSet <string> ();
            SubmodelAssignments     = new HashSet <SubmodelAssignment> ();
        }

        /// <summary>
        /// %ModelClass constructor.
        /// </summary>
        /// <param name="parent">A reference to the parent CID model structure</param>
        /// <param name="id">Unique identifier of this model class</param>
        /// <param name="key">Unique key identifying this model class</param>
        /// <param name="name">Human readable name for this model class</param>
        public ModelClass (Structure parent, string id, string key, string name)
            : this ()
        {
            Parent = parent;
            Id     = id;
            Key    = key;
            Name   = name;
        }

        /// <summary>
        /// Passes this class as parent to each submodel assignment. It does nothing when
        /// SubmodelAssignments was not present in the data.
        /// </summary>
        internal void SetParents ()
        {
            if (SubmodelAssignments == null)
                return;

            foreach (SubmodelAssignment sa in SubmodelAssignments)
            {
                sa .SetParent (this);
            }
        }

        /// <summary>
        /// Sets %ModelClass's parent.
        /// </summary>
        /// <param name="parent">Parent CID model structure of this %ModelClass</param>
        internal void SetParent (Structure parent)
        {
            Parent = parent;
        }

        public IEnumerable <Classification> VisibleClassifications
        {
            get
            {
                // Copies VisibleSubstanceIds so that the filter below uses a snapshot of the ids.
                HashSet <string> visible_substance_ids = new HashSet <string> (VisibleSubstanceIds);

                List <Substance> visible_substances = PrimaryModel .Classifications
                                                                   .SelectMany (c => c .Substances) .Where (s => visible_substance_ids .Contains (s .Id))
                                                                   .ToList ();

                HashSet <Classification> classifications = new HashSet <Classification> ();

                foreach (Substance s in visible_substances)
                {
                    // Each substance contributes its parent classification. The HashSet merges
                    // repeats, so a classification with several visible substances appears once.
                    classifications .Add (s .Parent);
                }

                return classifications;
            }
        }

        public Model PrimaryModel
        {
            get
            {
                if (_primary_model == null)
                {
                    HashSet <string> model_ids = ModelIds;

                    // The query is deferred, so each Count call below enumerates Parent.Models
                    // again.
                    IEnumerable <Model> models = Parent .Models .Where (mid => model_ids .Contains (mid .Id));

                    // Rules for a valid class: at most one Classifier, at most one
                    // ExternalClassifier, never both, and at least one of the two. For example,
                    // one Classifier with two AdditionalClassifiers passes and picks the
                    // Classifier.
                    if (models .Count (m => m .ModelUsage == ModelUsageType .Classifier) > 1)
                        throw new System .Exception (Catalog .GetString ("Model Class contains more than one Models of type Classifier."));

                    if (models .Count (m => m .ModelUsage == ModelUsageType .ExternalClassifier) > 1)
                        throw new System .Exception (Catalog .GetString ("Model Class contains more than one Models of type External Classifier."));

                    if (models .Count (m => m .ModelUsage == ModelUsageType .Classifier) > 0)
                    {
                        if (models .Count (m => m .ModelUsage == ModelUsageType .ExternalClassifier) > 0)
                            throw new System .Exception (Catalog .GetString ("Model Class contains Models of types Classifier and External Classifier."));
                    }

                    if (models .Count (m => m .ModelUsage == ModelUsageType .Classifier || m .ModelUsage == ModelUsageType .ExternalClassifier) == 0)
                        throw new System .Exception (Catalog .GetString ("No primary Model is defined in Model Class."));

                    _primary_model = models .First (m => m .ModelUsage == ModelUsageType .Classifier || m .ModelUsage == ModelUsageType .ExternalClassifier);
                }

                return _primary_model;
            }
        }

        public IEnumerable <Model> Submodels
        {
            get
            {
                if (_submodels == null)
                {
                    HashSet <string> model_ids = ModelIds;

                    IEnumerable <Model> models = Parent .Models .Where (mid => model_ids .Contains (mid .Id));

                    // Keeps only AdditionalClassifier models. PrimaryModel never returns a model
                    // of that usage.
                    _submodels = models .Where (m => m .ModelUsage == ModelUsageType .AdditionalClassifier);
                }

                return _submodels;
            }
        }

        public static void
        Write (ModelClass model_class, string file_path)
        {
            // FileMode.Create overwrites any existing file at the path.
            using (FileStream file_stream = new FileStream (file_path, FileMode .Create))
            {
                DataContractSerializer serializer = new DataContractSerializer (typeof (ModelClass));
                serializer .WriteObject (file_stream, model_class);
            }
        }

        public static ModelClass
        Read (Stream stream)
        {
            // Reads text XML with default reader quotas. Passing true to ReadObject makes the
            // serializer check that the root element matches the ModelClass contract.
            using (XmlDictionaryReader reader = XmlDictionaryReader .CreateTextReader (stream, new XmlDictionaryReaderQuotas ()))
            {
                DataContractSerializer serializer = new DataContractSerializer (typeof (ModelClass));
                ModelClass model_class = (ModelClass) serializer .ReadObject (reader, true);

                // The cast yields null only when the stream holds a nil root, which is turned into
                // an exception here.
                if (model_class == null)
                    throw new System .Exception ("Cannot deserialize ModelClass.");

                return model_class;
            }
        }

        /// <summary>
        /// Reads a %ModelClass from the specified file path.
        /// </summary>
        /// <returns>The ModelClass.</returns>
        /// <param name="file_path">File path.</param>
        public static ModelClass
        Read (string file_path)
        {
            using (Stream stream = new FileStream (file_path, FileMode .Open, FileAccess .Read))
            {
                return Read (stream);
            }
        }

        /// <summary>
        /// Hashes only Id, which agrees with Equals because Equals also requires equal Ids.
        /// </summary>
        public override int GetHashCode ()
        {
            return Id .GetHashCode ();
        }

        /// <summary>
        /// Compares the scalar fields and the four id or assignment sets by content. ModelClassType
        /// and Parent are not compared.
        /// </summary>
        public override bool
        Equals (System. Object obj)
        {
            ModelClass mc = obj as ModelClass;

            if (mc == null)
                return false;

            if (!Id .Equals (mc .Id) ||
                !Key .Equals (mc .Key) ||
                !Name .Equals (mc .Name) ||
                OriginalName != mc .OriginalName ||
                !PdfType .Equals (mc .PdfType) ||
                !ValidationDocument .Equals (mc .ValidationDocument) ||
                !SubstanceType .Equals (mc .SubstanceType) ||
                !DefaultSupplierName .Equals (mc .DefaultSupplierName) ||
                !AllowInterferences .Equals (mc .AllowInterferences) ||
                !ExtensionId .Equals (mc .ExtensionId))
            {
                return false;
            }

            if (ModelIds == null && mc .ModelIds != null)
                return false;

            if (ModelIds != null && !ModelIds .SetEquals (mc .ModelIds))
                return false;

            if (VisibleSubstanceIds == null && mc .VisibleSubstanceIds != null)
                return false;

            if (SubmodelAssignments == null && mc .SubmodelAssignments != null)
                return false;

            if (VisibleSubstanceIds != null && !VisibleSubstanceIds .SetEquals (mc .VisibleSubstanceIds))
                return false;

            if (ValidationSubstanceIds != null && !ValidationSubstanceIds .SetEquals (mc .ValidationSubstanceIds))
                return false;

            if (SubmodelAssignments != null && !SubmodelAssignments .SetEquals (mc .SubmodelAssignments))
                return false;

            return true;
        }

        public bool HasAdditionalClassifier
        {
            get
            {
                // Resolves each id through Parent.GetModel on every call, with no caching, unlike
                // Submodels.
                IEnumerable <Model> models = ModelIds .Select (id => Parent .GetModel (id));

                return models .Any (m => m .ModelUsage == ModelUsageType .AdditionalClassifier);
            }
        }
    }
}
