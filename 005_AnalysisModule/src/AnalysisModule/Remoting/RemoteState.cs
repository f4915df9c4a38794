/*
 * Holds a connector's last error or notice as a header, a message and an exception; connectors
 * clear it at the start of each operation.
 */
using System;

namespace Obrinex.AnalysisModule.Remoting
{
    public class RemoteState
    {
        public void Clear()
        {
            Message = string.Empty;
            Header = string.Empty;
            Exception = null;
        }

        public RemoteState Clone()
        {
            return new RemoteState()
            {
                Header    = Header,
                Message   = Message,
                Exception = Exception,
            };
        }

        /// <summary>
        /// Only the Exception counts here: a state that holds just a Message still reports no
        /// error.
        /// </summary>
        public bool NoError
        {
            get
            {
                return Exception == null;
            }
        }

        public string Header { get; set; }

        public string Message { get; set; }

        public Exception Exception { get; set; }
    }
}
