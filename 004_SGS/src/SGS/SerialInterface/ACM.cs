using System;
using System.IO.Ports;

namespace Obrinex.SGS.SerialInterface
{
    /// <summary>
    /// Line oriented access to a USB CDC-ACM serial device (e.g. /dev/ttyACM0).
    /// </summary>
    public class ACM : IDisposable
    {
        readonly SerialPort port;

        public ACM(string path)
        {
            // LF framing: WriteLine sends a bare "\n". ReadLine splits on "\n", so a device that
            // ends lines with CRLF leaves a trailing "\r", which ReadLine removes. Both directions
            // throw TimeoutException after 1000 ms.
            port = new SerialPort(path) { NewLine = "\n", ReadTimeout = 1000, WriteTimeout = 1000 };
            port.Open();
        }

        /// <summary>
        /// Read timeout in milliseconds.
        /// </summary>
        public int ReadTimeout {
            get { return port.ReadTimeout; }
            set { port.ReadTimeout = value; }
        }

        public string ReadLine()
        {
            return port.ReadLine().TrimEnd('\r');
        }

        public void WriteLine(string line)
        {
            port.WriteLine(line);
        }

        /// <summary>
        /// Read exactly count bytes (TimeoutException if they don't arrive within ReadTimeout).
        /// </summary>
        public byte[] Read(int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count) {
                // SerialPort.Read may return fewer bytes than asked, so the loop accumulates.
                // ReadTimeout applies to each call, not to the whole count. A count of 0 returns
                // an empty array without reading.
                offset += port.Read(buffer, offset, count - offset);
            }
            return buffer;
        }

        public void Dispose()
        {
            port.Dispose();
        }
    }
}
