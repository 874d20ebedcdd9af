namespace SabioAPI.Services;

/// <summary>
/// Resultado de un cambio del carrito: si la acción se aceptó y, si hace
/// falta, el motivo.
/// </summary>
public sealed record CarritoCambio(bool Ok, string? Motivo = null)
{
    /// <summary>
    /// Shared instances for the common results; pass a Motivo through the constructor instead.
    /// </summary>
    public static readonly CarritoCambio Hecho = new(true);
    public static readonly CarritoCambio Fallo = new(false);
}
