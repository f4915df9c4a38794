/*
 * Holds a classifier's validation results and moves them to and from XML with
 * DataContractSerializer. The stored data is a locale, a classifier type, an optional model-class
 * id and name, three weighted-total rate blocks, a dictionary of ClassificationInfo entries and
 * one extra AdditionalSamples entry. Each counting method copies the dictionary values into a
 * list, appends AdditionalSamples, and walks the sample group chosen by SampleType to collect or
 * sum values for one substance class. Read tries the data-contract format first. When legacy mode
 * is on, it rewinds the stream and rebuilds the object from a ClassificationDictionary through the
 * private constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;

using Obrinex.Chemometrics.CID.SubstanceStructure;
using Obrinex.Chemometrics.Classifier.Legacy;
using static Obrinex.Common.I18n.CatalogLocale;
using Obrinex.Unix;



namespace Obrinex.Chemometrics.Classifier
{
	/// <summary>
	/// DataContractSerializer matches the root element against this name and namespace, so changing
	/// either makes previously written files fail to read.
	/// </summary>
	[DataContract(Name = "ClassifierInfo", Namespace = "http://www.obrinex.com/validation")]
	public class ClassifierInfo : IEnumerable, IExtensibleDataObject
	{
		/// <summary>
		/// Receives XML elements the contract does not know, through IExtensibleDataObject, so they
		/// are written back out by Write instead of being dropped.
		/// </summary>
		[NonSerialized]
		ExtensionDataObject extension_data;



		[DataMember(Order = 0, Name = "Locale")]
		public LocaleType Locale { get; set; }



		/// <summary>
		/// The element name must stay spelled exactly as written, because stored files carry it in
		/// that form.
		/// </summary>
		[DataMember(Order = 1, Name = "ClassfierType")]
		public ClassifierType ClassfierType { get; set; }



		/// <summary>
		/// Private, but still serialized, since DataMember applies to non-public members. Only the
		/// constructors set it, and GetId reads it for ModelClass instances.
		/// </summary>
		[DataMember(Order = 2, Name = "ModelClassId")]
		string ModelClassId { get; set; }



		[DataMember(Order = 3, Name = "ModelClassName")]
		string ModelClassNameInfo { get; set; }



		[DataMember(Order = 4, Name = "Creator")]
		public string Creator { get; set; }



		[DataMember(Order = 5, Name = "IdentModuleVersion")]
		public string IdentModuleVersion { get; set; }



		/// <summary>
		/// Field initializers do not run when DataContractSerializer creates an instance, so after
		/// Read these three blocks hold only what the XML supplied.
		/// </summary>
		[DataMember(Order = 6, Name = "WeightedTotalTypA")]
		public WeightedTotal WeightedTotalTypA { get; set; } = new WeightedTotal();



		[DataMember(Order = 7, Name = "WeightedTotalTypB")]
		public WeightedTotal WeightedTotalTypB { get; set; } = new WeightedTotal();



		[DataMember(Order = 8, Name = "WeightedTotalTypC")]
		public WeightedTotal WeightedTotalTypC { get; set; } = new WeightedTotal();



		[DataMember(Order = 9, Name = "AdditionalSamples")]
		public ClassificationInfo AdditionalSamples { get; set; }



		/// <summary>
		/// Keyed by each entry's ClassificationId, which the two typed Add overloads enforce.
		/// AdditionalSamples is kept outside this dictionary, so Count, Values and the indexer
		/// never see it.
		/// </summary>
		[DataMember(Order = 10, Name = "ClassificationInfos")]
		Dictionary<string, ClassificationInfo> entries = new Dictionary<string, ClassificationInfo>();



		/// <summary>
		/// Not a data member, so it is never written. Read(string path) sets it after loading.
		/// Objects from Read(Stream) or Read(byte[]) leave it null, because deserialization skips
		/// this initializer.
		/// </summary>
		public string SourceFileName { get; private set; } = string.Empty;



		/// <summary>
		/// Static, so a single dictionary is shared by every instance and thread, and it never
		/// appears in the serialized output.
		/// </summary>
		[NonSerialized]
		static Dictionary<Obrinex.Chemometrics.CID.ModelStructure.Structure, Dictionary<string, ClassifierInfo>>
			calibration_classification_dictionaries_cache = new ();



		/// <summary>
		/// Enforces identity rules by type: a Model classifier may not carry a model-class id or
		/// name, and a ModelClass classifier needs both. Other types accept anything. For example,
		/// (ModelClass, "C1", null) throws, and (Model, null, null) succeeds.
		/// </summary>
		public ClassifierInfo(
			ClassifierType classifier_type,
			string         model_class_id,
			string         model_class_name,
			LocaleType     locale
		)
		{
			if (!string.IsNullOrEmpty(model_class_id) && (classifier_type == ClassifierType.Model))
			{
				throw new ArgumentException(
					"Cannot create Classifier Info of type Model which defines a Model Class ID."
				);
			}

			if (!string.IsNullOrEmpty(model_class_name) && (classifier_type == ClassifierType.Model))
			{
				throw new ArgumentException(
					"Cannot create Classifier Info of type Model which defines a Model Class Name."
				);
			}

			// A missing id or a missing name is enough to reject a ModelClass classifier. Either
			// one alone triggers the throw.
			if (string.IsNullOrEmpty(model_class_id) || string.IsNullOrEmpty(model_class_name))
			{
				if (classifier_type == ClassifierType.ModelClass)
				{
					throw new ArgumentException(
						"Cannot create Classifier Info of type Model Class without a Model Class ID and a Model Class Name."
					);
				}
			}

			this.Locale       = locale;
			this.ClassfierType   = classifier_type;
			this.ModelClassId    = model_class_id;
			this.ModelClassNameInfo = model_class_name;

			this.Creator           = string.Empty;
			this.IdentModuleVersion   = string.Empty;
			// Every query method appends AdditionalSamples to the list it walks, so it must never
			// be null. This constructor guarantees that by always creating it.
			this.AdditionalSamples = new ClassificationInfo(
				"%%%additional_samples%%%",
				"%%%additional_samples%%%",
				"%%%additional_samples%%%",
				  "%%%additional_samples%%%"
			);

			// Rates start as NaN rather than 0, so a block that is never filled in stays NaN and
			// carries NaN through any arithmetic instead of reading as a real zero rate.
			this.WeightedTotalTypA.TrueNegativeRuleOfThreeRateValue = Double.NaN;
			this.WeightedTotalTypA.TruePositiveRuleOfThreeRateValue = Double.NaN;
			this.WeightedTotalTypA.TrueNegativeRateValue            = Double.NaN;
			this.WeightedTotalTypA.TruePositiveRateValue            = Double.NaN;

			this.WeightedTotalTypB.TrueNegativeRuleOfThreeRateValue = Double.NaN;
			this.WeightedTotalTypB.TruePositiveRuleOfThreeRateValue = Double.NaN;
			this.WeightedTotalTypB.TrueNegativeRateValue            = Double.NaN;
			this.WeightedTotalTypB.TruePositiveRateValue            = Double.NaN;

			this.WeightedTotalTypC.TrueNegativeRuleOfThreeRateValue = Double.NaN;
			this.WeightedTotalTypC.TruePositiveRuleOfThreeRateValue = Double.NaN;
			this.WeightedTotalTypC.TrueNegativeRateValue            = Double.NaN;
			this.WeightedTotalTypC.TruePositiveRateValue            = Double.NaN;
		}



		/// <summary>
		/// Passes null for both id and name, so it works for Model and other types but always
		/// throws for ModelClass.
		/// </summary>
		public ClassifierInfo(ClassifierType classifier_type, LocaleType locale)
		: this(classifier_type, null, null, locale)
		{
		}



		/// <summary>
		/// Keys the entry by its own ClassificationId. Dictionary.Add throws ArgumentException when
		/// that id is already present.
		/// </summary>
		public void Add(ClassificationInfo classification_info)
		{
			this.entries.Add(classification_info.ClassificationId, classification_info);
		}



		/// <summary>
		/// Rejects any key that differs from the value's ClassificationId, which keeps the
		/// invariant that keys mirror ids.
		/// </summary>
		public void Add(string key, ClassificationInfo val)
		{
			if (key != val.ClassificationId)
			{
				throw new Exception("Dictionary key must be equal to Classification ID.");
			}

			this.entries.Add(key, val);
		}



		/// <summary>
		/// Used by collection initializers that supply KeyValuePair items. The cast throws
		/// InvalidCastException for any other object, and unlike the typed overloads, the key is
		/// not checked against ClassificationId.
		/// </summary>
		public void Add(object o)
		{
			var kvpair = (KeyValuePair<string, ClassificationInfo>) o;
			this.entries.Add(kvpair.Key, kvpair.Value);
		}



		/// <summary>
		/// Collects distinct, non-empty substance class names from the chosen sample group across
		/// all entries plus AdditionalSamples. The HashSet itself is returned, so its order is
		/// unspecified. For example, names "X", "", "X" and "Y" yield {"X", "Y"}.
		/// </summary>
		public IEnumerable<string> GetSubstanceClassNames(SampleType sample_type)
		{
			var retval = new HashSet<string>();

			// Copies the values into a new list so that appending AdditionalSamples does not
			// modify the dictionary.
			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(this.AdditionalSamples);

			foreach (var ci in cis)
			{
				switch (sample_type)
				{
					case SampleType.Calibration :
						foreach (var si in ci.CalibrationSamples.Values)
						{
							if (
								!string.IsNullOrEmpty(si.SubstanceClassNameInfo)
							 && !retval.Contains(si.SubstanceClassNameInfo)
							)
							{
								retval.Add(si.SubstanceClassNameInfo);
							}
						}
						break;
					case SampleType.Validation :
						foreach (var si in ci.ValidationSamples.Values)
						{
							if (
								!string.IsNullOrEmpty(si.SubstanceClassNameInfo)
							 && !retval.Contains(si.SubstanceClassNameInfo)
							)
							{
								retval.Add(si.SubstanceClassNameInfo);
							}
						}
						break;
					case SampleType.Customer :
						foreach (var si in ci.CustomerSamples.Values)
						{
							if (
								!string.IsNullOrEmpty(si.SubstanceClassNameInfo)
							 && !retval.Contains(si.SubstanceClassNameInfo)
							)
							{
								retval.Add(si.SubstanceClassNameInfo);
							}
						}
						break;
					// All visits calibration, validation and customer samples in turn. The HashSet
					// keeps a name seen in several groups only once.
					case SampleType.All :
						foreach (var sis in new SampleInfos[] {ci.CalibrationSamples, ci.ValidationSamples, ci.CustomerSamples})
						{
							foreach (var si in sis.Values)
							{
								if (
									!string.IsNullOrEmpty(si.SubstanceClassNameInfo)
								 && !retval.Contains(si.SubstanceClassNameInfo)
								)
								{
									retval.Add(si.SubstanceClassNameInfo);
								}
							}
						}
						break;
					// The walked list always holds at least AdditionalSamples, so an unsupported
					// SampleType throws even when the dictionary is empty.
					default :
						throw new ArgumentException(
							string.Format("Unknown SampleType: {0}", sample_type.ToString())
						);
				}
			}

			return retval;
		}



		/// <summary>
		/// Works like GetSubstanceClassNames but collects the distinct non-empty SubstanceClassId
		/// values. The HashSet alone handles duplicates.
		/// </summary>
		public IEnumerable<string> GetSubstanceClassIds(SampleType sample_type)
		{
			var retval = new HashSet<string>();

			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(this.AdditionalSamples);

			foreach (var ci in cis)
			{
				switch (sample_type)
				{
					case SampleType.Calibration :
						foreach (var si in ci.CalibrationSamples.Values)
						{
							if (!string.IsNullOrEmpty(si.SubstanceClassId))
							{
								retval.Add(si.SubstanceClassId);
							}
						}
					break;

					case SampleType.Validation :
						foreach (var si in ci.ValidationSamples.Values)
						{
							if (!string.IsNullOrEmpty(si.SubstanceClassId))
							{
								retval.Add(si.SubstanceClassId);
							}
						}
					break;

					case SampleType.Customer :
						foreach (var si in ci.CustomerSamples.Values)
						{
							if (!string.IsNullOrEmpty(si.SubstanceClassId))
							{
								retval.Add(si.SubstanceClassId);
							}
						}
					break;

					case SampleType.All :
						foreach (var sis in new SampleInfos[] {ci.CalibrationSamples, ci.ValidationSamples, ci.CustomerSamples})
						{
							foreach (var si in sis.Values)
							{
								if (!string.IsNullOrEmpty(si.SubstanceClassId))
								{
									retval.Add(si.SubstanceClassId);
								}
							}
						}
					break;

					default :
						throw new ArgumentException(
							string.Format("Unknown SampleType: {0}", sample_type.ToString())
						);
				}
			}

			return retval;
		}



		/// <summary>
		/// Counts distinct sample names, not SampleInfo objects, whose class id equals
		/// subs_class_id. For example, sample "A" in both calibration and validation of class X
		/// gives 1 under All. A null or empty subs_class_id matches nothing, because empty ids are
		/// skipped first.
		/// </summary>
		public int GetSubstanceCount(SampleType sample_type, string subs_class_id)
		{
			var sample_names = new HashSet<string>();

			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(this.AdditionalSamples);

			foreach (var ci in cis)
			{
				switch (sample_type)
				{
					case SampleType.Calibration :
						foreach (var si in ci.CalibrationSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							sample_names.Add(si.SampleNameInfo);
						}
						break;

					case SampleType.Validation :
						foreach (var si in ci.ValidationSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							sample_names.Add(si.SampleNameInfo);
						}
						break;

					case SampleType.Customer :
						foreach (var si in ci.CustomerSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							sample_names.Add(si.SampleNameInfo);
						}
						break;

					case SampleType.All :
						foreach (var sis in new SampleInfos[] {ci.CalibrationSamples, ci.ValidationSamples, ci.CustomerSamples})
						{
							foreach (var si in sis.Values)
							{
								if (string.IsNullOrEmpty(si.SubstanceClassId))
								{
									continue;
								}

								if (si.SubstanceClassId != subs_class_id)
								{
									continue;
								}

								sample_names.Add(si.SampleNameInfo);
							}
						}
						break;

					default :
						throw new ArgumentException(
							string.Format("Unknown SampleType: {0}", sample_type.ToString())
						);
				}
			}

			return sample_names.Count;
		}



		/// <summary>
		/// Counts distinct sample-plus-batch keys for one substance class. Spaces are removed from
		/// the batch number, and an empty result becomes "n/a". For example, "A" with batch "12 3"
		/// and "A" with batch "123" count once, and "A" with batch "" becomes "An/a". The parts are
		/// joined without a separator, so name "A1" with batch "23" and name "A12" with batch "3"
		/// form the same key.
		/// </summary>
		public int GetBatchCount(SampleType sample_type, string subs_class_id)
		{
			var samples = new HashSet<string>();

			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(this.AdditionalSamples);

			foreach (var ci in cis)
			{
				switch (sample_type)
				{
					case SampleType.Calibration :
						foreach (var si in ci.CalibrationSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							// BatchNumber is dereferenced directly, so a SampleInfo with a null
							// batch number throws here.
							var batch_number = si.BatchNumber.Replace(" ", string.Empty);
							if (string.IsNullOrEmpty(batch_number))
							{
								batch_number = "n/a";
							}

							samples.Add(si.SampleNameInfo + batch_number);
						}
						break;

					case SampleType.Validation :
						foreach (var si in ci.ValidationSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							var batch_number = si.BatchNumber.Replace(" ", string.Empty);
							if (string.IsNullOrEmpty(batch_number))
							{
								batch_number = "n/a";
							}

							samples.Add(si.SampleNameInfo + batch_number);
						}
						break;

					case SampleType.Customer :
						foreach (var si in ci.CustomerSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							var batch_number = si.BatchNumber.Replace(" ", string.Empty);
							if (string.IsNullOrEmpty(batch_number))
							{
								batch_number = "n/a";
							}

							samples.Add(si.SampleNameInfo + batch_number);
						}
						break;

					case SampleType.All :
						foreach (var sis in new SampleInfos[] {ci.CalibrationSamples, ci.ValidationSamples, ci.CustomerSamples})
						{
							foreach (var si in sis.Values)
							{
								if (string.IsNullOrEmpty(si.SubstanceClassId))
								{
									continue;
								}

								if (si.SubstanceClassId != subs_class_id)
								{
									continue;
								}

								var batch_number = si.BatchNumber.Replace(" ", string.Empty);
								if (string.IsNullOrEmpty(batch_number))
								{
									batch_number = "n/a";
								}

								samples.Add(si.SampleNameInfo + batch_number);
							}
						}
						break;

					default :
						throw new ArgumentException(
							string.Format("Unknown SampleType: {0}", sample_type.ToString())
						);
				}
			}

			return samples.Count;
		}



		/// <summary>
		/// Counts distinct validation or customer sample-plus-batch keys that do not also appear
		/// among the calibration keys of the same entry. Only Validation and Customer are accepted,
		/// and Calibration or All throw. Keys are built exactly as in GetBatchCount. For example,
		/// an entry with calibration "A1" and validation "A1" and "B1" contributes only "B1".
		/// </summary>
		public int GetIndependentBatchCount(SampleType sample_type, string subs_class_id)
		{
			var samples = new HashSet<string>();

			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(this.AdditionalSamples);

			foreach (var ci in cis)
			{
				// Rebuilt for each entry, so a calibration sample excludes matches only within its
				// own ClassificationInfo. The result set is shared, so the same key from two
				// entries is counted once.
				var c_samples = new HashSet<string>();

				// fill-up the calibration samples
				foreach (var si in ci.CalibrationSamples.Values)
				{
					if (string.IsNullOrEmpty(si.SubstanceClassId))
					{
						continue;
					}

					if (si.SubstanceClassId != subs_class_id)
					{
						continue;
					}

					var batch_number = si.BatchNumber.Replace(" ", string.Empty);
					if (string.IsNullOrEmpty(batch_number))
					{
						batch_number = "n/a";
					}

					c_samples.Add(si.SampleNameInfo + batch_number);
				}

				switch (sample_type)
				{
					case SampleType.Validation :
						foreach (var si in ci.ValidationSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							var batch_number = si.BatchNumber.Replace(" ", string.Empty);
							if (string.IsNullOrEmpty(batch_number))
							{
								batch_number = "n/a";
							}

							var key = si.SampleNameInfo + batch_number;
							if (!c_samples.Contains(key))
							{
								samples.Add(key);
							}
						}
						break;

					case SampleType.Customer :
						foreach (var si in ci.CustomerSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							var batch_number = si.BatchNumber.Replace(" ", string.Empty);
							if (string.IsNullOrEmpty(batch_number))
							{
								batch_number = "n/a";
							}

							var key = si.SampleNameInfo + batch_number;
							if (!c_samples.Contains(key))
							{
								samples.Add(key);
							}
						}
						break;

					default :
						throw new ArgumentException(
							string.Format("Wrong SampleType: {0}", sample_type.ToString())
						);
				}
			}

			return samples.Count;
		}



		/// <summary>
		/// Sums SpectrumCount over matching samples without removing duplicates, so a sample listed
		/// in two entries or two groups contributes twice.
		/// </summary>
		public int GetSpectrumCount(SampleType sample_type, string subs_class_id)
		{
			int count = 0;

			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(this.AdditionalSamples);

			foreach (var ci in cis)
			{
				switch (sample_type)
				{
					case SampleType.Calibration :
						foreach (var si in ci.CalibrationSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							count += si.SpectrumCount;
						}
						break;

					case SampleType.Validation :
						foreach (var si in ci.ValidationSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							count += si.SpectrumCount;
						}
						break;

					case SampleType.Customer :
						foreach (var si in ci.CustomerSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							count += si.SpectrumCount;
						}
						break;

					case SampleType.All :
						foreach (var sis in new SampleInfos[] {ci.CalibrationSamples, ci.ValidationSamples, ci.CustomerSamples})
						{
							foreach (var si in sis.Values)
							{
								if (string.IsNullOrEmpty(si.SubstanceClassId))
								{
									continue;
								}

								if (si.SubstanceClassId != subs_class_id)
								{
									continue;
								}

								count += si.SpectrumCount;
							}
						}
						break;

					default :
						throw new ArgumentException(
							string.Format("Unknown SampleType: {0}", sample_type.ToString())
						);
				}
			}

			return count;
		}



		/// <summary>
		/// Sums the spectra of validation or customer samples whose sample-plus-batch key is absent
		/// from the same entry's calibration keys. Unlike GetIndependentBatchCount, it does not
		/// remove duplicates across entries. For example, with calibration key "A7", validation
		/// "A7" holding 5 spectra is skipped and "B7" holding 3 is added, giving 3.
		/// </summary>
		public int GetIndependentSpectrumCount(SampleType sample_type, string subs_class_id)
		{
			int count = 0;

			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(AdditionalSamples);

			foreach (var ci in cis)
			{
				var c_samples = new HashSet<string>();

				// fill-up the calibration samples
				foreach (var si in ci.CalibrationSamples.Values)
				{
					if (string.IsNullOrEmpty(si.SubstanceClassId))
					{
						continue;
					}

					if (si.SubstanceClassId != subs_class_id)
					{
						continue;
					}

					var batch_number = si.BatchNumber.Replace(" ", string.Empty);
					if (string.IsNullOrEmpty(batch_number))
					{
						batch_number = "n/a";
					}

					c_samples.Add(si.SampleNameInfo + batch_number);
				}

				switch (sample_type)
				{
					case SampleType.Validation :
						foreach (var si in ci.ValidationSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							var batch_number = si.BatchNumber.Replace(" ", string.Empty);
							if (string.IsNullOrEmpty(batch_number))
							{
								batch_number = "n/a";
							}

							if (!c_samples.Contains(si.SampleNameInfo + batch_number))
							{
								count += si.SpectrumCount;
							}
						}
						break;

					case SampleType.Customer :
						foreach (var si in ci.CustomerSamples.Values)
						{
							if (string.IsNullOrEmpty(si.SubstanceClassId))
							{
								continue;
							}

							if (si.SubstanceClassId != subs_class_id)
							{
								continue;
							}

							var batch_number = si.BatchNumber.Replace(" ", string.Empty);
							if (string.IsNullOrEmpty(batch_number))
							{
								batch_number = "n/a";
							}

							if (!c_samples.Contains(si.SampleNameInfo + batch_number))
							{
								count += si.SpectrumCount;
							}
						}
						break;

					default :
						throw new ArgumentException(
							string.Format("Wrong SampleType: {0}", sample_type.ToString())
						);
				}
			}

			return count;
		}



		/// <summary>
		/// Adds the per-group FalsePositiveCount of every entry plus AdditionalSamples. All is not
		/// supported here and throws like any other unlisted value.
		/// </summary>
		public int GetTotalFalsePositiveCount(SampleType sample_type)
		{
			int count = 0;

			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(this.AdditionalSamples);

			foreach (var ci in cis)
			{
				switch (sample_type)
				{
					case SampleType.Calibration :
						count += ci.CalibrationSamples.FalsePositiveCount;
						break;
					case SampleType.Validation :
						count += ci.ValidationSamples.FalsePositiveCount;
						break;
					case SampleType.Customer :
						count += ci.CustomerSamples.FalsePositiveCount;
						break;
					default :
						throw new ArgumentException(
							string.Format("Unknown SampleType: {0}", sample_type.ToString())
						);
				}
			}

			return count;
		}



		/// <summary>
		/// Same summation as GetTotalFalsePositiveCount, applied to TruePositiveCount.
		/// </summary>
		public int GetTotalTruePositiveCount(SampleType sample_type)
		{
			int count = 0;

			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(this.AdditionalSamples);

			foreach (var ci in cis)
			{
				switch (sample_type)
				{
					case SampleType.Calibration :
						count += ci.CalibrationSamples.TruePositiveCount;
						break;

					case SampleType.Validation :
						count += ci.ValidationSamples.TruePositiveCount;
						break;

					case SampleType.Customer :
						count += ci.CustomerSamples.TruePositiveCount;
						break;

					default :
						throw new ArgumentException(
							string.Format("Unknown SampleType: {0}", sample_type.ToString())
						);
				}
			}

			return count;
		}



		/// <summary>
		/// Same summation, applied to FalseNegativeCount.
		/// </summary>
		public int GetTotalFalseNegativeCount(SampleType sample_type)
		{
			int count = 0;

			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(AdditionalSamples);

			foreach (var ci in cis)
			{
				switch (sample_type)
				{
					case SampleType.Calibration :
						count += ci.CalibrationSamples.FalseNegativeCount;
						break;

					case SampleType.Validation :
						count += ci.ValidationSamples.FalseNegativeCount;
						break;

					case SampleType.Customer :
						count += ci.CustomerSamples.FalseNegativeCount;
						break;

					default :
						throw new ArgumentException(
							string.Format("Unknown SampleType: {0}", sample_type.ToString())
						);
				}
			}

			return count;
		}



		/// <summary>
		/// Same summation, applied to TrueNegativeCount.
		/// </summary>
		public int GetTotalTrueNegativeCount(SampleType sample_type)
		{
			int count = 0;

			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(this.AdditionalSamples);

			foreach (var ci in cis)
			{
				switch (sample_type)
				{
					case SampleType.Calibration :
						count += ci.CalibrationSamples.TrueNegativeCount;
						break;

					case SampleType.Validation :
						count += ci.ValidationSamples.TrueNegativeCount;
						break;

					case SampleType.Customer :
						count += ci.CustomerSamples.TrueNegativeCount;
						break;

					default :
						throw new ArgumentException(
							string.Format("Unknown SampleType:  {0}", sample_type.ToString())
						);
				}
			}

			return count;
		}



		public int GetTotalPermissibleMisclassificationCount(SampleType sample_type)
		{
			int count = 0;

			var cis = new List<ClassificationInfo>(this.entries.Values);
			cis.Add(this.AdditionalSamples);

			return count;
		}



		/// <summary>
		/// The requested type must equal this instance's type, otherwise it throws before any
		/// lookup. For Model, the id comes from the entries, which must all agree on exactly one
		/// ModelId. For ModelClass, it returns the stored id. For example, ModelIds "M1" and "M1"
		/// return "M1", while "M1" and "M2" throw.
		/// </summary>
		public string GetId(ClassifierType classifier_type)
		{
			if (this.ClassfierType != classifier_type)
			{
				throw new Exception(
					Catalog.GetString("Invalid Classifier data type.")
				);
			}

			switch (classifier_type)
			{
				case ClassifierType.Model :
					// AdditionalSamples is not part of Values, so its ModelId is ignored. The
					// query is lazy, so Any, Count and Single each re-run it, and a null ModelId
					// counts as one distinct value.
					IEnumerable<string> ids = Values.Select(ci => ci.ModelId).Distinct();
					if (!ids.Any())
					{
						throw new Exception(
							Catalog.GetString("No Model ID defined in Classifier Info.")
						);
					}
					if (ids.Count() > 1)
					{
						throw new Exception(
							Catalog.GetString("More than one Model ID defined in Classifier Info.")
						);
					}

					return ids.Single();

				case ClassifierType.ModelClass :
					if (string.IsNullOrEmpty(this.ModelClassId))
					{
						throw new Exception(
							Catalog.GetString("No Model Class ID defined in Classifier Info.")
						);
					}

					return this.ModelClassId;
			}

			// Reached only for a type other than Model or ModelClass that matches this instance's
			// own type.
			throw new ArgumentException(
				string.Format(
					"Unknown Classifier Type: {0}", classifier_type
				)
			);
		}



		/// <summary>
		/// Mirrors GetId, using ModelNameInfo from the entries for Model and the stored name for
		/// ModelClass.
		/// </summary>
		public string GetName(ClassifierType classifier_type)
		{
			if (this.ClassfierType != classifier_type)
			{
				throw new Exception(
					Catalog.GetString("Invalid Classifier data type.")
				);
			}

			switch (classifier_type)
			{
				case ClassifierType.Model :
					IEnumerable<string> names = Values.Select(ci => ci.ModelNameInfo).Distinct();
					if (!names.Any())
					{
						throw new Exception(
							Catalog.GetString("No Model Name defined in Classifier Info.")
						);
					}
					if (names.Count() > 1)
					{
						throw new Exception(
							Catalog.GetString("More than one Model Name defined in Classifier Info.")
						);
					}

					return names.Single();

				case ClassifierType.ModelClass :
					if (string.IsNullOrEmpty(this.ModelClassNameInfo))
					{
						throw new Exception(
							Catalog.GetString("No Model Class Name defined in Classifier Info.")
						);
					}

					return this.ModelClassNameInfo;
			}

			throw new ArgumentException(
				string.Format(
					"Unknown Classifier Type: {0}", classifier_type
				)
			);
		}



		public bool ContainsKey(string key)
		{
			return this.entries.ContainsKey(key);
		}



		/// <summary>
		/// Enumerable.First throws InvalidOperationException on an empty dictionary. Otherwise it
		/// returns the first pair in the dictionary's enumeration order.
		/// </summary>
		public KeyValuePair<string, ClassificationInfo> First()
		{
			return this.entries.First();
		}



		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.entries.GetEnumerator();
		}



		public int Count
		{
			get { return this.entries.Count; }
		}



		public IEnumerable<ClassificationInfo> Values
		{
			get { return this.entries.Values; }
		}



		/// <summary>
		/// Read-only. A missing key throws KeyNotFoundException, and entries are added only through
		/// Add.
		/// </summary>
		public ClassificationInfo this[string key]
		{
			get { return this.entries[key]; }
		}



		/// <summary>
		/// DataContractSerializer uses this property to store and restore the unknown elements kept
		/// in extension_data.
		/// </summary>
		public virtual ExtensionDataObject ExtensionData
		{
			get { return this.extension_data; }
			set { this.extension_data = value; }
		}



		/// <summary>
		/// Writes tab-indented XML with LF line endings and one attribute per line, creating or
		/// overwriting file_path. The object is written in three steps so that a namespace prefix
		/// can be declared on the root element between the start tag and the content.
		/// </summary>
		public static void Write(ClassifierInfo classifier_info, string file_path)
		{
			var xml_writer_settings = new XmlWriterSettings()
			{
				Indent             = true,
				IndentChars        = "\t",
				NewLineOnAttributes = true,
				NewLineChars       = "\n",
			};

			using (var writer = XmlWriter.Create(file_path, xml_writer_settings))
			{
				var data_contract_serializer = new DataContractSerializer(typeof(ClassifierInfo));

				data_contract_serializer.WriteStartObject(writer, classifier_info);
				// Declares the "p" prefix once on the root, so nested dictionary and array
				// elements in that namespace reuse it instead of each carrying their own
				// declaration.
				writer.WriteAttributeString(
					"xmlns",
					"p",
					null,
					"http://schemas.microsoft.com/2003/10/Serialization/Arrays"
				);
				data_contract_serializer.WriteObjectContent(writer, classifier_info);
				data_contract_serializer.WriteEndObject(writer);
			}
		}



		/// <summary>
		/// ReadObject is called with name verification, so the root element must match the contract
		/// name. A type mismatch throws InvalidDataException, which the catch below does not
		/// handle, so it propagates even in legacy mode.
		/// </summary>
		public static ClassifierInfo Read(
			Stream                stream,
			ClassifierType        classifier_type,
			bool                  enable_legacy_mode  = false,
			Structure             substance_structure = null
		)
		{
			using (var reader = XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas()))
			{
				try
				{
					var data_contract_serializer = new DataContractSerializer(typeof(ClassifierInfo));
					var retval = (ClassifierInfo) data_contract_serializer.ReadObject(reader, true);

					if (retval.ClassfierType != classifier_type)
					{
						throw new InvalidDataException(
							Catalog.GetString("Unexpected Classifier type.")
						);
					}

					return retval;
				}
				catch (SerializationException exc)
				{
					// Without legacy mode, the serialization error is rethrown as a plain
					// Exception that keeps the same message and the original as the inner
					// exception.
					if (!enable_legacy_mode)
					{
						throw new Exception(exc.Message, exc);
					}

					// Rewinds to position 0, which assumes the document starts at the stream's
					// beginning and that the stream supports seeking.
					stream.Seek(0, SeekOrigin.Begin);
					return ReadLegacy(stream, classifier_type, substance_structure);
				}
			}
		}



		/// <summary>
		/// FileShare.Read lets other readers open the file at the same time. SourceFileName is set
		/// after either the data-contract path or the legacy path succeeds.
		/// </summary>
		public static ClassifierInfo Read(
			string         file_path,
			ClassifierType classifier_type,
			bool           enable_legacy_mode  = false,
			Structure      substance_structure = null
		)
		{
			using (var stream = new FileStream(file_path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				var retval        = Read(stream, classifier_type, enable_legacy_mode, substance_structure);
				retval.SourceFileName = file_path;

				return retval;
			}
		}



		/// <summary>
		/// The MemoryStream is seekable, so the legacy fallback can rewind it. SourceFileName is
		/// not set on this path.
		/// </summary>
		public static ClassifierInfo Read(byte[] buffer, ClassifierType classifier_type, bool enable_legacy_mode = false, Structure substance_structure = null)
		{
			using (var stream = new MemoryStream(buffer))
			{
				return Read(stream, classifier_type, enable_legacy_mode, substance_structure);
			}
		}



		/// <summary>
		/// Runs the synchronous file read on the thread pool. Any exception surfaces when the
		/// returned task is awaited.
		/// </summary>
		public static Task<ClassifierInfo> ReadAsync(string file_path, ClassifierType classifier_type, bool enable_legacy_mode = false, Structure substance_structure = null)
		{
			return Task.Run(() => Read(file_path, classifier_type, enable_legacy_mode, substance_structure));
		}



		/// <summary>
		/// Skips the data-contract attempt entirely and parses the file as a legacy
		/// ClassificationDictionary. It does not set SourceFileName.
		/// </summary>
		public static ClassifierInfo ReadLegacy(
			string    file_path
			,ClassifierType classifier_type
			,Structure substance_structure
		)
		{
			var legacy = ClassificationDictionary.Read(file_path);

			return new ClassifierInfo(
				classifier_type,
				legacy,
				substance_structure
			);
		}



		public static ClassifierInfo ReadLegacy(Stream stream, ClassifierType classifier_type, Structure substance_structure)
		{
			// The StreamReader starts at the stream's current position, which is why Read rewinds
			// the stream first.
			var legacy = ClassificationDictionary.Read(new StreamReader(stream));

			return new ClassifierInfo(classifier_type, legacy, substance_structure);
		}



		/// <summary>
		/// Chains with "n/a" as id and name so the main constructor's ModelClass check passes, then
		/// overwrites both from the legacy data. With the Model type, the chained call already
		/// throws ArgumentException because an id is given, so the InvalidDataException below is
		/// reached only for other types.
		/// </summary>
		private ClassifierInfo(
			ClassifierType   classifier_type,
			ClassificationDictionary legacy,
			Structure        substance_structure
		)
		: this(classifier_type, "n/a", "n/a", legacy.Location)
		{
			if (classifier_type != ClassifierType.ModelClass)
			{
				throw new InvalidDataException("Only Classifier Info files of type ModelClass are supported in legacy mode.");
			}

			// Takes the identity from the first legacy value. An empty legacy dictionary makes
			// First throw InvalidOperationException.
			this.ModelClassId = legacy.Values.First().ClassId;
			this.ModelClassNameInfo = legacy.Values.First().ClassName;

			// Any id or name containing "%%%" is rejected as not holding real model-class
			// information.
			if (this.ModelClassId.Contains("%%%") || this.ModelClassNameInfo.Contains("%%%"))
			{
				throw new InvalidDataException("Cannot find Model Class information in legace Classifier Info file.");
			}

			if (substance_structure == null)
			{
				throw new ArgumentException("Cannot create Classifier Info from legacy data without Substance Structure.");
			}

			// Replaces the NaN-initialized blocks with the legacy rates. It also copies the
			// rule-of-three prefixes, which the main constructor leaves null.
			this.WeightedTotalTypA = new WeightedTotal()
			{
				TruePositiveRuleOfThreeRateValue  = legacy.WeightedTotalTypA.TruePositiveRuleOfThreeRateValue,
				TruePositiveRateValue             = legacy.WeightedTotalTypA.TruePositiveRateValue,
				TrueNegativeRuleOfThreeRateValue  = legacy.WeightedTotalTypA.TrueNegativeRuleOfThreeRateValue,
				TrueNegativeRateValue             = legacy.WeightedTotalTypA.TrueNegativeRateValue,

				TruePositiveRuleOfThreeRatePrefix = legacy.WeightedTotalTypA.TruePositiveRuleOfThreeRatePrefix,
				TrueNegativeRuleOfThreeRatePrefix = legacy.WeightedTotalTypA.TrueNegativeRuleOfThreeRatePrefix
			};

			this.WeightedTotalTypB = new WeightedTotal()
			{
				TruePositiveRuleOfThreeRateValue  = legacy.WeightedTotalTypB.TruePositiveRuleOfThreeRateValue,
				TruePositiveRateValue             = legacy.WeightedTotalTypB.TruePositiveRateValue,
				TrueNegativeRuleOfThreeRateValue  = legacy.WeightedTotalTypB.TrueNegativeRuleOfThreeRateValue,
				TrueNegativeRateValue             = legacy.WeightedTotalTypB.TrueNegativeRateValue,

				TruePositiveRuleOfThreeRatePrefix = legacy.WeightedTotalTypB.TruePositiveRuleOfThreeRatePrefix,
				TrueNegativeRuleOfThreeRatePrefix = legacy.WeightedTotalTypB.TrueNegativeRuleOfThreeRatePrefix
			};

			this.WeightedTotalTypC = new WeightedTotal()
			{
				TruePositiveRuleOfThreeRateValue  = legacy.WeightedTotalTypC.TruePositiveRuleOfThreeRateValue,
				TruePositiveRateValue             = legacy.WeightedTotalTypC.TruePositiveRateValue,
				TrueNegativeRuleOfThreeRateValue  = legacy.WeightedTotalTypC.TrueNegativeRuleOfThreeRateValue,
				TrueNegativeRateValue             = legacy.WeightedTotalTypC.TrueNegativeRateValue,

				TruePositiveRuleOfThreeRatePrefix = legacy.WeightedTotalTypC.TruePositiveRuleOfThreeRatePrefix,
				TrueNegativeRuleOfThreeRatePrefix = legacy.WeightedTotalTypC.TrueNegativeRuleOfThreeRatePrefix
			};

			this.AdditionalSamples = new ClassificationInfo(legacy.AdditionalSamples, substance_structure);

			// Legacy keys are used as they are. This path does not check them against
			// ClassificationId the way the Add overloads do.
			this.entries = new Dictionary<string, ClassificationInfo>();

			foreach (var kv_pair in legacy)
			{
				this.entries
					.Add(
						kv_pair.Key,
						new ClassificationInfo(kv_pair.Value, substance_structure)
					);
			}

			// Creator and module version come from the first legacy value, like the class id and
			// name above.
			this.IdentModuleVersion = legacy.Values.First().IdentModuleVersion;
			this.Creator               = legacy.Values.First().Creator;
			this.ModelClassNameInfo    = legacy.Values.First().ClassName;
		}



		/// <summary>
		/// DataMember Order fixes the element order. No names are given, so the property names are
		/// the element names, and renaming a property breaks reading stored files.
		/// </summary>
		[DataContract(Name = "WeightedTotal", Namespace = "http://www.obrinex.com/validation")]
		public class WeightedTotal
		{
			[DataMember(Order = 0)]
			public double TruePositiveRuleOfThreeRateValue { get; set; }

			[DataMember(Order = 1)]
			public double TruePositiveRateValue { get; set; }

			[DataMember(Order = 2)]
			public double TrueNegativeRuleOfThreeRateValue { get; set; }

			[DataMember(Order = 3)]
			public double TrueNegativeRateValue { get; set; }

			/// <summary>
			/// Prefix strings stay null unless a file or the legacy constructor supplies them.
			/// </summary>
			[DataMember(Order = 4)]
			public string TruePositiveRuleOfThreeRatePrefix { get; set; }

			[DataMember(Order = 5)]
			public string TrueNegativeRuleOfThreeRatePrefix { get; set; }
		}
	} // class ClassifierInfo
} // namespace Obrinex.Chemometrics.Classifier
