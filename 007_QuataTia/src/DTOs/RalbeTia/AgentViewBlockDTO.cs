/*
 * One view block. Its Kind, Type and Format strings sit beside Title, Label and an optional Note,
 * along with lists of Columns, Rows, Items, Series and Categories, all empty by default.
 */
using System.Text.Json;

namespace QuataTia.DTOs.RalbeTia;

public class AgentViewBlockDTO
{
    public List<string> Categories { get; set; } = new();
    public List<AgentViewColumnDTO> Columns { get; set; } = new();
    public string Format { get; set; } = string.Empty;
    public List<AgentViewItemDTO> Items { get; set; } = new();
    public string Kind { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Note { get; set; }
    /// <summary>
    /// Rows and Totals keep the raw System.Text.Json JsonElement for each key, so the reader must
    /// inspect each cell's JSON kind before use. Totals itself may also be null.
    /// </summary>
    public List<Dictionary<string, JsonElement>> Rows { get; set; } = new();
    public List<AgentViewSeriesDTO> Series { get; set; } = new();
    public string Title { get; set; } = string.Empty;
    public Dictionary<string, JsonElement>? Totals { get; set; }
    public string Type { get; set; } = string.Empty;
}
