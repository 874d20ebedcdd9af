namespace QuataTia.DTOs.Faenas.Parametros;

public class CatalogosGuardarRequestDTO
{
    public List<BolsaDTO> Bolsas { get; set; } = new();
    public List<CajaDTO> Cajas { get; set; } = new();
    public string DiasEntrega { get; set; } = string.Empty;
    public string Frralsarendos { get; set; } = string.Empty;
    public string Sucursales { get; set; } = string.Empty;
}
