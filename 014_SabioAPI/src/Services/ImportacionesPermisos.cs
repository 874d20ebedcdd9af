using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// Permisos de las importaciones: compuertas de HTTP y codigos de caso de uso de la API.
    /// </summary>
    public static partial class ImportacionesPermisos
    {
        /// <summary>
        /// These codes are compared with the use-case table and the permission service, so their
        /// exact text matters.
        /// </summary>
        public const string ActualizarPrecios = "ACTUARAPID";
        public const string VersionesPrecios = "VERPRECIOS";
        public const string Administrar = "ABMIMPORTA";
        private const string FormAsistente = "frmImportAsist";
        private const string FormImportaciones = "frmImportaciones";

        // Exigir un caso de uso puntual: null si el usuario lo tiene, 401 sin empresa, 403 sin permiso.
        public static async Task<IResult?> ExigirAsync( HttpContext http, ISistemaConfigService config, string codigo, string queHace)
        {
            // A missing company alias is answered with 401 before any permission lookup, because
            // permissions are per company.
            var alias = ApiUseCaseAuthorization.GetAliasFromClaims(http);
            if (string.IsNullOrEmpty(alias))
                return Results.Json(new RespuestaError<string>("No se identificó la empresa del usuario."), statusCode: 401);
            // Null means allowed. Callers return the IResult only when it is non-null.
            return await config.TienePermisoAsync(alias, codigo)
                ? null
                : Results.Json(new RespuestaError<string>($"No tenés permiso para {queHace} (caso de uso {codigo})."), statusCode: 403);
        }

        // El asistente se usa para definir importaciones nuevas o editar las existentes: cualquiera
        // de sus casos de uso lo habilita. Sin empresa identificada responde 401.
        public static async Task<IResult?> ExigirAsistenteAsync( HttpContext http, ISistemaConfigService config, ISabioDbContextFactory dbFactory)
        {
            var alias = ApiUseCaseAuthorization.GetAliasFromClaims(http);
            if (string.IsNullOrEmpty(alias))
                return Results.Json(new RespuestaError<string>("No se identificó la empresa del usuario."), statusCode: 401);
            await using var db = dbFactory.CreateDbContext(alias);
            // The assistant codes always include Administrar, so the list checked is never empty
            // even with no matching rows.
            var codigos = CodigosAsistente(await CasosAsync(db, http.RequestAborted));
            return await AlgunoAsync(alias, config, codigos)
                ? null
                : Results.Json(new RespuestaError<string>("No tenés permiso para cambiar definiciones de importación: hace falta el caso de uso del asistente de importaciones."), statusCode: 403);
        }

        // Ejecutar una importacion (analizar o confirmar un lote). La abre el asistente o el menu de
        // forms; se acepta cualquiera de los dos.
        public static async Task<IResult?> ExigirEjecutarAsync( HttpContext http, ISistemaConfigService config, ISabioDbContextFactory dbFactory, int numero)
        {
            var alias = ApiUseCaseAuthorization.GetAliasFromClaims(http);
            if (string.IsNullOrEmpty(alias))
                return Results.Json(new RespuestaError<string>("No se identificó la empresa del usuario."), statusCode: 401);
            await using var db = dbFactory.CreateDbContext(alias);
            var casos = await CasosAsync(db, http.RequestAborted);
            var delMenu = casos.Where( c => string.Equals(c.Item2, FormImportaciones, StringComparison.OrdinalIgnoreCase))
                .Where( c =>
                {
                    // A menu entry whose parameters lack nroimportacion, or hold 0, opens any
                    // import. Otherwise it grants only the import with that number.
                    var m = NroImportacion().Match(c.Item3);
                    var nro = m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
                    return nro == 0 || nro == numero;
                })
                .Select( c => c.Item1);
            // Assistant codes also permit running, so anyone who can define imports can execute
            // them.
            return await AlgunoAsync(alias, config, CodigosAsistente(casos).Concat(delMenu))
                ? null
                : Results.Json(new RespuestaError<string>($"No tenés permiso para ejecutar la importación {numero}: hace falta el caso de uso del menú que la abre."), statusCode: 403);
        }

        // Los casos de uso que dan acceso al asistente.
        private static IEnumerable<string> CodigosAsistente( List<(string Codigo, string Formul, string Parame)> casos) =>
            casos.Where( c => string.Equals(c.Formul, FormAsistente, StringComparison.OrdinalIgnoreCase)).Select( c => c.Codigo)
                .Append(Administrar);

        private static async Task<bool> AlgunoAsync( string alias, ISistemaConfigService config, IEnumerable<string> codigos)
        {
            // Duplicates are removed case-insensitively before the single batched check. Any one
            // granted code is enough.
            var dados = codigos.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With an empty list the service is not called and access is refused.
            return dados.Count > 0 && (await config.CheckPermisosAsync(alias, dados)).Values.Any( v => v);
        }

        // Solo tres columnas del caso de uso.
        private static async Task<List<(string Codigo, string Formul, string Parame)>> CasosAsync( SabioDbContext.SabioDbContext db, CancellationToken ct) =>
            (await db.Usecase.AsNoTracking().Where( u => u.Formul != null)
                .Select( u => new { u.Codigo, u.Formul, u.Parame })
                .ToListAsync(ct))
            .Select( u => (u.Codigo.Trim(), u.Formul.Trim(), u.Parame ?? ""))
            .Where( u => u.Item2.Equals(FormAsistente, StringComparison.OrdinalIgnoreCase) || u.Item2.Equals(FormImportaciones, StringComparison.OrdinalIgnoreCase))
            .ToList();

        [GeneratedRegex(@"nroimportacion\s*=\s*(\d+)", RegexOptions.IgnoreCase)]
        private static partial Regex NroImportacion();
    }
}
