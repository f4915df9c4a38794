/*
 * Writes customer spectrum CSV files into a per-test temporary directory, then checks how they are
 * described, filtered and excluded. CustomerSpectrum stores the selection, batch, supplier and
 * match flag as bracketed key lines in the spectrum's Comment, and the file info parses them back.
 * UseSubstanceStructure writes a substance structure, reads it back and registers it through
 * ExtendedSpectrumFileInfo.SetSubstanceStructure; this must happen before
 * ExtendedCustomerSpectrumFileInfo.Create resolves substance IDs. The tests cover the
 * CSpectraExcluder rule table, the ExtendedSpectrumReader filter chain, directory finding and
 * collecting, and the operator syntax of each condition type.
 */
using System;
using System.IO;
using System.Linq;
using Obrinex.Chemometrics.CID.SubstanceStructure;
using Obrinex.Chemometrics.IO.ApoIdent;
using Obrinex.Chemometrics.IO.ApoIdent.CSpectraFilter;
using Obrinex.Chemometrics.IO.ModelStructure;
using Obrinex.Chemometrics.IO.Toolchain;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.IO;
using Xunit;

namespace Obrinex.Tests.Chemometrics
{
    /// <summary>
    /// Customer spectra and the exclusion rule table (CSpectraExcluder): one rule per line, all its conditions must hold.
    /// </summary>
    public class ExclusionTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own directory, which Dispose
        /// deletes recursively.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "chemo_excl_" + Guid.NewGuid().ToString("N"));

        public ExclusionTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>A customer spectrum file as the Apo-Ident device writes it.</summary>
        internal static string CustomerSpectrum(string dir, string name, string selected_id, string batch, string supplier, DateTime time, bool is_match = true)
        {
            // The scores {1, 0, 0} give a valid spectrum body; only the metadata below matters
            // here.
            Spectrum spectrum = PcaTests.SpectrumOf(new[] { 1.0, 0.0, 0.0 });
            // selected_id fills both MatchName and SelectedSubstanceId, so it may be a sample ID
            // such as 4711 or a substance ID such as S2.
            spectrum.Comment = $"[Apo-Ident::IsMatch]{is_match}\n[Apo-Ident::MatchName]{selected_id}\n[Apo-Ident::SelectedSubstanceId]{selected_id}\n" +
                               $"[Apo-Ident::Batch]{batch}\n[Apo-Ident::Supplier]{supplier}\n[Apo-Ident::ExpireDate]2025-06-30";
            // SpectrumSoftwareVersion is read from the version at the end of Creator: 4.2.1 in the
            // test below, which falls in the 4.0-4.9 rule range and not in >=4.3.
            spectrum.Creator = "Apo-Ident IdentModule 4.2.1";
            spectrum.Serial = "SGS42";
            spectrum.Timestamp = time;
            spectrum.ProbeType = ProbeType.FinderStandard;
            spectrum.SpectrumType = SpectrumType.SolidSpecimen;
            spectrum.HardwareInfo = new byte[] { 1, 7, 2, 3 };
            string path = Path.Combine(dir, name);
            // CSV.Write appends the .csv extension itself, so the returned path adds it.
            CSV.Write(spectrum, path);
            return path + ".csv";
        }

        internal static void UseSubstanceStructure(string dir)
        {
            // A fresh API object with a unique base address is handed to
            // StructureTests.SubstanceStructure to build the structure.
            var redmine = new RedmineApi("http://redmine.test/" + Guid.NewGuid().ToString("N"), "key");
            string path = Path.Combine(dir, "substances.xml");
            Structure.Write(StructureTests.SubstanceStructure(redmine), path);
            // The structure goes through a write and read round trip before it is registered.
            ExtendedSpectrumFileInfo.SetSubstanceStructure(Structure.Read(path), true);
        }


        [Fact]
        public void Excluder_AppliesRuleTableToCustomerSpectra()
        {
            // Must run before any Create call, because the IDs and names asserted below are
            // resolved from the registered structure.
            UseSubstanceStructure(dir);
            var muller = ExtendedCustomerSpectrumFileInfo.Create(CustomerSpectrum(dir, "shop__SGS42__a", "4711", "0AB1234", "Müller GmbH", new DateTime(2024, 5, 6, 7, 8, 9)));
            var other = ExtendedCustomerSpectrumFileInfo.Create(CustomerSpectrum(dir, "shop__SGS42__b", "S2", "XY9999", "Other", new DateTime(2024, 5, 7), false));

            Assert.Equal(SpectrumFileStatusType.Valid, muller.FileStatus);
            Assert.Equal("S1", muller.SubstanceId);                 // selected sample 4711 belongs to substance S1
            Assert.Equal("Lactose", muller.SubstanceName);
            Assert.Equal("Sugars", muller.SubstanceClass);
            Assert.Equal("AB1234", muller.BatchNumber);            // leading zeros dropped
            Assert.Equal(new Version(4, 2, 1), muller.SpectrumSoftwareVersion);
            Assert.Equal(AcquisitionType.DiffuseReflectance, muller.AcquisitionType);
            Assert.Equal("S2", other.SubstanceId);                  // a substance ID may be selected directly

            // A path that was never written, with the calibration naming, gives null rather than a
            // file info.
            Assert.Null(ExtendedCustomerSpectrumFileInfo.Create(Path.Combine(dir, "4711_1_1.csv")));
            // Sample 9999 is not in the substance structure, so the file is marked Undocumented.
            var undocumented = ExtendedCustomerSpectrumFileInfo.Create(CustomerSpectrum(dir, "shop__SGS42__c", "9999", "AB1234", "x", DateTime.Now));
            Assert.Equal(SpectrumFileStatusType.Undocumented, undocumented.FileStatus);

            string rules = Path.Combine(dir, "rules.csv");
            File.WriteAllText(rules,
                "Exclude;SpectrumDate;ProbeType;IdentModuleVersion;IdentificationType;BatchNumber;ExpiryDate;SubstanceClass;Supplier;SubstanceId;Comment\n" +
                ";01.01.2023-31.12.2023;;;;;;;;;last year\n" +
                "#;;;;;;;;;;switched off\n" +
                ";;;>=4.3;;;;;;;new software\n" +
                ";;;;true;@ab12;;;=Müller GmbH;;batch of Mueller\n" +
                ";>=07.05.2024;;4.0-4.9;false;;;sugars;;s2;misidentified glucose\n");
            var excluder = new CSpectraExcluder(rules);

            Assert.True(excluder.Exclude(muller, out string comment));
            Assert.Equal("(Line 5) -> batch of Mueller", comment);
            Assert.True(excluder.Exclude(other, out comment));
            Assert.EndsWith("misidentified glucose", comment);

            var early = ExtendedCustomerSpectrumFileInfo.Create(CustomerSpectrum(dir, "shop__SGS42__d", "S2", "XY9999", "Other", new DateTime(2024, 5, 6), false));
            Assert.False(excluder.Exclude(early, out comment));
            Assert.Equal(string.Empty, comment);

            File.WriteAllText(rules, "header\n;;;;;;;;;;\n");            // conditions without a comment
            // Assert.Throws matches the exact type, so both bad tables throw a plain Exception.
            Assert.Throws<Exception>(() => new CSpectraExcluder(rules));
            File.WriteAllText(rules, "header\nx;;;;;;;;;;comment\n");    // only '#' may switch a rule off
            Assert.Throws<Exception>(() => new CSpectraExcluder(rules));
        }

        [Fact]
        public void Reader_FindsFiltersAndCollectsCalibrationSpectra()
        {
            var time = new DateTime(2024, 5, 6, 7, 8, 9);
            // The duplicate pair and every filtered file below leave three collected spectra: one
            // of 4711_1_1/4711_1_3, 4711_1_2 and the subdirectory's 4711_3_1.
            CustomerSpectrum(dir, "4711_1_1", "4711", "AB1234", "x", time);
            CustomerSpectrum(dir, "4711_1_2", "4711", "AB1234", "x", time.AddMinutes(1));
            CustomerSpectrum(dir, "4711_1_3", "4711", "AB1234", "x", time);                       // same device and time as 4711_1_1
            CustomerSpectrum(dir, "0815_1_1", "0815", "AB1234", "x", time.AddMinutes(2));          // blacklisted sample
            CustomerSpectrum(dir, "9999_1_1", "9999", "AB1234", "x", time.AddMinutes(3));          // not in the substance structure
            CustomerSpectrum(dir, "4711_2_1", "4711", "AB1234", "Rejected Ltd", time.AddMinutes(4)); // rejected by content
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            CustomerSpectrum(Path.Combine(dir, "sub"), "4711_3_1", "4711", "AB1234", "x", time.AddMinutes(5));
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a spectrum");

            var redmine = new RedmineApi("http://redmine.test/" + Guid.NewGuid().ToString("N"), "key");
            string ss = Path.Combine(dir, "substances.xml");
            Structure.Write(StructureTests.SubstanceStructure(redmine), ss);
            // The reader gets the structure through its constructor, and the structure is also
            // registered globally before Run.
            var reader = new ExtendedSpectrumReader(Structure.Read(ss));
            UseSubstanceStructure(dir);
            reader.Config.SearchDirectory = dir;
            reader.Config.Threads = 2;
            // The blacklist holds sample IDs; the eliminated entry's message shows the ID in
            // brackets.
            reader.Config.BlackList = new Blacklist(new[] { "0815" });
            reader.Config.FileContentFilters = new()
            {
                (text, file, state) =>
                {
                    if (text.Contains("Rejected Ltd"))
                    {
                        state.State = SpectrumReaderExceptionType.ExcludeListFiltered;
                        state.Message = file.Name;
                    }
                },
            };
            reader.Run();

            var collected = reader.CollectedSpectra.AllSelectedItems.Cast<ExtendedCalibrationSpectrumFileInfo>().ToList();
            Assert.Equal(3, collected.Count);
            // Which of the two files with the same device and time survives is not asserted, so
            // both names are removed before the comparison.
            Assert.Equal(new[] { "4711_1_2", "4711_3_1" }, collected.Select(s => s.SpectrumName).Where(n => n != "4711_1_1" && n != "4711_1_3").OrderBy(n => n));
            Assert.All(collected, s => Assert.Equal("S1", s.SubstanceId));
            Assert.All(collected, s => Assert.Equal("B-1", s.BatchNumber));   // from the substance structure

            // The text file is skipped by the file finder itself, before any content filter.
            Assert.Contains(reader.SpectrumFileFinder.AllEliminatedItems, e => e.State == SpectrumReaderExceptionType.FileSkipped && e.Message.Contains("notes.txt"));
            Assert.Contains(reader.FileContentFilter.AllEliminatedItems, e => e.Message == "4711_2_1.csv");
            Assert.Contains(reader.AllActiveFilters["SpectumInitializer"].AllEliminatedItems, e => e.State == SpectrumReaderExceptionType.UndocumentedFiltered);
            Assert.Equal("[0815]", Assert.Single(reader.AllActiveFilters["Blacklist"].AllEliminatedItems).Message);
            Assert.Equal(SpectrumReaderExceptionType.Duplicated, Assert.Single(reader.AllActiveFilters["Duplicated"].AllEliminatedItems).State);

            // the directory finder lists matching subdirectories; a collector hands out what it was given
            Directory.CreateDirectory(Path.Combine(dir, "sub", "Referencing"));
            // Subdirectories are searched below sub as well: "Referencing" matches ^Ref and is
            // selected, while "sub" is the single eliminated entry.
            var directories = new DirectoryFinder(dir, new() { new System.Text.RegularExpressions.Regex("^Ref") });
            directories.DoReadSpectra();
            Assert.Equal("Referencing", Assert.Single(directories.AllSelectedItems).Name);
            Assert.Single(directories.AllEliminatedItems);

            // A collector hands back its items in the order they were added and returns null once
            // none are left.
            var collector = new Collector<string>();
            collector.AddRange(new[] { "x", "y" });
            collector.DoReadSpectra();
            Assert.Equal("x", collector.RemoveFromSelected());
            Assert.Equal("y", collector.RemoveFromSelected());
            Assert.Null(collector.RemoveFromSelected());
            Assert.Empty(collector.AllEliminatedItems);
        }

        [Fact]
        public void Conditions_OperatorsAndValues()
        {
            // Dates are written dd.MM.yyyy, and "<" excludes strictly earlier days: 31.05 is
            // excluded, 01.06 is not.
            var before = new ExcludeDateTimeCondition("<01.06.2024");
            Assert.True(before.Exclude(new DateTime(2024, 5, 31)));
            Assert.False(before.Exclude(new DateTime(2024, 6, 1)));
            // Quotes around a range are accepted, and both end days are included.
            var range = new ExcludeDateTimeCondition("\"01.01.2024-31.01.2024\"");
            Assert.True(range.Exclude(new DateTime(2024, 1, 1)));
            Assert.True(range.Exclude(new DateTime(2024, 1, 31)));
            Assert.False(range.Exclude(new DateTime(2024, 2, 1)));
            // A range with three dates is rejected when the condition is built.
            Assert.Throws<Exception>(() => new ExcludeDateTimeCondition("01.01.2024-02.01.2024-03.01.2024"));

            // A bare version means equality, like "4.2" below.
            Assert.True(new ExcludeVersionCondition("<=4.2").Exclude(new Version(4, 2)));
            Assert.False(new ExcludeVersionCondition(">4.2").Exclude(new Version(4, 2)));
            Assert.True(new ExcludeVersionCondition("4.2").Exclude(new Version(4, 2)));

            // strings: only '=' and '@' (contains); case, umlauts and punctuation are normalised, '-' is no range
            Assert.True(new ExcludeStringCondition("Müller-Groß").Exclude("MUELLER GROSS"));
            Assert.True(new ExcludeStringCondition("@groß").Exclude("Müller-Groß KG"));
            // '=' compares the whole normalised string, so a part of the supplier name does not
            // match.
            Assert.False(new ExcludeStringCondition("=groß").Exclude("Müller-Groß KG"));
            // "=" with an empty value matches a null field.
            Assert.True(new ExcludeStringCondition("=").Exclude(null));

            // Boolean values are read regardless of case, with or without '='; "yes" is not a
            // boolean and throws FormatException.
            Assert.True(new ExcludeBoolCondition("True").Exclude(true));
            Assert.False(new ExcludeBoolCondition("=false").Exclude(true));
            Assert.Throws<FormatException>(() => new ExcludeBoolCondition("yes"));
        }
    }
}
