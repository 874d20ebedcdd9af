using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos.ActualizarArticulos;

public class ActualizarArticulosLookupsDTO : ResponseModelDTO
{
    public decimal Alicuotas { get; set; }
    public bool BloqueoActivo { get; set; }
    public long BloqueoDesde { get; set; }
    public long BloqueoHasta { get; set; }
    public bool BloqueoPideClave { get; set; }
    public string Filtros { get; set; } = string.Empty;
    public decimal IvaPorDefecto { get; set; }
    public string Listas { get; set; } = string.Empty;
    public string Monedas { get; set; } = string.Empty;
    public string Perfiles { get; set; } = string.Empty;
    public string Presentaciones { get; set; } = string.Empty;
    public string Proveedores { get; set; } = string.Empty;
    public string TiposMovimiento { get; set; } = string.Empty;
    public string Ubicaciones { get; set; } = string.Empty;
    public string Unidades { get; set; } = string.Empty;
}
