using System;

namespace Obrinex.Spectroscopy.Math
{
	/// <summary>Static class for Gaussian noise generating methods.</summary>
	public static class NoiseGenerator
	{
		/* ---------------------------------------------------------------------------------------------
		   NoiseGenerator.GenerateWhiteNoise
		   --------------------------------------------------------------------------------------------- */
		
		/// <summary>
		/// Generate Gaussian white noise.
		/// </summary>
		/// <param name="origin">information source for length and ranges</param>
		/// <param name="amplitude">maximum amplitude (=when noise == 1.0)</param>
		/// <param name="smoothness">spatial extent of the generated spectral features in pixels; 0 is a valid 
		/// argument, but unsmoothed generated data points are usually not intresting.</param>
		/// <param name="seed_modifier">
		/// This parameters changes the seed of the pseudo random number generator, hence different values in this
		/// parameter cause different output.
		/// </param>
		/// <param name="use_true_random">
		/// If the "seed_modifier" parameter is unfortunately choosen and the pseudo-random number generator stays in
		/// a cycle, you can use the "use_true_random" parameters to override this behaviour and set the seed to true-random.
		/// </param>
		/// <returns></returns>
		public static DataSet GenerateWhiteNoise(DataSet origin, double amplitude, int smoothness, int seed_modifier, bool use_true_random)
		{
			throw new System.NotSupportedException("Noise generator is not supported anymore.");
		}

		/// <summary>
		/// Generate Gaussian white noise.
		/// </summary>
		/// <param name="origin">information source for length and ranges</param>
		/// <param name="amplitude">maximum amplitude (=when noise == 1.0)</param>
		/// <param name="smoothness">spatial extent of the generated spectral features in pixels; 0 is a valid 
		/// argument, but unsmoothed generated data points are usually not intresting.</param>
		/// <returns></returns>
		public static DataSet GenerateWhiteNoise(DataSet origin, double amplitude, int smoothness)
		{
			// Every short overload passes seed modifier 0 and pseudo-random seeding to the full
			// overload.
			return NoiseGenerator.GenerateWhiteNoise(origin, amplitude, smoothness, 0, false);
		}

		
		/* ---------------------------------------------------------------------------------------------
		   NoiseGenerator.AddWhiteNoise
		   --------------------------------------------------------------------------------------------- */
		
		/// <summary>
		/// Add Gaussian white noise.
		/// </summary>
		/// <param name="origin">information source for signal; reference spectra will not be considered</param>
		/// <param name="amplitude">maximum amplitude (=when noise == 1.0)</param>
		/// <param name="smoothness">spatial extent of the generated spectral features in pixels; 0 is a valid 
		/// argument, but unsmoothed generated data points are usually not intresting.</param>
		/// <param name="seed_modifier">
		/// This parameters changes the seed of the pseudo random number generator, hence different values in this
		/// parameter cause different output.
		/// </param>
		/// <param name="use_true_random">
		/// If the "seed_modifier" parameter is unfortunately choosen and the pseudo-random number generator stays in
		/// a cycle, you can use the "use_true_random" parameters to override this behaviour and set the seed to true-random.
		/// </param>
		/// <returns>the origin DataSet plus white noise</returns>
		public static DataSet AddWhiteNoise(DataSet origin, double amplitude, int smoothness, int seed_modifier, bool use_true_random)
		{
			// The noise is built from the same DataSet it is added to, so both operands share its
			// length and ranges. A plain DataSet carries no reference, so none is involved.
			return origin + NoiseGenerator.GenerateWhiteNoise(origin, amplitude, smoothness, seed_modifier, use_true_random);
		}

		/// <summary>
		/// Add Gaussian white noise.
		/// </summary>
		/// <param name="origin">information source for signal; reference spectra will not be considered</param>
		/// <param name="amplitude">maximum amplitude (=when noise == 1.0)</param>
		/// <param name="smoothness">spatial extent of the generated spectral features in pixels; 0 is a valid 
		/// argument, but unsmoothed generated data points are usually not intresting.</param>		
		/// <returns>the origin DataSet plus white noise</returns>
		public static DataSet AddWhiteNoise(DataSet origin, double amplitude, int smoothness)
		{
			// This behaves like the full overload with seed modifier 0 and pseudo-random seeding.
			return origin + NoiseGenerator.GenerateWhiteNoise(origin, amplitude, smoothness);
		}

		/* ---------------------------------------------------------------------------------------------
		   NoiseGenerator.GenerateWhiteNoise for Spectrum
		   --------------------------------------------------------------------------------------------- */
		
		/// <summary>
		/// Generate Gaussian white noise.
		/// </summary>
		/// <param name="origin">information source for length and ranges; reference spectra will be honoured</param>
		/// <param name="amplitude">maximum amplitude (=when noise == 1.0)</param>
		/// <param name="smoothness">spatial extent of the generated spectral features in pixels; 0 is a valid 
		/// argument, but unsmoothed generated data points are usually not intresting.</param>
		/// <param name="seed_modifier">
		/// This parameters changes the seed of the pseudo random number generator, hence different values in this
		/// parameter cause different output.
		/// </param>
		/// <param name="use_true_random">
		/// If the "seed_modifier" parameter is unfortunately choosen and the pseudo-random number generator stays in
		/// a cycle, you can use the "use_true_random" parameters to override this behaviour and set the seed to true-random.
		/// </param>
		/// <returns>the origin DataSet plus white noise</returns>
		public static DataSet GenerateWhiteNoise(Spectrum origin, double amplitude, int smoothness, int seed_modifier, bool use_true_random)
		{
			// With a reference, its intensity is summed into the signal intensity first, so the
			// DataSet handed on reflects both. Without a reference, the signal intensity is used
			// on its own.
			DataSet cmb;

			cmb = origin.Intensity;
			if (origin.HasReference) {
				cmb = cmb + origin.Reference.Intensity;
			}

			// seed_modifier and use_true_random are passed on unchanged, so for the same arguments
			// this overload seeds like the DataSet one.
			return NoiseGenerator.GenerateWhiteNoise(cmb, amplitude, smoothness, seed_modifier, use_true_random);
		}

		/// <summary>
		/// Generate Gaussian white noise.
		/// </summary>
		/// <param name="origin">information source for length and ranges; reference spectra will be honoured</param>
		/// <param name="amplitude">maximum amplitude (=when noise == 1.0)</param>
		/// <param name="smoothness">spatial extent of the generated spectral features in pixels; 0 is a valid 
		/// argument, but unsmoothed generated data points are usually not intresting.</param>
		/// <returns>the origin DataSet plus white noise</returns>
		public static DataSet GenerateWhiteNoise(Spectrum origin, double amplitude, int smoothness)
		{
			// This behaves like the full overload with seed modifier 0 and pseudo-random seeding.
			return NoiseGenerator.GenerateWhiteNoise(origin, amplitude, smoothness, 0, false);
		}

		/* ---------------------------------------------------------------------------------------------
		   NoiseGenerator.GenerateWhiteNoiseSpectrum
		   --------------------------------------------------------------------------------------------- */
		
		/// <summary>
		/// Generate Gaussian white noise.
		/// </summary>
		/// <param name="origin">information source for length and ranges; reference spectra will be honoured</param>
		/// <param name="amplitude">maximum amplitude (=when noise == 1.0)</param>
		/// <param name="smoothness">spatial extent of the generated spectral features in pixels; 0 is a valid 
		/// argument, but unsmoothed generated data points are usually not intresting.</param>
		/// <param name="seed_modifier">
		/// This parameters changes the seed of the pseudo random number generator, hence different values in this
		/// parameter cause different output.
		/// </param>
		/// <param name="use_true_random">
		/// If the "seed_modifier" parameter is unfortunately choosen and the pseudo-random number generator stays in
		/// a cycle, you can use the "use_true_random" parameters to override this behaviour and set the seed to true-random.
		/// </param>
		/// <returns>spectrum with pure white noise</returns>
		public static Spectrum GenerateWhiteNoiseSpectrum(Spectrum origin, double amplitude, int smoothness, int seed_modifier, bool use_true_random)
		{
			Spectrum rvl;

			// dcom is kept only for its spread, which becomes the noise level of the dark
			// intensity. Its values never reach the returned spectrum.
			DataSet dcom;

			// The result starts as a clone of origin, and every later assignment targets rvl,
			// never origin. Only the raw intensity, the reference and the dark intensity are
			// replaced; everything else stays as cloned.
			rvl = origin.Clone();

			// ### white noise only, don't base anything on the raw intensity
			dcom = NoiseGenerator.GenerateWhiteNoise(origin.RawIntensity, amplitude, smoothness, seed_modifier, use_true_random);

			// ### add both signal and reference to the noise 
			rvl.RawIntensity = NoiseGenerator.GenerateWhiteNoise(origin, amplitude, smoothness, seed_modifier, use_true_random);
			// The reference is replaced by a clone carrying fresh noise rather than written into
			// in place. Its noise comes from origin.Reference, not from the signal.
			if (origin.HasReference) {
				Spectrum reference;

				reference = rvl.Reference.Clone();
				reference.RawIntensity = NoiseGenerator.GenerateWhiteNoise(origin.Reference, amplitude, smoothness, seed_modifier, use_true_random);
				rvl.Reference = reference;
			}

			// ### set the noise level in the dark intensity
			rvl.DarkIntensity = new DarkIntensity(origin.DarkIntensity.Intensity, dcom.YSigma());

			// The dark intensity keeps origin's dark values and takes only the sigma of dcom as
			// its noise level.
			return rvl;
		}

		/// <summary>
		/// Generate Gaussian white noise.
		/// </summary>
		/// <param name="origin">information source for length and ranges; reference spectra will be honoured</param>
		/// <param name="amplitude">maximum amplitude (=when noise == 1.0)</param>
		/// <param name="smoothness">spatial extent of the generated spectral features in pixels; 0 is a valid 
		/// argument, but unsmoothed generated data points are usually not intresting.</param>
		/// <returns>spectrum with pure white noise</returns>
		public static Spectrum GenerateWhiteNoiseSpectrum(Spectrum origin, double amplitude, int smoothness)
		{
			// This behaves like the full overload with seed modifier 0 and pseudo-random seeding.
			return GenerateWhiteNoiseSpectrum(origin, amplitude, smoothness, 0, false);
		}

		/* ---------------------------------------------------------------------------------------------
		   NoiseGenerator.AddWhiteNoise for Spectrum
		   --------------------------------------------------------------------------------------------- */
		
		/// <summary>
		/// Add Gaussian white noise.
		/// </summary>
		/// <param name="origin">information source for length and ranges; reference spectra will be honoured</param>
		/// <param name="amplitude">maximum amplitude (=when noise == 1.0)</param>
		/// <param name="smoothness">spatial extent of the generated spectral features in pixels; 0 is a valid 
		/// argument, but unsmoothed generated data points are usually not intresting.</param>
		/// <param name="seed_modifier">
		/// This parameters changes the seed of the pseudo random number generator, hence different values in this
		/// parameter cause different output.
		/// </param>
		/// <param name="use_true_random">
		/// If the "seed_modifier" parameter is unfortunately choosen and the pseudo-random number generator stays in
		/// a cycle, you can use the "use_true_random" parameters to override this behaviour and set the seed to true-random.
		/// </param>
		/// <returns>the origin spectrum plus white noise</returns>
		public static Spectrum AddWhiteNoise(Spectrum origin, double amplitude, int smoothness, int seed_modifier, bool use_true_random)
		{
			Spectrum rvl;
			Spectrum com;

			// All assignments below target rvl, not origin's properties.
			rvl = origin.Clone();
			// com holds pure noise for the signal and the reference, plus the noise level in its
			// dark intensity.
			com = NoiseGenerator.GenerateWhiteNoiseSpectrum(origin, amplitude, smoothness, seed_modifier, use_true_random);

			// The dark intensity, including its noise level, is taken from com rather than kept
			// from origin, so it describes the added noise.
			rvl.DarkIntensity = new DarkIntensity(com.DarkIntensity);
			rvl.RawIntensity = new DataSet(rvl.RawIntensity) + new DataSet(com.RawIntensity);
			// A reference receives noise only when both rvl and com have one. Otherwise the
			// reference stays as cloned.
			if (rvl.HasReference && com.HasReference) {
				Spectrum reference;

				reference = rvl.Reference;
				reference.RawIntensity = new DataSet(reference.RawIntensity) + new DataSet(com.Reference.RawIntensity);
				rvl.Reference = reference;
			}

			// The result goes back through the Spectrum copy constructor rather than as rvl
			// itself.
			return new Spectrum(rvl);
		}

		/// <summary>
		/// Add Gaussian white noise.
		/// </summary>
		/// <param name="origin">information source for length and ranges; reference spectra will be honoured</param>
		/// <param name="amplitude">maximum amplitude (=when noise == 1.0)</param>
		/// <param name="smoothness">spatial extent of the generated spectral features in pixels; 0 is a valid 
		/// argument, but unsmoothed generated data points are usually not intresting.</param>
		/// <returns>the origin spectrum plus white noise</returns>
		public static Spectrum AddWhiteNoise(Spectrum origin, double amplitude, int smoothness)
		{
			// This behaves like the full overload with seed modifier 0 and pseudo-random seeding.
			return NoiseGenerator.AddWhiteNoise(origin, amplitude, smoothness, 0, false);
		}
	}
}
