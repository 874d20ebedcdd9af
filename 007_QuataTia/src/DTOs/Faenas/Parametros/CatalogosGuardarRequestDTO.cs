/*
 * Sends every catalog to save in one request: Bolsas, Cajas, DiasEntrega, Frralsarendos and
 * Sucursales, each starting as an empty list.
 */
using QuataTia.DTOs.Faenas.Comunes;

namespace QuataTia.DTOs.Faenas.Parametros;

public class CatalogosGuardarRequestDTO
{
    public List<BolsaDTO> Bolsas { get; set; } = new();
    public List<CajaDTO> Cajas { get; set; } = new();
    public List<FaenaDiaEntregaDTO> DiasEntrega { get; set; } = new();
    public List<FraccionadoDTO> Frralsarendos { get; set; } = new();
    public List<SucursalParametroDTO> Sucursales { get; set; } = new();
}
