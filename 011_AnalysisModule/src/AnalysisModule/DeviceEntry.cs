#region using directives
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using static Obrinex.Common.Cryptography.StandardAes;
#endregion

namespace Obrinex.AnalysisModule
{
    /// <summary>
    /// A device with access to the access database: its challenge, the keys to check its response
    /// and the model file keys masked with that response.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DeviceEntry
    {
        #region constructors
        /// <summary>
        /// Challenge and keys stay unset until SetAuthentificationKey. The check and mask methods
        /// need them.
        /// </summary>
        public DeviceEntry(string serial, int id)
        {
            this.Serial = serial;
            this.Id = id;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Sets the challenge of this device and the key pair whose XOR is the device's response to it.
        /// </summary>
        public void SetAuthentificationKey(CryptorKey app_key, CryptorKey spec_key, byte[] challenge)
        {
            this.AppKey = new CryptorKey(app_key);
            this.SpecKey = new CryptorKey(spec_key);
            this.Challenge = challenge;
        }

        /// <summary>
        /// True, if <paramref name="response"/> is the device's response to <see cref="Challenge"/>.
        /// </summary>
        public bool CheckDeviceResponse(byte[] response)
        {
            // Accepts the response only if it equals AppKey XOR SpecKey. With byte 0x0F and 0x3C
            // the expected response byte is 0x33.
            return this.AppKey.XorWithResponse(response).Equals(this.SpecKey);
        }

        /// <summary>
        /// Masks <paramref name="file_key"/> with the device's response, as stored in <see cref="DecryptKeys"/>.
        /// </summary>
        public CryptorKey MaskWithResponse(CryptorKey file_key)
        {
            // Rebuilds the expected response byte by byte. Both keys must decode to at least
            // KEY_LENGTH bytes.
            var app_key = Convert.FromBase64String(this.AppKey.KeyAsBase64);
            var spec_key = Convert.FromBase64String(this.SpecKey.KeyAsBase64);
            var response = new byte[KEY_LENGTH];

            for (int i = 0; i < KEY_LENGTH; i++)
            {
                response[i] = (byte)(app_key[i] ^ spec_key[i]);
            }

            return file_key.XorWithResponse(response);
        }
        #endregion

        #region public properties
        [DataMember]
        public string Serial { get; private set; }

        [DataMember]
        public int Id { get; private set; }

        [DataMember]
        public byte[] Challenge { get; private set; }

        /// <summary>
        /// Model id => model file key XOR device response.
        /// </summary>
        [DataMember]
        public Dictionary<string, CryptorKey> DecryptKeys { get; private set; } = new Dictionary<string, CryptorKey>();

        /// <summary>
        /// Not serialized, so it is default(DateTime) after deserialization.
        /// </summary>
        [IgnoreDataMember]
        public DateTime LastAccessTime { get; set; }
        #endregion

        #region private properties
        /// <summary>
        /// Private but a DataMember, so the keys travel with the serialized entry.
        /// </summary>
        [DataMember]
        private CryptorKey AppKey { get; set; }

        [DataMember]
        private CryptorKey SpecKey { get; set; }
        #endregion
    }
}
