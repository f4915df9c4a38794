/*
 * Holds the id, class id, name and class name of one substance for validation, in a data contract
 * whose member order is fixed by the `Order` values. It can be filled from plain strings or from a
 * `Substance`. It keeps data members it doesn't recognise through `ExtensionData` on round trips.
 */
using System;
using System.Runtime.Serialization;

using Obrinex.Chemometrics.CID.SubstanceStructure;

namespace Obrinex.Chemometrics.CID.Validation
{
    [ DataContract ( Name = "ValidationSubstance", Namespace = "http://www.obrinex.example/cid/validation" ) ]
    public class ValidationSubstance : IExtensibleDataObject
    {
        #region Public properties

        [ DataMember ( Order = 0 ) ]
        public string SubstanceId
        {
            get;
            private set;
        }


        [ DataMember ( Order = 1 ) ]
        public string SubstanceClassId
        {
            get;
            private set;
        }


        [ DataMember ( Order = 2 ) ]
        public string SubstanceNameInfo
        {
            get;
            private set;
        }


        [ DataMember ( Order = 3 ) ]
        public string SubstanceClassNameInfo
        {
            get;
            private set;
        }

        #endregion

        #region Public methods

        public ValidationSubstance ( string id, string substance_class_id, string substance_name, string substance_class_name )
        {
            SubstanceId            = id;
            SubstanceClassId       = substance_class_id;
            SubstanceNameInfo      = substance_name;
            SubstanceClassNameInfo = substance_class_name;
        }


        /// <summary>
        /// The name comes from `GetPrimaryName()` rather than the raw subject, while the class name
        /// and id are copied as they stand.
        /// </summary>
        public ValidationSubstance ( Substance substance )
            : this ( substance.Id, substance.SubstanceClassId, substance.GetPrimaryName(), substance.SubstanceClassName )
        {
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Excluded from `[Serializable]` binary serialization. It only carries data-contract
        /// extension data.
        /// </summary>
        [ NonSerialized ]
        private ExtensionDataObject extension_data;


        public virtual ExtensionDataObject ExtensionData
        {
            get
            {
                return extension_data;
            }
            set
            {
                extension_data = value;
            }
        }

        #endregion
    }
}
