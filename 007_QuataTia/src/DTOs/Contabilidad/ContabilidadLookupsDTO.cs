namespace QuataTia.DTOs.Contabilidad;

public class ContabilidadLookupsDTO
{
    public decimal CentrosCosto { get; set; }
    public string Sucursales { get; set; } = string.Empty;
    public string TiposAsiento { get; set; } = string.Empty;
    public string UnidadesNegocio { get; set; } = string.Empty;
}
