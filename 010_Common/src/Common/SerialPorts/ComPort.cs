using System;
using System.IO.Ports;
using System.Threading;

namespace Obrinex.Common.SerialPorts
{
    /// <summary>
    /// A serial port (8N1) that is opened on construction. While listening, a background thread polls the port
    /// every ReadBlockInterval milliseconds and passes the bytes read to DataReceived.
    /// </summary>
    public class ComPort : IDisposable
    {
        public enum PortBaudRate
        {
            /// <summary>
            /// This is the only rate offered. The number is passed to SerialPort unchanged.
            /// </summary>
            _115200 = 115200
        }

        public class ReceivedArgs : EventArgs
        {
            public ReceivedArgs(byte[] buffer)
            {
                Buffer = buffer;
            }

            public byte[] Buffer { get; }
        }

        public event EventHandler<ReceivedArgs> DataReceived;

        private const int WRITE_BLOCK_SIZE = 4096;

        private readonly SerialPort port;
        private Thread listener;
        /// <summary>
        /// Volatile so the listener thread sees the false set by StopListening.
        /// </summary>
        private volatile bool listening;

        public ComPort(string port_name, PortBaudRate baud_rate)
        {
            port = new SerialPort(port_name, (int)baud_rate, Parity.None, 8, StopBits.One);
            port.Open();
        }

        public int BaudRate => port.BaudRate;

        /// <summary>
        /// Pause in milliseconds after each written block of 4096 bytes.
        /// </summary>
        public int WriteBlockInterval { get; set; }

        /// <summary>
        /// Polling interval in milliseconds of the listening thread.
        /// </summary>
        public int ReadBlockInterval { get; set; }

        public void StartListening()
        {
            // A second call would otherwise start another thread that reads the same port.
            if (listening)
            {
                return;
            }

            listening = true;
            listener  = new Thread(Listen) { IsBackground = true, Name = "ComPort " + port.PortName };
            listener.Start();
        }

        public void StopListening()
        {
            // The thread stops at its next loop check. Join waits out one ReadBlockInterval sleep
            // or a running DataReceived handler. Calling this from a handler would make the thread
            // wait on itself.
            listening = false;
            listener?.Join();
            listener = null;
        }

        /// <summary>
        /// Discards the received bytes until the port stays silent for the given time.
        /// </summary>
        public void Clear(int silence_ms)
        {
            // Pending output is dropped as well as input.
            port.DiscardOutBuffer();

            // The loop sleeps at least once, so even a quiet port costs silence_ms.
            do
            {
                port.DiscardInBuffer();
                Thread.Sleep(silence_ms);
            }
            while (port.BytesToRead > 0);
        }

        public int Write(byte[] data)
        {
            for (int offset = 0; offset < data.Length; offset += WRITE_BLOCK_SIZE)
            {
                // The last block holds the remainder: 10000 bytes go out as 4096, 4096 and 1808.
                port.Write(data, offset, Math.Min(WRITE_BLOCK_SIZE, data.Length - offset));

                if (WriteBlockInterval > 0)
                {
                    Thread.Sleep(WriteBlockInterval);
                }
            }

            return data.Length;
        }

        private void Listen()
        {
            while (listening)
            {
                int count = port.BytesToRead;

                if (count > 0)
                {
                    var buffer = new byte[count];
                    // Read may return fewer bytes than requested, so the buffer is cut to the
                    // count actually read.
                    count = port.Read(buffer, 0, count);
                    Array.Resize(ref buffer, count);
                    // Handlers run on the listener thread and delay the next poll.
                    DataReceived?.Invoke(this, new ReceivedArgs(buffer));
                }
                else
                {
                    // The thread sleeps only when nothing was waiting, so a burst of data is
                    // drained without pauses.
                    Thread.Sleep(ReadBlockInterval);
                }
            }
        }

        public void Dispose()
        {
            // The thread is stopped before the port it reads from is disposed.
            StopListening();
            port.Dispose();
        }
    }
}
