/*
 * Binds the generic server template to IdentModuleService, with identification-specific defaults
 * for the gRPC configuration and the debug switch. Run builds a server from parsed arguments and
 * blocks in RunService.
 */
using System;
using Obrinex.AnalysisModule.Server;
using Obrinex.Common.Remoting;

namespace Obrinex.IdentServer
{
    public class IdentServerArgs : ServerArgs
    {
        public override GrpcServerConfiguration Config { get; set; } = DefaultServerConfigurations.IdentModuleConfig;

        public IdentServerArgs(string program_name, string[] args): base(program_name, args) {}
    }

    public class IdentServer: ServerTemplate<IdentModuleService>
    {
        private IdentServer(IdentServerArgs args) : base(args) {}

        public static void Run(IdentServerArgs args)
        {
            new IdentServer(args).RunService();
        }

        /// <summary>
        /// Debug mode turns on only when the variable is exactly "1"; values like "true" or "yes"
        /// leave it off.
        /// </summary>
        protected override bool IsDebug => Environment.GetEnvironmentVariable("IDENTMODULE_DEBUG") == "1";
    }
}
