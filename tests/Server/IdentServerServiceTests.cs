/*
 * Builds a complete ident module once and tests the running server over gRPC. CompiledIdentModule
 * extends the source of the compiler tests with a sub-model M2 for the first match B and a second
 * model class for a custom classifier. It then compiles the source with identcompiler in a
 * separate dotnet process, runs the produced setup to install the server, and starts identserver.
 * As a class fixture, xUnit creates it once, shares its one server with every test of
 * IdentServerServiceTests and disposes it after the last, so the tests only read from it. Each
 * test opens its own session through the challenge-response handshake before calling the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Grpc.Core;
using Obrinex.AnalysisModule;
using Obrinex.AnalysisModule.Authentication;
using Obrinex.AnalysisModule.Identification;
using Obrinex.AnalysisModule.Identification.Result;
using Obrinex.AnalysisModule.NeighborResults;
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Common.Remoting;
using Obrinex.IdentCompiler;
using Obrinex.Tests.Chemometrics;
using Obrinex.Tests.Compiler;
using Xunit;

namespace Obrinex.Tests.Server
{
    /// <summary>
    /// An ident module compiled by identcompiler (the source of the compiler tests: PCA model M1 with identities A = Aspirin, B, C)
    /// and installed with identserver running on it. Model class "Aspirin" is classified by M1 and, where the first match is B,
    /// by the sub-model M2; "Aspirin custom" (same primary model) by the customer's classifier of stubs/CustomClassifier.
    /// </summary>
    public sealed class CompiledIdentModule : IDisposable
    {
        public const string CUSTOM_CLASS = "Aspirin custom";

        public CompiledIdentModule()
        {
            string structure_file = Path.Combine(Source.ModelDir, IdentModuleADBData.MODEL_STRUCTURE_FILE);
            var structure = Structure.Read(structure_file);
            // a sub-model for the spectra whose first match is B
            var submodel = new Model(structure, "M2", "MK2", "B submodel") { ModelUsage = ModelUsageType.AdditionalClassifier };
            structure.Models.Add(submodel);
            // Single throws unless the source structure has exactly one model class, the Aspirin
            // class.
            var aspirin = structure.ModelClasses.Single();
            aspirin.ModelIds.Add(submodel.Id);
            var assignment = new SubmodelAssignment(aspirin.Id, submodel.Id);
            assignment.PrimaryModelIdentityIds.Add("B");
            // This routes spectra of class Aspirin whose primary-model match is B on to M2.
            aspirin.SubmodelAssignments.Add(assignment);
            // M2's file is M1's text with a new identifier and model id, which is why results from
            // M2 report "Sub model".
            File.WriteAllText(Path.Combine(Source.ModelDir, "M2.pca"), ModelText().Replace("IDENTIFIER=Test model", "IDENTIFIER=Sub model").Replace("MODEL_ID=M1", "MODEL_ID=M2"));

            // A second class on the same primary model M1, for the classifier given through
            // --custom-classifier-file.
            var custom = new ModelClass(structure, "MC2", "MCK2", CUSTOM_CLASS);
            custom.ModelIds.Add("M1");
            custom.VisibleSubstanceIds.Add("S1");
            structure.ModelClasses.Add(custom);
            // The structure is written before M1.pca is replaced with the version with named
            // scores.
            Structure.Write(structure, structure_file);
            File.WriteAllText(Path.Combine(Source.ModelDir, "M1.pca"), ModelText());

            // the customer's classifier, from its own dir
            string classifier_file = Path.Combine(Source.Root, "CustomClassifier.dll");
            // File.Copy throws if the target exists, so the source root must be new.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "CustomClassifier.dll"), classifier_file);

            // ServesDocumentsAndDiagnostics reads back these contents.
            File.WriteAllText(Path.Combine(Source.ValidationDocDir, "additional-tests.pdf"), "%PDF-1.4 additional tests");
            File.WriteAllText(Path.Combine(Source.ValidationDocDir, "update-changes.pdf"), "%PDF-1.4 update changes");

            // The compiler's own assembly version, in three parts.
            Source.CreatorVersion = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(AppContext.BaseDirectory, "identcompiler.dll")).Version.ToString(3);
            Compile(Source.Args("--custom-classifier-file", classifier_file, "--activate-log", "--list-accessed-devices", "--list-no-accessed-devices"));

            // installed from its setup, as a user does: <name>.exe DIR
            string setup_dir = Path.Combine(Source.Root, "setup");
            // A non-zero exit fails the fixture and with it every test in the class.
            using (var setup = Process.Start(Path.Combine(Source.OutDir, "module.exe"), setup_dir))
            {
                setup.WaitForExit();
                Assert.Equal(0, setup.ExitCode);
            }
            Server = new ServerProcess("identserver", Path.Combine(setup_dir, "Program Files", "Obrinex", "IdentModule"));
            // The lambda is the readiness check for the chosen port: a Ping through a fresh gRPC
            // client that returns non-null.
            Server.Start(port => Client(port).Ping() != null, "--activate-server-log", debug: false);
        }

        /// <summary>Runs identcompiler as its users do, with a temp dir of its own (the compiler works in Path.GetTempPath()).</summary>
        private void Compile(string[] arguments)
        {
            // TMPDIR points here below, so the folder must exist before the compiler starts.
            Directory.CreateDirectory(Path.Combine(Source.Root, "tmp"));
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                WorkingDirectory       = Source.Root,
            };
            // The dll path goes first so dotnet runs it; ArgumentList passes each argument whole,
            // spaces included.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "identcompiler.dll"));
            foreach (string argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }
            // On Unix, .NET's Path.GetTempPath reads TMPDIR, so the compiler's temporary files
            // stay inside Source.Root; HOME is moved there too.
            info.Environment["TMPDIR"] = Path.Combine(Source.Root, "tmp");
            info.Environment["HOME"]   = Source.Root;

            using var compiler = Process.Start(info);
            // Standard error is read in the background while standard output is read to its end,
            // so neither pipe can fill up and block the compiler.
            var error  = compiler.StandardError.ReadToEndAsync();
            string output = compiler.StandardOutput.ReadToEnd();
            // The timeout is 300000 ms, five minutes; through the ||, ExitCode is read only once
            // the process has exited.
            if (!compiler.WaitForExit(300000) || compiler.ExitCode != 0)
            {
                throw new Exception($"identcompiler failed:\n{output}\n{error.Result}");
            }
        }

        /// <summary>The PCA model of the compiler tests (identities A = Aspirin, B, C) with full names of the scores, which the RNN is trained with.</summary>
        private static string ModelText()
        {
            int n = 0;
            // Each line that starts with a letter and has exactly four comma-separated fields
            // gains a fifth: its first field, a hyphen and a running count from 1 across the file,
            // e.g. ",A-1" on the first such line starting with A. n is captured by the lambda and
            // counts in enumeration order.
            return string.Join("\n", PcaTests.ModelText().Split('\n').Select(l => l.Length > 0 && char.IsLetter(l[0]) && l.Split(',').Length == 4 ? $"{l},{l.Split(',')[0]}-{++n}" : l));
        }

        /// <summary>
        /// Each call makes a new client, and Service below makes one on every access.
        /// </summary>
        public static IIdentServer Client(int port) => new GrpcClient<IIdentServer>(new GrpcClientConfiguration { Port = port }).Service;

        public IIdentServer Service => Client(Server.Port);

        /// <summary>The handshake as the connector does it: master response, then the response to the device challenge.</summary>
        public AuthentificationSet Open(string serial, Obrinex.Common.Cryptography.DeviceKey device = null)
        {
            // Exactly one database challenge is expected; its device-key challenge is answered
            // with the master key.
            var database = Service.GetChallenges().Single();
            database.DeviceKey = IdentModuleSource.Respond(Source.MasterKey, database.DeviceKey);
            var auth = Service.OpenDatabase(new AuthentificationSet { Serial = serial, AccessDatabase = database });
            // The device challenge is answered only when the server granted access; otherwise the
            // set comes back with HasAccess false.
            if (auth.AccessDatabase.HasAccess)
            {
                // A key other than Source.Device gives a wrong answer, which the forged case
                // relies on.
                auth.AccessDatabase.DeviceKey = IdentModuleSource.Respond(device ?? Source.Device, auth.AccessDatabase.DeviceKey);
            }
            return auth;
        }

        public ResultSet Classify(string model_class, double[] scores, bool validation = false, int nan_at = -1)
        {
            var auth = Open(IdentModuleSource.SERIAL);
            auth.ModelClassName   = model_class;
            auth.SubstanceId      = "S1";
            auth.IsValidationMode = validation;
            var spectrum = PcaTests.SpectrumOf(scores);
            // nan_at −1 leaves the spectrum as built; any other index turns that raw intensity
            // into NaN.
            if (nan_at >= 0)
            {
                spectrum.RawIntensity.Y[nan_at] = double.NaN;
            }
            return Service.Classify(new AnalysisRequest { AuthentificationSet = auth, Spectrum = spectrum });
        }

        public void Dispose()
        {
            // The server is stopped and disposed before the source, whose Root holds its install
            // folder.
            Server.Stop();
            Server.Dispose();
            Source.Dispose();
        }

        /// <summary>
        /// The property initializer runs before the constructor body, so Source exists when the
        /// constructor uses it.
        /// </summary>
        public IdentModuleSource Source { get; } = new();
        public ServerProcess Server { get; }
    }

    public class IdentServerServiceTests : IClassFixture<CompiledIdentModule>
    {
        public IdentServerServiceTests(CompiledIdentModule module)
        {
            Module = module;
        }

        private CompiledIdentModule Module { get; }

        [Fact]
        public void HandshakeGivesTheDeviceItsModelClasses()
        {
            var auth = Module.Open(IdentModuleSource.SERIAL);
            Assert.True(auth.AccessDatabase.HasAccess);
            // Sorted, so the order in which the server lists the classes does not matter.
            Assert.Equal(new[] { "Aspirin", CompiledIdentModule.CUSTOM_CLASS }, Module.Service.GetModelClassNames(auth).OrderBy(n => n));

            auth.ModelClassName = "Aspirin";
            var model_class = Assert.IsType<IdentModelClass>(Module.Service.GetModelClass(auth));
            Assert.Equal("MC1", model_class.Id);
            Assert.Equal("A", model_class.Classifications.Single().Substances.Single().Samples.Single().Id);

            auth.ModelClassName = "Paracetamol";
            // An unknown class name comes back as an RpcException.
            Assert.Throws<RpcException>(() => Module.Service.GetModelClass(auth));
        }

        [Fact]
        public void CompilerListsWhatTheAccessDefinitionsGrant()
        {
            string log = File.ReadAllText(Path.Combine(Module.Source.OutDir, "module.log"));
            // The compiler log states, for each listed serial, whether it can access any model
            // class.
            Assert.Contains($"Device {IdentModuleSource.SERIAL} can access some model class.", log);
            Assert.Contains($"Device {IdentModuleSource.SERIAL_NO_ACCESS} cannot access any model class.", log);
        }

        [Fact]
        public void RefusesUnknownDevicesAndWrongResponses()
        {
            // An unknown serial gets no access, and calls made with its set are refused.
            var unknown = Module.Open("X0000000");
            Assert.False(unknown.AccessDatabase.HasAccess);
            Assert.Throws<RpcException>(() => Module.Service.GetModelClassNames(unknown));

            Assert.False(Module.Open(IdentModuleSource.SERIAL_NO_ACCESS).AccessDatabase.HasAccess);

            // The master key given as the device key answers the device challenge wrongly; the
            // handshake still returns, but later calls are refused.
            var forged = Module.Open(IdentModuleSource.SERIAL, Module.Source.MasterKey);
            Assert.Throws<RpcException>(() => Module.Service.GetModelClassNames(forged));
        }

        [Fact]
        public void ClassifiesWithThePcaModel()
        {
            // Scores close to A's put the spectrum at identity A, classified by M1 alone.
            var result = Assert.IsType<ApoIdentResultSet>(Module.Classify("Aspirin", new[] { 0.98, 0.02, 0.01 }));

            Assert.Equal("Test model", result.IdentifierName);
            Assert.Equal("A", result.MatchId);
            Assert.True(result.PositiveIdentified);
            Assert.True(result.ClassificationMatch);
            Assert.Equal("C1", result.ClassificationId);
            Assert.InRange(result.Rating, 0.98, 1.0);
            Assert.Equal(result.MatchRating, result.Rating);
            Assert.Equal("PCA: 3.2", result.AnalysisMethodVersion);
            // All three identities are listed in this order; B's classification is NOID.
            Assert.Equal(new[] { "A", "B", "C" }, result.PcaMatches.Select(m => m.SampleId));
            Assert.Equal("NOID", result.PcaMatches[1].ClassificationName);
            Assert.Equal(PcaTests.Input, result.SpectrumBackProjection.X);
            // No RNN runs, since the Aspirin class has no custom classifier.
            Assert.Null(result.RnnResult);

            // A first match of B hands over to sub-model M2, which finds B outside the class and
            // rates it 0.
            var other = Assert.IsType<ApoIdentResultSet>(Module.Classify("Aspirin", new[] { 0.02, 0.98, 0.01 }));
            Assert.Equal("Sub model", other.IdentifierName);
            Assert.Equal("B", other.MatchId);
            Assert.False(other.ClassificationMatch);
            Assert.Equal(0, other.Rating);
        }

        [Fact]
        public void ValidationModeGivesNominalAndForeignDistances()
        {
            // In validation mode the custom class reports the substance S1 and the nearest foreign
            // identity B, with the nominal distance the smaller.
            var result = Assert.IsType<ValidationResultSet>(Module.Classify(CompiledIdentModule.CUSTOM_CLASS, new[] { 0.98, 0.02, 0.01 }, validation: true));

            Assert.Equal("S1", result.MatchId);
            Assert.True(result.Filter.Passed);
            Assert.Equal("B", result.ForeignSampleId);
            Assert.True(result.NominalDistance < result.ForeignDistance);
        }

        [Fact]
        public void RefusesSpectrumWithNaN()
        {
            // Index 30 of the raw intensities becomes NaN; the refusal arrives as an RpcException
            // whose detail carries the server's message.
            var e = Assert.Throws<RpcException>(() => Module.Classify("Aspirin", new[] { 0.98, 0.02, 0.01 }, nan_at: 30));
            Assert.Contains("Spectrum contains non-valid numbers.", e.Status.Detail);
        }

        [Theory]
        [InlineData(0.98, 0.02, true)]   // among the Aspirin scores: within the radius of its class
        [InlineData(0.5, 0.5, false)]    // between the classes: no neighbour within the radius
        public void CustomClassifierDecidesByItsRnn(double score1, double score2, bool inside)
        {
            // The third score stays 0; only the first two move the spectrum between A and B.
            var result = Assert.IsType<ApoIdentResultSet>(Module.Classify(CompiledIdentModule.CUSTOM_CLASS, new[] { score1, score2, 0.0 }));

            Assert.Equal("PCA: 3.2 / RNN: 1.0", result.AnalysisMethodVersion);
            Assert.Equal("Customer RNN", result.IdentifierName);
            // The first RNN result holds exactly one unit.
            var unit = result.RnnResult[0].SingleResults.Single();
            Assert.Equal("Aspirin RNN", unit.Name);
            Assert.Equal(inside, result.PositiveIdentified);
            Assert.Equal(inside, result.ClassificationMatch);
            if (inside)
            {
                Assert.Equal("S1", result.MatchId);
                Assert.Equal(NeighborClassifierResultType.Positive, unit.ResultType);
                // Inside the radius the unit is positive with probability 1, and the overall
                // rating follows it.
                Assert.Equal(1.0, unit.Probability, 9);
                Assert.Equal(1.0, result.Rating, 9);
            }
            else
            {
                // Outside, the match is NOID, the unit neutral and the rating 0.
                Assert.Equal("NOID", result.MatchId);
                Assert.Equal(NeighborClassifierResultType.Neutral, unit.ResultType);
                Assert.Equal(0, result.Rating);
            }
        }

        [Fact]
        public void ServesDocumentsAndDiagnostics()
        {
            var auth = Module.Open(IdentModuleSource.SERIAL);
            auth.ModelClassName = "Aspirin";
            // The validation document comes from the source itself; the other two files were
            // written by the fixture.
            Assert.Equal("%PDF-1.4 validation", Encoding.ASCII.GetString(Module.Service.GetValidationDocument(auth)));
            Assert.Equal("%PDF-1.4 additional tests", Encoding.ASCII.GetString(Module.Service.GetAdditionalTestPdf()));
            Assert.Equal("%PDF-1.4 update changes", Encoding.ASCII.GetString(Module.Service.GetUpdateChangesFile()));

            // The license is served byte for byte as installed.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Module.Server.InstallDir, "license.txt")), Module.Service.GetLicense());
            Assert.NotEmpty(Module.Service.GetLicense());
            var info = Module.Service.GetServerInfo();
            Assert.Equal(Module.Server.Port, info.PortNumber);
            Assert.Equal(new[] { "Aspirin", CompiledIdentModule.CUSTOM_CLASS }, info.ModelClassNames.OrderBy(n => n));
            // GetServerInfo was just called, so some log file must already record it; these two
            // calls only work in this order.
            Assert.Contains(Module.Service.GetLogfiles().Values, log => Encoding.UTF8.GetString(log).Contains("GetServerInfo() called"));
        }

        [Fact]
        public void ModuleInstallsTheServerProgram()
        {
            // The German message catalog is installed, the compiler is not.
            Assert.True(File.Exists(Path.Combine(Module.Server.InstallDir, "Messages", "de_DE", "LC_MESSAGES", "Obrinex.mo")));
            Assert.False(File.Exists(Path.Combine(Module.Server.InstallDir, "identcompiler.dll")));

            // de_DE.UTF-8 selects the German help text checked below.
            using var help = Module.Server.Run("--help", lang: "de_DE.UTF-8");
            Assert.True(help.WaitForExit(60000));
            // In .NET the parameterless WaitForExit also waits until redirected asynchronous
            // output has been handled, which the timed overload does not ensure, so Output is
            // complete.
            help.WaitForExit();
            Assert.Contains("Einen eigenen TCP-PORT angeben", Module.Server.Output.ToString());
        }

        [Fact]
        public void RefusesToStartWithAChangedLicense()
        {
            // A copy, so the shared installation stays untouched.
            string install_dir = Directory.CreateTempSubdirectory("identserver").FullName;
            Obrinex.Common.IO.FileIOHelper.CopyDirectory(Module.Server.InstallDir, install_dir);
            // Any change to license.txt, here appended text, must stop the server at start.
            File.AppendAllText(Path.Combine(install_dir, "license.txt"), "changed");

            using var server = new ServerProcess("identserver", install_dir);
            using var run = server.Run($"--port {server.Port}", debug: false);
            Assert.True(run.WaitForExit(60000));
            run.WaitForExit();
            // Exit code 1 marks the refused start.
            Assert.Equal(1, run.ExitCode);
            Directory.Delete(install_dir, true);
        }
    }
}
