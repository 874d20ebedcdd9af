namespace QuataTia.Implementaciones;

/// <summary>
/// Por qué una pieza quedó como quedó.
/// </summary>
public static class ImplementacionPiezaMotivos
{
    /// <summary>
    /// Equipo and Cliente reuse the same codes as in ImplementacionRespuestaOrigenes.
    /// </summary>
    public const string Respuesta = "RESPUESTA";
    public const string Equipo = "EQUIPO";
    public const string Cliente = "CLIENTE";
    public const string Plantilla = "PLANTILLA";
    public const string Camino = "CAMINO";

    /// <summary>
    /// There is no Vale here, so checking membership is left to the caller.
    /// </summary>
    public static string Normalizar(string motivo) => (motivo ?? string.Empty).Trim().ToUpperInvariant();
}
