using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Servicio de Conciliación Bancaria.
/// </summary>
public interface IConciliacionBancariaService
{
    /// <summary>Devuelve la grilla del extracto.</summary>
    Task<ConciliacionResponseDTO> ConsultarAsync(ConciliacionFiltrosDTO filtros);

    /// <summary>
    /// Calcula los totales de la barra inferior para el rango de fechas informado.
    /// </summary>
    Task<ConciliacionTotalesResponseDTO> CalcularTotalesAsync(ConciliacionTotalesRequestDTO request);

    /// <summary>
    /// Marca movimientos del extracto bancario como conciliados.
    /// </summary>
    Task<ConciliacionGrabarResponseDTO> GrabarAsync(ConciliacionGrabarRequestDTO request);
}
