using System;
using System.IO;
using System.Text.RegularExpressions;

using Obrinex.Spectroscopy;
using Obrinex.Unix;

namespace Obrinex.Chemometrics.IO.ApoIdent;

public class ExtendedCustomerSpectrumFileInfo : ExtendedSpectrumFileInfo
{
    #region public API

    /// <summary>
    /// Picks this type by file name alone. Null means no customer expression matched.
    /// </summary>
    public static ExtendedCustomerSpectrumFileInfo? Create(FileInfo file)
    {
        foreach (var expression in CustomerExpressions)
        {
            if (expression.Match(file.Name).Success)
            {
                return new ExtendedCustomerSpectrumFileInfo(file);
            }
        }

        return null;
    }

    public static ExtendedCustomerSpectrumFileInfo? Create(string file)
    {
        return Create(new FileInfo(file));
    }
    #endregion
    #region implementation

    protected ExtendedCustomerSpectrumFileInfo(FileInfo csv_file) : base(csv_file)
    {
    }

    protected override void ReadSpectrumSpecificData(Spectrum spectrum)
    {
        // Malformed content throws rather than setting a status, so the caller has to handle the
        // exception.
        if (!spectrum.xIsValidCustomerSpectrum())
        {
            throw new Exception(Catalog.GetString("Spectrum is an invalid or malformed customer spectrum."));
        }

        // Check if ID is sample-id or substance-id
        var id = spectrum.xSelectedId();
        // The selected id may be a sample id or a substance id. A sample id is resolved to its
        // substance, and a sample match wins if the id exists as both.
        if (ExtendedSpectrumFileInfo.SubstanceStructure!.ContainsSample(id))
        {
            this.SubstanceId = ExtendedSpectrumFileInfo.SubstanceStructure.GetSubstanceId(id);
        }
        else if (ExtendedSpectrumFileInfo.SubstanceStructure.ContainsSubstance(id))
        {
            this.SubstanceId = id;
        }
        else
        {
            // An unknown id marks the file Undocumented and returns before the names, the spectrum
            // fields and SpectrumName are filled.
            this.FileStatus = SpectrumFileStatusType.Undocumented;
            this.Comment    = string.Format(Catalog.GetString("Cannot find sample/substance-id {0} in given substance structure."), id);
            return;
        }

        // add name info
        var substance = ExtendedSpectrumFileInfo.SubstanceStructure.GetSubstance(this.SubstanceId);
        this.SubstanceName  = substance.GetPrimaryName();
        this.SubstanceClass = ExtendedSpectrumFileInfo.SubstanceStructure.GetSubstanceClassName(substance.SubstanceClassId);

        // read additional spectrum content. Some fields are left empty since the used substance structure already provides identical information.
        this.PositiveIdentified     = spectrum.xPositiveIdentified();
        this.IsZenith               = spectrum.xIsZenith();
        this.SpectrumSoftwareVersion = spectrum.xSoftwareVersion();
        this.BatchNumber            = spectrum.xBatchNumber();
        this.MatchName              = spectrum.xMatchName();
        this.Supplier               = spectrum.xSupplier();
        this.ExpiryDate             = spectrum.xExpiryDate();

        // Only an unknown probe type is replaced; a probe type that is already set is kept.
        if (this.ProbeType == ProbeType.Unknown)
        {
            // Backwards compatibility for spectra which have no info about the measurement device:
            // Older examples are defaulted to Zenith ATR, but DRIFT spectra are acquired with Zenith ATR as well.
            // Assuming DRIFT seems to be the better option from a scientific point in hindsight.
            this.ProbeType = ProbeType.FinderStandard;
        }

        // Set last because ValidationName is built from SubstanceId, which is only known at this
        // point.
        this.SpectrumName = this.ValidationName;
    }

    #endregion
    #region properties

    public string MatchName { get; set; } = string.Empty;

    public string SubstanceClass { get; set; } = string.Empty;

    /// <summary>
    /// Format "&lt;SubstanceId&gt;_yyyy-MM-dd_HH-mm-ss_&lt;SGSNumber&gt;". The blacklist checks
    /// customer spectra by this name, so changing the format changes which entries match.
    /// </summary>
    public string ValidationName => $"{this.SubstanceId}_{this.CreationDate:yyyy-MM-dd_HH-mm-ss}_{this.SGSNumber}";

    public override string? SpectrumName { get; protected set; }

    // The zenith can have different spectral configurations which allow for reconstructions of old spectra.
    public Version? SpectrumSoftwareVersion { get; private set; }

    public bool PositiveIdentified { get; private set; }

    public bool IsZenith { get; set; }

    public SpectrumJobType Job { get; set; }

    public string? RawSpectrumFile { get; set; }

    public DateTime ExpiryDate { get; set; }

    #endregion
}
