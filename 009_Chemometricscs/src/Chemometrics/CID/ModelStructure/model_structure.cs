/*
 * Defines the serializable model structure and the lookups over it. Structure owns sets of
 * ModelClass and Model objects plus four spectrum id sets, and answers queries by walking models,
 * their classifications, those classifications' substances and the substances' sample
 * dictionaries. Sample is the leaf data contract: string identifiers plus a back link to its
 * Identity, which is not serialized. Structure is stored as XML through DataContractSerializer:
 * Read deserializes and then calls SetParents to rebuild back links, Write emits indented XML, and
 * Update writes only when the file is missing, unreadable or not Equal to the given structure.
 * Model class lookups go through a lazily built dictionary, and classification lookups through a
 * second one. StringNotation wraps ids in brackets chosen by the kind of id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using Obrinex.Common.I18n;
using Obrinex.Unix;

namespace Obrinex.Chemometrics.CID.ModelStructure
{
    /// <summary>
    /// The contract name and namespace fix the element name and namespace in the XML, so changing
    /// either changes what existing files must contain to be read back.
    /// </summary>
    [DataContract(Name = "Sample", Namespace = "http://www.obrinex.com/cid/model-structure")]
    public class Sample: IExtensibleDataObject
    {
        /// <summary>
        /// Backing store for ExtensionData; it is not a data member itself.
        /// </summary>
        [NonSerialized]
        private ExtensionDataObject extension_data;

        #pragma warning disable CA1872
                
        /// <summary>
        /// Order values set the sequence of child elements in the XML. The private setter is still
        /// filled in by DataContractSerializer on read.
        /// </summary>
        [DataMember(Order = 0)]
        public string Id { get; private set; }

        [DataMember(Order = 1)]
        public string Key { get; private set; }

        /// <summary>
        /// Not part of Equals, so two samples that differ only in usage compare equal.
        /// </summary>
        [DataMember(Order = 2)]
        public SampleUsageType SampleUsage { get; set; }


        [DataMember(Order = 3)]
        public string IdentitySampleId { get; set; }


        [DataMember(Order = 4)]
        public string BatchNumberInfo { get; set; }


        [DataMember(Order = 5)]
        public string AcquisitionTypeInfo { get; set; }


        [DataMember(Order = 6)]
        public string IssueIdInfo { get; set; }

        #pragma warning restore CA1872

        /// <summary>
        /// Back link (not serialized)
        /// </summary>
        public Identity Parent { get; private set; }

        /// <summary>
        /// Additional data for backwards compatibility.
        /// </summary>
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

        /// <summary>
        /// Gives every string member an empty value and SampleUsage None, so Equals and GetHashCode
        /// have non-null receivers on objects built in code. DataContractSerializer creates
        /// instances without running constructors, so on read a member missing from the XML stays
        /// null.
        /// </summary>
        private Sample()
        {
            this.Id                   = String.Empty;
            this.Key                  = String.Empty;
            
            this.SampleUsage          = SampleUsageType.None;
            this.IdentitySampleId     = String.Empty;
            this.BatchNumberInfo      = String.Empty;
            this.AcquisitionTypeInfo  = String.Empty;
            this.IssueIdInfo          = String.Empty;
        }

        /// <summary>
        /// Parent is not a data member, so a deserialized Sample has no Parent until SetParent is
        /// called.
        /// </summary>
        public Sample(Identity parent, string id, string key) : this()
        {
            this.Parent                = parent;
            this.Id                    = id;
            this.Key                   = key;
        }
        
        /// <summary>
        /// Hashes Id only. This agrees with Equals, because samples that compare equal must have
        /// equal Ids. Id must be non-null.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Restores the back link after deserialization, which leaves Parent unset.
        /// </summary>
        internal void SetParent(Identity parent)
        {
            Parent = parent;
        }
        
        internal void SetParents()
        {
        }


        /// <summary>
        /// Compares Id, Key, IdentitySampleId, BatchNumberInfo, IssueIdInfo and AcquisitionTypeInfo
        /// by ordinal string equality; SampleUsage and Parent are ignored. Each of these must be
        /// non-null on this instance, since Equals is called on them. The other sample's values may
        /// be null, and then they compare unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not Sample sample)
                return false;

            if (!Id.Equals(sample.Id) ||
                !Key.Equals(sample.Key) ||
                !IdentitySampleId.Equals(sample.IdentitySampleId) ||
                !BatchNumberInfo.Equals(sample.BatchNumberInfo) ||
                !IssueIdInfo.Equals(sample.IssueIdInfo) ||
                !AcquisitionTypeInfo.Equals(sample.AcquisitionTypeInfo)
               )
                return false;

            return true;
        }


    }


    /// <summary>
    /// Extension methods that mark the kind of an id by its brackets: identity {..}, sample [..],
    /// substance (..), classification &lt;..&gt;.
    /// </summary>
    public static class StringNotation
    {
        public static string xToIdentityNotation(this string sample_id)
        {
            return "{" + sample_id + "}";
        }


        public static string xToSampleNotation(this string sample_id)
        {
            return "[" + sample_id + "]";
        }


        public static string xToSubstanceNotation(this string substance_id)
        {
            return "(" + substance_id + ")";
        }


        public static string xToClassificationNotation(this string substance_id)
        {
            return "<" + substance_id + ">";
        }


        /// <summary>
        /// Joins the ids with commas before wrapping. For example, "a","b" gives "{a,b}" and an
        /// empty sequence gives "{}".
        /// </summary>
        public static string xToIdentityNotation(this IEnumerable<string> sample_ids)
        {
            return xToIdentityNotation(String.Join(",", sample_ids));
        }


        /// <summary>
        /// Same joining as the identity overload, e.g. "a","b" gives "&lt;a,b&gt;".
        /// </summary>
        public static string xToClassificationNotation(this IEnumerable<string> substance_ids)
        {
            return xToClassificationNotation(String.Join(",", substance_ids));
        }
    }




    /// <summary>
    /// Defines the CID contraints regarding models, classifications etc..
    /// </summary>
    [DataContract(Name = "Structure", Namespace = "http://www.obrinex.com/cid/model-structure")]
    public class Structure: IExtensibleDataObject
    {
        [NonSerialized]
        private ExtensionDataObject extension_data;


        [NonSerialized]
        private const CatalogLocale.LocaleType DEFAULT_LOCALE = CatalogLocale.LocaleType.de_DE;



        #pragma warning disable CA1872

        [DataMember(Order = 0)]
        public CatalogLocale.LocaleType Locale { get; set; }


        [DataMember(Order = 1)]
        public string IdentModuleVersion { get; private set;  }


        [DataMember(Order = 2)]
        public string PcaVersion { get; private set;  }


        /// <summary>
        /// Set from local time by the constructor. Like ModelStructureGuid, it is compared by
        /// neither Equals nor GetHashCode, so building a new Structure alone does not make Update
        /// rewrite a file.
        /// </summary>
        [DataMember(Order = 3)]
        public DateTime CreationTimestamp { get; private set; }


        [DataMember(Order = 4)]
        public Guid SubstanceStructureGuid { get; private set; }

        [DataMember(Order = 5)]
        public Guid ModelStructureGuid { get; private set; }


        /// <summary>
        /// Equals compares this set with SequenceEqual, so two structures are equal only if their
        /// sets enumerate matching elements in the same order.
        /// </summary>
        [DataMember(Order = 6)]
        public HashSet<ModelClass> ModelClasses { get; private set; }


        [DataMember(Order = 7)]
        public HashSet<Model> Models { get; private set; }


        /// <summary>
        /// The four spectrum id sets stay null until assigned. Equals treats null as different from
        /// an empty set.
        /// </summary>
        [DataMember(Order = 8)]
        public HashSet<string> ExcludedSpectrumIds { get; set; }


        [DataMember(Order = 9)]
        public HashSet<string> KnownSpectrumIds { get; set; }
        

        [DataMember(Order = 10)]
        public HashSet<string> ExcludedCustomerSpectrumIds { get; set; }
        

        [DataMember(Order = 11)]
        public HashSet<string> KnownCustomerSpectrumIds { get; set; }

        #pragma warning restore CA1872


        /// <summary>
        /// Produces an empty structure with a fresh ModelStructureGuid and the current local time.
        /// The four spectrum id sets start as null, not empty.
        /// </summary>
        public Structure(Guid substance_structure_guid, string version, string pca_version)
        {
            this.ModelStructureGuid          = Guid.NewGuid();
            this.Locale                      = CatalogLocale.LocaleType.de_DE;  // legacy use default instead
            this.Models                      = new HashSet<Model>();
            this.ModelClasses                = new HashSet<ModelClass>();
            this.CreationTimestamp           = DateTime.Now;
            this.SubstanceStructureGuid      = substance_structure_guid;
            this.IdentModuleVersion          = version;
            this.PcaVersion                  = pca_version;
            this.ExcludedSpectrumIds         = null;
            this.KnownSpectrumIds            = null;
            this.KnownCustomerSpectrumIds    = null;
            this.ExcludedCustomerSpectrumIds = null;
        }
        
        
        /// <summary>
        /// Links each model class and model back to this structure after their own children are
        /// linked. Read calls this after deserialization because back links are not serialized.
        /// Null collections are skipped.
        /// </summary>
        public void SetParents()
        {
            if (ModelClasses != null)
            {
                foreach (ModelClass model_class in ModelClasses)
                {
                    model_class.SetParents();
                    model_class.SetParent(this);
                }
            }

            if (Models != null)
            {
                foreach (Model model in Models)
                {
                    model.SetParents();
                    model.SetParent(this);
                }
            }

        }


        /// <summary>
        /// Linear scan of ModelClasses, independent of the model class cache.
        /// </summary>
        public bool ContainsModelClass(string model_class_id)
        {
            return ModelClasses.Any(mc => mc.Id == model_class_id);
        }
        
        
        /// <summary>
        /// Matches by Name rather than Id. No match throws KeyNotFoundException, and more than one
        /// throws InvalidDataException. The deferred filter is re-run for each of Any, Count and
        /// Single.
        /// </summary>
        public string GetModelClassId(string model_class_name)
        {
            var matches = ModelClasses.Where(model_class => model_class.Name == model_class_name);
            if (!matches.Any())
            {
                throw new KeyNotFoundException(String.Format(Catalog.GetString("Cannot find Model Class Name '{0}' in Model Structure."), model_class_name));
            }

            if (matches.Count() > 1)
            {
                throw new InvalidDataException(String.Format(Catalog.GetString("Model Class with Name '{0}' is not unique in Model Structure."), model_class_name));
            }

            return matches.Single().Id;
        }
        
        
        /// <summary>
        /// Looks the id up in the cached dictionary, and an unknown id throws KeyNotFoundException.
        /// If two classes share an Id, building the cache throws ArgumentException from
        /// ToDictionary.
        /// </summary>
        public ModelClass GetModelClass(string model_class_id)
        {
            _UpdateCache();

            if (!_model_class_cache.ContainsKey(model_class_id))
            {
                throw new KeyNotFoundException(String.Format(Catalog.GetString("Cannot find Model Class ID {0} in Model Structure."), model_class_id));
            }
                    
            return _model_class_cache[model_class_id];
        }

        
        /// <summary>
        /// Built on first use and not rebuilt afterwards, so classes added to ModelClasses later
        /// are not found by GetModelClass. It is not serialized and is null by default, so a
        /// freshly read structure starts without it.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, ModelClass> _model_class_cache = null;
        
        
        /// <summary>
        /// The lock lets concurrent first calls build the dictionary only once.
        /// </summary>
        private void _UpdateCache()
        {
            lock (this)
            {
                if (_model_class_cache == null)
                {
                    _model_class_cache = ModelClasses.ToDictionary(mc => mc.Id);
                }
            }
        }


        /// <summary>
        /// Unlike ModelClassNames, this keeps duplicates when names repeat.
        /// </summary>
        public IEnumerable<string> GetModelClassNames()
        {
            return ModelClasses.Select(mc => mc.Name);
        }


        /// <summary>
        /// Scans Models for the id. Zero matches throw KeyNotFoundException and two or more throw
        /// InvalidDataException; each Count re-runs the filter.
        /// </summary>
        public Model GetModel(string model_id)
        {
            var matches = Models.Where(
                    model => model.Id == model_id
                );

            if (matches.Count() < 1)
            {
                throw new KeyNotFoundException(String.Format(Catalog.GetString("Cannot find Model with ID {0} in Model Structure."), model_id));
            }
            else if (matches.Count() > 1)
            {
                throw new InvalidDataException(String.Format(Catalog.GetString("Model with ID {0} is not unique in Model Structure."), model_id));
            }
            return matches.Single();
        }
        
        
        /// <summary>
        /// On first call, flattens every classification of every model into a dictionary keyed by
        /// Id. If two classifications anywhere share an Id, it throws InvalidDataException before
        /// the cache is set, so later calls check again. An unknown id throws KeyNotFoundException.
        /// </summary>
        public Classification GetClassification(string classification_id)
        {
            if (_classification_cache == null)
            {
                var classification_list = 
                    (
                        from model in Models
                        from classification in model.Classifications
                        select classification
                    );
                    
                // Comparing the Id count with the distinct Id count detects duplicates. For
                // example, ids a, b, a give 3 against 2 and the call throws.
                if (classification_list.Select(c => c.Id).Count() != classification_list.Select(c => c.Id).Distinct().Count())
                {
                    throw new InvalidDataException(Catalog.GetString("Classifications are not unique in Model Structure."));
                }

                _classification_cache = classification_list.ToDictionary(classification => classification.Id);
            }

            if (!_classification_cache.ContainsKey(classification_id))
            {
                throw new KeyNotFoundException(String.Format(Catalog.GetString("Cannot find Classification ID {0} in Model Structure."), classification_id));
            }

            return _classification_cache[classification_id];
        }


        /// <summary>
        /// Kept for the life of the object, so changes to Models after the first GetClassification
        /// call are not reflected.
        /// </summary>
        [NonSerialized]
        Dictionary<string, Classification> _classification_cache = null;
   



        /// <summary>
        /// Returns the models whose Id is listed in the class's ModelIds. The query is deferred and
        /// calls GetModelClass once per model during enumeration. An unknown model_class_id
        /// therefore throws only when the result is enumerated and Models is not empty.
        /// </summary>
        public IEnumerable<Model> GetModels(string model_class_id)
        {
            return
                (
                    from model in Models
                    where this.GetModelClass(model_class_id).ModelIds.Contains(model.Id)
                    select model
                );
        }


        /// <summary>
        /// Same as GetModels but limited to ClassifierModels, that is, models whose ModelUsage is
        /// Classifier.
        /// </summary>
        public IEnumerable<Model> GetCalibrationModels(string model_class_id)
        {
            return
                (
                    from model in ClassifierModels
                    where this.GetModelClass(model_class_id).ModelIds.Contains(model.Id)
                    select model
                );
        }
        
      
        /// <summary>
        /// Maps the sample to its identity in the primary model through Identities. It then returns
        /// the SubmodelId of each of the class's submodel assignments whose PrimaryModelIdentityIds
        /// include that identity. The sample check throws at once, while the returned query is
        /// deferred.
        /// </summary>
        public IEnumerable<string> GetAssignedSubmodelIds(string model_class_id, string sample_id)
        {
            var model = GetPrimaryModel(model_class_id);
            
            if (!model.ContainsSample(sample_id))
            {
                throw new KeyNotFoundException(String.Format(Catalog.GetString("Cannot find Sample ID {0} in Model Class with ID {1}."), sample_id, model_class_id));
            }

            var identity_id          = model.Identities[sample_id];
            var submodel_assignments = GetModelClass(model_class_id).SubmodelAssignments;

            return
                (
                    from assignment in submodel_assignments
                    where assignment.PrimaryModelIdentityIds.Contains(identity_id)
                    select assignment.SubmodelId
                );
        }
        

        /// <summary>
        /// Any stops enumerating at the first Classifier model found.
        /// </summary>
        public bool HasCalibrationModels(string model_class_id)
        {
            return GetCalibrationModels(model_class_id).Any();
        }


        /// <summary>
        /// The class's primary model resolves the sample.
        /// </summary>
        public string GetClassificationId(string model_class_id, string sample_id)
        {
            var model         = GetPrimaryModel(model_class_id);
            var classification_id = model.GetClassificationId(sample_id);

            return classification_id;
        }


        /// <summary>
        /// Both samples are judged by the primary model of the same class.
        /// </summary>
        public bool IsSameClassification(string model_class_id, string sample_id1, string sample_id2)
        {
            var model = GetPrimaryModel(model_class_id);
            return model.IsSameClassification(sample_id1, sample_id2);
        }


        /// <summary>
        /// Every per-class query above goes through here, so each throws KeyNotFoundException for
        /// an unknown class id.
        /// </summary>
        public Model GetPrimaryModel(string model_class_id)
        {
            return GetModelClass(model_class_id).PrimaryModel;
        }


        public IEnumerable<Model> GetSubmodels(string model_class_id)
        {
            return GetModelClass(model_class_id).Submodels;
        }


        /// <summary>
        /// Combines two fields that Equals also checks, so equal structures hash equally.
        /// IdentModuleVersion must be non-null.
        /// </summary>
        public override int GetHashCode()
        {
            return  SubstanceStructureGuid.GetHashCode() ^ 
                    IdentModuleVersion.GetHashCode();
        }




        /// <summary>
        /// Compares identity fields first, then collections. ModelStructureGuid, CreationTimestamp
        /// and ExtensionData are not compared, which lets Update treat a newly built structure as
        /// equal to the stored file. ModelClasses and Models use SequenceEqual, so element equality
        /// and enumeration order both matter. The spectrum id sets use SetEquals, so order does not
        /// matter, but null and empty differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not Structure structure)
                return false;
                
            if (!SubstanceStructureGuid.Equals(structure.SubstanceStructureGuid) ||
                !IdentModuleVersion.Equals(structure.IdentModuleVersion) ||
                Locale != structure.Locale ||
                !String.Equals(PcaVersion, structure.PcaVersion))
                return false;
            
            if (ModelClasses == null && structure.ModelClasses != null)
                return false;

            // If this side is non-null and the other side is null, SequenceEqual throws
            // ArgumentNullException instead of returning false.
            if (ModelClasses != null && !ModelClasses.SequenceEqual(structure.ModelClasses))
                return false;

            if (Models == null && structure.Models != null)
                return false;

            if (Models != null && !Models.SequenceEqual(structure.Models))
                return false;

            if (ExcludedSpectrumIds == null && structure.ExcludedSpectrumIds != null)
                return false;

            if (ExcludedSpectrumIds != null && (structure.ExcludedSpectrumIds == null || !ExcludedSpectrumIds.SetEquals(structure.ExcludedSpectrumIds)))
                return false;

            if (KnownSpectrumIds == null && structure.KnownSpectrumIds != null)
                return false;

            if (KnownSpectrumIds != null && (structure.KnownSpectrumIds == null || !KnownSpectrumIds.SetEquals(structure.KnownSpectrumIds)))
                return false;

            if (ExcludedCustomerSpectrumIds == null && structure.ExcludedCustomerSpectrumIds != null)
                return false;

            if (ExcludedCustomerSpectrumIds != null && (structure.ExcludedCustomerSpectrumIds == null || !ExcludedCustomerSpectrumIds.SetEquals(structure.ExcludedCustomerSpectrumIds)))
                return false;

            if (KnownCustomerSpectrumIds == null && structure.KnownCustomerSpectrumIds != null)
                return false;

            if (KnownCustomerSpectrumIds != null && (structure.KnownCustomerSpectrumIds == null || !KnownCustomerSpectrumIds.SetEquals(structure.KnownCustomerSpectrumIds)))
                return false;
            
            return true;
        }

            
        /// <summary>
        /// Deferred, so each enumeration re-filters Models and reflects later changes.
        /// </summary>
        public IEnumerable<Model> ClassifierModels
        {
            get
            {
                return
                    (
                        from model in Models
                        where model.ModelUsage == ModelUsageType.Classifier
                        select model
                    );
            }
        }
        
        
        /// <summary>
        /// Same filter as ClassifierModels, for AdditionalClassifier usage.
        /// </summary>
        public IEnumerable<Model> AdditionalClassifierModels
        {
            get
            {
                return
                    (
                        from model in Models 
                        where model.ModelUsage == ModelUsageType.AdditionalClassifier
                        select model
                    );
            }
        }

        
        /// <summary>
        /// Same filter as ClassifierModels, for ExternalClassifier usage.
        /// </summary>
        public IEnumerable<Model> ExternalClassifierModels
        {
            get
            {
                return
                    (
                        from model in Models 
                        where model.ModelUsage == ModelUsageType.ExternalClassifier
                        select model
                    );
            }
        }


        /// <summary>
        /// Distinct removes repeated names, unlike GetModelClassNames.
        /// </summary>
        public IEnumerable<string> ModelClassNames
        {
            get
            {
                return
                    (
                        from model_class in ModelClasses
                        select model_class.Name
                    ).Distinct();
            }
        }
        
        
        public IEnumerable<string> ModelNames
        {
            get
            {
                return
                    (
                        from model in Models 
                        select model.Name
                    ).Distinct();
            }
        }
        

        /// <summary>
        /// Collects names from the classifications of all models; a name used in two models appears
        /// once.
        /// </summary>
        public IEnumerable<string> ClassificationNames
        {
            get
            {
                return
                    (
                        from model          in Models
                        from classification in model.Classifications
                        select classification.Name
                    ).Distinct();
            }
        }


        /// <summary>
        /// Keeps the classes that have at least one Classifier model. Each class costs a model
        /// class lookup and a scan of Models.
        /// </summary>
        public IEnumerable<ModelClass> SelectableModelClasses
        {
            get
            {
                return ModelClasses.Where(model_class => HasCalibrationModels(model_class.Id));
            }
        }


        /// <summary>
        /// Scans each classification's SubstanceIdDictionary for entries keyed by substance_id.
        /// Returns every match, possibly none, without throwing.
        /// </summary>
        public IEnumerable<Substance> GetSubstances(string substance_id)
        {
            return 
                (
                    from model                   in Models
                    from classification          in model.Classifications
                    from substances_substance_id in classification.SubstanceIdDictionary.Where(s => s.Key == substance_id)
                    select substances_substance_id.Value
                );
        }


        /// <summary>
        /// Same walk by key, but exactly one match is required: none throws KeyNotFoundException
        /// and several throw InvalidDataException.
        /// </summary>
        public Substance GetSubstance(string substance_key)
        {
            var substances = 
                (
                    from model                     in Models
                    from classification            in model.Classifications
                    from substances_substance_key  in classification.SubstanceKeyDictionary.Where(s => s.Key == substance_key)
                    select substances_substance_key.Value
                );

            if (!substances.Any())
            {
                throw new KeyNotFoundException(String.Format(Catalog.GetString("Cannot find Substance with Key {0} in Model Structure."), substance_key));
            }

            if (substances.Count() > 1)
            {
                throw new InvalidDataException(String.Format(Catalog.GetString("Substance with Key {0} is not unique in Model Structure."), substance_key));
            }

            return substances.Single();
        }


        /// <summary>
        /// Goes one level deeper than GetSubstances, through each substance's SampleIdDictionary,
        /// and may yield zero or several samples.
        /// </summary>
        public IEnumerable<Sample> GetSamples(string sample_id)
        {
            return 
                (
                    from model                   in Models
                    from classification          in model.Classifications
                    from substance               in classification.Substances
                    from substances_substance_id in substance.SampleIdDictionary.Where(s => s.Key == sample_id)
                    select substances_substance_id.Value
                );
        }


        /// <summary>
        /// Requires a unique match for the key across all substances of all classifications.
        /// </summary>
        public Sample GetSample(string sample_key)
        {
            var samples = 
                (
                    from model                       in Models
                    from classification              in model.Classifications
                    from substance                   in classification.Substances
                    from substances_substance_key    in substance.SampleKeyDictionary.Where(s => s.Key == sample_key)
                    select 
                    substances_substance_key.Value
                );

            if (!samples.Any())
            {
                throw new KeyNotFoundException(String.Format(Catalog.GetString("Cannot find Sample with Key {0} in Model Structure."), sample_key));
            }
                    
            if (samples.Count() > 1)
            {
                throw new InvalidDataException(String.Format(Catalog.GetString("Sample with Key {0} is not unique in Model Structure."), sample_key));
            }

            return samples.Single();
        }


        /// <summary>
        /// Finds the classification by Id without using the classification cache and returns the Id
        /// of its Parent model. Both the missing and the duplicate case throw a plain Exception.
        /// Parent must already be set, as SetParents does after Read.
        /// </summary>
        public string GetModelId(string classification_id)
        {
            var classifications = 
                (
                    from model          in Models
                    from classification in model.Classifications
                    where classification.Id == classification_id
                    select classification
                );

            if (!classifications.Any())
            {
                throw new Exception(String.Format(Catalog.GetString("Cannot find Classification with ID {0} in Model Structure."), classification_id));
            }

            if (classifications.Count() > 1)
            {
                throw new Exception(String.Format(Catalog.GetString("Classification ID {0} is not unique in Model Structure."), classification_id));
            }

            var matched_classification = classifications.Single();

            return matched_classification.Parent.Id;
        }


        /// <summary>
        /// Implements IExtensibleDataObject: on read, DataContractSerializer stores unrecognised
        /// elements here and writes them back on Write, so such data survives a round trip through
        /// Read and Update.
        /// </summary>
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


        /// <summary>
        /// Splits serialization into start, content and end calls so that extra namespace
        /// attributes can be placed on the root element. XmlWriter.Create with a path creates the
        /// file or overwrites an existing one.
        /// </summary>
        public static void Write(Structure structure, string file_path)
        {
            // Tab indentation, one attribute per line and LF line endings give a fixed text
            // layout.
            var settings = new XmlWriterSettings
            {
                Indent            = true, 
                IndentChars       = "\t",
                NewLineOnAttributes = true,
                NewLineChars = "\n",
            };
                
            using (XmlWriter writer = XmlWriter.Create(file_path, settings))
            {
                var serializer = new DataContractSerializer(typeof(Structure));
                serializer.WriteStartObject(writer, structure);

                // Declares p for the serialization Arrays namespace, used for collections such as
                // HashSet<string>, and q for the spectroscopy namespace on the root. Nested
                // elements in those namespaces can then use the prefixes instead of repeating the
                // declaration.
                writer.WriteAttributeString("xmlns", "p", null, "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
                writer.WriteAttributeString("xmlns", "q", null, "http://www.obrinex.com/spectroscopy");

                serializer.WriteObjectContent(writer, structure);
                serializer.WriteEndObject(writer);
            }
        }


        /// <summary>
        /// In case model structure does not exist or needs an update, it will create a file
        /// </summary>
        public static void Update(Structure model_structure, string file_path)
        {
            // A failed read of the existing file counts as needing a write. Failures outside that
            // inner try, such as in Write, reach the outer catch, which logs the message and
            // read-only flag and rethrows.
            try
            {
                //to make it robust against I/O errors, we will write the file anyway,
                //in case it does not exist or deviates from the original one
                bool update_file = false;

                if (!File.Exists(file_path))
                {
                    update_file = true;
                }
                else
                {
                    try
                    {
                        Structure model_structure_from_file = Read(file_path);
                        // Uses Structure.Equals, so differences in ModelStructureGuid or
                        // CreationTimestamp alone never trigger a write.
                        update_file = !model_structure_from_file.Equals(model_structure);
                        if (update_file == false)
                        {
                            //do nothing in this case
                            Console.WriteLine("Model Structure XML is already up-to-date. Skipping export...");

                            return;
                        }
                        else
                        {
                            Console.WriteLine("Model Structure XML needs update. Writing file...");
                            update_file = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        update_file = true;
                    }
                }

                if (update_file)
                {
                    Write(model_structure, file_path);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                var file_info = new FileInfo(file_path);
                
                Console.WriteLine("File is read-only: " + file_info.IsReadOnly);
                throw;
            }
        }


        public static Structure Read(Stream stream)
        {
            try
            {
            	var quotas = new XmlDictionaryReaderQuotas();
                // Lifts the reader's default limit on string content length, so long text values
                // in the XML do not stop the read.
                quotas.MaxStringContentLength = int.MaxValue;
                using (var xmlreader = XmlDictionaryReader.CreateTextReader(stream, quotas))
                {
                    // Passing true verifies the root element name, so the root must be Structure
                    // in the contract namespace.
                    Structure structure  = (Structure) new DataContractSerializer(typeof(Structure)).ReadObject(xmlreader, true);

                    if (structure == null || structure.Models == null || structure.ModelClasses == null)
                    {
                        throw new Exception(Catalog.GetString("Cannot deserialize Model Structure."));
                    }

                    // Restores all back links, including the classification Parent that GetModelId
                    // depends on.
                    structure.SetParents();
                    
                    return structure;
                }
            }
            catch (Exception e)
            {
                // Every failure, including the null check above, is rethrown as an Exception that
                // wraps the original. For example, a file without Models gives "Cannot read Model
                // Structure XML: Cannot deserialize Model Structure."
                throw new Exception(String.Format(Catalog.GetString("Cannot read Model Structure XML: {0}"), e.Message), e);
            }
        }


        /// <summary>
        /// Opens the file read-only. If anything fails, including deserialization, it opens the
        /// file again and tries once more, and an exception from the second attempt reaches the
        /// caller.
        /// </summary>
        public static Structure Read(string file_path)
        {
            try
            {
                using (Stream fstream = new FileStream(file_path, FileMode.Open, FileAccess.Read))
                {
                    return Read(fstream);
                }
            }
            catch (Exception)
            {
                using (Stream fstream = new FileStream(file_path, FileMode.Open, FileAccess.Read))
                {
                    return Read(fstream);
                }
            }
        }


        /// <summary>
        /// Runs the synchronous Read on the thread pool; its exceptions surface when the task is
        /// awaited.
        /// </summary>
        public static Task<Structure> ReadAsync(string file_path)
        {
            return Task.Run(() => Read(file_path));
        }
    }
}
