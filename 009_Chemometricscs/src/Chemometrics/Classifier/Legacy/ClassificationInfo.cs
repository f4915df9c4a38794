/*
 * Legacy record describing one classification for reports: ids and names, a report number and
 * timestamp, the calibration, validation and customer sample sets, alternative names, and creator
 * and module text. It is stored with XmlSerializer through the static Write and Read methods, and
 * it offers an evaluation count summed over the three sample sets.
 */
using Obrinex.Unix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Obrinex.Chemometrics.Classifier.Legacy
{
    [Serializable]
    [Obsolete("Has been replaced by DataContract based implementation.")]
    public class ClassificationInfo
    {
        /// <summary>
        /// One generator is shared by all instances and is used only by Randomize.
        /// </summary>
        private static Random random = new Random();

        public string MainId { get; set; }

        public string Name { get; set; }

        public string ClassName { get; set; }

        public string ClassId { get; set; }

        public DateTime ReportTimestamp { get; set; }

        public string ReportNumber { get; set; }

        public SampleDictionary CalibrationSamples { get; set; }

        public SampleDictionary ValidationSamples { get; set; }

        public SampleDictionary CustomerSamples { get; set; }

        public List<string> AlternativeNames { get; set; }

        public string Creator { get; set; }

        public string IdentModuleVersion { get; set; }

        /// <summary>
        /// Parameterless constructor with an empty body; the public constructor is the one that
        /// fills every property.
        /// </summary>
        private ClassificationInfo()
        {
        }

        public ClassificationInfo(string classification_id, string classification_name, string class_name, string class_id)
        {
            MainId = classification_id;
            Name = classification_name;
            ClassName = class_name;
            ClassId = class_id;
            // Local time at construction.
            ReportTimestamp = DateTime.Now;
            // The report number is the classification id, a hyphen, and the construction date
            // formatted as yyyy-MM-dd.
            ReportNumber = classification_id + "-" + ReportTimestamp.ToString("yyyy-MM-dd");
            CalibrationSamples = new SampleDictionary();
            ValidationSamples = new SampleDictionary();
            CustomerSamples = new SampleDictionary();
            AlternativeNames = new List<String>();
            // These start as empty strings rather than null.
            Creator = String.Empty;
            IdentModuleVersion = String.Empty;
        }

        public void Randomize()
        {
            // Replaces only Name, appending a random non-negative integer; nothing else changes.
            Name = "Random Name " + random.Next();
        }

        public static void Write(ClassificationInfo substance_info, string file_path)
        {
            // FileMode.Create overwrites an existing file.
            using (FileStream fs = new FileStream(file_path, FileMode.Create))
            {
                XmlSerializer xs = new XmlSerializer(typeof(ClassificationInfo));
                xs.Serialize(fs, substance_info);
            }
        }

        public static ClassificationInfo Read(TextReader reader)
        {
            XmlSerializer xs = new XmlSerializer(typeof(ClassificationInfo));

            // A null result from deserializing is turned into an exception; malformed XML already
            // throws inside Deserialize.
            return (ClassificationInfo)xs.Deserialize(reader) ?? throw new Exception(Catalog.GetString("Cannot deserialize classification information."));
        }

        public static ClassificationInfo Read(string file_path)
        {
            using TextReader reader = new StreamReader(file_path);
            return Read(reader);
        }

        // total evaluation count of all data partitions
        public int TotalEvaluationCount => CalibrationSamples.TotalEvaluationCount + ValidationSamples.TotalEvaluationCount + CustomerSamples.TotalEvaluationCount;
    }
}
