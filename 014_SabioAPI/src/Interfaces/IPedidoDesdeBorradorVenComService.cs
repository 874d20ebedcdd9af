using QuataTia.DTOs.ComprobantesCon;

namespace SabioAPI.Interfaces;

/// <summary>
/// Arma un pedido a partir de un borrador de Ventas.
/// </summary>
public interface IPedidoDesdeBorradorVenComService
{
    /// <summary>
    /// clavesAutorizacion is a read-only string map passed alongside the draft and the account
    /// name.
    /// </summary>
    Task<PedidoDesdeBorradorVenCom> ArmarAsync(VenComDraftSnapshot borrador,
        string nombreCuenta, IReadOnlyDictionary<string, string> clavesAutorizacion = null);
}
