/*
 * Detail of one cash turn, extending ResponseModelDTO with the turn row, its movement rows,
 * initial balances, totals and both currency names.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasDetalleConsultaDTO : ResponseModelDTO
{
    public string Detalle { get; set; } = string.Empty;
    public List<CajasDetalleFilaDTO> Filas { get; set; } = new();
    public string NombreMoneda1 { get; set; } = string.Empty;
    public string NombreMoneda2 { get; set; } = string.Empty;
    public string Pagos { get; set; } = string.Empty;
    public string Resumen { get; set; } = string.Empty;
    /// <summary>
    /// SaldosIniciales, Totales and Turno have no initializer, so each is null until assigned,
    /// unlike the lists and strings here.
    /// </summary>
    public CajasTurnoTotalesDTO SaldosIniciales { get; set; }
    public CajasTurnoTotalesDTO Totales { get; set; }
    public CajasTurnoFilaDTO Turno { get; set; }
}
