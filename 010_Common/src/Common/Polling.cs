/*
 * Abstract base that runs a polling loop on a thread-pool task. The loop calls BeforeStartRunning
 * once, then ExecutePollingEvent every PollingTimeIntervallMilliSeconds, then AfterFinishRunning
 * when a stop is seen. A three-value state guarded by StateSync coordinates the loop with
 * StartPolling, StopPolling and WaitForPollingEnd. The start and stop calls return at once and act
 * in background tasks. WaitForPollingEnd blocks until the loop has ended and refuses later starts
 * until AllowRestartPolling.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Obrinex.Common
{
    public abstract class Polling
    {
        private enum PollingState
        {
            /// <summary>
            /// Stopped is the default value, so a new instance starts in this state.
            /// </summary>
            Stopped = 0,
            Started,
            IsStopping
        }

        private PollingState State
        {
            get;
            set;
        }

        public bool AllowRestart { get; set; } = true;
        protected int PollingTimeIntervallMilliSeconds { get; set; } = 100;
        protected int WaitTimeMilliSeconds { get; set; } = 20;
        private object StateSync { get; set; } = new object();

        protected Polling()
        {
        }

        public void StartPolling()
        {
            _ = Task.Run(() => DoStartPolling());
        }

        private void DoStartPolling()
        {
            lock (StateSync)
            {
                if (State == PollingState.Started)
                    return;
                if (!AllowRestart)
                    return;

                // A start that arrives during a pending stop cancels it by flipping back to
                // Started, so the running loop continues and no second loop is created.
                if (AllowRestart && State == PollingState.IsStopping)
                {
                    State = PollingState.Started;
                    return;
                }

                // The start hook runs under the lock, so stop requests wait until it has finished.
                BeforeStartRunning();
                State = PollingState.Started;
            }

            while (true)
            {
                lock (StateSync)
                {
                    if (State == PollingState.IsStopping)
                    {
                        // The finish hook also runs under the lock and before Stopped is
                        // published, so waiters see Stopped only after it completes.
                        AfterFinishRunning();
                        State = PollingState.Stopped;
                        break;
                    }
                }

                try
                {
                    // The event runs outside the lock, so stop requests can be recorded while it
                    // executes.
                    ExecutePollingEvent();
                }
                catch
                {
                    lock (StateSync)
                    {
                        // On an exception the state goes straight to Stopped without
                        // AfterFinishRunning, and the rethrow only faults the discarded task, so
                        // the caller of StartPolling never sees it.
                        State = PollingState.Stopped;
                    }
                    throw;
                }

                Thread.Sleep(PollingTimeIntervallMilliSeconds);
            }
        }

        public void StopPolling()
        {
            _ = Task.Run(() => DoStopPolling());
        }

        private void DoStopPolling()
        {
            lock (StateSync)
            {
                // Only a running loop can be asked to stop; Stopped or IsStopping return at once.
                if (State != PollingState.Started)
                    return;
                State = PollingState.IsStopping;
            }

            while (true)
            {
                lock (StateSync)
                {
                    // Returns once the loop reaches Stopped, or when a start has cancelled the
                    // stop by setting Started.
                    if (State != PollingState.IsStopping)
                        break;
                }

                Thread.Sleep(WaitTimeMilliSeconds);
            }
        }

        public void WaitForPollingEnd()
        {
            while (true)
            {
                lock (StateSync)
                {
                    // Refusing restarts on every round keeps a concurrent StartPolling from
                    // reviving the loop while it is being stopped.
                    AllowRestart = false;
                    if (State == PollingState.Stopped)
                        break;
                }

                // Repeats the stop request each round, because a request is ignored unless the
                // state is Started at that moment.
                StopPolling();
                Thread.Sleep(WaitTimeMilliSeconds);
            }
        }

        public void AllowRestartPolling()
        {
            lock (StateSync)
            {
                AllowRestart = true;
            }
        }

        protected abstract void BeforeStartRunning();
        protected abstract void ExecutePollingEvent();
        protected abstract void AfterFinishRunning();
    }
}
