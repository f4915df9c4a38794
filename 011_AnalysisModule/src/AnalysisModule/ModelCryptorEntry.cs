#region using directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
#endregion

namespace Obrinex.AnalysisModule
{
    /// <summary>
    /// Entry of the model tree in the access database: a model, its encrypted file and its sub-models.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ModelCryptorEntry
    {
        #region public methods
        /// <summary>
        /// Returns the sub-model that the primary result <paramref name="match_id"/> leads to,
        /// else the custom classifier of the model class, else null.
        /// </summary>
        public ModelCryptorEntry GetSubModel(string model_class_id, string match_id)
        {
            // A sub-model whose AccessIds contains match_id wins over a Dll sub-model, even one
            // earlier in the list. Entries with null AccessIds are skipped here.
            var sub_model = this.SubModels.FirstOrDefault(s => s.AccessIds != null && s.AccessIds.Contains(match_id));

            if (sub_model == null)
            {
                // Used only when no sub-model lists match_id; it picks the first Dll entry in list
                // order, or null.
                sub_model = this.SubModels.FirstOrDefault(s => s.ModelType == AnalysisResultType.Dll);
            }

            return sub_model;
        }
        #endregion

        #region public properties
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public AnalysisResultType ModelType { get; set; }

        /// <summary>
        /// Name of the encrypted model file in the ADB directory.
        /// </summary>
        [DataMember]
        public string FileName { get; set; }

        /// <summary>
        /// Primary result ids that lead to this sub-model.
        /// </summary>
        [DataMember]
        public HashSet<string> AccessIds { get; set; }

        /// <summary>
        /// Starts as an empty list, so a newly constructed entry can be walked without a null
        /// check.
        /// </summary>
        [DataMember]
        public List<ModelCryptorEntry> SubModels { get; set; } = new List<ModelCryptorEntry>();

        /// <summary>
        /// The loaded model (server side only).
        /// </summary>
        [IgnoreDataMember]
        public object Model { get; set; }
        #endregion
    }
}
