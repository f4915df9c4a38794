/*
 * Describes the validation setup for one model class as a data contract: its id, a display name
 * and a set of ValidationSubstance entries, written to and read from XML with
 * DataContractSerializer. The three directory properties are not data members, so they are never
 * stored in the XML and must be set again after reading. Read rejects a document that yields no
 * object or no substance set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;

namespace Obrinex.Chemometrics.CID.Validation
{
    [DataContract(
    Name = "ValidationDefinition",
    Namespace = "http://www.obrinex.com/cid/validation")]

    public class ValidationDefinition : IExtensibleDataObject
    {
        [NonSerialized]
        private ExtensionDataObject _ExtensionData;

        public virtual ExtensionDataObject ExtensionData
        {
            get
            {
                return _ExtensionData;
            }
            set
            {
                _ExtensionData = value;
            }
        }

        /// <summary>
        /// Private setters leave these values to the constructor and the serializer.
        /// </summary>
        [DataMember(Order = 0)]
        public String ModelClassId { get; private set; }

        [DataMember(Order = 1)]
        public String ModelClassNameInfo { get; private set; }

        [DataMember(Order = 2)]
        public HashSet<ValidationSubstance> ValidationSubstances { get; private set; }

        public String ValidationABDirectory { get; set; }

        public String ValidationBDirectory { get; set; }

        public String ValidationCDirectory { get; set; }

        /// <summary>
        /// This is a deferred query: each enumeration walks the current set and returns each class
        /// id once.
        /// </summary>
        public IEnumerable<String> SubstanceClassIds => ValidationSubstances.Select(s => s.SubstanceClassId).Distinct();

        /// <summary>
        /// The public constructor chains to this one; the serializer does not run it, which is why
        /// Read checks the set for null.
        /// </summary>
        private ValidationDefinition()
        {
            ValidationSubstances = new HashSet<ValidationSubstance>();
        }

        public ValidationDefinition(String model_class_id, String model_class_name) : this()
        {
            ModelClassId = model_class_id;
            ModelClassNameInfo = model_class_name;
        }

        /// <summary>
        /// Output is tab-indented, with each attribute on its own line and "\n" line ends;
        /// XmlWriter.Create overwrites an existing file.
        /// </summary>
        public static void Write(ValidationDefinition definition, String file_path)
        {
            // Serializers
            var serializer = new DataContractSerializer(typeof(ValidationDefinition));

            // Serializer settings
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t",
                NewLineOnAttributes = true,
                NewLineChars = "\n"
            };

            // Write
            using (var writer = XmlWriter.Create(file_path, settings))
            {
                serializer.WriteObject(writer, definition);
            }
        }

        public static ValidationDefinition Read(System.IO.Stream stream)
        {
            using var reader = XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas());
            
            var serializer = new DataContractSerializer(typeof(ValidationDefinition));
            // The true argument makes the serializer check that the root element name matches the
            // contract before reading.
            var validation_definition = (ValidationDefinition)serializer.ReadObject(reader, true);
            if (validation_definition == null || validation_definition.ValidationSubstances == null)
            {
                throw new SerializationException(Unix.Catalog.GetString("Cannot deserialize Validation Definition."));
            }

            return validation_definition;
        }

        public static ValidationDefinition Read(String file_path)
        {
            using System.IO.Stream stream = new System.IO.FileStream(file_path, System.IO.FileMode.Open, System.IO.FileAccess.Read);

            return Read(stream);
        }

        /// <summary>
        /// Runs the synchronous file read on the thread pool; any error surfaces when the task is
        /// awaited.
        /// </summary>
        public static Task<ValidationDefinition> ReadAsync(String file_path) => Task.Run(() => Read(file_path));
    }
}
