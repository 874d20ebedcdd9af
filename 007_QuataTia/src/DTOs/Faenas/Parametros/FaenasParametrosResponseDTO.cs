using QuataTia.DTOs.DTOModels;
using QuataTia.Calculators.Faenas;

namespace QuataTia.DTOs.Faenas.Parametros;

public class FaenasParametrosResponseDTO : ResponseModelDTO
{
    public FaenaParametrosCosteoDTO Actual { get; set; }
    public string Bolsas { get; set; } = string.Empty;
    public string Cajas { get; set; } = string.Empty;
    public int DiasEntrega { get; set; }
    public bool Frralsarendos { get; set; }
    public bool Sucursales { get; set; }
    public bool SucursalesAltavan { get; set; }
    public bool Versiones { get; set; }
}
