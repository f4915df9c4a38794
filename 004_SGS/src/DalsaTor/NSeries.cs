using System;
using System.Threading;
using System.Globalization;

using Obrinex.Unix;
using Obrinex.Spectroscopy;
using Obrinex.SGS.Common;
using Obrinex.SGS.SerialInterface;


namespace Obrinex.DalsaTor
{

//==============================================================================


[System.Obsolete("for evaluation only")]
public class NSeries : SGS.BaseDevice
{

//------------------------------------------------------------------------------


private readonly String port;
private ACM acm;

private SGS.IDevice control_pcb;


//------------------------------------------------------------------------------
//
// constructors
//


/// <summary>
/// Constructs a device of this class with the given parameters.
/// </summary>
/// <param name="info">Device informations.</param>
/// <param name="version">SGS version.</param>
public NSeries(DeviceInfo info, SGS.Common.VersionInfo version) : base(info, version)
{
	// The device node name is taken from the serial number.
	port = "/dev/" + info.SerialNumber;

	// This port is only used to identify the device and is disposed before the constructor
	// returns; Open creates the one kept in the field.
	using (var acm = new ACM(port))
	{
		var init_success = false;

		// At most two attempts. A short reply line makes Substring throw and a bad number makes
		// Double.Parse throw; both are caught below and the next attempt starts.
		for (int i = 0; i < 2; i++)
		{
			acm.WriteLine("!");                        // leave nRun, negative ACK

			while (acm.Read(1)[0] == '!');             // ignore errors

			acm.ReadLine();                            // echo / expected prompt

			acm.WriteLine("y");                        // start

			try
			{
				String serial        = acm.ReadLine().Substring(14).Trim();

				String low_n_str     = acm.ReadLine().Substring( 7).Trim();
				String high_n_str    = acm.ReadLine().Substring( 7).Trim();

				acm.ReadLine();
				acm.ReadLine();
				acm.ReadLine();
				acm.ReadLine();

				acm.WriteLine("i");
				String fw_ver = acm.ReadLine().Trim();

				acm.ReadLine();

				lut_timestamp                   = DateTime.MinValue;
				firmware_version                = fw_ver;
				this.serial                     = serial;

				// Invariant culture so that a '.' decimal separator parses regardless of the
				// system locale.
				HardwareProperties.MinWavelength      = Double.Parse(low_n_str,  CultureInfo.InvariantCulture);
				HardwareProperties.MaxWavelength      = Double.Parse(high_n_str, CultureInfo.InvariantCulture);
				HardwareProperties.SpectralResolution = 15;
				HardwareProperties.DiffractionAngle   = 0;
				HardwareProperties.DynamicRange       = 0;
				HardwareProperties.GridConstant       = 0;
				HardwareProperties.IncidenceAngle     = 0;
				HardwareProperties.MaxAverage         = 2000;
				HardwareProperties.Sensitivity        = 0;
				HardwareProperties.SignalNoiseRatio   = 0;
				HardwareProperties.WavelengthDrift    = 0.1;


				init_success = true;
				break;
			}
			catch (Exception e)
			{
				Console.WriteLine("Exception while initializing device on port {0}: {1}", port, e.Message);
				Console.WriteLine("Try again ...");
			}
		}


		if (init_success)
		{
			// Disconnected means the device was identified; Open must still be called before use.
			SetState(SGS.Common.Spectrometer.State.Disconnected);
		}
		else
		{
			SetState(SGS.Common.Spectrometer.State.Unknown);
		}
	}
}


//------------------------------------------------------------------------------


/// <summary>Opens device. This method needs to be called before the device can be used.</summary>
/// <param name="auto_init">Set to automatically initialize.</param>
public override void Open(bool auto_init)
{
	acm = new ACM(port);

	// Without auto_init the port is open but the state is unchanged, and neither the wavelength
	// table nor the control PCB is set up.
	if (!auto_init) return;


	SetState(SGS.Common.Spectrometer.State.Init);


	// wavelengths
	String tmp;

	int count = 0;

	// One table entry per integer wavelength; the casts truncate, so Min 900.0 and Max 1700.0 give
	// entries 0 to 800 (801 commands).
	for (int i = (int)HardwareProperties.MinWavelength; i <= (int)HardwareProperties.MaxWavelength; i++)
	{
		tmp = String.Format("W{0},{1}.0", count++, i);
		acm.WriteLine(tmp);
		// Each reply line is read and discarded to keep commands and replies in step on the port.
		acm.ReadLine();
	}

	// A final entry with wavelength 0.0 follows the last real index; with the example above it is
	// W801,0.0.
	tmp = String.Format("W{0},0.0", count);
	acm.WriteLine(tmp);
	acm.ReadLine();

	current_config.Average = 15;
	current_config.QuickAverage = 1;

	try
	{
		// initialize list of devices
		SGS.DeviceList.Init(2503, false);

		SGS.DeviceList list = SGS.DeviceList.Get();

		// An entry with the same serial but a type other than NSeries is taken as the control PCB;
		// the NSeries entry itself is skipped.
		if (list.ContainsSerial(info.SerialNumber) && list[info.SerialNumber].Info.DeviceType != SGS.SerialInterface.DeviceType.NSeries)
		{
			this.control_pcb               = list[info.SerialNumber];
			// State changes of the control PCB are mirrored into this device.
			this.control_pcb.StateChanged += (device) => SetState(device.GetState());

			this.control_pcb.Open(true);

			this.is_finder = this.control_pcb.IsFinder;
		}
	}
	catch (Exception e)
	{
		// Errors here are only logged; Open still ends in Idle.
		Console.WriteLine("Error while initializing control PCB for device {0}: {1}", serial, e.ToString());
	}

	SetState(SGS.Common.Spectrometer.State.Idle);
}


//------------------------------------------------------------------------------


/// <summary>Closes the connection to the device. Sets the state to unknown.</summary>
public override void Close()
{
	try
	{
		// Each step has its own try block so a failing control PCB close does not keep the serial
		// port open. Close always ends in Disconnected.
		if (control_pcb != null) control_pcb.Close();
	}
	catch
	{
		// ignore this exception
	}

	try
	{
		acm.Dispose();
	}
	catch
	{
		// ignore this exception
	}

	SetState(SGS.Common.Spectrometer.State.Disconnected);
}


//------------------------------------------------------------------------------


internal override SGS.Common.Spectrometer.Config ReadConfig(bool throw_if_invalid)
{
	throw new NotImplementedException();
}


//------------------------------------------------------------------------------


internal override void WriteConfig(SGS.Common.Spectrometer.Config config)
{
	// Nothing is sent to the device; only the state returns to Idle.
	SetState(SGS.Common.Spectrometer.State.Idle);

}

//------------------------------------------------------------------------------


/// <summary>Write to EPROM.</summary>
public override void WriteEEPROM()
{
	throw new NotImplementedException();
}


//------------------------------------------------------------------------------


/// <summary>
/// Starts an asynchronous single scan. The spectrum is added to the queue.
/// </summary>
/// <param name="auto_finder_light">Follow finder light status during the measurement.</param>
public override void StartSingle(bool auto_finder_light)
{
	var st = new Thread(DoRunSingle);

	st.Start(auto_finder_light);
}


//------------------------------------------------------------------------------

/// <summary>
/// Executed when the read single asynchronous task is finished.
/// Adds the spectrum to the queue.
/// </summary>
/// <param name="o">Parameter to the task.</param>
private void DoRunSingle(Object o)
{
	var auto_finder_light = (bool)o;

	try
	{
		var spectrum = Single(auto_finder_light);
		// A null result was already reported through ExceptionHandler inside Single.
		if (spectrum != null) spectrum_queue.Enqueue(spectrum);
	}
	catch (Exception e)
	{
		ExceptionHandler(Catalog.GetString("Cannot read single spectrum:") + " " + e.Message, e);
	}
}


//------------------------------------------------------------------------------


/// <summary>
/// Execute single scan.
/// </summary>
/// <param name="auto_finder_light">Follow finder light status during the measurement.</param>
/// <param name="idle_task">Function to call while waiting for response.</param>
/// <returns>Spectrum.</returns>
public override Spectrum Single(bool auto_finder_light, IdleTaskHandler idle_task)
{
	try
	{
		Spectrum spectrum = null;

		// read the last data sample during active scanning (continuous or timed)
		if (GetState() == SGS.Common.Spectrometer.State.Continuous
			|| GetState() == SGS.Common.Spectrometer.State.Stream
			|| GetState() == SGS.Common.Spectrometer.State.QuickStream)
		{
			// While streaming, no scan is started; this waits until a stream thread has stored a
			// spectrum and copies it under the lock.
			while (spectrum == null)
			{
				lock (current_spectrum_mutex)
				{
					if (current_spectrum != null) spectrum = new Spectrum(current_spectrum);
				}

				// The sleep is outside the lock so the stream thread can store new spectra.
				Thread.Sleep(50);
			}
		}
		else
		{
			// device is idle, execute single scan

			if (auto_finder_light)
			{
				SetFinderLightSource(true, idle_task);
			}


			if (!SetState(SGS.Common.Spectrometer.State.Single))
			{
				throw new Exception(Catalog.GetString("Device is not ready."));
			}

			ReadSpectrum(current_config.Average, out var add_data, out var lambda, out var intensity, idle_task);

			// Idle is restored before validation so an invalid read still leaves the device idle.
			SetState(SGS.Common.Spectrometer.State.Idle);


			if (lambda.Length < 2 || lambda.Length != intensity.Length)
			{
				Console.WriteLine("Read spectrum is not valid");
				ExceptionHandler(Catalog.GetString("Read spectrum is invalid."), null);
				return null;
			}


			SpectrumCount = 1;


			// construct spectrum object
			var limits = new WavelengthLimits(HardwareProperties.MinWavelength, HardwareProperties.MaxWavelength);
			var data   = new DataSet(lambda, intensity);

			spectrum = new Spectrum(data, limits) { AddData = add_data };


			if (auto_finder_light)
			{
				SetFinderLightSource(false, idle_task);
			}
		}


		// One timestamp feeds Timestamp, Id and Label so they agree.
		var ts                        = DateTime.Now;

		spectrum.Serial               = info.SerialNumber;
		spectrum.FirmwareVersion      = FirmwareVersion;
		spectrum.LutTimestamp         = LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
		spectrum.SpectralResolution   = HardwareProperties.SpectralResolution;
		spectrum.AverageCount         = (int)CurrentConfig.Average;
		spectrum.SpectrumType         = Spectroscopy.SpectrumType.Single;

		if (IsFinder) spectrum.ProbeType = Spectroscopy.ProbeType.FinderStandard;

		spectrum.Timestamp            = ts;
		spectrum.Id                   = "1_" + ts.ToString("yyyy-MM-dd_HH-mm-ss_") + info.SerialNumber;
		spectrum.Label                = ts.ToString() + " " + CurrentConfig.Name;
		spectrum.DefaultLabel         = true;
		spectrum.Comment              = CurrentConfig.DefaultComment;
		spectrum.IsFromFile           = false;
		spectrum.Number               = (long)SpectrumCount;
		spectrum.LimitBandwidth       = LimitBandwith;
		spectrum.HardwareInfo         = FinderVersion.ToArray();

		// apply ADC correction
		if (CurrentConfig.HasAdcCorrection) spectrum.AdcCorrection = CurrentConfig.AdcCorrection;


		if (StateNotification)
		{
			// Listeners get a copy, separate from the object returned or queued.
			NewSingleNotify(spectrum.Clone());
		}


		return spectrum;
	}
	catch (Exception e)
	{
		ExceptionHandler(Catalog.GetString("Cannot read single spectrum:") + " " + e.Message, e);
		return null;
	}
}


//------------------------------------------------------------------------------


/// <summary>Executes quick-stream acquisition: Reads spectra regularly and switches the direct illumination on and off again and again.</summary>
public override void StartQuickStream()
{
	var qt = new Thread(DoRunQuick);

	qt.Start();
}


//------------------------------------------------------------------------------


/// <summary>
/// Run one single scan if in single mode.
/// Run a continuous scan if in continuous mode. All spectra and information are 
/// available as SpectrumQueue.
/// Run a timed scan if in timed mode. All spectra and information are 
/// available as SpectrumQueue.
/// </summary>
public override void StartStream()
{
	// Cleared here because StopStream checks this flag before StreamType.
	quick_stream_running = false;

	switch (CurrentConfig.StreamType)
	{
		case SGS.Common.Spectrometer.StreamType.Continuous:
			var thc = new Thread(DoRunContinuous);

			thc.Start();
			break;

		case SGS.Common.Spectrometer.StreamType.Timed:
			var ths = new Thread(DoRunTimed);

			ths.Start();
			break;

		default:
			throw new Exception("Unknown StreamType");
	}
}


//------------------------------------------------------------------------------


/// <summary>
/// Stop a running scan if in continuous or timed mode. Has no effect if in 
/// single mode.
/// </summary>
public override void StopStream()
{
	// stopping quick-stream
	if (quick_stream_running)
	{
		// The acquisition loop polls the state and ends once it is no longer QuickStream.
		SetState(SGS.Common.Spectrometer.State.IdleRequest);
		return;
	}

	switch (CurrentConfig.StreamType)
	{
		case SGS.Common.Spectrometer.StreamType.Continuous:
			throw new NotImplementedException();

		case SGS.Common.Spectrometer.StreamType.Timed:
			SetState(SGS.Common.Spectrometer.State.IdleRequest);
			break;

		default:
			throw new Exception("Unknown StreamType");
	}
}


//------------------------------------------------------------------------------


/// <summary>
/// Read the status register.
/// </summary>
/// <returns>The signal-noise ratio of the detector.</returns> 
public override double ReadStatus()
{
	acm.WriteLine("I0");
	var ret = acm.ReadLine();

	// The value follows the first seven characters of the reply; a shorter reply makes Substring
	// throw.
	var val = ret.Substring(7).Trim();

	return Double.Parse(val, CultureInfo.InvariantCulture);
}


//------------------------------------------------------------------------------


/// <summary>
/// Switch on or off the light source of the finder
/// </summary>
/// <param name="on">Switch on if true, switch off if false</param>
/// <param name="idle_task">Function to call while waiting for response.</param>
public override void SetFinderLightSource(bool on, IdleTaskHandler idle_task)
{
	if (control_pcb != null)
	{
		control_pcb.SetFinderLightSource(on, idle_task);
	}
	else
	{
		// control_pcb is only set by Open when the device list holds a matching control PCB.
		throw new NotSupportedException("Not supported by hardware.");
	}
}


//------------------------------------------------------------------------------


/// <summary>
/// Switch to the position of the finder.
/// </summary>
/// <param name="position">The position, from 0 to 10.</param>
/// <param name="idle_task">Function to call while waiting for response.</param>
/// <param name="no_wait">Asynchronous execution iff true.</param>
public override void SetFinderPosition(int position, IdleTaskHandler idle_task, bool no_wait = false)
{
	if (control_pcb != null)
	{
		control_pcb.SetFinderPosition(position, idle_task, no_wait: false);
	}
	else
	{
		throw new NotSupportedException("Not supported by hardware.");
	}
}


//------------------------------------------------------------------------------


/// <summary>
/// Set the fan speed of the finder.
/// </summary>
/// <param name="on">Switch on if true, switch off if false.</param>
public override void SetFinderFanSpeed(bool on)
{
	if (control_pcb != null)
	{
		control_pcb.SetFinderFanSpeed(on);
	}
	else
	{
		throw new NotSupportedException("Not supported by hardware.");
	}
}


//------------------------------------------------------------------------------


/// <summary>
/// Read the dimmer parameter of the finder's light source.
/// </summary>
/// <returns>Dimmer parameter.</returns>
public override byte ReadDimmerParameter()
{
	if (control_pcb != null)
	{
		return control_pcb.ReadDimmerParameter();
	}
	else
	{
		throw new NotSupportedException("Not supported by hardware.");
	}
}


//------------------------------------------------------------------------------


/// <summary>
/// Get the state of the finder button.
/// </summary>
/// <returns>True if pressed, otherwise false.</returns>
public override bool FinderButtonPressed()
{
	if (control_pcb != null)
	{
		return control_pcb.FinderButtonPressed();
	}
	else
	{
		throw new NotSupportedException("Not supported by hardware.");
	}
}


//------------------------------------------------------------------------------


/// <summary>
/// Read the temperature of the finder if available.
/// </summary>
/// <returns>Temperature in °C.</returns>
public override double ReadFinderTemperature()
{
	if (control_pcb != null)
	{
		return control_pcb.ReadFinderTemperature();
	}
	else
	{
		throw new NotSupportedException("Not supported by hardware.");
	}
}


//------------------------------------------------------------------------------


public override byte[] ReadFinderHardwareVersion()
{
	if (control_pcb != null)
	{
		return control_pcb.ReadFinderHardwareVersion();
	}
	else
	{
		throw new NotSupportedException("Not supported by hardware.");
	}
}


//------------------------------------------------------------------------------


/// <summary>Returns current position of the finder mirror.</summary>
public override int FinderPosition
{
	// There is no NotSupportedException path here; control_pcb must already be set.
	get { return control_pcb.FinderPosition; }
}

//------------------------------------------------------------------------------


/// <summary>Gets the state of the finder light source.</summary>
public override bool FinderLightSourceState
{
	get { return control_pcb.FinderLightSourceState; }
}


private void DoRunTimed()
{
	try
	{
		if (GetState() == SGS.Common.Spectrometer.State.QuickStream)
		{
			// StopStream must run before StartStream: it still sees quick_stream_running set and
			// requests IdleRequest, whereas StartStream clears the flag. The new stream runs on a
			// fresh thread and this one exits.
			StopStream();
			WaitForIdle(CurrentConfig.TimeoutMs * 5);
			StartStream();
			return;
		}
		else
		{
			// connected, firmware uploaded and startup (idle) finished

			if (control_pcb != null) SetFinderLightSource(true, null);


			// set spectrometer to stream mode
			if (!SetState(SGS.Common.Spectrometer.State.Stream))
			{
				throw new Exception(Catalog.GetString("Device is not ready."));
			}

			var start                     = DateTime.Now;
			SpectrumCount                 = 0;

			// TimedCount 0 means no limit; otherwise the loop stops after TimedCount spectra. A
			// read error ends the loop through the break in the catch.
			while (GetState() == SGS.Common.Spectrometer.State.Stream
			       && (current_config.TimedCount == 0 || SpectrumCount < CurrentConfig.TimedCount) )
			{
				try
				{
					ReadSpectrum(current_config.Average, out var add_data, out var lambda, out var intensity);

					var limits = new WavelengthLimits(HardwareProperties.MinWavelength, HardwareProperties.MaxWavelength);

					var spectrum                  = new Spectrum(new DataSet(lambda, intensity), limits) { AddData = add_data };

					spectrum.Timestamp            = DateTime.Now;
					spectrum.Serial               = Info.SerialNumber;
					spectrum.FirmwareVersion      = FirmwareVersion;
					spectrum.LutTimestamp         = LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
					spectrum.SpectralResolution   = HardwareProperties.SpectralResolution;
					spectrum.AverageCount         = (int)CurrentConfig.Average;
					spectrum.SpectrumType         = Spectroscopy.SpectrumType.Stream;

					if (IsFinder) spectrum.ProbeType = Spectroscopy.ProbeType.FinderStandard;

					// This Id is the same for every spectrum of a stream; Number tells them apart.
					spectrum.Id                   = "5_stream" + info.SerialNumber;
					spectrum.Label                = SGS.Common.Spectrometer.State.Stream + " " + CurrentConfig.Name;
					spectrum.DefaultLabel         = true;
					spectrum.Comment              = CurrentConfig.DefaultComment;
					spectrum.IsFromFile           = false;
					spectrum.Number               = (long)(++SpectrumCount);
					spectrum.LimitBandwidth       = LimitBandwith;
					spectrum.HardwareInfo         = FinderVersion.ToArray();

					// apply ADC correction
					if (CurrentConfig.HasAdcCorrection) spectrum.AdcCorrection = CurrentConfig.AdcCorrection;


					if (StateNotification)
					{
						NewStreamNotify(spectrum.Clone());
					}


					spectrum_queue.Enqueue(spectrum);

					lock (current_spectrum_mutex)
					{
						current_spectrum = spectrum;
					}
				}
				catch (Exception e)
				{
					ExceptionHandler(Catalog.GetString("Cannot read in timed mode:") + " " + e.Message, e);
					break;
				}


				var ulDiffTime    = 0UL;
				var ulLastDiffMs  = 0UL;
				var bFirstCycle   = true;

				while (GetState() == SGS.Common.Spectrometer.State.Stream)
				{
					// With TimedSpan 0 spectra are read back to back without waiting.
					if (CurrentConfig.TimedSpan == 0) break;

					var tmp           = DateTime.Now - start;
					ulDiffTime        = (UInt64)tmp.TotalMilliseconds;
					// TimedSpan is checked for zero above because an integral modulo by zero
					// throws. The remainder is the position inside the current period; with
					// TimedSpan 10 the period is 10000 ms, so 25300 ms since start gives 5300.
					ulDiffTime       %= (CurrentConfig.TimedSpan * 1000);

					// A smaller remainder than the last poll means a period boundary was crossed,
					// e.g. 9980 then 30, so the next spectrum is due. Slots are aligned to the
					// stream start, not to the end of the previous read; a read longer than one
					// span skips to the following boundary.
					if (ulDiffTime    < ulLastDiffMs)
					{
						// restart counter
						break;
					}
					
					ulLastDiffMs      = ulDiffTime;

					if (CurrentConfig.TimedCount != 0 
						&& SpectrumCount >= CurrentConfig.TimedCount) break;

					if (IsFinder)
					{
						// Milliseconds until the next period boundary; with TimedSpan 10 and a
						// remainder of 2000 this is 8000, which exceeds 3500, so the light goes
						// off.
						var next_acquisition_in = (int)((ulong)CurrentConfig.TimedSpan * 1000 - ulDiffTime);
						if (bFirstCycle && next_acquisition_in > 3500)
						{
							Console.WriteLine("Next acquisition in {0} ms.", next_acquisition_in);

							// Switch off finder light for up to initial TimedSpan seconds
							lock (this)
							{
								// The state passes through Idle while the light is switched and
								// returns to Stream, so the loop conditions still hold afterwards.
								SetState(SGS.Common.Spectrometer.State.Idle);
								if (control_pcb != null) SetFinderLightSource(false, null);
								SetState(SGS.Common.Spectrometer.State.Stream);
							}

							bFirstCycle  = false;
						}
					}

					// sleep up to 50 ms
					Thread.Sleep(50);
				}

				// bFirstCycle is reset every outer iteration, so the light is switched back on
				// only in cycles where it was switched off, and only if another spectrum is still
				// due.
				if (!bFirstCycle)
				{
					// switch the light on again, if it was turned off for TimedSpan
					if (GetState() == SGS.Common.Spectrometer.State.Stream)
					{
						if (SpectrumCount < CurrentConfig.TimedCount || CurrentConfig.TimedCount == 0)
						{
							lock (this)
							{
								SetState(SGS.Common.Spectrometer.State.Idle);
								if (control_pcb != null) SetFinderLightSource(true, null);
								SetState(SGS.Common.Spectrometer.State.Stream);
							}
						}
					}
				}
			}
		}

		Console.WriteLine("Queue contains still " + spectrum_queue.Count + " spectra.");

		var state = GetState();
		// connected, firmware uploaded and startup (idle) finished
		if (state == SGS.Common.Spectrometer.State.Unknown) return;
		// From Unknown the method returns without touching the state or the finder light.
		if (state != SGS.Common.Spectrometer.State.Idle)
		{
			SetState(SGS.Common.Spectrometer.State.Idle);
		}

		if (control_pcb != null) SetFinderLightSource(false, null);
	}
	catch (Exception e)
	{
		ExceptionHandler(Catalog.GetString("Cannot read in timed mode:") + " " + e.Message, e);
	}
}


//------------------------------------------------------------------------------


private void DoRunQuick()
{
	try
	{
		// need to switch modes
		if (GetState() == SGS.Common.Spectrometer.State.Continuous
			|| GetState() == SGS.Common.Spectrometer.State.Stream)
		{
			// Leaves the running stream first; StartQuickStream then spawns a new thread and this
			// one returns.
			StopStream();
			WaitForIdle(CurrentConfig.TimeoutMs);
			StartQuickStream();
			return;
		}
		else
		{
			// connected, firmware uploaded and startup (idle) finished
			Console.WriteLine("Write QuickStream config");
			// The normal config is copied so it can be restored when quick-stream ends, or by
			// RestoreOldConfig on an exception.
			old_config                    = new SGS.Common.Spectrometer.Config(CurrentConfig);
			CurrentConfig.Average         = CurrentConfig.QuickAverage;
			CurrentConfig.Samples         = CurrentConfig.QuickSamples;
			// Set before the stream starts so StopStream takes the IdleRequest path instead of
			// switching on StreamType.
			quick_stream_running          = true;
			WriteConfig(CurrentConfig);


			if (control_pcb != null) SetFinderLightSource(true, null);

			// set spectrometer quick-stream
			if (!SetState(SGS.Common.Spectrometer.State.QuickStream))
			{
				throw new Exception(Catalog.GetString("Device is not ready."));
			}


			while (GetState() == SGS.Common.Spectrometer.State.QuickStream)
			{
				try
				{
					ReadSpectrum(1, out var add_data, out var lambda, out var intensity);

					var limits = new WavelengthLimits(HardwareProperties.MinWavelength, HardwareProperties.MaxWavelength);
					var data   = new DataSet(lambda, intensity);

					var spectrum                  = new Spectrum(data, limits) { AddData = add_data };

					spectrum.Timestamp            = DateTime.Now;
					spectrum.Serial               = Info.SerialNumber;
					spectrum.FirmwareVersion      = FirmwareVersion;
					spectrum.LutTimestamp         = LutTimestamp.ToString("yyyy-MM-ddTHH:mm:sszzz");
					spectrum.SpectralResolution   = HardwareProperties.SpectralResolution;
					spectrum.AverageCount         = (int)CurrentConfig.Average;
					spectrum.SpectrumType         = Spectroscopy.SpectrumType.QuickStream;

					if (IsFinder) spectrum.ProbeType = Spectroscopy.ProbeType.FinderStandard;

					spectrum.Id                   = "5_stream" + info.SerialNumber;
					spectrum.Label                = SGS.Common.Spectrometer.State.QuickStream + " " + CurrentConfig.Name;
					spectrum.DefaultLabel         = true;
					spectrum.Comment              = CurrentConfig.DefaultComment;
					spectrum.IsFromFile           = false;
					spectrum.LimitBandwidth       = LimitBandwith;
					spectrum.HardwareInfo         = FinderVersion.ToArray();

					// apply ADC correction
					if (CurrentConfig.HasAdcCorrection) spectrum.AdcCorrection = CurrentConfig.AdcCorrection;


					if (StateNotification)
					{
						NewQuickStreamNotify(spectrum.Clone());
					}


					spectrum_queue.Enqueue(spectrum);
					lock (current_spectrum_mutex)
					{
						current_spectrum = spectrum;
					}
				}
				catch (Exception e)
				{
					ExceptionHandler(Catalog.GetString("Cannot read in quick-stream mode:") + " " + e.Message, e);
					break;
				}
			}
		}

		Console.WriteLine("Queue contains still " + spectrum_queue.Count + " spectra.");

		var state = GetState();
		// connected, firmware uploaded and startup (idle) finished
		if (state == SGS.Common.Spectrometer.State.Unknown) return;
		if (state != SGS.Common.Spectrometer.State.Idle)
		{
			SetState(SGS.Common.Spectrometer.State.Idle);
		}

		if (control_pcb != null) SetFinderLightSource(false, null);

		// Restores the settings saved at start, undoing the QuickAverage and QuickSamples
		// overrides.
		CurrentConfig = old_config;
		old_config    = null;
		WriteConfig(CurrentConfig);
	}
	catch (Exception e)
	{
		RestoreOldConfig();
		ExceptionHandler(Catalog.GetString("Cannot read in quick-stream mode:") + " " + e.ToString(), e);
	}
}


private void DoRunContinuous()
{
	throw new NotImplementedException();
}


//------------------------------------------------------------------------------


private void ReadSpectrum(int average, out uint[] add_data, out double[] lambda, out double[] intensity, IdleTaskHandler idle_task=null)
{
	// Read first, because status and spectrum share one request/reply sequence on the port.
	double signalNoiseRatio = ReadStatus();

	String tmp = String.Format("N{0},0.1", average);
	acm.WriteLine(tmp);
	byte[] spec;

	try
	{
		// The spectrum read may take up to 60 s.
		acm.ReadTimeout = 60000;
		spec = acm.Read(2048);
	}
	catch (Exception)
	{
		throw;
	}
	finally
	{
		// Restored in finally so later line reads use the short timeout even when the read throws.
		acm.ReadTimeout = 1000;
	}


	// Consumes the line that follows the binary block.
	acm.ReadLine();

	// Each sample is a 4-byte float, so 2048 bytes give 512 points; trailing bytes short of a full
	// sample are dropped.
	int length = spec.Length / 4;

	lambda      = new Double[length];
	intensity   = new Double[length];


	for (int i = 0; i < length; i++)
	{
		// Assumes one sample per integer wavelength starting at MinWavelength, matching the table
		// Open writes. With MinWavelength 900 and 512 samples the axis runs 900 to 1411.
		lambda[i]       = i + HardwareProperties.MinWavelength;
		// BitConverter uses the machine's byte order.
		intensity[i]    = BitConverter.ToSingle(spec, i * 4);
	}


	add_data      = new UInt32[3];
	add_data[0]   = 0;
	// Scaled by 100 and truncated, e.g. 42.379 becomes 4237.
	add_data[1]   = (UInt32)(signalNoiseRatio * 100);
	add_data[2]   = 0;
}


//------------------------------------------------------------------------------
}


//==============================================================================

}
