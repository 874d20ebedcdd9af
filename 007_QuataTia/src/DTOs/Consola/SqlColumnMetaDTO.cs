namespace QuataTia.DTOs.Consola;

public class SqlColumnMetaDTO
{
    public string ClrTypeName { get; set; } = string.Empty;
    public bool IsNullable { get; set; }
    public string Name { get; set; } = string.Empty;
}
