/*
 * Validates reference spectra taken before a measurement against fixed limits and reports the
 * outcome. ReferenceChecks picks a check by the spectrum's probe type and compares mean (and for
 * the insert white also maximum) intensity. On wheel instruments it also correlates the spectrum
 * with the processor's internal white. On failure it calls the save callback, then optionally the
 * failure callback, and then either throws or returns a result object holding the measured values
 * beside their thresholds. The transflectance-insert check hands the work to a private checker
 * that computes reflectance against the external white and runs three criteria in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Processing;
using Obrinex.Unix;

namespace Obrinex.Spectroscopy.ReferenceChecks
{
	using Math = System.Math;

	/// <summary>
	/// Carries the transflectance-insert measurements next to the limits they were checked against,
	/// so a failed check can be reported with numbers. Only the scalar values are data members; the
	/// reflectance curve is kept out of XML and data-contract serialization.
	/// </summary>
	[Serializable]
	[DataContract]
	public class TransflectanceInsertCheckResult : ReferenceCheckResult
	{
		[System.Xml.Serialization.XmlIgnore]
		public DataSet ReflectanceDataSet { get; private set; }

		[DataMember]
		public double MeanReflectance { get; private set; }

		[DataMember]
		public double MaxMeanReflectance { get; private set; }

		[DataMember]
		public double MinMeanReflectance { get; private set; }

		[DataMember]
		public double Rms1 { get; private set; }

		[DataMember]
		public double MaxRms1 { get; private set; }

		[DataMember]
		public double Rms4 { get; private set; }

		[DataMember]
		public double MaxRms4 { get; private set; }

		[DataMember]
		public double Slope { get; private set; }

		[DataMember]
		public double MaxSlope { get; private set; }


		internal TransflectanceInsertCheckResult(
			bool    success,
			Spectrum spectrum,
			Exception exception,
			InstrumentReferenceSystem intrument_reference_system,
			DataSet reflectance_dataset,
			double mean_reflectance,
			double mean_reflectance_max,
			double mean_reflectance_min,
			double rms1,
			double rms1_max,
			double rms4,
			double rms4_max,
			double slope,
			double slope_max
			) : base(success, spectrum, intrument_reference_system, exception)
		{
			// Copies the reflectance data set so the result does not share the checker's curve; a
			// null stays null.
			ReflectanceDataSet = reflectance_dataset == null ? null : new DataSet(reflectance_dataset);

			MeanReflectance    = mean_reflectance;
			MinMeanReflectance = mean_reflectance_min;
			MaxMeanReflectance = mean_reflectance_max;

			Rms1    = rms1;
			MaxRms1 = rms1_max;

			Rms4    = rms4;
			MaxRms4 = rms4_max;

			Slope    = slope;
			MaxSlope = slope_max;
		}
	}


	public class ReferenceChecks
	{
		/// <summary>
		/// Limits for the correlation between a measured white and the internal white: 0.97 by
		/// default, lowered to 0.94 for titanium-dioxide wheels and 0.93 for the sample spinner.
		/// </summary>
		public const          double EXTERNAL_WHITE_CORRELATION_THRESHOLD = 0.97;
		public const          double EXTERNAL_WHITE_CORRELATION_THRESHOLD_TIO2 = 0.94;
		public const          double EXTERNAL_WHITE_CORRELATION_THRESHOLD_SAMPLE_SPINNER = 0.93;
		/// <summary>
		/// Limits on the mean of spectrum.Intensity: white checks fail below their limit, black
		/// checks fail above it, and the insert white also fails when its maximum exceeds 2.0.
		/// </summary>
		public const          double EXTERNAL_WHITE_INTENSITY_MEAN_THRESHOLD = 0.5;
		public const          double EXTERNAL_WHITE_INTENSITY_MEAN_THRESHOLD_SAMPLE_SPINNER = 0.5;
		public const          double EXTERNAL_INSERT_WHITE_INTENSITY_MEAN_THRESHOLD = 0.2;
		public const          double EXTERNAL_INTERT_WHITE_INTENSITY_MAX_THRESHOLD = 2.0;

		public const          double EXTERNAL_BLACK_INTENSITY_MEAN_THRESHOLD = 0.3;

		public const          double FIX2GLASS_WHITE_INTENSITY_MEAN_THRESHOLD = 1.0;

		public const          double FIX2GLASS_BLACK_REFERENCE_MEAN_THRESHOLD = 0.2;

		/// <summary>
		/// Mean reflectance must lie strictly between MIN and MAX. The straight-line fit must not
		/// be both very close (RMS below RMS_1_MAX) and very flat (slope at most SLOPE_MAX). The
		/// degree-4 fit residual must stay below RMS_4_MAX.
		/// </summary>
		public const          double TRANSFLECTANCE_INSERT_REFLECTANCE_MAX = 1.0;
		public const          double TRANSFLECTANCE_INSERT_REFLECTANCE_MIN = 0.4;
		public const          double TRANSFLECTANCE_INSERT_RMS_1_MAX = 0.005;
		public const          double TRANSFLECTANCE_INSERT_RMS_4_MAX = 0.00653;
		public const          double TRANSFLECTANCE_INSERT_SLOPE_MAX = 3.33E-5;

		/// <summary>
		/// Supplies the reference system, wheel version, external white type and, after a cast, the
		/// internal white. Most checks dereference it, so it has to be set before any check runs.
		/// </summary>
		public                SpectrumProcessor SpectrumProcessor { get; set; }

		public bool           CallFailureMethod { get; set; }

		public bool           CallSaveReferenceMethodOnFailure { get; set; }

		/// <summary>
		/// When false, only intensity limits decide the white checks; the correlation is still
		/// computed and reported in the result.
		/// </summary>
		public bool           UseCorrelation { get; set; }

		/// <summary>
		/// When false, a check returns a passing result with NaN values instead of measuring. This
		/// is read by both CheckBlackReference overloads, the sample-insert and sample-spinner
		/// checks, the transflectance check and CheckWhiteReference.
		/// </summary>
		public bool           PlausibilityChecks { get; set; }

		/// <summary>
		/// Called on each failed check with the rejected spectrum, its reference type and error set
		/// to true. It runs before any exception is thrown, so it fires whether the check throws or
		/// returns.
		/// </summary>
		public SaveReferenceHandler         SaveReferenceMethod { get; set; }
		/// <summary>
		/// Invoked after the save callback on black and white failures, only while
		/// CallFailureMethod is true; the transflectance check does not invoke it.
		/// </summary>
		public FailureMathodHandler FailureMethod { get; set; }


		/// <summary>
		/// Leaves SpectrumProcessor null, so it must be assigned before any check that reads it.
		/// </summary>
		public ReferenceChecks() : this(null)
		{
		}


		public ReferenceChecks(SpectrumProcessor spectrum_processor) : this(spectrum_processor, true)
		{
		}


		/// <summary>
		/// Plausibility checks and the failure callback start enabled.
		/// </summary>
		public ReferenceChecks(SpectrumProcessor spectrum_processor, bool use_correlation)
		{
			this.SpectrumProcessor = spectrum_processor;
			this.UseCorrelation    = use_correlation;

			this.PlausibilityChecks = true;
			this.CallFailureMethod  = true;
			this.CallSaveReferenceMethodOnFailure = true;
		}


		/// <summary>
		/// Routes a black reference by probe type. Unknown, standard and insert probes all use the
		/// 0.3 mean limit, and FinderX probes use 0.2. An unsupported probe builds an exception
		/// that is thrown or returned inside a failed result with NaN values.
		/// </summary>
		public BlackReferenceCheckResult CheckBlackReference(Spectrum spectrum, bool throw_exception = true)
		{
			if (this.PlausibilityChecks == false)
			{
				return new BlackReferenceCheckResult(true, spectrum, null, this.SpectrumProcessor.InstrumentReferenceSystem, double.NaN, double.NaN);
			}

			switch (spectrum.ProbeType)
			{
				case ProbeType.Unknown:
				case ProbeType.FinderStandard:
					return this.CheckStandardBlackReference(spectrum, throw_exception);

				case ProbeType.FinderInsert:
				case ProbeType.FinderSDInsert:
				case ProbeType.FinderSDStandard:
				case ProbeType.FinderSDSampleSpinner:
					return this.CheckStandardBlackReference(spectrum, throw_exception);

				case ProbeType.FinderXStandard:
				case ProbeType.FinderXLineScan:
					return this.CheckFix2GlassBlackReference(spectrum, throw_exception);

				default:
					Exception exception;
					exception = new Exception(string.Format(Catalog.GetString("Not supported Probe Type: {0}"), spectrum.ProbeType));

					if (throw_exception)
					{
						throw exception;
					}
					else
					{
						return new BlackReferenceCheckResult(false, spectrum, exception, this.SpectrumProcessor.InstrumentReferenceSystem, double.NaN, double.NaN);
					}
			}
		}

		public BlackReferenceCheckResult CheckStandardBlackReference(Spectrum spectrum, bool throw_exception = true)
		{
			return this.CheckBlackReference(spectrum, EXTERNAL_BLACK_INTENSITY_MEAN_THRESHOLD, throw_exception);
		}

		public BlackReferenceCheckResult CheckFix2GlassBlackReference(Spectrum spectrum, bool throw_exception = true)
		{
			return this.CheckBlackReference(spectrum, FIX2GLASS_BLACK_REFERENCE_MEAN_THRESHOLD, throw_exception);
		}


		/// <summary>
		/// Fails when the mean intensity is above the limit: against 0.3 a mean of 0.35 fails,
		/// while 0.25 passes. A mean exactly at the limit passes. Every result records the measured
		/// mean and the threshold.
		/// </summary>
		public BlackReferenceCheckResult CheckBlackReference(Spectrum spectrum, double intensity_mean_threshold, bool throw_exception = true)
		{
			if (this.PlausibilityChecks == false)
			{
				return new BlackReferenceCheckResult(true, spectrum, null, this.SpectrumProcessor.InstrumentReferenceSystem, double.NaN, double.NaN);
			}

			double intensity_mean = spectrum.Intensity.YMean();
			if (intensity_mean > intensity_mean_threshold)
			{
				// The save callback runs before the failure callback and before the throw, so both
				// still run when the exception propagates.
				this.SaveReferenceMethod?.Invoke(spectrum, SpectrumType.ExternalEmpty, true, String.Empty);

				if (this.CallFailureMethod == true)
				{
					FailureMethod?.Invoke();
				}

				BlackReferenceException exception;
				exception = new BlackReferenceException(Catalog.GetString("Please check the Black Reference as well as the black distance ring and repeat measurement."));

				if (throw_exception)
				{
					throw exception;
				}
				else
				{
					return new BlackReferenceCheckResult(false, spectrum, exception, this.SpectrumProcessor.InstrumentReferenceSystem, intensity_mean, intensity_mean_threshold);
				}
			}

			return new BlackReferenceCheckResult(true, spectrum, null, this.SpectrumProcessor.InstrumentReferenceSystem, intensity_mean, intensity_mean_threshold);
		}


		public Fix2GlassWhiteReferenceCheckResult CheckFix2GlassWhiteReference(Spectrum spectrum, bool throw_exception = true)
		{
			double intensity_mean_threshold = FIX2GLASS_WHITE_INTENSITY_MEAN_THRESHOLD;

			return this.CheckFix2GlassWhiteReference(spectrum, intensity_mean_threshold, throw_exception);
		}


		/// <summary>
		/// Requires a ReferenceBlock processor and otherwise throws, whatever throw_exception says.
		/// The check fails when the mean intensity is below the limit: against 1.0 a mean of 0.9
		/// fails, and exactly 1.0 passes.
		/// </summary>
		public Fix2GlassWhiteReferenceCheckResult CheckFix2GlassWhiteReference(Spectrum spectrum, double intensity_mean_threshold, bool throw_exception = true)
		{
			if (this.SpectrumProcessor.InstrumentReferenceSystem != InstrumentReferenceSystem.ReferenceBlock)
			{
				throw new Exception(Catalog.GetString("Cannot check reference. Invalid reference type."));
			}

			ReferenceBlockProcessor processor = (ReferenceBlockProcessor) this.SpectrumProcessor;

			double intensity_mean = spectrum.Intensity.YMean();
			if (intensity_mean < intensity_mean_threshold)
			{
				this.SaveReferenceMethod?.Invoke(spectrum, SpectrumType.ExternalWhite, true, String.Empty);

				if (this.CallFailureMethod == true)
				{
					FailureMethod?.Invoke();
				}

				WhiteReferenceException exception;
				exception = new WhiteReferenceException(Catalog.GetString("Invalid White Reference. Please make sure the light source is not damaged."));

				if (throw_exception)
				{
					throw exception;
				}
				else
				{
					return new Fix2GlassWhiteReferenceCheckResult(false, spectrum, exception, processor.InstrumentReferenceSystem, intensity_mean, intensity_mean_threshold);
				}
			}

			return new Fix2GlassWhiteReferenceCheckResult(true, spectrum, null, processor.InstrumentReferenceSystem, intensity_mean, intensity_mean_threshold);
		}


		/// <summary>
		/// Starts from the 0.97 correlation limit, lowered to 0.94 for a titanium-dioxide wheel,
		/// and pairs it with a mean limit of 0.2 and a maximum limit of 2.0.
		/// </summary>
		public SampleInsertWhiteReferenceCheckResult CheckSampleInsertWhiteReference(Spectrum spectrum, bool throw_exception = true)
		{
			double intensity_max  = EXTERNAL_INTERT_WHITE_INTENSITY_MAX_THRESHOLD;
			double correlation    = EXTERNAL_WHITE_CORRELATION_THRESHOLD;

			if (this.SpectrumProcessor.ReferenceWheelVersion == ReferenceWheelVersion.TitaniumDioxide)
			{
				correlation = EXTERNAL_WHITE_CORRELATION_THRESHOLD_TIO2;
			}

			double intensity_mean = EXTERNAL_INSERT_WHITE_INTENSITY_MEAN_THRESHOLD;

			return this.CheckSampleInsertWhiteReference(spectrum, correlation, intensity_mean, intensity_max, throw_exception);
		}


		/// <summary>
		/// Needs a ReferenceWheel processor, whose internal white is the comparison spectrum; any
		/// other reference system throws regardless of throw_exception.
		/// </summary>
		public SampleInsertWhiteReferenceCheckResult CheckSampleInsertWhiteReference(Spectrum spectrum, double correlation_threshold, double intensity_mean_threshold, double intensity_max_threshold, bool throw_exception = true)
		{ 
			if (this.PlausibilityChecks == false)
			{
				return new SampleInsertWhiteReferenceCheckResult(true, spectrum, null, this.SpectrumProcessor.InstrumentReferenceSystem, null, null, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
			}

			if (this.SpectrumProcessor.InstrumentReferenceSystem != InstrumentReferenceSystem.ReferenceWheel)
			{
				throw new Exception(Catalog.GetString("Cannot check reference. Invalid reference type."));
			}

			ReferenceWheelProcessor processor = (ReferenceWheelProcessor) this.SpectrumProcessor;

			// Pairs each raw intensity of the measured white with the internal white's raw
			// intensity at the same index and takes the correlation of those pairs.
			DataSet white_corr_data = new DataSet(spectrum.RawIntensity.Y, processor.InternalWhite.RawIntensity.Y);
			double  white_corr      = white_corr_data.Corr();
			// The correlation is printed only in throwing mode.
			if (throw_exception)
			{
				Console.WriteLine("White Reference (Standard) correlation: " + white_corr);
			}
			
			double intensity_mean = spectrum.Intensity.YMean();
			double intensity_max  = spectrum.Intensity.YMax();

			// Correlation counts only when UseCorrelation is set; the intensity limits always
			// apply. With the default limits, correlation 0.98, mean 0.5 and maximum 2.1 still
			// fails, because the maximum is above 2.0.
			if (
				(white_corr < correlation_threshold && this.UseCorrelation == true) ||
				(intensity_mean < intensity_mean_threshold || intensity_max > intensity_max_threshold)
				)
			{
				this.SaveReferenceMethod?.Invoke(spectrum, SpectrumType.ExternalWhite, true, String.Empty);

				if (this.CallFailureMethod == true)
				{
					FailureMethod?.Invoke();
				}

				WhiteReferenceException exception;
				exception = new WhiteReferenceException(Catalog.GetString("Please check the White Reference with sample insert as well as the black distance ring and repeat the measurement."));
				if (throw_exception)
				{
					throw exception;
				}
				else
				{
					return new SampleInsertWhiteReferenceCheckResult(false, spectrum, exception, processor.InstrumentReferenceSystem, processor.InternalWhite, white_corr_data, white_corr, correlation_threshold, intensity_mean, intensity_mean_threshold, intensity_max, intensity_max_threshold);
				}
			}

			return new SampleInsertWhiteReferenceCheckResult(true, spectrum, null, processor.InstrumentReferenceSystem, processor.InternalWhite, white_corr_data, white_corr, correlation_threshold, intensity_mean, intensity_mean_threshold, intensity_max, intensity_max_threshold);
		}


		/// <summary>
		/// Sample-spinner whites use the 0.93 correlation limit, replaced by 0.94 on a
		/// titanium-dioxide wheel, and a mean limit of 0.5; no maximum limit applies.
		/// </summary>
		public SampleSpinnerWhiteReferenceCheckResult CheckSampleSpinnerWhiteReference(Spectrum spectrum, bool throw_exception = true)
		{
			double correlation    = EXTERNAL_WHITE_CORRELATION_THRESHOLD_SAMPLE_SPINNER;

			if (this.SpectrumProcessor.ReferenceWheelVersion == ReferenceWheelVersion.TitaniumDioxide)
			{
				correlation = EXTERNAL_WHITE_CORRELATION_THRESHOLD_TIO2;
			}

			double intensity_mean = EXTERNAL_WHITE_INTENSITY_MEAN_THRESHOLD_SAMPLE_SPINNER;

			return this.CheckSampleSpinnerWhiteReference(spectrum, correlation, intensity_mean, throw_exception);
		}


		public SampleSpinnerWhiteReferenceCheckResult CheckSampleSpinnerWhiteReference(Spectrum spectrum, double correlation_threshold, double intensity_mean_threshold, bool throw_exception = true)
		{ 
			if (this.PlausibilityChecks == false)
			{
				return new SampleSpinnerWhiteReferenceCheckResult(true, spectrum, null, this.SpectrumProcessor.InstrumentReferenceSystem, null, null, double.NaN, double.NaN, double.NaN, double.NaN);
			}

			if (this.SpectrumProcessor.InstrumentReferenceSystem != InstrumentReferenceSystem.ReferenceWheel)
			{
				throw new Exception(Catalog.GetString("Cannot check reference. Invalid reference type."));
			}

			ReferenceWheelProcessor processor = (ReferenceWheelProcessor) this.SpectrumProcessor;

			DataSet white_corr_data = new DataSet(spectrum.RawIntensity.Y, processor.InternalWhite.RawIntensity.Y);
			double  white_corr      = white_corr_data.Corr();
			if (throw_exception)
			{
				Console.WriteLine("White Reference (Standard) correlation: " + white_corr);
			}
			
			double intensity_mean = spectrum.Intensity.YMean();
			double intensity_max  = spectrum.Intensity.YMax();

			// The sample-insert rule without the maximum. With UseCorrelation set, a correlation
			// of 0.935 passes against 0.93 but fails against the titanium-dioxide 0.94.
			if (
				(white_corr < correlation_threshold && this.UseCorrelation == true) ||
				(intensity_mean < intensity_mean_threshold)
				)
			{
				this.SaveReferenceMethod?.Invoke(spectrum, SpectrumType.ExternalWhite, true, String.Empty);

				if (this.CallFailureMethod == true)
				{
					FailureMethod?.Invoke();
				}

				WhiteReferenceException exception;
				exception = new WhiteReferenceException(Catalog.GetString("Please check the White Reference with sample insert as well as the black distance ring and repeat the measurement."));
				if (throw_exception)
				{
					throw exception;
				}
				else
				{
					return new SampleSpinnerWhiteReferenceCheckResult(false, spectrum, exception, processor.InstrumentReferenceSystem, processor.InternalWhite, white_corr_data, white_corr, correlation_threshold, intensity_mean, intensity_mean_threshold);
				}
			}

			return new SampleSpinnerWhiteReferenceCheckResult(true, spectrum, null, processor.InstrumentReferenceSystem, processor.InternalWhite, white_corr_data, white_corr, correlation_threshold, intensity_mean, intensity_mean_threshold);
		}



		/// <summary>
		/// Standard white limits are correlation 0.97 (0.94 for titanium dioxide) and mean 0.5.
		/// </summary>
		public StandardWhiteReferenceCheckResult CheckStandardWhiteReference(Spectrum spectrum, bool throw_exception = true)
		{
			double correlation    = EXTERNAL_WHITE_CORRELATION_THRESHOLD;

			if (this.SpectrumProcessor.ReferenceWheelVersion == ReferenceWheelVersion.TitaniumDioxide)
			{
				correlation = EXTERNAL_WHITE_CORRELATION_THRESHOLD_TIO2;
			}

			double intensity_mean = EXTERNAL_WHITE_INTENSITY_MEAN_THRESHOLD;

			return this.CheckStandardWhiteReference(spectrum, correlation, intensity_mean, throw_exception);
		}

		/// <summary>
		/// Applies the same correlation-and-mean rule as the sample-spinner check, against the
		/// internal white of a ReferenceWheel processor.
		/// </summary>
		public StandardWhiteReferenceCheckResult CheckStandardWhiteReference(Spectrum spectrum, double correlation_threshold, double intensity_mean_threshold, bool throw_exception = true)
		{
			if (this.SpectrumProcessor.InstrumentReferenceSystem != InstrumentReferenceSystem.ReferenceWheel)
			{
				throw new Exception(Catalog.GetString("Cannot check reference. Invalid reference type."));
			}

			ReferenceWheelProcessor processor = (ReferenceWheelProcessor) this.SpectrumProcessor;

			DataSet white_corr_data = new DataSet(spectrum.RawIntensity.Y, processor.InternalWhite.RawIntensity.Y);
			double  white_corr      = white_corr_data.Corr();
			if (throw_exception)
			{
				Console.WriteLine("White Reference correlation: " + white_corr);
			}

			double intensity_mean   = spectrum.Intensity.YMean();
			if (
				(white_corr < correlation_threshold && this.UseCorrelation == true) ||
				(intensity_mean < intensity_mean_threshold)
				)
			{
				this.SaveReferenceMethod?.Invoke(spectrum, SpectrumType.ExternalWhite, true, String.Empty);

				if (this.CallFailureMethod == true)
				{
					FailureMethod?.Invoke();
				}

				WhiteReferenceException exception;
				exception = new WhiteReferenceException(Catalog.GetString("Please check the White Reference as well as the black distance ring and repeat measurement."));
				if (throw_exception)
				{
					throw exception;
				}
				else
				{
					return new StandardWhiteReferenceCheckResult(false, spectrum, exception, processor.InstrumentReferenceSystem, processor.InternalWhite, white_corr_data, white_corr, correlation_threshold, intensity_mean, intensity_mean_threshold);
				}
			}

			return new StandardWhiteReferenceCheckResult(true, spectrum, null, processor.InstrumentReferenceSystem, processor.InternalWhite, white_corr_data, white_corr, correlation_threshold, intensity_mean, intensity_mean_threshold);
		}


		public TransflectanceInsertCheckResult CheckTransflectanceInsert(Spectrum transflectance_reference_spectrum, Spectrum ext_white_spectrum, DarkIntensity dark_intensity, bool throw_exception = true)
		{
			return this.CheckTransflectanceInsert(
				transflectance_reference_spectrum,
				ext_white_spectrum,
				dark_intensity,
				TRANSFLECTANCE_INSERT_REFLECTANCE_MAX,
				TRANSFLECTANCE_INSERT_REFLECTANCE_MIN,
				TRANSFLECTANCE_INSERT_RMS_1_MAX,
				TRANSFLECTANCE_INSERT_RMS_4_MAX,
				TRANSFLECTANCE_INSERT_SLOPE_MAX,
				throw_exception);
		}

		/// <summary>
		/// Returns a passing result with NaN values when the external white type is not Zenith or
		/// plausibility checks are off. Otherwise it builds a fresh checker with the given limits,
		/// so measured values never carry over between calls.
		/// </summary>
		public TransflectanceInsertCheckResult CheckTransflectanceInsert(
				Spectrum transflectance_reference_spectrum,
				Spectrum ext_white_spectrum,
				DarkIntensity dark_intensity,
				double reflectance_max,
				double reflectance_min,
				double rms_1_max,
				double rms_4_max,
				double slope_max,
				bool   throw_exception = true
				)
		{
			TransflectanceInsertCheckResult result = new TransflectanceInsertCheckResult(
					true, transflectance_reference_spectrum, null,
					this.SpectrumProcessor?.InstrumentReferenceSystem ?? InstrumentReferenceSystem.Unknown,
					null, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);

			if (this.SpectrumProcessor.ExternalWhiteReferenceType != ExternalWhiteReferenceType.Zenith)
			{
				return result;
			}

			if (this.PlausibilityChecks == false)
			{
				return result;
			}

			TransflectanceInsertChecker checker = new TransflectanceInsertChecker(reflectance_max, reflectance_min, rms_1_max, rms_4_max, slope_max);
			bool success = checker.Check(transflectance_reference_spectrum, ext_white_spectrum, dark_intensity);
			Exception exception = null;
			if (!success)
			{
				// Saves the insert spectrum as an ExternalFluidWhite reference before throwing.
				// The message comes from whichever criterion failed first.
				this.SaveReferenceMethod?.Invoke(transflectance_reference_spectrum, SpectrumType.ExternalFluidWhite, true, String.Empty);
				exception = new InvalidTransflectReferenceException(checker.LastExceptionMessage);
				if (throw_exception)
				{
					throw exception;
				}
			}

			// On a failure without throwing, the result holds the values computed up to the
			// failing criterion. Criteria that did not run report 0, the default of the checker's
			// properties.
			result = new TransflectanceInsertCheckResult(
					success, transflectance_reference_spectrum, exception,
					this.SpectrumProcessor.InstrumentReferenceSystem,
					checker.LastReflectanceDataSet,
					checker.LastReflectanceMean,
					reflectance_max,
					reflectance_min,
					checker.LastRms1,
					rms_1_max,
					checker.LastRms4,
					rms_4_max,
					checker.LastSlope,
					slope_max);

			return result;
		}


		/// <summary>
		/// Dispatches a white reference by probe type and reduces the result to a bool. Unknown and
		/// the two standard probes go to the standard check, insert probes to the sample-insert
		/// check, the sample spinner to its own check, and FinderX probes to the fix2glass check.
		/// </summary>
		public bool CheckWhiteReference(Spectrum spectrum, bool throw_exception = true)
		{
			if (this.PlausibilityChecks == false)
			{
				return true;
			}

			switch (spectrum.ProbeType)
			{
				case ProbeType.Unknown:
				case ProbeType.FinderStandard:
				case ProbeType.FinderSDStandard:
					return this.CheckStandardWhiteReference(spectrum, throw_exception);
        
				case ProbeType.FinderInsert:
				case ProbeType.FinderSDInsert:
					return this.CheckSampleInsertWhiteReference(spectrum, throw_exception);

				case ProbeType.FinderSDSampleSpinner:
					return this.CheckSampleSpinnerWhiteReference(spectrum, throw_exception);

				case ProbeType.FinderXStandard:
				case ProbeType.FinderXLineScan:
					return this.CheckFix2GlassWhiteReference(spectrum, throw_exception);

				default:
					if (throw_exception)
					{
						throw new Exception(string.Format(Catalog.GetString("Not supported Probe Type: {0}"), spectrum.ProbeType));
					}

					return false;
			}
		}

		public delegate void FailureMathodHandler();

		/// <summary>
		/// In every call made here, error is true and name is empty.
		/// </summary>
		public delegate void SaveReferenceHandler(Spectrum spectrum, SpectrumType spectrum_type, bool error, string name);

		/// <summary>
		/// Runs three reflectance criteria in order and stops at the first failure. It leaves that
		/// failure's message and the values measured so far in the Last* properties for the caller.
		/// </summary>
		private class TransflectanceInsertChecker
		{
			internal const double REFLECTANCE_MIN = 0.4;
			internal const double REFLECTANCE_MAX = 1.0;
			internal const double RMS_1_MAX = 0.005;
			internal const double RMS_4_MAX = 0.00653;
			internal const double SLOPE_MAX = 3.33E-5;

			public double ReflectanceMin { get; private set; }
			public double ReflectanceMax { get; private set; }
			public double Rms1Max { get; private set; }
			public double Rms4Max { get; private set; }
			public double SlopeMax { get; private set; }

			public DataSet LastReflectanceDataSet { get; private set; }
			public double LastReflectanceMean { get; private set; }
			public double LastRms1 { get; private set; }
			public double LastRms4 { get; private set; }
			public double LastSlope { get; private set; }
			public String LastExceptionMessage { get; private set; }

			public TransflectanceInsertChecker(double reflectance_max, double reflectance_min, double rms_1_max, double rms_4_max, double slope_max)
			{
				this.ReflectanceMax = reflectance_max;
				this.ReflectanceMin = reflectance_min;
				this.Rms1Max = rms_1_max;
				this.Rms4Max = rms_4_max;
				this.SlopeMax = slope_max;
			}

			/// <summary>
			/// Works on clones of both spectra, so assigning the dark intensity does not alter the
			/// caller's spectra. Reflectance per point is (insert raw − dark) / (white raw − dark):
			/// insert raw 3000, white raw 5000 and dark 200 give 2800 / 4800 ≈ 0.58.
			/// </summary>
			public bool Check(Spectrum transflectance_reference_spectrum, Spectrum ext_white_spectrum, DarkIntensity dark_intensity)
			{
				// Cleared first, so a passing check leaves an empty message.
				this.LastExceptionMessage = String.Empty;

				ext_white_spectrum = ext_white_spectrum.Clone();
				transflectance_reference_spectrum = transflectance_reference_spectrum.Clone();
				ext_white_spectrum.DarkIntensity = dark_intensity;
				transflectance_reference_spectrum.DarkIntensity = dark_intensity;

				DataSet transflectance_intensity = new DataSet(transflectance_reference_spectrum.RawIntensity);
				transflectance_intensity -= transflectance_reference_spectrum.DarkIntensity.Intensity;
				DataSet whiteIntensity = new DataSet(ext_white_spectrum.RawIntensity);
				whiteIntensity -= ext_white_spectrum.DarkIntensity.Intensity;

				DataSet transflectance_reflectance = transflectance_intensity / whiteIntensity;
				this.LastReflectanceDataSet = transflectance_reflectance;

				if (this.CheckReflectance(transflectance_reflectance) == false)
				{
					return false;
				}

				if (this.CheckSqrtAndSlope(transflectance_reflectance) == false)
				{
					return false;
				}

				if (this.CheckRMS_4(transflectance_reflectance) == false)
				{
					return false;
				}

				return true;
			}

			/// <summary>
			/// Averages reflectance between 1050 and 1850 on the X axis. The mean must lie strictly
			/// between the limits: with the defaults, 0.58 passes, 0.4 or below points to a black
			/// reference, and 1.0 or above to a white one.
			/// </summary>
			private bool CheckReflectance(DataSet transflectance_reflectance)
			{
				DataSet transflectance_reflectance_range = GetReflectanceRange(transflectance_reflectance, 1050, 1850);
				double reflectance_mean = transflectance_reflectance_range.YMean();
				this.LastReflectanceMean = reflectance_mean;
				Console.WriteLine("Check transflectance criterion 1 -> mean reflectance: {0}", reflectance_mean);

				if (reflectance_mean <= this.ReflectanceMin)
				{
					this.LastExceptionMessage = Catalog.GetString("The Black Reference and Transflectance Reference may have been mixed up.");
					return false;
				}

				if (reflectance_mean >= this.ReflectanceMax)
				{
					this.LastExceptionMessage = Catalog.GetString("The White Reference and Transflectance Reference may have been mixed up.");
					return false;
				}

				return true;
			}

			/// <summary>
			/// Fits a line to reflectance in 1100–1150 and 1251–1800, skipping the span between.
			/// The check fails only when the curve is both close to the line (rms below Rms1Max)
			/// and nearly flat (slope at most SlopeMax). For example, rms 0.003 with slope 2E-5
			/// fails, while rms 0.003 with slope 5E-5 passes.
			/// </summary>
			private bool CheckSqrtAndSlope(DataSet transflection_reflection)
			{
				DataSet reflection_range_1 = GetReflectanceRange(transflection_reflection, 1100, 1150);
				DataSet reflection_range_2 = GetReflectanceRange(transflection_reflection, 1251, 1800);
				reflection_range_1.AddRange(reflection_range_2);

				DataSet.LinearRegressionResult regression_result = reflection_range_1.LinearRegression();
				DataSet reflection_linear_regression = reflection_range_1.LinearRegressionCurve(regression_result);

				// Taking the absolute value judges a falling curve the same as a rising one.
				double slope = Math.Abs(regression_result.Slope);
				double rms   = GetRMS(reflection_range_1, reflection_linear_regression);
				Console.WriteLine("Check transflectance criterion 2a -> rms: {0}", rms);
				Console.WriteLine("Check transflectance criterion 2b -> slope: {0}", slope);

				this.LastRms1 = rms;
				this.LastSlope = slope;

				if (rms < this.Rms1Max && slope <= this.SlopeMax)
				{
					this.LastExceptionMessage = Catalog.GetString("The White Reference may have been incorrectly applied during measurement.");
					return false;
				}

				return true;
			}

			/// <summary>
			/// Over the same two bands, fits a degree-4 polynomial and fails once the residual rms
			/// reaches Rms4Max.
			/// </summary>
			private bool CheckRMS_4(DataSet transflection_reflection)
			{
				DataSet reflection_range_1 = GetReflectanceRange(transflection_reflection, 1100, 1150);
				DataSet reflection_range_2 = GetReflectanceRange(transflection_reflection, 1251, 1800);
				reflection_range_1.AddRange(reflection_range_2);

				DataSet transflection_range = reflection_range_1;
				// MathNet returns the coefficients from the constant term upward, which is why
				// coefficient i is multiplied by x to the power i below.
				double[] fitted_poly = MathNet.Numerics.Fit.Polynomial(transflection_range.X.ToArray(), transflection_range.Y.ToArray(), 4);

				// Evaluates the polynomial at every X of the range by adding each term into the Y
				// values.
				DataSet fitted = new DataSet(transflection_range.X, 0);
				for (int i = 0; i < fitted_poly.Length; i++)
				{
					for (int j = 0; j < fitted.Count; j++)
					{
						fitted.Y[j] += Math.Pow(fitted.X[j], i) * fitted_poly[i];
					}
				}

				double rms = GetRMS(transflection_range, fitted);

				Console.WriteLine("Check transflectance criterion 3 -> rms: {0}", rms);
				if (rms >= this.Rms4Max)
				{
					this.LastExceptionMessage = Catalog.GetString("A Sample may have been incorrectly applied during measurement.");
					return false;
				}

				return true;
			}

			/// <summary>
			/// Returns the points from the first X above start_nm − tolerance up to and including
			/// the first X above end_nm − tolerance. With X = 1000, 1100, 1200, 1300 and the range
			/// 1100–1250, this gives indices 1 to 3. So when no X equals the end, one point past it
			/// is included.
			/// </summary>
			private static DataSet GetReflectanceRange(DataSet tranflection, double start_nm, double end_nm)
			{
				int start_it = 0;
				int end_it = 0;
				// The tolerance lets an X that equals a bound up to rounding count as reaching it.
				double tolerance = 0.00001;

				foreach (double wl in tranflection.X)
				{
					if (wl > start_nm - tolerance)
						break;
					start_it++;
				}

				foreach (double wl in tranflection.X)
				{
					if (wl > end_nm - tolerance)
						break;
					end_it++;
				}

				int start = start_it;
				int count = end_it - start + 1;

				return tranflection.GetRange(start, count);
			}

			/// <summary>
			/// Root mean square of the pointwise difference: differences 0.003 and −0.004 give
			/// sqrt((9E-6 + 16E-6) / 2) ≈ 0.0035.
			/// </summary>
			private static double GetRMS(DataSet data1, DataSet data2)
			{
				DataSet difference = data1 - data2;

				double sum = 0.0;
				foreach (var value in difference.Y)
				{
					sum += value * value;
				}

				return Math.Sqrt(sum / difference.Count);
			}
		}
	}
}
