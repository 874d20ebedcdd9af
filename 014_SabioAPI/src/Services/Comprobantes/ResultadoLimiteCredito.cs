using QuataTia.DTOs.Comprobantes;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Resultado del control de límite de crédito: la confirmación que hay que pedir, el estado en
/// que se graba el comprobante cuando el límite se resuelve por estado, o el error que impide
/// controlarlo.
/// </summary>
public sealed record ResultadoLimiteCredito(ConfirmacionRequeridaDTO? Confirmacion, short? EstadoForzado, string? Error);
