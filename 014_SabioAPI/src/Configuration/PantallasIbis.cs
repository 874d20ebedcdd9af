namespace SabioAPI.Configuration;

/// <summary>
/// Pantallas que son internas de Ibis y no deben aparecer en la base de conocimiento
/// que atiende a los clientes.
/// </summary>
public static class PantallasIbis
{
    /// <summary>Prefijos de código de las pantallas internas de Ibis.</summary>
    static readonly string[] Prefijos = ["COMPRO-", "CNOCON-", "COMTES-", "TABLERO-"];

    /// <summary>Formularios que son internos.</summary>
    static readonly HashSet<string> Formularios = new(StringComparer.OrdinalIgnoreCase)
    {
        "frmExportaciones"
    };

    /// <summary>Códigos de pantallas internas.</summary>
    static readonly HashSet<string> Codigos = new(StringComparer.OrdinalIgnoreCase)
    {
        "CONSCOMVEN", "ABMGESCRM", "ABMLISPRE", "CONSLISPRE", "ABMDTOXVTA",
        "CONSCOMCO", "CUENTASCTE", "IVA-VENTAS", "IVADIGIVTA", "CONSULPERC", "CONSULRETE",
        "CONSCOMCOS", "ABMPROVEED", "CONSCOMPAG", "CTACTECOM", "IVA-COMPRA", "IVADIGICMP",
        "CONSULPER2", "CONSULRET2", "ABMARTICUL", "ABMDEPOSI", "ABMRUBART", "ABMSUBART",
        "ABMMARCA", "ABMUNIDAD", "ACTUALIRAP", "IMPORLISTA", "CONSDETELE", "CONSMOVSTK",
        "CONSCOMSTK", "MAINCAJAS", "ABMCAJAS", "ABMBANCOS", "ABMCUEBANC", "ABMCHEQUER",
        "ABMTARJETA", "ABMMONEDAS", "ABMCODBANC", "CONSULCHE3", "CONSULCHEP", "INFOTARJET",
        "LIBROBANCO", "CONCILIBAN", "ABMPLANCUE", "ABMASIENTO", "ABMASIEMOD", "ABMAUTOASI",
        "GENEASIENT", "MAYORESCON", "LIBRODIARI", "BALANCESCO", "ABMIMPUEST", "ABMRETDIN",
        "IMPUESTOS", "CONCILARCA", "ABMEXPORTA", "ABMIMPORTA", "ABMUSUARIO", "ABMSEGURI",
        "ABMGRUPOS", "ABMTALONA", "ABMFORPAGO", "MERCADOLIB", "TIENDANUBE"
    };

    /// <summary>Indica si la pantalla es interna de Ibis y debe quedar fuera del catálogo.</summary>
    public static bool Entra(string codigo, string formulario)
    {
        // A null code becomes empty. An empty code matches no entry in Codigos and no prefix, so
        // the result then depends only on the form.
        var c = codigo?.Trim() ?? string.Empty;
        // Matching is case-insensitive, so "tablero-ventas" matches the "TABLERO-" prefix. A code
        // match returns true without looking at the form.
        if (Codigos.Contains(c) || Prefijos.Any(p => c.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            return true;

        // El formulario puede traer agregados separados por coma: se usa solo el primero.
        var form = (formulario ?? string.Empty).Split(',')[0].Trim();
        // For example, "frmExportaciones, extra" reduces to "frmExportaciones" and matches. A null
        // or empty form never matches.
        return Formularios.Contains(form);
    }
}
