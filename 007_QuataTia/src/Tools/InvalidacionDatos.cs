namespace QuataTia.Tools;

/// <summary>
/// Claves de invalidación de datos obsoletos, transmitidas en un encabezado HTTP.
/// </summary>
public static class InvalidacionDatos
{
    /// <summary>Encabezado HTTP con la lista de claves a invalidar, separadas por coma.</summary>
    public const string Header = "X-Sabio-Invalida";

    /// <summary>Menú del usuario.</summary>
    public const string Menu = "menu";

    /// <summary>Permisos del usuario.</summary>
    public const string Permisos = "permisos";

    /// <summary>Catálogo de comprobantes.</summary>
    public const string Comprobantes = "comprobantes";

    /// <summary>Parámetros.</summary>
    public const string Parametros = "parametros";

    /// <summary>Tablas visibles para el usuario.</summary>
    public const string Tablas = "tablas";

    /// <summary>Cuentas.</summary>
    public const string Cuentas = "cuentas";

    /// <summary>Datos de configuración.</summary>
    public const string Configuracion = "configuracion";

    /// <summary>Encabezado HTTP de configuración.</summary>
    public const string HeaderConfiguracion = "X-Sabio-Configuracion";

    /// <summary>
    /// Convierte el valor del encabezado <see cref="Header"/> en la lista normalizada:
    /// en minúsculas y sin repetidos. El orden no importa.
    /// </summary>
    public static IReadOnlyList<string> Partir(string? valor)
    {
        // Null, empty or blank headers give an empty list, never null.
        if (string.IsNullOrWhiteSpace(valor)) return [];
        // ",MENU, menu ,," yields ["menu"]: blank entries drop, entries are trimmed, then lowered
        // before Distinct so case duplicates merge.
        return valor
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => d.ToLowerInvariant())
            .Distinct()
            .ToList();
    }
}
