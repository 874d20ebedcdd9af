/*
 * Provides setup for the IVA book: an optional FechaCierreDesde, a HayFecIva flag, the
 * HojaInicial, a detail permission, TiposMovimiento and UnidadesNegocio option lists, and a
 * VCompro string.
 */
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaConfigDTO : ResponseModelDTO
{
    public DateTime? FechaCierreDesde { get; set; }
    public bool HayFecIva { get; set; }
    public int HojaInicial { get; set; }
    public bool PuedeVerDetalleComprobante { get; set; }
    public List<FiltroOpcionDTO> TiposMovimiento { get; set; } = new();
    public List<FiltroOpcionDTO> UnidadesNegocio { get; set; } = new();
    public string VCompro { get; set; } = string.Empty;
}
