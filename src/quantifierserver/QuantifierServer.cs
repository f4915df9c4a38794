/*
 * Provides server arguments that default to the quantifier module's gRPC configuration, and a
 * server that runs QuantifierModuleService through ServerTemplate. Debug mode is on only when
 * QUANTIFIERMODULE_DEBUG is exactly "1".
 */
using System;
using Obrinex.AnalysisModule.Server;
using Obrinex.Common.Remoting;

namespace Obrinex.QuantifierServer
{
    public class QuantifierServerArgs : ServerArgs
    {
        public override GrpcServerConfiguration Config { get; set; } = DefaultServerConfigurations.QuantifierModuleConfig;

        public QuantifierServerArgs(string program_name, string[] args): base(program_name, args) {}
    }

    public class QuantifierServer: ServerTemplate<QuantifierModuleService>
    {
        private QuantifierServer(QuantifierServerArgs args) : base(args) {}

        public static void Run(QuantifierServerArgs args)
        {
            new QuantifierServer(args).RunService();
        }

        protected override bool IsDebug => Environment.GetEnvironmentVariable("QUANTIFIERMODULE_DEBUG") == "1";
    }
}
