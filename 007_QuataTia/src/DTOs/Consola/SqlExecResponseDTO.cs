/*
 * Result of a SQL console execution, extending ResponseModelDTO. It nests through Results, so one
 * response can hold child responses, each with its own statement index, start position, kind,
 * columns and rows. Limits reached are reported through HitRowCap, HitByteCap, HitTimeout and
 * HasMore, and transaction state through TransactionOpen and TransactionPendingStatements.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Consola;

public class SqlExecResponseDTO : ResponseModelDTO
{
    public bool Cancelled { get; set; }
    public bool DryRun { get; set; }
    public long DurationMs { get; set; }
    public Guid ExecutionId { get; set; }
    public bool HasMore { get; set; }
    public bool HitTimeout { get; set; }
    /// <summary>
    /// Results holds SqlExecResponseDTO instances, so the type is recursive, and nothing here
    /// limits how deep the nesting goes.
    /// </summary>
    public List<SqlExecResponseDTO> Results { get; set; } = new();
    public int RowsAffected { get; set; }
    public string SqlPreview { get; set; } = string.Empty;
    public int StatementIndex { get; set; }
    public string StatementKind { get; set; } = string.Empty;
    public int StatementStartColumn { get; set; }
    public int StatementStartLine { get; set; }
    public bool TransactionOpen { get; set; }
    public int TransactionPendingStatements { get; set; }
    public List<SqlColumnMetaDTO> Columns { get; set; } = new();
    /// <summary>
    /// Rows is a list of untyped object arrays; Columns holds the matching SqlColumnMetaDTO
    /// metadata.
    /// </summary>
    public List<object[]> Rows { get; set; } = new();
    public bool HitRowCap { get; set; }
    public bool HitByteCap { get; set; }
    public string? Warning { get; set; }
    public string? Plan { get; set; }
    public List<string> PlanWarnings { get; set; } = new();
    public List<SqlBlobTokenDTO> BlobTokens { get; set; } = new();
}
