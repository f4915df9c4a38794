/*
 * Pairs a sample holder type with its sample position detection data, and reads or writes a list
 * of these pairs as an XML file. The XML root is the whole list, so Serialize and DeSerialize must
 * be used as a pair on the same file format.
 */
using System.Xml.Serialization;
using Obrinex.SGS.SgsNt.Protocol;

namespace Obrinex.SGS.Benchtop.FinderSetup
{
    [Serializable]
    public class SampleHolder
    {
        public SampleHolderType SampleHolderType
        {
            get; set;
        }

        public BaseProtocol.SamplePositionDetectionData SamplePositionDetection
        {
            get; set;
        }

        public SampleHolder()
        {
        }

        /// <summary>
        /// FileMode.Create replaces any existing file with the serialized list.
        /// </summary>
        public static void Serialize(List<SampleHolder> sample_holders, string file_name)
        {
            using (Stream s = new FileStream(file_name, FileMode.Create))
            {
                var context = new XmlSerializer(typeof(List<SampleHolder>));
                context.Serialize(s, sample_holders);
            }
        }

        /// <summary>
        /// Opens an existing file read-only. A missing file makes FileStream throw, and a null
        /// deserialization result is turned into an exception.
        /// </summary>
        public static List<SampleHolder> DeSerialize(string file_name)
        {
            List<SampleHolder>? deserialized_sample = null;

            using (Stream s = new FileStream(file_name, FileMode.Open, FileAccess.Read))
            {
                var context = new XmlSerializer(typeof(List<SampleHolder>));
                deserialized_sample = (List<SampleHolder>)context.Deserialize(s)!;
            }

            if (deserialized_sample == null)
                throw new Exception("Error while deserialization.");
            return deserialized_sample;
        }
    }
}
