using QuataTia.DTOs.VentasFenvilin;

namespace SabioAPI.Services.VentasFenvilin;

/// <summary>
/// Configuración del traspaso de Ventas de Fenvilin a Ventas Web: dónde está el archivo de origen,
/// desde qué día trae, con qué rubro clasifica, a qué cuenta manda lo que llegue sin ese rubro y
/// las consultas SQL del código que quedó de comparación.
/// </summary>
public interface IVentasFenvilinConfigService
{
    /// <summary>
    /// Reads the saved import configuration.
    /// </summary>
    Task<VentasFenvilinConfigResponseDTO> ObtenerAsync();
    /// <summary>
    /// Saves the configuration and returns the result.
    /// </summary>
    Task<VentasFenvilinConfigResponseDTO> GuardarAsync(VentasFenvilinConfigGuardarRequestDTO request);

    /// <summary>Corre una pasada del traspaso al instante, sin tocar la programación del nodo.</summary>
    Task<VentasFenvilinImportResultDTO> ImportarAhoraAsync(CancellationToken cancellationToken);
}
