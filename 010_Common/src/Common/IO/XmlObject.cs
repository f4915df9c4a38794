/*
 * Reads and writes objects as XML by reflection, limited to properties, public or not, that carry
 * XmlSerializationAttribute. Write builds a root element named after the class with a Culture
 * attribute and adds one element per property in name order. It recurses into values that have no
 * text form of their own. Deserialize checks the root name and turns the element tree into nested
 * dictionaries of text or child dictionaries. It then settles the culture, creates the instance
 * and fills its properties from those dictionaries. Both public calls start with Init, which
 * resets Document, Culture and DeserializationObject, so an instance holds state only for the call
 * in progress.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Reflection;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace Obrinex.Common.IO
{
public class XmlObject
{
    private void Init()
    {
        // Every call starts in en-US. Write stores this culture in the root element and uses it
        // for all value conversions.
        Culture                = new CultureInfo("en-US");
        Document               = null;
        DeserializationObject  = new Dictionary<string, object>();
    }

    private bool IsIEnumerable(PropertyInfo property_info)
    {
#pragma warning disable CS0252 // Possibly unintended reference comparison.
        if (typeof(IEnumerable).IsAssignableFrom(property_info.PropertyType) && property_info.PropertyType != typeof(string))
            return true;
#pragma warning restore CS0252 // Possibly unintended reference comparison.

        return false;
    }

    private bool XmlNodeHasTrueChildren(XmlNode node)
    {
        if (!node.HasChildNodes)
            return false;

        // A single text or CDATA child counts as a plain value, as in <A>1</A>. Any element child,
        // or two or more children of any kind, counts as nested.
        if (node.ChildNodes.Count == 1 && node.ChildNodes[0].NodeType != XmlNodeType.Element)
            return false;

        return true;
    }

    public bool IsFlagEnum(Type type)
    {
        if (!type.IsEnum)
            return false;

        // Only enums marked with [Flags] take the split-and-sum path in SetPropertyValue.
        return type.GetCustomAttribute(typeof(FlagsAttribute)) != null;
    }

    private object CreateInstance(Type type)
    {
        // The true argument allows a non-public parameterless constructor. A type with no
        // parameterless constructor at all makes Activator throw.
        return Activator.CreateInstance(type, true);
    }

    private void SetFilePath(string file_path)
    {
        // Reading and writing both use the .xml extension. "settings.cfg" becomes "settings.xml",
        // and a name without an extension gets one.
        FilePath = Path.ChangeExtension(file_path, "xml");
    }

    private XmlDocument Document { get; set; }
    private string      FilePath { get; set; }
    private CultureInfo Culture  { get; set; }

    public object Deserialize(string file_name, Type type, Stream xml_stream = null)
    {
        Init();
        // The file path is set even when a stream is given, but only the file variant of
        // ReadDocument uses it.
        SetFilePath(file_name);

        if (xml_stream != null)
            ReadDocument(xml_stream);
        else
            ReadDocument();

        // The order matters. The dictionary must be built before SetSerializationCulture can read
        // and remove the culture entry, and Culture must be settled before DeserializeProperties
        // converts any text.
        CheckRootElement(type);
        CreateDeserializationObject(Document.DocumentElement, DeserializationObject);
        SetSerializationCulture();

        object return_value = CreateInstance(type);
        DeserializeProperties(return_value, DeserializationObject);

        return return_value;
    }

    void ReadDocument()
    {
        Document = new XmlDocument();
        using (StreamReader sr = new StreamReader(FilePath, Encoding.UTF8))
            Document.Load(sr);
    }

    void ReadDocument(Stream xml_stream)
    {
        if (xml_stream == null)
            throw new ArgumentNullException("xml_stream");

        // Rewinds a seekable stream, so a stream that was already read or written is parsed from
        // its start.
        if (xml_stream.CanSeek)
            xml_stream.Position = 0;

        Document = new XmlDocument();
        Document.Load(xml_stream);
    }

    private void CheckRootElement(Type type)
    {
        if (!type.IsClass)
            throw new Exception("Deserializing object has to be a class.");

        string root_name = Document.DocumentElement.Name;

        // Only the short type name is compared, so the namespace never matters. Otherwise the
        // class's own alternative names are tried.
        if (type.Name == root_name)
            return;

        XmlSerializationAttribute attribute = (XmlSerializationAttribute)type.GetCustomAttribute(typeof(XmlSerializationAttribute));
        if (attribute?.HasAlternativeNames == true)
        {
            foreach (string name in attribute.AlternativeNames)
            {
                if (name == root_name)
                    return;
            }
        }

        throw new Exception(string.Format("Cannot deserialize object with root element named '{0}'.", root_name));
    }

    private void CreateDeserializationObject(XmlNode node, Dictionary<string, object> deserialization_object)
    {
        // Builds {A: "1", B: {C: "x"}} from <Root><A>1</A><B><C>x</C></B></Root>. Attributes are
        // ignored, and an empty element gives an empty string.
        foreach (XmlNode child in node.ChildNodes)
        {
            bool break_destructive = false;

            // Add throws when an earlier sibling had the same element name, and that case goes to
            // the catch.
            try
            {
                // innerXml has no true child (f.e. child nodes or Cdata), really inner value (f.e. <foo>inner value</foo>)
                deserialization_object.Add(child.Name, null);
                if (!XmlNodeHasTrueChildren(child))
                {
                    deserialization_object[child.Name] = child.InnerText;
                    continue;
                }
            }
            catch (Exception)
            {
                /*
                 * tags with multible children:
                 * - remove the add from foo 
                 * - and break up the try statement to prevent the dictionary adding null of foo childrens
                 */

                deserialization_object.Remove(child.Name);
                // A repeated element name also removes the first entry. Through the break below,
                // it stops reading any later siblings at this level.
                break_destructive = true;
            }

            if (break_destructive)
                break;

            // An element with real children gets its own dictionary. The recursive call fills it
            // before it replaces the null placeholder.
            var children = new Dictionary<string, object>();
            CreateDeserializationObject(child, children);
            deserialization_object[child.Name] = children;
        }
    }

    private void DeserializeProperties(object instance, Dictionary<string, object> properties)
    {
        // Uses the same binding flags as Write, so private instance properties with the attribute
        // are filled too. Static properties are not.
        foreach (PropertyInfo property in instance.GetType().GetProperties(BindingFlages))
        {
            XmlSerializationAttribute attribute = (XmlSerializationAttribute)property.GetCustomAttribute(typeof(XmlSerializationAttribute));

            if (attribute == null)
                continue;

            // The property's own name takes precedence. Alternative names are tried in their
            // declared order only when that name is absent.
            string property_name = properties.ContainsKey(property.Name) ? property.Name : string.Empty;

            if (string.IsNullOrEmpty(property_name) && attribute.HasAlternativeNames)
            {
                foreach (string name in attribute.AlternativeNames)
                {
                    if (properties.ContainsKey(name))
                    {
                        property_name = name; break;
                    }
                }
            }

            // Properties with no matching element keep the value their constructor gave them.
            if (string.IsNullOrEmpty(property_name))
                continue;

            var value = properties[property_name];

            // Text values are converted by SetPropertyValue, including the "null" that Write
            // stores for null objects.
            if (value is string)
            {
                SetPropertyValue(instance, property, value as string);
            }
            else
            {
                // A dictionary means nested elements. A fresh instance of the declared property
                // type is filled recursively and then assigned, replacing any existing object.
                var cache = CreateInstance(property.PropertyType);
                var dict  = value as Dictionary<string, object>;
                DeserializeProperties(cache, dict);
                property.SetValue(instance, cache);
            }
        }
    }

    private void SetPropertyValue(object instance, PropertyInfo property_info, string value)
    {
        // Empty text, e.g. from <A/>, leaves the property unchanged instead of setting an empty or
        // default value.
        if (string.IsNullOrEmpty(value))
            return;

        // Write stores null values as the text "null", which is turned back into null here.
        if (value == XmlObject.NULL)
        {
            property_info.SetValue(instance, null);
            return;
        }

        if (IsFlagEnum(property_info.PropertyType))
        {
            DeserializeFlagEnum(instance, property_info, value);
            return;
        }

        try
        {
            // Converts through the property type's TypeConverter with Culture, so decimal
            // separators and date formats follow that culture's rules.
            var new_value = TypeDescriptor.GetConverter(property_info.PropertyType).ConvertFromString(null, Culture, value);
            property_info.SetValue(instance, new_value);
        }
        catch (Exception)
        {
            // A conversion failure is not rethrown. The property name is written to the console
            // and the property keeps its old value.
            Console.WriteLine(property_info.Name);
        }
    }

    private void DeserializeFlagEnum(object instance, PropertyInfo property_info, string value)
    {
        System.ComponentModel.TypeConverter type_converter = TypeDescriptor.GetConverter(property_info.PropertyType);

        // Each token is converted on its own and the results are added. "Read, Write" with Read =
        // 1 and Write = 2 gives 3, matching the comma list EnumConverter writes.
        int new_value = value.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                             .Sum(t => (int)type_converter.ConvertFromString(null, Culture, t));

        property_info.SetValue(instance, new_value);
    }

    private void SetSerializationCulture()
    {
        // Write always adds a Culture attribute to the root. When it is present the method returns
        // here, and the en-US culture set by Init stays in effect.
        if (Document.DocumentElement.GetAttributeNode(CULTURE_ATTRIBUTE) != null)
            return;

        // Without that attribute, the culture must come from a top-level element named by
        // SerializationCulturePropertyName.
        if (!string.IsNullOrEmpty(SerializationCulturePropertyName) && DeserializationObject.ContainsKey(SerializationCulturePropertyName))
        {
            Culture = new CultureInfo(DeserializationObject[SerializationCulturePropertyName].ToString());
            DeserializationObject.Remove(SerializationCulturePropertyName); // remove from object to skip deserialization
        }
        else
        {
            throw new Exception("Could not find any culture for deserialization.");
        }
    }

    private const string CULTURE_ATTRIBUTE  = "Culture";
    private const string NULL               = "null";

    #region Interface fields/properties

    private Dictionary<string, object> DeserializationObject { get; set; }
    /// <summary>
    /// Must be set before Deserialize reads files whose root has no Culture attribute. Otherwise
    /// SetSerializationCulture throws.
    /// </summary>
    public          string             SerializationCulturePropertyName { get; set; }

    #endregion
    #region Serialization

    public void Write(object obj, string file_path)
    {
        Init();
        SetFilePath(file_path);
        CreateRootElement(obj);
        SerializeProperties(obj, Document.DocumentElement);

        // Overwrites any existing file at FilePath and writes it as UTF-8.
        using (StreamWriter sw = new StreamWriter(FilePath, append: false, encoding: Encoding.UTF8))
            Document.Save(sw);
    }

    /// <summary>
    /// Shared by Write and Deserialize, and covers instance properties, public and non-public.
    /// </summary>
    private BindingFlags BindingFlages { get; set; } = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private void CreateRootElement(object obj)
    {
        Document = new XmlDocument();
        XmlNode root = Document.CreateElement(obj.GetType().Name);

        XmlAttribute culture_attr = Document.CreateAttribute(CULTURE_ATTRIBUTE);
        // Culture.ToString() gives the culture name, which is "en-US" after Init.
        culture_attr.Value = Culture.ToString();
        root.Attributes.Append(culture_attr);

        Document.AppendChild(root);
    }

    private void SerializeProperties(object obj, XmlNode parent_node)
    {
        // collect serializable properties
        SortedDictionary<string, PropertyInfo> properties = new SortedDictionary<string, PropertyInfo>();
        foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlages))
        {
            if (property.GetCustomAttribute(typeof(XmlSerializationAttribute)) == null)
                continue;

            // Keying by name sorts the elements alphabetically, so the output order does not
            // depend on the order reflection returns.
            properties.Add(property.Name, property);
        }

        foreach (PropertyInfo property in properties.Values)
        {
            XmlNode node = AddToXml(parent_node, obj, property);
            // Only a value without its own text form comes back as a node, and its properties
            // become child elements of that node.
            if (node != null)
                SerializeProperties(property.GetValue(obj), node);
        }
    }

    private XmlNode AddToXml(XmlNode parent, object obj, PropertyInfo property_info)
    {
        XmlNode node = Document.CreateElement(property_info.Name);
        parent.AppendChild(node);

        object value = property_info.GetValue(obj);

        // Null is written as the text "null" and never recursed into. Deserialize maps that text
        // back to null.
        if (value == null)
        {
            node.InnerText = XmlObject.NULL;
            return null;
        }

        if (property_info.PropertyType == typeof(DateTime))
        {
            // DateTime is written in the round-trip "o" format instead of the converter's culture
            // format. This keeps full precision and the DateTimeKind.
            node.InnerText = ((DateTime)value).ToString("o", Culture);
            return null;
        }

        string v = TypeDescriptor.GetConverter(property_info.PropertyType).ConvertToString(context: null, culture: Culture, value: value);

        // For a class with no converter and no ToString override, the text is just the type's full
        // name. That marks a nested object, so no text is written and the node is returned for
        // recursion.
        if (v == property_info.PropertyType.FullName)
            return node;

        node.InnerText = v;
        return null;
    }

    private void CheckDefaultConstructor(Type type)
    {
    }

    #endregion
}
}
