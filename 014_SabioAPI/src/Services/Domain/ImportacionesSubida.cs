namespace SabioAPI.Services.Domain;

/// <summary>
/// Cuántas partes de 8 MB lleva una subida por partes (ImportacionesSubidas graba cada una en su lugar).
/// </summary>
internal static class ImportacionesSubida
{
    private const long TamanoParte = 8L * 1024 * 1024;

    /// <summary>
    /// The last part may be shorter: a 20 MB file gives 3 parts.
    /// </summary>
    public static int Partes(long bytes) => (int)((bytes + TamanoParte - 1) / TamanoParte);
}
