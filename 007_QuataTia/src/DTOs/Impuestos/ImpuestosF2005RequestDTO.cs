/*
 * Request data with two CUIT strings, CuitAgente and CuitRetenido, the amounts Base and Importe, a
 * Regimen and a Fecha. It also holds the Comprobante's own number, date, type and amount.
 */
namespace QuataTia.DTOs.Impuestos;

public class ImpuestosF2005RequestDTO
{
    public decimal Base { get; set; }
    public string Comprobante { get; set; } = string.Empty;
    /// <summary>
    /// Condicion is a nullable long and is the only optional field here.
    /// </summary>
    public long? Condicion { get; set; }
    public string CuitAgente { get; set; } = string.Empty;
    public string CuitRetenido { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public DateTime FechaComprobante { get; set; }
    public decimal Importe { get; set; }
    public decimal ImporteComprobante { get; set; }
    public int Regimen { get; set; }
    public long TipoComprobante { get; set; }
}
