/*
 * Describes one printable item placed by row and column, with an optional id and label, an output
 * value, a flag for separating label and output, and a Font. DefaultIds offers fixed id strings,
 * and Clone produces copies.
 */
using System.Runtime.Serialization;

namespace Obrinex.GuiExtensions.GuiDescrptions;

[DataContract]
public class PrintField
{
    public static class DefaultIds
    {
        public const string NO_ID = "no_id";
        public const string TEST_ID = "test_id";
        public const string COMMENT = "comment";
        public const string ADDRESS = "address";
        public const string SELECTED_SUBSTANCE = "selected_substance";
    }

    [DataMember(Order = 1)]
    public string? Id { get; set; }

    [DataMember(Order = 2)]
    public string? Label { get; set; }

    [DataMember(Order = 3)]
    public bool SeparateLableAndOutput { get; set; } = false;

    [DataMember(Order = 4)]
    public int Row { get; set; }

    [DataMember(Order = 5)]
    public int Column { get; set; }

    [DataMember(Order = 6)]
    public string? OutputValue { get; set; }

    [DataMember(Order = 7)]
    public Font Font { get; set; } = new();

    /// <summary>
    /// Copies every value and clones Font, so the copy's font can change without touching the
    /// original. The strings need no copy because they are immutable.
    /// </summary>
    public PrintField Clone()
    {
        return new PrintField()
        {
            Id = this.Id,
            Column = this.Column,
            Row = this.Row,
            Font = this.Font.Clone(),
            SeparateLableAndOutput = this.SeparateLableAndOutput,
            Label = this.Label,
            OutputValue = this.OutputValue,
        };
    }
}
