using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.Services.Faenas;

// La partición del cuero en posiciones comerciales.
public interface IFaenasTrozadoService
{
    /// <summary>Los cueros de una faena ya particionados.</summary>
    Task<FaenaTrozadoResponseDTO> ObtenerAsync(FaenaTrozadoFiltrosDTO filtros);

    /// <summary>
    /// Guarda la partición del cuero de cada posición comercial.
    /// </summary>
    Task<FaenaAccionResponseDTO> GuardarAsync(FaenaTrozadoGuardarRequestDTO request);
}
