using Grpc.Net.Client;
using ProtoBuf.Grpc.Client;

namespace Obrinex.Common.Remoting
{
    public class GrpcClientConfiguration
    {
        public string Host { get; set; } = "localhost";

        /// <summary>TCP port of the server; also handed to a started server as --port</summary>
        public int Port { get; set; }
    }

    /// <summary>
    /// Client of the code-first gRPC service T; the first call fails when no server listens.
    /// </summary>
    public class GrpcClient<T> where T : class
    {
        public GrpcClient(GrpcClientConfiguration config)
        {
            // Plain http because the server listens on HTTP/2 without TLS. A null
            // MaxReceiveMessageSize removes the receive limit, matching the server's unlimited
            // message sizes.
            Channel = GrpcChannel.ForAddress($"http://{config.Host}:{config.Port}",
                                             new GrpcChannelOptions { MaxReceiveMessageSize = null });
            Service = Channel.CreateGrpcService<T>();
        }

        public T Service { get; }

        private GrpcChannel Channel { get; }
    }
}
