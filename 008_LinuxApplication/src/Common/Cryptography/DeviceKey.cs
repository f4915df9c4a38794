/*
 * Pairs a device serial with a key pad and stores both as XML through XmlSerializer, which writes
 * the byte array as base64 text; Write and Read form the file round trip.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Obrinex.Common.Cryptography
{
  [Serializable]
  public class DeviceKey
  {
    /// <summary>
    /// XmlSerializer needs this parameterless constructor to rebuild instances in Read.
    /// </summary>
    public DeviceKey()
    {
    }

    public DeviceKey(string serial, byte[] key_pad = null)
    {
      Serial = serial;

      // Without a pad, 320 fresh random bytes are generated; a given pad is kept exactly as
      // passed, whatever its length.
      if (key_pad == null)
      {
        KeyPad = new byte[320];
        RandomNumberGenerator.Fill(KeyPad);
        return;
      }

      KeyPad = key_pad;
    }

    void WriteToFile(string file_path)
    {
      using var fstream = new FileStream(file_path, FileMode.Create);
      var key = new XmlSerializer(typeof(DeviceKey));
      key.Serialize(fstream, this);
    }

    public static void Write(DeviceKey key, string file_path)
    {
      key.WriteToFile(file_path);
    }

    public static DeviceKey Read(TextReader reader)
    {
      var key = new XmlSerializer(typeof(DeviceKey));
      return (DeviceKey?)key.Deserialize(reader) ?? throw new Exception("Cannot deserialize device key.");
    }

    public static DeviceKey Read(string file_path)
    {
      using TextReader key = new StreamReader(file_path);
      return Read(key);
    }

    public string Serial { get; set; }
    public byte[] KeyPad { get; set; }
  }
}
