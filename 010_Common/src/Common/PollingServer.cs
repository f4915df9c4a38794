using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Obrinex.Common
{
    /// <summary>
    /// Single-slot hand-off: producers set Item, and WaitForItem polls every 20 ms, taking the
    /// slot's value and resetting it to DefaultValue in one locked step. It returns the first value
    /// that Comparer does not rank equal to DefaultValue. With int and default 0, setting Item to 5
    /// makes the waiter return 5 and empties the slot. Setting 0 cannot be told apart from an empty
    /// slot, and a second set before the take overwrites the first.
    /// </summary>
    public class PollingServer<T> : IDisposable
    {
        private enum PollingState
        {
            IsRunning = 0,
            StoppingRunning,
            RunningStopped
        }

        public PollingServer(Comparer<T> comparer = null, T default_value = default)
        {
            this.Item = default_value;
            this.DefaultValue = default_value;
            // A null comparer falls back to Comparer<T>.Default for T.
            if (comparer == null)
                this.Comparer = Comparer<T>.Default;
            else
                this.Comparer = comparer;
            if (this.Comparer == null)
                throw new Exception("Cannot find comparer.");
        }

        private T item = default;
        public T Item
        {
            // The getter is private, so outside code can only put values in; taking them goes
            // through WaitForItem.
            private get
            {
                lock (this)
                {
                    return this.item;
                }
            }
            set
            {
                lock (this)
                {
                    this.item = value;
                }
            }
        }
        
        private volatile PollingState state = PollingState.RunningStopped;
        private T DefaultValue { get; set; } = default;
        private Comparer<T> Comparer { get; set; } = null;

        public async Task<T> WaitForItemAsync()
        {
            return await Task.Run<T>(() =>
            {
                return this.WaitForItem();
            });
        }

        public T WaitForItem()
        {
            T item = default;
            this.state = PollingState.IsRunning;
            while (true)
            {
                lock (this)
                {
                    item = this.item;
                    this.item = this.DefaultValue;
                }
                // A StoppingRunning state ends the wait and returns whatever was taken in that
                // round, which may be the default.
                if (this.state == PollingState.StoppingRunning || this.Comparer.Compare(item, this.DefaultValue) != 0)
                    break;
                else
                    Thread.Sleep(20);
            }
            this.state = PollingState.RunningStopped;
            return item;
        }

        public void Dispose() { }
    }
}
