/*
 * Builds configuration draft "cards" from chat, checks read permission before returning parameter
 * details, and publishes, resumes and applies those cards. Rows are built per session in the
 * preview store (_previa). They are published to the proposal store (_propuestas) under the claims
 * alias, the user, the kind "configuracion" and a card id. RetomarDraft and AplicarDraftAsync
 * first reload a stored card into the session through PonerVigente; applying then runs on that
 * session. The menu-branch proposals check the database before adding a row with a fingerprint to
 * the session draft. OrdenDeAplicar gives the sort key that decides the order in which rows are
 * applied.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.Services.Comprobantes;
using SabioAPI.RalbeTia;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Armado de la configuración desde el chat, para la pestaña Configuración.
/// </summary>
public sealed partial class ConfiguracionIAService : ServiceErrorBase, IConfiguracionIAService
{
    /// <summary>
    /// Stores the dependencies. The service provider is kept so that PuedeLeerAsync can look up
    /// IHttpContextAccessor on each call; with no registration it gets null instead of failing
    /// here.
    /// </summary>
    public ConfiguracionIAService(
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService,
        ICasosUsoAdminService casosUsoAdmin,
        IParametrosAdminService parametrosAdmin,
        ConfiguracionIAPreviaStore previa,
        RalbeTiaPropuestaStore propuestas,
        PlanIAStore planes,
        IServiceProvider services)
    {
        _services = services;
        _db = sabioDbContextFactory;
        _config = sistemaConfigService;
        _casosUsoAdmin = casosUsoAdmin;
        _parametrosAdmin = parametrosAdmin;
        _previa = previa;
        _propuestas = propuestas;
        _planes = planes;
    }

    /// <summary>
    /// La aclaración de la herramienta para cuando el permiso no alcanza.
    /// </summary>
    private static string SinLectura(string codigo, string que)
        => $"Su usuario no tiene permiso para ver {que} (caso de uso {codigo}).";

    /// <summary>
    /// Si este usuario puede leer con ese permiso: mira el alias de los
    /// claims y, si no viene, el de los datos.
    /// </summary>
    private async Task<bool> PuedeLeerAsync(string aliasDatos, string permiso)
    {
        // GetService returns null when no accessor is registered, and the null-conditional then
        // passes a null HttpContext.
        var alias = ApiUseCaseAuthorization.GetAliasFromClaims(
            _services.GetService<IHttpContextAccessor>()?.HttpContext);
        // The alias from the claims takes priority; the data alias is used only when the claims
        // alias is null, empty or whitespace.
        return await _config.TienePermisoAsync(
            string.IsNullOrWhiteSpace(alias) ? aliasDatos : alias, permiso);
    }

    /// <summary>
    /// El detalle de un parámetro general, o null si falta el dato o el
    /// usuario no puede ver parámetros.
    /// </summary>
    public async Task<ParametroGeneralDetalleDTO?> RadiografiaParametroAsync(string alias, string codigo, CancellationToken ct)
    {
        // Normalizes the code first: null becomes empty, then it is trimmed and upper-cased, so "
        // pr01 " is looked up as "PR01".
        codigo = (codigo ?? string.Empty).Trim().ToUpperInvariant();
        // A blank alias or code returns null without opening a database context.
        if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrEmpty(codigo))
            return null;
        // A denied permission also returns null, so the result alone does not tell a denial apart
        // from missing input.
        var puedeVer = await PuedeLeerAsync(alias, PermisoVerParametros);
        if (!puedeVer)
            return null;

        // A context is opened for the requested alias and disposed asynchronously when the method
        // returns.
        await using var db = _db.CreateDbContext(alias);
        return await ParametrosAdminService.LeerDetalleAsync(db, codigo, ct);
    }

    /// <summary>
    /// Los campos de un parámetro que guardan una clave y no se muestran.
    /// </summary>
    internal static HashSet<string> CamposSecretos(IClavesAutorizacionService? claves, string codigo, string descri)
    {
        // The comparer ignores case, so "texto1" and "TEXTO1" count as one field.
        var campos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The keys service is optional; when present, the property it reports for the trimmed code
        // is added in upper case.
        var propiedad = claves?.PropiedadDeClave((codigo ?? string.Empty).Trim());
        if (!string.IsNullOrWhiteSpace(propiedad))
            campos.Add(propiedad.ToUpperInvariant());
        // The description and the catalog name are joined with a space and normalized; if the
        // catalog does not find the code, only the description remains. A match on any of the
        // three fragments below marks TEXTO1 as secret.
        var texto = Normalizar((descri ?? string.Empty) + " " + ConfiguracionCatalogo.Buscar(codigo)?.Nombre);
        if (texto.Contains("clave", StringComparison.Ordinal)
            || texto.Contains("contrasen", StringComparison.Ordinal)
            || texto.Contains("password", StringComparison.Ordinal))
            campos.Add("TEXTO1");
        // Can be empty when neither rule matches.
        return campos;
    }

    /// <summary>
    /// Separa el PARAME de un caso de uso (grupos con '|', pares con ',' y
    /// clave=valor) en sus parámetros.
    /// </summary>
    private static List<CasoUsoParametroDTO> PartirParame(string parame)
    {
        var lista = new List<CasoUsoParametroDTO>();
        if (string.IsNullOrWhiteSpace(parame))
            return lista;
        // Example: "A=1,B=2|C=3" yields (A,1), (B,2), (C,3); empty groups and pairs such as in
        // "A=1,,|" are skipped.
        foreach (var grupo in parame.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var par in grupo.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // The limit of 2 keeps later '=' inside the value, so "URL=a=b" gives key URL and
                // value "a=b". A pair with no '=' has one part and is dropped.
                var partes = par.Split('=', 2, StringSplitOptions.None);
                if (partes.Length == 2)
                    lista.Add(new CasoUsoParametroDTO(partes[0].Trim(), partes[1].Trim()));
            }
        }
        return lista;
    }

    /// <summary>
    /// Los avisos de lo que hace que una pantalla no se vea o no se pueda tocar.
    /// </summary>
    private static void AgregarAvisos(CasoUsoDetalleDTO d)
    {
        // The first two warnings apply only to menu nodes; a node whose branch is missing gets the
        // first one.
        if (d.EsNodo && !d.RamaExiste)
            d.Avisos.Add($"La rama {d.Rama} no existe: esta pantalla no se dibuja en ningún menú.");
        if (d.EsNodo && string.IsNullOrWhiteSpace(d.Formul))
            d.Avisos.Add("Es un ítem de menú sin formulario: no abre nada.");
        if (d.Bloque)
            d.Avisos.Add("Está bloqueado: queda denegado a todo usuario no supervisor aunque se lo otorguen.");
        // A hidden use case gets no warning when WEBMNU starts with "SABIO", compared without
        // case; a null WEBMNU counts as not starting with it.
        if (d.Oculta && !(d.Webmnu ?? string.Empty).StartsWith("SABIO", StringComparison.OrdinalIgnoreCase))
            d.Avisos.Add("Está oculto: no aparece en el menú.");
        // This WEBURL warning is given only for use cases that are not menu nodes.
        if (!d.EsNodo && UseCaseVisibilidadWeb.OcultaEnWeb(d.Weburl))
            d.Avisos.Add("WEBURL es OCULTA-EN-WEB, pero es un permiso: el portal no lo usa para ocultar nada.");
        if (d.Hijos > 0)
            d.Avisos.Add($"Es el padre de {d.Hijos} caso(s) de uso: no se puede eliminar sin reasignarlos.");
        // Warns only when both the direct users and the groups are zero.
        if (d.UsuariosDirectos == 0 && d.Grupos == 0)
            d.Avisos.Add("No lo tiene otorgado nadie: hoy sólo lo ve un supervisor.");
        if (!string.IsNullOrWhiteSpace(d.Image1))
            d.Avisos.Add($"IMAGE1 vale '{d.Image1}' y lo comparten el escritorio y la web. Pisarlo con un nombre de ícono web arregla la web y rompe el ícono del escritorio.");
    }

    /// <summary>
    /// Publica el borrador de la sesión como tarjeta. Si ya había una tarjeta
    /// sin aplicar con ese id, se conserva la más nueva; sin
    /// <paramref name="reemplazar"/>, además se le suman los renglones de la
    /// anterior que la nueva no trae.
    /// </summary>
    public ConfiguracionPreviaPropuestaDTO? PublicarDraft(
        ConfiguracionWriteSesion sesion,
        string aliasDatos,
        string aliasClaims,
        bool reemplazar = false)
    {
        // With no rows in the session draft nothing is published and null is returned.
        var sesionPen = _previa.Items(sesion, aliasDatos);
        if (sesionPen.Count == 0) return null;

        // The aliases are noted before the id is obtained, so the session carries both aliases and
        // the card id.
        _previa.AnotarAlias(sesion, aliasDatos, aliasClaims);
        var id = _previa.AsegurarPropuestaId(sesion, aliasDatos, null);
        // Vista builds the card from the session and may return null, in which case nothing is
        // stored.
        var tarjeta = Vista(aliasDatos, sesion);
        if (tarjeta is null) return null;
        tarjeta.Id = id;

        // The previous card is read under the claims alias with the same id; an applied previous
        // card is simply overwritten below.
        var anterior = _propuestas.Recuperar<ConfiguracionPreviaPropuestaDTO>(aliasClaims, sesion.Usuario, "configuracion", id);
        if (anterior is not null && !anterior.Aplicado)
        {
            // Without reemplazar, an older revision does not overwrite: new revision 3 against
            // stored revision 5 returns the stored card and saves nothing.
            if (!reemplazar && tarjeta.Revision < anterior.Revision)
                return anterior;
            if (!reemplazar)
            {
                // Merge: a stored row whose Tipo and Destino (ignoring case) are not in the new
                // card is appended, so rows dropped from the session survive unless reemplazar is
                // set.
                foreach (var viejo in anterior.Items)
                    if (!tarjeta.Items.Any(i => string.Equals(i.Tipo, viejo.Tipo, StringComparison.OrdinalIgnoreCase)
                                                && string.Equals(i.Destino, viejo.Destino, StringComparison.OrdinalIgnoreCase)))
                        tarjeta.Items.Add(viejo);
                if (tarjeta.Revision < anterior.Revision)
                    tarjeta.Revision = anterior.Revision;
            }
        }
        // Saved under the same id, replacing whatever was stored there.
        _propuestas.Guardar(aliasClaims, sesion.Usuario, "configuracion", tarjeta, id);
        return tarjeta;
    }

    /// <summary>
    /// La tarjeta guardada con ese id para la empresa de los claims.
    /// </summary>
    public ConfiguracionPreviaPropuestaDTO? ObtenerDraft(string aliasClaims, string usuario, string? id)
        => _propuestas.Recuperar<ConfiguracionPreviaPropuestaDTO>(aliasClaims, usuario, "configuracion", id);

    /// <summary>
    /// Looks up the latest card id of this user for the "configuracion" kind; a blank id returns
    /// null without a second lookup.
    /// </summary>
    public ConfiguracionPreviaPropuestaDTO? UltimoDraft(string aliasClaims, string usuario)
    {
        var ultima = _propuestas.UltimaId(aliasClaims, usuario, "configuracion");
        return string.IsNullOrWhiteSpace(ultima) ? null : ObtenerDraft(aliasClaims, usuario, ultima);
    }

    /// <summary>
    /// Retoma una tarjeta sin aplicar en el chat actual. Devuelve el motivo
    /// si no se pudo, o null.
    /// </summary>
    public string? RetomarDraft(string aliasClaims, string usuario, string id)
    {
        // A missing or already applied card returns null and leaves the chat session untouched.
        var tarjeta = ObtenerDraft(aliasClaims, usuario, id);
        if (tarjeta is null || tarjeta.Aplicado)
            return null;
        // The card's own data alias is used when it has one; otherwise the claims alias stands in
        // for it.
        var aliasDatos = string.IsNullOrWhiteSpace(tarjeta.AliasDatos) ? aliasClaims : tarjeta.AliasDatos;
        // Builds a session from the card id and the user, then loads the card's rows into it; a
        // conflict comes back as the reason text.
        return PonerVigente(new ConfiguracionWriteSesion(id, "retomar", usuario), aliasDatos, aliasClaims, tarjeta);
    }

    /// <summary>Graba la tarjeta pedida desde el portal.</summary>
    public async Task<ConfiguracionBorradorResultDTO> AplicarDraftAsync(string aliasClaims, string usuario, string id, CancellationToken ct)
    {
        var sesion = new ConfiguracionWriteSesion(id, "portal-grabar", usuario);
        var tarjeta = ObtenerDraft(aliasClaims, usuario, id);
        // A card that no longer exists yields a failure message asking the user to request it
        // again.
        if (tarjeta is null) return Fallo(aliasClaims, sesion, "La tarjeta ya no está. Pedila de nuevo en el chat.");
        // An already applied card is reported as success, so repeating the request does not write
        // twice.
        if (tarjeta.Aplicado) return new ConfiguracionBorradorResultDTO { Ok = true, Mensaje = "Esa tarjeta ya se grabó." };
        var aliasDatos = string.IsNullOrWhiteSpace(tarjeta.AliasDatos) ? aliasClaims : tarjeta.AliasDatos;
        // Prepares writing for the data alias on behalf of the claims alias; an error text stops
        // here.
        var (prestamo, abrirErr) = await EscrituraCruzada.ParaGrabarAsync(aliasClaims, aliasDatos, ct).ConfigureAwait(false);
        if (abrirErr != null) return Fallo(aliasDatos, sesion, abrirErr);
        // The loan may be null, which using allows; whatever Abrir returns stays open through
        // PonerVigente and AplicarAsync and is disposed when the method returns.
        using var srv = prestamo?.Abrir();
        // The card's rows must be in the session before AplicarAsync, which works on the session
        // draft.
        var errVigente = PonerVigente(sesion, aliasDatos, aliasClaims, tarjeta);
        if (errVigente != null) return Fallo(aliasDatos, sesion, errVigente);
        // exigirTurnoAnterior is false, since this request comes from the portal.
        return await AplicarAsync(aliasDatos, sesion, exigirTurnoAnterior: false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Vuelve a cargar los renglones de la tarjeta en el borrador de la sesión,
    /// salvo que haya otro borrador con cambios sin grabar.
    /// </summary>
    private string? PonerVigente(ConfiguracionWriteSesion sesion, string aliasDatos, string aliasClaims, ConfiguracionPreviaPropuestaDTO tarjeta)
    {
        // Reads the session draft currently stored for this data alias.
        var actual = _previa.CargarSesion(sesion, aliasDatos);
        // If the session already holds this same card with rows, it is left as is and any edits in
        // it are kept.
        if (actual.Items.Count > 0 && string.Equals(actual.PropuestaId, tarjeta.Id, StringComparison.Ordinal))
            return null;
        // Rows marked Hecho do not block; only pending rows from a different draft do.
        if (actual.Items.Any(i => !i.Hecho))
            return "Hay otro borrador de configuración con cambios sin grabar, armado en otro chat. Grabalo o sacale los renglones antes de retomar este.";

        // A new session replaces the current one and takes the id, aliases, revision and applied
        // flag from the card.
        var nueva = new ConfiguracionIAPreviaStore.Sesion
        {
            PropuestaId = tarjeta.Id,
            AliasClaims = aliasClaims,
            AliasDatos = aliasDatos,
            Revision = tarjeta.Revision,
            Aplicado = tarjeta.Aplicado
        };
        // Rows with a blank payload are not carried over.
        foreach (var v in tarjeta.Items.Where(v => !string.IsNullOrWhiteSpace(v.PayloadJson)))
        {
            // The fingerprint is set to the payload, and the turn is marked "rehidratado" because
            // these rows come from a stored card.
            nueva.Items.Add(new ConfiguracionIAPreviaStore.Item
            {
                Tipo = v.Tipo,
                Destino = v.Destino,
                Accion = v.Accion,
                Titulo = v.Titulo,
                Resumen = v.Resumen,
                Advertencias = v.Advertencias.ToList(),
                Detalles = v.Detalles.ToList(),
                Hecho = v.Hecho,
                Error = v.Error,
                TurnId = "rehidratado",
                Huella = v.PayloadJson,
                PayloadJson = v.PayloadJson
            });
        }
        // Overwrites the session draft for this data alias.
        _previa.GuardarSesion(sesion, aliasDatos, nueva);
        return null;
    }

    /// <summary>
    /// Orden de aplicar: primero crear ramas, después las pantallas, después
    /// otorgamientos y visibilidad web, y por último las bajas de rama.
    /// </summary>
    private static int OrdenDeAplicar(string tipo, string accion)
    {
        // Sort keys: branch creation 0, screens and any other type 1, group grants and web
        // visibility 2, branch removal 3. The check for "baja" is case-sensitive.
        switch (tipo)
        {
            case TipoRama:
                return accion == "baja" ? 3 : 0;
            case TipoOtorgarGrupo:
            case TipoVisibilidadWeb:
                return 2;
            default:
                return 1;
        }
    }

    /// <summary>
    /// Baja de una rama a la tarjeta. No deja vaciar ahí lo que ya esté en
    /// el menú, para no dejar huérfanos en silencio: hay que mover o dar de
    /// baja cada caso de uso en la misma tarjeta.
    /// </summary>
    public async Task<ConfiguracionBorradorResultDTO> ProponerBajaRamaAsync(
        string alias, string codigo, ConfiguracionWriteSesion sesion, CancellationToken ct)
    {
        // The permission check uses the given alias directly, not the claims alias that
        // PuedeLeerAsync would prefer.
        if (!await _config.TienePermisoAsync(alias, PermisoVerCasosUso))
            return Fallo(alias, sesion, SinLectura(PermisoVerCasosUso, "la configuración de casos de uso"));

        await using var db = _db.CreateDbContext(alias);
        // The code is resolved to its canonical form; when it does not resolve, the branch query
        // is skipped and a failure is returned.
        var canonico = await CasosUsoAdminService.RamaCanonicaAsync(db, (codigo ?? string.Empty).Trim(), ct);
        var rama = canonico is null ? null
            : await db.Arbol.AsNoTracking().FirstOrDefaultAsync(a => a.Codigo == canonico, ct);
        if (rama is null)
            return Fallo(alias, sesion, $"No existe la carpeta {codigo} en el menú.");

        // Counts child branches of this branch; the second condition keeps a branch listed as its
        // own parent from counting as its own child.
        var cuelgan = await db.Arbol.CountAsync(a => a.Padre == canonico && a.Codigo != canonico, ct);
        if (cuelgan > 0)
            return Fallo(alias, sesion, $"De {canonico} cuelgan {cuelgan} carpeta(s): sacalas o movelas primero.");

        var pantallas = await db.Usecase.AsNoTracking().Where(u => u.Rama == canonico).Select(u => u.Codigo).ToListAsync(ct);
        // Use cases that this same session draft already removes, and that are not done yet, do
        // not count as remaining.
        var seVan = _previa.Items(sesion, alias)
            .Where(i => i.Tipo == TipoCasoUso && i.Accion == "baja" && !i.Hecho)
            .Select(i => i.Destino)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: three screens on the branch with two pending removals in the draft leave 1, so
        // the removal is refused.
        var quedan = pantallas.Count(c => !seVan.Contains((c ?? "").Trim()));
        if (quedan > 0)
            return Fallo(alias, sesion, $"{canonico} tiene {quedan} pantalla(s) o permiso(s). Sacalos o movelos a otra carpeta en la misma tarjeta y después la carpeta.");

        var payload = new RamaMenuDTO { Codigo = canonico };
        // The branch label is used for the texts, or the canonical code when the label is blank.
        var etiqueta = string.IsNullOrWhiteSpace(rama.Label) ? canonico : rama.Label.Trim();
        // The fingerprint is built from the type, the code and "baja", and the payload carries
        // only the code.
        Guardar(alias, sesion, new ConfiguracionIAPreviaStore.Item
        {
            Tipo = TipoRama,
            Destino = canonico,
            Accion = "baja",
            Titulo = $"Eliminar la carpeta {etiqueta} del menú",
            Resumen = $"{etiqueta} ({canonico}), vacía",
            Advertencias = ["Se elimina después de los demás cambios de la tarjeta."],
            Detalles = [$"Código: {canonico}"],
            PayloadJson = ConfiguracionIAPreviaStore.Empaquetar(payload),
            Huella = Huella(TipoRama, canonico, "baja"),
            TurnId = sesion.TurnId
        });
        return Ok(alias, sesion, $"Baja de la carpeta {canonico} ({etiqueta}) en la tarjeta.");
    }

    /// <summary>
    /// Una carpeta nueva del menú, a la tarjeta.
    /// </summary>
    public async Task<ConfiguracionBorradorResultDTO> ProponerRamaAsync(
        string alias, RamaMenuDTO pedido, ConfiguracionWriteSesion sesion, CancellationToken ct)
    {
        if (!await _config.TienePermisoAsync(alias, PermisoVerCasosUso))
            return Fallo(alias, sesion, SinLectura(PermisoVerCasosUso, "la configuración de casos de uso"));

        // Null code and label become empty and are trimmed.
        var codigo = (pedido.Codigo ?? string.Empty).Trim();
        var label = (pedido.Label ?? string.Empty).Trim();
        if (label.Length == 0)
            return Fallo(alias, sesion, "La rama nueva necesita una etiqueta: es lo que se ve en el menú.");
        // With no code given, one is derived from the label with at most 10 characters.
        if (codigo.Length == 0) codigo = SoloLetras(label, 10);
        // An explicit code over 10 characters is refused, and the message suggests a shortened
        // one.
        if (codigo.Length > 10)
            return Fallo(alias, sesion, $"El código de rama {codigo} tiene más de 10 caracteres. Probá con {SoloLetras(codigo, 10)}.");

        await using var db = _db.CreateDbContext(alias);
        // An existing branch is reported as success, not failure, and nothing is added to the
        // draft.
        var existente = await CasosUsoAdminService.RamaCanonicaAsync(db, codigo, ct);
        if (existente is not null)
            return Ok(alias, sesion, $"La rama {existente} ya existe: no hace falta crearla. Usala como rama de las pantallas.");

        // The parent may be an existing branch or one still pending creation in this session
        // draft, so a parent and child can be proposed on the same card.
        var padre = await CasosUsoAdminService.RamaCanonicaAsync(db, pedido.Padre, ct)
                    ?? RamaPendiente(alias, sesion, pedido.Padre);
        // The message depends on whether the parent was left blank or names a branch that was not
        // found.
        if (padre is null)
            return Fallo(alias, sesion, string.IsNullOrWhiteSpace(pedido.Padre)
                ? "Decime de qué rama cuelga la nueva (la carpeta del menú donde va)."
                : $"La rama padre {pedido.Padre!.Trim()} no existe. Elegí una del menú o creala antes.");

        var payload = new RamaMenuDTO
        {
            Codigo = codigo,
            Label = label,
            Padre = padre,
            Orden = pedido.Orden,
            Oculta = pedido.Oculta
        };
        // The fingerprint includes the label and the parent as well as the code.
        Guardar(alias, sesion, new ConfiguracionIAPreviaStore.Item
        {
            Tipo = TipoRama,
            Destino = codigo,
            Accion = "alta",
            Titulo = $"Crear la carpeta {label} del menú",
            Resumen = $"{label} (cuelga de {padre})",
            Advertencias = ["Se crea antes que las pantallas de esta tarjeta que cuelgan de ella."],
            Detalles = [$"Código: {codigo}", $"Cuelga de: {padre}"],
            PayloadJson = ConfiguracionIAPreviaStore.Empaquetar(payload),
            Huella = Huella(TipoRama, codigo, label, padre),
            TurnId = sesion.TurnId
        });
        return Ok(alias, sesion, $"Rama {codigo} ({label}) en la tarjeta. Las pantallas que van ahí llevan rama={codigo}.");
    }
}
