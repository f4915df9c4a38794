/*
 * Describes an analysis server: its type, locale, version, identity, model class names, port and
 * timestamps. It is read from and written to a file through DataSerializer. The connectors obtain
 * it from the server's GetServerInfo call, and ToString renders it as multi-line text for display.
 */
using Obrinex.Common.I18n;
using Obrinex.Common.IO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule
{
    [Serializable]
    [DataContract]
    public class AnalysisServerInfo
    {
        /// <summary>
        /// Thin wrapper over DataSerializer; the file format and the error behaviour are those of
        /// DataSerializer.
        /// </summary>
        public static AnalysisServerInfo Read(string file_path)
        {
            return DataSerializer.Read<AnalysisServerInfo>(file_path);
        }

        public static void Write(AnalysisServerInfo module_info, string file_path)
        {
            DataSerializer.Write<AnalysisServerInfo>(module_info, file_path);
        }

        /// <summary>
        /// Any AnalysisType other than Quantification is labelled "Ident". Version and
        /// ModelClassNames must be set, because both are dereferenced below.
        /// </summary>
        public override string ToString()
        {
            var module_name = "Ident";
            if (AnalysisType == AnalysisType.Quantification)
            {
                module_name = "Quantifier";
            }

            var ret = $"{module_name}ModuleInfo:";
            ret += $"\nAssembly version:               {Version.AssemblyVersion}";
            ret += $"\nShort assembly version:         {Version.ShortAssemblyVersion}";
            ret += $"\n{module_name}Module full version:         {Version.FullVersion}";
            ret += $"\n{module_name}Module version:              {Version.ModuleVersion}";
            ret += $"\n{module_name}Module subversion:           {Version.ModuleSubVersion}";
            ret += $"\nIs release:                     {IsRelease}";
            ret += $"\n{module_name}Module locale:               {Locale}";
            ret += $"\n{module_name}Module GUID:                 {Guid}";
            ret += $"\n{module_name}Module creation timestamp:   {CreationTimestamp}";
            ret += $"\nModel type info:                {ModelTypeInfo}";
            // Reports the machine running this code, which is not necessarily the host of the
            // server being described.
            ret += $"\nHostname:                       {Environment.MachineName}";
            ret += $"\nTCP Port number:                {PortNumber}";
            ret += $"\nInstallDate:                    {InstallDate}";
            // Each model class name gets its own indented line after the fixed fields.
            foreach (var s in ModelClassNames)
            {
                ret += $"\n    => Model Class name: {s}";
            }

            return ret;
        }

        [DataMember(Order = 1)]
        public AnalysisType AnalysisType { get; set; }

        [DataMember(Order = 2)]
        public CatalogLocale.LocaleType Locale { get; set; }

        [DataMember(Order = 3)]
        public AnalysisModuleVersion Version { get; set; }

        [DataMember(Order = 4)]
        public Guid Guid { get; set; }

        [DataMember(Order = 5)]
        public List<string> ModelClassNames { get; set; }

        [DataMember(Order = 6)]
        public string ModelTypeInfo { get; set; }

        [DataMember(Order = 7)]
        public DateTime CreationTimestamp { get; set; }

        [DataMember(Order = 8)]
        public bool IsRelease { get; set; }

        [DataMember(Order = 9)]
        public int PortNumber { get; set; }

        [DataMember(Order = 10)]
        public DateTime InstallDate { get; set; }
    }
}
