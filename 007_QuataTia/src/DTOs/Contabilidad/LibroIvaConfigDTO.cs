using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaConfigDTO : ResponseModelDTO
{
    public DateTime FechaCierreDesde { get; set; }
    public bool HayFecIva { get; set; }
    public int HojaInicial { get; set; }
    public bool PuedeVerDetalleComprobante { get; set; }
    public string TiposMovimiento { get; set; } = string.Empty;
    public string UnidadesNegocio { get; set; } = string.Empty;
    public string VCompro { get; set; } = string.Empty;
}
