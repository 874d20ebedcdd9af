/*
 * One cheque item with bank code and name, Caja, dates, currency, amount, Tasa, Titular and flags
 * for ECheque and Terceros. Banco here is a short while Cheque3roLineaDTO uses an int, so copying
 * from this class to that one widens implicitly, but the reverse needs an explicit cast.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class ChequeCarteraItemDTO
{
    public short Banco { get; set; }
    public string Caja { get; set; } = string.Empty;
    public bool ECheque { get; set; }
    public DateTime Fecha { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public short Moneda { get; set; }
    public decimal Monto { get; set; }
    public string NombreBanco { get; set; } = string.Empty;
    public int NumInt { get; set; }
    public int Numero { get; set; }
    public decimal Tasa { get; set; }
    public bool Terceros { get; set; }
    public string Titular { get; set; } = string.Empty;
}
