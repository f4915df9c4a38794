/*
 * Defines the library's exception type, which carries the device that raised it, plus two
 * subclasses that only pass their arguments through. Both base constructors print the message to
 * the console when the exception is created, and their internal visibility lets only this assembly
 * create these exceptions.
 */
using System;

namespace Obrinex.SGS
{
    public class SgsException : Exception
    {
        /// <summary>
        /// device may be null, as when the device list reports an unknown protocol version before
        /// any device object exists.
        /// </summary>
        internal SgsException(string message, IDevice device) : base(message) { Device = device; Console.WriteLine("SGSException: " + message); }
        internal SgsException(string message, IDevice device, Exception ex) : base(message, ex) { Device = device; Console.WriteLine("SGSException: " + message); }

        public IDevice Device {
            get;
            private set;
        }
    }

    public class InvalidSpectrumException : SgsException
    {
        internal InvalidSpectrumException(string msg, IDevice dev) : base(msg, dev) { }
    }

    public class InvalidLUTException : SgsException
    {
        internal InvalidLUTException(string msg, IDevice dev) : base(msg, dev) { }
    }
}
