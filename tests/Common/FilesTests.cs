/*
 * Tests parameter-file binding, the zip wrapper, two XML serializers and small file helpers, each
 * in its own temporary folder. ModelParameters binds different key groups depending on whether it
 * is read as a primary or a secondary file. A primary file then takes overrides from a secondary
 * one. The zip test archives a folder through a filter and extracts it. It then builds an archive
 * by hand whose entry leads out of the target, to check that extraction refuses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Obrinex.Common.IO;
using Obrinex.Common.ParameterFile;
using Xunit;
using Zip = Obrinex.Common.IO.Zip;

namespace Obrinex.Tests.Common
{
    public class ModelParameters : ParameterFile
    {
        /// <summary>
        /// Which keys are bound depends on the file type: a primary file binds its required and
        /// optional keys, a secondary file only the overridable ones, and a normal file neither
        /// group. Construction fails with a FormatException on a line without '=' or with an empty
        /// value.
        /// </summary>
        public ModelParameters(string file, ParameterFileType type = ParameterFileType.Normal) : base(file)
        {
            FileType = type;
            if (type == ParameterFileType.Primary)
            {
                BindPrimaryRequiredParameters();
                BindOptionalParameters();
            }
            if (type == ParameterFileType.Secondary)
            {
                BindOverridableParameters();
            }
        }

        [ParameterKey("MODEL_NAME"), Required]            public string       ModelName   { get; set; }
        [ParameterKey("PCS"), PrimaryRequired]            public int          Components  { get; set; }
        [ParameterKey("LIMIT"), PrimaryOptional]          public double?      Limit       { get; set; }
        [ParameterKey("SAMPLES"), PrimaryRequired]        public List<string> Samples     { get; set; }
        /// <summary>
        /// NORMALIZE is both required in a primary file and the only key that a secondary file may
        /// override.
        /// </summary>
        [ParameterKey("NORMALIZE"), PrimaryRequired, Overridable] public bool Normalize   { get; set; }
    }

    public class SampleSettings
    {
        /// <summary>
        /// Scale is also read under the name Factor, and Parent nests a settings object of the same
        /// type.
        /// </summary>
        [XmlSerialization]                 public string         Name   { get; set; }
        [XmlSerialization("Factor")]       public double         Scale  { get; set; }
        [XmlSerialization]                 public SampleSettings Parent { get; set; }
    }

    public class FilesTests
    {
        /// <summary>
        /// Each call creates a new, uniquely named folder under the system temp path.
        /// </summary>
        static string TempDir(string name) => Directory.CreateTempSubdirectory(name).FullName;

        [Fact]
        public void ParameterFileBindsItsKeysAndIsOverridden()
        {
            var dir = TempDir("parameters");
            File.WriteAllText(Path.Combine(dir, "model.par"), "# PLS model\nMODEL_NAME = Lactose\nPCS=4\nSAMPLES=4711,4712\nNORMALIZE=true\n");
            File.WriteAllText(Path.Combine(dir, "local.par"), "MODEL_NAME=Lactose\nNORMALIZE=false\nLIMIT=0.5\n");

            var primary = new ModelParameters(Path.Combine(dir, "model.par"), ParameterFile.ParameterFileType.Primary);
            Assert.Equal("Lactose", primary.ModelName);
            Assert.Equal(4, primary.Components);
            Assert.Equal(new[] { "4711", "4712" }, primary.Samples);
            Assert.Null(primary.Limit);                                   // optional and absent: NONE
            Assert.Equal("NONE", primary.ReadLocalParameter("LIMIT"));

            // a secondary file overrides only the overridable keys
            primary.OverrideParameterFile(new ModelParameters(Path.Combine(dir, "local.par"), ParameterFile.ParameterFileType.Secondary));
            Assert.False(primary.Normalize);
            Assert.Null(primary.Limit);
            // A second override of the same primary file is refused.
            Assert.Throws<Exception>(() => primary.OverrideParameterFile(new ModelParameters(Path.Combine(dir, "local.par"), ParameterFile.ParameterFileType.Secondary)));

            // A key without '=' is a format error even in a normal file.
            File.WriteAllText(Path.Combine(dir, "bad.par"), "MODEL_NAME=Lactose\nPCS\n");
            Assert.Throws<FormatException>(() => new ModelParameters(Path.Combine(dir, "bad.par")));
            File.WriteAllText(Path.Combine(dir, "empty.par"), "MODEL_NAME=\n");
            Assert.Throws<FormatException>(() => new ModelParameters(Path.Combine(dir, "empty.par")));
        }

        [Fact]
        public void ZipArchivesDirectoriesAndRefusesEntriesOutsideTheTarget()
        {
            var dir = TempDir("zip");
            Directory.CreateDirectory(Path.Combine(dir, "in", "ADB"));
            File.WriteAllText(Path.Combine(dir, "in", "ADB", "access.edb"), "edb");
            File.WriteAllText(Path.Combine(dir, "in", "readme.txt"), "readme");
            File.WriteAllText(Path.Combine(dir, "in", "scratch.tmp"), "tmp");

            // The archive is written as out.zip, as the later calls show, and the condition leaves
            // .tmp files out.
            using (var zip = new Zip(Path.Combine(dir, "out"), true) { AddToArchiveCondition = path => !path.EndsWith(".tmp") })
            {
                // Adding a folder keeps its name as the top entry, which is why the extracted
                // paths go through "in".
                zip.Add(Path.Combine(dir, "in"));
            }
            Assert.Throws<Exception>(() => new Zip(Path.Combine(dir, "out.zip")));   // exists, not overwritten

            Zip.Decompress(Path.Combine(dir, "out.zip"), Path.Combine(dir, "extracted"));
            Assert.Equal("edb", File.ReadAllText(Path.Combine(dir, "extracted", "in", "ADB", "access.edb")));
            Assert.Equal("readme", File.ReadAllText(Path.Combine(dir, "extracted", "in", "readme.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "extracted", "in", "scratch.tmp")));

            // an archive whose entry climbs out of the output directory
            using (var stream = new ZipOutputStream(File.Create(Path.Combine(dir, "evil.zip"))))
            {
                // Written directly with the zip library, because this entry name climbs out of the
                // output folder.
                stream.PutNextEntry(new ZipEntry("../evil.txt"));
                stream.Write(new byte[] { 1, 2, 3 });
                stream.CloseEntry();
            }
            var error = Assert.Throws<Exception>(() => Zip.Decompress(Path.Combine(dir, "evil.zip"), Path.Combine(dir, "target")));
            // The error names the offending entry, and nothing lands in dir, which is the parent
            // of target.
            Assert.Contains("../evil.txt", error.Message);
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
        }

        [Fact]
        public void SerializersRoundTrip()
        {
            var dir = TempDir("serializers");

            DataSerializer.Write(new AccessTable { Name = "access", Models = new[] { 7 } }, Path.Combine(dir, "access.xml"));
            Assert.Equal(new[] { 7 }, DataSerializer.Read<AccessTable>(Path.Combine(dir, "access.xml")).Models);

            var settings = new SampleSettings { Name = "Lactose", Scale = 0.25, Parent = new SampleSettings { Name = "Sugars", Scale = 1.5 } };
            // Write appends .xml to the given name, as the read path shows.
            new XmlObject().Write(settings, Path.Combine(dir, "settings"));
            var read = (SampleSettings)new XmlObject().Deserialize(Path.Combine(dir, "settings.xml"), typeof(SampleSettings));
            Assert.Equal("Lactose", read.Name);
            Assert.Equal(0.25, read.Scale);
            Assert.Equal("Sugars", read.Parent.Name);
            // A null Parent stays null after the round trip.
            Assert.Null(read.Parent.Parent);

            // older files name a property by its alternative name
            File.WriteAllText(Path.Combine(dir, "old.xml"), "<SampleSettings Culture=\"en-US\"><Name>Alt</Name><Factor>2.5</Factor></SampleSettings>");
            Assert.Equal(2.5, ((SampleSettings)new XmlObject().Deserialize(Path.Combine(dir, "old.xml"), typeof(SampleSettings))).Scale);
        }

        [Fact]
        public void FileHelpers()
        {
            // Umlauts and ß become two-letter spellings, and other accented letters lose their
            // marks.
            Assert.Equal("Aepfel Groesse cafe Sao Paulo", FileIOHelper.RemoveUmlauts("Äpfel Größe café São Paulo"));

            var dir = TempDir("helpers");
            File.WriteAllText(Path.Combine(dir, "a"), "same");
            File.WriteAllText(Path.Combine(dir, "b"), "same");
            File.WriteAllText(Path.Combine(dir, "c"), "other");
            // Files are compared by content: a and b hold the same text, while c holds different
            // text.
            Assert.True(FileIOHelper.FilesAreEqual(Path.Combine(dir, "a"), Path.Combine(dir, "b")));
            Assert.False(FileIOHelper.FilesAreEqual(Path.Combine(dir, "a"), Path.Combine(dir, "c")));

            // The configuration folder drops the hyphen from the program name and ends in a folder
            // named after the version.
            var config = new ConfigurationPathManager("quick-step", "3.0.0.0").ConfigurationPath;
            Assert.EndsWith(Path.Combine("quickstep_evidencehere", "3.0.0.0"), config);
        }
    }
}
