/*
 * Data for adding a cash movement to a turn: date, amount, income flag, cash and posting accounts,
 * reference code, operation, filters and load id.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasAgregarMovimientoRequestDTO
{
    public string CodReferencia { get; set; } = string.Empty;
    /// <summary>
    /// Concepto is the only nullable string here; every other string defaults to empty.
    /// </summary>
    public string? Concepto { get; set; }
    public string CuentaCaja { get; set; } = string.Empty;
    public string CuentaImputa { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Filtros { get; set; } = string.Empty;
    public bool Ingreso { get; set; }
    public string LoadID { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public int NroTurno { get; set; }
    public string Operacion { get; set; } = string.Empty;
}
