using System;
using System.IO;
using System.Linq;
using Obrinex.AnalysisModule;
using Obrinex.AnalysisModule.Authentication;
using Obrinex.AnalysisModule.PlsnStructure;
using Obrinex.AnalysisModule.PlsStructure;
using Obrinex.AnalysisModule.Quantification;
using Obrinex.Common.Checksum;
using Obrinex.Common.Cryptography;
using Obrinex.Common.I18n;
using Obrinex.Common.IO;
using Obrinex.QuantifierCompiler;
using Obrinex.Spectroscopy;
using Xunit;

namespace Obrinex.Tests.Compiler
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel. The compiler writes its output under
    /// Path.GetTempPath(), as tmp_dir below shows.
    /// </summary>
    [Collection("ModuleCompiler")]
    public class QuantifierCompilerTests
    {
        const string CLASS_NAME = "Ibuprofen content";

        [Fact]
        public void CompiledPlsModuleQuantifiesForDevicesWithAccess()
        {
            // Grants SERIAL the entry Ibuprofen*. The application's AccessDefName "Ibuprofen"
            // written by WritePlsModelDir has to fall under it for the device to see the class.
            using var source = new IdentModuleSource($"{IdentModuleSource.SERIAL}:Ibuprofen*\n");
            WritePlsModelDir(source.ModelDir);
            var args = new UniqueQuantifierADBArgs(source.CompilerArgs("quantifierserver"));
            // The compiler leaves its build output here rather than in OutDir, so the finally
            // block removes it.
            string tmp_dir = Path.Combine(Path.GetTempPath(), args.OutFileSuffix);
            try
            {
                QuantifierModuleCompiler.Run(args);

                string install_dir = Path.Combine(tmp_dir, "InstallData");
                Assert.True(File.Exists(Path.Combine(source.OutDir, "module.exe")));
                // The checksum covers the whole installed tree, ADB included.
                Assert.True(new Checksum().Verify(install_dir));

                var adb = new QuantifierServerADB(Path.Combine(install_dir, "ADB"));
                var auth = new AuthentificationSet
                {
                    Serial = IdentModuleSource.SERIAL,
                    ModelClassName = CLASS_NAME,
                    AccessDatabase = new AccessDatabaseInfo("ADB", AccessDatabaseType.Master, AnalysisType.Quantification)
                    {
                        DeviceKey = IdentModuleSource.Respond(source.MasterKey, adb.GetMasterChallenge())
                    }
                };
                // A serial the access definition does not name. It shares auth's AccessDatabase
                // object, so whatever Open writes into it is seen through auth as well.
                adb.Open(new AuthentificationSet { Serial = "X0000000", AccessDatabase = auth.AccessDatabase });

                // a granted device that skipped its challenge
                var skipped = new AuthentificationSet { Serial = IdentModuleSource.SERIAL, AccessDatabase = new AccessDatabaseInfo("ADB", AccessDatabaseType.Master, AnalysisType.Quantification) { DeviceKey = new byte[71] } };
                // Without the device-level response, even listing the class names must fail. The
                // exception type is not pinned.
                Assert.ThrowsAny<Exception>(() => adb.GetModelClassNames(skipped));

                // Open puts the device challenge into the shared DeviceKey, and the next line
                // answers it with the device key. The master response has to come first.
                adb.Open(auth);
                auth.AccessDatabase.DeviceKey = IdentModuleSource.Respond(source.Device, auth.AccessDatabase.DeviceKey);

                Assert.Equal(new[] { CLASS_NAME }, adb.GetModelClassNames(auth));
                // The model class carries the application id, and the result below carries the id
                // of its model.
                Assert.Equal("PLSA_001", ((QuantifierModelClass)adb.GetModelClass(auth)).Id);
                // Served because HasAdditionalTestDocument is set and the file name is derived
                // from CLASS_NAME.
                Assert.Equal("%PDF additional", System.Text.Encoding.ASCII.GetString(adb.GetAdditionalPdf(auth)));

                // No centering before B: 10 * (1 + 2 + 1) + offset 0 = 40, with correction slope 1
                // and bias 0.
                var result = adb.Quantify(new AnalysisRequest { Spectrum = Absorbance(1, 2, 1), AuthentificationSet = auth }).SingleResults.Single();
                Assert.Equal("PLSM_001", result.ModelId);
                Assert.Equal(40, result.ContentInPercent, 6);
                Assert.Equal(2.2, result.StandardError);
            }
            finally
            {
                if (Directory.Exists(tmp_dir))
                {
                    Directory.Delete(tmp_dir, true);
                }
            }
        }

        /// <summary>
        /// Lays out the model dir the quantifier compiler reads: global info, then one application
        /// folder with its description, validation document and .plsn model.
        /// </summary>
        internal static void WritePlsModelDir(string dir)
        {
            PlsnMetaData.Write(new PlsnMetaData { ReleaseId = "2026-02", Guid = Guid.NewGuid(), CreationDate = DateTime.Now, Locale = CatalogLocale.LocaleType.en_US },
                               Path.Combine(dir, "global_application_info.xml"));
            string app_dir = Path.Combine(dir, "ibuprofen_application");
            Directory.CreateDirectory(Path.Combine(app_dir, "validation_doc"));
            var application = new PlsnApplication
            {
                ApplicationId = "PLSA_001", ApplicationName = CLASS_NAME, AccessDefName = "Ibuprofen", SubstanceName = "Ibuprofen",
                SubstanceType = Obrinex.Spectroscopy.Method.SubstanceType.Solid, HasAdditionalTestDocument = true,
            };
            // The model id must equal the .plsn file name PLSM_001.
            application.ModelData.Add(new PlsnModelData { Id = "PLSM_001", Name = "Ibuprofen" });
            PlsnApplication.Write(application, Path.Combine(app_dir, "application_description.xml"));
            // The name comes from CLASS_NAME through ConvertToValidFilename, the same helper the
            // lookup side needs to match.
            File.WriteAllText(Path.Combine(app_dir, "validation_doc", FileIOHelper.ConvertToValidFilename(CLASS_NAME) + "_additional_test.pdf"), "%PDF additional");

            // a calibrated PLS1 template: y = 10 * (x1 + x2 + x3)
            File.WriteAllText(Path.Combine(app_dir, "PLSM_001.plsn"), string.Join("\n",
                "#", "# PLS_VERSION=1.5.0", "# CULTURE=en-US", "# CREATION_TIME=2024-05-01_10:00:00", "# IDENTIFIER=Ibuprofen",
                "# SUBSTANCE_TYPE=Solid", "# INPUT_WAVELENGTHS=1100-1102", "# PRECONDITIONER=None", "# SG_PARAMETERS=2,5,0",
                "# SAMPLE_REPRESENTATIVE=Mean", "# CORRECTION_SLOPE=1", "# CORRECTION_BIAS=0", "# PROPERTY_NAME=Ibuprofen",
                "# PROPERTY_UNIT=%", "# PREDICTION_LIMIT=0-100", "# ALGORITHM=PLS1_Kernel",
                "# CROSS_VALIDATION=None", "# NO_SEGMENTS=1,1", "# NO_REPETITIONS=1", "# T_OUTLIER_THRESHOLD=3", "# D_OUTLIER_THRESHOLD=3",
                "# H_OUTLIER_THRESHOLD=3", "# S_OUTLIER_THRESHOLD=5", "# R_PACKAGE=PlsCalibrationLib", "# PLS_COMPONENTS=1",
                "# MAX_PLS_COMPONENTS=1", "#", "<<HEADER_DELIMITER>>",
                "<<COEFF_MATRIX_CUMULATED(B)>>", "0,0,0", "10,10,10", "<<OFFSET_CUMULATED(B0)>>", "0", "0",
                "<<PROJECTION_MATRIX>>", "1,0,0", "<<NSPEC>>", "3", "<<SCORE_VALUES>>", "-1", "0", "1", "<<XMEANS>>", "1,1,1",
                "<<SSE_CAL>>", "0.5", "<<TTinv>>", "0.5", "<<MEAN_LEVERAGE>>", "0.5", "<<MEAN_SRE>>", "0.1"));
        }

        internal static Spectrum Absorbance(params double[] a)
        {
            // One data set on exactly the three wavelengths of INPUT_WAVELENGTHS=1100-1102.
            return Spectrum.GetMeanAbsorbance(new[] { new DataSet(new[] { 1100.0, 1101, 1102 }, a) }, null);
        }
    }
}
