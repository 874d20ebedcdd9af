/*
 * Describes one column. Name, type, domain, default, computed source and description are strings
 * that start empty. Nullable and PrimaryKey are flags. ForeignTable and ForeignColumn start null.
 */
namespace QuataTia.DTOs.Consola;

public class SqlColumnDTO
{
    public string ComputedSource { get; set; } = string.Empty;
    public string DefaultValue { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Nullable { get; set; }
    public string Type { get; set; } = string.Empty;
    public bool PrimaryKey { get; set; }
    public string? ForeignTable { get; set; }
    public string? ForeignColumn { get; set; }
}
