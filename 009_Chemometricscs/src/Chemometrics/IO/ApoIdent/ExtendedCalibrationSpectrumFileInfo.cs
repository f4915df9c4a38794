/*
 * Wraps a calibration spectrum file and fills in its identity from the file name and the shared
 * substance structure. Create returns an instance only when the name matches one of the
 * CalibrationExpressions, and null otherwise; ReadSpectrumSpecificData then splits the name and
 * looks the sample up.
 */
using System.IO;
using System.Text.RegularExpressions;

using Obrinex.Spectroscopy;
using Obrinex.Unix;

namespace Obrinex.Chemometrics.IO.ApoIdent;

public class ExtendedCalibrationSpectrumFileInfo : ExtendedSpectrumFileInfo
{
    #region public API

    public static ExtendedCalibrationSpectrumFileInfo? Create(FileInfo file)
    {
        foreach (var expression in CalibrationExpressions)
        {
            if (expression.Match(file.Name).Success)
            {
                return new ExtendedCalibrationSpectrumFileInfo(file);
            }
        }

        return null;
    }

    public static ExtendedCalibrationSpectrumFileInfo? Create(string file)
    {
        return Create(new FileInfo(file));
    }
    #endregion
    #region implementation

    protected ExtendedCalibrationSpectrumFileInfo(FileInfo csv_file) : base(csv_file)
    {
    }

    protected override void ReadSpectrumSpecificData(Spectrum spectrum)
    {
        // Reading the Sequence/Spectrum Id from the file name is part of the spectrumless search and just added
        // for convenience
        var split = Path.GetFileNameWithoutExtension(this.File.Name).Split('_');

        this.SampleId   = split[0];
        this.SequenceId = split[0] + "_" + split[1];
        this.SpectrumName = split[0] + "_" + split[1] + "_" + split[2];

        // The static SubstanceStructure must be set before this runs. An unknown sample marks the
        // file Undocumented and stops before any substance lookup, leaving name, batch and
        // supplier unset.
        if (!ExtendedSpectrumFileInfo.SubstanceStructure!.ContainsSample(this.SampleId))
        {
            this.FileStatus = SpectrumFileStatusType.Undocumented;
            this.Comment    = string.Format(Catalog.GetString("Cannot find Sample ID {0} in Substance Structure."), this.SampleId);
            return;
        }

        this.SubstanceId = ExtendedSpectrumFileInfo.SubstanceStructure.GetSubstanceId(this.SampleId);

        var substance = ExtendedSpectrumFileInfo.SubstanceStructure.GetSubstance(this.SubstanceId);
        var sample    = ExtendedSpectrumFileInfo.SubstanceStructure.GetSample(this.SampleId);

        this.SubstanceName = substance.GetPrimaryName();
        this.BatchNumber   = sample.BatchNumber;
        this.Supplier      = sample.Supplier;
    }

    #endregion
    #region properties

    public string SampleId { get; protected set; }

    public string? SequenceId { get; private set; }

    public override string? SpectrumName { get; protected set; }

    #endregion
}
