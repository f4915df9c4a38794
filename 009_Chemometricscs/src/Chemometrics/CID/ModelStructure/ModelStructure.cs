/*
 * Describes one submodel assignment: which submodel belongs to which model class, and the set of
 * primary model identity IDs it covers. The class also reads and writes whole sets of assignments
 * as XML through DataContractSerializer. Update reads the existing file and writes a new one only
 * when the file is missing, cannot be read, or holds different content. Parent is not a data
 * member, so after any Read it stays null until SetParent is called.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Runtime.Serialization;
using System.Xml;

using Obrinex.Common;
using Obrinex.Unix;
using Obrinex.Spectroscopy;

namespace Obrinex.Chemometrics.CID.ModelStructure
{
  public enum PdfType
  {
    None,
    Standard,
    Extended
  }

  [DataContract(Name = "SubmodelAssignment", Namespace = "http://www.obrinex.com/spectroscopy")]
  public class SubmodelAssignment : IExtensibleDataObject
  {
    /// <summary>
    /// Holds XML content this contract does not know, so reading and writing the file again keeps
    /// it.
    /// </summary>
    [NonSerialized]
    private ExtensionDataObject extension_data;

    [DataMember(Order = 0)]
    public string ModelClassId { get; private set; }

    [DataMember(Order = 1)]
    public string SubmodelId { get; private set; }

    [DataMember(Order = 2)]
    public HashSet<string> PrimaryModelIdentityIds { get; private set; }

    /// <summary>
    /// Not serialized, so it is null on every deserialized instance until the owning ModelClass
    /// calls SetParent.
    /// </summary>
    public ModelClass Parent { get; private set; }

    /// <summary>
    /// The model_id argument becomes SubmodelId. The identity set starts empty, never null.
    /// </summary>
    public SubmodelAssignment(string model_class_id, string model_id)
    {
      this.ModelClassId = model_class_id;
      this.SubmodelId = model_id;
      this.PrimaryModelIdentityIds = new HashSet<string>();
    }

    public override bool Equals(object obj)
    {
      var a = obj as SubmodelAssignment;
      if (a == null)
        return false;

      if (this.ModelClassId == null && a.ModelClassId != null)
        return false;
      if (this.ModelClassId != null && false == this.ModelClassId.Equals(a.ModelClassId))
        return false;
      if (this.SubmodelId == null && a.SubmodelId != null)
        return false;
      if (this.SubmodelId != null && false == this.SubmodelId.Equals(a.SubmodelId))
        return false;
      if (this.PrimaryModelIdentityIds == null && a.PrimaryModelIdentityIds != null)
        return false;
      // Compares the identity sets ignoring order: {"a","b"} equals {"b","a"}.
      if (this.PrimaryModelIdentityIds != null && (a.PrimaryModelIdentityIds == null || false == this.PrimaryModelIdentityIds.SetEquals(a.PrimaryModelIdentityIds)))
        return false;

      return true;
    }

    public override int GetHashCode()
    {
      // Combines only the two IDs with XOR and leaves out the identity set. Equal objects always
      // share both IDs, so they still hash alike.
      return this.SubmodelId.GetHashCode() ^ this.ModelClassId.GetHashCode();
    }

    public override string ToString()
    {
      var s = $"Submodel Assignment:\n";
      s += $"  => Model class ID:         {this.ModelClassId}\n";
      s += $"  => Submodel ID:            {this.SubmodelId}\n";

      foreach (var i_id in this.PrimaryModelIdentityIds)
        s += $"  => Primary model identity: {i_id}\n";

      return s;
    }

    public virtual ExtensionDataObject ExtensionData
    {
      get
      {
        return this.extension_data;
      }
      set
      {
        this.extension_data = value;
      }
    }

    internal void SetParent(ModelClass parent)
    {
      this.Parent = parent;
    }

    public static void Write(HashSet<SubmodelAssignment> model_assignments,
                             string                       file_path)
    {
      var settings = new XmlWriterSettings()
      {
        Indent = true,
        IndentChars = "\t",
        NewLineOnAttributes = true,
        NewLineChars = "\n"
      };

      using (XmlWriter writer = XmlWriter.Create(file_path, settings))
      {
        var serializer = new DataContractSerializer(typeof(HashSet<SubmodelAssignment>));

        // The start element must be written first, the namespace attribute next and the content
        // after it. An attribute cannot be added once child content has been written.
        serializer.WriteStartObject(writer, model_assignments);

        // Declares the Arrays namespace under prefix p on the root element, so nested collection
        // elements in that namespace can use the prefix instead of each declaring it again.
        writer.WriteAttributeString("xmlns", "p", null, "http://schemas.microsoft.com/2003/10/Serialization/Arrays");

        serializer.WriteObjectContent(writer, model_assignments);
        serializer.WriteEndObject(writer);
      }
    }

    public static void Update(HashSet<SubmodelAssignment> model_assignments,
                              string                       file_path)
    {
      try
      {
        var update = false;

        if (!System.IO.File.Exists(file_path))
        {
          update = true;
        }
        else
        {
          try
          {
            var set_read = Read(file_path);

            // SequenceEqual compares the two sets element by element in enumeration order, using
            // Equals above.
            if (set_read.SequenceEqual(model_assignments))
            {
              Console.WriteLine($"Model Assignment Definition is already up-to-date. Skipping export...");
            }
            else
            {
              Console.WriteLine($"Model Assignment Definition needs update. Writing file...");
              update = true;
            }
          }
          catch (Exception ex)
          {
            // A file that cannot be read is logged and then overwritten rather than aborting the
            // update.
            Console.WriteLine(ex.ToString());
            update = true;
          }
        }

        if (update)
          Write(model_assignments, file_path);
      }
      catch (Exception ex)
      {
        // Any failure from the write path is logged along with the file's read-only flag, then
        // rethrown with its original stack.
        Console.WriteLine(ex.Message);
        var file_info = new System.IO.FileInfo(file_path);
        Console.WriteLine("Cannot write file: " + file_info.IsReadOnly);
        throw;
      }
    }

    public static HashSet<SubmodelAssignment> Read(System.IO.Stream stream)
    {
      try
      {
        using (var reader = XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas()))
        {
          var serializer = new DataContractSerializer(typeof(HashSet<SubmodelAssignment>));

          // Passing true makes the serializer check that the root element's name and namespace
          // match the expected set type.
          return (HashSet<SubmodelAssignment>)serializer.ReadObject(reader, true);
        }
      }
      catch (Exception ex)
      {
        // Wraps every read failure in one localized message and keeps the original as the inner
        // exception.
        throw new Exception(
          string.Format(Catalog.GetString("Cannot read Model Assignment Definitions XML file: {0}"), ex.Message),
          ex);
      }
    }

    public static HashSet<SubmodelAssignment> Read(string file_path)
    {
      using (System.IO.Stream stream = new System.IO.FileStream(file_path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
        return Read(stream);
    }

    public static System.Threading.Tasks.Task<HashSet<SubmodelAssignment>> ReadAsync(string file_path)
    {
      // Runs the synchronous file read on a thread-pool thread. Exceptions surface when the task
      // is awaited.
      return System.Threading.Tasks.Task.Run<HashSet<SubmodelAssignment>>(() =>
        {
          return Read(file_path);
        }
      );
    }
  }
}
