/*
 * Holds the reference measurements a spectrum processor works with: black and white spectra, the
 * sample-insert white and transflectance-insert spectra, oxide-corrected spectra for reference and
 * sample, their wavelength corrections, and the external background and dark data sets with the
 * kind of background. Subclasses fill the protected fields and may override the virtual getters,
 * while callers only read. Clone produces an independent snapshot, and ResetProcessingReferences
 * clears the stored data so a subclass can load it again.
 */
using Obrinex.Spectroscopy;

namespace Obrinex.Spectroscopy.Processing
{
	public class ProcessingReferences
	{
		protected Spectrum     processing_black;
		protected Spectrum     processing_white;
		protected Spectrum     processing_sample_insert_white;
		protected Spectrum     processing_transflectance_insert;

		protected Spectrum     corrected_oxide_of_reference;
		protected Spectrum     corrected_oxide_of_sample;

		protected WavelengthCorrection    wavelength_correction_of_references;
		protected WavelengthCorrection    wavelength_correction_of_sample;

		protected DataSet                 processing_external_background;
		protected DataSet                 processing_external_dark;

		protected ExternalBackgroundType  external_background_type;

		/// <summary>
		/// Set only by the constructor and exposed read-only through Creator; Clone passes it on to
		/// the copy.
		/// </summary>
		private string creator = string.Empty;


		/// <summary>
		/// Protected, so instances come only from subclasses or from Clone inside this class.
		/// </summary>
		protected ProcessingReferences(string creator)
		{
			this.creator = creator;
		}


		/// <summary>
		/// Returns a plain ProcessingReferences, not the subclass type, holding copies of every
		/// stored object. A spectrum is cloned only when present and stays null otherwise, so
		/// changing the clone leaves this instance untouched. The copy's getters return these
		/// fields directly, without any subclass overrides.
		/// </summary>
		public ProcessingReferences Clone()
		{
			ProcessingReferences clone = new ProcessingReferences(this.creator);
			clone.processing_black                    = this.processing_black == null ? null : this.processing_black.Clone();
			clone.processing_sample_insert_white      = this.processing_sample_insert_white == null ? null : this.processing_sample_insert_white.Clone();
			clone.processing_white                    = this.processing_white == null ? null : this.processing_white.Clone();
			clone.processing_transflectance_insert    = this.processing_transflectance_insert == null ? null : this.processing_transflectance_insert.Clone();

			clone.corrected_oxide_of_sample           = this.corrected_oxide_of_sample == null ? null : this.corrected_oxide_of_sample.Clone();
			clone.corrected_oxide_of_reference        = this.corrected_oxide_of_reference == null ? null : this.corrected_oxide_of_reference.Clone();

			clone.wavelength_correction_of_sample     = new WavelengthCorrection(this.wavelength_correction_of_sample);
			clone.wavelength_correction_of_references = new WavelengthCorrection(this.wavelength_correction_of_references);

			clone.processing_external_background      = new DataSet(this.processing_external_background);
			clone.processing_external_dark            = new DataSet(this.processing_external_dark);
			// Read through the virtual property, so a subclass override of ExternalBackgroundType
			// decides the value stored in the copy.
			clone.external_background_type            = this.ExternalBackgroundType;

			return clone;
		}


		/// <summary>
		/// Nulls every reference object but leaves external_background_type as it was, so IsFluid
		/// keeps its previous answer until a subclass sets the type again.
		/// </summary>
		protected void ResetProcessingReferences()
		{
			this.processing_black                    = null;
			this.processing_sample_insert_white      = null;
			this.processing_white                    = null;
			this.processing_transflectance_insert    = null;
			this.corrected_oxide_of_sample           = null;
			this.corrected_oxide_of_reference        = null;
			this.wavelength_correction_of_sample     = null;
			this.wavelength_correction_of_references = null;
			this.processing_external_background      = null;
			this.processing_external_dark            = null;
		}


		public string Creator
		{
			get
			{
				return this.creator;
			}
		}


		public virtual Spectrum ProcessingBlack
		{
			get
			{
				return this.processing_black;
			}
		}

		public virtual Spectrum ProcessingWhite
		{
			get
			{
				return this.processing_white;
			}
		}

		public virtual Spectrum ProcessingSampleInsertWhite
		{
			get
			{
				return this.processing_sample_insert_white;
			}
		}

		public virtual Spectrum ProcessingTransflectanceInsert
		{
			get
			{
				return this.processing_transflectance_insert;
			}
		}

		public virtual Spectrum CorrectedOxideOfReferences
		{
			get
			{
				return this.corrected_oxide_of_reference;
			}
		}

		public virtual Spectrum CorrectedOxideOfSample
		{
			get
			{
				return this.corrected_oxide_of_sample;
			}
		}

		public virtual WavelengthCorrection WavelengthCorrectionOfReferences
		{
			get
			{
				return this.wavelength_correction_of_references;
			}
		}

		public virtual WavelengthCorrection WavelengthCorrectionOfSample
		{
			get
			{
				return this.wavelength_correction_of_sample;
			}
		}

		public virtual DataSet ProcessingBackground
		{
			get
			{
				return this.processing_external_background;
			}
		}

		public virtual DataSet ProcessingDark
		{
			get
			{
				return this.processing_external_dark;
			}
		}

		public virtual ExternalBackgroundType ExternalBackgroundType
		{
			get
			{
				return this.external_background_type;
			}
		}

		/// <summary>
		/// True only for the TransflectanceWhite background type. It reads the field rather than
		/// the virtual property, so an override of ExternalBackgroundType does not change this
		/// result.
		/// </summary>
		public bool IsFluid
		{
			get
			{
				return this.external_background_type == ExternalBackgroundType.TransflectanceWhite;
			}
		}
	}
}
