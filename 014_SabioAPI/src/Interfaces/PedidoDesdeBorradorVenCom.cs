/*
 * Init-only holder for an optional GrabarVenComRequest, a Motivo text and an optional
 * ConfirmacionRequeridaDTO; any of them may be null.
 */
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;

namespace SabioAPI.Interfaces;

public sealed class PedidoDesdeBorradorVenCom
{
    public GrabarVenComRequest? Pedido { get; init; }
    public string? Motivo { get; init; }
    public ConfirmacionRequeridaDTO? Confirmacion { get; init; }
}
