/*
 * Holds the access database: device, model-class, device-to-model-class and model-cryptor tables
 * taken from an ADBData, plus a name. Write serializes the object twice. It first writes plain XML
 * into the temporary directory, then writes a gzip-compressed copy through an Encryptor keyed from
 * the master key into the ADB directory. Last, CryptorArgs produces the master-key DLL in that
 * same directory.
 */
#region using directives
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;

using Obrinex.AnalysisModule.Identification;
using Obrinex.AnalysisModule.PlsStructure;
using Obrinex.AnalysisModule.Quantification;
using static Obrinex.Common.Cryptography.StandardAes;
using Obrinex.Common.IO;
using Obrinex.Common.LogWriter;
using Obrinex.Spectroscopy.Method;
using Obrinex.Unix;

#endregion

namespace Obrinex.AnalysisModule.Access
{
    /// <summary>
    /// The KnownType entries let the data-contract serializer resolve these types when they occur
    /// in the serialized tables.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(AnalysisModelClass))]
    [KnownType(typeof(IdentModelClass))]
    [KnownType(typeof(QuantifierModelClass))]
    [KnownType(typeof(PlsnApplication))]
    public class ADB
    {
        #region public methods
        /// <summary>
        /// Takes the four tables by reference, so build the ADB only after ADBCreator has finished
        /// filling them. Name is left unset.
        /// </summary>
        public ADB(ADBData adb_data)
        {
            this.DeviceTable = adb_data.DeviceTable;
            this.ModelClassTable = adb_data.ModelClassTable;
            this.DeviceModelClassTable = adb_data.DeviceModelClassTable;
            this.ModelTable = adb_data.ModelTable;
        }
        
        /// <summary>
        /// The plain XML goes to TmpDir, while the encrypted file and key DLL go to ADBTmpDir,
        /// which is a subdirectory of TmpDir.
        /// </summary>
        public void Write(ADBData adb_data)
        {
            this.Write(adb_data.TmpDir);
            this.Encrypt(adb_data.ADBTmpDir, adb_data.CryptorArgs.MasterKey);
            this.CreateMasterKeyDll(adb_data.ADBTmpDir, adb_data.CryptorArgs);
        }
        #endregion
        
        #region private methods
        private void Write(string dir)
        {
            var fname = Path.Combine(dir, "access.edb.xml");
            DataSerializer.Write(this, fname);
        }

        private void Encrypt(string dir, CryptorKey master_key)
        {
            var fname = Path.Combine(dir, "access.edb");
            var pwd = new CryptorKey(master_key);
            LogWriter.AddEntry(LogType.Debug, Catalog.GetString("Encrypting ADB ..."), true);
            
            using (var fs = File.Open(fname, FileMode.Create))
            {
                using (var enc = new Encryptor(fs, pwd))
                {
                    // Data flows from the serializer through gzip and the encryptor into the file.
                    // The nested usings dispose the gzip stream first, so its final compressed
                    // block reaches the encryptor before the encryptor and the file close.
                    using (var gz_enc = new GZipStream(enc.InStream, CompressionMode.Compress))
                    {
                        DataSerializer.Write(this, gz_enc);
                    }
                }
            }
        }

        private void CreateMasterKeyDll(string dir, CryptorArgs cryptor_args)
        {
            cryptor_args.CreateMaterKeyDll(dir, cryptor_args.UseDynamicMasterKey);
        }
        #endregion

        #region public properties
        [DataMember]
        public Dictionary<string, DeviceEntry> DeviceTable { get; protected set; }

        [DataMember]
        public Dictionary<string, AnalysisModelClass> ModelClassTable { get; protected set; }
        
        [DataMember]
        public HashSet<DeviceModelClassPrivateKey> DeviceModelClassTable { get; protected set; }

        [DataMember]
        public Dictionary<string, ModelCryptorEntry> ModelTable { get; private set; }
        
        [DataMember]
        public string Name { get; set; }
        #endregion
    }
}
