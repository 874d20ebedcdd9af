using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

namespace SabioAPI.Interfaces;

/// <summary>
/// Read-only queries over vouchers, plus image management.
/// </summary>
public interface IConsultaComprobantesService
{
    /// <summary>
    /// Consulta de comprobantes con filtros por código/veces impresos/usuario/fecha
    /// e histórico por código de operación (campo Copias de la tabla Movimientos).
    /// </summary>
    /// <param name="aliasEmpresa">Alias a consultar explícito (el de la barra superior); si es vacío o
    /// nulo se mira el de la API (alias del Login). Solo cambia qué Movimientos se leen, no la regla.</param>
    Task<ConsultaComprobantesResponseDTO> ConsultarAsync(ConsultaComprobantesFiltrosDTO filtros, string? aliasEmpresa = null);
    /// <summary>
    /// Returns null when no detail matches; the alias falls back the same way as ConsultarAsync.
    /// </summary>
    Task<ComprobanteDetalleDTO?> ObtenerDetalleAsync(ComprobanteDetalleRequestDTO request, string? aliasEmpresa = null);
    /// <summary>
    /// The image is found by entry number and table; returns null when there is none.
    /// </summary>
    Task<ConsultaComprobanteImagenResponseDTO?> ObtenerImagenAsync(int asient, string tabla);
    /// <summary>
    /// Saves the voucher's image.
    /// </summary>
    Task<ConsultaComprobanteAccionResponseDTO> GuardarImagenAsync(ConsultaComprobanteImagenGuardarRequestDTO request);
    /// <summary>
    /// Deletes the voucher's image.
    /// </summary>
    Task<ConsultaComprobanteAccionResponseDTO> EliminarImagenAsync(ConsultaComprobanteImagenEliminarRequestDTO request);
}
