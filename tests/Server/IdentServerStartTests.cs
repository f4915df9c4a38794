/*
 * Starts the identserver program as a separate dotnet process and checks it from outside: over
 * gRPC while it runs, then by exit code and console output. Each test gets its own install
 * directory and free port from ServerProcess, which also kills any server still running at the
 * end.
 */
using System;
using Obrinex.AnalysisModule;
using Obrinex.Common.Remoting;
using Xunit;

namespace Obrinex.Tests.Server
{
    public class IdentServerStartTests
    {
        [Fact]
        public void ServesUntilStopped()
        {
            using var server = new ServerProcess("identserver");
            // The ADB folder with module-version.xml is written before Start, and GetServerInfo is
            // later expected to report the version written here.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(server.InstallDir, "ADB"));
            AnalysisServerInfo.Write(new AnalysisServerInfo { Version = new AnalysisModuleVersion("1.0.0-2026-12-0001"), ModelClassNames = new() { "Tablets" } },
                                     System.IO.Path.Combine(server.InstallDir, "ADB", "module-version.xml"));
            string pong = null;
            // Start calls this lambda every 250 ms until it returns true, so pong holds the first
            // non-null Ping reply.
            server.Start(port => (pong = new GrpcClient<IIdentServer>(new GrpcClientConfiguration { Port = port }).Service.Ping()) != null);

            Assert.Contains(server.Port.ToString(), pong);
            var info = new GrpcClient<IIdentServer>(new GrpcClientConfiguration { Port = server.Port }).Service.GetServerInfo();
            Assert.Equal(server.Port, info.PortNumber);
            Assert.Equal("1.0.0-2026-12-0001", info.Version.FullVersion);
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(server.InstallDir, "identserver.lock")));
            Assert.Equal(0, server.Stop());
        }

        [Fact]
        public void BadArgumentsPrintHelp()
        {
            using var server = new ServerProcess("identserver");
            using var run = server.Run("--no-such-option");
            Assert.True(run.WaitForExit(60000));
            // The timed wait alone can return before the redirected output has been read to the
            // end. The parameterless call waits for that too, so Output is complete before it is
            // searched.
            run.WaitForExit();
            Assert.Equal(255, run.ExitCode);
            Assert.Contains("--port", server.Output.ToString());
        }

        [Fact]
        public void RefusesToStartWhenConsistencyCheckFails()
        {
            using var server = new ServerProcess("identserver");
            // With debug false, the IDENTMODULE_DEBUG and QUANTIFIERMODULE_DEBUG variables are not
            // set for this run.
            using var run = server.Run($"--port {server.Port}", debug: false);
            Assert.True(run.WaitForExit(60000));
            run.WaitForExit();
            Assert.Equal(1, run.ExitCode);
        }
    }
}
