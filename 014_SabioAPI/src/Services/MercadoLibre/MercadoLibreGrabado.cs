namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Lo que el registro devolvió del comprobante ya emitido.
/// </summary>
public sealed record MercadoLibreGrabado(
    string Comprobante,
    int? Id,
    string? Problema,
    string? Cae = null) {
}
