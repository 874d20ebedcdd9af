/*
 * One row of the Sufridas listing: Agente and Cuit, Impuesto, Constancia, Compro, Fecha, Importe,
 * and the Asiento and Numint numbers.
 */
namespace QuataTia.DTOs.Impuestos;

public class ImpuestosSufridaFilaDTO
{
    public string Agente { get; set; } = string.Empty;
    public int Asiento { get; set; }
    public string Compro { get; set; } = string.Empty;
    public string Constancia { get; set; } = string.Empty;
    public string Cuit { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public decimal Importe { get; set; }
    public string Impuesto { get; set; } = string.Empty;
    /// <summary>
    /// Nrocom is the only nullable field here; the other strings default to empty.
    /// </summary>
    public string? Nrocom { get; set; }
    public int Numint { get; set; }
}
