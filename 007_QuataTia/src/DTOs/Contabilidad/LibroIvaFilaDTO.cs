/*
 * Describes one IVA book row for a comprobante: Fecha, Nrocom, Titular, Cuit, Condicion, and the
 * entry numbers. Amounts are split into three fixed Neto and Iva column pairs, with any further
 * rates in OtrasAlicuotas, plus Neto, Iva, NoGravado, RetPer, OtrasRet and Total.
 */
namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaFilaDTO
{
    public decimal Alicuota { get; set; }
    /// <summary>
    /// Defaults to a single space rather than an empty string, so a blank check must accept " " as
    /// well as empty.
    /// </summary>
    public string Anulado { get; set; } = " ";
    public int Asiento { get; set; }
    public int AsientoContable { get; set; }
    public string CodCom { get; set; } = string.Empty;
    public string Comprobante { get; set; } = string.Empty;
    public string Condicion { get; set; } = string.Empty;
    public string Cuit { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public decimal Iva { get; set; }
    public decimal Iva1050 { get; set; }
    public decimal Iva2100 { get; set; }
    public decimal Iva2700 { get; set; }
    public decimal Neto { get; set; }
    public decimal Neto1050 { get; set; }
    public decimal Neto2100 { get; set; }
    public decimal Neto2700 { get; set; }
    public decimal NoGravado { get; set; }
    public string Nrocom { get; set; } = string.Empty;
    public short NumIva { get; set; }
    /// <summary>
    /// The list starts empty, but its items are typed nullable, so readers must skip null entries
    /// before reading Alicuota, Neto or Iva.
    /// </summary>
    public List<LibroIvaAlicuotaDTO?> OtrasAlicuotas { get; set; } = new();
    public decimal OtrasRet { get; set; }
    public decimal RetPer { get; set; }
    public string Tabla { get; set; } = string.Empty;
    public short TipoComprobante { get; set; }
    public string Titular { get; set; } = string.Empty;
    public decimal Total { get; set; }
}
