/*
 * Immutable record of mirror frequency, sample count and sample rate, which only code in this
 * assembly can create.
 */
namespace Obrinex.SGS.Common
{
	public class AcquisitionInfo
	{
		internal AcquisitionInfo(double mirror_freq, int samples, double sample_rate)
		{
			MirrorFreq = mirror_freq;
			Samples = samples;
			SampleRate = sample_rate;
		}

		public double MirrorFreq { get; }
		public int Samples { get; }
		public double SampleRate { get; }
	}
}
