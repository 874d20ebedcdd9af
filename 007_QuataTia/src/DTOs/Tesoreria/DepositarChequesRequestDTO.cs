/*
 * Deposit of several checks, chosen by internal number, into a bank account, with a date, an
 * optional credit date, the amount total and a note.
 */
namespace QuataTia.DTOs.Tesoreria;

public class DepositarChequesRequestDTO
{
    public string? Compro { get; set; }
    public short CueBan { get; set; }
    public bool? EsPresup { get; set; }
    public DateTime? FecAcreditacion { get; set; }
    public DateTime Fecha { get; set; }
    public decimal MontoTotal { get; set; }
    /// <summary>
    /// This is initialized with a collection expression, so it starts as an empty list.
    /// </summary>
    public List<int> Numints { get; set; } = [];
    public string Obsolmedornes { get; set; } = string.Empty;
}
