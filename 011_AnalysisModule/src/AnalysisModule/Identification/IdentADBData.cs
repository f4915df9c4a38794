/*
 * Holds the data for an identification database build, loaded from the files named in
 * IdentADBArgs. The constructor reads the substance structure and asks the concrete subclass to
 * supply the model structure. It rejects the pair unless the model structure names the same
 * substance structure GUID. It then takes the locale, application GUID, application ID and
 * creation time from the model structure.
 */
using System;
using System.Text;
using Obrinex.AnalysisModule.Access;
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Chemometrics.CID.SubstanceStructure;
using static Obrinex.Common.Cryptography.StandardAes;
using Obrinex.Common.I18n;
using Obrinex.Common.LogWriter;
using Obrinex.Unix;

namespace Obrinex.AnalysisModule.Identification
{
    public abstract class IdentADBData : ADBData
    {
        public IdentADBData(IdentADBArgs ident_args, CryptorArgs cryptor_args, bool create_not_measurable_substances, bool allow_only_one_model) :
            base(ident_args, cryptor_args, allow_only_one_model)

        {
            this.CreateNotMeasurableSubstances = create_not_measurable_substances;
            // Order matters here. The substance structure is read first, then
            // InitializeModelStructure must set ModelStructure, because the GUID check below
            // dereferences both.
            this.InitializeSubstanceSturcutures();
            this.InitializeModelStructure();

            if (this.SubstanceStructure.Guid != this.ModelStructure.SubstanceStructureGuid)
            {
                throw new Exception(Catalog.GetString("Substance Structure has invalid GUID."));
            }

            // These overridden values are copied only after the GUID check, so they always come
            // from a model structure that matches the loaded substance structure.
            this.Locale = this.ModelStructure.Locale;
            this.ApplicationGuid = this.ModelStructure.ModelStructureGuid;
            this.ApplicationId = this.ModelStructure.IdentModuleVersion;
            this.CreationTime = this.ModelStructure.CreationTimestamp;
        }

        public override AnalysisType AnalysisType { get; protected set; } = AnalysisType.Identification;

        private IdentADBArgs IdentADBArgs => (IdentADBArgs)this.Args;

        public string ValidationDocDir => this.IdentADBArgs.ValidationDocDir;

        public bool CreateNotMeasurableSubstances { get; private set; }

        public Obrinex.Chemometrics.CID.ModelStructure.Structure ModelStructure { get; protected set; }

        public Obrinex.Chemometrics.CID.SubstanceStructure.Structure SubstanceStructure { get; private set; }

        public override CatalogLocale.LocaleType Locale { get; protected set; }

        public override DateTime CreationTime { get; protected set; }

        public override Guid ApplicationGuid { get; protected set; }

        public override string ApplicationId { get; protected set; }

        /// <summary>
        /// This is called during construction of this class, before any derived constructor body
        /// runs. Overrides can therefore rely only on Args and on what this constructor has already
        /// set.
        /// </summary>
        protected abstract void InitializeModelStructure();

        private void InitializeSubstanceSturcutures()
        {
            LogWriter.AddEntry(LogType.Debug, Catalog.GetString("Initializing substance structure ..."), true);
            this.SubstanceStructure = Obrinex.Chemometrics.CID.SubstanceStructure.Structure.Read(this.IdentADBArgs.SubstanceStructureFile);
        }
    }
}
