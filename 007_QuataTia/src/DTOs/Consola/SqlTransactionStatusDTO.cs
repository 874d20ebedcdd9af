/*
 * Transaction state for an Alias: Open, PendingStatements, StartedUtc as a DateTimeOffset, a
 * Message and Success.
 */
namespace QuataTia.DTOs.Consola;

public class SqlTransactionStatusDTO
{
    public string Alias { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool Open { get; set; }
    public int PendingStatements { get; set; }
    public DateTimeOffset StartedUtc { get; set; }
    public bool Success { get; set; }
}
