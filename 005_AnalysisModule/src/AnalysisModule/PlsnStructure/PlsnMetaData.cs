/*
 * Data-contract metadata for a whole set of applications, which PlsnModelStructure reads from
 * global_application_info.xml. Read and Write hand the object to DataSerializer by path or by
 * stream.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Obrinex.Common.I18n;
using Obrinex.Common.IO;

namespace Obrinex.AnalysisModule.PlsnStructure
{
    [DataContract]
    public class PlsnMetaData
    {
        #region Read / write
        public static PlsnMetaData Read(string file_path)
        {
            return DataSerializer.Read<PlsnMetaData>(file_path);
        }

        public static PlsnMetaData Read(Stream stream)
        {
            return DataSerializer.Read<PlsnMetaData>(stream);
        }

        public static void Write(PlsnMetaData data, string file_path)
        {
            DataSerializer.Write(data, file_path);
        }
        #endregion
        #region Serialization Properties
        [DataMember(Order = 1)]
        public string ReleaseId { get; set; }

        /// <summary>
        /// If never set, Guid is Guid.Empty and CreationDate is DateTime.MinValue.
        /// </summary>
        [DataMember(Order = 2)]
        public Guid Guid { get; set; }

        [DataMember(Order = 3)]
        public DateTime CreationDate { get; set; }

        [DataMember(Order = 4)]
        public CatalogLocale.LocaleType Locale { get; set; }


        #endregion
    }
}
