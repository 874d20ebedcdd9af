/*
 * One SQL statement, with the StartLine and StartColumn where it begins.
 */
namespace QuataTia.DTOs.Consola;

public class SqlStatementDTO
{
    public string Sql { get; set; } = string.Empty;
    public int StartColumn { get; set; }
    public int StartLine { get; set; }
}
