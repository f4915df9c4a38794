/*
 * Round-trips a legacy classification dictionary through its XML file and checks the counts it
 * keeps. It then converts that same file into a ClassifierInfo tied to a substance structure and
 * round-trips the new format as well. A second test builds a model-class validation definition
 * from the substance structure. It also exercises the legacy test-definition tree, in which every
 * test class carries one child per test mode. Each test instance gets its own temporary directory,
 * created in the constructor and deleted with its contents in Dispose, so one test's files never
 * meet another's.
 */
using System;
using System.IO;
using System.Linq;
using Obrinex.Chemometrics.CID.SubstanceStructure;
using Obrinex.Chemometrics.Classifier;
using Obrinex.Chemometrics.IO.ModelStructure;
using CidValidation = Obrinex.Chemometrics.CID.Validation;
using Xunit;
using Legacy = Obrinex.Chemometrics.Classifier.Legacy;

namespace Obrinex.Tests.Chemometrics
{
    /// <summary>
    /// Validation statistics: the legacy classification dictionary (XmlSerializer) and the ClassifierInfo that replaces it.
    /// </summary>
    public class LegacyClassifierTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs a new instance for each test, so every test gets a fresh directory with
        /// a unique name.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "chemo_legacy_" + Guid.NewGuid().ToString("N"));

        public LegacyClassifierTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Builds a classification with class name "Sugars" and class id "K1". Each (sample,
        /// spectra) pair adds a calibration sample keyed by the sample id with that many spectra.
        /// It also adds a validation sample keyed by the id plus "::2" with one spectrum. For
        /// ("4711", 3) and ("4712SI", 2) that gives 5 calibration spectra and 2 validation spectra.
        /// </summary>
        static Legacy.ClassificationInfo Classification(string id, string name, params (string sample, int spectra)[] samples)
        {
            var ci = new Legacy.ClassificationInfo(id, name, "Sugars", "K1") { Creator = "lab", IdentModuleVersion = "IdentModule 4.2" };
            foreach (var (sample, spectra) in samples)
            {
                ci.CalibrationSamples.Add(sample, new Legacy.SampleInfo(sample, "Caelo", name, "B-" + sample, "Sugars") { SpectrumCount = spectra });
                ci.ValidationSamples.Add(sample + "::2", new Legacy.SampleInfo(sample, "Caelo", name, "B-" + sample, "Sugars") { SpectrumCount = 1 });
            }
            return ci;
        }


        [Fact]
        public void ClassificationDictionary_LegacyFileToClassifierInfoStatistics()
        {
            var dictionary = new Legacy.ClassificationDictionary();
            Legacy.ClassificationInfo lactose = Classification("C1", "Lactose", ("4711", 3), ("4712SI", 2));
            lactose.CalibrationSamples.TruePositiveCount = 5;
            lactose.CalibrationSamples.FalseNegativeCount = 1;
            lactose.ValidationSamples.FalsePositiveCount = 2;
            Legacy.ClassificationInfo glucose = Classification("C2", "Glucose", ("0815", 4));
            glucose.CalibrationSamples.TruePositiveCount = 4;
            dictionary.Add("C1", lactose);
            dictionary.Add("C2", glucose);
            // Adding fails when the dictionary key differs from the classification's own id, here
            // "C3" against "C4".
            Assert.Throws<ArgumentException>(() => dictionary.Add("C3", Classification("C4", "x")));
            // The same rule applies to samples: the key "9999" does not match the sample id
            // "1234".
            Assert.Throws<ArgumentException>(() => lactose.CustomerSamples.Add("9999", new Legacy.SampleInfo("1234", "x", "x", "x", "x")));

            string path = Path.Combine(dir, "classifier_info.xml");
            Legacy.ClassificationDictionary.Write(dictionary, path);
            Legacy.ClassificationDictionary read = Legacy.ClassificationDictionary.Read(path);
            Assert.Equal(new[] { "C1", "C2" }, read.Keys.OrderBy(k => k));
            Assert.Equal("lab", read.Creator);
            // The version read back is only the number, not the whole string that was set on the
            // classification.
            Assert.Equal("4.2", read.IdentModuleVersion);
            // 6 equals the 5 true positives plus the 1 false negative set above.
            Assert.Equal(6, read["C1"].CalibrationSamples.TotalEvaluationCount);
            Assert.Equal(3, read["C1"].CalibrationSamples["4711"].SpectrumCount);
            // Both classifications share one class name, so it appears only once.
            Assert.Equal(new[] { "Sugars" }, read.GetClassNames(SampleType.Calibration));

            // strictly counted, a customer sample without batch number has no batch
            read["C1"].CustomerSamples.Add("4711", new Legacy.SampleInfo("4711", "x", "Lactose", null, "Sugars"));
            Assert.Equal(0, read.GetBatchCount(SampleType.Customer, "Sugars", true));

            // the legacy file converts into a ClassifierInfo of the model class, with the substance structure's class IDs
            var redmine = new RedmineApi("http://redmine.test/" + Guid.NewGuid().ToString("N"), "key");
            string ss = Path.Combine(dir, "substances.xml");
            Structure.Write(StructureTests.SubstanceStructure(redmine), ss);
            Structure substances = Structure.Read(ss);

            // Without the legacy flag and a substance structure, the legacy XML cannot be read as
            // a ClassifierInfo.
            Assert.ThrowsAny<Exception>(() => ClassifierInfo.Read(path, ClassifierType.ModelClass));
            ClassifierInfo info = ClassifierInfo.Read(path, ClassifierType.ModelClass, true, substances);
            // The model class id is the class id "K1" that the helper gives every legacy
            // classification.
            Assert.Equal("K1", info.GetId(ClassifierType.ModelClass));
            // True positives are summed over the classifications: 5 from C1 plus 4 from C2 gives
            // 9.
            Assert.Equal(9, info.GetTotalTruePositiveCount(SampleType.Calibration));
            Assert.Equal(1, info.GetTotalFalseNegativeCount(SampleType.Calibration));
            Assert.Equal(2, info.GetTotalFalsePositiveCount(SampleType.Validation));
            // Calibration spectra are 3 + 2 from C1 plus 4 from C2, which gives 9, all under class
            // K1.
            Assert.Equal(9, info.GetSpectrumCount(SampleType.Calibration, "K1"));
            // There is one validation spectrum per sample and three samples in all.
            Assert.Equal(3, info.GetSpectrumCount(SampleType.Validation, "K1"));
            Assert.Equal(new[] { "Sugars" }, info.GetSubstanceClassNames(SampleType.All));
            Assert.Equal(new[] { "K1" }, info.GetSubstanceClassIds(SampleType.Calibration));
            // from a buffer and asynchronously as well
            Assert.Equal("K1", ClassifierInfo.Read(File.ReadAllBytes(path), ClassifierType.ModelClass, true, substances).GetId(ClassifierType.ModelClass));
            Assert.Equal("K1", ClassifierInfo.ReadAsync(path, ClassifierType.ModelClass, true, substances).Result.GetId(ClassifierType.ModelClass));

            // DataContract round trip of the new format
            string copy = Path.Combine(dir, "classifier_info2.xml");
            ClassifierInfo.Write(info, copy);
            ClassifierInfo again = ClassifierInfo.Read(copy, ClassifierType.ModelClass);
            Assert.Equal(9, again.GetTotalTruePositiveCount(SampleType.Calibration));
            // The count is 2, one entry per legacy classification.
            Assert.Equal(2, again.Count);
            // The file records which classifier type it holds, and reading it as Model is refused.
            Assert.Throws<InvalidDataException>(() => ClassifierInfo.Read(copy, ClassifierType.Model));
        }

        [Fact]
        public void ValidationDefinitions_ModelClassAndLegacyTree()
        {
            // the validation definition of a model class lists its known validation substances
            var redmine = new RedmineApi("http://redmine.test/" + Guid.NewGuid().ToString("N"), "key");
            string ss = Path.Combine(dir, "substances.xml");
            Structure.Write(StructureTests.SubstanceStructure(redmine), ss);
            Structure substances = Structure.Read(ss);
            var model_class = StructureTests.ModelStructure(substances.Guid).GetModelClass("K1");
            // Only S2 reaches the definition below; the assertions show that S404 is dropped.
            model_class.ValidationSubstanceIds.Add("S2");
            model_class.ValidationSubstanceIds.Add("S404");

            CidValidation.ValidationDefinition definition = ParameterFiles.GetValidationDefinition(model_class, substances);
            string path = Path.Combine(dir, "validation.xml");
            CidValidation.ValidationDefinition.Write(definition, path);
            CidValidation.ValidationDefinition read = CidValidation.ValidationDefinition.Read(path);
            Assert.Equal("K1", read.ModelClassId);
            var substance = Assert.Single(read.ValidationSubstances);
            Assert.Equal("S2", substance.SubstanceId);
            // The substance name comes from the substance structure, not from the model class.
            Assert.Equal("Glucose", substance.SubstanceNameInfo);
            Assert.Equal(new[] { "K1" }, read.SubstanceClassIds);
            // A null substance structure is rejected before anything is built.
            Assert.Throws<ArgumentNullException>(() => ParameterFiles.GetValidationDefinition(model_class, null));

            // the legacy test definition: each test class is tested against itself in all three modes
            var legacy = new Legacy.ValidationDefinition { Name = "Sugars", Type_B_Dir = "/data/b" };
            var lactose = new Legacy.TestClassDefinition(legacy) { Name = "Lactose" };
            // AddClass reports through its return value whether the name was new, so a second
            // "Lactose" is refused with false.
            Assert.True(legacy.AddClass(lactose));
            Assert.False(legacy.AddClass(new Legacy.TestClassDefinition(legacy) { Name = "Lactose" }));
            Assert.True(legacy.AddClass(new Legacy.TestClassDefinition(legacy) { Name = "Glucose" }));
            // A test class added this way already has one child per mode, and the customer-mode
            // child is found by its name constant.
            var customer = (Legacy.TypeDesctription)lactose.Children.Single(c => c.Name == Legacy.TypeDesctription.CUSTOMER_C_MODE);
            // Galactose is added only under Lactose's customer mode, so it appears in the customer
            // list below but not in the calibration or validation lists.
            Assert.True(customer.AddClass(new Legacy.AgainstClassDescription(customer) { Name = "Galactose", Deletable = true }));
            Assert.Null(customer.RemoveClass("Lactose"));   // a class is always tested against itself

            string legacy_path = Path.Combine(dir, "test_definition.xml");
            legacy.WriteToXml(legacy_path);
            Legacy.ValidationDefinition reread = Legacy.ValidationDefinition.Read(legacy_path);
            Assert.Equal("Sugars", reread.Name);
            Assert.Equal("/data/b", reread.Type_B_Dir);
            // Names come in the order the test classes were added.
            Assert.Equal(new[] { "Lactose", "Glucose" }, reread.GetClassNamesOfTest(Legacy.TypeDesctription.CALIBRATION_A_MODE));
            // Galactose follows Lactose because it belongs to Lactose's customer child.
            Assert.Equal(new[] { "Lactose", "Galactose", "Glucose" }, reread.GetClassNamesOfTest(Legacy.TypeDesctription.CUSTOMER_C_MODE));
            // A successful removal returns a non-null result, unlike the refused removal of a
            // class from its own test above.
            Assert.NotNull(reread.RemoveClass("Glucose"));
            Assert.Equal(new[] { "Lactose" }, reread.GetClassNamesOfTest(Legacy.TypeDesctription.VALIDATION_B_MODE));
        }
    }
}
