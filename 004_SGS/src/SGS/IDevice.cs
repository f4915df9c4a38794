/*
 * Declares the contract for a spectrometer device. It defines event delegates for exceptions,
 * warnings, disconnect, removal, state changes and new spectra, and a two-value I2C bus enum. The
 * IDevice interface covers the finder wheel and light source, touch board, temperature control,
 * sample position detection, and spectrometer acquisition and configuration. The alias for Version
 * picks Obrinex.SGS.Common.Version, because with using System the bare name would otherwise be
 * ambiguous. Many write and setup members take a byte[] key as their first argument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Obrinex.Common;
using Obrinex.SGS.Benchtop;
using Obrinex.SGS.Common;
using Obrinex.SGS.SerialInterface;
using Obrinex.Spectroscopy;
using Version = Obrinex.SGS.Common.Version;

namespace Obrinex.SGS
{
    /// <summary>
    /// The single, stream and quick-stream handlers share one signature, the device plus a
    /// Spectrum, but are distinct delegate types. Each event therefore stores its own delegate
    /// type, though one method with that signature can be attached to all three.
    /// </summary>
    public delegate void NewExceptionHandler(SgsException ex);
    public delegate void NewWarnigHandler(IDevice dev, string msg);
    public delegate void BeforeDisconnectHandler(IDevice device);
    public delegate void RemovedHandler(IDevice device);
    public delegate void StateChangedHandler(IDevice device);
    public delegate void NewSingleHandler(IDevice device, Spectrum spectrum);
    public delegate void NewStreamHandler(IDevice device, Spectrum spectrum);
    public delegate void NewQuickStreamHandler(IDevice device, Spectrum spectrum);

    public enum I2CBusId : byte { Internal, External };

    /// <summary>
    /// Several members accept an IdleTaskHandler, the same delegate type as the IdleTask event; in
    /// SetFinderPosition and SetFinderLightSource it defaults to null.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMemberInSuper.Global")]
    [SuppressMessage("ReSharper", "InvertIf")]
    [SuppressMessage("ReSharper", "StringLiteralTypo")]
    public interface IDevice
    {
        event NewExceptionHandler NewException;
        event NewWarnigHandler NewWarning;
        event BeforeDisconnectHandler BeforeDisconnect;
        event RemovedHandler Removed;
        event StateChangedHandler StateChanged;
        event NewSingleHandler NewSingle;
        event NewStreamHandler NewStream;
        event NewQuickStreamHandler NewQuickStream;
        event IdleTaskHandler IdleTask;

        /// <summary>
        /// The position is a plain int, the same type as the FinderWheelPosition constants, whose
        /// Moving and Unknown values lie at the top of the int range.
        /// </summary>
        int FinderPosition { get; }
        string FinderPositionName { get; }
        string FinderPositionTypeName { get; }
        FinderPositionType FinderPositionType { get; }

        /// <summary>
        /// idle_task and no_wait are both optional, so SetFinderPosition(p) passes a null idle task
        /// and no_wait false.
        /// </summary>
        void SetFinderPosition(int position, IdleTaskHandler idle_task = null, bool no_wait = false);

        bool FinderLightSourceState { get; }
        void SetFinderLightSource(bool on, IdleTaskHandler idle_task = null);
        void ResetLightSourceStats();
        short LightSourceReady();

        #region Light Source

        uint LightSourceDelay { get; set; }

        void SetLightSourceConfig(byte[] key, Benchtop.LightSourceControl.LightSourceConfig config);

        void StartBurnIn(byte[] key, IdleTaskHandler idle_task);
        Benchtop.LightSourceControl.LightSourceQuery CurrentLightSourceState { get; }
        void ReadLightSourceState();
        Benchtop.LightSourceControl.LightSourceOperatingTimes LightSourceOperatingTimes { get; }
        void ReadLightSourceVoltages();

        Benchtop.LightSourceControl.LightSourceSettings LightSourceSettings { get; }

        void ReadLightSourceOperatingTimes();
        void ResetLightSourceOperatingTimes();
        void WriteLightSourceVoltages(Benchtop.LightSourceControl.LightSourceSettings light_voltages);

        #endregion

        #region Touch Board

        Benchtop.TouchBoard.TouchBoardLEDs TouchBoardLEDs { get; set; }
        byte ReadTouchButtonLightState();

        #endregion

        #region TemperatureControl

        void WriteTemperatureControlInput(byte[] key, byte val);
        byte ReadTemperatureControlInput();
        void WriteTemperatureControlInfo(byte[] key, byte version, byte control_value, double target_temperature);
        /// <summary>
        /// Returns through out parameters the same three values that WriteTemperatureControlInfo
        /// takes after its key.
        /// </summary>
        void ReadTemperatureControlInfo(out byte version, out byte control_value, out double target_temperature);
        double ReadFinderTemperature();
        double LastTemperature { get; }
        TemperatureHistory TemperatureHistory { get; }
        Benchtop.TemperatureControl.DeviceTemperatures Temperatures { get; }
        void WriteTemperatures(bool set_pid = false);
        void ReadTemperatures();
        void ResetTemperatures();
        void SetCapsuleTemperature();
        void SetDetectorTemperature(bool set_pid);

        #endregion

        #region System Status

        /// <summary>
        /// Takes the same SamplePositionDetectionData type that ReadSamplePositionDetection
        /// returns.
        /// </summary>
        void WriteSamplePositionDetection(SgsNt.Protocol.BaseProtocol.SamplePositionDetectionData sample_positions);

        #endregion System Status

        #region Spectrometer

        bool IsConnected { get; }
        bool IsIdle { get; }
        bool IsUnknown { get; }
        bool StateNotification { get; set; }
        /// <summary>
        /// A Spectrometer.Config whose Name falls back to this device's Info.SerialNumber, and
        /// whose TimeoutMs follows Average while AutoTimeout is on.
        /// </summary>
        Spectrometer.Config CurrentConfig { get; set; }
        bool ConfigHasChanged { get; }
        bool HasReference { get; }
        DataSet Frequency { get; }
        AcquisitionInfo AcquisitionInfo { get; }
        CalibrationInfo CalibrationInfo { get; set; }
        bool AutoRecalibrationIsPending { get; }
        SpectrumQueue SpectrumQueue { get; }
        DeviceInfo Info { get; }
        ulong SpectrumCount { get; set; }
        bool IsUnprogrammed { get; }
        bool IsFinder { get; }
        bool CanAcquireSpectra { get; }
        bool AssumedFinderLEDState { get; }
        bool LimitBandwith { get; set; }
        DriverType DriverType { get; }
        VersionInfo VersionInfo { get; }
        /// <summary>
        /// ProtocolVersion, ScanEngineVersion and HardwareVersion use the aliased
        /// Obrinex.SGS.Common.Version, while FirmwareVersion and FirmwareRevision are strings.
        /// </summary>
        Version ProtocolVersion { get; }
        Version ScanEngineVersion { get; }
        Version HardwareVersion { get; }
        string FirmwareVersion { get; }
        string FirmwareRevision { get; }
        DateTime LutTimestamp { get; }
        bool IsShared { get; }
        Benchtop.FinderSetup.FinderVersion FinderVersion { get; }
        SpectrometerVersion SpectrometerVersion { get; }
        bool HasKeyPad { get; }
        HardwareProperties HardwareProperties { get; }
        bool DisableInternalExceptionHandling { get; set; }
        int MinAverage { get; }
        bool IgnoreSgsExceptions { get; set; }
        int MaxAverage { get; }
        int LutLength { get; }

        void Open(bool auto_init = true);
        void Close();

        void WriteEEPROM();

        /// <summary>
        /// StartSingle and Single appear in several overloads here and further down, combining
        /// auto_finder_light and idle_task; the parameterless forms leave both out.
        /// </summary>
        void StartSingle(bool auto_finder_light);
        Spectrum Single(bool auto_finder_light, IdleTaskHandler idle_task);

        /// <summary>
        /// Four overloads cover every combination of auto_finder_light and idle_task around the
        /// same motor_positions dictionary, which is keyed by int with string values.
        /// </summary>
        IEnumerable<Spectrum> AcquireMultiSampleSpectra(Dictionary<int, string> motor_positions);
        IEnumerable<Spectrum> AcquireMultiSampleSpectra(Dictionary<int, string> motor_positions, bool auto_finder_light);
        IEnumerable<Spectrum> AcquireMultiSampleSpectra(Dictionary<int, string> motor_positions, IdleTaskHandler idle_task);
        IEnumerable<Spectrum> AcquireMultiSampleSpectra(Dictionary<int, string> motor_positions, bool auto_finder_light, IdleTaskHandler idle_task);

        /// <summary>
        /// Defaults to an average of 3000 and the TripletScanCustom trigger (value 8), with
        /// automatic finder light off and no idle task.
        /// </summary>
        Spectrum SingleLineScan(
            ushort average = 3000,
            Spectrometer.TriggerType trigger_type = Spectrometer.TriggerType.TripletScanCustom,
            bool auto_finder_light = false,
            IdleTaskHandler idle_task = null);

        void ReadFinderDataExtended();

        void StartBootLoaderMode();
        void StartQuickStream();
        void StartStream();
        void StopStream();
        void StartSingle();
        Spectrum Single();
        Spectrum Single(bool auto_finder_light);
        Spectrum Single(IdleTaskHandler idle_task);

        void WriteConfig();
        int GetKeyPadSize();
        bool FinderButtonPressed();

        void SwitchFinderStatusLED(bool green);
        void SwitchFinderStatusLED(bool hw_linked, bool blinking);

        void SetFinderFanSpeed(bool on);
        void SetMaintenanceMode(byte[] key);
        void SetExtendedSpectrumMode(byte[] key);
        void SetOscillationMode(byte[] key, ushort factor);
        void SetTestMode(byte[] key, byte mode, ushort param);
        void WriteSerialNumber(byte[] key, string serial);
        string ReadSerialNumber();
        void WriteOemSerialNumber(string serial);
        string ReadOemSerialNumber();
        string ReadSystemLog(byte[] key);
        void WriteUsbProductId(byte[] key, ushort pid);
        /// <summary>
        /// Takes a Spectrometer.LUT, which its constructors make plain, extended, copied from
        /// another table or computed from angles.
        /// </summary>
        void WriteLut(byte[] key, Spectrometer.LUT lut);
        void WriteMasterKey(byte[] maintenance_key, byte[] key);
        byte[] ReadMasterKey(byte[] challenge);
        void WriteIndividualKey(byte[] maintenance_key, byte[] key);
        byte[] ReadIndividualKey(byte[] challenge);
        void WriteAverageCount(ushort count);
        ushort ReadAverageCount();
        void WriteAdcResolution(byte[] key, byte bits);
        byte ReadAdcResolution();
        void WriteSampleCount(ushort count);
        ushort ReadSampleCount();
        uint ReadClockFrequency();

        void WriteStepperMotorParameters(byte[] key, byte[] parameters);
        byte[] ReadStepperMotorParameters();

        void WriteDimmerParameter(byte[] key, byte val);
        byte ReadDimmerParameter();

        int ReadAcquisitionOffset();

        void WriteEEPROM(byte addr, int val);
        int ReadEEPROM(byte addr);
        double ReadStatus();
        SystemStats ReadSystemStats();
        void ResetSystemOperatingHours(byte[] key);
        /// <summary>
        /// Takes the byte-backed FinderStatusType, not FinderStatus.
        /// </summary>
        void SetFinderStatus(FinderStatusType status);
        bool FinderOnInitPosition();
        void SetAdcCount(byte[] key, ushort samples);
        ushort[] ReadAdcValues(byte[] key);
        void WriteAdcCorrection(byte[] key, double[] parameters);
        void WriteFinderPcbHardwareVersion(byte[] key, byte[] versions);
        void WriteFinderOverrideHardwareVersion(byte[] key, byte[] versions);
        byte[] ReadFinderHardwareVersion();
        void WriteFinderPCBCommand(byte[] command);
        DataSet ReadAdcCorrection();
        void WriteHardwareVersion(byte[] key, byte major, byte minor);
        void WriteHardwareProperties(byte[] key, HardwareProperties device_properties);
        Spectrum AcquireAdcBufferSpectrum(byte[] key, ushort[] buf);
        void WriteFinderIdleTime(uint idle_seconds);
        uint ReadFinderIdleTime();
        void WriteSessionTimeout(ushort timeout_seconds);
        void StartSampleSpinner(sbyte velocity);
        void StopSampleSpinner();
        void RotateSampleSpinner(sbyte velocity, ushort angle);
        void WriteSampleSpinnerCorrections(double slope, double offset);
        /// <summary>
        /// Returns through out parameters the slope and offset that WriteSampleSpinnerCorrections
        /// takes.
        /// </summary>
        void ReadSampleSpinnerCorrections(out double slope, out double offset);
        void WriteScanEngineMsaFactor(byte[] key, double msa_factor);
        void ResetSampleSpinnerCounter();
        double ReadScanEngineMsaFactor();
        uint ReadSampleSpinnerCounter();
        bool CanReadExtendedData { get; set; }
        void WaitForIdle(int timeout);

        /// <summary>
        /// GetState returns a Spectrometer.State, and SetState takes one and reports its outcome as
        /// a bool.
        /// </summary>
        Spectrometer.State GetState();

        void SetAbsorbance(Spectrum spectrum);
        void SetWavelengthCorrection(Spectrum spectrum);

        void Share(uint port);
        void Unshare();
        ProbeType GetFinderProbeType();
        bool SetState(Spectrometer.State state);
        void RemoveNotify();
        void RebootToBootloader();
        void SetParkState(bool lock_spectrometer);
        bool ReadParkStateIsLocked();
        void StartTestMode(byte test_mode);
        SgsNt.Protocol.BaseProtocol.PositionDetectionSensorReadData ReadSamplePositionDetectionSensors();
        SgsNt.Protocol.BaseProtocol.SamplePositionDetectionData ReadSamplePositionDetection();
        SgsNt.SampleHolderPosition GetSampleHolderPosition();
        string ReadLastSystemLogEntry();
        string ReadVersionString();
        uint ReadCpuFrequency();

        #endregion
    }
}
