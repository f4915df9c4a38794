/*
 * Groups white, black and transflectance spectra with an averaging count. Every non-null spectrum
 * assigned to a property is stamped with the probe type fixed by the constructor.
 */
using Obrinex.Spectroscopy;

namespace Obrinex.SGS.Benchtop
{
  public class ReferencingSet
  {
    private Spectrum white;
    private Spectrum black;
    private Spectrum transflectance;

    public ReferencingSet(ProbeType probe_type)
    {
      ProbeType = probe_type;
    }

    public Spectrum White
    {
      get { return white; }

      set
      {
        // A null value is stored as given and clears the slot without touching any spectrum.
        white = value;
        if (white is not null)
          white.ProbeType = ProbeType;
      }
    }

    public Spectrum Black
    {
      get { return black; }

      set
      {
        black = value;
        if (black is not null)
          black.ProbeType = ProbeType;
      }
    }

    public Spectrum Transflectance
    {
      get { return transflectance; }

      set
      {
        transflectance = value;
        if (transflectance is not null)
          transflectance.ProbeType = ProbeType;
      }
    }


    public ProbeType ProbeType { get; private set; }

    public ushort Average
    {
      get;
      set;
    }
  }
}
