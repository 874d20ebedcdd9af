using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.Services.Faenas;

/// <summary>
/// Simulation over the slaughter costing. Calculating only reports results and errors; saving
/// stores prices and distributions without carrying them into any slaughter.
/// </summary>
public interface IFaenasSimulacionService
{
    /// <summary>Los precios y los parámetros de las distribuciones.</summary>
    Task<SimulacionResponseDTO> ObtenerAsync();

    /// <summary>Calcula sin romper la corrida: el resultado y los errores.</summary>
    Task<SimulacionCalcularResponseDTO> CalcularAsync(SimulacionCalcularRequestDTO request);

    /// <summary>Graba los precios y las distribuciones todavía sin pasar a las faenas.</summary>
    Task<FaenaAccionResponseDTO> GuardarAsync(SimulacionGuardarRequestDTO request);
}
