/*
 * Holds one sample spectrum and, when it is assigned, stamps it with the set's probe type and a
 * fluid or solid specimen type.
 */
using Obrinex.Spectroscopy;


namespace Obrinex.SGS.Benchtop
{
  public class SampleSet
  {
    private Spectrum sample;

    public SampleSet(ProbeType probe_type)
    {
      ProbeType = probe_type;
    }


    public Spectrum Sample
    {
      get { return sample; }

      set
      {
        sample = value;
        if (sample is not null)
        {
          sample.ProbeType = ProbeType;
          // IsFluid is read only at assignment. Set it before Sample, because changing it later
          // leaves the stored spectrum's type unchanged.
          sample.SpectrumType = IsFluid ? SpectrumType.FluidSpecimen : SpectrumType.SolidSpecimen;
        }
      }
    }

    public bool IsFluid
    {
      get;
      set;
    }

    public ushort Averaging
    {
      get;
      set;
    }


    public ProbeType ProbeType { get; private set; }
  }
}
