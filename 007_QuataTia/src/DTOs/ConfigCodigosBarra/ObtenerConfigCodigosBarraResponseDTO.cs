using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.ConfigCodigosBarra;

/// <summary>
/// Respuesta del endpoint obtenerconfigcodigosbarra.
/// Carga toda la tabla TT_CONFIG_BARRA.
/// </summary>
public class ObtenerConfigCodigosBarraResponseDTO : ResponseModelDTO
{
    /// <summary>
    /// Lista de configuraciones de código de barras obtenidas al cargar todo TT_CONFIG_BARRA.
    /// </summary>
    public List<ConfigCodigosBarraDTO> ConfigCodigosBarra { get; set; } = [];
}
