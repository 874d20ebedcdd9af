/*
 * Holds the codes for a step's state; Vale trims and upper-cases first, so null or blank input
 * becomes empty and fails.
 */
namespace QuataTia.Implementaciones;

/// <summary>
/// Los estados de un paso de la implementación.
/// </summary>
public static class ImplementacionPasoEstados
{
    public const string Pendiente = "PENDIENTE";
    /// <summary>
    /// This is the same text as ImplementacionEstados.EnCurso.
    /// </summary>
    public const string EnCurso = "CURSO";
    public const string Hecho = "HECHO";

    public static bool Vale(string estado)
    {
        var normalizado = Normalizar(estado);
        return normalizado is Pendiente or EnCurso or Hecho;
    }

    public static string Normalizar(string estado) => (estado ?? string.Empty).Trim().ToUpperInvariant();
}
