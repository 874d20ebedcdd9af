namespace QuataTia.DTOs.Consola;

public class SqlStatementDTO
{
    public string Sql { get; set; } = string.Empty;
    public byte StartColumn { get; set; }
    public byte StartLine { get; set; }
}
