/*
 * Builds a throwaway ident module source tree, runs the ident module compiler on it in-process,
 * then serves the compiled access database to simulated devices. IdentModuleSource writes device
 * key files, an access definition file, a validation document and a substance structure. It also
 * writes a model structure with one model class whose single model is the PCA test model, and it
 * assembles the command line. Compile runs the compiler under a temp suffix unique to the run,
 * passes the InstallData directory to a checker, and deletes the temp data even on failure. The
 * checks open the server with a master-key response and answer the device challenge with the
 * device key. They then list model classes, fetch documents and classify a spectrum.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Obrinex.AnalysisModule;
using Obrinex.AnalysisModule.Authentication;
using Obrinex.AnalysisModule.Identification;
using Obrinex.AnalysisModule.Identification.Result;
using Obrinex.Chemometrics.CID.ModelStructure;
using Obrinex.Common.Checksum;
using Obrinex.Common.Cryptography;
using Obrinex.Common.I18n;
using Obrinex.Common.IO;
using Obrinex.IdentCompiler;
using Xunit;

namespace Obrinex.Tests.Compiler
{
    /// <summary>
    /// A small ident module source: model dir (model structure + one .pca model), substance structure,
    /// access definitions for two devices, and the device key pads of the SGS key dir.
    /// </summary>
    public sealed class IdentModuleSource : IDisposable
    {
        /// <summary>
        /// SERIAL is granted Aspirin*, while SERIAL_NO_ACCESS gets Paracetamol*, which matches no
        /// model class here.
        /// </summary>
        public const string SERIAL = "E1234567";
        public const string SERIAL_NO_ACCESS = "A7654321";

        public IdentModuleSource(string access_definitions = null)
        {
            // The root is unique for each instance, so two sources never share files.
            Root = Path.Combine(Path.GetTempPath(), "identcompiler-test-" + Guid.NewGuid().ToString("N"));
            foreach (var dir in new[] { ModelDir, SgsDir, OutDir, ValidationDocDir })
            {
                Directory.CreateDirectory(dir);
            }

            // Key pads for the master and both devices are written to the SGS dir as
            // "<serial>.key". MasterKey and Device stay in memory so tests can answer challenges
            // later.
            MasterKey = new DeviceKey("master");
            DeviceKey.Write(MasterKey, Path.Combine(SgsDir, "master.key"));
            Device = new DeviceKey(SERIAL);
            DeviceKey.Write(Device, Path.Combine(SgsDir, SERIAL + ".key"));
            DeviceKey.Write(new DeviceKey(SERIAL_NO_ACCESS), Path.Combine(SgsDir, SERIAL_NO_ACCESS + ".key"));

            // One "serial:pattern" line per device, unless the caller passes its own definitions.
            File.WriteAllText(AccessDefinitionFile, access_definitions ?? $"{SERIAL}:Aspirin*\n{SERIAL_NO_ACCESS}:Paracetamol*\n");
            // The file name matches the model class name "Aspirin", whose ValidationDocument flag
            // is set below.
            File.WriteAllText(Path.Combine(ValidationDocDir, "Aspirin.pdf"), "%PDF-1.4 validation");

            var substance_guid = Guid.NewGuid();
            // The structure's version string reappears inside the module version checked in Serve.
            var structure = new Structure(substance_guid, "2026-01", "PCA: 3.2") { Locale = CatalogLocale.LocaleType.en_US };
            var model_class = new ModelClass(structure, "MC1", "MCK1", "Aspirin") { ValidationDocument = true };
            var model = new Model(structure, "M1", "MK1", "Aspirin primary") { ModelUsage = ModelUsageType.Classifier };
            var classification = new Classification(model, "C1", "CK1", "Aspirin");
            var substance = new Substance(classification, "S1", "SK1");
            var identity = new Identity(substance, "I1");
            // Builds the chain down to one calibration sample "A". Each node is created with its
            // parent and then added to that parent's list, and the model class refers to the model
            // and the substance by id.
            identity.Samples.Add(new Sample(identity, "A", "PK1") { SampleUsage = SampleUsageType.Calibration });
            substance.Identities.Add(identity);
            classification.Substances.Add(substance);
            model.Classifications.Add(classification);
            structure.Models.Add(model);
            model_class.ModelIds.Add(model.Id);
            model_class.VisibleSubstanceIds.Add(substance.Id);
            structure.ModelClasses.Add(model_class);
            Structure.Write(structure, Path.Combine(ModelDir, IdentModuleADBData.MODEL_STRUCTURE_FILE));
            // The PCA test model has MODEL_ID M1, matching the Model id, and an identity A,
            // matching the sample id.
            File.WriteAllText(Path.Combine(ModelDir, "M1.pca"), Chemometrics.PcaTests.ModelText());

            // Written as raw XML with the same Guid as the model structure.
            File.WriteAllText(SubstanceStructureFile,
                "<Structure xmlns=\"http://www.obrinex.com/cid/substance-structure\">" +
                "<Locale>en_US</Locale><Guid>" + substance_guid + "</Guid><Substances><Substance>" +
                "<Subject xmlns=\"http://www.obrinex.example/cid/substance-structure\">Aspirin</Subject>" +
                "<Id>S1</Id><Samples/></Substance></Substances></Structure>");
        }

        public string[] Args(params string[] more)
        {
            // Adds the ident-server extras: the substance structure file and the validation
            // document directory.
            return CompilerArgs("identserver").Concat(new[]
            {
                "--substance-structure-file", SubstanceStructureFile, "--validation-doc-dir", ValidationDocDir,
            }).Concat(more).ToArray();
        }

        public string[] CompilerArgs(string server)
        {
            // Arguments shared by every compiler run; the output lands in OutDir as "module",
            // which Serve checks as module.exe and module.zip.
            return new[]
            {
                "--access-def-file", AccessDefinitionFile, "--sgs-dir", SgsDir, "--model-dir", ModelDir,
                "--external-include-doc-dir", Path.Combine(TemplatesDir(), "include"),
                "--template-dir", Template(server),
                "--output-dir", OutDir, "--output-file-name", "module", "--no-signing", "--keep-temp-data",
            };
        }

        /// <summary>The version of the Manager that compiles: the test host's, where a test compiles in its own process.</summary>
        public string CreatorVersion { get; set; } = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(3);

        /// <summary>The server's template, as made by the Manager version that compiles.</summary>
        string Template(string server)
        {
            // The template is copied once per source and server, and later calls reuse that copy.
            // Changing CreatorVersion after the first call therefore leaves that server's template
            // unchanged.
            var dir = Path.Combine(Root, "templates", server);
            if (!Directory.Exists(dir))
            {
                FileIOHelper.CopyDirectory(Path.Combine(TemplatesDir(), server), dir);
                File.WriteAllText(Path.Combine(dir, "creatorversion"), CreatorVersion);
            }
            return dir;
        }

        public static string TemplatesDir([CallerFilePath] string path = "")
        {
            // CallerFilePath is filled in at build time with this source file's path, so the
            // templates are found relative to the source tree, not the output directory.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "../../011_AnalysisModule/src/AnalysisModule/Compiler/Templates"));
        }

        /// <summary>The device's response to a challenge, as IDevice.ReadMasterKey / ReadIndividualKey give it.</summary>
        public static byte[] Respond(DeviceKey key, byte[] challenge)
        {
            return Response.Create(key.KeyPad, new Challenge(challenge)).Buffer;
        }

        public void Dispose()
        {
            // Removes everything under Root, including the copied templates and the compiler
            // output in OutDir.
            Directory.Delete(Root, true);
        }

        public string Root { get; }
        public string ModelDir => Path.Combine(Root, "models");
        public string SgsDir => Path.Combine(Root, "sgs");
        public string OutDir => Path.Combine(Root, "out");
        public string ValidationDocDir => Path.Combine(Root, "validation");
        public string AccessDefinitionFile => Path.Combine(Root, "access.def");
        public string SubstanceStructureFile => Path.Combine(Root, "substance_structure.xml");
        public DeviceKey MasterKey { get; }
        public DeviceKey Device { get; }
    }

    /// <summary>IdentADBArgs whose module temp dir (Path.GetTempPath()/OutFileSuffix) is this run's own, so that test runs may overlap.</summary>
    public class UniqueIdentADBArgs : IdentADBArgs
    {
        readonly string suffix = Obrinex.Common.DefaultNames.IdentServer.PRODUCTNAME + "-" + Guid.NewGuid().ToString("N");

        public UniqueIdentADBArgs(string[] args) : base("identcompiler", args) {}

        /// <summary>
        /// Overriding the suffix moves the compiler's temp directory under the system temp path to
        /// a name no other run uses.
        /// </summary>
        public override string OutFileSuffix => suffix;
    }

    public class UniqueQuantifierADBArgs : Obrinex.AnalysisModule.Quantification.QuantifierADBArgs
    {
        readonly string suffix = Obrinex.Common.DefaultNames.QuantifierServer.PRODUCTNAME + "-" + Guid.NewGuid().ToString("N");

        public UniqueQuantifierADBArgs(string[] args) : base("quantifiercompiler", args) {}

        public override string OutFileSuffix => suffix;
    }

    /// <summary>
    /// The compilers change the process's current directory while they build the installer (MsiCreator.EnterMsiDir):
    /// their tests run alone.
    /// </summary>
    [CollectionDefinition("ModuleCompiler", DisableParallelization = true)]
    public class ModuleCompilerCollection { }

    [Collection("ModuleCompiler")]
    public class IdentCompilerTests
    {
        /// <summary>Compiles the module and checks its install data.</summary>
        static void Compile(string[] arguments, Action<string> check_install_dir)
        {
            var args = new UniqueIdentADBArgs(arguments);
            // This is the same path the compiler builds from OutFileSuffix, so both the check and
            // the cleanup can find its data.
            string tmp_dir = Path.Combine(Path.GetTempPath(), args.OutFileSuffix);
            try
            {
                IdentModuleCompiler.Run(args);
                // The check runs before the finally block deletes the kept temp data.
                check_install_dir(Path.Combine(tmp_dir, "InstallData"));
            }
            finally
            {
                // Cleanup runs even when compiling or checking fails.
                if (Directory.Exists(tmp_dir))
                {
                    Directory.Delete(tmp_dir, true);
                }
            }
        }

        static ResultSet Classify(IdentServerADB adb, AuthentificationSet auth)
        {
            // Uses the spectrum at the centre of identity A of the PCA test model.
            return adb.Classify(new AnalysisRequest { Spectrum = Chemometrics.PcaTests.SpectrumOf(Chemometrics.PcaTests.Centres["A"]), AuthentificationSet = auth });
        }

        [Fact]
        public void CompiledModuleIsServedToDevicesWithAccess()
        {
            using var source = new IdentModuleSource();
            // a second model class with the same primary model
            string structure_file = Path.Combine(source.ModelDir, IdentModuleADBData.MODEL_STRUCTURE_FILE);
            var structure = Structure.Read(structure_file);
            // MC2 reuses model M1 and substance S1, so the compiled module holds two classes over
            // one model.
            var tablets = new ModelClass(structure, "MC2", "MCK2", "Aspirin tablets");
            tablets.ModelIds.Add("M1");
            tablets.VisibleSubstanceIds.Add("S1");
            structure.ModelClasses.Add(tablets);
            Structure.Write(structure, structure_file);

            Compile(source.Args(), install_dir => Serve(source, install_dir));
        }

        [Fact]
        public void WithoutAccessDefinitionsEveryDeviceGetsTheModelsWithTheMasterKey()
        {
            using var source = new IdentModuleSource();
            // the SGS keys from HCL_SGS_KEY_DIR, as no --sgs-dir is given
            Environment.SetEnvironmentVariable("HCL_SGS_KEY_DIR", source.SgsDir);
            try
            {
                // Drops both the "--sgs-dir" flag and its value from the argument list.
                Compile(source.Args("--allow-no-access-definitions", "--no-archive").Where(a => a != "--sgs-dir" && a != source.SgsDir).ToArray(), install_dir =>
                {
                    var adb = new IdentServerADB(Path.Combine(install_dir, "ADB"));
                    // A serial listed nowhere still gets access.
                    var auth = Open(adb, source, "X0000001");
                    Assert.True(auth.AccessDatabase.HasAccess);
                    // No device key is set, so there is no device challenge and the master-key
                    // answer alone is enough.
                    Assert.Null(auth.AccessDatabase.DeviceKey);
                    Assert.Equal(new[] { "Aspirin" }, adb.GetModelClassNames(auth));
                    auth.ModelClassName = "Aspirin";
                    // IdentifierName carries the model's IDENTIFIER header.
                    Assert.Equal("Test model", Classify(adb, auth).IdentifierName);
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("HCL_SGS_KEY_DIR", null);
            }
        }

        private static void Serve(IdentModuleSource source, string install_dir)
        {
            Assert.True(File.Exists(Path.Combine(source.OutDir, "module.exe")));
            Assert.True(File.Exists(Path.Combine(source.OutDir, "module.zip")));
            // The checksums written into the install directory must still match its files.
            Assert.True(new Checksum().Verify(install_dir));
            string adb_dir = Path.Combine(install_dir, "ADB");
            Assert.True(File.Exists(Path.Combine(adb_dir, "ValidationDocuments", "Aspirin.pdf")));
            // The version is 0.0.0, then the structure's version string, then four to six digits.
            Assert.Matches(@"^0\.0\.0-2026-01-\d{4,6}$", AnalysisServerInfo.Read(Path.Combine(adb_dir, "module-version.xml")).Version.FullVersion);

            var adb = new IdentServerADB(adb_dir);
            // This device's pattern matches no model class.
            Assert.False(Open(adb, source, IdentModuleSource.SERIAL_NO_ACCESS).AccessDatabase.HasAccess);

            // a granted device that skipped its challenge
            var skipped = new AuthentificationSet
            {
                Serial = IdentModuleSource.SERIAL,
                AccessDatabase = new AccessDatabaseInfo("ADB", AccessDatabaseType.Master, AnalysisType.Identification) { DeviceKey = new byte[71] }
            };
            Assert.ThrowsAny<Exception>(() => adb.GetModelClassNames(skipped));

            var auth = Open(adb, source, IdentModuleSource.SERIAL);
            Assert.True(auth.AccessDatabase.HasAccess);
            // After Open, DeviceKey holds the device challenge; it is replaced by the answer
            // computed with that device's own key.
            auth.AccessDatabase.DeviceKey = IdentModuleSource.Respond(source.Device, auth.AccessDatabase.DeviceKey);
            // Both class names start with "Aspirin", so Aspirin* grants both.
            Assert.Equal(new[] { "Aspirin", "Aspirin tablets" }, adb.GetModelClassNames(auth).OrderBy(n => n));

            // the class whose model entry was not the encrypted one first, on this fresh server
            auth.ModelClassName = "Aspirin tablets";
            Assert.Equal("Test model", Classify(adb, auth).IdentifierName);
            auth.ModelClassName = "Aspirin";
            var model_class = (IdentModelClass)adb.GetModelClass(auth);
            // The sample tree reaches the served model class intact.
            Assert.Equal("A", model_class.Classifications.Single().Substances.Single().Samples.Single().Id);
            Assert.Equal("%PDF-1.4 validation", System.Text.Encoding.ASCII.GetString(adb.GetValidationDocument(auth)));
            Assert.Equal("Test model", Classify(adb, auth).IdentifierName);

            var forged = Open(adb, source, IdentModuleSource.SERIAL);
            // Answering the device challenge with the master key instead of the device key is
            // rejected.
            forged.AccessDatabase.DeviceKey = IdentModuleSource.Respond(source.MasterKey, forged.AccessDatabase.DeviceKey);
            Assert.ThrowsAny<Exception>(() => adb.GetModelClassNames(forged));
        }

        [Theory]
        [InlineData("E1234567:Aspirin*\nE1234567:*\n", "already exists")]
        [InlineData("E123:Aspirin*\ne1234567:Aspirin*\n", "There is no definition in this file.")]
        public void RefusesInvalidAccessDefinitions(string access_definitions, string message)
        {
            using var source = new IdentModuleSource(access_definitions);
            // The compiler throws while reading the access definitions.
            var e = Assert.ThrowsAny<Exception>(() => IdentModuleCompiler.Run(new UniqueIdentADBArgs(source.Args())));
            Assert.Contains(message, e.Message);
        }

        private static AuthentificationSet Open(IdentServerADB adb, IdentModuleSource source, string serial)
        {
            var auth = new AuthentificationSet
            {
                Serial = serial,
                AccessDatabase = new AccessDatabaseInfo("ADB", AccessDatabaseType.Master, AnalysisType.Identification)
                {
                    DeviceKey = IdentModuleSource.Respond(source.MasterKey, adb.GetMasterChallenge())
                }
            };
            adb.Open(auth);
            return auth;
        }
    }
}
