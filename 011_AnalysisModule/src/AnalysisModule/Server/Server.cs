/*
 * Serves an encrypted analysis database from a working directory. The constructor loads the master
 * key set. Open decrypts and decompresses the access database with a key derived from the device
 * response, then fills the device, access and model tables. Every other public call first runs
 * AuthenticateDevice against those tables. When DeviceTable is empty, every device is accepted and
 * the master response decrypts the models; otherwise per-device keys and the device-to-class table
 * decide access. Decrypted models are cached by id and shared across requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Obrinex.AnalysisModule.Authentication;
using Obrinex.AnalysisModule.Server;
using Obrinex.Common.Remoting;
using Obrinex.Unix;

namespace Obrinex.AnalysisModule.Server
{
  public abstract class ServerAdb
  {
    /// <summary>
    /// Maps model id to the loaded model object; in this class it is filled only by
    /// LoadModelFromFile and never cleared.
    /// </summary>
    protected Dictionary<string, object> ModelCache 
    { 
      get; 
      set; 
    } = new();


    public ServerAdb(string dir)
    {
      WorkingDirPath = dir;
      string masterKeySetFile = Path.Combine(WorkingDirPath, "vectors.dll");
      // Loaded in the constructor because GetMasterChallenge and every master key derivation
      // depend on it.
      MasterKeySet    = new Access.AdbMasterKeySet(masterKeySetFile);
    }


    public byte[] GetMasterChallenge()
    {
      return MasterKeySet.Challenge.Buffer;
    }


    public virtual void Open( AuthentificationSet authentication )
    {
      // Only the first call decrypts and loads the tables; later calls only repeat the
      // authentication.
      if(!IsOpen) 
      {
        string accessFilename = Path.Combine(WorkingDirPath, "access.edb");
        
        // The device key sent by the client serves as the master response and is XORed into the
        // master key.
        Common.Cryptography.StandardAes.CryptorKey masterDecryptKey = GetMasterDecryptKey(authentication.AccessDatabase.DeviceKey);

        using Stream file = File.Open(accessFilename, FileMode.Open, FileAccess.Read);
        using Common.Cryptography.StandardAes.Decryptor decryptorAdb = new(file, masterDecryptKey);
        using System.IO.Compression.GZipStream gzipStream = new (decryptorAdb.OutStream, System.IO.Compression.CompressionMode.Decompress);

        // Reading goes from the file through AES decryption and GZip decompression into
        // deserialization, and the using declarations dispose the streams in reverse order when
        // the if block ends.
        Access.ADB adb = Common.IO.DataSerializer.Read<Access.ADB>(gzipStream);   

        DeviceTable         = adb.DeviceTable;
        DeviceModelClassTable = adb.DeviceModelClassTable;
        ModelClassTable       = adb.ModelClassTable;
        ModelTable            = adb.ModelTable;
        Name                  = adb.Name;

        // Kept so GetDecryptKey can rebuild the master key when there are no access definitions.
        MasterResponse  = authentication.AccessDatabase.DeviceKey;        
        IsOpen          = true;
      }

      // With get_challenge true, a known device receives its challenge, and an unknown device gets
      // HasAccess false instead of an exception.
      AuthenticateDevice(authentication, true);
    }


    public List<string> GetModelClassNames( AuthentificationSet authentication )
    {     
      AuthenticateDevice(authentication);

      // Without access definitions every class name is returned, and the NotMeasurable step below
      // is skipped.
      if(!HasAccessDefinitions)
      {
        return [.. ModelClassTable.Keys];
      }

      List<string> modelClassNames  = new();
      DeviceEntry deviceEntry       = DeviceTable[authentication.Serial];
      // One key object is reused, and only ModelClassId changes before each HashSet lookup.
      DeviceModelClassPrivateKey deviceModelClassKey = new()
      {
        DeviceId = deviceEntry.Id
      };

      foreach(string modelClassName in ModelClassTable.Keys)
      {
        deviceModelClassKey.ModelClassId = ModelClassTable[modelClassName].Id;
        if(DeviceModelClassTable.Contains(deviceModelClassKey))
        {
          modelClassNames.Add(modelClassName);
        }
      }

      // The first class whose substance type is NotMeasurable is added for every authenticated
      // device, whatever the device-to-class table says.
      string virtualModelClassName = ModelClassTable.Values.FirstOrDefault(m => m.SubstanceType == Spectroscopy.Method.SubstanceType.NotMeasurable )?.Name;
      if(!string.IsNullOrEmpty(virtualModelClassName))
      {
        modelClassNames.Add(virtualModelClassName);
      }

      return modelClassNames;
    }


    public AnalysisModelClass GetModelClass( AuthentificationSet authentication )
    {
      // Access is decided by GetModelClassNames, which also authenticates the device.
      if(!GetModelClassNames(authentication).Contains(authentication.ModelClassName))
      {
        throw new Exception($"{Name} - Access to model class {authentication.ModelClassName} for device {authentication.Serial} denied.");
      }

      return ModelClassTable[authentication.ModelClassName];
    }


    public byte[] GetValidationDocument( AuthentificationSet authentication )
    {
      AuthenticateDevice(authentication);

      byte[] validationDocument = null;
      // Follows the same pattern as the additional-test PDF but uses the ValidationDocuments
      // folder; if the file is missing, FileStream throws.
      var filepath = Path.Combine(Path.Combine(WorkingDirPath, "ValidationDocuments"), 
        Common.IO.FileIOHelper.ConvertToValidFilename(authentication.ModelClassName) + ".pdf");

      using var stream_reader = new FileStream(filepath, FileMode.Open, FileAccess.Read);
      {
        validationDocument = new byte[stream_reader.Length];
        stream_reader.Read(validationDocument, 0, (int)stream_reader.Length);
      }

      return validationDocument;
    }

    #region Protected Members

    /// <summary>
    /// Resolves the model tree for the requested class. It authenticates the device, checks the
    /// device-to-class pair when access definitions exist, takes the ModelTable entry keyed by the
    /// class id, and loads every model in that tree.
    /// </summary>
    protected ModelCryptorEntry GetModel( AuthentificationSet authentication )
    {
      AuthenticateDevice(authentication);

      // get ModelCryptorEntry, LoadModelsFromFile will change it to become the correct tree
      DeviceModelClassPrivateKey deviceModelClassKey = new()
      {
        ModelClassId = ModelClassTable[authentication.ModelClassName].Id
      };

      if(HasAccessDefinitions)
      {
        DeviceEntry deviceEntry   = DeviceTable[authentication.Serial];       
        deviceModelClassKey.DeviceId = deviceEntry.Id;

        if(!DeviceModelClassTable.Contains(deviceModelClassKey))
        {
          throw new Exception($"{Name} - Access to model class {authentication.ModelClassName} for device {authentication.Serial} denied.");
        }
      }

      ModelCryptorEntry result = ModelTable[deviceModelClassKey.ModelClassId];
      LoadModelsFromFile(authentication, result);

      return result;
    }


    protected bool HasAccessDefinitions
    {
      // A single device entry is enough to put the whole database into per-device access mode.
      get => DeviceTable.Count > 0; 
    }


    #endregion
    #region Private Members


    protected Common.Cryptography.StandardAes.CryptorKey GetMasterDecryptKey( byte[] master_response )
    {
       // Builds a key from the master key set's key and XORs the response into it.
       return new Common.Cryptography.StandardAes.CryptorKey(MasterKeySet.Key).XorWithResponse(master_response);
    }


    private void LoadModelsFromFile( AuthentificationSet authentication, ModelCryptorEntry model_cryptor_entry )
    {
      // Entries of type None are containers, so only their sub-models are loaded, recursively.
      if(model_cryptor_entry.ModelType != AnalysisResultType.None)
      {
        Common.Cryptography.StandardAes.CryptorKey decryptKey = GetDecryptKey(authentication, model_cryptor_entry);

        // A cached model is reused, but the decrypt key above is still derived first. A device
        // with no key for this id therefore fails even when the model is cached.
        if(ModelCache.TryGetValue(model_cryptor_entry.Id, out object model))
        {
          model_cryptor_entry.Model = model;
        }
        else
        {
          model_cryptor_entry.Model = LoadModelFromFile(decryptKey, model_cryptor_entry);
        }
      }

      foreach(ModelCryptorEntry sub_model in model_cryptor_entry.SubModels)
      {
        LoadModelsFromFile(authentication, sub_model);
      }
    }


    private Common.Cryptography.StandardAes.CryptorKey GetDecryptKey( AuthentificationSet authentication, ModelCryptorEntry model_cryptor_entry )
    {
      if(!HasAccessDefinitions)
      {
        // With no access definitions, every model is decrypted with the master key.
        return GetMasterDecryptKey(MasterResponse);
      }

      DeviceEntry deviceEntry = DeviceTable[authentication.Serial];       
      // Uses the device's key for this model id, XORed with the device's current response.
      return deviceEntry.DecryptKeys[model_cryptor_entry.Id].XorWithResponse(authentication.AccessDatabase.DeviceKey);       
    }


    protected void AuthenticateDevice( AuthentificationSet authentication, bool get_challenge = false )
    {
      // In open mode, access is granted and the device key is cleared.
      if(!HasAccessDefinitions)
      {
        authentication.AccessDatabase.DeviceKey = null;
        authentication.AccessDatabase.HasAccess = true;
        return;
      }

      if(DeviceTable.TryGetValue(authentication.Serial, out DeviceEntry deviceEntry))
      {
        if(get_challenge)
        {
          // after device has challenged, we only want the response to that challenge, and no others
          // hence, prevent any more responses, by setting the device last access time to future
          deviceEntry.LastAccessTime    = DateTime.MaxValue;
          // The stored challenge is returned through DeviceKey for the client to answer.
          authentication.AccessDatabase.DeviceKey = deviceEntry.Challenge;
          authentication.AccessDatabase.HasAccess = true;
          return;
        }

        // A device verified 2 hours ago passes without a new check, while one verified 6 hours ago
        // must answer again. The MaxValue set after a challenge never passes the first test, which
        // forces a response check.
        if(deviceEntry.LastAccessTime <= DateTime.Now && deviceEntry.LastAccessTime > DateTime.Now.AddHours(-5))
        {
          // within last 5 hours we use the same authentication
          return;


        }

        try
        {
          bool response                 = deviceEntry.CheckDeviceResponse(authentication.AccessDatabase.DeviceKey);
          if(response)
          {
            // as long as Device could be authenticated, we allow access
            deviceEntry.LastAccessTime    = DateTime.Now;
            authentication.AccessDatabase.HasAccess = response;
            return;
          }
        }
        catch(Exception)
        {
          // device is corrupt
        }
      }
      
      // Reached for unknown serials, failed response checks and exceptions raised during the
      // check.
      authentication.AccessDatabase.DeviceKey = null;
      authentication.AccessDatabase.HasAccess = false;

      // Challenge requests do not throw; the caller sees HasAccess false instead.
      if(!get_challenge)
      {
        throw new Exception(string.Format(Catalog.GetString("Device {0} could not be authenticated."), authentication.Serial));
      }
    }


    private object LoadModelFromFile( Common.Cryptography.StandardAes.CryptorKey key, ModelCryptorEntry model_cryptor_entry )
    {
      // Console output is muted while the model readers run and is restored in finally, even if
      // reading throws.
      var current = System.Console.Out;
      Console.SetOut(TextWriter.Null);

      try
      {
        string filename = Path.Combine(WorkingDirPath, model_cryptor_entry.FileName);
        object result = null;
      
        // The reader is chosen by model type; Pca, Plsn and Dll each have their own reader that
        // takes the key, and any other type throws.
        result = model_cryptor_entry.ModelType switch
        {
          AnalysisResultType.Pca    => Chemometrics.IO.PCA.EPCA.Read(filename, key),
          AnalysisResultType.Plsn   => PlsnLib.IO.Epls.Read(filename, key),
          AnalysisResultType.Dll    => CustomClassification.CustomClassifierLoader.Read(filename, key),
          _ => throw new Exception(string.Format(Catalog.GetString("Unknown model type {0}"), model_cryptor_entry.ModelType)),
        };

        // Add throws if the id is already cached, so callers must check the cache first, as
        // LoadModelsFromFile does.
        ModelCache.Add(model_cryptor_entry.Id, result);

        return result;
      }
      finally
      {
        Console.SetOut(current);
      }
    }

    
    #endregion
    #region Protected Properties

    protected bool IsOpen 
    { 
      get; 
      set; 
    } = false;


    protected string Name 
    { 
      get; 
      set; 
    }


    protected byte[] MasterResponse 
    { 
      get; 
      set; 
    }


    protected Access.AdbMasterKeySet MasterKeySet 
    { 
      get; 
      set; 
    }


    protected Dictionary<string, DeviceEntry> DeviceTable 
    { 
      get; 
      set; 
    }


    protected Dictionary<string, AnalysisModelClass> ModelClassTable 
    { 
      get; 
      set; 
    }


    /// <summary>
    /// A device may use a model class only if the pair of device id and class id is in this set.
    /// </summary>
    protected HashSet<DeviceModelClassPrivateKey> DeviceModelClassTable 
    { 
      get; 
      set; 
    }


    protected Dictionary<string, ModelCryptorEntry> ModelTable  
    { 
      get; 
      private set; 
    }


    protected string WorkingDirPath 
    { 
      get; 
      set; 
    }


    #endregion
  }
}
