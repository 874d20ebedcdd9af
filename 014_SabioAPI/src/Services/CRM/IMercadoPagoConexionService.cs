/*
 * Mercado Pago connection: UrlConectarAsync builds a URL for an alias. VolverAsync receives code,
 * state and error without any alias, and ConfirmarAsync takes a code directly.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

public interface IMercadoPagoConexionService
{
    Task<CrmMercadoPagoUrlDTO> UrlConectarAsync(string alias, string? urlApi, string? volver);
    Task<MercadoPagoVuelta> VolverAsync(string? code, string? state, string? error, string? urlApi, CancellationToken ct = default);
    Task ConfirmarAsync(string alias, string codigo, string? urlApi, CancellationToken ct = default);
}
