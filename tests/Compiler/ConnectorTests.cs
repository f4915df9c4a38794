/*
 * Drives the ident and quantifier connectors end to end. Each test compiles a module from an
 * IdentModuleSource, moves its install data into the source tree and writes a shell script that
 * starts the module's server, which the connector launches through its overridden UnixCommand. A
 * simulated spectrometer built from the source's key dir is attached to the USB bus, opened as an
 * IDevice and registered with the connector, which then loads model classes and analyses a
 * measured spectrum. Dispose closes the device list, detaches the simulated device and deletes the
 * source tree, installed module included.
 */
using System;
using System.IO;
using System.Linq;
using LibUsbDotNet;
using Obrinex.AnalysisModule.Identification;
using Obrinex.AnalysisModule.Quantification;
using Obrinex.AnalysisModule.Remoting;
using Obrinex.Common.Remoting;
using Obrinex.IdentCompiler;
using Obrinex.QuantifierCompiler;
using Obrinex.SGS;
using Obrinex.Spectroscopy;
using Obrinex.Tests.Chemometrics;
using Obrinex.Tests.Server;
using SgsSimulator;
using Xunit;

namespace Obrinex.Tests.Compiler
{
    /// <summary>
    /// The connectors as an application drives them: against a module compiled by identcompiler / quantifiercompiler,
    /// installed into a temp dir (the connector starts it through its UnixCommand), and the simulated spectrometer.
    /// (The UsbBus collection runs alone, as the compilers need.)
    /// </summary>
    [Collection("UsbBus")]
    public sealed class ConnectorTests : IDisposable
    {
        /// <summary>
        /// Only the start command differs from the base connector: it points at the script written
        /// by Install.
        /// </summary>
        class InstalledIdentModuleConnector : IdentModuleConnector
        {
            public InstalledIdentModuleConnector(GrpcClientConfiguration config, string command) : base(config) { Command = command; }
            string Command { get; }
            protected override string UnixCommand => Command;
        }

        class InstalledQuantifierModuleConnector : QuantifierModuleConnector
        {
            public InstalledQuantifierModuleConnector(GrpcClientConfiguration config, string command) : base(config) { Command = command; }
            string Command { get; }
            protected override string UnixCommand => Command;
        }

        /// <summary>
        /// Grants the plain serial Aspirin* and Ibuprofen* and the other serial Paracetamol*; the
        /// model structure has only the Aspirin class, so the granted device sees exactly one class
        /// and the other none.
        /// </summary>
        readonly IdentModuleSource source = new IdentModuleSource($"{IdentModuleSource.SERIAL}:Aspirin*,Ibuprofen*\n{IdentModuleSource.SERIAL_NO_ACCESS}:Paracetamol*\n");
        /// <summary>
        /// xUnit creates a fresh class instance per test, so each test gets its own free port and
        /// source tree.
        /// </summary>
        readonly GrpcClientConfiguration config = new GrpcClientConfiguration { Port = ServerProcess.FreePort() };
        /// <summary>
        /// Set by OpenDevice and detached in Dispose; stays null for a test that opens no device.
        /// </summary>
        SimulatedSgs1900 plugged;

        /// <summary>Compiles the module, installs its install data and a start script for its server.</summary>
        string Install(Obrinex.AnalysisModule.Compiler.ArgsTemplate args, Action compile, string server)
        {
            // The compiler works in the temp dir named by the args' unique OutFileSuffix and
            // leaves InstallData there; it is moved out before that temp dir is deleted.
            string tmp_dir = Path.Combine(Path.GetTempPath(), args.OutFileSuffix);
            string install_dir = Path.Combine(source.Root, "install");
            try
            {
                compile();
                Directory.Move(Path.Combine(tmp_dir, "InstallData"), install_dir);
            }
            finally
            {
                Directory.Delete(tmp_dir, true);
            }

            string command = Path.Combine(install_dir, server + ".sh");
            // The script sets HOME to the install dir, passes every argument on with "$@", and
            // uses exec so the shell is replaced by the dotnet process running the server.
            File.WriteAllText(command, $"#!/bin/sh\nexport HOME='{install_dir}'\nexec dotnet '{Path.Combine(install_dir, server + ".dll")}' \"$@\"\n");
            // Owner read, write and execute only; without the execute bit the connector could not
            // start the script.
            File.SetUnixFileMode(command, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return command;
        }

        IDevice OpenDevice(string serial)
        {
            // The simulated device takes its keys from the key file of the given serial, so the
            // serial decides which access definitions apply to it.
            plugged = SimulatedSgs1900.FromKeyDirectory(source.SgsDir, serial);
            UsbBus.Attach(plugged);
            // The device list is built after attaching, so looking up the serial finds the
            // simulated device.
            DeviceList.Init();
            var device = DeviceList.Get()[serial];
            device.Open();
            return device;
        }

        /// <summary>
        /// Takes a sample's spectrum as an application does with a plain device: dark intensity with the light path covered,
        /// the reference on a white standard, then the sample (here one whose absorbance follows the test model's scores).
        /// </summary>
        Spectrum Measure(IDevice device, double[] scores)
        {
            // Order matters: a dark reading with no light and a reference with full light are
            // stored in the device's current configuration before the sample is taken and
            // SetAbsorbance is applied to it.
            plugged.Sample = wavelength => 0.0;
            var dark = device.Single();
            device.CurrentConfig.DarkIntensity = new DarkIntensity(dark.RawIntensity.YMean(), dark.RawIntensity.YSigma());
            plugged.Sample = wavelength => 1.0;
            device.CurrentConfig.ReferenceSpectrum = device.Single();

            double[] absorbance = PcaTests.Absorbance(scores);
            // Transmission is 10 to the power of minus absorbance: wavelengths of the test model's
            // input use the absorbance derived from the scores, any other wavelength gets
            // absorbance 0.4, a transmission of about 0.398.
            plugged.Sample = wavelength => Math.Pow(10, -(PcaTests.Input.Contains(wavelength) ? absorbance[PcaTests.Input.IndexOf(wavelength)] : 0.4));
            var sample = device.Single();
            device.SetAbsorbance(sample);
            return sample;
        }

        public void Dispose()
        {
            // The device list is closed before the simulated device is detached; source.Dispose
            // then removes the root tree with the installed module.
            DeviceList.Close();
            if (plugged != null)
            {
                UsbBus.Detach(plugged);
            }
            source.Dispose();
        }

        [Fact]
        public void IdentModuleConnectorIdentifiesWithTheDevice()
        {
            // --no-archive is passed on to the compiler; the unique args give this run its own
            // compiler temp dir.
            var args = new UniqueIdentADBArgs(source.Args("--no-archive"));
            string command = Install(args, () => IdentModuleCompiler.Run(args), "identserver");
            var connector = new InstalledIdentModuleConnector(config, command);
            try
            {
                connector.Start();
                // Connector state messages serve as failure text, so a failed start or
                // registration shows its reason.
                Assert.True(connector.IsConnected, connector.State.Message);

                var device = OpenDevice(IdentModuleSource.SERIAL);
                connector.RegisterDevice(device);
                Assert.True(connector.State.NoError, connector.State.Message);
                int progress = 0;
                // Counts progress events while loading; exactly one is expected together with the
                // single class name.
                connector.LoadingDataProgressed += (s, e) => progress++;
                connector.LoadModelClassData();
                Assert.True(connector.State.NoError, connector.State.Message);
                var model_class = connector.ModelClasses.Single();
                Assert.Equal(("Aspirin", 1), (model_class.Name, progress));

                connector.UpdateAuthentificationSet(model_class);
                // The spectrum is measured at the test model's centre for class A, so the result
                // must match A in the identifier named Test model.
                connector.Analyse(Measure(device, PcaTests.Centres["A"]));
                Assert.True(connector.HasValidResult);
                Assert.Equal(("Test model", "A"), (connector.Result.IdentifierName, connector.Result.MatchId));
                // The validation document is the PDF text the source wrote for the Aspirin class,
                // returned byte for byte.
                Assert.Equal("%PDF-1.4 validation", System.Text.Encoding.ASCII.GetString(connector.GetValidationDocument(model_class)));
            }
            finally
            {
                // Stop runs even after a failed assertion, so the server process does not outlive
                // the test; afterwards the connector must report no connection.
                connector.Stop();
            }
            Assert.False(connector.IsConnected);
        }

        [Fact]
        public void DeviceWithoutAccessGetsNoModelClasses()
        {
            var args = new UniqueIdentADBArgs(source.Args("--no-archive"));
            string command = Install(args, () => IdentModuleCompiler.Run(args), "identserver");
            var connector = new InstalledIdentModuleConnector(config, command);
            try
            {
                connector.Start();
                connector.RegisterDevice(OpenDevice(IdentModuleSource.SERIAL_NO_ACCESS));
                connector.LoadModelClassData();
                // The other serial is granted only Paracetamol*, which names no class in the
                // module, so loading leaves no databases and no model data.
                Assert.Empty(connector.Databases);
                Assert.False(connector.HasModelData);
            }
            finally
            {
                connector.Stop();
            }
        }

        [Fact]
        public void QuantifierModuleConnectorQuantifiesWithTheDevice()
        {
            // The quantifier module needs a PLS model dir and only the common compiler options,
            // not the ident server's substance structure and validation doc options.
            QuantifierCompilerTests.WritePlsModelDir(source.ModelDir);
            var args = new UniqueQuantifierADBArgs(source.CompilerArgs("quantifierserver").Append("--no-archive").ToArray());
            string command = Install(args, () => QuantifierModuleCompiler.Run(args), "quantifierserver");
            var connector = new InstalledQuantifierModuleConnector(config, command);
            try
            {
                connector.Start();
                connector.RegisterDevice(OpenDevice(IdentModuleSource.SERIAL));
                connector.LoadModelClassData();
                Assert.True(connector.State.NoError, connector.State.Message);
                var model_class = connector.ModelClasses.Single();
                connector.UpdateAuthentificationSet(model_class);
                connector.Analyse(QuantifierCompilerTests.Absorbance(1, 2, 1));

                // The content is compared to 40 percent to six decimal places.
                Assert.Equal(40, connector.Result.SingleResults.Single().ContentInPercent, 6);
                // The additional test PDF must come back byte for byte.
                Assert.Equal("%PDF additional", System.Text.Encoding.ASCII.GetString(connector.GetAdditionalTestPdf(model_class)));
            }
            finally
            {
                connector.Stop();
            }
        }
    }
}
