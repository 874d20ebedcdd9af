/*
 * Outcome of a table mutation: RowsAffected, Success and an Error that starts null.
 */
namespace QuataTia.DTOs.Consola;

public class SqlTableMutationResultDTO
{
    public int RowsAffected { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
}
