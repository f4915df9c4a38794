/*
 * Provides the shared base for spectrometer device classes: it keeps the connection state machine,
 * wraps the serial link, caches the configuration and dispatches events, while subclasses supply
 * the device protocol through the abstract Open, Close, config and acquisition methods. The
 * constructor picks a remote or local serial interface and registers NotifyStateChanges with
 * Unix.Timeout using an interval argument of 50. SetState only records the new state and raises a
 * flag under lock(this). The polled NotifyStateChanges turns that flag into a StateChanged event,
 * so code that changes the state never calls listeners directly. The Read and Write wrappers and
 * ExceptionHandler move the state to Unknown or back to Idle on failure and forward errors through
 * NewException. Commands a device lacks fall back to virtual defaults that either return neutral
 * values or throw NotSupportedException.
 */
using System;
using Obrinex.Unix;
using System.Reflection;
using System.Diagnostics;

using Obrinex.SGS.SerialInterface;
using Obrinex.SGS.CalibrationDevice;
using ispec = Obrinex.SGS.Common.Spectrometer;
using Obrinex.Spectroscopy;
using MathNet.Numerics.LinearAlgebra;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Obrinex.SGS
{
    /// <summary>
    /// Outside the constructor, this class reads and writes __state, state_changed,
    /// state_notification, acquisition_info and calibration_info only under lock(this). The same
    /// lock is what GetState and SetState hold while they inspect the state.
    /// </summary>
    public abstract class BaseDevice : IDevice
    {
        #region Constants

        public const int    KEY_PAD_SIZE            = 320;
        public const int    KEY_SIZE                = 32;
        public const double MAX_INTENSITY           = 4.095;
        /// <summary>
        /// CheckIntensity counts any intensity below this value as a zero reading in its
        /// run-of-zeros test.
        /// </summary>
        public const double INTENSITY_QUANTIZATION  = 0.001;
        /// <summary>
        /// Returned by the virtual LutLength property unless a subclass overrides it.
        /// </summary>
        public const int    LUT_LENGTH              = 2501;
        /// <summary>
        /// Returned by the virtual MaxAverage property unless a subclass overrides it.
        /// </summary>
        private const int   SGS_MAX_AVERAGE         = 2000;

        #endregion Constants

        #region Fields

        internal  DeviceInfo               info;
        internal  ISerialInterface         serial_interface;
        protected string                   serial;
        /// <summary>
        /// Only SetState writes this field and only GetState reads it. GetState can report Init
        /// instead of Idle, so the rest of this class compares states through GetState.
        /// </summary>
        Common.Spectrometer.State __state;
        /// <summary>
        /// Set by SetState and the SpectrumCount setter. NotifyStateChanges clears it when it
        /// consumes the change, and the StateNotification setter clears it without raising
        /// anything.
        /// </summary>
        protected volatile bool            state_changed;
        /// <summary>
        /// When false, NotifyStateChanges still clears state_changed but raises no event, and the
        /// SpectrumCount setter ignores assignments.
        /// </summary>
        volatile       bool                state_notification;
        internal       Common.VersionInfo  version_info;
        internal       string              firmware_version;
        internal       string              firmware_revision;
        internal       DateTime            lut_timestamp;
        internal       Benchtop.FinderSetup.FinderVersion finder_version = new Benchtop.FinderSetup.FinderVersion();
        internal       Common.HardwareProperties hardware_properties = new Common.HardwareProperties();
        internal       Common.TemperatureHistory temperature_history;
        internal       SGSFirmwareStatusType sgs_firmware_status;
        internal       uint                clock_frequency;

        /// <summary>
        /// Cached configuration behind CurrentConfig; the setter replaces it only after WriteConfig
        /// has succeeded.
        /// </summary>
        internal       Common.Spectrometer.Config  current_config;
        /// <summary>
        /// Saved configuration that RestoreOldConfig writes back and then clears; it is null when
        /// nothing is saved.
        /// </summary>
        internal       Common.Spectrometer.Config  old_config;
        internal       Common.AcquisitionInfo      acquisition_info;
        internal       Common.CalibrationInfo      calibration_info;
        internal       DateTime                    creation_time;

        /// <summary>
        /// Series whose last Y value AutoRecalibrationIsPending compares with
        /// CalibrationInfo.CalibrationFreq. The constructor starts it as a two-point set of zeros.
        /// </summary>
        internal       DataSet                     frequency;
        internal       Common.SpectrumQueue        spectrum_queue;

        internal       Spectrum           current_spectrum;
        internal       System.Threading.Mutex      current_spectrum_mutex;

        /// <summary>
        /// Guarded by lock(spectrum_count_mutex), which uses that object's monitor rather than the
        /// operating-system mutex it wraps.
        /// </summary>
        ulong __spectrum_count;
        System.Threading.Mutex      spectrum_count_mutex;

        /// <summary>
        /// GetState treats a monitor lock held on this object by another thread as an open in
        /// progress and reports Init instead of Idle.
        /// </summary>
        protected      System.Threading.Mutex      opening_mutex;
        /// <summary>
        /// In this class it only decides whether a move to Idle is logged by SetState.
        /// </summary>
        protected      bool                        is_initialized;

        /// <summary>
        /// Starts true. The CurrentConfig getter clears it and the setter sets it, so it tells
        /// whether a config was assigned since CurrentConfig was last read.
        /// </summary>
        internal volatile bool config_has_changed = true;
        internal volatile bool quick_stream_running;
        internal volatile bool lut_is_programmed;
        internal volatile bool key_is_programmed;
         
        internal volatile bool assumed_finder_led_state = true;

        internal volatile bool is_finder;

        internal volatile bool limit_bandwith;
        internal volatile bool can_acquire_spectra = true;
        /// <summary>
        /// When true, Write leaves the state alone on failure, and ExceptionHandler returns without
        /// recovery or notification.
        /// </summary>
        internal volatile bool ignore_sgs_exceptions;

        #endregion Fields

        #region Constructor / Destructor

        /// <summary>
        ///   Common constructor for spectrometers.
        /// </summary>
        internal BaseDevice(DeviceInfo info, Common.VersionInfo version_info)
        {
            LightSourceDelay = 400;

            this.info = info;
            this.version_info = version_info;

            // Registered before the first SetState; from then on, each NotifyStateChanges call
            // reports whatever state_changed holds at that moment.
            Unix.Timeout.Add(50, NotifyStateChanges);

            // SetState always accepts Disconnected, so this works whatever default value __state
            // starts with.
            SetState(ispec.State.Disconnected);

            spectrum_queue    = new Common.SpectrumQueue();

            // Clearing the flag discards the change raised by the SetState call above, so that
            // first Disconnected is not announced. The SetState call in the local branch below
            // raises the flag again.
            state_changed        = false;
            state_notification   = true;
            current_spectrum_mutex    = new System.Threading.Mutex();
            spectrum_count_mutex      = new System.Threading.Mutex();
            opening_mutex             = new System.Threading.Mutex();

            // Created with a back-reference to this device. Until it reports IsInitialized, the
            // CurrentConfig getter skips its validity check.
            current_config = new Common.Spectrometer.Config(this);
            acquisition_info    = null;
            creation_time = DateTime.Now;

            frequency = new DataSet(new Double[]{0, 0}, new Double[]{0, 0});


            // Read through the Info property, which already returns the info assigned above.
            // CanAcquireSpectra exposes the result.
            if (Info.DeviceType == DeviceType.CalibrationDevice)  can_acquire_spectra = false;


            // Remote devices reuse the client interface carried in DeviceInfo. Local devices build
            // an interface from the info and take the serial number only after that succeeds.
            if (this.info?.IsRemote ?? false)
                serial_interface = this.info.RemoteSerialInterfaceClient;
            else {
                try {
                    serial_interface = SerialInterfaceInitializer.Get(info);

                    SetState(ispec.State.Disconnected);

                    serial = info.SerialNumber;
                }
                catch (Exception e) {
                    ExceptionHandler(Catalog.GetString("Cannot initialize USB communication with the device:") + " " +
                                     this.info.SerialNumber, e);
                }
            }
        }

        /// <summary>
        ///   Destructor, performs cleanup.
        /// </summary>
        ~BaseDevice()
        {
            // Runs on the finalizer thread. It calls the subclass Close whenever the state is not
            // Disconnected, including Init and Unknown.
            if (GetState() != ispec.State.Disconnected)
                Close();
        }

        #endregion Constructor / Destructor

        #region Events

        /// <summary>
        /// Raised only by ExceptionHandler, after it has adjusted the state.
        /// </summary>
        public event NewExceptionHandler     NewException;
        public event NewWarnigHandler        NewWarning;
        public event BeforeDisconnectHandler BeforeDisconnect;
        public event RemovedHandler          Removed;
        /// <summary>
        /// Raised only from NotifyStateChanges, never directly by SetState.
        /// </summary>
        public event StateChangedHandler     StateChanged;
        public event NewSingleHandler        NewSingle;
        public event NewStreamHandler        NewStream;
        public event NewQuickStreamHandler   NewQuickStream;
        public event IdleTaskHandler         IdleTask;

        #endregion Events

        #region Abstract methods

        /// <summary>
        /// Unshare calls Close and then Open(true) to bring a shared device back into local use.
        /// </summary>
        public abstract void Open(bool auto_init = true);

        public abstract void Close();

        /// <summary>
        /// IsUnprogrammed relies on the throw_if_invalid=false variant returning a config it can
        /// inspect even when that config is invalid.
        /// </summary>
        internal abstract ispec.Config ReadConfig(bool throw_if_invalid);

        /// <summary>
        /// The CurrentConfig setter calls this before it replaces the cached config, so an
        /// implementation that throws leaves current_config unchanged.
        /// </summary>
        internal abstract void WriteConfig(ispec.Config config);

        public abstract void WriteEEPROM();

        public abstract void StartSingle(bool auto_finder_light);

        /// <summary>
        /// The Single overloads below all funnel into this one, filling in false for
        /// auto_finder_light and null for idle_task where the caller omits them.
        /// </summary>
        public abstract Spectrum Single(bool auto_finder_light, IdleTaskHandler idle_task);

        public abstract void StartQuickStream();

        public abstract void StartStream();

        /// <summary>
        /// ExceptionHandler calls this when an OverflowException reaches it during Continuous,
        /// Stream or QuickStream.
        /// </summary>
        public abstract void StopStream();

        #endregion Abstract methods

        #region Methods

        /// <summary>
        /// Consumes the flag under lock(this), then raises StateChanged after the lock is released,
        /// so other threads calling SetState are not held up while handlers run. The flag is
        /// cleared even when notification is off, so such changes are dropped rather than queued.
        /// Several SetState calls between two polls yield a single event.
        /// </summary>
        internal bool NotifyStateChanges()
        {
            try {
                lock (this) {
                    if (state_changed)
                        state_changed = false;
                    else
                        return true;

                    if (!state_notification)
                        return true;
                }

                // Handlers run on whatever thread invoked this poll, and they can call GetState to
                // learn the current state.
                StateChanged?.Invoke(this);

                return true;
            }
            catch (NullReferenceException) { // ignore here, just stop this thread
                return true;
            }
            catch (Grpc.Core.RpcException) { // ignore here, just stop this thread
                return true;
            }
            catch (Exception e) {
                throw new Exception(String.Format(Catalog.GetString("Unhandled exception in Device.NotifyStateChanges(): {0}"), e.Message), e);
            }
        }

        internal void NotifyWarning(String message)
        {
            // Raised on the caller's thread; with no subscribers this does nothing.
            NewWarning?.Invoke(this, message);
        }

        internal void NotifyBeforeDisconnect()
        {
            BeforeDisconnect?.Invoke(this);
        }

        /// <summary>
        ///   Read the conguration.
        /// </summary>
        /// <remarks>
        ///   An exception is thrown if the spectrometer contains an invalid configuration.
        /// </remarks>
        internal ispec.Config ReadConfig()
        {
                // Validating variant. IsUnprogrammed calls the non-throwing one instead.
                return ReadConfig(throw_if_invalid: true);
        }

        public void StartSingle()
        {
            // Passes auto_finder_light false to the abstract overload.
            StartSingle(auto_finder_light: false);
        }
        
        public Spectrum Single()
        {                   
            return Single(auto_finder_light: false);
        }

        public Spectrum Single(bool auto_finder_light) {
            return Single(auto_finder_light, null);
        }

        public Spectrum Single(IdleTaskHandler idle_task)
        {
            return Single(auto_finder_light: false, idle_task);
        }

        /// <summary>
        ///   Write configuration.
        /// </summary>
        public void WriteConfig()
        {
            // The config comes from the CurrentConfig getter. That getter throws for an
            // initialized, invalid config outside Unprogrammed, and it also clears
            // config_has_changed.
            WriteConfig(CurrentConfig);
        }


        /// <summary>
        ///   Returns the key pad size
        /// </summary>
        public virtual int GetKeyPadSize()
        {
            // Neutral defaults like this one, the false results and the empty finder methods let
            // callers query finder features on any device without getting an exception.
            return 0;
        }

        /// <summary>
        ///   Returns whether a finder is present
        /// </summary>
        internal virtual bool FinderPresent()
        {
            return false;
        }

        /// <summary>
        ///   Returns the buttons on/off state
        /// </summary>
        public virtual bool FinderButtonPressed()
        {
            return false;
        }

        /// <summary>
        ///   Switch finder status LEDs
        /// </summary>
        public virtual void SwitchFinderStatusLED(bool green)
        {
        }

        /// <summary>
        ///   Switch finder status LEDs
        /// </summary>
        public virtual void SwitchFinderStatusLED(bool hw_linked, bool blinking) {
        }

        /// <summary>
        ///   Set SGS finder light source
        /// </summary>
        public virtual void SetFinderLightSource(bool state, IdleTaskHandler idle_task)
        {
        }

        /// <summary>
        ///   Set position of the finder wheel
        /// </summary>
        public virtual void SetFinderPosition(int position, IdleTaskHandler idle_task, bool no_wait = false)
        {
        }

        /// <summary>
        /// Passes a null idle task. The base SetFinderLightSource body is empty, so on devices that
        /// don't override it the call made by ExceptionHandler does nothing.
        /// </summary>
        public void SetFinderLightSource(bool state)
        {
            SetFinderLightSource(state, null);
        }

        public void SetFinderPosition(int position)
        {
            SetFinderPosition(position, null);
        }
        
        /// <summary>
        ///   Sets the finder fan on/off
        /// </summary>
        public virtual void SetFinderFanSpeed(bool on)
        {
            // Most optional commands from here on default to ThrowMissingCommandException. Its
            // message names the method that called it, here "SetFinderFanSpeed", together with
            // ProtocolVersion.
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Toggles maintenance mode.
        /// </summary>
        public virtual void SetMaintenanceMode(byte[] key)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Toggles extended spectrum mode.
        /// </summary>
        public virtual void SetExtendedSpectrumMode(byte[] key)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Toggles oscillation mode.
        /// </summary>
        public virtual void SetOscillationMode(byte[] key, UInt16 factor)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Toggles test mode.
        /// </summary>
        public virtual void SetTestMode(byte[] key, byte mode, UInt16 param)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Writes the serial number.
        /// </summary>
        public virtual void WriteSerialNumber(byte[] key, string serial)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads the serial number.
        /// </summary>
        public virtual string ReadSerialNumber()
        {
            ThrowMissingCommandException();
            // Never reached at run time, because the helper always throws. The compiler cannot see
            // that, so every non-void default still needs a return.
            return null;
        }


        /// <summary>
        ///   Writes the OEM serial number.
        /// </summary>
        public virtual void WriteOemSerialNumber(string serial)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads the OEM serial number.
        /// </summary>
        public virtual string ReadOemSerialNumber()
        {
            ThrowMissingCommandException();
            return null;
        }


        /// <summary>
        ///   Reads the system event log.
        /// </summary>
        public virtual string ReadSystemLog(byte[] key)
        {
            ThrowMissingCommandException();
            return null;
        }

        /// <summary>
        ///   Writes a new usb product id.
        /// </summary>
        public virtual void WriteUsbProductId(byte[] key, UInt16 pid)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Gets the firmware version.
        /// </summary>
        internal virtual string ReadFirmwareVersion()
        {
            // Returns a translated placeholder rather than throwing.
            return Catalog.GetString("n/a");
        }

        /// <summary>
        ///   Gets the firmware revision.
        /// </summary>
        internal virtual string ReadFirmwareRevision()
        {
            return Catalog.GetString("n/a");
        }

        /// <summary>
        ///   Writes the device name.
        /// </summary>
        internal virtual void WriteDeviceName(String name)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads the device name.
        /// </summary>
        internal virtual String ReadDeviceName()
        {
            ThrowMissingCommandException();
            return null;
        }

        /// <summary>
        ///   Writes the individual LUT.
        /// </summary>
        public virtual void WriteLut(byte[] key, Common.Spectrometer.LUT lut)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Read the LUT timestamp.
        /// </summary>
        internal virtual DateTime ReadLutTimestamp()
        {
            // Base devices report DateTime.MinValue here instead of throwing.
            return DateTime.MinValue;
        }

        /// <summary>
        ///   Writes the master key.
        /// </summary>
        public virtual void WriteMasterKey(byte[] maintenance_key, byte[] key)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads back the master key.
        /// </summary>
        public virtual byte[] ReadMasterKey(byte[] challenge)
        {
            ThrowMissingCommandException();
            return null;
        }


        /// <summary>
        ///   Writes the individual master key.
        /// </summary>
        public virtual void WriteIndividualKey(byte[] maintenance_key, byte[] key)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads back the individual key.
        /// </summary>
        public virtual byte[] ReadIndividualKey(byte[] challenge)
        {
            ThrowMissingCommandException();
            return null;
        }

        /// <summary>
        ///   Writes the spectrum average count.
        /// </summary>
        public virtual void WriteAverageCount(UInt16 count)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads back the spectrum average count.
        /// </summary>
        public virtual UInt16 ReadAverageCount()
        {
            ThrowMissingCommandException();
            return 0;
        }


        /// <summary>
        ///   Writes the ADC resolution.
        /// </summary>
        public virtual void WriteAdcResolution(byte[] key, byte bits)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads back the ADC resolution.
        /// </summary>
        public virtual byte ReadAdcResolution()
        {
            ThrowMissingCommandException();
            return 0;
        }


        /// <summary>
        ///   Writes the number of samples per readout.
        /// </summary>
        public virtual void WriteSampleCount(UInt16 count)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads back the number of samples per readout.
        /// </summary>
        public virtual UInt16 ReadSampleCount()
        {
            ThrowMissingCommandException();
            return 0;
        }

        /// <summary>
        ///   Reads the clock frequency.
        /// </summary>
        public virtual UInt32 ReadClockFrequency()
        {
            // Unlike most Read defaults, this returns 0 instead of throwing.
            return 0;
        }

        /// <summary>
        ///   Writes the stepper motor parameters
        /// </summary>
        public virtual void WriteStepperMotorParameters(byte[] key, byte[] parameters)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads the stepper motor parameters
        /// </summary>
        public virtual byte[] ReadStepperMotorParameters()
        {
            ThrowMissingCommandException();
            return new byte[0];
        }

        /// <summary>
        ///   Writes LED dimmer parameter.
        /// </summary>
        public virtual void WriteDimmerParameter(byte[] key, byte val)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads LED dimmer parameter.
        /// </summary>
        public virtual byte ReadDimmerParameter()
        {
            ThrowMissingCommandException();
            return (byte)0;
        }

        /// <summary>
        ///   Reads ADC offset.
        /// </summary>
        public virtual int ReadAcquisitionOffset()
        {
            ThrowMissingCommandException();
            return 0;
        }

        /// <summary>
        ///   Writes temperature control input.
        /// </summary>
        public virtual void WriteTemperatureControlInput(byte[] key, byte val)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads temperature control input.
        /// </summary>
        public virtual byte ReadTemperatureControlInput()
        {
            ThrowMissingCommandException();
            return (byte) 0;
        }

        /// <summary>
        ///   Writes temperature control information.
        /// </summary>
        public virtual void WriteTemperatureControlInfo(byte[] key, byte version, byte control_value, double target_temperature)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   (Raw) reads spectrometer EEPROM memory.
        /// </summary>
        internal virtual byte[] RawReadEEPROM(byte[] key, UInt16 address, UInt16 count)
        {
            ThrowMissingCommandException();
            return new byte[0];
        }

        /// <summary>
        ///   Writes an EEPROM memory location.
        /// </summary>
        public virtual void WriteEEPROM(byte addr, int val)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads an EEPROM memory location.
        /// </summary>
        public virtual int ReadEEPROM(byte addr)
        {
            ThrowMissingCommandException();
            return 0;
        }

        /// <summary>
        ///   Reads temperature control information.
        /// </summary>
        public virtual void ReadTemperatureControlInfo(out byte version, out byte control_value, out double target_temperature)
        {
            // The out parameters are assigned before the throw because C# requires them to be
            // definitely assigned on any normal return, and the compiler does not know the helper
            // always throws.
            version = 0;
            control_value = 0;
            target_temperature = 20;
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads system status.
        /// </summary>
        public virtual double ReadStatus()
        {
            ThrowMissingCommandException();
            return 0;
        }


        public virtual Common.SystemStats ReadSystemStats()
        {
            ThrowMissingCommandException();
            return null;
        }


        /// <summary>
        ///   Resets the light source statistics.
        /// </summary>
        public virtual void ResetLightSourceStats()
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Resets the system operating hours.
        /// </summary>
        public virtual void ResetSystemOperatingHours(byte[] key)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Sets the finder status.
        /// </summary>
        public virtual void SetFinderStatus(Benchtop.FinderStatusType status)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        /// Reads the finder temperature
        /// </summary>
        public virtual double ReadFinderTemperature()
        {
            ThrowMissingCommandException();
            return 0;
        }

        /// <summary>
        /// Whether the finder is placed on its initial position
        /// </summary>
        public virtual bool FinderOnInitPosition()
        {
            ThrowMissingCommandException();
            return false;
        }

        /// <summary>
        ///   Sets the required number of ADC samples.
        /// </summary>
        public virtual void SetAdcCount(byte[] key, UInt16 samples)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Reads the ADC resolution and offset correction constants.
        /// </summary>
        public virtual UInt16[] ReadAdcValues(byte[] key)
        {
            ThrowMissingCommandException();
            return null;
        }

        /// <summary>
        ///   Writes the ADC resolution and offset correction constants.
        /// </summary>
        public virtual void WriteAdcCorrection(byte[] key, double[] parameters)
        {
            ThrowMissingCommandException();
        }

        public virtual void WriteFinderPcbHardwareVersion(byte[] key, byte[] versions)
        {
            ThrowMissingCommandException();
        }

        public virtual void WriteFinderOverrideHardwareVersion(byte[] key, byte[] versions)
        {
            ThrowMissingCommandException();
        }

        public virtual byte[] ReadFinderHardwareVersion()
        {
            ThrowMissingCommandException();
            return null;
        }
        
        
        public virtual void WriteFinderPCBCommand(byte[] command)
        {
            ThrowMissingCommandException();
        }

        /// <summary>
        ///   Returns the ADC resolution and offset correction constants.
        /// </summary>
        public virtual DataSet ReadAdcCorrection()
        {
            ThrowMissingCommandException();
            return null;
        }

        public virtual void WriteI2C(byte[] key, I2CBusId bus_id, byte address, byte[] data)
        {
            ThrowMissingCommandException();
        }

        public virtual byte[] ReadI2C(byte[] key, I2CBusId bus_id, byte address, byte count)
        {
            ThrowMissingCommandException();
            return null;
        }

        public virtual void WriteHardwareVersion(byte[] key, byte major, byte minor)
        {
            ThrowMissingCommandException();
        }

        public virtual void WriteHardwareProperties(byte[] key, Common.HardwareProperties device_properties)
        {
            ThrowMissingCommandException();
        }

        public virtual Spectrum AcquireAdcBufferSpectrum(byte[] key, UInt16[] buf)
        {
            ThrowMissingCommandException();
            return null;
        }

        protected virtual void Connect()
        {
        }

        /// <summary>
        /// Makes the configuration saved before a quick stream the current one again, if one is saved.
        /// </summary>
        protected void RestoreOldConfig()
        {
            // Goes through the CurrentConfig setter, so the saved config is validated and written
            // to the device. If that throws, old_config is kept.
            if (old_config != null)
            {
                CurrentConfig = old_config;
                old_config    = null;
            }
        }

        protected virtual void Disconnect()
        {
        }

        public virtual Int16 LightSourceReady()
        {
            ThrowMissingCommandException();
            return 0;
        }

        public virtual void WriteFinderIdleTime(UInt32 idle_seconds)
        {
            ThrowMissingCommandException();
        }

        public virtual UInt32 ReadFinderIdleTime()
        {
            ThrowMissingCommandException();
            return 0;
        }

        public virtual void WriteSessionTimeout(UInt16 timeout_seconds)
        {
            ThrowMissingCommandException();
        }

        public virtual void StartSampleSpinner(SByte velocity)
        {
            ThrowMissingCommandException();
        }

        public virtual void StopSampleSpinner()
        {
            ThrowMissingCommandException();
        }
        
        public virtual void RotateSampleSpinner(SByte velocity, UInt16 angle)
        {
            ThrowMissingCommandException();
        }

        public virtual void WriteSampleSpinnerCorrections(double slope, double offset)
        {
            ThrowMissingCommandException();
        }

        public virtual void ReadSampleSpinnerCorrections(out double slope, out double offset)
        {
            // Assigned only to satisfy the out-parameter rule; the call below always throws.
            slope = 1;
            offset = 0;
            ThrowMissingCommandException();
        }

        public virtual void WriteScanEngineMsaFactor(byte[] key, Double msa_factor)
        {
            ThrowMissingCommandException();
        }

        public virtual Double ReadScanEngineMsaFactor()
        {
            ThrowMissingCommandException();
            return 0;
        }

        public virtual void RebootToBootloader()
        {
            ThrowMissingCommandException();
        }

        public virtual void ResetSampleSpinnerCounter()
        {
            ThrowMissingCommandException();
        }

        public virtual UInt32 ReadSampleSpinnerCounter()
        {
            ThrowMissingCommandException();
            return 0;
        }

        /// <summary>
        ///   Throw an exception with useful information when a spectrometer or fimware
        ///   product does not (yet) supports the requested command.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ThrowMissingCommandException()
        {
            // Frame 1 is the method that called this helper. NoInlining keeps the helper as its
            // own frame so that index does not shift onto another method.
            var m = new StackFrame(1, true).GetMethod();
            throw new NotSupportedException(
                String.Format(
                    Catalog.GetString(
                        "Command \"{0}\" is not supported by protocol version {1}."
                    ),
                    m.Name, this.ProtocolVersion));
        }

        /// <summary>
        ///   Writes data to the device.
        /// </summary>
        internal virtual uint Write(byte[] data)
        {
            uint r = 0;

            try {
                // A failed write sets Unknown unless ignore_sgs_exceptions is set, then rethrows
                // with a bare throw so the original stack trace is kept.
                r = serial_interface.Write(data);
            }
            catch (Exception) {
                
                if(this.ignore_sgs_exceptions == false)
                    SetState(ispec.State.Unknown);

                throw;
            }

            return r;
        }

        /// <summary>
        ///   Reads all pending data from the device.
        /// </summary>
        internal virtual uint Read(out byte[] data)
        {
            uint r = 0;

            try {
                r = serial_interface.Read(out data);
            }
            catch (Exception) {
                // Read failures set Unknown whether or not ignore_sgs_exceptions is set.
                SetState(Common.Spectrometer.State.Unknown);
                throw;
            }

            return r;
        }

        /// <summary>
        ///   Reads len bytes of new data from the device.
        /// </summary>
        internal virtual uint Read(out byte[] data, uint len)
        {
            uint r = 0;

            try {
                r = serial_interface.Read(out data, len);
            }
            catch (Exception) {
                SetState(Common.Spectrometer.State.Unknown);
                throw;
            }

            return r;
        }

        /// <summary>
        ///   Reads at least len bytes from the device (blocking, UNTESTED).
        /// </summary>
        internal virtual byte[] ReadBlocking(Int32 len, Int32 timeout, IdleTaskHandler idle_task = null)
        {
            // Casts len to uint and calls the interface directly, so a failure here does not
            // change the state. A negative len becomes a very large unsigned count through the
            // cast.
            return serial_interface.ReadBlocking((uint)len, timeout, idle_task);
        }

        /// <summary>
        ///   Reads at least len bytes from the device (blocking, UNTESTED).
        /// </summary>
        internal virtual byte[] ReadBlocking(UInt32 len, Int32 timeout, IdleTaskHandler idle_task = null)
        {
            byte[] r = new byte[0];

            try {
                r = serial_interface.ReadBlocking(len, timeout, idle_task);
            }
            catch (Exception) {
                // Same rule as the Read wrappers: any failure sets Unknown before the exception
                // propagates.
                SetState(Common.Spectrometer.State.Unknown);
                throw;
            }

            return r;
        }

        /// <summary>
        ///   Waits until the spectrometer gets into idle state. If the device did not reach idle state within timeout ms, a TimeoutException is thrown.
        /// </summary>
        public void WaitForIdle(Int32 timeout)
        {

            // GetState reports Init while another thread holds the opening lock, and Init is not
            // Idle, so this also waits out an open in progress.
            DateTime start = DateTime.Now;

            while (true)
            {
                if (GetState() == Common.Spectrometer.State.Idle) {
                    break;
                }

                TimeSpan time = DateTime.Now - start;

                // A timeout of 0 or less waits with no limit. With a timeout of 1000, the first
                // poll made more than 1000 ms after the start throws.
                if (timeout > 0 && timeout < time.TotalMilliseconds) {
                    throw new TimeoutException(Catalog.GetString("Timeout while waiting for Standby (Idle)."));
                }


                // IdleTask handlers run between polls on this thread; the loop then sleeps 50 ms
                // before checking again.
                IdleTaskNotify();
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        ///   Notify removal of the device.
        /// </summary>
        public void RemoveNotify()
        {
            // Raised on the caller's thread; with no subscribers this does nothing.
            Removed?.Invoke(this);
        }

        /// <summary>
        /// Notify update of the single.
        /// </summary>
        internal void NewSingleNotify(Spectrum spectrum)
        {
            // Each of these Notify helpers raises its event on the caller's thread and does
            // nothing without subscribers.
            NewSingle?.Invoke(this, spectrum);
        }

        internal void NewStreamNotify(Spectrum spectrum)
        {
            NewStream?.Invoke(this, spectrum);
        }

        internal void NewQuickStreamNotify(Spectrum spectrum)
        {
            NewQuickStream?.Invoke(this, spectrum);
        }

        internal void IdleTaskNotify()
        {
            IdleTask?.Invoke();
        }

        internal void ExceptionHandler(String message, Exception ex)
        {

            // With this switch set, no state recovery and no event take place. The error is
            // rethrown in a new Exception that keeps only ex's message, with ex as the inner
            // exception.
            if (DisableInternalExceptionHandling) {
                throw new Exception(ex.Message, ex);
            }

            // Ignored errors leave the state as it is and raise no event.
            if(ignore_sgs_exceptions == true)
                return;

            // Recovery depends on what the device was doing. Init reported during an open lands in
            // the default branch.
            switch (GetState())
            {
                case ispec.State.Single:

                    if (ex is Grpc.Core.RpcException)
                    {
                        // An RpcException during a single is rethrown as NotImplementedException.
                        // The state stays Single and NewException is not raised.
                        throw new NotImplementedException("No Remoting for .NET"); 
                    }
                    else if (ex is InvalidSpectrumException)
                    {
                        // An invalid spectrum only ends the single: the state returns to Idle, the
                        // light is left as it is, and the exception itself is forwarded below.
                        SetState(Common.Spectrometer.State.Idle);
                    }
                    else
                    {
                        // Other failures during a single return to Idle and also switch the finder
                        // light off. The base class light method does nothing.
                        SetState(Common.Spectrometer.State.Idle);
                        SetFinderLightSource(false, null);
                    }
                    break;

                case ispec.State.Continuous:
                case ispec.State.Stream:
                case ispec.State.QuickStream:
                    // An overflow in any streaming state stops the stream through the subclass;
                    // any other error in these states sets Unknown.
                    if (ex is OverflowException)
                    {
                        StopStream();
                    }
                    else
                    {
                        SetState(Common.Spectrometer.State.Unknown);
                    }
                    break;

                default:
                    SetState(Common.Spectrometer.State.Unknown);
                    break;
            }

            if (NewException != null)
            {
                // The message reads current_config directly rather than CurrentConfig, so an
                // invalid config cannot throw while the error is being reported.
                string tmessage = string.Format(Catalog.GetString("An error occurred while accessing the device with the name '{0}' (serial number {1}):\n\n{2}"),
                                                current_config.Name,
                                                info.SerialNumber,
                                                message);

                // A null ex still produces an SgsException with the composed message. An
                // InvalidSpectrumException is passed on as is, without the device-name text, and
                // anything else is wrapped with ex as the inner exception.
                if (ex == null) {
                    NewException.Invoke(new SgsException(tmessage, this));
                }
                else {

                    if (ex is InvalidSpectrumException) {
                        NewException.Invoke(ex as InvalidSpectrumException);
                    }
                    else {
                        NewException.Invoke(new SgsException(tmessage, this, ex));
                    }
                }
            }
        }
        
        public bool SetState(ispec.State state)
        {
            lock (this)
            {
                // Moving to Idle, Waiting, IdleRequest, Disconnected, Unprogrammed or Unknown is
                // always allowed. Any other target, such as Single, Stream or Shared, is accepted
                // only from Idle, Waiting or Unprogrammed, so Share called while streaming returns
                // false and the state does not change. The check reads __state directly, so a
                // device that GetState reports as Init can still enter a busy state.
                if (state != ispec.State.Idle &&
                  state != ispec.State.Waiting &&
                  state != ispec.State.IdleRequest &&
                  state != ispec.State.Disconnected &&
                  state != ispec.State.Unprogrammed &&
                  state != ispec.State.Unknown &&
                  __state != ispec.State.Idle &&
                  __state != ispec.State.Waiting &&
                  __state != ispec.State.Unprogrammed)
                {
                    return false;
                }

                __state = state;
                // The next NotifyStateChanges call turns this flag into one StateChanged event.
                state_changed = true;
            }

            // The transition is logged to the console, except a move to Idle made before
            // is_initialized is set.
            if (state != ispec.State.Idle || is_initialized)
            {
                System.Console.WriteLine("Changed state to " + state.ToString());
            }

            return true;
        }

        public ispec.State GetState()
        {
            lock (this)
            {
                //can not determine state
                if (__state == ispec.State.Idle) {
                    // TryEnter succeeds when no other thread holds this object's monitor, and also
                    // when the current thread already holds it, because monitors are reentrant.
                    // The lock is then released at once. A failure means another thread holds it,
                    // and Idle is reported as Init.
                    if (System.Threading.Monitor.TryEnter(this.opening_mutex)) {
                        System.Threading.Monitor.Exit(this.opening_mutex);
                    }
                    else {
                        return ispec.State.Init;
                    }
                }
                
                return __state;
            }
        }

        public override string ToString()
        {
            // Goes through CurrentConfig, so it can throw SgsException for an invalid config and
            // it clears config_has_changed.
            return CurrentConfig.Name;
        }

        #region Processing

        /// <summary>
        ///   Sets the absorbance magitude of the spectrum.
        /// </summary>
        public void SetAbsorbance(Spectrum spectrum)
        {
            // Fills in only what the spectrum lacks: dark intensity and reference come from
            // CurrentConfig, and values the spectrum already has are kept. Each step logs and
            // swallows its own exceptions, including the invalid-config SgsException from
            // CurrentConfig. A spectrum can therefore come out with only one of the two set.
            if(spectrum == null) 
                return;

            if (!spectrum.HasDarkIntensity)
            {
                try {
                    spectrum.DarkIntensity = this.CurrentConfig.DarkIntensity;
                }
                catch (Exception e)
                {
                    // cannot set dark intensity
                    Console.WriteLine("Cannot set dark intensity: " + e.Message);
                }
            }

            if (!spectrum.HasReference)
            {
                try {
                    if (this.CurrentConfig.HasReferenceSpectrum) {
                        spectrum.Reference = this.CurrentConfig.ReferenceSpectrum;
                    }
                }
                catch (Exception e)
                {
                    // cannot set reference
                    Console.WriteLine("Cannot set background spectrum: " + e.Message);
                }
            }
        }

        /// <summary>
        ///   Sets the wavelength correction array.
        /// </summary>
        public void SetWavelengthCorrection(Spectrum spectrum)
        {
            if(spectrum == null) 
                return;
            
            // This call is not wrapped in try, so unlike SetAbsorbance an invalid config makes
            // this method throw.
            if (this.CurrentConfig.HasWavelengthCorrection) {
                spectrum.WavelengthCorrection = this.CurrentConfig.WavelengthCorrection;
            }
        }
        #endregion Processing

        #endregion Methods

        #region Properties

        public Benchtop.FinderSetup.FinderVersion FinderVersion {
            get { return finder_version; }
            internal set { finder_version = value; }
        }
        
        public virtual bool HasKeyPad {
            get {
                // The throw always happens, so the return below only satisfies the compiler.
                ThrowMissingCommandException();
                return true;
            }
        }

        public Common.HardwareProperties HardwareProperties {
            get { return hardware_properties; }
        }

        public Common.TemperatureHistory TemperatureHistory {
            get { return temperature_history; }
        }

        public SGSFirmwareStatusType SGSFirmwareStatus {
            get { return sgs_firmware_status; }
        }

        // Temperature on finder wheel PCB. In case of a stand alone spectrometer device: temperature on the spectrometer PCB
        public double LastTemperature
        {
            // NaN until a subclass stores a reading.
            get;
            protected set;
        } = double.NaN;

        public Benchtop.TemperatureControl.DeviceTemperatures Temperatures
        {
            get;
            protected set;
        } = new Benchtop.TemperatureControl.DeviceTemperatures();


        public virtual int FinderPosition
        {
            get;
            protected set;
        }

        public String FinderPositionName {
            get { 
                // FinderPositionType selects which constant set FinderPosition is looked up in.
                // Any type not listed keeps the literal "Unknown", which is not translated.
                String r = "Unknown";
                switch(FinderPositionType) {
                case Benchtop.FinderPositionType.CalibrationFilter:
                    r = Obrinex.Common.I18n.I18nHelper.GetI18nConstString(typeof(CalibrationDevice.CalibrationFilterPosition), FinderPosition);
                break;
                case Benchtop.FinderPositionType.MotorPositions:
                    r = Obrinex.Common.I18n.I18nHelper.GetI18nConstString(typeof(Benchtop.MotorPositions), FinderPosition);
                break;
                case Benchtop.FinderPositionType.FinderWheelPosition:
                    r = Obrinex.Common.I18n.I18nHelper.GetI18nConstString(typeof(Benchtop.FinderWheelPosition), FinderPosition);
                break;
                }
                return r;
            }
        }

        public virtual String FinderPositionTypeName {
            get { 
                
                return Obrinex.Common.I18n.I18NEnumExtension.xGetI18nString(FinderPositionType, false);
            }
        }


        /// <summary>
        /// Defaults to FinderWheelPosition, so FinderPositionName uses the wheel constants until a
        /// subclass changes the type.
        /// </summary>
        public virtual Benchtop.FinderPositionType FinderPositionType {
            get;
            protected set;
        } = Benchtop.FinderPositionType.FinderWheelPosition;


        public virtual bool FinderLightSourceState
        {
            get;
            protected set;
        }

        /// <summary>
        /// Read by ExceptionHandler first; when true, errors are rethrown instead of being handled.
        /// </summary>
        public bool DisableInternalExceptionHandling { get; set; }

        /// <summary>
        ///   Return device specific value for minimum spectrum averaging
        /// </summary>
        public virtual Int32 MinAverage
        {
            get { return 1; }
        }

        public bool IgnoreSgsExceptions
        {
            get { return ignore_sgs_exceptions; }
            set { 
                // Each assignment is logged to the console, even when the value is unchanged.
                Console.WriteLine("Setting IgnoreSgsExceptions to " + value.ToString());
                ignore_sgs_exceptions = value; 
            }
        }
        
        
        /// <summary>
        ///   Return device specific value for maximum spectrum averaging
        /// </summary>
        public virtual Int32 MaxAverage
        {
            get { return SGS_MAX_AVERAGE; }
        }

        /// <summary>
        ///   Return device specific value for LUT size
        /// </summary>
        public virtual Int32 LutLength
        {
            get { return LUT_LENGTH; }
        }

        /// <summary>
        ///   Checks intensity for plausibility.
        /// </summary>
        protected bool CheckIntensity(Double[] lambda, Double[] intensity)
        {
            // Setting the variable to exactly "1" skips every check below; any other value runs
            // them.
            if (System.Environment.GetEnvironmentVariable("HCL_NO_LUT_PLAUSIBILITY_CHECK") == "1")
            {
                return true;
            }

            int idxMin = 0;
            int count = intensity.Length;
            // idxMin ends at the last index whose wavelength is at or below MinWavelength, and
            // count ends one past the last index at or below MaxWavelength. For example, lambda
            // {1000, 1100, 1200, 1300} with limits 1100 and 1250 gives idxMin 1 and count 3, so
            // indices 1 and 2 are checked. With an empty lambda, all intensities from 0 are
            // checked.
            for (int i = 0; i < lambda.Length; ++i)
            {
                if (lambda[i] <= HardwareProperties.MinWavelength)
                    idxMin = i;

                if (lambda[i] > HardwareProperties.MaxWavelength)
                    break;

                count = i + 1;
            }

            // Fixed cap for this check, independent of MAX_INTENSITY. A single value above it
            // fails the whole spectrum.
            double max_intensity = 4.114999999999999;
            int zero_count = 0;
            for (int i = idxMin; i < count; ++i)
            {
                if (intensity[i] > max_intensity) return false;

                // Readings below INTENSITY_QUANTIZATION count as zeros, and any larger reading
                // resets the run. Five zeros in a row fail, so {0.5, 0, 0, 0, 0, 0} fails at the
                // sixth value, while {0, 0, 0, 0, 0.2, 0} passes.
                if (intensity[i] < INTENSITY_QUANTIZATION)
                    ++zero_count;
                else
                    zero_count = 0;

                if (zero_count > 4) return false;
            }

            return true;
        }

        public Benchtop.LightSourceControl.LightSourceQuery CurrentLightSourceState {
            get;
            protected set;
        }

        public bool CanReadExtendedData { get; set; } = false;

        public Benchtop.TouchBoard.TouchBoardLEDs TouchBoardLEDs { get; set; }
        public Benchtop.LightSourceControl.LightSourceOperatingTimes LightSourceOperatingTimes { get; protected set; } = null;

        public Benchtop.LightSourceControl.LightSourceSettings LightSourceSettings { get; protected set; } = null;

        /// <summary>
        /// The temperature, environment and operating-time methods throw NotImplementedException,
        /// and the other hardware methods here throw NotSupportedException; neither message carries
        /// the method name.
        /// </summary>
        public virtual void WriteTemperatures(bool set_pid = false)
        {
            throw new NotImplementedException();
        }

        public virtual void ReadTemperatures()
        {
            throw new NotImplementedException();
        }

        public virtual void ResetTemperatures()
        {
            throw new NotImplementedException();
        }

        public virtual void ReadEnvironmentDatas()
        {
            throw new NotImplementedException();
        }

        public virtual void WriteLightSourceVoltages(Benchtop.LightSourceControl.LightSourceSettings light_voltages)
        {
            throw new NotSupportedException();
        }
        
        public virtual void SetCapsuleTemperature()
        {
            throw new NotSupportedException();
        }

        public virtual void SetDetectorTemperature(Boolean set_pid)
        {
            throw new NotSupportedException();
        }

        public virtual byte ReadTouchButtonLightState() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike its neighbours, the base version does nothing instead of throwing.
        /// </summary>
        public virtual void ReadLightSourceState() {}

        public virtual void ReadLightSourceOperatingTimes()
        {
            throw new NotImplementedException();
        }

        public virtual void ResetLightSourceOperatingTimes()
        {
            throw new NotImplementedException();
        }

        public System.Collections.Generic.IEnumerable<Spectrum> AcquireMultiSampleSpectra(System.Collections.Generic.Dictionary<int, String> motor_positions) {
            // These overloads fill in false for auto_finder_light and null for idle_task, then
            // call the virtual overload, which throws in the base class.
            return AcquireMultiSampleSpectra(motor_positions, auto_finder_light: false, idle_task: null);
        }


        public System.Collections.Generic.IEnumerable<Spectrum> AcquireMultiSampleSpectra(System.Collections.Generic.Dictionary<int, String> motor_positions, bool auto_finder_light) {
            return AcquireMultiSampleSpectra(motor_positions, auto_finder_light, idle_task: null);
        }

        public System.Collections.Generic.IEnumerable<Spectrum> AcquireMultiSampleSpectra(System.Collections.Generic.Dictionary<int, String> motor_positions, IdleTaskHandler idle_task) {
            return AcquireMultiSampleSpectra(motor_positions, auto_finder_light: false, idle_task);
        }

        public virtual System.Collections.Generic.IEnumerable<Spectrum> AcquireMultiSampleSpectra(System.Collections.Generic.Dictionary<int, String> motor_positions, bool auto_finder_light, IdleTaskHandler idle_task) {
            throw new NotSupportedException();
        }

        public virtual Spectrum SingleLineScan(ushort average = 3000, Common.Spectrometer.TriggerType trigger_type = Common.Spectrometer.TriggerType.TripletScanCustom, bool auto_finder_light = false, IdleTaskHandler idle_task = null) {
            throw new NotSupportedException();
        }

        public virtual void ReadLightSourceVoltages()
        {
            throw new NotSupportedException();
        }

        public virtual void ReadFinderDataExtended()
        {
            throw new NotSupportedException();
        }

        public virtual void StartBootLoaderMode()
        {
            throw new NotSupportedException();
        }

        public virtual SgsNt.Protocol.BaseProtocol.PositionDetectionSensorReadData ReadSamplePositionDetectionSensors()
        {
            throw new NotSupportedException();
        }

        public virtual void StartBurnIn(byte[] key, IdleTaskHandler idle_task)
        {
            throw new NotSupportedException();
        }

        public virtual Boolean ReadParkStateIsLocked()
        {
            throw new NotSupportedException();
        }

        public virtual void SetParkState(Boolean lock_spectrometer)
        {
            throw new NotSupportedException();
        }

        public virtual void StartTestMode(Byte test_mode)
        {
            throw new NotSupportedException();
        }

        public virtual SgsNt.SampleHolderPosition GetSampleHolderPosition()
        {
            throw new NotSupportedException();
        }

        public virtual String ReadLastSystemLogEntry()
        {
            throw new NotSupportedException();
        }

        public virtual String ReadVersionString()
        {
            throw new NotSupportedException();
        }

        public virtual UInt32 ReadCpuFrequency()
        {
            throw new NotSupportedException();
        }

        public virtual SgsNt.Protocol.BaseProtocol.SamplePositionDetectionData ReadSamplePositionDetection()
        {
            throw new NotSupportedException();
        }

        public virtual void WriteSamplePositionDetection(SgsNt.Protocol.BaseProtocol.SamplePositionDetectionData sample_positions)
        {
            throw new NotSupportedException();
        }

        public virtual void SetLightSourceConfig(byte[] key, Benchtop.LightSourceControl.LightSourceConfig config) {
            throw new NotSupportedException();
        }

        public bool IsConnected
        {
            // Init, Unknown and every other state except Disconnected count as connected.
            get { return (GetState() != ispec.State.Disconnected); }
        }

        public bool IsIdle
        {
            // Unprogrammed devices count as idle, but a device reported as Init during an open
            // does not.
            get { return (GetState() == ispec.State.Idle || GetState() == ispec.State.Unprogrammed); }
        }

        public bool IsUnknown
        {
            get { return (GetState() == ispec.State.Unknown); }
        }


        public bool StateNotification
        {
            get
            {
                lock (this)
                {
                    return state_notification;
                }
            }
            set
            {
                // Each change is logged. Clearing state_changed drops any change still waiting for
                // NotifyStateChanges, so toggling notification never releases a stale event.
                System.Console.WriteLine("Change state notification to " + value.ToString());

                lock (this)
                {
                    state_notification = value;
                    state_changed = false;
                }
            }
        }

        public ispec.Config CurrentConfig {
            get {
                // The validity check is skipped until the config is initialized, and it is also
                // skipped while the device is Unprogrammed, so such a device can still hand out
                // its config.
                if (current_config.IsInitialized && !current_config.IsValid && GetState() != ispec.State.Unprogrammed) {
                    throw new SgsException(Catalog.GetString("Device configuration is invalid."), this);
                }

                // Any read clears the flag. This includes reads made internally by ToString,
                // WriteConfig(), HasReference, SetAbsorbance and AutoRecalibrationIsPending.
                config_has_changed = false;

                return current_config;
            }
            set {
                if (!value.IsValid) {
                    throw new SgsException(Catalog.GetString("Device configuration is invalid."), this);
                }
                
                // The config is written to the device before it is cached, so if WriteConfig
                // throws, current_config and the flag stay unchanged.
                WriteConfig(value);
                current_config = value;
                config_has_changed = true;
            }
        }

        public bool ConfigHasChanged
        {
            get
            { 
                // True only when a config has been assigned and CurrentConfig has not been read
                // since then; it starts true.
                return config_has_changed;
            }
        }

        public bool HasReference {
            get {
                if(CurrentConfig.HasReferenceSpectrum) {
                    // A reference only counts when the dark intensity is not exactly 0.0, so an
                    // all-dark default is treated as having no reference.
                    return (!CurrentConfig.DarkIntensity.Intensity.Equals(0.0d));
                }
                return false;
            }
        }

        /// <summary>
        ///   Return device specific value for LightSourceDelay
        /// </summary>
        public uint LightSourceDelay { get; set; }
        
        public DataSet Frequency
        {
            get
            {
                return frequency;
            }
        }

        public Common.AcquisitionInfo AcquisitionInfo
        {
            get
            {
                // Returned under lock(this). The constructor sets it to null, so callers see null
                // until it is filled in.
                lock (this)
                {
                    return acquisition_info;
                }
            }
        }

        public Common.CalibrationInfo CalibrationInfo
        {
            set
            {
                lock (this)
                {
                    calibration_info = value;
                }
            }
            
            get
            {
                lock (this)
                {
                    return calibration_info;
                }
            }
        }

        public bool AutoRecalibrationIsPending {
            // The checks run in order and the first one that matches decides. The config checks
            // read CurrentConfig, which can throw for an invalid config.
            get {
                // We need the CalibrationInfo (CalSet) to check the frequency.
                if (CalibrationInfo == null)
                    return true;    // There's nothing we can do.
                    
                // If a wavelength calibration has never been performed this device is
                // never initialized from the device's EEPROM.
                if (!CurrentConfig.HasReferenceSpectrum || CurrentConfig.DarkIntensity.Intensity.Equals(0.0d))
                    return true;
                    
                // Has the calibration interval expired?
                TimeSpan delta = DateTime.Now - CalibrationInfo.CalibrationTime;
                // TimeInterval is compared in minutes. A calibration made 90 minutes ago with an
                // interval of 60 is pending here.
                if (delta.TotalMinutes > CalibrationInfo.TimeInterval)
                {
                    Console.WriteLine("Recalibration is pending: Calibration interval expired.");
                    return true;
                }
                
                // Did we already calibrate once?
                if (Frequency.Count < 1)
                {
                    Console.WriteLine("Recalibration is pending: Frequency count less than 1.");
                    return true;
                }
                
                // Is the deviation paramter still in the specified boundarys?
                if (Math.Abs((Frequency.Y[Frequency.Count-1] - CalibrationInfo.CalibrationFreq) /
                    CalibrationInfo.CalibrationFreq) > CalibrationInfo.FreqDeviation)
                {
                    // Reached when, for example, CalibrationFreq is 1000, FreqDeviation is 0.01
                    // and the last Y value is 1012, because |12 / 1000| = 0.012 exceeds 0.01.
                    Console.WriteLine("Recalibration is pending: Frequency deviation limit exceeded.");
                    return true;
                }

                // We are all right :-)
                return false;
            }
        }

        public void Share(uint port)
        {
            // SetState only accepts Shared from Idle, Waiting or Unprogrammed, so a busy or
            // unknown device is refused here with its state unchanged.
            if (!SetState(ispec.State.Shared)) {
                throw new SgsException(Catalog.GetString("Device is not ready."), this);
            }

            try
            {
                // Registers this device and its serial interface under the given port in the
                // static RemoteSerialInterface registry.
                RemoteSerialInterface.Add(port, new RemoteSerialInterface.InterfaceInfo(this, serial_interface));
            }
            catch(Exception)
            {
                // If registration fails, the state goes back to Idle before the exception
                // propagates, whatever state it was in before Shared.
                SetState(ispec.State.Idle);
                throw;
            }
        }

        public void Unshare()
        {
            // Calling this on a device that is not shared does nothing.
            if (GetState() != ispec.State.Shared) {
                return;
            }

            try {
                // The port is looked up from this device's registration. A failure sets Unknown
                // and skips the reopen below.
                RemoteSerialInterface.Remove(RemoteSerialInterface.GetTcpPort(this));
            }
            catch (Exception) {
                SetState(ispec.State.Unknown);
                throw;
            }

            // Close and Open(true) bring the device back into local use through the subclass,
            // rather than restoring the state directly.
            Close();
            Open(true);
        }

        public Spectroscopy.ProbeType GetFinderProbeType() {

            if (!IsFinder) {
                throw new NotSupportedException(Catalog.GetString("Cannot determine probe type for a device that is not a Finder."));
            }
            // Casing 5 gives SampleSpinnerMode when the peripheral is a sample spinner and
            // InVialMode otherwise. Any other casing gives SpinnerMode.
            if (FinderVersion.Casing == 5) {                
                if (FinderVersion.Peripheral == Benchtop.FinderSetup.FinderPeripheralType.SampleSpinner) {
                    return ProbeType.SampleSpinnerMode;
                }
                else {
                    return ProbeType.InVialMode;
                }
            }
            return ProbeType.SpinnerMode;
        }

        public Common.SpectrumQueue SpectrumQueue {
            get { return spectrum_queue; }
        }

        public DeviceInfo Info {
            get { return info; }
        }

        public UInt64 SpectrumCount {
            get { 
                lock(spectrum_count_mutex) {
                    return __spectrum_count;
                }
            }
            set { 
                // Assignments are ignored while state notification is off.
                if(!StateNotification) 
                    return;

                lock(spectrum_count_mutex) {
                    __spectrum_count = value;
                }

                // The count and the change flag are guarded by separate locks, so a reader can see
                // the new count a moment before the flag is set.
                lock(this) {
                    state_changed = true;
                }
            }
        }
        /// check (with valid configuration) if device is unprogrammed
        public bool IsUnprogrammed {
            get {
                try {
                    // Reads the config without validation. LambdaCenter 0xFFFF means unprogrammed;
                    // any other value, or any exception, gives false.
                    if(ReadConfig(throw_if_invalid: false).LambdaCenter == 0xFFFF) 
                        return true;
                    
                    return false;
                } catch {
                     return false;   
                }
            }
        }  

        
        /// <summary>
        ///   Spectrometer version
        /// </summary>
        public SpectrometerVersion SpectrometerVersion {
            get {
                // The version comes from vendor and product ids together with
                // HardwareVersion.Major. Any combination not matched below gives Unknown.
                if (info.VendorId == 0x0403) // FTDI
                {
                    if (info.ProductId == (uint)SpectrometerType.SGS15 || 
                        info.ProductId == (uint)SpectrometerType.SGS15NoADC ||
                        info.ProductId == (uint)SpectrometerType.SGS15WithoutADC
                    ) {    
                        
                        // Major values 1 to 9 are cast straight to the enum, so Major 3 gives
                        // (SpectrometerVersion)3.
                        if (HardwareVersion.Major >= 1 && HardwareVersion.Major <= 9)
                            return (SpectrometerVersion)HardwareVersion.Major;    
                            
                        return SpectrometerVersion.Unknown;
                    }
                    return SpectrometerVersion.Unknown;
                }
                else if (info.VendorId == VendorId.OBRINEX)
                {
                    if (info.ProductId == (uint)SpectrometerType.SGSNT15) {
                        if (HardwareVersion.Major == 9)
                            return SpectrometerVersion.Sgs1900_V9;
                        return SpectrometerVersion.Unknown;
                    }
                    else if (info.ProductId == (uint)SpectrometerType.SGSNT20 ||
                             info.ProductId == (uint)SpectrometerType.ES22V1 
                    ) {
                        // Only Major 1 satisfies this range, and it maps to enum value 1 + 9 = 10.
                        if (HardwareVersion.Major >= 1 && HardwareVersion.Major <= 1)
                            return (SpectrometerVersion)HardwareVersion.Major + 9;
                        return SpectrometerVersion.Unknown;
                    }
                    else if (info.ProductId == (uint)SpectrometerType.CAL20V1 ||
                             info.ProductId == (uint)SpectrometerType.ES22V1Old
                    ) {
                        // These product ids map to ES22_V1 whatever the hardware version is.
                        return SpectrometerVersion.ES22_V1;
                    }
                    return SpectrometerVersion.Unknown; 
                }
                return SpectrometerVersion.Unknown;
            }
        }

        public bool IsFinder {
            get { return is_finder; }
        }
        
        public bool CanAcquireSpectra {
            get { return can_acquire_spectra; }
        }

        public bool AssumedFinderLEDState {
            get { return assumed_finder_led_state; }
        }
        
        public bool LimitBandwith { 
            get { return limit_bandwith; } 
            set { limit_bandwith = value; }
        }

        public DriverType DriverType
        {
            // Reads from serial_interface, which the constructor set from the remote client or the
            // local initializer.
            get { return serial_interface.DriverType; }
        }

        public Common.VersionInfo VersionInfo
        {
            get { return version_info; }
        }

        public Common.Version ProtocolVersion
        {
            // ProtocolVersion, ScanEngineVersion and HardwareVersion all read the version_info
            // object passed to the constructor.
            get { return version_info.ProtocolVersion; }
        }

        public Common.Version ScanEngineVersion
        {
            get { return version_info.ScanEngineVersion; }
        }

        public Common.Version HardwareVersion
        {
            get { return version_info.HardwareVersion; }
        }

        public String FirmwareVersion
        {
            get { return firmware_version; }
        }

        public String FirmwareRevision
        {
            get { return firmware_revision; }
        }

        public DateTime LutTimestamp
        {
            get { return lut_timestamp; }
        }

        public bool IsShared
        {
            get { return GetState() == ispec.State.Shared; }
        }
        
        /// <summary>
        /// Static value read once from the environment, defaulting to 5. A value that is not a
        /// number makes Int32.Parse throw when the static is initialized.
        /// </summary>
        public static int ReadSpectrumTryCount { get; set; } = Int32.Parse(System.Environment.GetEnvironmentVariable("HCL_READ_SPECTRUM_TRY_COUNT") ?? "5"); 

        #endregion Properties
    }
}
