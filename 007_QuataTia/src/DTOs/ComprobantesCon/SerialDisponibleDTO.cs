/*
 * One entry pairing Codart with a Serial or Lote, a decimal Cantidad and Numint. EsLote is a plain
 * flag, Fecven starts null and the strings start empty.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class SerialDisponibleDTO
{
    public decimal Cantidad { get; set; }
    public string Codart { get; set; } = string.Empty;
    public bool EsLote { get; set; }
    public DateTime? Fecven { get; set; }
    public string Lote { get; set; } = string.Empty;
    public int Numint { get; set; }
    public string Serial { get; set; } = string.Empty;
}
