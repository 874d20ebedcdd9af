namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Clases internas de un vínculo del historial (ComprobanteAplicacionLineaDTO.ClaseInterna). Solo
/// Estandar tiene uso: el vínculo inferido de la identidad de trazabilidad; el texto no lo da ninguna
/// fuente del árbol.
/// </summary>
internal static class ClaseInternaComprobante
{
    public const string Estandar = "Estandar";
}
