/*
 * Holds the descriptive record of one sample: its id, supplier, name, batch, class, certificate
 * numbers, spectrum count and the distances to a certificate batch and to the nearest foreign
 * batch. Objects are built through the public constructors or through the random factory, and the
 * data is serialized as a whole by the runtime's field-based serialization. The DataContract-based
 * SampleInfo in the Classifier namespace reads these objects property by property when it converts
 * them.
 */
using System;
using System.Runtime.Serialization;

namespace Obrinex.Chemometrics.Classifier.Legacy
{
    [Serializable]
    [Obsolete("Has been replaced by DataContract based implementation.")]
    public class SampleInfo
    {
        public string Id
        {
            get;
            set;
        }

        public string SupplierName
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string BatchNumber
        {
            get;
            set;
        }

        public string ClassName
        {
            get;
            set;
        }

        public int SpectrumCount
        {
            get;
            set;
        }

        public string SupplierCertificateNumber
        {
            get;
            set;
        }

        public string TestCertificateNumber
        {
            get;
            set;
        }

        public string CertificateSampleId
        {
            get;
            set;
        }

        public double CertificateBatchDistance
        {
            get;
            set;
        }

        public string NextForeignBatchId
        {
            get;
            set;
        }

        public double NextForeignBatchDistance
        {
            get;
            set;
        }

        private SampleInfo()
        {
        }

        /// <summary>
        /// Sets SpectrumCount to 0 and leaves CertificateSampleId, both distance values and
        /// NextForeignBatchId at their defaults (null or 0.0), so callers must set those
        /// afterwards.
        /// </summary>
        public SampleInfo(
                string id,
                string supplier,
                string name,
                string batch_number,
                string supplier_certificate_number,
                string test_certificate_number,
                string class_name)
        {
            Id = id;
            SupplierName = supplier;
            Name = name;
            BatchNumber = batch_number;
            SpectrumCount = 0;
            SupplierCertificateNumber = supplier_certificate_number;
            TestCertificateNumber = test_certificate_number;
            ClassName = class_name;
        }

        /// <summary>
        /// The first argument becomes Id, and both certificate numbers are passed on as null.
        /// </summary>
        public SampleInfo(
                string serial,
                string supplier,
                string name,
                string batch_number,
                string class_name)
            : this(serial, supplier, name, batch_number, null, null, class_name)
        {
        }

        private static Random random = new Random();

        /// <summary>
        /// Draws an 8-digit id in the range 10000000 to 99999998 and uses it both as Id and as
        /// BatchNumber. Supplier and substance are picked uniformly from four entries each, and the
        /// class name is a fixed literal. For example, an id of 12345678 gives a sample whose
        /// BatchNumber is also "12345678".
        /// </summary>
        public static SampleInfo CreateRandomSampleInfo()
        {
            string sampleId = random.Next(10000000, 99999999).ToString();
            string[] supplier_array = new string[] { "Caelo", "Fagron", "Th. Geyer", "Klenk" };
            string[] substance_array = new string[] { "AASubstance", "BBSubstance", "CCSubstance", "DDSubstance" };

            string supplier_name = supplier_array[random.Next(0, supplier_array.Length)];
            string substance_name = substance_array[random.Next(0, substance_array.Length)];

            return new SampleInfo(sampleId, supplier_name, substance_name, sampleId, "class_name");
        }
    }
}
