namespace QuataTia.Implementaciones;

/// <summary>
/// Los resultados de una prueba de una pieza (la Verificación de la implementación).
/// </summary>
public static class ImplementacionPruebas
{
    public const string Ok = "OK";
    public const string Fallo = "FALLO";

    /// <summary>
    /// Only OK and FALLO are defined, and any other text stays normalized but is not rejected here.
    /// </summary>
    public static string Normalizar(string prueba) => (prueba ?? string.Empty).Trim().ToUpperInvariant();
}
