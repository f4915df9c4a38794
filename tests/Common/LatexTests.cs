/*
 * Checks text escaping, shortening, Textile-to-LaTeX translation and PDF building. The last test
 * writes a document with a bibliography and an index into a temporary folder. The build must then
 * leave the PDF, the index and the bibliography files there, which means the external engine and
 * its helper tools run. A document with an undefined command must make the build throw.
 */
using System.IO;
using Obrinex.Common.Latex;
using Xunit;

namespace Obrinex.Tests.Common
{
    public class LatexTests
    {
        [Fact]
        public void EscapesTextForLatex()
        {
            // With false, only special characters are handled: %, &, # and _ get a backslash, and
            // µ and ° become math-mode symbols.
            Assert.Equal(@"D-Glucose 5\% \& 10 $\mu$g \#2 \_a 20$^{\circ}$C", Latex.CleanString("D-Glucose 5% & 10 µg #2 _a 20°C", false));
            Assert.Equal(@"\textsc{d}-Glucose", Latex.CleanString("D-Glucose"));                  // hand descriptors in small caps
            Assert.Equal("Tabletten 500 mg", Latex.CleanString("Tabletten 500 mg", true, new[] { "tablet" }, null));
            // Cut down to fit 16 characters and ending in a small ellipsis.
            Assert.Equal(@"Pfefferminz{\footnotesize\dots}", Latex.LimitString("Pfefferminzblätter", 16));
        }

        [Fact]
        public void TranslatesRedmineTextile()
        {
            // One of each construct: a level-2 heading, bullet and numbered items, bold, emphasis
            // and preformatted text.
            var latex = Latex.TranslateFromRedmineText("h2. Storage\n* dry\n* dark\n## cool\n\nKeep *closed* and _cold_.\n<pre>15-25 C</pre>");

            Assert.Contains(@"\Large{Storage}", latex);
            Assert.Contains(@"\begin{itemize}", latex);
            Assert.Contains(@"\item dry", latex);
            Assert.Contains(@"\begin{enumerate}", latex);
            Assert.Contains(@"\textbf{closed}", latex);
            Assert.Contains(@"\emph{cold}", latex);
            Assert.Contains(@"\fbox{15-25 C}", latex);
        }

        [Fact]
        public void BuildsAPdfWithBibliographyAndIndex()
        {
            var dir = Directory.CreateTempSubdirectory("latex").FullName;
            File.WriteAllText(Path.Combine(dir, "report.tex"),
                "\\documentclass{article}\n\\usepackage[backend=biber]{biblatex}\n\\addbibresource{refs.bib}\n\\usepackage{makeidx}\n\\makeindex\n" +
                "\\begin{document}\nLactose\\index{Lactose} \\cite{nir}.\n\\printbibliography\n\\printindex\n\\end{document}\n");
            File.WriteAllText(Path.Combine(dir, "refs.bib"), "@book{nir, author = {Anna Author}, title = {Near infrared spectroscopy}, year = {2020}}\n");

            Latex.CreatePdf("report", dir, false, 1);

            Assert.True(new FileInfo(Path.Combine(dir, "report.pdf")).Length > 0);
            // The .ind file holds the built index and the .bbl file the bibliography, so both
            // extra passes ran.
            Assert.Contains("Lactose", File.ReadAllText(Path.Combine(dir, "report.ind")));
            Assert.Contains("Near infrared spectroscopy", File.ReadAllText(Path.Combine(dir, "report.bbl")));

            // a broken document fails with the engine's exit code
            File.WriteAllText(Path.Combine(dir, "broken.tex"), "\\documentclass{article}\n\\begin{document}\n\\undefinedcommand\n\\end{document}\n");
            Assert.Throws<System.Exception>(() => Latex.CreatePdf("broken", dir));
        }
    }
}
