/*
 * Turns presses of a device's finder button into measurement cycles by polling the button while a
 * set of conditions holds. The state object T combines those conditions, and each change of its
 * polling flag reaches OnFinderButtonStateChanged, which starts or stops polling. A poll event
 * runs EnterMeasureCycle on a pool task. Under MeasurementSync that method confirms the press,
 * clears DeviceIsNotAcquiring so polling stops, then raises MeasurementStarted on another task,
 * and LeaveMeasureCycle re-enables polling afterwards. Init must supply a device before polling
 * can begin, and Reset withdraws it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using HiCommon = Obrinex.SGS.Common;

namespace Obrinex.SGS.Benchtop.FinderButtonPolling
{
    public class FinderButton<T> : Obrinex.Common.Polling where T:FinderButtonStateTemplate, new()
    {
        #region private properties
        /// <summary>
        /// Serializes the device calls made by IsButtonPressed and SwitchLight, which can run on
        /// the polling thread and on pool tasks at the same time.
        /// </summary>
        private object DeviceSync { get; set; }
        private object MeasurementSync { get; set; }

        #endregion

        #region construction
        public FinderButton()
        {
            PollingTimeIntervallMilliSeconds = 250;
            // Captured before anything mutes the console, so ConsoleActive can restore whatever
            // writer was current at construction.
            ConsoleWriter = Console.Out; // save Console output to restore it later
            FinderButtonState = new T();
            // Subscribed only after T is built, so the flags T computes in its constructor raise
            // nothing here; DeviceExists and HardwareSupport are still false, so polling stays off
            // until Init.
            FinderButtonState.AllConditionsStateChanged += OnFinderButtonStateChanged;

            DeviceSync = new();
            MeasurementSync = new();
        }
        #endregion

        #region members
        public void Init(IDevice device)
        {
            Device = device;

            if (Device == null)
            {
                Reset();
                return;
            }

            FinderButtonState.DeviceExists.IsActive = true;

            // HardwareSupport is set only when QS_TEST is not "1" and the version is board 0 with
            // casing 0, or board 6 or 7. Otherwise DeviceExists becomes true but the polling flag
            // stays false.
            if (Environment.GetEnvironmentVariable("QS_TEST") != "1" &&
                ((Device.FinderVersion.Board == 0 && Device.FinderVersion.Casing == 0) || Device.FinderVersion.Board == 6 || Device.FinderVersion.Board == 7))
            {
                FinderButtonState.HardwareSupport.IsActive = true;
                AllowRestartPolling();
            }
        }

        public void Reset() // used to delete the device for error cases / device termination
        {
            // Clearing DeviceExists and HardwareSupport drops the polling flag, which calls
            // StopPolling through the state event; Device is nulled only after polling has ended.
            FinderButtonState.Reset();
            WaitForPollingEnd();

            Device = null;
        }

        /// <summary>
        /// If FinderButton is forceable to terminate Cancel polling and wait for polling end. 
        /// Use this in a Device Analyze with true after measuring started
        /// </summary>
        /// <param name="before_measuring_started_needed">set by argument before_measuring_started_needed the variable BeforeMeasuringStartedNeeded</param>
        public void StartMeasuringFromExtern(bool before_measuring_started_needed)
        {
            // Not tied to the button: the cycle starts unless one is already running, and in that
            // case the call does nothing.
            EnterMeasureCycle(false, before_measuring_started_needed);
        }

        #endregion

        #region private members

        private IDevice Device { get; set; }
        public T FinderButtonState { get; private set; }
        TextWriter ConsoleWriter { get; set; }

        private void OnFinderButtonStateChanged(object sender, EventArgs e)
        {
            if ((sender as T).ArePollingConditionsActive)
            {
                StartPolling();
            }
            else
            {
                StopPolling();
            }
        }

        #region implement abstract members of Polling
        protected override void BeforeStartRunning()
        {
            // Waits for a press held from before to be released, so it isn't taken as a new press
            // once polling begins.
            DebouncePressEvent();
            Console.WriteLine("FinderButton start polling...");
            SwitchLight(true);
        }

        protected override void AfterFinishRunning()
        {
            DebouncePressEvent();
            SwitchLight(false);
            Console.WriteLine("FinderButton polling stopped.");
        }

        protected override void ExecutePollingEvent() // StartMeasuring only by the FinderButton
        {
            // Not awaited, so the poll callback returns at once; the cycle itself waits for
            // polling to end, and it does that from a separate task.
            System.Threading.Tasks.Task.Run(() => EnterMeasureCycle(true, true)); // without await!!
        }
        #endregion

        #region poll functionality

        /// <summary>
        /// set StateNotification to wait till Device is finished bevor get Button state 
        /// </summary>
        private bool StateNotification
        {
            set
            {
                // Any exception, including one from a null Device, is swallowed, so toggling
                // notification never aborts the caller.
                try { Device.StateNotification = value; }
                catch (Exception) { }
            }
        }

        /// <summary>
        ///   <para>set ConsoleActive to disable base command on device while polling active</para>
        /// </summary>
        private bool ConsoleActive
        {
            set
            {
                // Console.SetOut is process-wide, so output from every thread is dropped until the
                // writer is restored.
                if (!value)
                {
                    Console.SetOut(TextWriter.Null);
                }
                else
                {
                    Console.SetOut(ConsoleWriter);
                }
            }
        }

        /// <summary>
        ///   <para>Polling active for switch light and click device button.</para>
        ///   <para>Use 'lock DeviceSync' area</para>
        /// </summary>
        public bool IsButtonPressed()
        {
            // Any failure, including a null Device, restores notification and console and reports
            // the button as not pressed.
            lock (DeviceSync)
            {
                try
                {
                    ConsoleActive = false;
                    StateNotification = false;
                    bool retValue = Device.FinderButtonPressed();
                    StateNotification = true;
                    ConsoleActive = true;
                    return retValue;
                }
                catch (Exception exc)
                {
                    StateNotification = true;
                    ConsoleActive = true;
                    Console.WriteLine("Error while activating finder button: {0}", exc);
                    return false;
                }
            }
        }

        /// <summary>
        ///   <para>Polling active for switch light and click device button.</para>
        ///   <para>Use 'lock DeviceSync' area</para>
        /// </summary>
        private void SwitchLight(bool on)
        {
            const int MAX_RETRIES = 5;

            lock (DeviceSync)
            {
                ConsoleActive = false;

                // Up to five attempts. Failures stay silent until the fifth (i = 4), which logs
                // the exception. The method never throws, and the console stays muted between
                // retries.
                for (int i = 0; i < MAX_RETRIES; ++i)
                {
                    try
                    {
                        // Waits up to one second for idle and then requires the state to read
                        // Idle. Any other state is thrown, so it counts as a failed attempt just
                        // like a device error.
                        Device.WaitForIdle(1 * 1000);

                        var state = Device.GetState();
                        if (state != HiCommon.Spectrometer.State.Idle)
                        {
                            throw new Exception(string.Format("Device has no state 'Idle'. State is: {0}", state));
                        }
                        Device.SwitchFinderStatusLED(on);
                        ConsoleActive = true;
                        return;
                    }
                    catch (Exception exc)
                    {
                        if (i == MAX_RETRIES - 1)
                        {
                            ConsoleActive = true;
                            Console.WriteLine("Cannot activate finder button: {0}", exc);
                        }
                    }
                }
            }
        }

        private void DebouncePressEvent()
        {
            // Re-reads every WaitTimeMilliSeconds until the button reads as released; a read error
            // counts as released and ends the loop.
            while (IsButtonPressed())
            {
                Thread.Sleep(WaitTimeMilliSeconds);
            }
        }

        #endregion

        #region measure workflow
        public event EventHandler<MeasurementStartedEventArgs> MeasurementStarted;
        public event EventHandler MeasuringFinished;
        public bool BeforeMeasuringStartedNeeded { get; set; }
        /// <summary>
        /// True from the moment a cycle is accepted until LeaveMeasureCycle; any start while it is
        /// true is ignored.
        /// </summary>
        bool MeasurentCycleIsRunning { get; set; }

        /// <summary>
        /// Called by software AND Device Polling Event by detected FinderButton event
        /// --> Called from an separate thread!
        /// </summary>
        /// <param name="start_by_finder_button"> indicate if FinderButton starts measuring</param>
        /// <param name="before_measuring_started_needed">defines if BeforeMeasuringStarted is needed</param>
        private void EnterMeasureCycle(bool start_by_finder_button, bool before_measuring_started_needed)
        {
            BeforeMeasuringStartedNeeded = before_measuring_started_needed;
            bool canStartMeasuring = true;

            lock (MeasurementSync)
            {
                // A running cycle rejects any start. Otherwise a button start needs the button to
                // still read pressed here, and a software start always proceeds.
                if (!MeasurentCycleIsRunning)
                {
                    if (start_by_finder_button)
                    {
                        canStartMeasuring = this.IsButtonPressed();
                    }
                }
                else
                {
                    canStartMeasuring = false;
                }

                if (canStartMeasuring)
                {
                    if (start_by_finder_button)
                        Console.WriteLine("Start measuring by device.");
                    else
                        Console.WriteLine("Start measuring by software.");
                    // Clearing this condition drops the polling flag and stops polling through the
                    // state event; the wait ensures no poll is still in progress when the cycle is
                    // marked running.
                    FinderButtonState.DeviceIsNotAcquiring.IsActive = false; // first stop polling
                    WaitForPollingEnd();
                    MeasurentCycleIsRunning = true;
                }
            }

            if (canStartMeasuring)
            {
                // Handlers run on a pool task, and the cycle ends when they return; finally runs
                // LeaveMeasureCycle even if a handler throws.
                System.Threading.Tasks.Task.Run(() => 
                {
                    Console.WriteLine("FinderButton start measure cycle");
                    try
                    {
                        MeasurementStarted?.Invoke(this, new MeasurementStartedEventArgs(before_measuring_started_needed));
                    }
                    finally
                    {
                        LeaveMeasureCycle();
                    }
                });
            }
        }

        public void LeaveMeasureCycle()
        {
            lock (MeasurementSync)
            {
                // Polling is allowed to restart before DeviceIsNotAcquiring turns true, because
                // that change can start polling at once through the state event.
                AllowRestartPolling(); // first restart polling, before measuringFinished
                FinderButtonState.DeviceIsNotAcquiring.IsActive = true;
                MeasurentCycleIsRunning = false;
                Console.WriteLine("FinderButton stop measure cycle");
            }
            // Raised after the running flag is cleared and MeasurementSync is released, so
            // handlers may start a new cycle.
            MeasuringFinished?.Invoke(this, EventArgs.Empty);
        }
        #endregion
        #endregion
    }

    public class MeasurementStartedEventArgs : EventArgs
    {
        public bool BeforeMeasuringNeed { get; }
        public MeasurementStartedEventArgs(bool before_measuring_needed)
        {
            BeforeMeasuringNeed = before_measuring_needed;
        }
    }
}
