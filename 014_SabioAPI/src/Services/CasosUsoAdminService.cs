/*
 * Creates, edits and deletes rows of USECASE (use cases, each either a menu item or a plain
 * permission) and of ARBOL (menu branches), and switches web visibility of menu items in bulk.
 * Every public operation follows the same order: read the user's alias claim, check the permission
 * derived from an ALTA, MODI or ELIM prefix (supervisors pass), open a database context for that
 * alias, validate, save, write an audit entry and invalidate the menu caches. Edits compare three
 * snapshots (the request, the copy the screen loaded and the current row) through Diferencias, so
 * only fields the user changed are written. A field someone else changed in the meantime makes the
 * edit fail. Parent and branch references resolve to their stored codes ignoring case and
 * surrounding spaces, and cycle checks walk the parent chains in memory.
 */
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// ABM de los casos de uso (<c>USECASE</c>) y de las ramas del menú
    /// (<c>ARBOL</c>). Un caso de uso cuelga de su padre (<c>NODO</c>) y de su
    /// rama (<c>RAMA</c>), y el menú los junta.
    /// </summary>
    public sealed class CasosUsoAdminService
        : ServiceErrorBase, ICasosUsoAdminService
    {
        /// <summary>
        /// The accessor supplies the claims for the alias and the audit user id. The context
        /// factory opens one context per alias, the config service answers permission questions and
        /// owns the menu caches, and the versioning service records bulk web-visibility changes.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly ISistemaConfigService _sistemaConfigService;
        private readonly IUseCaseEventLogService _useCaseEventLogService;
        private readonly IVersionesService _versiones;

        // Los casos de uso que autorizan modificar estas dos tablas.
        private const string UseCaseCasosUso = "ABMUSECAS";
        /// <summary>
        /// Both codes are passed through ObjAbmPermisos.DerivarCodigo with a prefix, so each table
        /// gets separate create, modify and delete permissions. Hiding or showing items on the web
        /// is checked against the use-case code, not the branch code, because it writes USECASE
        /// rows.
        /// </summary>
        private const string UseCaseArbol = "ABMARBOL";

        /// <summary>
        /// Maximum lengths that Recortar cuts values to before they are stored or compared.
        /// Use-case codes and parent codes share LargoCodigo. Branch codes and EDICIO share
        /// LargoRama.
        /// </summary>
        private const int LargoCodigo = 10;
        private const int LargoDescri = 40;
        /// <summary>
        /// Unlike the other fields, PARAME is not cut during normalisation. ValidarCabecera rejects
        /// a longer value instead, so a key near the end is never silently truncated.
        /// </summary>
        private const int LargoParame = 2048;
        private const int LargoRama = 20;

        /// <summary>
        /// Returned by both edit methods when the request lacks the snapshot of what the screen
        /// loaded, because without it a change made by the user can't be told apart from one made
        /// by someone else.
        /// </summary>
        private const string SinOriginal =
            "La pantalla está desactualizada y no se puede saber qué cambiaste. Recargala y volvé a hacer el cambio.";
        /// <summary>
        /// These two names are shown in messages and also serve as keys: ModificarAsync looks for
        /// them among the changed fields to decide whether the parent or the branch must be
        /// re-resolved. Renaming one changes both uses at once.
        /// </summary>
        private const string CampoNodo = "de quién depende";
        private const string CampoRama = "la rama";

        /// <summary>
        /// Only stores the injected services. No work or validation happens here.
        /// </summary>
        public CasosUsoAdminService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            ISistemaConfigService sistemaConfigService,
            IUseCaseEventLogService useCaseEventLogService,
            IVersionesService versiones)
        {
            _httpContextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
            _sistemaConfigService = sistemaConfigService;
            _useCaseEventLogService = useCaseEventLogService;
            _versiones = versiones;
        }

        /// <summary>
        /// Returns null when there is no HTTP context, no user or no "Alias" claim. Every public
        /// method then fails before touching the database, because the alias selects which database
        /// CreateDbContext opens. It is lower-cased so the same company always maps to the same
        /// context and cache keys.
        /// </summary>
        private string? Alias()
        {
            return _httpContextAccessor.HttpContext?.User?
                .Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
        }

        // ── Autorización ─────────────────────────────────────────────
        private static string SinPermiso(string codigo, string accion)
        {
            // The message includes the derived permission code, so a supervisor can find exactly
            // which permission to grant.
            return $"Su usuario no tiene permiso para {accion} (caso de uso {codigo}). "
                   + "Lo otorga un supervisor, o quien tenga "
                   + "Seguridad, en Gestión de usuarios › Seguridad.";
        }

        /// <summary>
        /// Returns null when the operation is allowed and an error message otherwise, so callers
        /// can pass the result straight into Fallo. The prefix and the use case are combined into a
        /// concrete permission code first. An empty derived code is refused outright rather than
        /// treated as "no permission needed".
        /// </summary>
        private async Task<string?> VerificarAsync(string alias, string useCase, string prefijo,
            string accion)
        {
            // This step runs before the supervisor check, so an unresolvable permission is
            // reported even for a supervisor.
            var codigo = ObjAbmPermisos.DerivarCodigo(prefijo, useCase);
            if (string.IsNullOrEmpty(codigo))
                return "No se pudo determinar el permiso de la operación.";

            // El supervisor sale antes que el permiso.
            if (await _sistemaConfigService.EsUsuarioSupervisorAsync(alias))
                return null;

            // A failed lookup becomes the user-facing message from SinPermiso, not an exception.
            return await _sistemaConfigService.TienePermisoAsync(alias, codigo)
                ? null
                : SinPermiso(codigo, accion);
        }

        /// <summary>
        /// Auditoría en LOGS con el caso. <paramref name="version"/> es el
        /// número de la versión, para poder deshacerlo desde la pantalla de
        /// versiones.
        /// </summary>
        private async Task AuditarAsync(SabioDbContext.SabioDbContext db, string useCase, string prefijo,
            string clave, string obsolmedorn, int? version = null)
        {
            // The permission code is derived the same way as in VerificarAsync, so the audit entry
            // names the permission that authorised the operation.
            var codigo = ObjAbmPermisos.DerivarCodigo(prefijo, useCase);
            var userId = _httpContextAccessor.HttpContext?.User?
                .Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            // A missing or non-numeric UserId claim, or one outside the short range, is logged as
            // user 0 rather than failing the audit.
            var user = short.TryParse(userId, out var u) ? u : (short)0;

            try
            {
                // The description is cut to 250 characters. For example, a modification message
                // listing many changed field names still fits the log column. The version number,
                // when given, links the entry to a bulk change that can be undone.
                await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                    db, user, codigo, obsolmedorn.Length > 250 ? obsolmedorn[..250] : obsolmedorn, version, clave);
            }
            catch (Exception ex)
            {
                // La operación ya quedó grabada: una entrada de auditoría que
                // falla no la deshace.
                MyLogger.logger.Warning(ex, "No se pudo auditar {Codigo} de {Clave}", codigo, clave);
            }
        }

        /// <summary>
        /// Null becomes empty, surrounding spaces are removed, then the text is cut to the limit.
        /// For example, Recortar("  ventas01  ", 10) gives "ventas01", and a 12-character code
        /// keeps its first 10.
        /// </summary>
        private static string Recortar(string? valor, int largo)
        {
            var texto = (valor ?? string.Empty).Trim();
            return texto.Length <= largo ? texto : texto[..largo];
        }

        /// <summary>
        /// Los opcionales en blanco van como nulo.
        /// </summary>
        private static string? Opcional(string? valor, int largo)
        {
            // A blank optional field is stored as null instead of an empty string, so "no value"
            // has a single representation when snapshots are compared.
            return string.IsNullOrWhiteSpace(valor) ? null : Recortar(valor, largo);
        }

        /// <summary>
        /// Turns a row into the DTO shape used for comparisons. Null Descri, Rama and Nodo become
        /// empty strings, and nullable flags count as true only when they are exactly true, so a
        /// null BLOQUE reads as not blocked. The code is trimmed because stored codes may carry
        /// padding.
        /// </summary>
        internal static CasoUsoDTO DesdeFila(UsecaseModel f) => new()
        {
            Codigo = (f.Codigo ?? string.Empty).Trim(),
            Descri = f.Descri ?? string.Empty,
            Label = f.Label,
            EsNodo = f.Esnodo == true,
            Formul = f.Formul,
            Parame = f.Parame,
            Rama = f.Rama ?? string.Empty,
            Nodo = f.Nodo ?? string.Empty,
            Bloque = f.Bloque == true,
            Oculta = f.Oculta == true,
            Image1 = f.Image1,
            Image2 = f.Image2,
            Webmnu = f.Webmnu,
            Weburl = f.Weburl,
            Config = f.Config
        };

        // El caso con los mismos recortes que se aplican al grabar, salvo el
        // PARAME, que va entero para que la validación rechace uno largo. Un NODO
        // vacío o igual al propio código apunta al propio código.
        private static CasoUsoDTO NormalizarCaso(CasoUsoDTO d, string codigo)
        {
            // Example: with codigo "VENTAS", a requested Nodo of "ventas" or "" becomes "VENTAS",
            // so a self-parent written in any case or left blank compares equal to the stored
            // self-reference.
            var nodo = Recortar(d.Nodo, LargoCodigo);
            // All three snapshots in ModificarAsync pass through here, so trimming, truncation and
            // blank-to-null differences between the screen and the database never show up as
            // changes.
            return new CasoUsoDTO
            {
                Codigo = codigo,
                Descri = Recortar(d.Descri, LargoDescri),
                Label = Opcional(d.Label, LargoDescri),
                EsNodo = d.EsNodo,
                Formul = Opcional(d.Formul, LargoDescri),
                Parame = string.IsNullOrWhiteSpace(d.Parame) ? null : d.Parame.Trim(),
                Rama = Recortar(d.Rama, LargoRama),
                Nodo = nodo.Length == 0 || string.Equals(nodo, codigo, StringComparison.OrdinalIgnoreCase)
                    ? codigo
                    : nodo,
                Bloque = d.Bloque,
                Oculta = d.Oculta,
                Image1 = Opcional(d.Image1, LargoDescri),
                Image2 = Opcional(d.Image2, LargoDescri),
                Webmnu = Opcional(d.Webmnu, LargoDescri),
                Weburl = Opcional(d.Weburl, 100),
                Config = string.IsNullOrWhiteSpace(d.Config) ? null : d.Config
            };
        }

        /// <summary>
        /// Valida los datos propios del caso, su enganche al árbol y los
        /// tamaños. Vale para el alta y para la modificación.
        /// </summary>
        internal static string? ValidarCabecera(CasoUsoDTO dto, string codigo, bool esAlta)
        {
            // Returns the first problem found as a message, or null when the case is valid. The
            // checks stop at the first failure.
            if (dto is null) return "Falta el caso de uso.";
            // The length check runs on the untruncated request code. The caller's codigo has
            // already been cut to 10 characters, so without this check an over-long code would be
            // silently shortened.
            if (string.IsNullOrEmpty(codigo)) return "El caso de uso necesita un código.";

            // The character rule applies only on creation. An existing code is kept as stored even
            // if it contains other characters.
            if ((dto.Codigo ?? string.Empty).Trim().Length > LargoCodigo)
                return $"El código {dto.Codigo.Trim()} tiene más de {LargoCodigo} caracteres.";
            // Letras, números, #, punto, guion y guion bajo.
            if (esAlta && !Regex.IsMatch(codigo, @"^[A-Za-z0-9_.#\-]+$"))
                return $"El código {codigo} sólo admite letras, números, #, punto, guion y guion bajo.";

            // The description is required because it is what appears when the permission is
            // granted.
            if (string.IsNullOrWhiteSpace(dto.Descri))
                return "El caso de uso necesita una descripción: es lo que se ve al otorgar el permiso.";

            // Formulario and rama are required only for menu items (EsNodo true). A plain
            // permission may leave both blank.
            if (dto.EsNodo && string.IsNullOrWhiteSpace(dto.Formul))
                return "Un ítem de menú necesita un formulario; sin eso no abre nada. Si es un permiso, marcalo como tal.";
            if (dto.EsNodo && string.IsNullOrWhiteSpace(dto.Rama))
                return "Un ítem de menú necesita una rama: sin rama no se dibuja.";

            // Only the parent's length is checked here. Whether the parent exists is checked later
            // against the database.
            if (!string.IsNullOrEmpty(dto.Nodo) && dto.Nodo.Trim().Length > LargoCodigo)
                return $"El padre {dto.Nodo.Trim()} tiene más de {LargoCodigo} caracteres.";
            // The limit is measured on the value as given, so the caller must not truncate PARAME
            // before validating it.
            if ((dto.Parame ?? string.Empty).Length > LargoParame)
                return $"El PARAME supera los {LargoParame} caracteres y se truncaría, dejando la última clave cortada.";

            return null;
        }

        /// <summary>
        /// El padre pedido tal como está en <c>USECASE</c>. Vacío o igual al
        /// propio código es el propio código.
        /// </summary>
        /// <returns>
        /// El código canónico, o <c>null</c> si no hay un caso de uso con ese
        /// código.
        /// </returns>
        internal static async Task<string?> NodoValidoAsync(SabioDbContext.SabioDbContext db, string? nodo,
            string codigoPropio, CancellationToken ct)
        {
            // A blank parent or one equal to the case's own code means the row points to itself,
            // which needs no lookup.
            var pedido = (nodo ?? string.Empty).Trim();
            if (pedido.Length == 0 || string.Equals(pedido, codigoPropio, StringComparison.OrdinalIgnoreCase))
                return codigoPropio;

            // Every code in the table is loaded and matched in memory, ignoring case and padding.
            // The match returns the trimmed stored spelling. For example, a request for " ventas "
            // returns "VENTAS" if that row exists.
            var codigos = await db.Usecase.AsNoTracking().Select(u => u.Codigo).ToListAsync(ct);
            return codigos
                .Select(c => (c ?? string.Empty).Trim())
                .FirstOrDefault(c => string.Equals(c, pedido, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// El código canónico de una rama existente de <c>ARBOL</c>, comparado
        /// sin espacios y sin distinguir mayúsculas. El juego es chico: se trae
        /// entero y se resuelve acá.
        /// </summary>
        internal static async Task<string?> RamaCanonicaAsync(SabioDbContext.SabioDbContext db, string? rama,
            CancellationToken ct)
        {
            // A blank branch name returns null, the same as a branch that doesn't exist, so
            // callers can't tell the two cases apart from the result alone.
            var buscada = (rama ?? string.Empty).Trim();
            if (buscada.Length == 0) return null;

            // The result is the trimmed stored code. For example, "general" finds a row stored as
            // "GENERAL   " and returns "GENERAL".
            var codigos = await db.Arbol.AsNoTracking().Select(a => a.Codigo).ToListAsync(ct);
            return codigos
                .Select(c => (c ?? string.Empty).Trim())
                .FirstOrDefault(c => string.Equals(c, buscada, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The new code is trimmed, cut to 10 characters and upper-cased before anything else, so
        /// it also labels failure results.
        /// </summary>
        public async Task<ConfiguracionOpResultDTO> CrearAsync(CasoUsoDTO dto, CancellationToken cancellationToken = default)
        {
            var codigo = Recortar(dto?.Codigo, LargoCodigo).ToUpperInvariant();
            var alias = Alias();
            // These checks run before validation, so a user without a company alias or permission
            // learns nothing about whether the data was valid.
            if (string.IsNullOrEmpty(alias))
                return ConfiguracionOpResultDTO.Fallo(codigo, "No se identificó la empresa del usuario.");

            var verif = await VerificarAsync(alias, UseCaseCasosUso, "ALTA", "dar de alta casos de uso");
            if (verif is not null) return ConfiguracionOpResultDTO.Fallo(codigo, verif);

            // ValidarCabecera also covers a null dto, so later dereferences of dto are reached
            // only with a value.
            var resultado = ValidarCabecera(dto, codigo, esAlta: true);
            if (resultado is not null) return ConfiguracionOpResultDTO.Fallo(codigo, resultado);

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // The duplicate test uses exact equality on the upper-cased code, with the comparison
            // semantics left to the database.
            if (await db.Usecase.AnyAsync(u => u.Codigo == codigo, cancellationToken))
                return ConfiguracionOpResultDTO.Fallo(codigo, $"El caso de uso {codigo} ya existe.");

            // A null result means the named parent doesn't exist. Self-reference, blank or equal
            // to the code, comes back as the code itself.
            var nodo = await NodoValidoAsync(db, dto.Nodo, codigo, cancellationToken);
            if (nodo is null)
                return ConfiguracionOpResultDTO.Fallo(codigo,
                    $"El padre {dto.Nodo!.Trim()} no existe como caso de uso. Dejalo vacío para que la fila se apunte a sí misma, que es lo que hace una pantalla autónoma.");

            // The parent is resolved first because an empty requested branch is inherited from the
            // parent's row.
            var (rama, erroresRama) = await ResolverRamaAsync(db, dto.Rama, nodo, codigo, cancellationToken);
            if (erroresRama is not null)
                return ConfiguracionOpResultDTO.Fallo(codigo, erroresRama);

            // Each optional field is cut to its column length, and a blank one is stored as null.
            // PARAME was already checked against its limit, so cutting it here only trims spaces.
            db.Usecase.Add(new UsecaseModel
            {
                Codigo = codigo,
                Descri = Recortar(dto.Descri, LargoDescri),
                Label = string.IsNullOrWhiteSpace(dto.Label) ? null : Recortar(dto.Label, LargoDescri),
                Esnodo = dto.EsNodo,
                Formul = string.IsNullOrWhiteSpace(dto.Formul) ? null : Recortar(dto.Formul, LargoDescri),
                Parame = string.IsNullOrWhiteSpace(dto.Parame) ? null : Recortar(dto.Parame, LargoParame),
                Rama = rama,
                Nodo = nodo,
                Bloque = dto.Bloque,
                Oculta = dto.Oculta,
                Image1 = string.IsNullOrWhiteSpace(dto.Image1) ? null : Recortar(dto.Image1, LargoDescri),
                Image2 = string.IsNullOrWhiteSpace(dto.Image2) ? null : Recortar(dto.Image2, LargoDescri),
                Webmnu = string.IsNullOrWhiteSpace(dto.Webmnu) ? null : Recortar(dto.Webmnu, LargoDescri),
                Weburl = string.IsNullOrWhiteSpace(dto.Weburl) ? null : Recortar(dto.Weburl, 100),
                Config = string.IsNullOrWhiteSpace(dto.Config) ? null : dto.Config
            });

            // The audit and the cache invalidation run only after a successful save. An audit
            // failure is logged and does not undo the new row.
            await db.SaveChangesAsync(cancellationToken);
            await AuditarAsync(db, UseCaseCasosUso, "ALTA", codigo, $"Alta del caso de uso {codigo}");
            await InvalidarMenuAsync(alias);

            // The message warns that a new use case is granted to no one, so it is visible only to
            // supervisors until permissions are assigned.
            return ConfiguracionOpResultDTO.Ok(codigo,
                $"{codigo} quedó creado sin otorgar a nadie: por ahora sólo lo ve un supervisor. "
                + "Hay que otorgarlo a los usuarios o grupos que lo necesiten.");
        }

        /// <summary>
        /// Edits a use case field by field against the snapshot the screen sent in Original,
        /// writing only the fields the user changed.
        /// </summary>
        public async Task<ConfiguracionOpResultDTO> ModificarAsync(CasoUsoCambioDTO dto,
            CancellationToken cancellationToken = default)
        {
            // Uses the same normalisation of the code as creation, so the lookup below starts from
            // an upper-cased, trimmed value.
            var codigo = Recortar(dto?.Codigo, LargoCodigo).ToUpperInvariant();
            var alias = Alias();
            if (string.IsNullOrEmpty(alias))
                return ConfiguracionOpResultDTO.Fallo(codigo, "No se identificó la empresa del usuario.");

            var verif = await VerificarAsync(alias, UseCaseCasosUso, "MODI", "modificar casos de uso");
            if (verif is not null) return ConfiguracionOpResultDTO.Fallo(codigo, verif);

            // The permission check comes before the null check, so a user without permission gets
            // that message even for an empty request.
            if (dto is null) return ConfiguracionOpResultDTO.Fallo(codigo, "Falta el caso de uso.");
            if (dto.Original is null) return ConfiguracionOpResultDTO.Fallo(codigo, SinOriginal);

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Matches the exact code first, then any code equal apart from case or padding, and
            // returns a tracked row.
            var fila = await FilaPorCodigoAsync(db, codigo, cancellationToken);
            if (fila is null)
                return ConfiguracionOpResultDTO.Fallo(codigo, $"No existe el caso de uso {codigo}.");

            // De aquí en más el código es el del registro hallado.
            codigo = fila.Codigo.Trim();
            // Self-references in the request, the snapshot and the row are all resolved against
            // this stored code, so "" and the code itself compare equal.
            var pedido = NormalizarCaso(dto, codigo);
            var original = NormalizarCaso(dto.Original, codigo);
            var enBase = NormalizarCaso(DesdeFila(fila), codigo);

            // Sólo lo que la pantalla mandó cambiado respecto de la foto que
            // tenía; lo demás no se graba.
            var diferencias = new Diferencias();
            // Each field is compared across the three snapshots. Example: the request has Descri
            // "B", the snapshot "A" and the row "C". The field counts as changed and as
            // overwriting someone else's edit, so Rechazo fails the edit. With request "A",
            // snapshot "A" and row "C", the field counts as unchanged and is reported as someone
            // else's edit that was kept.
            var cambiados = CamposCaso
                .Where(c => diferencias.Comparar(c.Nombre, c.Leer(pedido), c.Leer(original), c.Leer(enBase)))
                .ToList();
            // If nothing changed, the method returns success with an empty notice: no save, audit
            // or cache invalidation happens.
            if (cambiados.Count == 0)
                return ConfiguracionOpResultDTO.Ok(codigo, "");

            // The whole edit is refused when any changed field was also changed in the database
            // since the screen loaded, so no partial save happens.
            var rechazo = diferencias.Rechazo(codigo);
            if (rechazo is not null) return ConfiguracionOpResultDTO.Fallo(codigo, rechazo);

            // Los campos que no cambiaron quedan con lo que tiene la base; los
            // que cambiaron toman el valor pedido.
            var final = NormalizarCaso(DesdeFila(fila), codigo);
            foreach (var c in cambiados) c.Tomar(pedido, final);

            // Validation runs on the merged result, so a combination such as EsNodo set with a
            // Formul cleared by someone else is still caught.
            var errores = ValidarCabecera(final, codigo, esAlta: false);
            if (errores is not null) return ConfiguracionOpResultDTO.Fallo(codigo, errores);

            // The parent is looked up and checked for cycles only when the user changed it, so an
            // existing parent that no longer resolves does not block unrelated edits.
            if (cambiados.Any(c => c.Nombre == CampoNodo))
            {
                var nodo = await NodoValidoAsync(db, final.Nodo, codigo, cancellationToken);
                if (nodo is null)
                    return ConfiguracionOpResultDTO.Fallo(codigo, $"El padre {final.Nodo} no existe como caso de uso.");

                // Example: if A's parent is B and B's parent is VENTAS, making A the parent of
                // VENTAS would close the loop VENTAS, A, B, VENTAS, so the edit is refused.
                if (await FormaCicloAsync(db, codigo, nodo, cancellationToken))
                    return ConfiguracionOpResultDTO.Fallo(codigo, $"{nodo} depende de {codigo}: ponerlo como padre armaría un círculo.");

                // Replaces the requested spelling with the stored code.
                final.Nodo = nodo;
            }

            // Runs after the parent step, so an empty branch is inherited from the parent resolved
            // above.
            if (cambiados.Any(c => c.Nombre == CampoRama))
            {
                var (rama, erroresRama) = await ResolverRamaAsync(db, final.Rama, final.Nodo, codigo,
                    cancellationToken);
                if (erroresRama is not null)
                    return ConfiguracionOpResultDTO.Fallo(codigo, erroresRama);

                final.Rama = rama;
            }

            // Only the changed fields are written to the tracked row, so the save issues updates
            // for those columns alone.
            foreach (var c in cambiados) c.Grabar(final, fila);

            await db.SaveChangesAsync(cancellationToken);
            await AuditarAsync(db, UseCaseCasosUso, "MODI", codigo,
                $"Modificación del caso de uso {codigo}: {string.Join(", ", cambiados.Select(c => c.Nombre))}");
            await InvalidarMenuAsync(alias);

            // When someone else's changes were kept, that notice replaces the default reminder
            // about the cached menu.
            return ConfiguracionOpResultDTO.Ok(codigo, diferencias.AvisoAjenos() ?? "El menú se cachea: el cambio puede tardar en verse.");
        }

        /// <summary>
        /// The code is normalised the same way as in creation and edit, so a lower-case or padded
        /// code still finds its row.
        /// </summary>
        public async Task<ConfiguracionOpResultDTO> EliminarAsync(string codigo, CancellationToken cancellationToken = default)
        {
            codigo = Recortar(codigo, LargoCodigo).ToUpperInvariant();
            var alias = Alias();
            if (string.IsNullOrEmpty(alias))
                return ConfiguracionOpResultDTO.Fallo(codigo, "No se identificó la empresa del usuario.");

            var verif = await VerificarAsync(alias, UseCaseCasosUso, "ELIM", "eliminar casos de uso");
            if (verif is not null) return ConfiguracionOpResultDTO.Fallo(codigo, verif);

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);

            var fila = await FilaPorCodigoAsync(db, codigo, cancellationToken);
            if (fila is null)
                return ConfiguracionOpResultDTO.Fallo(codigo, $"No existe el caso de uso {codigo}.");
            codigo = fila.Codigo.Trim();

            // The count skips the row's own self-reference, so a standalone screen whose parent is
            // itself is not its own child.
            var hijos = await db.Usecase.CountAsync(u => u.Nodo == codigo && u.Codigo != codigo, cancellationToken);
            if (hijos > 0)
                return ConfiguracionOpResultDTO.Fallo(codigo, $"{codigo} es el padre de {hijos} caso(s) de uso. Reasignalos antes de eliminarlo.");

            // Con registros en LOGS la base no deja borrarlo.
            var auditados = await db.Logs.CountAsync(l => l.Casous == codigo, cancellationToken);
            if (auditados > 0)
                return ConfiguracionOpResultDTO.Fallo(codigo,
                    $"{codigo} tiene {auditados} registro(s) de auditoría y la base no deja borrarlo. "
                    + "Si ya no se usa, ocultalo o bloquealo.");

            // Direct and group grants are counted before the delete is saved, because the notice
            // reports them as removed with the row.
            var directos = await db.Perusuarios.CountAsync(p => p.Casous == codigo, cancellationToken);
            var grupos = await db.Pergrupo.CountAsync(p => p.Casous == codigo, cancellationToken);

            db.Usecase.Remove(fila);
            await db.SaveChangesAsync(cancellationToken);
            await AuditarAsync(db, UseCaseCasosUso, "ELIM", codigo, $"Baja del caso de uso {codigo}");
            await InvalidarMenuAsync(alias);

            // With no grants, the notice is null rather than an empty message.
            string? aviso = directos + grupos > 0
                ? $"Se quitaron también {directos} permiso(s) directo(s) y {grupos} de grupo que lo otorgaban."
                : null;
            return ConfiguracionOpResultDTO.Ok(codigo, aviso);
        }

        // ── Ramas ────────────────────────────────────────────────────

        public async Task<ConfiguracionOpResultDTO> CrearRamaAsync(RamaMenuDTO dto,
            CancellationToken cancellationToken = default)
        {
            // Branch codes are trimmed and cut to 20 characters but keep their case, unlike
            // use-case codes.
            var codigo = Recortar(dto?.Codigo, LargoRama);
            var alias = Alias();
            if (string.IsNullOrEmpty(alias))
                return ConfiguracionOpResultDTO.Fallo(codigo, "No se identificó la empresa del usuario.");

            var verif = await VerificarAsync(alias, UseCaseArbol, "ALTA", "dar de alta ramas del menú");
            if (verif is not null) return ConfiguracionOpResultDTO.Fallo(codigo, verif);

            if (string.IsNullOrEmpty(codigo))
                return ConfiguracionOpResultDTO.Fallo(codigo, "La rama necesita un código.");
            // The null-forgiving operator relies on the previous check: an empty code, which a
            // null dto produces, has already returned.
            if (string.IsNullOrWhiteSpace(dto!.Label))
                return ConfiguracionOpResultDTO.Fallo(codigo, "La rama necesita una etiqueta: es lo que se ve en el menú.");

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // The existence check ignores case and padding, so "Ventas" is refused when "VENTAS"
            // exists, and the message shows the stored spelling.
            var existente = await RamaCanonicaAsync(db, codigo, cancellationToken);
            if (existente is not null)
                return ConfiguracionOpResultDTO.Fallo(codigo, $"La rama {existente} ya existe.");

            // A new branch must hang from an existing one. The stored spelling of the parent is
            // written, not the requested one.
            var padre = await RamaCanonicaAsync(db, dto.Padre, cancellationToken);
            if (padre is null)
                return ConfiguracionOpResultDTO.Fallo(codigo,
                    string.IsNullOrWhiteSpace(dto.Padre) ? "Elegí de qué rama cuelga." : $"La rama padre {dto.Padre.Trim()} no existe.");

            // Oculta defaults to false when the request leaves it null. Orden is stored as sent,
            // including null.
            db.Arbol.Add(new ArbolModel
            {
                Codigo = codigo,
                Label = Recortar(dto.Label, LargoDescri),
                Padre = padre,
                Orden = dto.Orden,
                Oculta = dto.Oculta ?? false,
                Image1 = string.IsNullOrWhiteSpace(dto.Image1) ? null : Recortar(dto.Image1, LargoDescri),
                Edicio = string.IsNullOrWhiteSpace(dto.Edicio) ? null : Recortar(dto.Edicio, LargoRama)
            });

            await db.SaveChangesAsync(cancellationToken);
            await AuditarAsync(db, UseCaseArbol, "ALTA", codigo, $"Alta de la rama {codigo}");
            await InvalidarMenuAsync(alias);

            return ConfiguracionOpResultDTO.Ok(codigo, "");
        }

        /// <summary>
        /// Edits a branch field by field against the snapshot in Original. A null request field
        /// leaves the stored value alone.
        /// </summary>
        public async Task<ConfiguracionOpResultDTO> ModificarRamaAsync(RamaMenuCambioDTO dto,
            CancellationToken cancellationToken = default)
        {
            var codigo = Recortar(dto?.Codigo, LargoRama);
            var alias = Alias();
            if (string.IsNullOrEmpty(alias))
                return ConfiguracionOpResultDTO.Fallo(codigo, "No se identificó la empresa del usuario.");

            var verif = await VerificarAsync(alias, UseCaseArbol, "MODI", "modificar ramas del menú");
            if (verif is not null) return ConfiguracionOpResultDTO.Fallo(codigo, verif);

            // The label is mandatory on every edit, so a request must resend it even when it is
            // unchanged.
            if (string.IsNullOrWhiteSpace(dto!.Label))
                return ConfiguracionOpResultDTO.Fallo(codigo, "La rama necesita una etiqueta: es lo que se ve en el menú.");
            if (dto.Original is null)
                return ConfiguracionOpResultDTO.Fallo(codigo, SinOriginal);

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // The branch is first resolved case-insensitively to its stored code, then loaded
            // tracked by that exact code so the changes can be saved.
            var canonico = await RamaCanonicaAsync(db, codigo, cancellationToken);
            var rama = canonico is null
                ? null
                : await db.Arbol.FirstOrDefaultAsync(a => a.Codigo == canonico, cancellationToken);
            if (rama is null)
                return ConfiguracionOpResultDTO.Fallo(codigo, $"No existe la rama {codigo}.");

            // El pedido se recorta igual que la foto y la fila, para
            // compararlos en los mismos términos.
            codigo = canonico;
            var original = dto.Original!;
            // The root is the branch whose parent is itself. For the root the requested parent is
            // forced to null, and with nuloNoToca the parent is then never counted as changed.
            var soyRaiz = string.Equals(rama.Padre?.Trim(), codigo, StringComparison.Ordinal);
            var label = Recortar(dto.Label, LargoDescri);
            var padrePedido = soyRaiz || dto.Padre is null ? null : Recortar(dto.Padre, LargoRama);
            // Null means "leave as is" for the icon and the edition. An empty string is a real
            // change and is stored as null below.
            var image1 = dto.Image1 is null ? null : Recortar(dto.Image1, LargoDescri);
            var edicio = dto.Edicio is null ? null : Recortar(dto.Edicio, LargoRama);

            var diferencias = new Diferencias();
            // The label comparison has no nuloNoToca, but the label was already checked as
            // non-blank, so it always takes part in the comparison.
            var cambiaLabel = diferencias.Comparar("la etiqueta",
                label, Recortar(original.Label, LargoDescri), Recortar(rama.Label, LargoDescri));
            // Un nulo en el pedido no toca el valor que hay.
            var cambiaPadre = diferencias.Comparar("de qué rama cuelga",
                padrePedido, Recortar(original.Padre, LargoRama), Recortar(rama.Padre, LargoRama),
                nuloNoToca: true);
            var cambiaOrden = diferencias.Comparar("el orden",
                dto.Orden, original.Orden, rama.Orden,
                nuloNoToca: true);
            // A stored null and a false in the snapshot both read as false, so they never count as
            // someone else's change.
            var cambiaOculta = diferencias.Comparar("oculta", dto.Oculta, original.Oculta ?? false, rama.Oculta ?? false,
                nuloNoToca: true);
            var cambiaImage1 = diferencias.Comparar("el ícono",
                image1, Recortar(original.Image1, LargoDescri), Recortar(rama.Image1, LargoDescri),
                nuloNoToca: true);
            var cambiaEdicio = diferencias.Comparar("la edición",
                edicio, Recortar(original.Edicio, LargoRama), Recortar(rama.Edicio, LargoRama),
                nuloNoToca: true);

            // With no changed fields the method returns success without saving, auditing or
            // invalidating the caches.
            if (diferencias.SinCambios)
                return ConfiguracionOpResultDTO.Ok(codigo, "");

            var rechazo = diferencias.Rechazo(codigo);
            if (rechazo is not null) return ConfiguracionOpResultDTO.Fallo(codigo, rechazo);

            if (cambiaPadre)
            {
                // A requested parent that doesn't exist is refused only here, once it has been
                // counted as changed.
                var padre = await RamaCanonicaAsync(db, padrePedido, cancellationToken);
                if (padre is null)
                    return ConfiguracionOpResultDTO.Fallo(codigo, $"La rama padre {padrePedido} no existe.");

                // Example: with X under ROOT and Y under X, moving X under Y walks Y, X and finds
                // X, so the edit is refused.
                if (await RamaFormaCicloAsync(db, codigo, padre, cancellationToken))
                    return ConfiguracionOpResultDTO.Fallo(codigo, $"{padre} cuelga de {codigo}: ponerla como padre dejaría el menú dando vueltas.");

                rama.Padre = padre;
            }
            if (cambiaLabel) rama.Label = label;
            if (cambiaOrden) rama.Orden = dto.Orden;
            if (cambiaOculta) rama.Oculta = dto.Oculta;
            // The null-forgiving operator relies on Comparar with nuloNoToca: a null image1 is
            // never counted as changed, so image1 has a value here.
            if (cambiaImage1) rama.Image1 = image1!.Length == 0 ? null : image1;
            if (cambiaEdicio) rama.Edicio = edicio!.Length == 0 ? null : edicio;

            await db.SaveChangesAsync(cancellationToken);
            // The audit lists the display names of every changed field, for example "la etiqueta,
            // el orden".
            await AuditarAsync(db, UseCaseArbol, "MODI", codigo, $"Modificación de la rama {codigo}: {string.Join(", ", diferencias.Cambiados)}");
            await InvalidarMenuAsync(alias);

            return ConfiguracionOpResultDTO.Ok(codigo, diferencias.AvisoAjenos());
        }

        /// <summary>
        /// Deletes a branch only when it is not the root and has no child branches and no use
        /// cases.
        /// </summary>
        public async Task<ConfiguracionOpResultDTO> EliminarRamaAsync(string codigo, CancellationToken cancellationToken = default)
        {
            codigo = Recortar(codigo, LargoRama);
            var alias = Alias();
            if (string.IsNullOrEmpty(alias))
                return ConfiguracionOpResultDTO.Fallo(codigo, "No se identificó la empresa del usuario.");

            var verif = await VerificarAsync(alias, UseCaseArbol, "ELIM", "eliminar ramas del menú");
            if (verif is not null) return ConfiguracionOpResultDTO.Fallo(codigo, verif);

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);

            var canonico = await RamaCanonicaAsync(db, codigo, cancellationToken);
            var existente = canonico is null
                ? null
                : await db.Arbol.FirstOrDefaultAsync(a => a.Codigo == canonico, cancellationToken);
            if (existente is null)
                return ConfiguracionOpResultDTO.Fallo(codigo, $"No existe la rama {codigo}.");
            codigo = canonico!;

            if (string.Equals(existente.Padre?.Trim(), codigo, StringComparison.Ordinal))
                return ConfiguracionOpResultDTO.Fallo(codigo, $"{codigo} es la raíz del menú: no se puede eliminar.");

            // The self-reference is excluded, so the branch does not count as its own child.
            var hijas = await db.Arbol.CountAsync(a => a.Padre == codigo && a.Codigo != codigo, cancellationToken);
            if (hijas > 0)
                return ConfiguracionOpResultDTO.Fallo(codigo, $"De {codigo} cuelgan {hijas} rama(s). Movelas o eliminalas primero.");

            // Cases are matched on the exact stored RAMA value.
            var casos = await db.Usecase.CountAsync(u => u.Rama == codigo, cancellationToken);
            if (casos > 0)
                return ConfiguracionOpResultDTO.Fallo(codigo, $"{codigo} tiene {casos} caso(s) de uso. Movelos a otra rama primero.");

            db.Arbol.Remove(existente);
            await db.SaveChangesAsync(cancellationToken);
            await AuditarAsync(db, UseCaseArbol, "ELIM", codigo, $"Baja de la rama {codigo}");
            await InvalidarMenuAsync(alias);

            return ConfiguracionOpResultDTO.Ok(codigo, null);
        }

        // ── Visibilidad en web ───────────────────────────────────────
        // Marca WEBURL para ocultar en la web las pantallas, o la quita para
        // volver a mostrarlas.

        /// <inheritdoc />
        public async Task<ConfiguracionOpResultDTO> OcultarRamaEnWebAsync(string codigo, bool ocultar,
            CancellationToken cancellationToken = default)
        {
            // Like the other branch operations, the code keeps its case and is only trimmed and
            // cut to 20 characters.
            codigo = Recortar(codigo, LargoRama);
            var alias = Alias();
            if (string.IsNullOrEmpty(alias))
                return ConfiguracionOpResultDTO.Fallo(codigo, "No se identificó la empresa del usuario.");

            var verif = await VerificarAsync(alias, UseCaseCasosUso, "MODI", "modificar casos de uso");
            if (verif is not null) return ConfiguracionOpResultDTO.Fallo(codigo, verif);

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // La rama y todas las que cuelgan de ella, directa o no: un
            // interruptor que no llegara hasta el fondo dejaría pantallas a la
            // vista.
            var canonico = await RamaCanonicaAsync(db, codigo, cancellationToken);
            if (canonico is null)
                return ConfiguracionOpResultDTO.Fallo(codigo, $"No existe la rama {codigo}.");
            codigo = canonico;

            // The set covers the whole subtree, so hiding a branch also hides the screens in its
            // nested branches.
            var ramas = await RamaYDescendientesAsync(db, codigo, cancellationToken);
            // The label is read only for the audit and version titles. When it is missing, the
            // code is used instead.
            var etiqueta = (await db.Arbol.AsNoTracking()
                .Where(a => a.Codigo == codigo)
                .Select(a => a.Label)
                .FirstOrDefaultAsync(cancellationToken))?.Trim();

            // Screens with their own WEBURL are not overwritten here, because reemplazarOtroValor
            // is false. They are counted and reported as left untouched.
            return await MarcarEnWebAsync(db, alias, codigo,
                async (d, ct) =>
                {
                    // Only menu items (ESNODO true) are loaded, then filtered in memory by trimmed
                    // branch code. The set compares with Ordinal, so matching is case-sensitive.
                    var todos = await d.Usecase.Where(u => u.Esnodo == true).ToListAsync(ct);
                    return todos.Where(u => ramas.Contains((u.Rama ?? string.Empty).Trim())).ToList();
                },
                ocultar, reemplazarOtroValor: false,
                n => $"{(ocultar ? "Ocultar" : "Mostrar")} en la web {n} pantallas de la carpeta {(string.IsNullOrEmpty(etiqueta) ? codigo : etiqueta)}",
                cancellationToken);
        }

        /// <inheritdoc />
        public async Task<ConfiguracionOpResultDTO> OcultarEnWebAsync(IReadOnlyList<string> codigos, bool ocultar,
            CancellationToken cancellationToken = default)
        {
            var alias = Alias();
            if (string.IsNullOrEmpty(alias))
                return ConfiguracionOpResultDTO.Fallo(string.Empty, "No se identificó la empresa del usuario.");

            var verif = await VerificarAsync(alias, UseCaseCasosUso, "MODI", "modificar casos de uso");
            if (verif is not null) return ConfiguracionOpResultDTO.Fallo(string.Empty, verif);

            // Codes are trimmed, blanks dropped and duplicates merged ignoring case. For example,
            // ["a", "A", " "] becomes one request.
            var pedidos = (codigos ?? Array.Empty<string>())
                .Select(c => (c ?? string.Empty).Trim())
                .Where(c => c.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (pedidos.Count == 0)
                return ConfiguracionOpResultDTO.Fallo(string.Empty, "No vino ninguna pantalla.");

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var encontradas = 0;
            // Explicitly selected screens are marked even when they carry their own WEBURL,
            // because reemplazarOtroValor is true.
            var resultado = await MarcarEnWebAsync(db, alias, $"{pedidos.Count} pantallas",
                async (d, ct) =>
                {
                    var todos = await d.Usecase.Where(u => u.Esnodo == true).ToListAsync(ct);
                    var filas = todos.Where(u => pedidos.Contains((u.Codigo ?? string.Empty).Trim())).ToList();
                    // Captured by the loader and reset on every attempt, so after a retry it
                    // reflects the last load.
                    encontradas = filas.Count;
                    return filas;
                },
                ocultar, reemplazarOtroValor: true,
                n => $"{(ocultar ? "Ocultar" : "Mostrar")} en la web {n} pantallas",
                cancellationToken);

            // Codes that are not menu items, or no longer exist, count as skipped. For example, 5
            // requested and 3 found gives a notice that 2 were skipped.
            var salteadas = pedidos.Count - encontradas;
            if (resultado.Success && salteadas > 0)
                resultado.Aviso = $"{resultado.Aviso} {salteadas} ya no existen como pantalla y se saltearon.".Trim();
            return resultado;
        }

        /// <summary>
        /// Aplica la marca a las filas que devuelve <paramref name="cargar"/>,
        /// la audita y versiona, e invalida la caché del menú. Si la estrategia
        /// de ejecución reintenta, las filas se vuelven a cargar y a contar.
        /// </summary>
        private async Task<ConfiguracionOpResultDTO> MarcarEnWebAsync(SabioDbContext.SabioDbContext db, string alias,
            string clave, Func<SabioDbContext.SabioDbContext, CancellationToken, Task<List<UsecaseModel>>> cargar,
            bool ocultar, bool reemplazarOtroValor, Func<int, string> titulo, CancellationToken ct)
        {
            // Availability of versioning is checked once, outside the retried block.
            var conVersion = await _versiones.DisponibleAsync(db, ct);
            var cambiados = 0;
            var conWeburlPropia = 0;
            int? numeroVersion = null;

            // The execution strategy may run this block more than once. Clearing the change
            // tracker and resetting the counters keeps a retry from stacking changes or counts
            // from a failed attempt.
            await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                db.ChangeTracker.Clear();
                cambiados = 0;
                conWeburlPropia = 0;
                numeroVersion = null;

                // The row changes, the version record and the audit entry run in one transaction,
                // so the version and the changes are committed together.
                await using var tx = await db.Database.BeginTransactionAsync(ct);

                foreach (var fila in await cargar(db, ct))
                {
                    // Each loaded row falls into one of four outcomes: left alone because of its
                    // own URL, already in the requested state, marked, or unmarked.
                    var tieneMarca = UseCaseVisibilidadWeb.OcultaEnWeb(fila.Weburl);

                    // En «mostrar» una URL propia no se pisa: sólo se borra la
                    // marca. En «ocultar» tampoco, salvo que se haya pedido
                    // con reemplazarOtroValor.
                    if (ocultar && !tieneMarca && !string.IsNullOrWhiteSpace(fila.Weburl) && !reemplazarOtroValor)
                    {
                        conWeburlPropia++;
                        continue;
                    }

                    // Already in the requested state. For example, hiding a row that already has
                    // the marker changes nothing.
                    if (tieneMarca == ocultar)
                        continue;

                    // Showing clears WEBURL completely. Only rows that carried the marker reach
                    // this line in "show" mode.
                    fila.Weburl = ocultar ? "OCULTA-EN-WEB" : null;
                    cambiados++;
                }

                // With no changes the transaction is left without a commit and no version is
                // recorded.
                if (cambiados == 0)
                    return;

                VersionEnCurso? version = null;
                // Con una sola fila no se abre versión.
                if (conVersion && cambiados >= 2)
                {
                    version = new VersionEnCurso
                    {
                        Tipo = "USECASE",
                        CasoDeUso = UseCaseCasosUso,
                        Titulo = titulo(cambiados),
                        Cantidad = cambiados
                    };
                }
                version?.Tablas.Add("USECASE");
                // The version is annotated before the save and recorded after it, inside the same
                // transaction. Its number is then passed to the audit entry, so the change can be
                // undone from the versions screen.
                version?.Anotar(db);

                await db.SaveChangesAsync(ct);

                if (version is not null)
                    numeroVersion = await _versiones.GrabarAsync(alias, db, version, ct);

                // AuditarAsync catches its own failures, so a failed audit does not stop the
                // commit.
                await AuditarAsync(db, UseCaseCasosUso, "MODI", clave, titulo(cambiados), numeroVersion);
                await tx.CommitAsync(ct);
            });

            // These counters hold the values from the final, successful attempt.
            if (cambiados == 0)
            {
                return ConfiguracionOpResultDTO.Ok(clave, conWeburlPropia > 0
                    ? $"No había nada para cambiar. {conWeburlPropia} ítem(s) tienen otro valor en WEBURL y no se tocaron."
                    : "No había nada para cambiar.");
            }

            // The caches are invalidated only after a commit that changed at least one row.
            await InvalidarMenuAsync(alias);

            var aviso = $"{cambiados} ítem(s) {(ocultar ? "ocultos" : "visibles de nuevo")} en la web.";
            if (conWeburlPropia > 0)
                aviso += $" {conWeburlPropia} tienen otro valor en WEBURL y no se tocaron.";
            if (numeroVersion.HasValue)
                aviso += $" Quedó como versión #{numeroVersion!.Value}: se deshace desde Versiones.";

            var resultado = ConfiguracionOpResultDTO.Ok(clave, aviso);
            // The version number is also returned in the result, so the caller can offer to undo
            // the change.
            resultado.Version = numeroVersion;
            return resultado;
        }

        /// <summary>
        /// La rama y los códigos colgados de ella, directa o indirectamente. El
        /// juego es chico: se trae entero.
        /// </summary>
        private static async Task<HashSet<string>> RamaYDescendientesAsync(SabioDbContext.SabioDbContext db, string rama,
            CancellationToken ct)
        {
            // All rows are loaded at once. Null codes and parents become empty strings, then
            // trimmed, before the children lookup is built.
            var registros = await db.Arbol.AsNoTracking()
                .Select(a => new { Codigo = a.Codigo ?? string.Empty, Padre = a.Padre ?? string.Empty })
                .ToListAsync(ct);

            var hijos = registros
                .Select(a => (Codigo: a.Codigo.Trim(), Padre: a.Padre.Trim()))
                .Where(a => a.Codigo != a.Padre)
                .ToLookup(a => a.Padre, a => a.Codigo, StringComparer.Ordinal);

            // Breadth-first walk from the requested branch. Example: with ROOT under ROOT, X under
            // ROOT and Y under X, starting from X gives {X, Y}. The Add check keeps a repeated
            // child from being queued twice, so a loop in the data can't spin forever.
            var encontrados = new HashSet<string>(StringComparer.Ordinal) { rama };
            var cola = new Queue<string>();
            cola.Enqueue(rama);

            while (cola.Count > 0)
            {
                foreach (var hijo in hijos[cola.Dequeue()])
                {
                    if (encontrados.Add(hijo)) cola.Enqueue(hijo);
                }
            }

            return encontrados;
        }

        /// <summary>
        /// El menú se cachea: sin esto un cambio recién hecho no se ve hasta que
        /// vence la caché. Se invalidan el árbol, los nodos y los permisos.
        /// </summary>
        private async Task InvalidarMenuAsync(string alias)
        {
            // Invalidates the branch, node and permission caches for the alias, in that order,
            // awaiting each one.
            await _sistemaConfigService.InvalidateArbolCacheAsync(alias);
            await _sistemaConfigService.InvalidateNodosCacheAsync(alias);
            await _sistemaConfigService.InvalidatePermisosCacheAsync(alias);
        }

        /// <summary>
        /// La fila por su código exacto; si no, la que difiere sólo en
        /// mayúsculas o espacios.
        /// </summary>
        private static async Task<UsecaseModel?> FilaPorCodigoAsync(SabioDbContext.SabioDbContext db, string codigo,
            CancellationToken ct)
        {
            // The exact match is tried first, so the full-table load below runs only when the code
            // differs in case or padding.
            var exacta = await db.Usecase.FirstOrDefaultAsync(u => u.Codigo == codigo, ct);
            if (exacta is not null) return exacta;

            var codigos = await db.Usecase.AsNoTracking().Select(u => u.Codigo).ToListAsync(ct);
            var real = codigos.FirstOrDefault(c => string.Equals((c ?? string.Empty).Trim(), codigo, StringComparison.OrdinalIgnoreCase));
            // The row is queried again by its real stored code, padding included, so the returned
            // entity is tracked and can be updated or removed.
            return real is null ? null : await db.Usecase.FirstOrDefaultAsync(u => u.Codigo == real, ct);
        }

        /// <summary>
        /// ¿Hacer a <paramref name="nodoNuevo"/> padre de <paramref name="codigo"/>
        /// deja un ciclo? Se recorren los padres a partir del candidato: si uno
        /// es el caso que se está cambiando, la cadena es circular. Apuntarse a
        /// sí mismo no es un ciclo. El recorrido es en memoria, sobre el mapa
        /// código → padre de toda la tabla.
        /// </summary>
        private static async Task<bool> FormaCicloAsync(SabioDbContext.SabioDbContext db, string codigo,
            string nodoNuevo, CancellationToken ct)
        {
            // A parent equal to the case's own code makes the case standalone, which is not a
            // cycle.
            if (string.Equals(nodoNuevo, codigo, StringComparison.OrdinalIgnoreCase))
                return false;

            var filas = await db.Usecase.AsNoTracking()
                .Select(u => new { u.Codigo, u.Nodo })
                .ToListAsync(ct);
            // Duplicate codes that differ only in case or padding keep the first row's parent.
            var padres = filas
                .GroupBy(u => (u.Codigo ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => (g.First().Nodo ?? string.Empty).Trim(),
                    StringComparer.OrdinalIgnoreCase);

            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var actual = nodoNuevo;
            // Walks up from the proposed parent. Reaching the edited code means a cycle. A code
            // missing from the map, or one that is its own parent, ends the chain without a cycle.
            // A code seen twice means a loop elsewhere in the data, which ends the walk with
            // false.
            while (vistos.Add(actual))
            {
                if (string.Equals(actual, codigo, StringComparison.OrdinalIgnoreCase)) return true;
                if (!padres.TryGetValue(actual, out var padre)) return false;
                if (string.Equals(padre, actual, StringComparison.OrdinalIgnoreCase)) return false;
                actual = padre;
            }
            return false;
        }

        /// <summary>
        /// Lo mismo que <see cref="FormaCicloAsync"/> sobre el árbol: hacer a
        /// <paramref name="padreNuevo"/> padre de <paramref name="codigo"/> deja
        /// un ciclo si el candidato ya cuelga de él directa o indirectamente.
        /// </summary>
        private static async Task<bool> RamaFormaCicloAsync(SabioDbContext.SabioDbContext db, string codigo,
            string padreNuevo, CancellationToken ct)
        {
            var registros = await db.Arbol.AsNoTracking()
                .Select(a => new { Codigo = a.Codigo ?? string.Empty, Padre = a.Padre ?? string.Empty })
                .ToListAsync(ct);

            // Unlike FormaCicloAsync, codes here are compared exactly after trimming, with no case
            // folding, matching the Ordinal comparisons used elsewhere for branches.
            var padres = registros
                .Select(a => (Codigo: a.Codigo.Trim(), Padre: a.Padre.Trim()))
                .GroupBy(a => a.Codigo, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Padre, StringComparer.Ordinal);

            var vistos = new HashSet<string>(StringComparer.Ordinal);
            var actual = padreNuevo;
            // Example: with ROOT under ROOT, X under ROOT and Y under X, moving X under Y walks Y,
            // X and reports a cycle. Moving Y under ROOT walks ROOT, which is its own parent, and
            // reports none.
            while (vistos.Add(actual))
            {
                if (string.Equals(actual, codigo, StringComparison.Ordinal)) return true;
                if (!padres.TryGetValue(actual, out var padre)) return false;
                if (string.Equals(padre, actual, StringComparison.Ordinal)) return false;
                actual = padre;
            }
            return false;
        }

        /// <summary>
        /// La rama del caso: la pedida, si existe en el árbol; si viene vacía,
        /// la del padre.
        /// </summary>
        /// <returns>
        /// El código canónico, o el mensaje de rechazo a devolver.
        /// </returns>
        private static async Task<(string Codigo, string? Error)> ResolverRamaAsync(SabioDbContext.SabioDbContext db,
            string? pedida, string nodo, string codigo, CancellationToken ct)
        {
            // A branch given explicitly must exist. The result is its stored spelling.
            var texto = Recortar(pedida, LargoRama);
            if (texto.Length > 0)
            {
                var existente = await RamaCanonicaAsync(db, texto, ct);
                return existente is null
                    ? (string.Empty, $"La rama {texto} no existe en el árbol del menú. Un nodo colgado de una rama inexistente no se dibuja.")
                    : (existente, null);
            }

            // An empty branch is inherited from the parent's row. A self-parented case has nothing
            // to inherit from and falls through to the error.
            if (!string.Equals(nodo, codigo, StringComparison.OrdinalIgnoreCase))
            {
                // The parent is matched on the exact code. Both callers pass a parent already
                // resolved to its stored spelling.
                var heredada = await db.Usecase.AsNoTracking()
                    .Where(u => u.Codigo == nodo)
                    .Select(u => u.Rama)
                    .FirstOrDefaultAsync(ct);
                // An inherited branch is taken as stored in the parent row, trimmed, without
                // checking that it exists in ARBOL.
                if (!string.IsNullOrWhiteSpace(heredada)) return (heredada.Trim(), null);
            }

            // On failure the code is an empty string, and callers check Error before using it.
            return (string.Empty, "Elegí la rama a la que pertenece.");
        }

        // Cada campo con su lectura, su copia al caso final y su escritura en la fila.
        private static readonly CampoCaso[] CamposCaso =
        {
            new CampoCaso("la descripción", d => d.Descri, (p, f) => f.Descri = p.Descri,
                (d, f) => f.Descri = d.Descri),
            new CampoCaso("la etiqueta", d => d.Label, (p, f) => f.Label = p.Label,
                (d, f) => f.Label = d.Label),
            new CampoCaso("el tipo (ítem de menú o permiso)", d => d.EsNodo,
                (p, f) => f.EsNodo = p.EsNodo, (d, f) => f.Esnodo = d.EsNodo),
            new CampoCaso("el formulario", d => d.Formul, (p, f) => f.Formul = p.Formul,
                (d, f) => f.Formul = d.Formul),
            new CampoCaso("el PARAME", d => d.Parame, (p, f) => f.Parame = p.Parame,
                (d, f) => f.Parame = d.Parame),
            new CampoCaso(CampoRama, d => d.Rama, (p, f) => f.Rama = p.Rama,
                (d, f) => f.Rama = d.Rama),
            new CampoCaso(CampoNodo, d => d.Nodo, (p, f) => f.Nodo = p.Nodo,
                (d, f) => f.Nodo = d.Nodo),
            new CampoCaso("el bloqueo", d => d.Bloque, (p, f) => f.Bloque = p.Bloque,
                (d, f) => f.Bloque = d.Bloque),
            new CampoCaso("oculto en el menú", d => d.Oculta, (p, f) => f.Oculta = p.Oculta,
                (d, f) => f.Oculta = d.Oculta),
            new CampoCaso("el ícono", d => d.Image1, (p, f) => f.Image1 = p.Image1,
                (d, f) => f.Image1 = d.Image1),
            new CampoCaso("IMAGE2", d => d.Image2, (p, f) => f.Image2 = p.Image2,
                (d, f) => f.Image2 = d.Image2),
            new CampoCaso("WEBMNU", d => d.Webmnu, (p, f) => f.Webmnu = p.Webmnu,
                (d, f) => f.Webmnu = d.Webmnu),
            new CampoCaso("WEBURL", d => d.Weburl, (p, f) => f.Weburl = p.Weburl,
                (d, f) => f.Weburl = d.Weburl),
            new CampoCaso("CONFIG", d => d.Config, (p, f) => f.Config = p.Config,
                (d, f) => f.Config = d.Config),
        };

        /// <summary>
        /// Leer extracts the field from a snapshot. Tomar copies it from the request into the
        /// merged case, and Grabar writes it from the merged case to the tracked row.
        /// </summary>
        private sealed record CampoCaso(
            string Nombre,
            Func<CasoUsoDTO, object?> Leer,
            Action<CasoUsoDTO, CasoUsoDTO> Tomar,
            Action<CasoUsoDTO, UsecaseModel> Grabar);

        /// <summary>
        /// Compara lo pedido con la foto que tenía la pantalla y con lo que hay
        /// en la base: lo cambiado, lo que otro cambió y se pisaría, y lo que
        /// otro cambió sin chocar.
        /// </summary>
        private sealed class Diferencias
        {
            /// <summary>
            /// Public because the branch edit uses it to list the changed fields in the audit
            /// entry.
            /// </summary>
            public List<string> Cambiados { get; } = new();
            private List<string> Pisados { get; } = new();
            private List<string> Ajenos { get; } = new();

            public bool SinCambios => Cambiados.Count == 0;

            public bool Comparar(string nombre, object? pedido, object? foto, object? enBase, bool nuloNoToca = false)
            {
                // With nuloNoToca, a null request means "leave as is" and is never a change.
                // Without it, null is compared like any other value, so clearing a field counts as
                // a change.
                var cambia = (pedido is not null || !nuloNoToca) && !object.Equals(pedido, foto);
                if (cambia)
                {
                    Cambiados.Add(nombre);
                    // Changed by the user and also changed in the database since the snapshot:
                    // saving would overwrite someone else's edit.
                    if (!object.Equals(foto, enBase))
                        Pisados.Add(nombre);
                }
                else if (!object.Equals(foto, enBase))
                {
                    // Not changed by the user but changed in the database: kept and reported as
                    // someone else's edit. With nuloNoToca this also covers a null request over a
                    // field that someone else changed.
                    Ajenos.Add(nombre);
                }
                return cambia;
            }

            public string? Rechazo(string codigo)
            {
                // Null when no changed field conflicts, so callers can return the message
                // directly.
                if (Pisados.Count == 0) return null;
                return $"Mientras lo tenías abierto alguien cambió {string.Join(", ", Pisados)} de {codigo} "
                       + "(desde el escritorio, otra pantalla o el agente). No se grabó nada para no pisarlo: recargá la pantalla y volvé a hacer tu cambio.";
            }

            public string? AvisoAjenos()
            {
                // Null when no one else changed anything. ModificarAsync then falls back to its
                // cache reminder.
                if (Ajenos.Count == 0) return null;
                return "Guardado. Se respetó lo que otro cambió mientras tanto en " + string.Join(", ", Ajenos) + ".";
            }
        }
    }
}
