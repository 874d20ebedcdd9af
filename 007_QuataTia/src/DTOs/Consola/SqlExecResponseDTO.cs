using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Consola;

public class SqlExecResponseDTO : ResponseModelDTO
{
    public bool Cancelled { get; set; }
    public bool DryRun { get; set; }
    public string DurationMs { get; set; } = string.Empty;
    public string ExecutionId { get; set; } = string.Empty;
    public bool HasMore { get; set; }
    public bool HitTimeout { get; set; }
    public List<SqlExecResponseDTO> Results { get; set; } = new();
    public int RowsAffected { get; set; }
    public string SqlPreview { get; set; } = string.Empty;
    public int StatementIndex { get; set; }
    public string StatementKind { get; set; } = string.Empty;
    public string StatementStartColumn { get; set; } = string.Empty;
    public string StatementStartLine { get; set; } = string.Empty;
    public bool TransactionOpen { get; set; }
    public string TransactionPendingStatements { get; set; } = string.Empty;
}
