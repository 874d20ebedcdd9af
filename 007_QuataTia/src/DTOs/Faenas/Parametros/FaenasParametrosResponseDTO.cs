/*
 * Extends ResponseModelDTO with parameter data: an Actual FaenaParametrosCosteoDTO, the five lists
 * also found by name and type in CatalogosGuardarRequestDTO, and SucursalesAltavan and Versiones.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.Calculators.Faenas;

namespace QuataTia.DTOs.Faenas.Parametros;

public class FaenasParametrosResponseDTO : ResponseModelDTO
{
    /// <summary>
    /// Has no initializer, so it is null until assigned.
    /// </summary>
    public FaenaParametrosCosteoDTO Actual { get; set; }
    public List<BolsaDTO> Bolsas { get; set; } = new();
    public List<CajaDTO> Cajas { get; set; } = new();
    public List<FaenaDiaEntregaDTO> DiasEntrega { get; set; } = new();
    public List<FraccionadoDTO> Frralsarendos { get; set; } = new();
    public List<SucursalParametroDTO> Sucursales { get; set; } = new();
    public List<FaenaSucursalDTO> SucursalesAltavan { get; set; } = new();
    public List<ParametroVersionDTO> Versiones { get; set; } = new();
}
