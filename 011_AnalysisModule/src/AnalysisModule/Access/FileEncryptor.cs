/*
 * Builds the encrypted model files of an access database and the key material each device needs to
 * read them. Run is the only entry point and fixes the order of the steps. EncryptModels writes
 * one compressed, encrypted file per flattened model entry and records its key in FileKeys.
 * SetFileNames then copies the file names onto the entries of the nested model tree. AddDeviceKeys
 * masks each recorded key with the response of every device granted the model. The later steps
 * read the FileKeys and FileName values that EncryptModels sets, so the order cannot change.
 */
#region using directives
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

using Obrinex.Common.LogWriter;
using Obrinex.Unix;

using static Obrinex.Common.Cryptography.StandardAes;
#endregion

namespace Obrinex.AnalysisModule.Access
{
    /// <summary>
    /// Encrypts the model files into the ADB directory and gives each device the keys of the models it can access.
    /// </summary>
    public class FileEncryptor
    {
        #region static methods
        public static void Run(ADBData adb_data)
        {
            var encryptor = new FileEncryptor(adb_data);
            encryptor.EncryptModels();
            // Names are copied by id from the flattened entries to the tree entries, which need
            // not be the same objects.
            encryptor.SetFileNames(adb_data.ModelTable.Values);
            encryptor.AddDeviceKeys();
        }
        #endregion

        #region constructors
        private FileEncryptor(ADBData adb_data)
        {
            this.ADBData = adb_data;
        }
        #endregion

        #region private methods
        private void EncryptModels()
        {
            // Does nothing if the directory already exists.
            Directory.CreateDirectory(this.ADBData.ADBTmpDir);

            foreach (var entry in this.ADBData.FlattenModelTable.Values)
            {
                var extension = "." + entry.ModelType.ToString().ToLower();
                // Matches the file's base name and its lower-case type as extension: id "m1" of
                // type Dll matches a key "m1.dll". The == comparison is ordinal and
                // case-sensitive, and the first match wins.
                var source = this.ADBData.ModelDir.Keys.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == entry.Id && Path.GetExtension(f) == extension);

                if (source == null)
                {
                    // Ends the whole run before this entry is encrypted or given a key.
                    throw new FileNotFoundException(string.Format(Catalog.GetString("Cannot find model file {0}{1} in the model directory."), entry.Id, extension));
                }

                // With access definitions, each model gets a new key of its own; without them,
                // each file's key is built from the master key.
                var file_key = this.ADBData.HasAccessDefinitions ? new CryptorKey() : new CryptorKey(this.ADBData.CryptorArgs.MasterKey);
                // For example, id "m1" of type Dll becomes "m1.edll".
                entry.FileName = entry.Id + ".e" + entry.ModelType.ToString().ToLower();

                LogWriter.AddEntry(LogType.Debug, string.Format(Catalog.GetString("Encrypting model {0} ..."), source), true);
                Encrypt(this.ADBData.ModelDir[source], Path.Combine(this.ADBData.ADBTmpDir, entry.FileName), file_key);
                // Dictionary.Add throws if two entries share an id.
                this.FileKeys.Add(entry.Id, file_key);
            }
        }

        /// <summary>
        /// Gives every entry of a model, wherever the model table names it, the name of the model's encrypted file.
        /// </summary>
        private void SetFileNames(IEnumerable<ModelCryptorEntry> entries)
        {
            foreach (var entry in entries)
            {
                // Entries with no encrypted counterpart keep their FileName, but the recursion
                // below still visits their sub-models.
                if (this.ADBData.FlattenModelTable.TryGetValue(entry.Id, out ModelCryptorEntry encrypted))
                {
                    entry.FileName = encrypted.FileName;
                }

                this.SetFileNames(entry.SubModels);
            }
        }

        private void AddDeviceKeys()
        {
            foreach (var device_entry in this.ADBData.DeviceTable.Values)
            {
                // Grants are resolved against the top-level ModelTable keys; grants that name
                // unknown model classes are skipped.
                foreach (var access in this.ADBData.DeviceModelClassTable.Where(a => a.DeviceId == device_entry.Id))
                {
                    if (this.ADBData.ModelTable.TryGetValue(access.ModelClassId, out ModelCryptorEntry entry))
                    {
                        this.AddDeviceKeys(device_entry, entry);
                    }
                }
            }
        }

        private void AddDeviceKeys(DeviceEntry device_entry, ModelCryptorEntry entry)
        {
            // Only entries encrypted in EncryptModels have a key. The walk still descends into
            // sub-models, so a grant to a class reaches every encrypted model in its subtree.
            if (this.FileKeys.ContainsKey(entry.Id))
            {
                // The indexer overwrites, so a model reached through two grants is stored once.
                device_entry.DecryptKeys[entry.Id] = device_entry.MaskWithResponse(this.FileKeys[entry.Id]);
            }

            foreach (var sub_model in entry.SubModels)
            {
                this.AddDeviceKeys(device_entry, sub_model);
            }
        }

        private static void Encrypt(string source, string destination, CryptorKey key)
        {
            // Data flows from the source file into GZipStream, which compresses it, then into
            // enc.InStream, which encrypts it, then into fs. Disposal runs from inner to outer, so
            // the gzip trailer is written before the encryptor and the file close.
            using (var fs = File.Open(destination, FileMode.Create))
            {
                using (var enc = new Encryptor(fs, key))
                {
                    using (var gz_enc = new GZipStream(enc.InStream, CompressionMode.Compress))
                    {
                        using (var input = File.OpenRead(source))
                        {
                            input.CopyTo(gz_enc);
                        }
                    }
                }
            }
        }
        #endregion

        #region private properties
        private ADBData ADBData { get; set; }

        /// <summary>
        /// Maps a model id to its unmasked file key; EncryptModels fills it and AddDeviceKeys reads
        /// it.
        /// </summary>
        private Dictionary<string, CryptorKey> FileKeys { get; set; } = new Dictionary<string, CryptorKey>();
        #endregion
    }
}
