/*
 * Serializes and deserializes objects with DataContractSerializer as indented UTF-8 XML, either to
 * a file path or to an open stream. The path overloads open the file and delegate to the stream
 * overloads.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;

namespace Obrinex.Common.IO
{
    public static class DataSerializer
    {
        public static void Write<T> (T data, string file_path)
        {
            // FileMode.Create truncates an existing file before writing.
            using (FileStream fs = new FileStream (file_path, FileMode.Create, FileAccess.Write))
            {
                Write (data, fs);
            }
        }


        public static void Write<T> (T data, Stream stream)
        {
            DataContractSerializer serializer = new DataContractSerializer (typeof (T));
            XmlWriterSettings settings = new XmlWriterSettings ();

            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;
            settings.IndentChars = "    ";
            settings.NewLineChars = "\n";

            // Disposing the XmlWriter flushes the XML but, with default settings, leaves the
            // caller's stream open.
            using (XmlWriter writer = XmlWriter.Create (stream, settings))
            {
                // The root is written in three steps so the two prefix declarations land on the
                // root element. Nested elements can then use "p" and "q" instead of repeating
                // namespace declarations.
                serializer.WriteStartObject (writer, data);
                writer.WriteAttributeString ("xmlns", "p", null, "http://schemas.microsoft.com/2003/10/Serialization/Arrays");
                writer.WriteAttributeString ("xmlns", "q", null, "http://www.w3.org/2001/XMLSchema");
                serializer.WriteObjectContent (writer, data);
                serializer.WriteEndObject (writer);
            }
        }


        public static T Read<T> (string file_path)
        {
            using (FileStream fs = new FileStream (file_path, FileMode.Open, FileAccess.Read))
            {
                return Read<T> (fs);
            }
        }


        public static T Read<T> (Stream stream)
        {
            DataContractSerializer serializer = new DataContractSerializer (typeof (T));

            using (XmlReader reader = XmlReader.Create (stream))
            {
                // With verifyObjectName true, a root element whose name or namespace doesn't match
                // T's data contract throws instead of being read.
                T result = (T)serializer.ReadObject (reader, true);
                return result;
            }
        }
    }
}
