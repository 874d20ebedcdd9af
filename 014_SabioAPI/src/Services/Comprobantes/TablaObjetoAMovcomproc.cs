namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Pasa la tabla de objeto de una vista de vínculos a la tabla con que el historial de aplicaciones
/// nombra las cabeceras no contables (MOVCOMPROC); las demás quedan en mayúsculas.
/// </summary>
internal static class TablaObjetoAMovcomproc
{
    public static string Normalizar(string? tabla)
    {
        var t = (tabla ?? string.Empty).Trim().ToUpperInvariant();
        return t is "" or "MOVNOCONTABLES" or "NOCONTABLES" ? "MOVCOMPROC" : t;
    }
}
