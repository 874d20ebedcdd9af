namespace QuataTia.Implementaciones;

/// <summary>
/// De dónde salieron los valores de una respuesta del relevamiento: de lo que ya
/// tenía la base, de la ficha del cliente, del equipo, o de ARCA.
/// </summary>
public static class ImplementacionRespuestaOrigenes
{
    /// <summary>
    /// Nothing here validates the origin, so callers compare against these constants after calling
    /// Normalizar.
    /// </summary>
    public const string Base = "BASE";
    public const string Ficha = "FICHA";
    public const string Cliente = "CLIENTE";
    public const string Equipo = "EQUIPO";
    public const string Arca = "ARCA";

    /// <summary>
    /// Null becomes an empty string, so a missing origin matches none of the constants.
    /// </summary>
    public static string Normalizar(string origen) => (origen ?? string.Empty).Trim().ToUpperInvariant();
}
