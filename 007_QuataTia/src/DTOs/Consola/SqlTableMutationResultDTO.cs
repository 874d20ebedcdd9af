namespace QuataTia.DTOs.Consola;

public class SqlTableMutationResultDTO
{
    public string RowsAffected { get; set; } = string.Empty;
    public bool Success { get; set; }
}
