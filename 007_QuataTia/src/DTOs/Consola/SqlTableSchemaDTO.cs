namespace QuataTia.DTOs.Consola;

public class SqlTableSchemaDTO
{
    public List<SqlColumnDTO> Columns { get; set; } = new();
    public string IsView { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
}
