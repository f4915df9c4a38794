namespace Obrinex.Common.Remoting
{
    public class GrpcServerConfiguration
    {
        /// <summary>TCP port on localhost the server listens on</summary>
        public int Port { get; set; }

        /// <summary>Name of the service; names its log folder and log file</summary>
        public string ServiceName { get; set; }

        /// <summary>Lock file (relative to the server's directory) whose removal stops the server</summary>
        public string ServiceLockFile { get; set; }
    }

    public static class DefaultServerConfigurations
    {
        /// <summary>
        /// Each read returns a new instance, so callers may change it freely. The two modules use
        /// different ports and lock files so that both can run side by side.
        /// </summary>
        public static GrpcServerConfiguration IdentModuleConfig => new()
        {
            Port            = 50051,
            ServiceName     = "IdentModule",
            ServiceLockFile = "identserver.lock"
        };

        public static GrpcServerConfiguration QuantifierModuleConfig => new()
        {
            Port            = 50052,
            ServiceName     = "QuantifierModule",
            ServiceLockFile = "quantifierserver.lock"
        };
    }
}
