namespace QuataTia.DTOs.Consola;

public class SqlObjectDetailDTO
{
    public string Columns { get; set; } = string.Empty;
    public string Ddl { get; set; } = string.Empty;
    public string Dependencies { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ForeignKeys { get; set; } = string.Empty;
    public string GeneratorValue { get; set; } = string.Empty;
    public string Indexes { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Parameters { get; set; } = string.Empty;
    public string RelationName { get; set; } = string.Empty;
    public string Triggers { get; set; } = string.Empty;
}
