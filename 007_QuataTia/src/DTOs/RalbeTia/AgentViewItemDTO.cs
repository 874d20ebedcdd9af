/*
 * One value item with the Label, Format, Tone and Meta strings, a decimal Number or a text Value
 * that may be null, and an int Delta with its DeltaLabel and GoodWhen.
 */
namespace QuataTia.DTOs.RalbeTia;

public class AgentViewItemDTO
{
    public int? Delta { get; set; }
    public string? DeltaLabel { get; set; }
    public string Format { get; set; } = string.Empty;
    public string? GoodWhen { get; set; }
    public string Label { get; set; } = string.Empty;
    public string Meta { get; set; } = string.Empty;
    public decimal? Number { get; set; }
    public string Tone { get; set; } = string.Empty;
    public string? Value { get; set; }
}
