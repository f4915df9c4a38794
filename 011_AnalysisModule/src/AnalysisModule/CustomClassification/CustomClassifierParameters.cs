/*
 * Holds the settings a custom classifier reads from XML, namely a filter and RNN parameters,
 * serialized as a data contract in member order. The static Read overloads and Write pass all file
 * and stream handling to DataSerializer, so the stored format is whatever that helper produces for
 * this contract.
 */
using System.IO;
using System.Runtime.Serialization;

using Obrinex.Common.IO;

namespace Obrinex.AnalysisModule.CustomClassification
{
    [DataContract]
    public class CustomClassifierParameters
    {
        /// <summary>
        /// Default file name for these parameters; nothing in this class uses it itself.
        /// </summary>
        public const string DEFAULT_FILE_NAME = "custom-parameters.xml";

        #region Serialization

        /// <summary>
        /// Read from file.
        /// </summary>
        /// <returns>The loaded <see cref="CustomClassifierParameters"/> object.</returns>
        public static CustomClassifierParameters Read(string file_path)
        {
            return DataSerializer.Read<CustomClassifierParameters>(file_path);
        }

        public static CustomClassifierParameters Read(Stream stream)
        {
            return DataSerializer.Read<CustomClassifierParameters>(stream);
        }

        /// <summary>
        /// Write to file.
        /// </summary>
        /// <param name="file_path"></param>
        public static void Write(CustomClassifierParameters data, string file_path)
        {
            DataSerializer.Write<CustomClassifierParameters>(data, file_path);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Order fixes the element sequence in the serialized data, so Filter is written before
        /// RnnParameters.
        /// </summary>
        [DataMember(Order = 1)]
        public CustomFilter Filter
        {
            get;
            set;
        }

        [DataMember(Order = 2)]
        public CustomRnnParameters RnnParameters
        {
            get;
            set;
        }

        #endregion
    }
}
