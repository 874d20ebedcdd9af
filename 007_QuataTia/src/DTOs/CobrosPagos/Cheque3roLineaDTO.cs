/*
 * Cheque line with Banco, Numero, NumInt, Monto and FechaVencimiento, plus an optional Titular
 * that stays null when omitted.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class Cheque3roLineaDTO
{
    public int Banco { get; set; }
    public decimal Monto { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public int NumInt { get; set; }
    public int Numero { get; set; }
    public string? Titular { get; set; }
}
