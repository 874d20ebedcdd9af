/*
 * Request to run SQL against an Alias, given either as one Sql string or as a list of
 * SqlStatementDTO entries. Options include DryRun, ExplainOnly, StopOnError, IsolatedConnection,
 * row and timeout limits and an optional transaction session. Parameters and Statements are
 * declared nullable yet start non-null, while the nullable limits and ids stay null unless set.
 */
namespace QuataTia.DTOs.Consola;

public class SqlExecRequestDTO
{
    public string Alias { get; set; } = string.Empty;
    public int? CommandTimeoutSec { get; set; }
    public bool DryRun { get; set; }
    public SqlConsoleEngine Engine { get; set; }
    public Guid? ExecutionId { get; set; }
    public bool ExplainOnly { get; set; }
    public bool IsolatedConnection { get; set; }
    public int? MaxRows { get; set; }
    public Dictionary<string, string>? Parameters { get; set; } = new();
    public string? Sql { get; set; }
    public List<SqlStatementDTO>? Statements { get; set; } = new();
    public bool StopOnError { get; set; }
    public Guid? TransactionSessionId { get; set; }
}
