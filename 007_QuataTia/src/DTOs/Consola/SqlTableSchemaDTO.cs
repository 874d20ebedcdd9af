/*
 * Column list for one table or view, with IsView telling the two apart.
 */
namespace QuataTia.DTOs.Consola;

public class SqlTableSchemaDTO
{
    public List<SqlColumnDTO> Columns { get; set; } = new();
    public bool IsView { get; set; }
    public string TableName { get; set; } = string.Empty;
}
