/*
 * Holds classification results keyed by ID, saves and loads them as XML, and derives counts and
 * CSV statistics from them. Each entry maps a key to a ClassificationInfo whose MainId must equal
 * that key. A separate AdditionalSamples entry and three WeightedTotal records sit beside the
 * dictionary entries. WriteXml flattens everything into one ordered list of key/value pairs: the
 * locale marker, the entries, the additional samples, then the A, B and C totals encoded as
 * semicolon strings. ReadXml sorts that list back by key pattern and position, so the two methods
 * must change together. The counting methods walk every entry plus AdditionalSamples over the
 * chosen sample set.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.Globalization;
using System.Text.RegularExpressions;

using Obrinex.Common.I18n;


using Unix = Obrinex.Unix;


namespace Obrinex.Chemometrics.Classifier.Legacy
{
	/// <summary>
	/// A string-keyed dictionary of ClassificationInfo that does its own XML serialization through
	/// IXmlSerializable. XmlSerializer therefore calls WriteXml and ReadXml instead of serializing
	/// the dictionary's members.
	/// </summary>
	[Obsolete("Has been replaced by DataContract based implementation.")]
	public class ClassificationDictionary : Dictionary<string, ClassificationInfo>, IXmlSerializable
	{ 
		/// <summary>
		/// Kept apart from the dictionary entries. The counting methods add it to every scan, while
		/// WriteStatistic, Creator and IdentModuleVersion do not look at it. On disk it is stored
		/// as an ordinary pair keyed by its MainId, and ReadXml recognises it again only when that
		/// key is the literal %%%additional_samples%%%.
		/// </summary>
		public ClassificationInfo AdditionalSamples { get; set; }
		Dictionary<string, List<ClassificationInfo>> creatable_classification_infos { get; set; }
		/// <summary>
		/// Totals for the A, B and C groups. The constructor sets their four numbers to NaN, and
		/// WriteXml and ReadXml carry them as semicolon strings in the order A, B, C.
		/// </summary>
		public WeightedTotal WeightedTotalTypA { get; set; } = new WeightedTotal();
		public WeightedTotal WeightedTotalTypB { get; set; } = new WeightedTotal();
		public WeightedTotal WeightedTotalTypC { get; set; } = new WeightedTotal();
		/// <summary>
		/// Defaults to de_DE in the constructor. It is written as the first serialized pair and
		/// restored by ReadXml when a key equals the name of de_DE or en_US.
		/// </summary>
		public CatalogLocale.LocaleType Location { get; set; }
		/// <summary>
		/// Set only by Read(string) to the path the dictionary came from. It stays empty for
		/// dictionaries built in code or read from a TextReader.
		/// </summary>
		public string SourceFileName { get; private set; } = string.Empty;

		/// <summary>
		/// Plain holder of six values per group: a rule-of-three rate, a plain rate and a text
		/// prefix for the true positive side, and the same three for the true negative side.
		/// Prefixes start as null, which string.Format writes as an empty field.
		/// </summary>
		[Obsolete("Has been replaced by DataContract based implementation.")]
		public class WeightedTotal
		{
			/// <summary>
			/// Field order in the serialized string is TruePositiveRuleOfThreeRateValue,
			/// TruePositiveRateValue, TruePositiveRuleOfThreeRatePrefix,
			/// TrueNegativeRuleOfThreeRateValue, TrueNegativeRateValue,
			/// TrueNegativeRuleOfThreeRatePrefix; WriteXml and ReadXml both depend on it.
			/// </summary>
			public double  TruePositiveRuleOfThreeRateValue { get; set; }
			public double  TruePositiveRateValue            { get; set; }
			public double  TrueNegativeRuleOfThreeRateValue { get; set; }
			public double  TrueNegativeRateValue            { get; set; }
			public string  TruePositiveRuleOfThreeRatePrefix { get; set; }
			public string  TrueNegativeRuleOfThreeRatePrefix { get; set; }

			public WeightedTotal () 
			{
			}
		}


		/// <summary>
		/// Sets up an empty dictionary with de_DE as locale and an AdditionalSamples entry built
		/// with the %%%additional_samples%%% marker for all four constructor arguments. Every
		/// numeric total starts as NaN.
		/// </summary>
		public ClassificationDictionary ()
			: base ()
		{
			this.Location = CatalogLocale.LocaleType.de_DE;
			this.AdditionalSamples = new ClassificationInfo ("%%%additional_samples%%%", "%%%additional_samples%%%", "%%%additional_samples%%%", "%%%additional_samples%%%");

			// NaN survives the XML round trip: invariant-culture ToString gives the text NaN, and
			// double.Parse with the invariant culture reads it back as NaN.
			WeightedTotalTypA.TrueNegativeRuleOfThreeRateValue = double.NaN;
			WeightedTotalTypA.TruePositiveRuleOfThreeRateValue = double.NaN;
			WeightedTotalTypA.TrueNegativeRateValue            = double.NaN;
			WeightedTotalTypA.TruePositiveRateValue            = double.NaN;

			WeightedTotalTypB.TrueNegativeRuleOfThreeRateValue = double.NaN;
			WeightedTotalTypB.TruePositiveRuleOfThreeRateValue = double.NaN;
			WeightedTotalTypB.TrueNegativeRateValue            = double.NaN;
			WeightedTotalTypB.TruePositiveRateValue            = double.NaN;

			WeightedTotalTypC.TrueNegativeRuleOfThreeRateValue = double.NaN;
			WeightedTotalTypC.TruePositiveRuleOfThreeRateValue = double.NaN;
			WeightedTotalTypC.TrueNegativeRateValue            = double.NaN;
			WeightedTotalTypC.TruePositiveRateValue            = double.NaN;
		}


		/// <summary>
		/// Structure to be serialized using the dictionary key
		/// </summary>
		public struct Pair<TKey, TValue>
		{
			/// <summary>
			/// Public fields are used rather than KeyValuePair because XmlSerializer writes public
			/// read/write members. KeyValuePair's properties are read-only, so its Key and Value
			/// would not be stored.
			/// </summary>
			public TKey   Key;
			public TValue Value;

			/// <summary>
			/// Copies a dictionary entry into the serializable form.
			/// </summary>
			public Pair (KeyValuePair<TKey, TValue> pair)
			{
				this.Key   = pair.Key;
				this.Value = pair.Value;
			}
		}


		/// <summary>
		/// Builds one list of pairs and hands it to XmlSerializer; the list order is the file
		/// format. Example with two entries: [locale name → null, entry1, entry2,
		/// AdditionalSamples.MainId → AdditionalSamples, totals A → null, totals B → null, totals C
		/// → null], seven pairs in all.
		/// </summary>
		public virtual void WriteXml (XmlWriter writer)
		{
			var list = new List<Pair<string, ClassificationInfo>> (this.Count + 1);

			// The first pair carries only the locale name as its key, with a null value. ReadXml
			// looks for it before any other kind of pair.
			var old = new Pair<string, ClassificationInfo> ();
			old.Key   = this.Location.ToString ();
			old.Value = null;
			list.Add (old);

			// Entries follow in dictionary enumeration order; ReadXml adds them back one by one
			// through Add.
			foreach (var pair in this)
			{
				list.Add (new Pair<string, ClassificationInfo> (pair));
			}

			// AdditionalSamples is written under its own MainId. ReadXml can tell it apart from
			// ordinary entries only if that id is still the marker set in the constructor.
			list.Add (new Pair<string, ClassificationInfo> (new KeyValuePair<string, ClassificationInfo> (this.AdditionalSamples.MainId, this.AdditionalSamples)));

			// Six semicolon-separated fields, with numbers in invariant culture so a decimal point
			// never collides with the separator. Example: rates 0.95 and 0.98 with prefix >, then
			// 0.9 and 1 with a null prefix, give 0.95;0.98;>;0.9;1; which still splits into six
			// fields. ReadXml applies the values only when exactly six fields come back, so a
			// prefix must not contain a semicolon.
			var weighted_totalA_value = string.Format ("{0};{1};{2};{3};{4};{5}", this.WeightedTotalTypA.TruePositiveRuleOfThreeRateValue.ToString (CultureInfo.InvariantCulture), 
				                                                                  this.WeightedTotalTypA.TruePositiveRateValue.ToString (CultureInfo.InvariantCulture),
																				  this.WeightedTotalTypA.TruePositiveRuleOfThreeRatePrefix,
				                                                                  this.WeightedTotalTypA.TrueNegativeRuleOfThreeRateValue.ToString (CultureInfo.InvariantCulture), 
				                                                                  this.WeightedTotalTypA.TrueNegativeRateValue.ToString (CultureInfo.InvariantCulture),
																				  this.WeightedTotalTypA.TrueNegativeRuleOfThreeRatePrefix);
			// The encoded totals travel in the key slot with a null value. ReadXml treats
			// null-valued pairs as totals, in the order A, B, C.
			var weighted_totalA = new KeyValuePair<string, ClassificationInfo> (weighted_totalA_value, null);
			list.Add (new Pair<string, ClassificationInfo> (weighted_totalA));

			var weighted_totalB_value = string.Format ("{0};{1};{2};{3};{4};{5}", this.WeightedTotalTypB.TruePositiveRuleOfThreeRateValue.ToString (CultureInfo.InvariantCulture), 
				                                                                  this.WeightedTotalTypB.TruePositiveRateValue.ToString (CultureInfo.InvariantCulture),
																				  this.WeightedTotalTypB.TruePositiveRuleOfThreeRatePrefix,
				                                                                  this.WeightedTotalTypB.TrueNegativeRuleOfThreeRateValue.ToString (CultureInfo.InvariantCulture), 
				                                                                  this.WeightedTotalTypB.TrueNegativeRateValue.ToString (CultureInfo.InvariantCulture),
																				  this.WeightedTotalTypB.TrueNegativeRuleOfThreeRatePrefix);
			var weighted_totalB = new KeyValuePair<string, ClassificationInfo> (weighted_totalB_value, null);
			list.Add (new Pair<string, ClassificationInfo> (weighted_totalB));

			var weighted_totalC_value = string.Format ("{0};{1};{2};{3};{4};{5}", this.WeightedTotalTypC.TruePositiveRuleOfThreeRateValue.ToString (CultureInfo.InvariantCulture), 
				                                                                  this.WeightedTotalTypC.TruePositiveRateValue.ToString (CultureInfo.InvariantCulture),
				                                                                  this.WeightedTotalTypC.TruePositiveRuleOfThreeRatePrefix,
				                                                                  this.WeightedTotalTypC.TrueNegativeRuleOfThreeRateValue.ToString (CultureInfo.InvariantCulture), 
				                                                                  this.WeightedTotalTypC.TrueNegativeRateValue.ToString (CultureInfo.InvariantCulture),
																				  this.WeightedTotalTypC.TrueNegativeRuleOfThreeRatePrefix);
			var weighted_totalC = new KeyValuePair<string, ClassificationInfo> (weighted_totalC_value, null);
			list.Add (new Pair<string, ClassificationInfo> (weighted_totalC));

			// Serializes the list as a nested element inside the element the caller already opened
			// for this dictionary.
			var serializer = new XmlSerializer (list.GetType ());
			serializer.Serialize (writer, list);
		}


		/// <summary>
		/// Read an XML file into the classification dictionary
		/// </summary>
		/// <param name="reader">The XML reader</param>
		public virtual void ReadXml (XmlReader reader)
		{
			// IXmlSerializable hands over the reader on this object's own start element. This Read
			// steps into it so the serializer starts at the list element written by WriteXml.
			reader.Read ();
			var serializer = new XmlSerializer (typeof (List<Pair<string, ClassificationInfo>>));
			var list       = (List<Pair<string, ClassificationInfo>>)serializer.Deserialize (reader);

			string[] weighted_totalA = null;
			string[] weighted_totalB = null;
			string[] weighted_totalC = null;

			// Until a locale pair has been found, any pair keyed by the name of de_DE or en_US is
			// taken as the locale and skipped. After that, such keys are handled like any other.
			var old_version_read_completed = false;

			foreach (var pair in list)
			{
				if (!old_version_read_completed)
				{
					// Example: a list starting with the pair de_DE → null sets Location to de_DE,
					// and that pair is not added as an entry. If no such pair exists, Location
					// keeps the constructor default.
					if (pair.Key == CatalogLocale.LocaleType.de_DE.ToString ())
					{
						this.Location = CatalogLocale.LocaleType.de_DE;
						old_version_read_completed = true;
						continue;
					}
					else if (pair.Key == CatalogLocale.LocaleType.en_US.ToString ())
					{
						this.Location = CatalogLocale.LocaleType.en_US;
						old_version_read_completed = true;
						continue;
					}
				}

				// Checked before the null-value tests, so the additional samples pair is never
				// mistaken for a totals pair.
				if (pair.Key == "%%%additional_samples%%%")
				{
					this.AdditionalSamples = pair.Value;
					continue;
				}
				else if (pair.Value == null && weighted_totalA == null)
				{
					// Group A claims the first null-valued pair. Its values are set, and the pair
					// is consumed, only when Split yields exactly six fields.
					weighted_totalA = pair.Key.Split (';');
					if (weighted_totalA.Length == 6)
					{
						this.WeightedTotalTypA.TruePositiveRuleOfThreeRateValue = double.Parse (weighted_totalA[0], CultureInfo.InvariantCulture);
						this.WeightedTotalTypA.TruePositiveRateValue            = double.Parse (weighted_totalA[1], CultureInfo.InvariantCulture);
						this.WeightedTotalTypA.TruePositiveRuleOfThreeRatePrefix = weighted_totalA[2];
						this.WeightedTotalTypA.TrueNegativeRuleOfThreeRateValue = double.Parse (weighted_totalA[3], CultureInfo.InvariantCulture);
						this.WeightedTotalTypA.TrueNegativeRateValue            = double.Parse (weighted_totalA[4], CultureInfo.InvariantCulture);
						this.WeightedTotalTypA.TrueNegativeRuleOfThreeRatePrefix = weighted_totalA[5];
						continue;
					}
				}
				// B and C each take the next null-valued pair in turn, so the positions of the
				// three totals pairs in the list decide which group they fill.
				if (pair.Value == null && weighted_totalB == null)
				{
					weighted_totalB = pair.Key.Split (';');
					if (weighted_totalB.Length == 6)
					{
						this.WeightedTotalTypB.TruePositiveRuleOfThreeRateValue = double.Parse (weighted_totalB[0], CultureInfo.InvariantCulture);
						this.WeightedTotalTypB.TruePositiveRateValue            = double.Parse (weighted_totalB[1], CultureInfo.InvariantCulture);
						this.WeightedTotalTypB.TruePositiveRuleOfThreeRatePrefix = weighted_totalB[2];
						this.WeightedTotalTypB.TrueNegativeRuleOfThreeRateValue = double.Parse (weighted_totalB[3], CultureInfo.InvariantCulture);
						this.WeightedTotalTypB.TrueNegativeRateValue            = double.Parse (weighted_totalB[4], CultureInfo.InvariantCulture);
						this.WeightedTotalTypB.TrueNegativeRuleOfThreeRatePrefix = weighted_totalB[5];
						continue;
					}
				}
				if (pair.Value == null && weighted_totalC == null)
				{
					weighted_totalC = pair.Key.Split (';');
					if (weighted_totalC.Length == 6)
					{
						this.WeightedTotalTypC.TruePositiveRuleOfThreeRateValue = double.Parse (weighted_totalC[0], CultureInfo.InvariantCulture);
						this.WeightedTotalTypC.TruePositiveRateValue            = double.Parse (weighted_totalC[1], CultureInfo.InvariantCulture);
						this.WeightedTotalTypC.TruePositiveRuleOfThreeRatePrefix = weighted_totalC[2];
						this.WeightedTotalTypC.TrueNegativeRuleOfThreeRateValue = double.Parse (weighted_totalC[3], CultureInfo.InvariantCulture);
						this.WeightedTotalTypC.TrueNegativeRateValue            = double.Parse (weighted_totalC[4], CultureInfo.InvariantCulture);
						this.WeightedTotalTypC.TrueNegativeRuleOfThreeRatePrefix = weighted_totalC[5];
						continue;
					}
				}
				// Everything left is a regular entry. It goes through the Add below, which
				// requires the key to equal the entry's MainId; the base Add throws on a duplicate
				// key.
				this.Add (pair.Key, pair.Value);
			}

			// Consumes this object's end element so the caller's reader continues after it.
			reader.Read ();
		}


		/// <summary>
		/// Hides Dictionary.Add rather than overriding it. The MainId check therefore runs only
		/// when the call is made through a ClassificationDictionary reference; a call through
		/// Dictionary or IDictionary goes straight to the base.
		/// </summary>
		public void Add (string key, ClassificationInfo value)
		{
			if (value == null)
			{
				System.Console.WriteLine ("bla");
			}

			// Example: key X with an info whose MainId is Y throws ArgumentException with a
			// translated message, leaving the dictionary unchanged.
			if (value.MainId != key)
			{
				throw new ArgumentException (Unix.Catalog.GetString ("Cannot add classification info: Dictionary key and classification info ID must be equal."));
			}

			base.Add (key, value);
		}


		/// <summary>
		/// Returning null is the usual value for IXmlSerializable; the layout is defined by
		/// WriteXml and ReadXml.
		/// </summary>
		public virtual XmlSchema GetSchema ()
		{
			return null;
		}


		/// <summary>
		/// FileMode.Create replaces an existing file. XmlSerializer writes a root element for the
		/// dictionary and calls WriteXml for its content.
		/// </summary>
		public static void Write (ClassificationDictionary classification_dictionary, string file_path)
		{
			using (var stream = new FileStream (file_path, FileMode.Create))
			{
				var serializer = new XmlSerializer (typeof (ClassificationDictionary));
				serializer.Serialize (stream, classification_dictionary);
				return;
			}
		}


		/// <summary>
		/// Read a ClassificationDictionary from a text reader
		/// </summary>
		/// <param name="reader">The reader to read the ClassificationDictionary from</param>
		/// <returns>The ClassificationDictionary</returns>
		public static ClassificationDictionary Read (TextReader reader)
		{
			// Deserializing goes through ReadXml on a freshly constructed instance. Values not
			// present in the XML keep the constructor defaults: de_DE as locale and NaN totals.
			var serializer = new XmlSerializer (typeof (ClassificationDictionary));
			var dict       = (ClassificationDictionary)serializer.Deserialize (reader);
			if (dict == null)
			{
				throw new Exception (Unix.Catalog.GetString ("Cannot deserialize classification dictionary."));
			}
			return dict;
		}


		/// <summary>
		/// Read a ClassificationDictionary from a file
		/// </summary>
		/// <param name="file_path">The path to read the ClassificationDictionary from</param>
		/// <returns>The ClassificationDictionary</returns>
		public static ClassificationDictionary Read (string file_path)
		{
			// The reader is disposed when the block exits, after the dictionary has been fully
			// read.
			using (var reader = new StreamReader (file_path))
			{
				var dictionary = Read (reader);
				// Only this overload records the source path.
				dictionary.SourceFileName = file_path;
				return dictionary;
			}
		}


		/// <summary>
		/// Taken from whichever entry Values yields first, and empty when there are no entries.
		/// AdditionalSamples is not consulted.
		/// </summary>
		public string Creator
		{
			get
			{
				if (Count < 1)
				{
					return string.Empty;
				}
				else
				{
					return new List<ClassificationInfo> (this.Values)[0].Creator;
				}
			}
		}


		/// <summary>
		/// Returns the IdentModule version of the classification info.
		/// </summary>
		/// <value>IdentModule version.</value>
		public string IdentModuleVersion
		{
			get
			{
				if (Count < 1)
				{
					return string.Empty;
				}
				else
				{
					// Removes every occurrence of the text IdentModule and trims the result, so a
					// value of IdentModule followed by a space and a number leaves just the
					// number.
					return new List<ClassificationInfo> (this.Values)[0].IdentModuleVersion.Replace ("IdentModule", "").Trim ();
				}
			}
		}


		/// <summary>
		/// Collects distinct, non-empty class names in the order first seen, scanning every entry
		/// and then AdditionalSamples. For SampleType.All, the calibration, validation and customer
		/// sets of each entry are read in that order. Duplicates are filtered with List.Contains,
		/// so the cost grows with the square of the number of names.
		/// </summary>
		public List<string> GetClassNames (SampleType sample_type)
		{
			var result = new List<string> ();
			var id_list = new List<ClassificationInfo> (this.Values);
			// Appended to a copy of Values so AdditionalSamples is scanned last without being
			// added to the dictionary itself.
			id_list.Add (this.AdditionalSamples);
			foreach (var classification_info in id_list)
			{
				switch (sample_type)
				{
					case SampleType.Calibration:
						foreach (var sample in classification_info.CalibrationSamples.Values)
						{
							if (!string.IsNullOrEmpty (sample.ClassName) && !result.Contains (sample.ClassName))
							{
								result.Add (sample.ClassName);
							}
						}
						break;
					case SampleType.Validation:
						foreach (var sample in classification_info.ValidationSamples.Values)
						{
							if (!string.IsNullOrEmpty (sample.ClassName) && !result.Contains (sample.ClassName))
							{
								result.Add (sample.ClassName);
							}
						}
						break;
					case SampleType.Customer:
						foreach (var sample in classification_info.CustomerSamples.Values)
						{
							if (!string.IsNullOrEmpty (sample.ClassName) && !result.Contains (sample.ClassName))
							{
								result.Add (sample.ClassName);
							}
						}
						break;
					case SampleType.All:
						foreach (var sample_dict in new SampleDictionary[]{ classification_info.CalibrationSamples, 
							                                                classification_info.ValidationSamples, 
							                                                classification_info.CustomerSamples})
						{
							foreach (var sample in sample_dict.Values)
							{
								if (!string.IsNullOrEmpty (sample.ClassName) && !result.Contains (sample.ClassName))
								{
									result.Add (sample.ClassName);
								}
							}
						}
						break;
					default:
						// Any SampleType value other than these four throws.
						throw new ArgumentException (string.Format (Unix.Catalog.GetString ("Unknown Sample Type: {0}"), sample_type.ToString ()));
				}
			}
			return result;
		}


		/// <summary>
		/// Counts distinct sample names of the given class across every entry and
		/// AdditionalSamples; the same name in several sets or entries counts once. With strict
		/// set, a sample counts only if its batch number, after trimming, holds at least four
		/// digits anywhere. Example: batches 12-34 and L 0099 pass and L-123 does not; without
		/// strict, all three samples of the class count.
		/// </summary>
		public int GetSubstanceCount (SampleType sample_type, string class_name, bool strict)
		{
			var result  = new List<string> ();
			// Names go into this list only to be de-duplicated; the method returns its size, not
			// the names.
			var id_list = new List<ClassificationInfo> (this.Values);
			id_list.Add (this.AdditionalSamples);

			foreach (var classification_info in id_list)
			{
				switch (sample_type)
				{
					case SampleType.Calibration:
						foreach (var sample in classification_info.CalibrationSamples.Values)
						{
							// A class_name that is null or empty never matches, since samples
							// without a class name are skipped; the result is then zero.
							if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
							{
								if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
								{
									// The pattern is unanchored and needs only four digits in
									// total, with any characters between them. In strict mode the
									// empty check above runs first, so Trim is never reached with
									// a null batch number there.
									if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
									{
										if (!result.Contains (sample.Name))
										{
											result.Add (sample.Name);
										}
									}
								}
							}
						}
						break;
					case SampleType.Validation:
						foreach (var sample in classification_info.ValidationSamples.Values)
						{
							if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
							{
								if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
								{
									if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
									{
										if (!result.Contains (sample.Name))
										{
											result.Add (sample.Name);
										}
									}
								}
							}
						}
						break;
					case SampleType.Customer:
						foreach (var sample in classification_info.CustomerSamples.Values)
						{
							if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
							{
								if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
								{
									if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
									{
										if (!result.Contains (sample.Name))
										{
											result.Add (sample.Name);
										}
									}
								}
							}
						}
						break;
					case SampleType.All:
						foreach (var sample_dict in new SampleDictionary[]{ classification_info.CalibrationSamples, 
							                                                classification_info.ValidationSamples, 
							                                                classification_info.CustomerSamples})
						{
							foreach (var sample in sample_dict.Values)
							{
								if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
								{
									if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
									{
										if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
										{
											if (!result.Contains (sample.Name))
											{
												result.Add (sample.Name);
											}
										}
									}
								}
							}
						}
						break;
					default:
						throw new ArgumentException (string.Format (Unix.Catalog.GetString ("Unknown Sample Type: {0}"), sample_type.ToString ()));
				}
			}
			return result.Count;
		}


		/// <summary>
		/// Counts distinct combinations of sample name and batch number for the class, using the
		/// same strict filter as GetSubstanceCount. Spaces are removed from the batch number and an
		/// empty result becomes n/a. So name Lactose with batches 12 34 and 1234 yields one
		/// combination, Lactose1234, and a blank batch yields Lactosen/a.
		/// </summary>
		public int GetBatchCount (SampleType sample_type, string class_name, bool strict)
		{
			var result  = new List<string> ();
			var id_list = new List<ClassificationInfo> (this.Values);
			id_list.Add (this.AdditionalSamples);

			foreach (var classification_info in id_list)
			{
				switch (sample_type)
				{
					case SampleType.Calibration:
						foreach (var sample in classification_info.CalibrationSamples.Values)
						{
							if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
							{
								if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
								{
									if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
									{
										var batch_number = sample.BatchNumber.Replace (" ", string.Empty);
										if (string.IsNullOrEmpty (batch_number))
										{
											batch_number = "n/a";
										}

										// Name and batch are joined with no separator before the
										// duplicate test.
										if (!result.Contains (sample.Name + batch_number))
										{
											result.Add (sample.Name + batch_number);
										}
									}
								}
							}
						}
						break;
					case SampleType.Validation:
						foreach (var sample in classification_info.ValidationSamples.Values)
						{
							if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
							{
								if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
								{
									if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
									{
										var batch_number = sample.BatchNumber.Replace (" ", string.Empty);
										if (string.IsNullOrEmpty (batch_number))
										{
											batch_number = "n/a";
										}

										if (!result.Contains (sample.Name + batch_number))
										{
											result.Add (sample.Name + batch_number);
										}
									}
								}
							}
						}
						break;
					case SampleType.Customer:
						foreach (var sample in classification_info.CustomerSamples.Values)
						{
							if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
							{
								if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
								{
									if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
									{
										var batch_number = sample.BatchNumber.Replace (" ", string.Empty);
										if (string.IsNullOrEmpty (batch_number))
										{
											batch_number = "n/a";
										}
										if (!result.Contains (sample.Name + batch_number))
										{
											result.Add (sample.Name + batch_number);
										}
									}
								}
							}
						}
						break;
					case SampleType.All:
						foreach (var sample_dict in new SampleDictionary[]{ classification_info.CalibrationSamples, 
							                                                classification_info.ValidationSamples, 
							                                                classification_info.CustomerSamples})
						{
							foreach (var sample in sample_dict.Values)
							{
								if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
								{
									if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
									{
										if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
										{
											var batch_number = sample.BatchNumber.Replace (" ", string.Empty);
											if (string.IsNullOrEmpty (batch_number))
											{
												batch_number = "n/a";
											}
											if (!result.Contains (sample.Name + batch_number))
											{
												result.Add (sample.Name + batch_number);
											}
										}
									}
								}
							}
						}
						break;
					default:
						throw new ArgumentException (string.Format (Unix.Catalog.GetString ("Unknown Sample Type: {0}"), sample_type.ToString ()));
				}
			}
			return result.Count;
		}


		/// <summary>
		/// Sums SpectrumCount over every matching sample, using the same class and strict filters.
		/// Unlike the two counts above there is no de-duplication, so a sample listed in several
		/// sets or entries adds its spectra each time. Example: two matching samples with 3 and 5
		/// spectra give 8.
		/// </summary>
		public int GetSpectrumCount (SampleType sample_type, string class_name, bool strict)
		{
			var result  = 0;
			var id_list = new List<ClassificationInfo> (this.Values);
			id_list.Add (this.AdditionalSamples);

			foreach (var classification_info in id_list)
			{
				switch (sample_type)
				{
					case SampleType.Calibration:
						foreach (var sample in classification_info.CalibrationSamples.Values)
						{
							if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
							{
								if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
								{
									if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
									{
										result += sample.SpectrumCount;
									}
								}
							}
						}
						break;
					case SampleType.Validation:
						foreach (var sample in classification_info.ValidationSamples.Values)
						{
							if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
							{
								if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
								{
									if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
									{
										result += sample.SpectrumCount;
									}
								}
							}
						}
						break;
					case SampleType.Customer:
						foreach (var sample in classification_info.CustomerSamples.Values)
						{
							if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
							{
								if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
								{
									if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
									{
										result += sample.SpectrumCount;
									}
								}
							}
						}
						break;
					case SampleType.All:
						foreach (var sample_dict in new SampleDictionary[]{ classification_info.CalibrationSamples, 
							                                                classification_info.ValidationSamples, 
							                                                classification_info.CustomerSamples})
						{
							foreach (var sample in sample_dict.Values)
							{
								if (!string.IsNullOrEmpty (sample.ClassName) && sample.ClassName == class_name)
								{
									if (!strict || !string.IsNullOrEmpty (sample.BatchNumber))
									{
										if (!strict || Regex.IsMatch (sample.BatchNumber.Trim (), ".*[0-9].*[0-9].*[0-9].*[0-9].*"))
										{
											result += sample.SpectrumCount;
										}
									}
								}
							}
						}
						break;
					default:
						throw new ArgumentException (string.Format (Unix.Catalog.GetString ("Unknown Sample Type: {0}"), sample_type.ToString ()));
				}
			}
			return result;
		}


		/// <summary>
		/// Adds the FalsePositiveCount of the chosen sample set over every entry and
		/// AdditionalSamples. SampleType.All has no case here and throws ArgumentException, as in
		/// the three methods that follow.
		/// </summary>
		public int GetTotalFalsePositiveCount (SampleType sample_type)
		{
			var result  = 0;
			var id_list = new List<ClassificationInfo> (this.Values);
			id_list.Add (this.AdditionalSamples);

			foreach (var classification_info in id_list)
			{
				switch (sample_type)
				{
					case SampleType.Calibration:
						result += classification_info.CalibrationSamples.FalsePositiveCount;
						break;
					case SampleType.Validation:
						result += classification_info.ValidationSamples.FalsePositiveCount;
						break;
					case SampleType.Customer:
						result += classification_info.CustomerSamples.FalsePositiveCount;
						break;
					default:
						throw new ArgumentException (string.Format (Unix.Catalog.GetString ("Unknown Sample Type: {0}"), sample_type.ToString ()));
				}
			}
			return result;
		}


		/// <summary>
		/// Same walk as GetTotalFalsePositiveCount, summing TruePositiveCount.
		/// </summary>
		public int GetTotalTruePositiveCount (SampleType sample_type)
		{
			var result  = 0;
			var id_list = new List<ClassificationInfo> (this.Values);
			id_list.Add (this.AdditionalSamples);

			foreach (var classification_info in id_list)
			{
				switch (sample_type)
				{
					case SampleType.Calibration:
						result += classification_info.CalibrationSamples.TruePositiveCount;
						break;
					case SampleType.Validation:
						result += classification_info.ValidationSamples.TruePositiveCount;
						break;
					case SampleType.Customer:
						result += classification_info.CustomerSamples.TruePositiveCount;
						break;
					default:
						throw new ArgumentException (string.Format (Unix.Catalog.GetString ("Unknown Sample Type: {0}"), sample_type.ToString ()));
				}
			}
			return result;
		}


		/// <summary>
		/// Same walk, summing FalseNegativeCount of the chosen set.
		/// </summary>
		public int GetTotalFalseNegativeCount (SampleType sample_type)
		{
			var result  = 0;
			var id_list = new List<ClassificationInfo> (this.Values);
			id_list.Add (this.AdditionalSamples);

			foreach (var classification_info in id_list)
			{
				switch (sample_type)
				{
					case SampleType.Calibration:
						result += classification_info.CalibrationSamples.FalseNegativeCount;
						break;
					case SampleType.Validation:
						result += classification_info.ValidationSamples.FalseNegativeCount;
						break;
					case SampleType.Customer:
						result += classification_info.CustomerSamples.FalseNegativeCount;
						break;
					default:
						throw new ArgumentException (string.Format (Unix.Catalog.GetString ("Unknown Sample Type: {0}"), sample_type.ToString ()));
				}
			}
			return result;
		}


		/// <summary>
		/// Same walk, summing TrueNegativeCount of the chosen set.
		/// </summary>
		public int GetTotalTrueNegativeCount (SampleType sample_type)
		{
			var result  = 0;
			var id_list = new List<ClassificationInfo> (this.Values);
			id_list.Add (this.AdditionalSamples);

			foreach (var classification_info in id_list)
			{
				switch (sample_type)
				{
					case SampleType.Calibration:
						result += classification_info.CalibrationSamples.TrueNegativeCount;
						break;
					case SampleType.Validation:
						result += classification_info.ValidationSamples.TrueNegativeCount;
						break;
					case SampleType.Customer:
						result += classification_info.CustomerSamples.TrueNegativeCount;
						break;
					default:
						throw new ArgumentException (string.Format (Unix.Catalog.GetString ("Unknown Sample Type: {0}"), sample_type.ToString ()));
				}
			}
			return result;
		}


		public int GetTotalPermissibleMisIdentificationCount (SampleType sample_type)
		{
			var result  = 0;
			var id_list = new List<ClassificationInfo> (this.Values);
			id_list.Add (this.AdditionalSamples);
			return result;
		}


		/// <summary>
		/// Appends a semicolon-separated statistics table for one sample set to a CSV file in
		/// out_dir. The file is named from the first entry's ClassName plus a suffix per set:
		/// Calibration_TypeA, Validation_TypeB or Customer_TypeC. Only the dictionary entries are
		/// written; AdditionalSamples is left out. The file is opened in append mode, so each call
		/// adds a new header line and rows after anything already there.
		/// </summary>
		public void WriteStatistic (string out_dir, SampleType type)
		{
			var id_list   = new List<ClassificationInfo> (this.Values);
			var file_path = "";

			switch (type)
			{
				case SampleType.Calibration:
					// Example: a first entry with ClassName Sugar gives
					// Sugar_Statistics_Calibration_TypeA.csv inside out_dir.
					file_path = Path.Combine (out_dir, id_list[0].ClassName + "_Statistics_Calibration_TypeA.csv");

					using (TextWriter writer = new StreamWriter (file_path, true))
					{
						// German column headers. The row below writes name, ID, the four rates,
						// then TN, TP, FN, FP and TotalSpectrumCount, in the same order as these
						// headers.
						writer.WriteLine ("Substanzname;Substanz-ID;Spezifität;Spezifität (Rule of Three);Erkennungsrate;Erkennungsrate (Rule of Three);TN;TP;FN;FP;Substanz gesamt");
					}

					foreach (var id_info in id_list)
					{
						// A writer is opened and closed per row, each time in append mode. Rates
						// use ToString with the current culture, so a culture with a decimal comma
						// writes values such as 0,95, which does not clash with the semicolon
						// separator.
						using (TextWriter tw = new StreamWriter (file_path, true))
						{
							tw.WriteLine (id_info.Name + ";" +
							              id_info.MainId + ";" +
							              id_info.CalibrationSamples.WeightedTrueNegativeRateValue.ToString () + ";"+
										  id_info.CalibrationSamples.WeightedTrueNegativeRuleOfThreeRateValue.ToString () + ";" +
							              id_info.CalibrationSamples.WeightedTruePositiveRateValue.ToString () + ";"+
										  id_info.CalibrationSamples.WeightedTruePositiveRuleOfThreeRateValue.ToString () + ";" +
							              id_info.CalibrationSamples.TrueNegativeCount.ToString () + ";" +
							              id_info.CalibrationSamples.TruePositiveCount.ToString () + ";" +
							              id_info.CalibrationSamples.FalseNegativeCount.ToString () + ";" +
							              id_info.CalibrationSamples.FalsePositiveCount.ToString () + ";" +
							              id_info.CalibrationSamples.TotalSpectrumCount.ToString ()
							              );
						}
					}
					break;
				case SampleType.Validation:
					// Same layout as the calibration case, reading ValidationSamples into the
					// TypeB file.
					file_path = Path.Combine (out_dir, id_list[0].ClassName + "_Statistics_Validation_TypeB.csv");

					using (TextWriter writer = new StreamWriter (file_path, true))
					{
						writer.WriteLine ("Substanzname;Substanz-ID;Spezifität;Spezifität (Rule of Three);Erkennungsrate;Erkennungsrate (Rule of Three);TN;TP;FN;FP;Substanz gesamt");
					}

					foreach (var id_info in id_list)
					{
						using (TextWriter tw = new StreamWriter (file_path, true))
						{
							tw.WriteLine (id_info.Name + ";" +
							              id_info.MainId + ";" +
							              id_info.ValidationSamples.WeightedTrueNegativeRateValue.ToString () + ";"+
							              id_info.ValidationSamples.WeightedTrueNegativeRuleOfThreeRateValue.ToString () + ";" +
							              id_info.ValidationSamples.WeightedTruePositiveRateValue.ToString () + ";"+
							              id_info.ValidationSamples.WeightedTruePositiveRuleOfThreeRateValue.ToString () + ";" +
							              id_info.ValidationSamples.TrueNegativeCount.ToString () + ";" +
							              id_info.ValidationSamples.TruePositiveCount.ToString () + ";" +
							              id_info.ValidationSamples.FalseNegativeCount.ToString () + ";" +
							              id_info.ValidationSamples.FalsePositiveCount.ToString () + ";" +
							              id_info.ValidationSamples.TotalSpectrumCount.ToString ()
							              );
						}
					}
					break;
				case SampleType.Customer:
					// Same layout again, reading CustomerSamples into the TypeC file.
					file_path = Path.Combine (out_dir, id_list[0].ClassName + "_Statistics_Customer_TypeC.csv");

					using (TextWriter writer = new StreamWriter (file_path, true))
					{
						writer.WriteLine ("Substanzname;Substanz-ID;Spezifität;Spezifität (Rule of Three);Erkennungsrate;Erkennungsrate (Rule of Three);TN;TP;FN;FP;Substanz gesamt");
					}

					foreach (var id_info in id_list)
					{
						using (TextWriter tw = new StreamWriter (file_path, true))
						{
							tw.WriteLine (id_info.Name + ";" +
							              id_info.MainId + ";" +
							              id_info.CustomerSamples.WeightedTrueNegativeRateValue.ToString () + ";"+
							              id_info.CustomerSamples.WeightedTrueNegativeRuleOfThreeRateValue.ToString () + ";" +
							              id_info.CustomerSamples.WeightedTruePositiveRateValue.ToString () + ";"+
							              id_info.CustomerSamples.WeightedTruePositiveRuleOfThreeRateValue.ToString () + ";" +
							              id_info.CustomerSamples.TrueNegativeCount.ToString () + ";" +
							              id_info.CustomerSamples.TruePositiveCount.ToString () + ";" +
							              id_info.CustomerSamples.FalseNegativeCount.ToString () + ";" +
							              id_info.CustomerSamples.FalsePositiveCount.ToString () + ";" +
							              id_info.CustomerSamples.TotalSpectrumCount.ToString ()
							              );
						}
					}
					break;
				default:
					// SampleType.All and any other value are rejected with NotSupportedException,
					// not the ArgumentException that the counting methods throw.
					throw new NotSupportedException (string.Format (Unix.Catalog.GetString ("Argument {0} is not supported."), type));
			}
		}
	}
}
