/*
 * One comprobante node in a traceability graph, identified by Tabla and Asient, with state, date,
 * amount, saldo, Salto and an optional Contra. TrazaVinculoDTO links nodes through these same
 * Tabla and Asient pairs.
 */
namespace QuataTia.DTOs.Comprobantes.Trazabilidad;

public class TrazaNodoDTO
{
    public bool Anulado { get; set; }
    public int Asient { get; set; }
    public string Compro { get; set; } = string.Empty;
    public int? Contra { get; set; }
    public string Estado { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public decimal Monto { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public string Observ { get; set; } = string.Empty;
    public decimal Saldo { get; set; }
    public int Salto { get; set; }
    public string Tabla { get; set; } = string.Empty;
}
