/*
 * Holds the IVA book filters: nullable date bounds, Unineg, PtoVta, a Cuenta, a TipMov with its
 * ExcluirTipMov switch, the TipoLibro, HojaInicial and Totalizado.
 */
namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaFiltrosDTO
{
    public int Cuenta { get; set; }
    public bool ExcluirTipMov { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public int HojaInicial { get; set; }
    public string PtoVta { get; set; } = string.Empty;
    public short TipMov { get; set; }
    public int TipoLibro { get; set; }
    public bool Totalizado { get; set; }
    public short Unineg { get; set; }
}
