/*
 * Holds one withholding row: amounts, rates and minimums as decimals, the entry and account
 * numbers as ints, and descriptive text such as CUIT, address, regime and certificate number as
 * nullable strings that may be absent.
 */
namespace QuataTia.DTOs.Contabilidad;

public class RetencionFilaDTO
{
    public decimal Alicuota { get; set; }
    public int Asiento { get; set; }
    public decimal Base { get; set; }
    public string? Compro { get; set; }
    public string? ComproRetencion { get; set; }
    public string? CondicionGanancias { get; set; }
    public string? Cuit { get; set; }
    public string? Domicilio { get; set; }
    /// <summary>
    /// Fecha is a non-nullable DateTime, so a row that never sets it carries DateTime.MinValue
    /// rather than null.
    /// </summary>
    public DateTime Fecha { get; set; }
    public decimal Fijo { get; set; }
    public string? IngresosBrutos { get; set; }
    public string? Localidad { get; set; }
    public decimal Minimo { get; set; }
    public decimal Monto { get; set; }
    public string? NombreRetencion { get; set; }
    public string? Nrocom { get; set; }
    public string? NumeroConstancia { get; set; }
    public int Numint { get; set; }
    public int Numtit { get; set; }
    public decimal PagadoActual { get; set; }
    public decimal PagadoMes { get; set; }
    public string? RegimenGanancias { get; set; }
    public string? Titular { get; set; }
    public decimal Total { get; set; }
    public decimal YaRetenido { get; set; }
}
