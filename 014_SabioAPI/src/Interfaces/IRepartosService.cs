using QuataTia.DTOs.Repartos;

namespace SabioAPI.Interfaces;

/// <summary>
/// Delivery routes: the header list, create, delete, state changes, full edit, and the driver's own
/// deliveries.
/// </summary>
public interface IRepartosService
{
    /// <summary>
    /// Obtiene la cabecera de repartos con filtros avanzados y resúmenes
    /// </summary>
    Task<ObtenerCabeceraRepartosResponseDTO> ObtenerCabeceraRepartosAsync(FiltrosRepartosDTO filtros);

    /// <summary>
    /// Crea un nuevo reparto
    /// </summary>
    Task<CrearRepartoResponseDTO> CrearRepartoAsync(CrearRepartoRequestDTO request);

    /// <summary>
    /// Elimina físicamente un reparto. No valida estado ni entregas (Delphi: RepartosABM - Eliminar; M-43).
    /// </summary>
    Task<EliminarRepartoResponseDTO> EliminarRepartoAsync(int numero);

    /// <summary>
    /// Actualiza el estado de un reparto existente
    /// </summary>
    Task<ActualizarEstadoRepartoResponseDTO> ActualizarEstadoRepartoAsync(int numero, ActualizarEstadoRepartoRequestDTO request);

    /// <summary>
    /// Obtiene un reparto completo (cabecera + artículos + cobranzas) para edición
    /// </summary>
    Task<ObtenerRepartoResponseDTO> ObtenerRepartoAsync(int numero);

    /// <summary>
    /// Actualiza un reparto completo (cabecera + artículos + cobranzas)
    /// </summary>
    Task<ActualizarRepartoResponseDTO> ActualizarRepartoAsync(int numero, ActualizarRepartoRequestDTO request);

    /// <summary>
    /// Obtiene las entregas del repartidor actual.
    /// Solo muestra remitos (ag2.ccont = 0).
    /// </summary>
    Task<ObtenerMisEntregasResponseDTO> ObtenerMisEntregasAsync();

    /// <summary>
    /// Confirma la entrega de un remito por el repartidor.
    /// Incluye validación de límite de crédito.
    /// </summary>
    Task<ConfirmarEntregaResponseDTO> ConfirmarEntregaAsync(ConfirmarEntregaRequestDTO request);
}
