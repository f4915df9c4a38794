/*
 * Round-trips a PLSN application description through its XML file. The description holds a sample
 * form with one section and one decimal field with unit choices, plus a label print form with a
 * title and one section. The test reads the raw file to check how the enums are spelled, then
 * checks the values read back. Finally it confirms that cloning a print field copies its font
 * instead of sharing it.
 */
using System.IO;
using Obrinex.AnalysisModule.PlsStructure;
using Obrinex.GuiExtensions.GuiDescrptions;
using Xunit;

namespace Obrinex.Tests.Common
{
    public class GuiDescriptionTests
    {
        [Fact]
        public void PlsnApplicationKeepsItsFormsInItsFile()
        {
            var application = new PlsnApplication
            {
                ApplicationId = "PLSA_001",
                SampleForm    = new Form
                {
                    Title    = "Sample",
                    Sections = { new Section
                    {
                        // Left label placement, which must survive the round trip and appears in
                        // the file as lower-case text.
                        Id = "batch", LabelLocation = LabelLocation.Left,
                        Fields = { new Field
                        {
                            Id = "amount", Editor = FieldEditor.Decimal, Required = true, Min = 0, Max = 1000,
                            Unit = new Unit { Id = "unit", DefaultValue = "g", Choices = { new Choice { Value = "g", Label = "Gramm" }, new Choice { Value = "kg", Label = "Kilogramm" } } },
                        } },
                    } },
                },
                LabelPrintForm = new PrintForm
                {
                    Title    = new PrintField { Id = PrintField.DefaultIds.SELECTED_SUBSTANCE, Font = new Font { Style = FontStyle.Bold } },
                    Sections = { new PrintSection { Fields = { new PrintField { Id = "amount", Label = "Menge", Row = 2, Column = 1 } } } },
                },
            };
            var file = Path.Combine(Directory.CreateTempSubdirectory("plsn").FullName, "application.xml");

            PlsnApplication.Write(application, file);
            Assert.Contains(">decimal<", File.ReadAllText(file));   // the editors' names in the file
            // Label locations are also written by their lower-case name.
            Assert.Contains(">left<", File.ReadAllText(file));
            var read = PlsnApplication.Read(file);

            var field = read.SampleForm.Sections[0].Fields[0];
            Assert.Equal(FieldEditor.Decimal, field.Editor);
            Assert.Equal(1000, field.Max);
            // Both unit choices come back in their original order.
            Assert.Equal(new[] { "g", "kg" }, field.Unit.Choices.ConvertAll(c => c.Value));
            Assert.Equal(LabelLocation.Left, read.SampleForm.Sections[0].LabelLocation);
            // HasTitle tells whether a title is set; the section checked below has none.
            Assert.True(read.LabelPrintForm.HasTitle);
            Assert.Equal(FontStyle.Bold, read.LabelPrintForm.Title.Font.Style);
            Assert.Equal("Menge", read.LabelPrintForm.Sections[0].Fields[0].Label);
            Assert.False(read.LabelPrintForm.Sections[0].HasTitle);

            // Changing the clone's font style leaves the original bold, so Clone copies the font
            // as well.
            var copy = read.LabelPrintForm.Title.Clone();
            copy.Font.Style = FontStyle.Normal;
            Assert.Equal(FontStyle.Bold, read.LabelPrintForm.Title.Font.Style);
        }
    }
}
