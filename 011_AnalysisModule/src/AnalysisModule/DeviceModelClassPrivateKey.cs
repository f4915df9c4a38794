/*
 * Pairs a device id with a model class id. Equals and GetHashCode both use the two ids, so
 * instances with the same pair match as one key in hashed collections.
 */
#region using directives
using System;
using System.Runtime.Serialization;
#endregion

namespace Obrinex.AnalysisModule
{
    /// <summary>
    /// Grants the device <see cref="DeviceId"/> access to the model class <see cref="ModelClassId"/>.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DeviceModelClassPrivateKey
    {
        #region public methods
        public override bool Equals(object obj)
        {
            var other = obj as DeviceModelClassPrivateKey;

            // Null and other types are never equal; a subclass instance passes the cast and is
            // compared by its ids.
            if (other == null)
            {
                return false;
            }

            return this.DeviceId == other.DeviceId && this.ModelClassId == other.ModelClassId;
        }

        public override int GetHashCode()
        {
            // HashCode.Combine accepts a null ModelClassId.
            return HashCode.Combine(this.DeviceId, this.ModelClassId);
        }
        #endregion

        #region public properties
        /// <summary>
        /// Changing either id after the object is put into a hashed collection changes its hash,
        /// and lookups then miss it.
        /// </summary>
        [DataMember]
        public int DeviceId { get; set; }

        [DataMember]
        public string ModelClassId { get; set; }
        #endregion
    }
}
