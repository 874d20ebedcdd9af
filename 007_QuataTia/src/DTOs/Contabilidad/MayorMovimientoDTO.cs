/*
 * Describes one ledger movement. It carries the Asiento number, Fecha, Compro, Nrocom, Concepto
 * and Detalle, the Debe and Haber with the Saldo and Acumulado, and the group, origin, leyenda and
 * prior-period texts. Compro, Nrocom, Concepto and Detalle may be null, while the other strings
 * start empty.
 */
namespace QuataTia.DTOs.Contabilidad;

public class MayorMovimientoDTO
{
    public decimal Acumulado { get; set; }
    public int Asiento { get; set; }
    public string? Compro { get; set; }
    public string? Concepto { get; set; }
    public decimal Debe { get; set; }
    public string? Detalle { get; set; }
    public DateTime Fecha { get; set; }
    public string GrupoId { get; set; } = string.Empty;
    public string GrupoNombre { get; set; } = string.Empty;
    public decimal Haber { get; set; }
    public string IvaBonificado { get; set; } = string.Empty;
    public string Leyenda { get; set; } = string.Empty;
    public string Movimientoid { get; set; } = string.Empty;
    public string? Nrocom { get; set; }
    public string Numori { get; set; } = string.Empty;
    public string Origen { get; set; } = string.Empty;
    public string PeriodoAnterior { get; set; } = string.Empty;
    public decimal Saldo { get; set; }
    public short TipoComprobante { get; set; }
}
