namespace QuataTia.Implementaciones;

/// <summary>
/// En qué quedó una pieza de las que el relevamiento y la base llevan al sistema.
/// </summary>
public static class ImplementacionPiezaEstados
{
    public const string Conectada = "CONECTADA";
    public const string Desconectada = "DESCONECTADA";
    public const string Oculta = "OCULTA";

    /// <summary>
    /// Trims and uppercases before comparing, so lowercase or padded values count as valid.
    /// </summary>
    public static bool Vale(string estado)
    {
        var normalizado = Normalizar(estado);
        return normalizado is Conectada or Desconectada or Oculta;
    }

    /// <summary>
    /// Null becomes an empty string, which fails Vale.
    /// </summary>
    public static string Normalizar(string estado) => (estado ?? string.Empty).Trim().ToUpperInvariant();
}
