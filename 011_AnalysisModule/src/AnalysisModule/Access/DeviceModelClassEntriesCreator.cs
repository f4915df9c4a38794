/*
 * Pairs each device with every model class its access-definition entry allows, and records
 * DeviceId/ModelClassId keys in DeviceModelClassTable. It then optionally logs which devices got
 * or lacked access, and finally shrinks DeviceTable to devices with at least one pairing. All of
 * this is skipped when no access definitions exist, and the HasAccessTo calls also mark the
 * matched prefixes in the access entries.
 */
#region using directives
using System;
using System.Collections.Generic;
using System.Linq;

using Obrinex.Common.Cryptography;
using static Obrinex.Common.Cryptography.StandardAes;
using Obrinex.Common.IO;
using Obrinex.Common.LogWriter;
using Obrinex.Spectroscopy.Method;
using Obrinex.Unix;
#endregion

namespace Obrinex.AnalysisModule.Access
{
    public class DeviceModelClassEntriesCreator
    {
        #region static methods
        /// <summary>
        /// CheckReferencedDevices must come last, because the two listing steps walk the full
        /// DeviceTable and that step replaces it.
        /// </summary>
        public static void Run(ADBData adb_data)
        {
            var creator = new DeviceModelClassEntriesCreator(adb_data);
            creator.CreateDeviceModelClassEntries();
            creator.ShowNotRefencedDevices();
            creator.ShowReferencedDevices();
            creator.CheckReferencedDevices();
        }
        #endregion
        
        #region constructors
        private DeviceModelClassEntriesCreator(ADBData adb_data)
        {
            this.ADBData = adb_data;
        }
        #endregion

        #region private methods
        private void CreateDeviceModelClassEntries()
        {
            if (!this.ADBData.HasAccessDefinitions)
            {
                return;
            }

            // Both tables must be non-empty once access definitions exist; otherwise the build
            // stops here.
            if (this.ADBData.DeviceTable.Count == 0)
            {
                throw new Exception(Catalog.GetString("There is no device."));
            }

            if (this.ADBData.ModelClassTable.Count == 0)
            {
                throw new Exception(Catalog.GetString("There is no model class."));
            }

            foreach (var device_entry in this.ADBData.DeviceTable.Values)
            {
                // First throws if no active entry has this serial; DeviceTable was built from
                // ActiveEntries under the same serials.
                var acc_entry = this.ADBData.AccessDefinition.ActiveEntries.First(a => a.SerialNumber == device_entry.Serial);

                foreach (var model_class in this.ADBData.ModelClassTable.Values)
                {
                    // NotMeasurable classes are skipped before the lookup, so they are never
                    // paired and flag no access prefix.
                    if (model_class.SubstanceType == SubstanceType.NotMeasurable)
                    {
                        continue;
                    }
                    
                    // Matching uses AccessDefinitionName, not the table key. The call can throw
                    // for a non-ES20 device that explicitly lists an ES20 class.
                    if (acc_entry.HasAccessTo(model_class.AccessDefinitionName))
                    {
                        var key = new DeviceModelClassPrivateKey();
                        key.DeviceId = device_entry.Id;
                        key.ModelClassId = model_class.Id;
                        this.ADBData.DeviceModelClassTable.Add(key);
                    }
                }
            }
        }

        /// <summary>
        /// Both listings need their flag set and access definitions present. Devices without access
        /// are logged as warnings; devices with access are logged at debug level.
        /// </summary>
        private void ShowNotRefencedDevices()
        {
            if (!this.ADBData.ListNoAccessDevices)
            {
                return;
            }

            if (!this.ADBData.HasAccessDefinitions)
            {
                return;
            }

            foreach (var device_entry in this.ADBData.DeviceTable.Values)
            {
                if (!this.ADBData.DeviceModelClassTable.Any(p => p.DeviceId == device_entry.Id))
                {
                    var msg = string.Format(Catalog.GetString("Device {0} cannot access any model class."), device_entry.Serial);
                    LogWriter.AddEntry(LogType.Warning, msg);
                }
            }
        }

        private void ShowReferencedDevices()
        {
            if (!this.ADBData.ListAccessDevices)
            {
                return;
            }

            if (!this.ADBData.HasAccessDefinitions)
            {
                return;
            }

            foreach (var device_entry in this.ADBData.DeviceTable.Values)
            {
                if (this.ADBData.DeviceModelClassTable.Any(p => p.DeviceId == device_entry.Id))
                {
                    var msg = string.Format(Catalog.GetString("Device {0} can access some model class."), device_entry.Serial);
                    LogWriter.AddEntry(LogType.Debug, msg);
                }
            }
        }

        private void CheckReferencedDevices()
        {
            if (!this.ADBData.HasAccessDefinitions)
            {
                return;
            }
            
            // Built as a new dictionary and assigned back, so ADBData later hands the filtered
            // table to ADB.
            var referenced_device_table = new Dictionary<string, DeviceEntry>();
            foreach (var device_entry in this.ADBData.DeviceTable.Values)
            {
                if (this.ADBData.DeviceModelClassTable.Any(p => p.DeviceId == device_entry.Id))
                {
                    referenced_device_table.Add(device_entry.Serial, device_entry);
                }
            }
            
            this.ADBData.DeviceTable = referenced_device_table;
            
            // The filtered table is stored before this check, so when it throws, DeviceTable is
            // already empty.
            if (referenced_device_table.Count == 0)
            {
                throw new Exception(Catalog.GetString("No device can access any model class."));
            }
        }
        #endregion

        #region private properties
        private ADBData ADBData { get; set; }
        #endregion
    }
}
