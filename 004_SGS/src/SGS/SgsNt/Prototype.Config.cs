using System;
using Obrinex.Unix;
using static Obrinex.SGS.Common.Spectrometer;

namespace Obrinex.SGS.SgsNt
{
	/// <summary>
	/// Configuration and continuous mode of the prototype (second half of the partial class).
	/// </summary>
	public partial class Prototype
	{
		internal override Config ReadConfig(bool throw_if_invalid)
		{
			serial_interface.Purge();

			Config config = new Config(this);

			// The prototype stores no configuration: keep what the host set.
			config.AutoTimeout = CurrentConfig.AutoTimeout;
			config.TimeoutMs = CurrentConfig.TimeoutMs;
			config.Name = CurrentConfig.Name;

			// The table cache is empty only before Open has run with auto_init, so LambdaCenter
			// gets this fixed value in that case.
			if (lookup_tables.Count == 0)
				config.LambdaCenter = 65535.0;

			if (!config.IsValid && throw_if_invalid)
			{
				throw new SgsException(Catalog.GetString("Device configuration is invalid."), this);
			}

			// Set even for an invalid config when throw_if_invalid is false.
			config.IsInitialized = true;

			return config;
		}

		public override void WriteEEPROM()
		{
			throw new NotImplementedException();
		}

		private void DoRunContinuous()
		{
			throw new NotImplementedException();
		}
	}
}
