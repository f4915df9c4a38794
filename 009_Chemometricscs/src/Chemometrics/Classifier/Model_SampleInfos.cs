/*
 * Defines the serializable sample record and the collection of samples, keyed by string, that goes
 * with a classifier evaluation. SampleInfo is either built directly or converted from the legacy
 * type, with its class id resolved through a substance structure. SampleInfos stores the counts of
 * true and false positives and negatives and of permissible misclassifications, derives
 * percentages and totals from them, and holds the SampleInfo entries in a private dictionary.
 * Entries come in through Add, which checks that the key begins with the sample's id, or in bulk
 * through the legacy conversion constructor. Both types keep unknown XML elements in
 * ExtensionData, so they survive a round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Legacy = Obrinex.Chemometrics.Classifier.Legacy;
using Obrinex.Unix;

namespace Obrinex.Chemometrics.Classifier
{
    /// <summary>
    /// The contract name, the namespace and each DataMember Name fix the XML element names. A C#
    /// property such as SupplierNameInfo can therefore be renamed without changing the stored
    /// format, as long as the Name stays the same.
    /// </summary>
    [DataContract(Name = "SampleInfo", Namespace = "http://www.obrinex.com/validation")]
    public class SampleInfo : IExtensibleDataObject
    {
        [DataMember(Order = 0, Name = "SampleId")]
        public string SampleId
        {
            get;
            set;
        }

        [DataMember(Order = 1, Name = "SupplierName")]
        public string SupplierNameInfo
        {
            get;
            set;
        }

        [DataMember(Order = 2, Name = "SampleName")]
        public string SampleNameInfo
        {
            get;
            set;
        }

        [DataMember(Order = 3, Name = "BatchNumber")]
        public string BatchNumber
        {
            get;
            set;
        }

        [DataMember(Order = 4, Name = "SubstanceClassName")]
        public string SubstanceClassNameInfo
        {
            get;
            set;
        }

        [DataMember(Order = 5, Name = "SubstanceClassId")]
        public string SubstanceClassId
        {
            get;
            set;
        }

        [DataMember(Order = 6, Name = "SerialNumber")]
        public string SerialNumber
        {
            get;
            set;
        }

        [DataMember(Order = 7, Name = "SpectrumCount")]
        public int SpectrumCount
        {
            get;
            set;
        }

        [DataMember(Order = 8, Name = "AnalysisCertificateNumber")]
        public string AnalysisCertificateNumber
        {
            get;
            set;
        }

        [DataMember(Order = 9, Name = "TestReportNumber")]
        public string TestReportNumber
        {
            get;
            set;
        }

        [DataMember(Order = 10, Name = "CertificateSampleId")]
        public string CertificateSampleId
        {
            get;
            set;
        }

        [DataMember(Order = 11, Name = "CertificateBatchDistance")]
        public double CertificateBatchDistance
        {
            get;
            set;
        }

        /// <summary>
        /// Maps a foreign batch or sample id to a distance. The private constructor creates this
        /// dictionary, so every instance built in code starts with an empty map.
        /// </summary>
        [DataMember(Order = 12, Name = "ForeignBatchSampleDistances")]
        public Dictionary<string, double> ForeignBatchSampleDistances
        {
            get;
            set;
        }

        /// <summary>
        /// No constructor here assigns this map, so it is null until it is set or read from a
        /// stream.
        /// </summary>
        [DataMember(Order = 13, Name = "ForeignIdentityDistances")]
        public Dictionary<string, double> ForeignIdentityDistances
        {
            get;
            set;
        }

        /// <summary>
        /// Every other constructor chains to this one through this(), which guarantees that
        /// ForeignBatchSampleDistances exists before the conversion constructor adds to it.
        /// </summary>
        private SampleInfo()
        {
            ForeignBatchSampleDistances = new Dictionary<string, double>();
        }

        /// <summary>
        /// Copies the legacy fields one to one and resolves the class id by passing the legacy
        /// class name to the substance structure. The legacy single NextForeignBatchId and distance
        /// pair becomes at most one dictionary entry, and is skipped when the id is null or empty.
        /// SerialNumber is not assigned here and stays null.
        /// </summary>
        internal SampleInfo(
                Legacy.SampleInfo si,
                CID.SubstanceStructure.Structure substance_structure)
            : this()
        {
            SampleId                 = si.Id;
            SupplierNameInfo         = si.SupplierName;
            SampleNameInfo           = si.Name;
            BatchNumber              = si.BatchNumber;
            SubstanceClassNameInfo   = si.ClassName;
            SubstanceClassId         = substance_structure.GetSubstanceClassIds(si.ClassName);
            SpectrumCount            = si.SpectrumCount;
            AnalysisCertificateNumber = si.SupplierCertificateNumber;
            TestReportNumber         = si.TestCertificateNumber;
            CertificateSampleId      = si.CertificateSampleId;
            CertificateBatchDistance = si.CertificateBatchDistance;
            if (!string.IsNullOrEmpty(si.NextForeignBatchId))
            {
                ForeignBatchSampleDistances.Add(si.NextForeignBatchId, si.NextForeignBatchDistance);
            }
        }

        /// <summary>
        /// Starts SpectrumCount at 0 and sets SerialNumber to an empty string, not null. Customer
        /// counting in SampleInfos treats these two values as different.
        /// </summary>
        public SampleInfo(
                string id,
                string supplier,
                string name,
                string batch_number,
                string analysis_certificate_number,
                string test_report_number,
                string substance_class_name,
                string substance_class_id)
            : this()
        {
            SampleId             = id;
            SupplierNameInfo     = supplier;
            SampleNameInfo       = name;
            BatchNumber          = batch_number;
            SpectrumCount        = 0;
            AnalysisCertificateNumber = analysis_certificate_number;
            TestReportNumber     = test_report_number;
            SubstanceClassNameInfo   = substance_class_name;
            SubstanceClassId         = substance_class_id;
            SerialNumber         = string.Empty;
        }

        /// <summary>
        /// Passes null for both certificate numbers, then replaces the empty SerialNumber set by
        /// the chained constructor with the given serial number.
        /// </summary>
        public SampleInfo(
                string id,
                string supplier,
                string name,
                string batch_number,
                string substance_class_name,
                string substance_class_id,
                string serial_number)
            : this(id, supplier, name, batch_number, null, null,
                    substance_class_name, substance_class_id)
        {
            SerialNumber = serial_number;
        }

        [NonSerialized]
        private static Random random = new Random();
        /// <summary>
        /// Builds test data: an 8-digit id that is reused as the batch number, a supplier and a
        /// substance picked at random from four entries each, fixed placeholder class strings and
        /// the fixed serial "X99999". Every generated sample therefore has the same serial number.
        /// </summary>
        public static SampleInfo CreateRandomSampleInfo()
        {
            string sample_id = random.Next(10000000, 99999999).ToString();
            string[] supplier_array = new string[] { "Caelo", "Fagron", "Th. Geyer", "Klenk" };
            string[] substance_array = new string[] { "AASubstance", "BBSubstance", "CCSubstance", "DDSubstance" };

            string supplier_name = supplier_array[random.Next(0, supplier_array.Length)];
            string substance_name = substance_array[random.Next(0, substance_array.Length)];

            return new SampleInfo(sample_id, supplier_name, substance_name, sample_id, "substance_class_name", "substance_class_id", "X99999");
        }
        [NonSerialized]
        private ExtensionDataObject extension_data;

        /// <summary>
        /// The serializer stores XML members that this contract does not know here and writes them
        /// back on serialization.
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
    }

    /// <summary>
    /// Holds the evaluation counters, the evaluation values and prefixes, and the keyed sample
    /// entries. It implements only the non-generic IEnumerable, so a foreach over it yields object
    /// items.
    /// </summary>
    [DataContract(Name = "SampleInfos", Namespace = "http://www.obrinex.com/validation")]
    public class SampleInfos : System.Collections.IEnumerable, IExtensibleDataObject
    {
        [DataMember(Order = 0)]
        public int FalsePositiveCount
        {
            get;
            set;
        }

        [DataMember(Order = 1)]
        public int TruePositiveCount
        {
            get;
            set;
        }

        [DataMember(Order = 2)]
        public int FalseNegativeCount
        {
            get;
            set;
        }

        [DataMember(Order = 3)]
        public int TrueNegativeCount
        {
            get;
            set;
        }

        [DataMember(Order = 4)]
        public int PermissibleMisclassificationCount
        {
            get;
            set;
        }

        [DataMember(Order = 5)]
        public int ForeignSpectrumCount
        {
            get;
            set;
        }

        [DataMember(Order = 6)]
        public int ForeignBatchCount
        {
            get;
            set;
        }

        [DataMember(Order = 7)]
        public int ForeignSubstanceCount
        {
            get;
            set;
        }

        [DataMember(Order = 8)]
        public int ForeignCustomerCount
        {
            get;
            set;
        }

        [DataMember(Order = 9)]
        public double PositiveEvaluationValue
        {
            get;
            set;
        }

        [DataMember(Order = 10)]
        public double NegativeEvaluationValue
        {
            get;
            set;
        }

        [DataMember(Order = 11)]
        public string PositiveEvaluationPrefix
        {
            get;
            set;
        }

        [DataMember(Order = 12)]
        public string NegativeEvaluationPrefix
        {
            get;
            set;
        }

        [DataMember(Order = 13)]
        public double WeightedTruePositiveRuleOfThreeRateValue
        {
            get;
            set;
        }

        [DataMember(Order = 14)]
        public double WeightedTruePositiveRateValue
        {
            get;
            set;
        }

        [DataMember(Order = 15)]
        public double WeightedTrueNegativeRuleOfThreeRateValue
        {
            get;
            set;
        }

        [DataMember(Order = 16)]
        public double WeightedTrueNegativeRateValue
        {
            get;
            set;
        }

        [DataMember(Order = 17)]
        public string WeightedTruePositiveRuleOfThreeRatePrefix
        {
            get;
            set;
        }

        [DataMember(Order = 18)]
        public string WeightedTrueNegativeRuleOfThreeRatePrefix
        {
            get;
            set;
        }

        /// <summary>
        /// The default constructor starts this as an empty set. The legacy constructor replaces it
        /// with a copy of the legacy set, so later changes to either set do not affect the other.
        /// </summary>
        [DataMember(Order = 19)]
        public HashSet<string> PermissibleMisclassificationSubstanceIds
        {
            get;
            set;
        }

        /// <summary>
        /// This private field is a DataMember, so the serializer writes the entries under the
        /// element name "SampleInfos". Outside code reaches them only through Add, the indexer,
        /// Keys, Values and ContainsKey.
        /// </summary>
        [DataMember(Order = 20, Name = "SampleInfos")]
        private Dictionary<string, SampleInfo> entries = new Dictionary<string, SampleInfo>();

        private string __obsolete1 { get; set; }
        private string __obsolete2 { get; set; }

        /// <summary>
        /// The six evaluation and rate values start as NaN, so a value that was never set can be
        /// told apart from a real 0. DataContractSerializer does not run constructors, so these
        /// defaults and the three foreign sets apply only to objects created in code.
        /// </summary>
        public SampleInfos()
        {
            ForeignBatches           = new HashSet<string>();
            ForeignSubstances        = new HashSet<string>();
            ForeignCustomers         = new HashSet<string>();
            PositiveEvaluationValue  = double.NaN;
            NegativeEvaluationValue  = double.NaN;
            WeightedTrueNegativeRuleOfThreeRateValue = double.NaN;
            WeightedTruePositiveRuleOfThreeRateValue = double.NaN;
            WeightedTrueNegativeRateValue = double.NaN;
            WeightedTruePositiveRateValue = double.NaN;
            PermissibleMisclassificationSubstanceIds = new HashSet<string>();
        }

        /// <summary>
        /// Copies every counter, value and prefix from the legacy dictionary and converts each
        /// legacy entry under its original key. The entries are added straight to the dictionary,
        /// so Add's key-to-id check is not applied, and a duplicate key in the source throws.
        /// </summary>
        internal SampleInfos(
                Legacy.SampleDictionary sd,
                CID.SubstanceStructure.Structure substance_structure)
            : this()
        {
            FalsePositiveCount        = sd.FalsePositiveCount;
            TruePositiveCount         = sd.TruePositiveCount;
            FalseNegativeCount        = sd.FalseNegativeCount;
            TrueNegativeCount         = sd.TrueNegativeCount;
            PermissibleMisclassificationCount = sd.PermissibleMisIdentificationCount;
            ForeignSpectrumCount      = sd.ForeignSpectrumCount;
            ForeignBatchCount         = sd.ForeignBatchCount;
            ForeignSubstanceCount     = sd.ForeignSubstanceCount;
            ForeignCustomerCount      = sd.ForeignCustomerCount;
            PositiveEvaluationValue   = sd.PositiveEvaluationValue;
            NegativeEvaluationValue   = sd.NegativeEvaluationValue;
            PositiveEvaluationPrefix  = sd.PositiveEvaluationPrefix;
            NegativeEvaluationPrefix  = sd.NegativeEvaluationPrefix;
            WeightedTruePositiveRuleOfThreeRateValue = sd.WeightedTruePositiveRuleOfThreeRateValue;
            WeightedTruePositiveRateValue            = sd.WeightedTruePositiveRateValue;
            WeightedTrueNegativeRuleOfThreeRateValue = sd.WeightedTrueNegativeRuleOfThreeRateValue;
            WeightedTrueNegativeRateValue            = sd.WeightedTrueNegativeRateValue;
            WeightedTruePositiveRuleOfThreeRatePrefix = sd.WeightedTruePositiveRuleOfThreeRatePrefix;
            WeightedTrueNegativeRuleOfThreeRatePrefix = sd.WeightedTrueNegativeRuleOfThreeRatePrefix;
            PermissibleMisclassificationSubstanceIds  = new HashSet<string>(sd.PermissibleMisIdentificationSubstances);

            entries = new Dictionary<string, SampleInfo>();
            foreach (KeyValuePair<string, Legacy.SampleInfo> kvp in sd)
            {
                entries.Add(kvp.Key, new SampleInfo(kvp.Value, substance_structure));
            }
        }

        [NonSerialized]
        private ExtensionDataObject extension_data;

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
        /// Computes TP / (TP + FN) * 100. For example, 45 true positives and 5 false negatives give
        /// 45 / 50 * 100 = 90. When both counts are zero, the result is 0 rather than NaN.
        /// </summary>
        public double TruePositiveInPercent
        {
            get
            {
                if (TruePositiveCount + FalseNegativeCount == 0)
                {
                    return 0;
                }
                return TruePositiveCount * 1.0 / (TruePositiveCount + FalseNegativeCount) * 100;
            }
        }

        /// <summary>
        /// Uses the same denominator as TruePositiveInPercent. With 45 true positives and 5 false
        /// negatives the result is 10, so the two values always add up to 100 unless both counts
        /// are zero.
        /// </summary>
        public double FalseNegativeInPercent
        {
            get
            {
                if (TruePositiveCount + FalseNegativeCount == 0)
                {
                    return 0;
                }
                return FalseNegativeCount * 1.0 / (TruePositiveCount + FalseNegativeCount) * 100;
            }
        }

        /// <summary>
        /// The denominator is TN + FP + PermissibleMisclassificationCount. For example, TN 18, FP 1
        /// and permissible 1 give 18 / 20 * 100 = 90. The result is 0 when all three counts are
        /// zero.
        /// </summary>
        public double TrueNegativeInPercent
        {
            get
            {
                int number_of_HCC_evaluations = TrueNegativeCount + FalsePositiveCount + PermissibleMisclassificationCount;
                if (number_of_HCC_evaluations == 0)
                {
                    return 0;
                }
                return TrueNegativeCount * 1.0 / number_of_HCC_evaluations * 100;
            }
        }

        /// <summary>
        /// Shares the denominator of TrueNegativeInPercent. With the same counts (18, 1, 1) the
        /// result is 5.
        /// </summary>
        public double FalsePositiveInPercent
        {
            get
            {
                int number_of_HCC_evaluations = TrueNegativeCount + FalsePositiveCount + PermissibleMisclassificationCount;
                if (number_of_HCC_evaluations == 0)
                {
                    return 0;
                }
                return FalsePositiveCount * 1.0 / number_of_HCC_evaluations * 100;
            }
        }

        /// <summary>
        /// Its share of the same denominator, so the three negative-side percentages add up to 100
        /// whenever any of the three counts is nonzero.
        /// </summary>
        public double PermissibleMisclassificationInPercent
        {
            get
            {
                int number_of_HCC_evaluations = TrueNegativeCount + FalsePositiveCount + PermissibleMisclassificationCount;
                if (number_of_HCC_evaluations == 0)
                {
                    return 0;
                }
                return PermissibleMisclassificationCount * 1.0 / number_of_HCC_evaluations * 100;
            }
        }

        #region Foreign instance Stats
        /// <summary>
        /// These three sets carry no DataMember, so they are not written to the stream. The setters
        /// are private, so callers change the contents of the returned set but cannot replace the
        /// set.
        /// </summary>
        public HashSet<string> ForeignBatches
        {
            get;
            private set;
        }

        public HashSet<string> ForeignSubstances
        {
            get;
            private set;
        }

        public HashSet<string> ForeignCustomers
        {
            get;
            private set;
        }
        #endregion

        /// <summary>
        /// Takes the text before the first "::" in the key as the expected sample id. For example,
        /// the key "12345678::2" expects "12345678", and a key without "::" must equal the id
        /// exactly. A sample with a null or empty SampleId skips the check. A mismatch throws
        /// ArgumentException, with its message passed through Catalog.GetString, and a duplicate
        /// key throws from Dictionary.Add.
        /// </summary>
        public void Add(string key, SampleInfo sample)
        {
            string key_sample_id = key.Split(new string[] { "::" }, StringSplitOptions.None)[0];
            if (!string.IsNullOrEmpty(sample.SampleId) && sample.SampleId != key_sample_id)
            {
                throw new ArgumentException(Catalog.GetString("Cannot add SampleInfo: Dictionary Key and SampleInfo Sample ID must be consistent."));
            }
            entries.Add(key, sample);
        }

        /// <summary>
        /// Adds up the five counters and ignores the entries. It can therefore differ from Count,
        /// and from any total derived from the entries.
        /// </summary>
        public int TotalEvaluationCount
        {
            get
            {
                return FalsePositiveCount + TruePositiveCount + FalseNegativeCount + TrueNegativeCount + PermissibleMisclassificationCount;
            }
        }

        /// <summary>
        /// Adds up SpectrumCount over all entries and gives 0 when the collection is empty.
        /// </summary>
        public int TotalSpectrumCount
        {
            get
            {
                return Values.Sum(s => s.SpectrumCount);
            }
        }

        /// <summary>
        /// Counts the distinct SerialNumber values over all entries. Null and the empty string are
        /// each counted as one value, so samples converted from legacy data (null) and samples
        /// built without a serial number (empty) add up to two.
        /// </summary>
        public int TotalCustomerCount
        {
            get
            {
                return Values.Select(s => s.SerialNumber)
                             .Distinct()
                             .Count();
            }
        }

        /// <summary>
        /// Counts distinct BatchNumber values. Two entries that share a batch number under
        /// different keys count once.
        /// </summary>
        public int TotalCustomerSampleCount
        {
            get
            {
                return Values.Select(s => s.BatchNumber)
                             .Distinct()
                             .Count();
            }
        }

        /// <summary>
        /// Returns the live value collection of the dictionary, so adding entries while it is being
        /// enumerated throws.
        /// </summary>
        public IEnumerable<SampleInfo> Values
        {
            get
            {
                return entries.Values;
            }
        }

        public IEnumerable<string> Keys
        {
            get
            {
                return entries.Keys;
            }
        }

        public int Count
        {
            get
            {
                return entries.Count;
            }
        }

        public bool ContainsKey(string key)
        {
            return entries.ContainsKey(key);
        }

        /// <summary>
        /// The indexer is read-only and throws KeyNotFoundException for a missing key. Use
        /// ContainsKey first, or add entries through Add.
        /// </summary>
        public SampleInfo this[string key]
        {
            get
            {
                return entries[key];
            }
        }

        /// <summary>
        /// Returns the dictionary's enumerator, so each item is a boxed KeyValuePair&lt;string,
        /// SampleInfo&gt;, not a bare SampleInfo.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return entries.GetEnumerator();
        }
    }
}
