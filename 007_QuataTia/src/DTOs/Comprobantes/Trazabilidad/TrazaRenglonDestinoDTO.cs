/*
 * A destination reached by a traced line: the target comprobante's Tabla, Asient, Compro, Nrocom
 * and date, the link Tipo, and an optional quantity.
 */
namespace QuataTia.DTOs.Comprobantes.Trazabilidad;

public class TrazaRenglonDestinoDTO
{
    public int Asient { get; set; }
    public decimal? Cantidad { get; set; }
    public string Compro { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Nrocom { get; set; } = string.Empty;
    public string Tabla { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
}
