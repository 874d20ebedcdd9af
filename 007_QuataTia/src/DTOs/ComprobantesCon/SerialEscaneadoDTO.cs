/*
 * Carries the outcome for one scanned value: Encontrado, Stock, serial and lot data, and separate
 * Aviso and Error strings. Both messages start empty, so an empty string, not null, means there is
 * no message. SePuedeDarDeAlta is an independent flag.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class SerialEscaneadoDTO
{
    public string Aviso { get; set; } = string.Empty;
    public string Codart { get; set; } = string.Empty;
    public bool Encontrado { get; set; }
    public string Error { get; set; } = string.Empty;
    public bool EsLote { get; set; }
    public DateTime? Fecven { get; set; }
    public string Lote { get; set; } = string.Empty;
    public int Numint { get; set; }
    public bool SePuedeDarDeAlta { get; set; }
    public string Serial { get; set; } = string.Empty;
    public decimal Stock { get; set; }
}
