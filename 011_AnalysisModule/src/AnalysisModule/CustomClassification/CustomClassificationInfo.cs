using System.Linq;
using System.Xml.Serialization;

using Catalogue = Obrinex.Unix.Catalog;

using Obrinex.Chemometrics.CID.ModelStructure;

namespace Obrinex.AnalysisModule.CustomClassification
{
    /// <summary>
    /// Describes one custom classifier assignment: the classifier, its parent model and the
    /// submodel it maps to.
    /// </summary>
    public class CustomClassificationInfo
    {
        #region Properties

        /// <summary>
        /// Gets or sets the name of the model.
        /// </summary>
        /// <value>The name of the model.</value>
        public string ParentModelName { get; set; }

        /// <summary>
        /// Gets or sets the model id.
        /// </summary>
        /// <value>The model id.</value>
        public string ModelClassId { get; set; }

        /// <summary>
        /// Gets or sets the name of the classifier.
        /// </summary>
        /// <value>The name of the classifier.</value>
        public string ClassifierName { get; set; }

        /// <summary>
        /// Gets or sets the name of the model.
        /// </summary>
        /// <value>The name of the model.</value>
        public string ModelName { get; set; }

        /// <summary>
        /// Gets or sets the assignment.
        /// </summary>
        /// <value>The assignment.</value>
        public SubmodelAssignment Assignment { get; set; }

        #endregion

        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            // Builds a multi-line text block. Assignment must be set, or this throws a
            // NullReferenceException.
            string result = string.Empty;

            // The translated text is used as the format, so any translation must keep the {0}
            // placeholder.
            result += string.Format(Catalogue.GetString("Classifier name   : {0} \n"), ClassifierName);
            result += string.Format(Catalogue.GetString(":Parent model id  : {0} \n"), ModelClassId);
            // The parent id line is always written, but the parent name line only when a name is
            // present.
            if (!string.IsNullOrEmpty(ParentModelName))
            {
                result += string.Format(Catalogue.GetString(":Parent model name: {0} \n"), ParentModelName);
            }
            result += string.Format(Catalogue.GetString("List of assignments: \n\n"));

            // Identity ids "A" and "B" give "A; B".
            string identity_ids = string.Join("; ", Assignment.PrimaryModelIdentityIds.ToArray());

            result += string.Format(Catalogue.GetString(" => Submodel ID  : {0} \n"), Assignment.SubmodelId);
            result += string.Format(Catalogue.GetString(" => Submodel name: {0} \n"), ModelName);
            result += string.Format(Catalogue.GetString(" => Identities   : {0} \n\n"), identity_ids);

            return result;
        }
    }
}
