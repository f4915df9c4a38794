/*
 * Exercises the ID lists of the model structure by writing small text files into a per-instance
 * temporary directory, reading them with each list's static Read, then probing Contains, Add and
 * Merge. The blacklist and the expression list match a spectrum file name through its sample,
 * sequence or spectrum part. The whitelist, identity list and no-ID list take IDs directly.
 * Conflicting or malformed entries throw on construction. When forced, the errors are collected in
 * Errors instead.
 */
using System;
using System.IO;
using System.Linq;
using Obrinex.Chemometrics.IO.ModelStructure;
using Xunit;

namespace Obrinex.Tests.Chemometrics
{
    /// <summary>
    /// The ID lists of a model structure: one ID (or expression) per line, '#' starts a comment, ".csv" is dropped.
    /// </summary>
    public class IdListTests : IDisposable
    {
        /// <summary>
        /// Unique per instance, and xUnit creates one instance per test, so tests running in
        /// parallel never share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "chemo_ids_" + Guid.NewGuid().ToString("N"));

        public IdListTests() { Directory.CreateDirectory(dir); }

        /// <summary>
        /// Recursive delete runs after each test, passed or failed, and removes everything the test
        /// wrote.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Writes text to name inside the temporary directory and returns the full path; an
        /// existing file is overwritten.
        /// </summary>
        string File_(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }


        [Fact]
        public void Blacklist_ReadFileAndExcludeSpectra()
        {
            // One file covers LF and CRLF endings, leading blanks, a tab before a comment, an
            // empty line, an expression and a '.csv' suffix; the comment-only first line yields no
            // entry.
            string path = File_("blacklist.txt",
                "# excluded for calibration\n" +
                "4711 # wrong substance\r\n" +
                "0815_2\n" +
                "  1234_1_3.csv\t# spike\n" +
                "\n" +
                "^99[0-9]+$ # test samples\n" +
                "shop__SGS42__a # customer spectrum\n");

            Blacklist blacklist = Blacklist.Read(path);

            // Five entries: 4711, 0815_2, 1234_1_3, the expression and the shop ID.
            Assert.Equal(5, blacklist.BlackListEntries.Count);
            Assert.Equal("wrong substance", blacklist.BlackListEntries["4711"]);
            Assert.True(blacklist.BlackListEntries.ContainsKey("1234_1_3"));

            // The directory is ignored and 4711_1_1 is masked by its sample 4711; the message is
            // the key in brackets followed by its comment.
            Assert.True(blacklist.Contains("/data/4711_1_1.csv", out string message));
            Assert.Equal("[4711] wrong substance", message);
            // 0815_2 masks sequence 2 of sample 0815 only, so spectrum 7 of sequence 1 passes.
            Assert.True(blacklist.Contains("0815_2_7.csv"));
            Assert.False(blacklist.Contains("0815_1_7.csv"));
            Assert.True(blacklist.Contains("1234_1_3.csv"));
            Assert.False(blacklist.Contains("1234_1_4.csv"));
            // For an expression entry the message uses the expression text as its key.
            Assert.True(blacklist.Contains("9912_1_1.csv", out message));
            Assert.Equal("[^99[0-9]+$] test samples", message);
            Assert.True(blacklist.Contains("shop__SGS42__a.csv", out message));
            Assert.Equal("[shop__SGS42__a] customer spectrum", message);
            Assert.False(blacklist.Contains("shop__SGS42__b.csv"));
            // A name that is no spectrum ID throws instead of returning false.
            Assert.Throws<Exception>(() => blacklist.Contains("not a spectrum.csv"));

            string copy = Path.Combine(dir, "copy.txt");
            Blacklist.Write(blacklist, copy);
            // Keys are sorted on both sides so the comparison does not depend on enumeration
            // order.
            Assert.Equal(blacklist.BlackListEntries.Keys.OrderBy(k => k), Blacklist.Read(copy).BlackListEntries.Keys.OrderBy(k => k));
        }

        [Fact]
        public void Blacklist_MaskingDuplicatesAndFormat()
        {
            // a sample ID masks its sequences and spectra, an expression masks matching IDs
            Assert.Throws<Exception>(() => new Blacklist(new[] { "4711", "4711_2" }));
            // The masking check fails in either order of the entries.
            Assert.Throws<Exception>(() => new Blacklist(new[] { "4711_2", "4711" }));
            Assert.Throws<Exception>(() => new Blacklist(new[] { "4711_2", "4711_2_1" }));
            Assert.Throws<Exception>(() => new Blacklist(new[] { "4711", "^47.*$" }));
            Assert.Throws<Exception>(() => new Blacklist(new[] { "^47.*$", "4711_1_1" }));
            // '.csv' is dropped before comparing, so 4711.csv duplicates 4711.
            Assert.Throws<Exception>(() => new Blacklist(new[] { "4711", "4711.csv" }));
            // Malformed entries throw FormatException rather than the general Exception of a
            // conflict: '47.*' lacks ^ and $, '^47[$' has an unclosed bracket.
            Assert.Throws<FormatException>(() => new Blacklist(new[] { "47.*" }));
            Assert.Throws<FormatException>(() => new Blacklist(new[] { "^47[$" }));

            // forced: the errors are collected; masked sequence/spectrum IDs are kept, duplicates are not
            var forced = new Blacklist(new[] { "4711", "4711_2", "4711_2_1", "4711" }, true);
            Assert.Equal(3, forced.Errors.Count);
            Assert.Equal(3, forced.BlackListEntries.Count);

            // Nothing masks anything here: the two IDs lie in different sequences and the
            // expression covers samples starting with 5.
            var distinct = new Blacklist(new[] { "4711_1", "4711_2_1", "^5[0-9]+$" });
            Assert.Empty(distinct.Errors);
        }

        [Fact]
        public void Whitelist_ReadMergeAndKind()
        {
            string path = File_("whitelist.txt", "4711\n0815_1 # only one sequence\n1234_1_2.csv\n");
            Whitelist whitelist = Whitelist.Read(path);

            Assert.True(whitelist.Contains("4711"));
            Assert.True(whitelist.Contains("1234_1_2"));
            // Listing spectrum 1234_1_2 does not admit its sample 1234.
            Assert.False(whitelist.Contains("1234"));
            Assert.False(whitelist.IsTypeC);

            var identities = new IdentityList();
            identities.Add("AB12", "4711", null);
            // Merging an identity list adds its left-hand side, AB12; the no-ID list adds its
            // sample 9999.
            whitelist.Merge(identities);
            whitelist.Merge(new NoIdList(new[] { "9999" }));
            Assert.True(whitelist.Contains("AB12"));
            Assert.True(whitelist.Contains("9999"));
            // A whitelist repeating 4711 cannot be merged.
            Assert.Throws<Exception>(() => whitelist.Merge(new Whitelist(new[] { "4711" })));

            Assert.Throws<FormatException>(() => new Whitelist(new[] { "no spaces" }));
        }

        [Fact]
        public void IdentityList_AssignmentSyntax()
        {
            // Several left sides may share one right side: 4711 and 0815 both map to AB12.
            string path = File_("identities.txt", "# lhs := rhs\n4711:=AB12 # same material\n0815:=AB12\n");
            IdentityList list = IdentityList.Read(path);

            Assert.Equal("AB12", list.Identities["4711"]);
            Assert.Equal("AB12", list.Identities["0815"]);

            // The three-argument Add takes lhs, rhs and comment. The two-argument form parses a
            // whole line and refuses a bare '=' and blanks around ':='.
            Assert.Throws<FormatException>(() => list.Add("4711", "XY99", null));  // left hand side not unique
            Assert.Throws<FormatException>(() => list.Add("XY99", "XY99", null));  // both sides the same
            Assert.Throws<FormatException>(() => list.Add("4711=XY99", null));      // only ':=' assigns
            Assert.Throws<FormatException>(() => list.Add("4711 := XY99", null));

            string copy = Path.Combine(dir, "copy.txt");
            IdentityList.Write(list, copy);
            // Only entries are written, each with its comment after ' # '; the file's header
            // comment is not.
            Assert.Equal(new[] { "0815:=AB12", "4711:=AB12 # same material" }, File.ReadAllLines(copy).OrderBy(l => l));
        }

        [Fact]
        public void NoIdList_SampleIdsOnly()
        {
            // '.csv' is dropped from 4711.csv and the comment after 0815 is stripped.
            NoIdList list = NoIdList.Read(File_("noid.txt", "4711.csv\n0815 # unknown\n"));

            Assert.True(list.Contains("0815"));
            Assert.True(list.Contains("4711"));
            // Only sample IDs are accepted, so a sequence ID is neither contained nor addable.
            Assert.False(list.Contains("0815_1"));
            Assert.Throws<FormatException>(() => list.Add("0815_1", null));
            // A duplicate throws unless forced; forced, Add returns false and records one error.
            Assert.Throws<Exception>(() => list.Add("4711", null));
            Assert.False(list.Add("4711", "again", true));
            Assert.Single(list.Errors);
        }

        [Fact]
        public void ValidationExpressionList_MatchesSampleSequenceSpectrumOrFileName()
        {
            // One expression tests the sample, one tests sample_sequence, and one tests the whole
            // file name including '.csv'.
            ValidationExpressionList list = ValidationExpressionList.Read(File_("expressions.txt",
                "^47[0-9]+$ # samples 47xx\n^0815_2$\n^.*__shop__.*\\.csv$\n"));

            // The message is the line's comment; a line without one reports its expression text.
            Assert.True(list.Contains("/x/4711_1_1.csv", out string message));
            Assert.Equal("samples 47xx", message);
            Assert.True(list.Contains("0815_2_9.csv", out message));
            Assert.Equal("^0815_2$", message);
            Assert.False(list.Contains("0815_1_9.csv"));
            Assert.True(list.Contains("a__shop__b.csv"));
            Assert.False(list.Contains("a__home__b.csv"));

            // An unanchored pattern is refused.
            Assert.Throws<FormatException>(() => list.Add("47[0-9]+", null));
        }
    }
}
