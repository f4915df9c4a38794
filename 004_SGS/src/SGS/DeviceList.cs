/*
 * Keeps one process-wide list of connected devices, keyed by serial number and filled by the USB
 * device finder's Added and Removed callbacks or by remote devices added by hand. Init creates the
 * single instance, Get waits up to ten seconds for the finder's first scan before returning it,
 * and Close disposes it and clears it so Init can run again. For each new device the list reads
 * version info through the matching backend, picks a device class from the protocol version id,
 * forwards that device's events as list-level events and stores it. Devices that fail these steps
 * go on a blacklist instead. Instance state is guarded by lock(this), and the static instance by a
 * lock on the InstanceMutex object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Obrinex.SGS.SerialInterface;
using Obrinex.SGS.SerialInterface.USB.DeviceFinder;
using Obrinex.SGS.Sgs1900;
using Obrinex.SGS.SgsNt;
using Obrinex.Unix;

namespace Obrinex.SGS
{
    /// <summary>
    /// Singleton list of connected devices
    /// </summary>
    public class DeviceList
    {
        public delegate void DeviceAddedHandler(DeviceList list, string serial);
        /// <summary>
        /// device_name is read from the device before it is closed, because the device is no longer
        /// in the list when this event fires.
        /// </summary>
        public delegate void DeviceRemovedHandler(DeviceList list, string serial, string device_name);
        public delegate void ChangedHandler(DeviceList list);
        public delegate void DeviceStateChangedHandler(IDevice dev);
        public delegate void DeviceExceptionHandler(SgsException ex);
        public delegate void DeviceWarningHandler(IDevice dev, string message);

        public event DeviceAddedHandler    DeviceAdded;
        public event DeviceRemovedHandler  DeviceRemoved;
        public event ChangedHandler        Changed;
        public event DeviceStateChangedHandler DeviceStateChanged;
        public event DeviceExceptionHandler    DeviceException;
        public event DeviceWarningHandler      DeviceWarning;

        /// <summary>
        /// Returns a new collection copied under the lock, so callers can enumerate it while
        /// devices are added or removed on other threads.
        /// </summary>
        public IEnumerable<IDevice> Values {
            get {
                lock (this) {
                    return [.. Devices.Values];
                }
            }
        }

        public IEnumerable<string>  Serials {
            get {
                lock (this) {
                    return [.. Devices.Keys];
                }
            }
        }

        /// <summary>
        /// Returns true only if every device reports Idle, Disconnected or Unknown, and true for an
        /// empty list. The loop stops at the first device in any other state.
        /// </summary>
        public bool AllIdleOrDisconnected {
            get {
                bool idle = true;
                lock (this) {
                    foreach (var dev in Devices.Values) {
                        var state = dev.GetState();
                        if (state != Common.Spectrometer.State.Idle &&
                            state != Common.Spectrometer.State.Disconnected &&
                            state != Common.Spectrometer.State.Unknown) {
                            idle = false;
                            break;
                        }
                    }
                }
                return idle;
            }
        }

        public int Count {
            get {
                lock (this) {
                    return Devices.Count;
                }
            }
        }

        /// <summary>
        /// Determine conent of the device list
        /// </summary>
        public bool Contains(IDevice dev) {
            lock (this) {
                return Devices.ContainsValue(dev);
            }
        }

        /// <summary>
        /// Shut down and destroy device list
        /// </summary>
        void Dispose()
        {
            lock (this) {
                // The finder is disposed before the devices are closed. A failure here is only
                // logged, so the devices are still closed.
                try {
                    DeviceFinder.Dispose();
                }
                catch (Exception ex) {
                    Console.WriteLine("Cannot dispose device list: {0}", ex.Message);
                }

                // Iterates over a copy of the keys because DisconnectAndRemoveDevice removes
                // entries from Devices, and removing entries while enumerating the dictionary
                // itself would throw InvalidOperationException.
                foreach (string serial in Devices.Keys.ToList()) {
                    try {
                        DisconnectAndRemoveDevice(serial);
                    }
                    catch (Exception ex) {
                        Console.WriteLine("Cannot close device {0}: {1}", serial, ex.Message);
                    }
                }

                // Set while the lock is still held, so a finder callback that was waiting on
                // lock(this) sees the flag and returns instead of touching the emptied list.
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Determine connent of the device list
        /// </summary>
        public IDevice this[string key] {
            get {
                lock (this) {
                    // An unknown serial gives null instead of throwing KeyNotFoundException.
                    if (Devices.TryGetValue(key, out IDevice dev))
                        return dev;
                    return null;
                }
            }
        }

        public bool ContainsSerial(string serial) {
            lock (this) {
                return Devices.ContainsKey(serial);
            }
        }

        /// <summary>
        /// Check whether the devices list contains a device withe the given name
        /// </summary>
        /// <param name="name">Device name to check</param>
        public bool ContainsName(string name)
        {
            lock (this) {
                // Exact, case-sensitive comparison against each device's CurrentConfig.Name.
                return Devices.Values.Any(d => d.CurrentConfig.Name == name);
            }
        }

        /// <summary>
        /// Return first device of list, null if the list is empty
        /// </summary>
        public IDevice GetFirstDevice()
        {
            lock (this) {
                return Devices.Values.FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the device with the given name (if not available: null)
        /// </summary>
        /// <param name="name">Name of the device</param>
        public IDevice GetByName(string name)
        {
            lock (this) {
                return Devices.Values.FirstOrDefault(d => d.CurrentConfig.Name == name);
            }
        }

        /// <summary>
        /// Only InitDevice reads this flag, so it affects devices added after it is set. Devices
        /// already in the list keep their timeout settings.
        /// </summary>
        public bool DisableTimeout {
            set {
                lock (this) {
                    disable_timeout = value;
                }
            }
        }

        public bool ActivateQueues {
            get {
                lock (this) {
                    return activate_queues;
                }
            }
            // Unlike DisableTimeout, this applies the value to every device already in the list
            // and also stores it so InitDevice can give it to devices created later.
            set {
                lock (this) {
                    foreach (var dev in Devices.Values) {
                        dev.SpectrumQueue.IsActive = value;
                    }
                    activate_queues = value;
                }
            }
        }

        // ===== Internal members =====

        private readonly List<string> blacklist = new List<string>();
        public List<string> Blacklist {
            get {
                lock (this) {
                    // Returns a copy, so callers cannot change the internal blacklist.
                    return blacklist.ToList();
                }
            }
        }

        /// <summary>
        /// Set once by the constructor. When true, OnDeviceAdded ignores every device that is not
        /// remote.
        /// </summary>
        private bool ConnectOnlyToRemoteDevices {
            get;
            set;
        }

        private bool IsDisposed {
            get;
            set;
        }

        /// <summary>
        /// Key is the device serial number. Devices.Add throws if the serial is already present,
        /// and that exception reaches HandleExceptions.
        /// </summary>
        private Dictionary<string, IDevice> Devices {
            get;
            set;
        } = new Dictionary<string, IDevice>();

        /// <summary>
        /// Private constructor
        /// </summary>
        private DeviceList(IEnumerable<SerialInterfaceConfig> usb_configs, bool only_remote_devices = false)
        {
            // Standby is disabled for the thread that calls Init. Close re-enables it for the
            // thread that calls Close.
            Obrinex.Common.OperatingSystem.DisableSystemStandbyForCurrentThread();

            ConnectOnlyToRemoteDevices = only_remote_devices;
            // The finder instance is fetched and subscribed to while holding the finder's own
            // InstanceSync lock, so both steps happen together with respect to other code that
            // takes that lock.
            lock (UsbDeviceFinder.InstanceSync) {
                DeviceFinder               = UsbDeviceFinder.GetInstance(usb_configs);
                DeviceFinder.Added        += OnDeviceAdded;
                DeviceFinder.Removed      += OnDeviceRemoved;
            }
        }

        public void ResetBlacklist()
        {
        }

        /// <summary>
        /// Callback: Handle for newly connected devices
        /// </summary>
        private void OnDeviceAdded(DeviceInfo device_info)
        {
            // The whole add runs under lock(this), including the DeviceAdded and Changed handlers,
            // so those handlers run while the list is locked. A null from GetVersionInfo or
            // InitDevice means the serial has just been blacklisted.
            lock (this) {
                try {
                    if (IsDisposed) {
                        return;
                    }

                    if (ConnectOnlyToRemoteDevices && !device_info.IsRemote) {
                        return;
                    }

                    // Only a USB arrival can replace an entry with the same serial. A remote
                    // arrival skips this step.
                    if (!device_info.IsRemote) {
                        // New USB device found. Check if it was previously disconnected because
                        // of a firmware update:
                        MoveRemoteDeviceToUsb(device_info);
                    }

                    var version_info = GetVersionInfo(device_info);
                    if (version_info == null) {
                        return;
                    }

                    var dev = InitDevice(device_info, version_info);
                    if (dev == null) {
                        return;
                    }

                    // Reached only when both a version and a device object were obtained. A
                    // failure in a device constructor is not blacklisted and goes through
                    // HandleExceptions.
                    Devices.Add(device_info.SerialNumber, dev);

                    DeviceAdded?.Invoke(this, device_info.SerialNumber);
                    Changed?.Invoke(this);
                    Console.WriteLine("DeviceList.Update(): Adding new device " + device_info.SerialNumber);
                    Console.WriteLine("Current device count: " + Devices.Count.ToString());
                }
                catch (Exception ex) {
                    // Rethrows everything except disposal and thread-abort exceptions, so the
                    // error reaches whoever raised the callback: the finder, or a caller of
                    // AddRemoteDevice.
                    HandleExceptions(ex);
                }
            }
        }

        private Common.VersionInfo GetVersionInfo(DeviceInfo device_info)
        {
            try {
                // A remote device takes its version info from its client. A USB device queries the
                // static GetVersionInfo of its backend class.
                if (device_info.IsRemote) {
                    return device_info.RemoteSerialInterfaceClient.VersionInfo;
                }

                switch (device_info.UsbBackend) {
                    case SerialInterfaceConfig.BackendType.FT245BL: return SerialInterface.USB.FT245BL.GetVersionInfo(device_info, false);
                    case SerialInterfaceConfig.BackendType.CP2130:  return SerialInterface.USB.CP2130.GetVersionInfo(device_info, false);
                    case SerialInterfaceConfig.BackendType.STM32:   return SerialInterface.USB.STM32.GetVersionInfo(device_info, false);
                    case SerialInterfaceConfig.BackendType.Raspian: return SerialInterface.USB.RaspianCom.GetVersionInfo(device_info, false);

                    default:
                        throw new NotSupportedException(Catalog.GetString("Unknown device type."));
                }
            }
            catch (Exception ex) {
                // Any failure is caught here, including the NotSupportedException for an unhandled
                // backend. The serial is blacklisted without raising DeviceException, and null is
                // returned.
                string msg = String.Format("Adding device to blacklist: {0} ({1}",
                    device_info.SerialNumber, ex.Message);

                OnDeviceBlackListed(device_info.SerialNumber, msg, false);
                return null;
            }
        }

        private IDevice InitDevice(DeviceInfo device_info, Common.VersionInfo version_info)
        {
            IDevice dev = null;

            // Each protocol version id selects one device class, and some ids share a class. For
            // example, 13 gives Device0_13, 0x0106 gives DeviceNt1_6, and both 0x0100 and 0xc900
            // give Prototype.
            switch (version_info.ProtocolVersion.Id) {
                case 0:     dev = new Device0_0     (device_info, version_info); break;
                case 10:    dev = new Device0_10    (device_info, version_info); break;
                case 11:    dev = new Device0_11    (device_info, version_info); break;
                case 12:    dev = new Device0_12    (device_info, version_info); break;
                case 13:    dev = new Device0_13    (device_info, version_info); break;
                case 14:    dev = new Device0_14    (device_info, version_info); break;
                case 15:    dev = new Device0_15    (device_info, version_info); break;
                case 16:    dev = new Device0_16    (device_info, version_info); break;
                case 17:    dev = new Device0_17    (device_info, version_info); break;
                case 18:    dev = new Device0_18    (device_info, version_info); break;
                case 19:    dev = new Device0_19    (device_info, version_info); break;
                case 20:    dev = new Device0_20    (device_info, version_info); break;
                case 21:    dev = new Device0_21    (device_info, version_info); break;

                case 0xc715:dev = new CalibrationDevice.CalibrationDevice0_21(device_info, version_info); break;
                case 0xc816:dev = new Device0_22    (device_info, version_info); break;

                case 0xc8ff:dev = new Device0_255   (device_info, version_info); break;

                case 0x0100:
                case 0xc900:
                            dev = new Prototype     (device_info, version_info); break;

                case 0x0101:
                            dev = new DeviceNt1_1   (device_info, version_info); break;

                case 0x0102:
                            dev = new DeviceNt1_2   (device_info, version_info); break;

                case 0x0105:dev = new DeviceNt1_5   (device_info, version_info); break;
                case 0x0106:dev = new DeviceNt1_6   (device_info, version_info); break;
                case 0x0107:dev = new DeviceNt1_7   (device_info, version_info); break;
                case 0x0108:
                case 0xc908:dev = new DeviceNt1_8   (device_info, version_info); break;

                default: {
                    string msg = String.Format(Catalog.GetString(
                        "Cannot open device with the serial number {0}: " +
                        "Unknown protocol version {1}."), device_info.SerialNumber, version_info.ProtocolVersion);

                    // An unknown protocol version is reported more loudly than a version-read
                    // failure: the true argument also raises DeviceException.
                    OnDeviceBlackListed(device_info.SerialNumber, msg, true);
                    return null;
                }
            }

            // New devices take the list's current queue setting, so ActivateQueues applies to late
            // arrivals as well.
            dev.SpectrumQueue.IsActive = activate_queues;

            // These four subscriptions must match the four removals in DisconnectAndRemoveDevice.
            // Otherwise a removed device would keep the list reachable through its events.
            dev.StateChanged += StateChangedNotify;
            dev.IdleTask     += DeviceIdleTaskNotify;
            dev.NewException += NotifyDeviceException;
            dev.NewWarning   += NotifyDeviceWarning;

            // With DisableTimeout set, AutoTimeout is turned off and TimeoutMs is set to 0.
            if (disable_timeout) {
                dev.CurrentConfig.AutoTimeout = false;
                dev.CurrentConfig.TimeoutMs = 0;
            }

            return dev;
        }

        /// <summary>
        /// Callback: Handle disconnected devices
        /// </summary>
        private void OnDeviceRemoved(DeviceInfo device_info)
        {
            // Used for both USB unplugs and RemoveRemoteDevice. Serials that are neither
            // blacklisted nor listed are ignored.
            lock (this) {
                try {
                    if (IsDisposed) {
                        return;
                    }

                    // Removing a blacklisted device only clears its blacklist entry, so a later
                    // arrival of the same serial is tried again. Only Changed is raised because no
                    // device object existed.
                    if (blacklist.Contains(device_info.SerialNumber)) {
                        blacklist.Remove(device_info.SerialNumber);
                        Changed?.Invoke(this);
                    }
                    else if (Devices.ContainsKey(device_info.SerialNumber)) {
                        string device_name = DisconnectAndRemoveDevice(device_info.SerialNumber);

                        DeviceRemoved?.Invoke(this, device_info.SerialNumber, device_name);
                        Changed?.Invoke(this);
                    }
                }
                catch (Exception ex) {
                    HandleExceptions(ex);
                }
            }
        }

        /// <summary>
        /// Disconnect a device and remove it from the list.
        /// </summary>
        /// <returns>Original name of the removed device.</returns>
        /// <param name="serial">Serial of the device to be removed.</param>
        private string DisconnectAndRemoveDevice(string serial)
        {
            // Throws KeyNotFoundException for an absent serial. Every caller checks ContainsKey
            // first or iterates existing keys.
            IDevice dev = Devices[serial];
            string device_name = dev.CurrentConfig.Name;

            // If SetState raises StateChanged, that event still reaches DeviceStateChanged,
            // because the handlers are detached only afterwards.
            dev.SetState(Common.Spectrometer.State.Disconnected);
            dev.Close();
            dev.RemoveNotify();

            dev.StateChanged -= StateChangedNotify;
            dev.IdleTask     -= DeviceIdleTaskNotify;
            dev.NewException -= NotifyDeviceException;
            dev.NewWarning   -= NotifyDeviceWarning;

            // A failed remote disconnect is only logged, so the entry is still removed from
            // Devices.
            try {
                if (dev.Info.IsRemote) {
                    dev.Info.RemoteSerialInterfaceClient.Disconnect();
                }
            }
            catch (Exception ex) {
                Console.WriteLine("Cannot disconnect remote device {0}: {1}", serial, ex.Message);
            }

            Devices.Remove(serial);
            return device_name;
        }

        /// <summary>
        /// Callback: Device op the blacklist
        /// </summary>
        void OnDeviceBlackListed(string serial, string message, bool raise_device_exception)
        {
            // Acts only the first time a serial is blacklisted. A device that keeps failing is
            // logged, and announced through Changed, once until its removal clears the entry. The
            // blacklist has no lock of its own; callers reach this under lock(this) from
            // OnDeviceAdded.
            if (!blacklist.Contains(serial)) {
                Console.WriteLine(message);

                blacklist.Add(serial);

                if (raise_device_exception) {
                    // The exception carries a null device because no device object was created.
                    DeviceException?.Invoke(new SgsException(message, null));
                }

                Changed?.Invoke(this);
            }
        }

        /// <summary>
        /// Callback: Exception handling for events
        /// </summary>
        /// <param name="ex">Exception</param>
        private void HandleExceptions(Exception ex)
        {
            // Disposal and thread-abort exceptions are swallowed. Any other exception is logged
            // and rethrown wrapped, with the original as the inner exception.
            if (ex is ObjectDisposedException) {
                return;
            }

            if (ex is ThreadAbortException) {
                return;
            }

            string message = String.Format(
                Catalog.GetString("Unhandled exception while updating device list:" + "{0}"), ex.Message);
            Console.WriteLine(message);
            throw new Exception(message, ex);
        }

        /* ===== Callbacks ===== */

        /// <summary>
        /// Event: State of a sensor has been changed
        /// </summary>
        void StateChangedNotify(IDevice dev)
        {
            // This and the two forwarders below re-raise per-device events as list events, so
            // subscribers do not need to attach to each device.
            DeviceStateChanged?.Invoke(dev);
        }

        /// <summary>
        /// Event: Exception occured in sensor
        /// </summary>
        void NotifyDeviceException(SgsException ex)
        {
            DeviceException?.Invoke(ex);
        }

        /// <summary>
        /// Event: Warning occured in sensor
        /// </summary>
        void NotifyDeviceWarning(IDevice dev, string message)
        {
            DeviceWarning?.Invoke(dev, message);
        }

        /// <summary>
        /// Event: Device is idle
        /// </summary>
        void DeviceIdleTaskNotify()
        {
        }

        /* ===== Device Finder ===== */

        /// <summary>
        /// Device finder which detects connected USB devices
        /// </summary>
        private UsbDeviceFinder DeviceFinder {
            get;
            set;
        }

        /// <summary>
        /// Add a remote device that can be accessed via RemoteSerialInterface.
        /// </summary>
        /// <param name="server">DNS name or IP address of the computer that runs the SerialInterfaceServer.</param>
        /// <param name="port">Port that is used for remote access (must be the same as SerialInterfaceServer_port
        /// in spectrometer_settings.ini on the server)</param>
        public void AddRemoteDevice(string server, uint port)
        {
            // Creates a client for the server and port, rejects a serial that is already listed,
            // then runs the same add path as a USB arrival. OnDeviceAdded takes the lock
            // separately from the duplicate check.
            if (IsDisposed) {
                return;
            }

            var remote_serial_interface = new RemoteSerialInterfaceClient(server, port);
            lock (this) {
                if (ContainsSerial(remote_serial_interface.DeviceInfo.SerialNumber)) {
                    string msg = string.Format(Catalog.GetString("A device with the serial number {0} is already opened."),
                                               remote_serial_interface.DeviceInfo.SerialNumber);
                    throw new Exception(msg);
                }
            }

            OnDeviceAdded(remote_serial_interface.DeviceInfo);
        }

        /// <summary>
        /// Remove a previously connected remote device.
        /// </summary>
        /// <param name="device">The remote device to remove.</param>
        public void RemoveRemoteDevice(IDevice device)
        {
            // Uses the device's own Info, so removal follows the normal OnDeviceRemoved path,
            // including the DeviceRemoved and Changed events.
            OnDeviceRemoved(device.Info);
        }

        /// <summary>
        /// When the firmware of a SGS device is updated, the STM32 firmware will resume execution
        /// after around a second. If the application is currently connected to a SGS device, the
        /// Device Manager will still report the device as connected. In this case, the SGS library
        /// has been disconnected without the host operating system noticing it. This means when
        /// the device enumerates again, the library has to disconnect and remove the remote device
        /// as well before connecting via USB again.
        /// </summary>
        /// <param name="device_info">Device info of the USB device that has been detected.</param>
        private void MoveRemoteDeviceToUsb(DeviceInfo device_info)
        {
            // Acts only when the same serial is already listed as a remote device. A listed USB
            // device, or an unlisted serial, leaves the list unchanged.
            if (!Devices.ContainsKey(device_info.SerialNumber)) {
                return;
            }

            if (!Devices[device_info.SerialNumber].Info.IsRemote) {
                return;
            }

            string device_name = DisconnectAndRemoveDevice(device_info.SerialNumber);

            // Only DeviceRemoved is raised here. Changed follows when OnDeviceAdded succeeds in
            // adding the USB replacement.
            DeviceRemoved?.Invoke(this, device_info.SerialNumber, device_name);

            // This one-second sleep runs inside OnDeviceAdded's lock(this), so other list calls
            // block until it ends and the version query starts.
            Thread.Sleep(1000);
        }

        /* ===== CLASS MEMBERS ===== */

        public static void Init(uint vendor_id, uint product_id, SerialInterfaceConfig.BackendType usb_backend, bool only_remote_devices = false)
        {
            // Wraps a single vendor id, product id and backend into a one-element config
            // collection.
            Init([SerialInterfaceConfigurations.GetUsbConfig(vendor_id, product_id, usb_backend)], only_remote_devices);
        }

        public static void Init(uint product_id, bool only_remote_devices = false)
        {
            // Shortcut for a device with the FTDI vendor id on the FT245BL backend.
            Init(VendorId.FTDI, product_id, SerialInterfaceConfig.BackendType.FT245BL, only_remote_devices);
        }

        public static void Init(bool only_remote_devices = false)
        {
            Init(SerialInterfaceConfigurations.DEFAULT_USB_CONFIGS, only_remote_devices);
        }

        public static void Init(IEnumerable<SerialInterfaceConfig> usb_configs, bool only_remote_devices = false)
        {
            // Only one instance may exist. A second Init throws until Close has cleared
            // CurrentInstance.
            lock (InstanceMutex) {
                if (CurrentInstance != null) {
                    throw new Exception(Catalog.GetString("Device list is already initialized."));
                }

                CurrentInstance = new DeviceList(usb_configs, only_remote_devices);
            }
        }

        /// <summary>
        /// Each non-null handler is added with +=, not replaced. Calling this twice with the same
        /// handler makes it run twice per event.
        /// </summary>
        public static void ConnectEventHandlers(
            DeviceAddedHandler device_added_handler = null,
            DeviceRemovedHandler device_removed_handler = null,
            ChangedHandler changed_handler = null,
            DeviceStateChangedHandler device_state_changed_handler = null,
            DeviceExceptionHandler device_exception_handler = null,
            DeviceWarningHandler device_warning_handler = null)
        {
            if (!IsInitialized) {
                throw new InvalidOperationException("Cannot connect event handlers for uninitialized Device List.");
            }

            if (device_added_handler != null) {
                CurrentInstance.DeviceAdded += device_added_handler;
            }

            if (device_removed_handler != null) {
                CurrentInstance.DeviceRemoved += device_removed_handler;
            }

            if (changed_handler != null) {
                CurrentInstance.Changed += changed_handler;
            }

            if (device_state_changed_handler != null) {
                CurrentInstance.DeviceStateChanged += device_state_changed_handler;
            }

            if (device_exception_handler != null) {
                CurrentInstance.DeviceException += device_exception_handler;
            }

            if (device_warning_handler != null) {
                CurrentInstance.DeviceWarning += device_warning_handler;
            }
        }

        /// <summary>
        /// Return global device list, blocks until first device search completed.
        /// </summary>
        public static DeviceList Get()
        {
            // Throws at once if Init has not run. Otherwise it polls every 100 ms for up to
            // DEVICE_FINDER_TIMEOUT_S seconds. For example, if the first scan finishes after 2.35
            // s, the 24th check returns the instance. If the scan never finishes, TimeoutException
            // is thrown after about 100 checks.
            lock (InstanceMutex) {
                if (CurrentInstance == null) {
                    throw new Exception(Catalog.GetString("The device list has not been initialized."));
                }
            }

            var start = DateTime.Now;
            var timeout = new TimeSpan(0, 0, DEVICE_FINDER_TIMEOUT_S);

            while ((DateTime.Now - start) < timeout) {
                lock (InstanceMutex) {
                    if (CurrentInstance.DeviceFinder.FirstUpdateComplete) {
                        return CurrentInstance;
                    }
                }

                Thread.Sleep(100);
            }

            throw new TimeoutException("Cannot get Device List: Device Finder update timeout.");
        }

        public static System.Threading.Tasks.Task<DeviceList> GetAsync()
        {
            // Runs the blocking Get on a thread-pool thread, so the wait of up to ten seconds does
            // not block the caller.
            return System.Threading.Tasks.Task.Run(() => Get());
        }

        public static void Close()
        {
            // Does nothing when the list was never initialized or is already closed. After Close,
            // Init may create a fresh instance.
            lock (InstanceMutex) {
                if (CurrentInstance == null) {
                    return;
                }

                CurrentInstance.Dispose();
                CurrentInstance = null;

                Obrinex.Common.OperatingSystem.EnableSystemStandbyForCurrentThread();
            }
        }

        public static bool IsInitialized
        {
            get {
                lock (InstanceMutex) {
                    return CurrentInstance != null;
                }
            }
        }

        private static DeviceList CurrentInstance
        {
            get;
            set;
        }

        /// <summary>
        /// Used only as the target of lock statements. Its own WaitOne and ReleaseMutex are not
        /// called.
        /// </summary>
        private static Mutex InstanceMutex { get; } = new Mutex();

        /// <summary>
        /// Both fields are copied into each device by InitDevice when it is created.
        /// </summary>
        private bool disable_timeout;
        private bool activate_queues;

        private const int DEVICE_FINDER_TIMEOUT_S = 10;
    }
}
