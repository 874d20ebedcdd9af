/*
 * Pending document row offered for application, holding its date, due date, numbers, codes,
 * currency, rate and several decimal amounts, including a Saldo and an Aplica. Saldo and Aplica
 * are separate fields, so the amount to apply is held next to the balance rather than derived from
 * it here. Several fields are nullable, such as FecVen, Moneda and Observ, and stay null when the
 * source has no value.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class ComprobantePendienteAplicacionDTO
{
    public decimal Alicu1 { get; set; }
    public decimal Aplica { get; set; }
    public int Asient { get; set; }
    public string Compro { get; set; } = string.Empty;
    public int? Contra { get; set; }
    public int DiaFac { get; set; }
    public DateTime? FecVen { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Iva { get; set; }
    public decimal MonOri { get; set; }
    public short? Moneda { get; set; }
    public decimal Monto { get; set; }
    public decimal Neto { get; set; }
    public int NoRete { get; set; }
    public decimal Nograb { get; set; }
    public string? NomMon { get; set; }
    public string NroCom { get; set; } = string.Empty;
    public string? NroDes { get; set; }
    public string? Observ { get; set; }
    public decimal RetIva { get; set; }
    public decimal Saldo { get; set; }
    public string Signo { get; set; } = string.Empty;
    public decimal Tasa { get; set; }
    public short? TipCom { get; set; }
    public decimal? Tracbu { get; set; }
}
