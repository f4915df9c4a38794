/*
 * Hosts code-first gRPC service T in a minimal ASP.NET Core application on localhost, HTTP/2 only.
 * Run builds and runs the host on the calling thread. Shutdown, called from another thread, stops
 * it; before Run has built the host it does nothing.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ProtoBuf.Grpc.Server;

namespace Obrinex.Common.Remoting
{
    /// <summary>
    /// Serves the code-first gRPC service T on localhost:Port (HTTP/2) with one shared instance of T.
    /// </summary>
    public class GrpcServer<T> where T : class
    {
        public GrpcServer(GrpcServerConfiguration config)
        {
            Config = config;
        }

        /// <summary>Runs the server; blocks until Shutdown() is called</summary>
        public void Run()
        {
            var builder = WebApplication.CreateSlimBuilder();
            // With no logging providers, the host writes no log output.
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options =>
                options.ListenLocalhost(Config.Port, listen => listen.Protocols = HttpProtocols.Http2));
            // As a singleton, one T instance serves all calls, including concurrent ones.
            builder.Services.AddSingleton<T>();
            builder.Services.AddCodeFirstGrpc(options =>
            {
                options.EnableDetailedErrors  = true;
                // Null removes the size limits on received and sent messages.
                options.MaxReceiveMessageSize = null;
                options.MaxSendMessageSize    = null;
            });

            App = builder.Build();
            App.MapGrpcService<T>();
            App.Run();
        }

        public void Shutdown()
        {
            // Wait blocks until the host has stopped.
            App?.StopAsync().Wait();
        }

        private GrpcServerConfiguration Config { get; }

        private WebApplication App { get; set; }
    }
}
