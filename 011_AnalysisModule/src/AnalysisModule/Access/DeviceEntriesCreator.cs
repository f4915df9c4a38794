/*
 * Turns each active access-definition entry into a DeviceEntry with a sequential id and
 * authentication key material. Each entry is stored in ADBData.DeviceTable, keyed by serial.
 */
#region using directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using Obrinex.Common.Cryptography;
using static Obrinex.Common.Cryptography.StandardAes;
using Obrinex.Common.IO;
using Obrinex.Common.LogWriter;
using Obrinex.Spectroscopy.Method;
using Obrinex.Unix;
#endregion

namespace Obrinex.AnalysisModule.Access
{
    public class DeviceEntriesCreator
    {
        #region static methods
        public static void Run(ADBData adb_data)
        {
            var creator = new DeviceEntriesCreator(adb_data);
            creator.AddDevices();
        }
        #endregion
        
        #region private methods
        private DeviceEntriesCreator(ADBData adb_data)
        {
            this.ADBData = adb_data;
            // Reads ModelClassTable, so the model classes must already be created; the list is a
            // snapshot taken at this point.
            this.KnownModelClassNames = this.ADBData.ModelClassTable.Keys.ToList();
        }

        private void AddDevices()
        {
            // Without access definitions, DeviceTable stays empty.
            if (!this.ADBData.HasAccessDefinitions)
            {
                return;
            }

            // Ids count from 0 in ActiveEntries order. A serial repeated among active entries
            // makes Dictionary.Add throw.
            var id = 0;

            foreach (var entry in this.ADBData.AccessDefinition.ActiveEntries)
            {
                var device_entry = new DeviceEntry(entry.SerialNumber, id++);
                this.CalcAuthentificationKey(device_entry);
                this.ADBData.DeviceTable.Add(entry.SerialNumber, device_entry);
            }
        }

        private void CalcAuthentificationKey(DeviceEntry entry)
        {
            // Each device gets its own challenge and app key. CryptorArgs.EncryptIndividualKey
            // produces the device-specific key from the serial, challenge, app key and SgsDir, and
            // the entry stores the app key, that key and the challenge buffer.
            var challenge = new Challenge(ChallengeType.RestrictedKeypad);
            var app_key = new CryptorKey();
            var spec_key = this.ADBData.CryptorArgs.EncryptIndividualKey(entry.Serial, challenge, app_key, this.ADBData.CryptorArgs.SgsDir);
            entry.SetAuthentificationKey(app_key, spec_key, challenge.Buffer);
        }
        #endregion
        
        #region private properties
        public List<string> KnownModelClassNames { get; set; }

        private ADBData ADBData { get; set; }
        #endregion
    }
}
