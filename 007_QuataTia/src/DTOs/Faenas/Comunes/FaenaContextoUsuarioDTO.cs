/*
 * Extends ResponseModelDTO with the current user's context: Usuario and NombreUsuario, the own
 * deposito, permission flags and the SucursalesHabilitadas list of FaenaSucursalDTO.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Comunes;

public class FaenaContextoUsuarioDTO : ResponseModelDTO
{
    /// <summary>
    /// A short code; its name travels separately in NombreDepositoPropio.
    /// </summary>
    public short DepositoPropio { get; set; }
    public bool EsRoot { get; set; }
    public string NombreDepositoPropio { get; set; } = string.Empty;
    public string NombreUsuario { get; set; } = string.Empty;
    public bool PuedeElegirSucursal { get; set; }
    public bool PuedeGrabar { get; set; }
    public List<FaenaSucursalDTO> SucursalesHabilitadas { get; set; } = new();
    public bool TienePermisoConsolidado { get; set; }
    public int Usuario { get; set; }
}
