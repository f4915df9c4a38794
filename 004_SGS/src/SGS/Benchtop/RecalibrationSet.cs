/*
 * Holds a dark, a white and an oxid spectrum for one probe type, plus an averaging count. Each
 * non-null spectrum passed to a setter is stamped with the set's probe type. The copying
 * constructor clones all three spectra from a complete set.
 */
using System;
using System.Text;

using Obrinex.Spectroscopy;
using Obrinex.Unix;

namespace Obrinex.SGS.Benchtop
{
  public class RecalibrationSet
  {
    #region Private data

    private Spectrum dark;
    private Spectrum white;
    private Spectrum oxid;

    #endregion



    #region Constructor

    public RecalibrationSet(ProbeType prope_type)
    {
      ProbeType = prope_type;
    }


    /// <summary>
    /// Chaining to the first constructor sets ProbeType before the setters run. The cloned spectra
    /// therefore take prope_type, not the source set's probe type.
    /// </summary>
    public RecalibrationSet(RecalibrationSet recalibration_set, ProbeType prope_type) : this(prope_type)
    {
      // Checking completeness first keeps the Clone calls below from running on a null spectrum.
      if (!recalibration_set.IsComplete)
        throw new Exception(Catalog.GetString("Recalibration set is not complete"));

      Dark = recalibration_set.Dark.Clone();
      White = recalibration_set.White.Clone();
      Oxid = recalibration_set.Oxid.Clone();
    }

    #endregion



    #region Public properties

    /// <summary>
    /// The set is complete only when none of the three spectra is null.
    /// </summary>
    public bool IsComplete
    {
      get
      {
        if (Dark is null) return false;
        if (White is null) return false;
        if (Oxid is null) return false;

        return true;
      }
    }


    public ProbeType ProbeType { get; private set; }


    public Spectrum Dark
    {
      get { return dark; }

      set
      {
        dark = value;
        if (dark is not null)
          dark.ProbeType = ProbeType;
      }
    }


    public Spectrum White
    {
      get { return white; }

      set
      {
        white = value;
        if (white is not null)
          white.ProbeType = ProbeType;
      }
    }


    public Spectrum Oxid
    {
      get { return oxid; }

      set
      {
        oxid = value;
        if (oxid is not null)
          oxid.ProbeType = ProbeType;
      }
    }


    public ushort Average
    {
      get;
      set;
    }

    #endregion
  }
}
