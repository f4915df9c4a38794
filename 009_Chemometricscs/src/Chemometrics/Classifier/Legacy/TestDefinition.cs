/*
 * Legacy editable tree describing a validation setup, stored as hand-built XML. The root
 * ValidationDefinition holds TestClassDefinition nodes; each test class holds TypeDesctription
 * nodes for calibration, validation and customer data; and each type holds AgainstClassDescription
 * leaves naming the classes to test against. Every node writes its own element with Name and
 * Deletable attributes and then its children, and each static ReadFromXml mirrors that, passing
 * the new node down as parent. The root also stores locale, creation date, version and three data
 * directories, and Read rebuilds the whole tree from a file, accepting an older tag name for the
 * first directory.
 */
using Obrinex.Common.I18n;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.ComponentModel;

namespace Obrinex.Chemometrics.Classifier.Legacy
{
    [Obsolete("Has been replaced by a DataContract based class.")]
    public class AgainstClassDescription : ITreeItem
    {
        /// <summary>
        /// Leaf node: it writes no child elements and reads none.
        /// </summary>
        public const String AGAINST_CLASS_TAG = "AgainstClass";
        private const String NAME_ATTRIBUTE = "Name";
        private const String DEL_ATTRIBUTE = "Deletable";

        public AgainstClassDescription(ITreeItem parent)
        {
            // Each node type gets its own fixed display color.
            BackgroundColor = new double[] { 0.6, 0.6, 0.9 };
            Name = String.Empty;
            Children = new List<ITreeItem>();
            // Defaults to deletable; only the copies made by the root's AddClass are locked.
            Deletable = true;
            Parent = parent;
        }     
 
        public void WriteToXml(XmlDocument doc, XmlNode parent)
        {
            XmlNode onode = doc.CreateElement(AGAINST_CLASS_TAG);
            parent.AppendChild(onode);

            XmlAttribute name = doc.CreateAttribute(NAME_ATTRIBUTE);
            name.Value = Name;
            onode.Attributes.Append(name);

            XmlAttribute deletable = doc.CreateAttribute(DEL_ATTRIBUTE);
            deletable.Value = Deletable.ToString();
            onode.Attributes.Append(deletable);
        }

        public static ITreeItem ReadFromXml(XmlNode element, TypeDesctription parent)
        {
            AgainstClassDescription acd = new AgainstClassDescription(parent);

            // Both attributes are required, and Deletable must parse as a Boolean such as "True"
            // or "False", which is the form Boolean.ToString writes.
            acd.Name = element.Attributes[NAME_ATTRIBUTE].Value;
            acd.Deletable = Boolean.Parse(element.Attributes[DEL_ATTRIBUTE].Value);

            return acd;
        }

        public String Name { get; set; }
        public Boolean Deletable { get; set; }
        public List<ITreeItem> Children { get; set; }
        public double[] BackgroundColor { get; set; }
        public ITreeItem Parent { get; set; }
    }

    [Obsolete("Has been replaced by a DataContract based class.")]
    public class TestClassDefinition : ITreeItem
    {
        public const String TEST_CLASS_TAG = "TestClass";
        private const String NAME_ATTRIBUTE = "Name";
        private const String DEL_ATTRIBUTE = "Deletable";

        public TestClassDefinition(ITreeItem parent)
        {
            BackgroundColor = new double[] { 0.5, 0.9, 0.5 };
            Name = String.Empty;
            Children = new List<ITreeItem>();
            Deletable = true;
            Parent = parent;
        }

        /// <summary>
        /// Adds the type only if no child has the same name, returning false for a duplicate; names
        /// are compared case-sensitively.
        /// </summary>
        public Boolean AddNode(TypeDesctription item)
        {
            foreach (ITreeItem o in Children)
            {
                if (o.Name == item.Name)
                {
                    return false;
                }
            }
            Children.Add(item);

            return true;
        }

        public void WriteToXml(XmlDocument doc, XmlNode parent)
        {
            XmlNode onode = doc.CreateElement(TEST_CLASS_TAG);
            parent.AppendChild(onode);

            XmlAttribute name = doc.CreateAttribute(NAME_ATTRIBUTE);
            name.Value = Name;
            onode.Attributes.Append(name);

            XmlAttribute deletable = doc.CreateAttribute(DEL_ATTRIBUTE);
            deletable.Value = Deletable.ToString();
            onode.Attributes.Append(deletable);

            // Children write themselves under this element, so the XML nesting follows the tree.
            foreach (ITreeItem o in Children)
            {
                o.WriteToXml(doc, onode);
            }
        }

        /// <summary>
        /// The parent here is this file's legacy ValidationDefinition, not the data contract class
        /// of the same name in the CID namespace.
        /// </summary>
        public static ITreeItem ReadFromXml(XmlNode element, ValidationDefinition parent)
        {
            TestClassDefinition tcd = new TestClassDefinition(parent);

            tcd.Name = element.Attributes[NAME_ATTRIBUTE].Value;
            tcd.Deletable = Boolean.Parse(element.Attributes[DEL_ATTRIBUTE].Value);

            // A plain tag name in SelectNodes matches direct child elements only.
            var type_desc_nodes = element.SelectNodes(TypeDesctription.TYPE_TAG);
            if (type_desc_nodes != null && type_desc_nodes.Count > 0)
            {
                foreach (XmlNode node in type_desc_nodes)
                {
                    tcd.Children.Add(TypeDesctription.ReadFromXml(node, tcd));
                }
            }

            return tcd;
        }

        public String Name { get; set; }
        public Boolean Deletable { get; set; }
        public List<ITreeItem> Children { get; set; }
        public double[] BackgroundColor { get; set; }
        public ITreeItem Parent { get; set; }
    }

    [Obsolete("Has been replaced by a DataContract based class.")]
    public class TypeDesctription : ITreeItem
    {
        public const String TYPE_TAG = "Type";
        private const String NAME_ATTRIBUTE = "Name";
        private const String DEL_ATTRIBUTE = "Deletable";

        /// <summary>
        /// Names of the three types that the root's AddClass creates; GetClassNamesOfTest is
        /// queried with names like these.
        /// </summary>
        public const String CALIBRATION_A_MODE = "Calibration Type A";

        public const String VALIDATION_B_MODE = "Validation Type A/B";

        public const String CUSTOMER_C_MODE = "Customer Type C";

        public TypeDesctription(ITreeItem parent)
        {
            BackgroundColor = new double[] { 0.7, 0.7, 0.7 };
            Name = String.Empty;
            Children = new List<ITreeItem>();
            // Type nodes default to not deletable, unlike the other node types.
            Deletable = false;
            Parent = parent;
        }

        /// <summary>
        /// Same duplicate rule as TestClassDefinition.AddNode.
        /// </summary>
        public Boolean AddClass(AgainstClassDescription item)
        {
            foreach (ITreeItem o in Children)
            {
                if (o.Name == item.Name)
                {
                    return false;
                }
            }
            Children.Add(item);

            return true;
        }

        /// <summary>
        /// Only the first child with the name is considered. If it is not deletable, nothing is
        /// removed and null is returned, just as when no child matches.
        /// </summary>
        public AgainstClassDescription RemoveClass(String name)
        {
            AgainstClassDescription toRemove = null;
            for (Int32 i = 0; i < Children.Count; i++)
            {
                if (Children[i].Name == name)
                {
                    if (Children[i].Deletable)
                    {
                        // The cast relies on every child being an AgainstClassDescription, which
                        // holds for children added through AddClass and ReadFromXml.
                        toRemove = (AgainstClassDescription)Children[i];
                        Children.RemoveAt(i);
                    }
                    break;
                }
            }

            return toRemove;
        }

        public void WriteToXml(XmlDocument doc, XmlNode parent)
        {
            XmlNode onode = doc.CreateElement(TYPE_TAG);
            parent.AppendChild(onode);

            XmlAttribute name = doc.CreateAttribute(NAME_ATTRIBUTE);
            name.Value = Name;
            onode.Attributes.Append(name);

            XmlAttribute deletable = doc.CreateAttribute(DEL_ATTRIBUTE);
            deletable.Value = Deletable.ToString();
            onode.Attributes.Append(deletable);

            foreach (ITreeItem o in Children)
            {
                o.WriteToXml(doc, onode);
            }
        }

        public static ITreeItem ReadFromXml(XmlNode element, TestClassDefinition parent)
        {
            TypeDesctription tcd = new TypeDesctription(parent);

            tcd.Name = element.Attributes[NAME_ATTRIBUTE].Value;
            tcd.Deletable = Boolean.Parse(element.Attributes[DEL_ATTRIBUTE].Value);

            var type_desc_nodes = element.SelectNodes(AgainstClassDescription.AGAINST_CLASS_TAG);
            if (type_desc_nodes != null && type_desc_nodes.Count > 0)
            {
                foreach (XmlNode node in type_desc_nodes)
                {
                    tcd.Children.Add(AgainstClassDescription.ReadFromXml(node, tcd));
                }
            }

            return tcd;
        }

        public String Name { get; set; }
        public Boolean Deletable { get; set; }
        public List<ITreeItem> Children { get; set; }
        public double[] BackgroundColor { get; set; }
        public ITreeItem Parent { get; set; }
    }

    [Obsolete("Has been replaced by a DataContract based class.")]
    public class ValidationDefinition : ITreeItem
    {
        private const String ROOT_TAG = "ValidationDefinition";
        private const String VALIDATION_TAG = "Validation";
        private const String NAME_ATTRIBUTE = "Name";
        private const String DATE_ATTRIBUTE = "Date";
        private const String VERSION_ATTRIBUTE = "Version";
        private const String LOCATION_ATTRIBUTE = "Location";

        // renamed tag from DirectoryTypeA to DirectoryTypeAB
        private const String A_DIR_TAG = "DirectoryTypeA";

        /// <summary>
        /// AB_DIR_TAG is the tag that gets written; A_DIR_TAG is only read, as a fallback.
        /// </summary>
        private const String AB_DIR_TAG = "DirectoryTypeAB";
        private const String B_DIR_TAG = "DirectoryTypeB";
        private const String C_DIR_TAG = "DirectoryTypeC";

        public const String TEST_VERSION_2 = "1";

        public ValidationDefinition()
        {
            BackgroundColor = new double[] { 0.9, 0.5, 0.5 };
            Name = "Validation definition";
            Children = new List<ITreeItem>();
            Deletable = false;
            // Location defaults to the enum member's name, "en_US", and WriteToXml can use it as a
            // file name suffix.
            Location = CatalogLocale.LocaleType.en_US.ToString();
            // Local time at construction.
            CreationDate = DateTime.Now;
            Version = TEST_VERSION_2;
            Type_AB_Dir = String.Empty;
            Type_B_Dir = String.Empty;
            Type_C_Dir = String.Empty;
            Parent = null;
        }

        /// <summary>
        /// On success a test class gets three type children (calibration, validation and customer),
        /// each holding a non-deletable against class with the test class's own name; adding "C1"
        /// yields three Type nodes, each with a "C1" leaf. A duplicate name returns false and adds
        /// nothing.
        /// </summary>
        public Boolean AddClass(TestClassDefinition item)
        {
            foreach (ITreeItem o in Children)
            {
                if (o.Name == item.Name)
                {
                    return false;
                }
            }
            Children.Add(item);

            TypeDesctription aMode = new TypeDesctription(item);
            aMode.Name = TypeDesctription.CALIBRATION_A_MODE;
            item.Children.Add(aMode);

            AgainstClassDescription aMyClass = new AgainstClassDescription(aMode);
            aMyClass.Deletable = false;
            aMyClass.Name = item.Name;
            aMode.Children.Add(aMyClass);

            TypeDesctription bMode = new TypeDesctription(item);
            bMode.Name = TypeDesctription.VALIDATION_B_MODE;
            item.Children.Add(bMode);

            AgainstClassDescription bMyClass = new AgainstClassDescription(bMode);
            bMyClass.Deletable = false;
            bMyClass.Name = item.Name;
            bMode.Children.Add(bMyClass);

            TypeDesctription cMode = new TypeDesctription(item);
            cMode.Name = TypeDesctription.CUSTOMER_C_MODE;
            item.Children.Add(cMode);

            AgainstClassDescription cMyClass = new AgainstClassDescription(cMode);
            cMyClass.Deletable = false;
            cMyClass.Name = item.Name;
            cMode.Children.Add(cMyClass);

            return true;
        }

        /// <summary>
        /// Same rules as TypeDesctription.RemoveClass: only the first match counts, and a locked or
        /// missing class yields null.
        /// </summary>
        public TestClassDefinition RemoveClass(String name)
        {
            TestClassDefinition toRemove = null;
            for (Int32 i = 0; i < Children.Count; i++)
            {
                if (Children[i].Name == name)
                {
                    if (Children[i].Deletable)
                    {
                        toRemove = (TestClassDefinition)Children[i];
                        Children.RemoveAt(i);
                    }
                    break;
                }
            }

            return toRemove;
        }

        /// <summary>
        /// Walks all test classes, picks the type children whose name equals type_name, and
        /// collects their children's names once each, in first-seen order; if C1 has C1 and C2
        /// under the calibration type and C2 has C2, the result is C1, C2.
        /// </summary>
        public List<String> GetClassNamesOfTest(String type_name)
        {
            List<String> classNames = new List<String>();

            foreach (ITreeItem o in Children)
            {
                foreach (ITreeItem p in o.Children)
                {
                    if (p.Name == type_name)
                    {
                        foreach (ITreeItem q in p.Children)
                        {
                            if (!classNames.Contains(q.Name))
                            {
                                classNames.Add(q.Name);
                            }
                        }
                    }
                }
            }

            return classNames;
        }

        public void WriteToXml(String file)
        {
            WriteToXml(file, false);
        }

        /// <summary>
        /// When the flag is set and the name does not already end with Location (ignoring case),
        /// the suffix is added and the extension becomes .xml; "defs.txt" with Location "en_US"
        /// becomes "defs_en_US.xml" in the same directory, while "defs_en_US.xml" stays as it is.
        /// </summary>
        public void WriteToXml(String file, Boolean extend_file_name_with_location)
        {
            XmlDocument doc = new XmlDocument();
            // The document starts as an empty root element, and the Validation element goes under
            // it, which is the shape Read expects.
            doc.LoadXml(String.Format("<{0}></{0}>", ROOT_TAG));
            WriteToXml(doc, doc.DocumentElement);

            if (extend_file_name_with_location)
            {
                var file_name_without_extension = Path.GetFileNameWithoutExtension(file);
                if (!file_name_without_extension.ToLower().EndsWith(Location.ToLower(), StringComparison.InvariantCulture))
                {
                    var dir = Path.GetDirectoryName(file);
                    var filename = file_name_without_extension + "_" + Location + ".xml";
                    file = Path.Combine(dir, filename);
                }
            }

            using StreamWriter stream = new StreamWriter(file, false, Encoding.UTF8);

            // The StreamWriter was opened with append set to false, so an existing file is
            // overwritten.
            doc.Save(stream);
        }

        public void WriteToXml(XmlDocument doc, XmlNode parent)
        {
            XmlNode onode = doc.CreateElement(VALIDATION_TAG);
            parent.AppendChild(onode);

            XmlAttribute name = doc.CreateAttribute(NAME_ATTRIBUTE);
            name.Value = Name;
            onode.Attributes.Append(name);

            XmlAttribute locale = doc.CreateAttribute(LOCATION_ATTRIBUTE);
            locale.Value = Location;
            onode.Attributes.Append(locale);

            XmlAttribute date = doc.CreateAttribute(DATE_ATTRIBUTE);
            // The date is written with the invariant converter, and Read parses it the same way,
            // so the stored text does not depend on the current culture.
            date.Value = TypeDescriptor.GetConverter(typeof(DateTime)).ConvertToInvariantString(CreationDate);
            onode.Attributes.Append(date);

            XmlAttribute version = doc.CreateAttribute(VERSION_ATTRIBUTE);
            version.Value = Version;
            onode.Attributes.Append(version);

            foreach (ITreeItem o in Children)
            {
                o.WriteToXml(doc, onode);
            }

            // Empty directory strings still produce empty elements.
            XmlNode type_ab_dir = doc.CreateElement(AB_DIR_TAG);
            type_ab_dir.InnerText = Type_AB_Dir;
            onode.AppendChild(type_ab_dir);

            XmlNode type_b_dir = doc.CreateElement(B_DIR_TAG);
            type_b_dir.InnerText = Type_B_Dir;
            onode.AppendChild(type_b_dir);

            XmlNode type_c_dir = doc.CreateElement(C_DIR_TAG);
            type_c_dir.InnerText = Type_C_Dir;
            onode.AppendChild(type_c_dir);
        }

        public static ValidationDefinition Read(String file)
        {
            XmlDocument doc = new XmlDocument();
            using (StreamReader reader = new StreamReader(file, Encoding.UTF8))
            {
                doc.Load(reader);
            }

            XmlElement root = doc.DocumentElement;
            // Only the root element's name is checked before parsing goes on.
            if (root.Name != ROOT_TAG)
            {
                throw new Exception("Invalid validation definition file");
            }

            ValidationDefinition val_def = new ValidationDefinition();

            // Only the first Validation element is read; any further ones are ignored.
            XmlNode nameNode = root.SelectNodes(VALIDATION_TAG)[0];

            // Location is optional; without it the constructor default stays.
            if (nameNode.Attributes[LOCATION_ATTRIBUTE] != null)
            {
                val_def.Location = nameNode.Attributes[LOCATION_ATTRIBUTE].Value;
            }

            // An empty Name keeps the default "Validation definition"; the Name, Date and Version
            // attributes must still be present.
            if (!String.IsNullOrEmpty(nameNode.Attributes[NAME_ATTRIBUTE].Value))
            {
                val_def.Name = nameNode.Attributes[NAME_ATTRIBUTE].Value;
            }

            val_def.CreationDate = (DateTime)TypeDescriptor.GetConverter(typeof(DateTime)).ConvertFromInvariantString(
                    nameNode.Attributes[DATE_ATTRIBUTE].Value);

            val_def.Version = nameNode.Attributes[VERSION_ATTRIBUTE].Value;

            // Each test class reads its own type and against-class children, linking parents along
            // the way.
            foreach (XmlNode node in nameNode.SelectNodes(TestClassDefinition.TEST_CLASS_TAG))
            {
                val_def.Children.Add(TestClassDefinition.ReadFromXml(node, val_def));
            }

            // XmlNodeList's indexer returns null for a missing element, so an absent directory
            // ends up null rather than empty.
            val_def.Type_AB_Dir = nameNode.SelectNodes(AB_DIR_TAG)[0]?.InnerText;
            // Files that use the older DirectoryTypeA tag, or have an empty DirectoryTypeAB, fall
            // back to the older tag.
            if (String.IsNullOrEmpty(val_def.Type_AB_Dir))
            {
                val_def.Type_AB_Dir = nameNode.SelectNodes(A_DIR_TAG)[0]?.InnerText;
            }

            val_def.Type_B_Dir = nameNode.SelectNodes(B_DIR_TAG)[0]?.InnerText;

            val_def.Type_C_Dir = nameNode.SelectNodes(C_DIR_TAG)[0]?.InnerText;

            return val_def;
        }

        public String Name { get; set; }
        public Boolean Deletable { get; set; }
        public List<ITreeItem> Children { get; set; }
        public double[] BackgroundColor { get; set; }
        public DateTime CreationDate { get; set; }
        public String Version { get; set; }
        public String Type_AB_Dir { get; set; }
        public String Type_B_Dir { get; set; }
        public String Type_C_Dir { get; set; }
        public ITreeItem Parent { get; set; }
        public String Location { get; set; }
    }
}
