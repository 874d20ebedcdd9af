
/*
 * Decides who may view version history or price versions, and whether a user may revert a version.
 * Viewing needs supervisor status or the Ver code, and prices also accept VerPrecios. For
 * reverting, MotivoParaDeshacerAsync gathers the permission codes the version requires from its
 * owner, its type and each distinct operation's table. It checks them in one batch and returns
 * null when allowed, otherwise a message listing what is missing. AbmDeAsync maps a table to an
 * ABM code, caching account lookups for the duration of one call.
 */
namespace SabioAPI.Services.Versiones
{
    public static class VersionesPermisos
    {
        public const string Ver = "VERVERSION";
        public const string RevertirOtros = "REVVERSION";
        public const string VerPrecios = "VERPRECIOS";

        /// <summary>
        /// The supervisor check runs first, so the Ver lookup only happens for non-supervisors.
        /// </summary>
        public static async Task<bool> VeTodasAsync(ISistemaConfigService config, string alias) =>
            await config.EsUsuarioSupervisorAsync(alias) ||
            await config.TienePermisoAsync(alias, Ver);

        /// <summary>
        /// Anyone who may see all versions may also see prices.
        /// </summary>
        public static async Task<bool> VePreciosAsync(ISistemaConfigService config, string alias) =>
            await VeTodasAsync(config, alias) ||
            await config.TienePermisoAsync(alias, VerPrecios);

        /// <summary>
        /// Null means the revert is allowed; any string is the reason it is refused. Supervisors
        /// skip every check.
        /// </summary>
        public static async Task<string?> MotivoParaDeshacerAsync(ISistemaConfigService config,
            SabioDbContext.SabioDbContext db, string alias, string tipo, bool esPropia,
            IEnumerable<(string tabla, string clave, string operacion)> operaciones,
            CancellationToken ct, string? pantalla = null)
        {
            if (await config.EsUsuarioSupervisorAsync(alias))
                return null;

            // The set is case-insensitive, so a code produced by several operations is checked
            // only once.
            var codigos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!esPropia)
                codigos.Add(RevertirOtros);

            // For price versions the operations are ignored and only ACTUARAPID is added, plus
            // RevertirOtros if the version is not the user's own.
            if (string.Equals(tipo, "PRECIOS", StringComparison.OrdinalIgnoreCase))
            {
                codigos.Add("ACTUARAPID");
            }
            else
            {
                var cuentas = new Dictionary<int, string>();
                foreach (var (tabla, clave, operac) in operaciones.Distinct())
                {
                    // The table mapping wins; otherwise the screen is used if it is longer than 3
                    // characters and starts with ABM, e.g. "ABMRUBROS".
                    var abm = await AbmDeAsync(db, tabla, clave, cuentas, ct)
                              ?? (pantalla is { Length: > 3 } p && p.StartsWith("ABM", StringComparison.OrdinalIgnoreCase)
                                  ? p.Trim()
                                  : null);
                    // Un cambio que no se sabe de dónde vino queda tapado por «Revertir los
                    // cambios de otros usuarios», que es exigente a propósito.
                    if (abm == null)
                        codigos.Add(RevertirOtros);
                    else
                        codigos.Add(ObjAbmPermisos.DerivarCodigo(Prefijo(operac), abm));
                }
            }

            // The user's own non-price version with no operations requires nothing.
            if (codigos.Count == 0)
                return null;

            var permisos = await config.CheckPermisosAsync(alias, codigos);
            // A code missing from the result counts as not held.
            var faltan = codigos.Where(c => !permisos.TryGetValue(c, out var tiene) || !tiene).ToList();
            if (faltan.Count == 0)
                return null;

            // The ownership message is used only when RevertirOtros is the sole missing code.
            return faltan.Contains(RevertirOtros, StringComparer.OrdinalIgnoreCase) && faltan.Count == 1
                ? "Esta versión la hizo otra persona: para revertirla hace falta el permiso " + RevertirOtros + "."
                : "Para revertirla hacen falta los permisos " + string.Join(", ", faltan) + ".";
        }

        /// <summary>
        /// The prefix names the inverse action, so undoing an ALTA needs the ELIM code; anything
        /// other than ALTA or BAJA is a modification.
        /// </summary>
        private static string Prefijo(string operac) => operac.ToUpperInvariant() switch
        {
            "ALTA" => "ELIM",   // se revierte borrándola
            "BAJA" => "ALTA",   // se revierte dándola de alta
            _ => "MODI"
        };

        private static readonly HashSet<string> TablasDeArticulos = new(StringComparer.OrdinalIgnoreCase)
        {
            "ARTICULOS", "ARTICULOS_X_PROVEEDOR", "PRECIOS_X_LISTAPRE", "GRUPO_ART",
            "ARTICULOS_APLICACIONES", "FAMILIAS_ARTICULOS", "ATRIBUTOS_ARTICULOS", "IMG_ART"
        };

        /// <summary>
        /// Null means the table has no known ABM code.
        /// </summary>
        private static async Task<string?> AbmDeAsync(SabioDbContext.SabioDbContext db, string tabla, string clave,
            Dictionary<int, string> cuentas, CancellationToken ct)
        {
            if (TablasDeArticulos.Contains(tabla))
                return "ABMARTICU";
            if (string.Equals(tabla, "VENDEDORES", StringComparison.OrdinalIgnoreCase))
                return "ABMVENDED";
            if (string.Equals(tabla, "CUENTAS", StringComparison.OrdinalIgnoreCase))
            {
                // A non-numeric key falls back to ABMCUENTAS without a database query.
                if (!int.TryParse(clave, out var numint))
                    return "ABMCUENTAS";
                if (!cuentas.TryGetValue(numint, out var abm))
                {
                    var d = await CuentasAbmPermisos.DeCuentaAsync(db, numint, ct);
                    abm = d ?? "ABMCLIENTE"; // cuenta ya borrada: tratarla como cliente
                    cuentas[numint] = abm;
                }
                return abm;
            }
            return null;
        }
    }
}
