/*
 * Serializable settings for the RNN classifier, read from and written to a file or stream through
 * DataSerializer, with members kept in DataMember order. Radius and DistanceOffset default to NaN,
 * meaning "not set". The RNNClassifier constructor that takes this type swaps a NaN offset for
 * 1E-09 but passes a NaN radius on unchanged.
 */
using System.IO;
using System.Runtime.Serialization;

using Obrinex.Common.IO;

namespace Obrinex.Chemometrics.Method.XNNClassifier
{
    /// <summary>Stores all necessary RNN parameter.</summary>
    // ----------------------------------------------------------------------
    [DataContract]
    public class RNNParameter
    {
        // ----------------------------------------------------------------------
        public static RNNParameter Read(string file_path)
        {
            return DataSerializer.Read<RNNParameter>(file_path);
        }

        // ----------------------------------------------------------------------
        public static RNNParameter Read(Stream stream)
        {
            return DataSerializer.Read<RNNParameter>(stream);
        }

        // ----------------------------------------------------------------------
        public static void Write(RNNParameter data, string file_path)
        {
            DataSerializer.Write(data, file_path);
        }

        /// <summary>
        /// Only NaN counts as undefined; any other value, including 0, is a defined offset.
        /// </summary>
        public bool HasDefinedDistanceOffset => !double.IsNaN(DistanceOffset);

        [DataMember(Order = 1)]
        public string Id { get; set; } = string.Empty;

        [DataMember(Order = 2)]
        public string Name { get; set; } = string.Empty;

        /// <summary>Sphere radius - not defined by default.</summary>
        [DataMember(Order = 3)]
        public double Radius { get; set; } = double.NaN;

        [DataMember(Order = 4)]
        public XNNMetricTypes Metric { get; set; }

        /// <summary>
        /// Reciprocal-distance weighting is used unless another type is stored.
        /// </summary>
        [DataMember(Order = 5)]
        public XNNWeightTypes Weight { get; set; } = XNNWeightTypes.ReciprocalsDistance;

        [DataMember(Order = 6)]
        public double DistanceOffset { get; set; } = double.NaN;
    }
}
