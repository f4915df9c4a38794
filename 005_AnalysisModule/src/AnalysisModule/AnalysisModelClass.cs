/*
 * Base data contract for a model class received from an analysis server. Members are written with
 * fixed DataContract orders, and protobuf-net restores the concrete QuantifierModelClass or
 * IdentModelClass subtype when reading.
 */
using Obrinex.Common;
using Obrinex.AnalysisModule.Authentication;
using Obrinex.AnalysisModule.Identification;
using Obrinex.AnalysisModule.PlsStructure;
using Obrinex.AnalysisModule.Quantification;
using Obrinex.Spectroscopy.Method;
using ProtoBuf;
using System.Runtime.Serialization;

namespace Obrinex.AnalysisModule
{
    /// <summary>
    /// The include tags 500 and 1000 identify the subtype in the serialized stream, so changing
    /// them breaks reading of data that was already written.
    /// </summary>
    [DataContract]
    [ProtoInclude(500, typeof(QuantifierModelClass))]
    [ProtoInclude(1000, typeof(IdentModelClass))]
    public abstract class AnalysisModelClass
    {
        [DataMember(Order = 1)]
        public string AccessDefinitionName { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Id { get; set; }

        [DataMember(Order = 4)]
        public SubstanceType SubstanceType { get; set; }

        [DataMember(Order = 5)]
        public bool HasValidationDocument { get; set; }

        [DataMember(Order = 6)]
        public bool HasAdditionalTestDocument { get; set; }

        [DataMember(Order = 7)]
        public string DefaultSupplierName { get; set; }

        /// <summary>
        /// Not serialized; RemoteConnector.LoadModelClassData sets it after fetching the model
        /// class from the server.
        /// </summary>
        [IgnoreDataMember]
        public AccessDatabaseInfo DatabaseInfo { get; set; }

        [DataMember(Order = 9)]
        public PlsnApplication PlsnApplication { get; set; }
    }
}
