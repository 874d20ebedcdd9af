namespace SabioAPI.Configuration;

/// <summary>
/// Centraliza las pantallas que incluye el API de la base de conocimiento. Cada entrada
/// define el código corto de la pantalla, su nombre, su formulario y las ramas del árbol
/// de interfaz en que aparece.
/// </summary>
public static class PantallasDeLaApi
{
    /// <summary>Código de la edición Tienda B2B.</summary>
    public const string EdicionTiendaB2B = "B2BWeb";
    /// <summary>
    /// These two constants hold the same codes as the restricted entries in Todas, so a code
    /// changed in one place must also be changed in the other.
    /// </summary>
    public const string CuentasDeIbis = "IBISCUENTA";
    public const string Implementaciones = "IMPLEMENTA";

    /// <summary>Alias de la base propia de Sabio.</summary>
    public const string AliasDeSabio = "seldetia";

    /// <summary>
    /// Indica si la pantalla está disponible para un cliente. Las de uso general están
    /// siempre; las restringidas abren solo con el alias que corresponde.
    /// </summary>
    public static bool EsDe(PantallaApi pantalla, string alias) =>
        pantalla.SoloAlias is null ||
        string.Equals(pantalla.SoloAlias, alias?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Devuelve por código la pantalla que debe resolver la base de conocimiento.
    /// </summary>
    public static PantallaApi Buscar(string codigo) =>
        string.IsNullOrWhiteSpace(codigo)
            ? null
            : Todas.FirstOrDefault(p => string.Equals(p.Codigo, codigo.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Buscar returns the first case-insensitive match, so codes must stay unique regardless of
    /// case. Buscar does not apply SoloAlias. Callers must check EsDe to keep the entries
    /// restricted to AliasDeSabio away from other clients.
    /// </summary>
    public static readonly IReadOnlyList<PantallaApi> Todas =
    [
        new("B2BACTIVI",  "Actividad de la tienda",   "Tienda B2B: visitas, carritos y pedidos",      "TiendaActividad",   "activity", ["Integraciones", "InformesVentas", "Ventas", "Gestion"], ConTiendaB2B: true),
        new("VERVERSION", "Versiones",                "Versiones de acciones masivas",                "Versiones",         "history",  ["Sistema", "Gestion"]),
        new("IMPLEMENTA", "Implementaciones",         "Clientes en implementación",                   "Implementaciones",  "flag",     ["Sistema", "Gestion"], SoloAlias: AliasDeSabio),
        new("IBISCUENTA", "Cuentas de Ibis",          "Clientes registrados en Ibis",                 "IbisCuentas",       "users",    ["Sistema", "Gestion"], SoloAlias: AliasDeSabio),
    ];
}

/// <summary>Pantalla incluida en la base de conocimiento.</summary>
public sealed record PantallaApi(string Codigo, string Label, string Descri, string Formul, string Icono, string[] Ramas, bool ConTiendaB2B = false, string SoloAlias = null);
