/*
 * Holds the fixed codes for a client implementation's state and maps free input onto them. Vale,
 * Abierta and Nombre each call Normalizar first, which trims and upper-cases, so " curso " counts
 * as EnCurso.
 */
namespace QuataTia.Implementaciones;

/// <summary>
/// Los estados de la implementación de un cliente coordinada con Selrovik.
/// </summary>
public static class ImplementacionEstados
{
    public const string Pedida = "PEDIDA";
    public const string EnCurso = "CURSO";
    public const string Seguimiento = "SEGUIM";
    public const string Cerrada = "CERRADA";
    public const string Descartada = "DESCARTE";

    public static readonly IReadOnlyList<string> Todos = [Pedida, EnCurso, Seguimiento, Cerrada, Descartada];

    public static bool Vale(string estado) => Todos.Contains(Normalizar(estado));

    public static string Normalizar(string estado) => (estado ?? string.Empty).Trim().ToUpperInvariant();

    public static bool Abierta(string estado)
    {
        var normalizado = Normalizar(estado);
        // Cerrada, Descartada and any unknown text count as not open.
        return normalizado is Pedida or EnCurso or Seguimiento;
    }

    public static string Nombre(string estado) => Normalizar(estado) switch
    {
        Pedida => "Demo pedida",
        EnCurso => "En curso",
        Seguimiento => "En seguimiento",
        Cerrada => "Cerrada",
        Descartada => "Descartada",
        _ => "Sin estado",
    };
}
