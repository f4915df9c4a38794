/*
 * Abstract metadata for one spectrum CSV file. The constructor reads the file once: it takes
 * serial, timestamp, probe type and spectrometer type, lets the subclass read its own fields, then
 * works out the acquisition type. Any failure marks the file as Unreadable and stores the reason
 * in Comment instead of throwing. CreateInstance tries the calibration form first, then the
 * customer form. A static substance structure, set under a semaphore, is shared by all instances
 * and gives the fallback for customer acquisition types. CompareTo orders files by id length, then
 * file name, then full path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Obrinex.Chemometrics.CID.SubstanceStructure;
using Obrinex.Common.RegularExpressions;
using Obrinex.SGS.Benchtop.FinderSetup;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.IO;
using Catalog = Obrinex.Unix.Catalog;

namespace Obrinex.Chemometrics.IO.ApoIdent
{
    public abstract class ExtendedSpectrumFileInfo : IComparable<ExtendedSpectrumFileInfo>
    {
        /// <summary>
        /// Stands in for a missing id in CompareTo so the length comparison still has a value.
        /// </summary>
        private const string EMPTY_FILE_ID = "EMPTY_FILE_ID";

        private string comment;

        private string exclude_comments;

        protected static Structure SubstanceStructure { get; set; }

        /// <summary>
        /// Characters stripped from both ends of Comment and ExcludeComments by their setters.
        /// </summary>
        private char[] TrimChars { get; set; } = new[] { ' ', '\t', '\r', '\n' };

        /// <summary>
        /// File name patterns for customer spectra; these match the customer search patterns in
        /// ExtendedSpectrumReader.Configuration.
        /// </summary>
        protected static Regex[] CustomerExpressions = {
            new Regex(GlobalRegex.xCompleteWithCsvExtension(".+__.+__.+")), new Regex(GlobalRegex.xCompleteWithCsvExtension(GlobalRegex.SpectrumRegex.CustomerValidationFilename))
        };

        protected static Regex[] CalibrationExpressions = {
            new Regex(GlobalRegex.xCompleteWithCsvExtension(GlobalRegex.SpectrumRegex.SpectrumId))
        };

        /// <summary>
        /// A semaphore with a single slot, used as a lock so concurrent SetSubstanceStructure calls
        /// do not race on the static property.
        /// </summary>
        private static Semaphore SubstanceStructureSync { get; set; } = new Semaphore(1, 1);

        /// <summary>
        /// ReadSpectrumSpecificData, an abstract method, is called through Init from here. Any
        /// field a subclass sets in its own constructor body is therefore not yet set when that
        /// method runs.
        /// </summary>
        protected ExtendedSpectrumFileInfo(FileInfo csv_file)
        {
            this.File = csv_file;

            this.Init();
        }

        /// <summary>
        /// The order matters. Common data comes first, then subclass data, which may set
        /// SubstanceId for ReadAcquisitionType. An Undocumented status set by the subclass returns
        /// early: the status stays Undocumented and AcquisitionType keeps its default.
        /// </summary>
        private void Init()
        {
            try
            {
                this.FileStatus = SpectrumFileStatusType.None;
                var spectrum = this.ReadSpectrumData();
                this.ReadSpectrumSpecificData(spectrum);

                if (this.FileStatus == SpectrumFileStatusType.Undocumented)
                    return;

                this.AcquisitionType = this.ReadAcquisitionType(spectrum);
                this.FileStatus = SpectrumFileStatusType.Valid;
            }
            catch (Exception exception)
            {
                this.Comment = string.Format(Catalog.GetString("Cannot read spectrum: {0}"), exception.Message);
                this.FileStatus = SpectrumFileStatusType.Unreadable;
            }
        }

        protected Spectrum ReadSpectrumData()
        {
            var spectrum = CSV.Read(this.File.FullName);
            this.SGSNumber = spectrum.Serial;
            this.CreationDate = spectrum.Timestamp;
            this.ProbeType = spectrum.ProbeType;

            var hardware_version = new FinderVersion(spectrum.HardwareInfo);
            this.SpectrometerType = hardware_version.SpectrometerType;
            return spectrum;
        }

        /// <summary>
        /// Two files with the same serial and timestamp give the same key, and SpectrumComparer
        /// uses this key to detect duplicates. The invariant timestamp text has whole-second
        /// resolution.
        /// </summary>
        public string SpectrumKey => GetSpectrumKey(this.SGSNumber, this.CreationDate);

        /// <summary>
        /// When the calibration factory returns null, the file is not a calibration spectrum and
        /// the customer factory's result is returned as is.
        /// </summary>
        public static ExtendedSpectrumFileInfo CreateInstance(FileInfo file)
        {
            ExtendedSpectrumFileInfo csv_file = ExtendedCalibrationSpectrumFileInfo.Create(file);
            if (csv_file == null)
                csv_file = ExtendedCustomerSpectrumFileInfo.Create(file);

            return csv_file;
        }

        public static string GetSpectrumKey(string serial, DateTime time)
        {
            return serial + "_" + time.ToString(CultureInfo.InvariantCulture);
        }

        public static ExtendedSpectrumFileInfo CreateInstance(string file)
        {
            return CreateInstance(new FileInfo(file));
        }

        /// <summary>
        /// Without replace, only the first non-null structure is kept and later calls have no
        /// effect. With replace, the current value is overwritten. The structure is static, so
        /// every reader and instance sees the same one.
        /// </summary>
        public static void SetSubstanceStructure(Structure substance_structure, bool replace = false)
        {
            SubstanceStructureSync.WaitOne();
            if (replace)
                SubstanceStructure = substance_structure;
            else
            {
                if (SubstanceStructure == null)
                    SubstanceStructure = substance_structure;
            }

            SubstanceStructureSync.Release();
        }

        public string Comment
        {
            get { return this.comment; }
            // A null value is stored as null; anything else is trimmed of spaces, tabs and line
            // breaks.
            set
            {
                this.comment = value;
                if (this.comment != null)
                    this.comment = this.comment.Trim(this.TrimChars);
            }
        }

        public string ExcludeComments
        {
            get { return this.exclude_comments; }
            set
            {
                this.exclude_comments = value;
                if (this.exclude_comments != null)
                    this.exclude_comments = this.exclude_comments.Trim(this.TrimChars);
            }
        }

        public FileInfo File { get; protected set; }

        public ProbeType ProbeType { get; protected set; }

        public string SGSNumber { get; protected set; }

        public DateTime CreationDate { get; protected set; }

        public abstract string SpectrumName { get; protected set; }

        public AcquisitionType AcquisitionType { get; protected set; }

        public SpectrumFileStatusType FileStatus { get; set; }

        public string SubstanceId { get; protected set; }

        public string SubstanceName { get; protected set; }

        public string BatchNumber { get; protected set; }

        public string Supplier { get; protected set; }

        public SpectrometerType SpectrometerType { get; protected set; }

        public Spectrum CachedSpectrum { get; set; }

        public bool IsOnBlackList { get; set; }

        protected abstract void ReadSpectrumSpecificData(Spectrum spectrum);

        /// <summary>
        /// Insert probes need a solid specimen and give SampleInsert. Standard, SD standard and
        /// sample spinner probes map solid to DiffuseReflectance and fluid to Transflectance. Any
        /// other case throws, and Init turns that into Unreadable.
        /// </summary>
        public AcquisitionType ReadAcquisitionType(Spectrum spectrum)
        {
            if (spectrum.ProbeType == ProbeType.FinderInsert || spectrum.ProbeType == ProbeType.FinderSDInsert)
            {
                if (spectrum.SpectrumType == SpectrumType.SolidSpecimen)
                    return AcquisitionType.SampleInsert;

                throw new Exception(string.Format(Catalog.GetString("Spectrum {0} with ProbeType …Insert has invalid SpectrumType {1}."), spectrum.FileInfo.Name, spectrum.SpectrumType));
            }

            if (spectrum.ProbeType == ProbeType.FinderStandard || spectrum.ProbeType == ProbeType.FinderSDStandard || spectrum.ProbeType == ProbeType.FinderSDSampleSpinner)
            {
                if (spectrum.SpectrumType == SpectrumType.SolidSpecimen)
                    return AcquisitionType.DiffuseReflectance;
                if (spectrum.SpectrumType == SpectrumType.FluidSpecimen)
                    return AcquisitionType.Transflectance;

                if (this is ExtendedCustomerSpectrumFileInfo)
                {
                    // This needs SetSubstanceStructure to have been called and SubstanceId to have
                    // been set by ReadSpectrumSpecificData. Transflectance is chosen over diffuse
                    // reflectance when the substance has samples of both.
                    var substance = SubstanceStructure.GetSubstance(this.SubstanceId);

                    if (substance.Samples.Any(x => x.AcquisitionType == AcquisitionType.Transflectance))
                        return AcquisitionType.Transflectance;
                    if (substance.Samples.Any(x => x.AcquisitionType == AcquisitionType.DiffuseReflectance))
                        return AcquisitionType.DiffuseReflectance;

                    throw new Exception(string.Format(Catalog.GetString("Spectrum {0} has invalid spectrum type {1}."), spectrum.FileInfo.Name, spectrum.SpectrumType));
                }

                throw new Exception(string.Format(Catalog.GetString("Spectrum {0} has invalid spectrum type {1}."), spectrum.FileInfo.Name, spectrum.SpectrumType));
            }

            throw new Exception(string.Format(Catalog.GetString("Spectrum {0}: Probe type is not known by SpectrumFileDictionary.ReadAcquisitionType"), spectrum.FileInfo.Name));
        }

        /// <summary>
        /// Calibration files are ordered by SampleId and all others by SubstanceId. Ids are
        /// compared only by length, never by content. For example, "42" sorts before "1234"
        /// whatever the file names are. Equal lengths fall back to the file name and then the full
        /// path, so only the same path compares as 0.
        /// </summary>
        public int CompareTo(ExtendedSpectrumFileInfo other)
        {
            string substance_id = this.SubstanceId;
            if (this is ExtendedCalibrationSpectrumFileInfo)
                substance_id = (this as ExtendedCalibrationSpectrumFileInfo).SampleId;

            if (string.IsNullOrEmpty(substance_id))
                substance_id = EMPTY_FILE_ID;

            string other_substance_id = other.SubstanceId;
            if (other is ExtendedCalibrationSpectrumFileInfo)
                other_substance_id = (other as ExtendedCalibrationSpectrumFileInfo).SampleId;

            if (string.IsNullOrEmpty(other_substance_id))
                other_substance_id = EMPTY_FILE_ID;

            if (substance_id.Length < other_substance_id.Length)
                return -1;
            if (substance_id.Length > other_substance_id.Length)
                return 1;

            var name_compare = string.Compare(this.File.Name, other.File.Name, StringComparison.InvariantCulture);
            if (name_compare == 0)
                return string.Compare(this.File.FullName, other.File.FullName, StringComparison.InvariantCulture);

            return name_compare;
        }
    }
}
