using System;

namespace Obrinex.SGS.SgsNt.Protocol
{
	/// <summary>
	/// Prüfsummenfehler.
	/// </summary>
	[Serializable]
	public class ChecksumException : Exception
	{
		/// <summary>
		/// Konstruktor.
		/// </summary>
		public ChecksumException()
			: base()
		{
		}

		/// <summary>
		/// Konstruktor.
		/// </summary>
		/// <param name="message">Fehlermeldung</param>
		public ChecksumException(String message)
			: base(message)
		{
		}

		/// <summary>
		/// Konstruktor.
		/// </summary>
		/// <param name="message">Fehlermeldung</param>
		/// <param name="innerException">Innere Exception</param>
		public ChecksumException(String message, System.Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
