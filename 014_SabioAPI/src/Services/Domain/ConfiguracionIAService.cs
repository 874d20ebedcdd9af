/*
 * Collects proposed configuration changes as rows on a draft card kept per session and alias, and
 * later applies the pending rows through the same admin services the screens use.
 * ProponerParametroAsync checks a parameter request, merges it with the stored row, builds
 * warnings and before/after details, and upserts one draft item that carries a packed payload and
 * a fingerprint. AplicarAsync takes the rows not yet done in OrdenDeAplicar order, can require
 * that plan decisions are answered and the draft is allowed to apply, and sends each row to a
 * handler by type. It records each result on the draft and invalidates cached configuration once
 * if anything succeeded. Every result also returns the current card built by Vista.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Propone y aplica configuración del sistema SIN que el operador tenga que gramáticar caracteres: trae fichas, redacta el pedido y lo aplica ligando
/// con los servicios de siempre — que son también lo que usan las pantallas, así no procede diferente quien lo apunta a mano.
/// </summary>
public sealed partial class ConfiguracionIAService : ServiceErrorBase, IConfiguracionIAService
{
    /// <summary>
    /// Type tags written into each draft item's Tipo field; the switches in AplicarAsync and
    /// AplicarItemAsync match these exact strings.
    /// </summary>
    private const string TipoCasoUso = "caso_uso";
    private const string TipoParametro = "parametro";

    /// <summary>
    /// Permission codes checked through _config.TienePermisoAsync; ProponerParametroAsync refuses
    /// before reading any parameter unless the alias holds PermisoVerParametros.
    /// </summary>
    private const string PermisoVerCasosUso = "ABMUSECAS";
    private const string PermisoVerParametros = "ABMPARAMET";

    private const string FamiliaCasoUso = "caso de uso";
    private const string FamiliaParametro = "parámetro general";
    private const string FamiliaComportamiento = "comportamiento";
    private const string ClaveFormul = "formul";

    private const string TipoRama = "rama";
    private const string TipoOtorgarGrupo = "otorgar_grupo";
    /// <summary>
    /// Maximum characters of a MEMO value shown on the card: Recorte keeps the first 40 characters
    /// of a 100-character memo and adds an ellipsis.
    /// </summary>
    private const int LargoTexto = 40;
    private const string TipoVisibilidadWeb = "web";
    private const int CodigosEnMensaje = 40;

    /// <summary>
    /// Resolves optional services at call time; GetService returns null when the authorization-keys
    /// service is not registered, and that null goes straight to CamposSecretos.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ISabioDbContextFactory _db;
    private readonly ISistemaConfigService _config;
    private readonly ICasosUsoAdminService _casosUsoAdmin;
    private readonly IParametrosAdminService _parametrosAdmin;
    /// <summary>
    /// Draft store keyed by session and alias: items, revision, applied flag and proposal id, read
    /// by Vista and AplicarAsync.
    /// </summary>
    private readonly ConfiguracionIAPreviaStore _previa;
    private readonly RalbeTiaPropuestaStore _propuestas;
    /// <summary>
    /// Passed to PuertaDeAplicar.TieneDecisionesSinResponder, so applying is blocked while plan
    /// decisions are still open.
    /// </summary>
    private readonly PlanIAStore _planes;

    /// <summary>
    /// Builds a draft row to create, edit or delete one general parameter; the database is only
    /// read here, and the change waits on the card until AplicarAsync. Each refusal goes through
    /// Fallo, so the caller still gets the current card.
    /// </summary>
    public async Task<ConfiguracionBorradorResultDTO> ProponerParametroAsync(string? alias, ParametroPedidoDTO pedido, ConfiguracionWriteSesion? sesion, CancellationToken ct)
    {
        if (pedido is null) return Fallo(alias, sesion, "Falta el pedido.");
        // para cambiar o borrar, lo que está guardado es la referencia: se exige ver la pantalla y se toma del alias, no del casillero
        if (!await _config.TienePermisoAsync(alias, PermisoVerParametros)) return Fallo(alias, sesion, SinLectura(PermisoVerParametros, "los parámetros generales"));
        // The code is trimmed and upper-cased, so " abc " and "ABC" name the same parameter; the
        // 10-character limit is checked after this normalization.
        var codigo = (pedido.Codigo ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(codigo)) return Fallo(alias, sesion, "Decime el código del parámetro.");
        if (codigo.Length > 10) return Fallo(alias, sesion, $"El código {codigo} tiene más de 10 caracteres.");
        var paraQue = (pedido.ParaQue ?? string.Empty).Trim();
        // The purpose text is required because it becomes the first detail line of the card.
        if (paraQue.Length == 0) return Fallo(alias, sesion, "Decime para qué lo pide el encargo (para_que). Va en la tarjeta al lado de lo que el parámetro hace en el producto.");
        // Anything other than alta or baja, including null or a misspelled value, is treated as
        // editar.
        var accion = Accion(pedido.Accion);
        var actual = await _parametrosAdmin.LeerAsync(codigo, ct);
        // Existence rules: alta needs the row to be absent, while editar and baja need it to be
        // present.
        if (accion == "alta" && actual is not null) return Fallo(alias, sesion, $"{codigo} ya existe en esta empresa. Si querés cambiarlo, la acción es editar.");
        if (accion != "alta" && actual is null)
            return Fallo(alias, sesion, $"Esta empresa no tiene cargado {codigo}. Si hay que crearlo, la acción es alta — y ojo: para varios parámetros crear la fila ya prende la función.");

        // An empty DTO stands in when Valores is missing, so every field falls back to the stored
        // row; a top-level pedido.Descri still wins over campos.Descri.
        var campos = pedido.Valores ?? new ParametroGeneralDTO();
        // Only edits are checked for blanked text fields. For example, Texto1 sent as "  " against
        // a stored "ABC" gives ["TEXTO1"], and the request is refused instead of having Preferir
        // quietly keep "ABC".
        if (accion == "editar")
        {
            var vaciados = CasillerosVaciados(campos, actual);
            if (vaciados.Count > 0)
                return Fallo(alias, sesion, $"No armé nada: {string.Join(" y ", vaciados)} de {codigo} no se puede dejar vacío desde acá "
                    + "(mandarlo en blanco conserva el valor que tiene). "
                    + "Si el usuario quiere que deje de valer, la alternativa es la baja de la fila (accion=baja): preguntale con elegir si lo borra o lo deja como está, y avisá que para varios parámetros borrar la fila apaga la función.");
        }
        // el DTO de trabajo arranca de cero y se completa con lo que pidieron, y de lo ya guardado para lo que no: Model() del servicio deja null lo que no viene,
        // así que arrancarlo de cero VACIABA lo guardado aunque sólo se hubiera pedido un casillero
        var dto = new ParametroGeneralDTO
        {
            Codigo = codigo,
            Descri = Preferir(pedido.Descri, Preferir(campos.Descri, actual?.Descri)),
            Numer1 = campos.Numer1 ?? actual?.Numer1,
            Numer2 = campos.Numer2 ?? actual?.Numer2,
            Fecha1 = campos.Fecha1 ?? actual?.Fecha1,
            Fecha2 = campos.Fecha2 ?? actual?.Fecha2,
            Boole1 = campos.Boole1 ?? actual?.Boole1,
            Boole2 = campos.Boole2 ?? actual?.Boole2,
            Texto1 = Preferir(campos.Texto1, actual?.Texto1),
            Texto2 = Preferir(campos.Texto2, actual?.Texto2),
            Memo1 = Preferir(campos.Memo1, actual?.Memo1),
            Memo2 = Preferir(campos.Memo2, actual?.Memo2),
            Config = Preferir(campos.Config, actual?.Config)
        };

        // Runs after the merge, so a request for Numer1 = 5 on a row that already holds 5 counts
        // as a no-op and is refused.
        if (accion == "editar" && actual is not null && !HayCambios(dto, actual))
            return Fallo(alias, sesion, $"No armé nada: {codigo} ya tiene esos valores, no cambia nada. Decíselo al usuario (lo que pidió ya estaba así) y no lo propongas.");
        // Warnings depend only on the code, the action and the stored row, never on the new
        // values.
        var advertencias = AdvertenciasParametro(codigo, accion, actual);
        // The description used to choose the hidden fields is the stored one, or the merged one
        // when nothing is stored; the service may be null here.
        var ocultos = CamposSecretos(_services.GetService<Services.Comprobantes.IClavesAutorizacionService>(), codigo, actual?.Descri ?? dto.Descri);
        // Lists only the fields whose shown value changes, with secret text fields masked.
        var detalles = DetallesParametro(dto, actual, ocultos);
        var entrada = ConfiguracionCatalogo.Buscar(codigo);
        // Inserting at 0 and then at 1 puts the purpose first and the product meaning second,
        // above the field differences.
        detalles.Insert(0, $"Para qué lo pide el encargo: {paraQue}");
        // Three cases: a catalog entry gives its name; otherwise a stored description is quoted;
        // otherwise, as always for alta since actual is null there, the card says the catalog does
        // not know it.
        detalles.Insert(1, entrada is not null
            ? $"Qué es en el producto: {entrada.Nombre}"
            : string.IsNullOrWhiteSpace(actual?.Descri) ? "Qué es en el producto: el catálogo no lo conoce"
                : $"Qué es en esta base: {actual!.Descri!.Trim()} (el catálogo del producto no lo conoce)");
        // Any action that is not alta or baja gets the "Cambiar" title.
        var titulo = accion switch { "alta" => $"Crear el parámetro {codigo}", "baja" => $"Eliminar el parámetro {codigo}", _ => $"Cambiar el parámetro {codigo}" };
        // Resumen falls back to the code when the description is blank. The fingerprint uses type,
        // code, action, description, Texto1, Numer1, Boole1 and purpose, and no other fields.
        Guardar(alias, sesion, new ConfiguracionIAPreviaStore.Item
        {
            Tipo = TipoParametro, Destino = codigo, Accion = accion, Titulo = titulo,
            Resumen = string.IsNullOrWhiteSpace(dto.Descri) ? codigo : dto.Descri, Advertencias = advertencias, Detalles = detalles,
            PayloadJson = SabioAPI.RalbeTia.ConfiguracionIAPreviaStore.Empaquetar(dto),
            Huella = Huella(TipoParametro, codigo, accion, dto.Descri, dto.Texto1, dto.Numer1?.ToString(), dto.Boole1?.ToString(), paraQue), TurnId = sesion!.TurnId
        });
        return Ok(alias, sesion, titulo + ". Mirá la tarjeta antes de aplicar.");
    }

    /// <summary>
    /// Returns Ok with whatever text the store gives, even when the draft is empty.
    /// </summary>
    public ConfiguracionBorradorResultDTO VerBorrador(string? alias, ConfiguracionWriteSesion? sesion)
        => Ok(alias, sesion, _previa.Texto(sesion, alias));

    /// <summary>
    /// A null list of hints is treated as empty; the reply lists each removed row, or says none
    /// matched.
    /// </summary>
    public ConfiguracionBorradorResultDTO SacarDelBorrador(string? alias, ConfiguracionWriteSesion? sesion, IReadOnlyList<string> pistas)
    {
        var sacados = _previa.Sacar(sesion, alias, pistas ?? []);
        return Ok(alias, sesion, sacados.Count > 0 ? $"Saqué: {string.Join("; ", sacados)}." : "No encontré ese renglón en el borrador.");
    }

    /// <summary>
    /// Always returns Ok = false and leaves the draft unchanged, while still returning the card.
    /// </summary>
    public ConfiguracionBorradorResultDTO LimpiarBorrador(string? alias, ConfiguracionWriteSesion? sesion)
        => new ConfiguracionBorradorResultDTO { Ok = false, Mensaje = "No vacío la tarjeta. Los oficios suman renglones a la misma. Para quitar uno, usá sacar con el código exacto.", Previa = Vista(alias, sesion) };

    /// <summary>
    /// The public entry always enforces the plan-decision and same-message checks.
    /// </summary>
    public Task<ConfiguracionBorradorResultDTO> AplicarAsync(string? alias, ConfiguracionWriteSesion? sesion, CancellationToken ct)
        => AplicarAsync(alias, sesion, exigirTurnoAnterior: true, ct);

    /// <summary>
    /// The flag decides whether the unanswered-decision and PuedeAplicar checks run; the rest of
    /// the apply flow is the same either way.
    /// </summary>
    private async Task<ConfiguracionBorradorResultDTO> AplicarAsync(string? alias, ConfiguracionWriteSesion? sesion, bool exigirTurnoAnterior, CancellationToken ct)
    {
        // The gate is keyed by "configuracion", alias and user, and is released when the method
        // ends, including on the early returns.
        using var _puerta = await PuertaDeAplicar.EntrarAsync(
            "configuracion", alias, sesion!.Usuario, ct).ConfigureAwait(false);
        // Rows already done are skipped. OrderBy is a stable sort, so rows with the same
        // OrdenDeAplicar rank keep their draft order.
        var pendientes = _previa.Items(sesion, alias).Where(i => !i.Hecho)
            .OrderBy(i => OrdenDeAplicar(i.Tipo, i.Accion)).ToList();
        // A draft whose rows are all done also ends here, as a failure.
        if (pendientes.Count == 0) return Fallo(alias, sesion, "No hay nada pendiente en el borrador.");
        if (exigirTurnoAnterior)
        {
            var borrador = _previa.CargarSesion(sesion, alias);
            // When the draft stored no claims alias, the plan is looked up under the request
            // alias.
            var aliasPlan = string.IsNullOrWhiteSpace(borrador.AliasClaims) ? alias : borrador.AliasClaims;
            if (PuertaDeAplicar.TieneDecisionesSinResponder(_planes, aliasPlan!, sesion!.Usuario, borrador.PropuestaId))
                return Fallo(alias, sesion, "El plan tiene decisiones sin responder. Contestalas en la tarjeta antes de grabar.");
            if (!_previa.PuedeAplicar(sesion, alias))
                return Fallo(alias, sesion, "No apliqué nada: hay renglones armados en este mismo mensaje que el humano todavía no vio. Mostrá la tarjeta y esperá su sí en el mensaje siguiente.");
        }
        // Counters for the summary; warnings from successful rows and errors from failed rows
        // share the errores list.
        var hechos = 0;
        var errores = new List<string>();
        var altas = new List<string>();
        var versiones = new List<int>();
        // Rows run one by one, and a failed row does not stop the rows after it.
        foreach (var item in pendientes)
        {
            // Web-visibility rows also receive the versiones list, which goes back to the caller
            // in the result.
            var (ok, mensaje, aviso) = item.Tipo switch
            {
                TipoOtorgarGrupo => await AplicarOtorgarGrupoAsync(alias, item, sesion, ct),
                TipoVisibilidadWeb => await AplicarVisibilidadWebAsync(item, versiones, ct),
                _ => await AplicarItemAsync(item, ct)
            };
            // The outcome is written to the draft before the next row runs, so the card shows each
            // row's own success or error.
            _previa.AnotarResultado(sesion, alias, item, ok, mensaje);
            if (ok)
            {
                hechos++;
                if (item.Tipo == TipoCasoUso && item.Accion == "alta") altas.Add(item.Destino);
                // A successful row's warning is reported with its destination, next to the errors.
                if (!string.IsNullOrWhiteSpace(aviso)) errores.Add($"{item.Destino}: {aviso}");
            }
            else errores.Add($"{item.Destino}: {mensaje}");
        }
        // The draft is marked applied only when every pending row succeeded. With 3 pending and 2
        // successful, the message reads "Apliqué 2 de 3." plus one error line, and the draft stays
        // unmarked.
        if (hechos == pendientes.Count) _previa.MarcarAplicado(sesion, alias);
        // Cached configuration is invalidated once after the loop, and only if something was
        // written.
        if (hechos > 0) await _config.InvalidarConfiguracionAsync(alias);
        var sb = new StringBuilder();
        sb.Append("Apliqué ").Append(hechos).Append(" de ").Append(pendientes.Count).Append('.');
        foreach (var e in errores) sb.Append('\n').Append(e);
        // The hint to grant new use cases is skipped when this batch already includes a
        // group-grant row.
        if (altas.Count > 0 && !pendientes.Any(i => i.Tipo == TipoOtorgarGrupo))
            sb.Append("\nPróximo paso para ofrecer: ").Append(string.Join(", ", altas))
              .Append(" no lo tiene nadie todavía (salvo supervisores). Preguntá a qué grupo o persona dárselo.");
        // Ok is true as soon as one row succeeded, even when others failed.
        return new ConfiguracionBorradorResultDTO { Ok = hechos > 0, Mensaje = sb.ToString(), Previa = Vista(alias, sesion), Versiones = versiones };
    }

    /// <summary>
    /// Unpacks the stored payload into the DTO for the row's type and calls the matching admin
    /// service, returning its success, error and warning unchanged.
    /// </summary>
    private async Task<(bool Ok, string Mensaje, string? Aviso)> AplicarItemAsync(SabioAPI.RalbeTia.ConfiguracionIAPreviaStore.Item item, CancellationToken ct)
    {
        switch (item.Tipo)
        {
            case TipoCasoUso:
            {
                var pedido = SabioAPI.RalbeTia.ConfiguracionIAPreviaStore.Desempaquetar<CasoUsoCambioDTO>(item.PayloadJson);
                // A payload that cannot be unpacked fails the row without calling any service.
                if (pedido is null) return (false, "No pude reconstruir el pedido.", null);
                var r = item.Accion switch
                {
                    "alta" => await _casosUsoAdmin.CrearAsync(pedido, ct),
                    "baja" => await _casosUsoAdmin.EliminarAsync(pedido.Codigo, ct),
                    _ => await _casosUsoAdmin.ModificarAsync(pedido, ct)
                };
                return (r.Success, r.Error, r.Aviso);
            }
            case TipoParametro:
            {
                var pedido = SabioAPI.RalbeTia.ConfiguracionIAPreviaStore.Desempaquetar<ParametroGeneralDTO>(item.PayloadJson);
                if (pedido is null) return (false, "No pude reconstruir el pedido.", null);
                var r = item.Accion switch
                {
                    "alta" => await _parametrosAdmin.CrearAsync(pedido, ct),
                    "baja" => await _parametrosAdmin.EliminarAsync(pedido.Codigo, ct),
                    _ => await _parametrosAdmin.ModificarAsync(pedido, ct)
                };
                return (r.Success, r.Error, r.Aviso);
            }
            case TipoRama:
            {
                var pedido = SabioAPI.RalbeTia.ConfiguracionIAPreviaStore.Desempaquetar<RamaMenuDTO>(item.PayloadJson);
                if (pedido is null) return (false, "No pude reconstruir la rama.", null);
                // Branches have no edit: any action other than baja creates the branch.
                var r = item.Accion == "baja" ? await _casosUsoAdmin.EliminarRamaAsync(pedido.Codigo, ct) : await _casosUsoAdmin.CrearRamaAsync(pedido, ct);
                return (r.Success, r.Error, r.Aviso);
            }
            // Unknown types fail the row instead of throwing, so the loop goes on with the rest.
            default:
                return (false, $"No sé aplicar un renglón de tipo {item.Tipo}.", null);
        }
    }

    /// <summary>
    /// Warnings for a use-case row; only when it is a menu node with a branch does this run a
    /// no-tracking existence query against Arbol.
    /// </summary>
    private static async Task<List<string>> AdvertenciasCasoUsoAsync(SabioDbContext.SabioDbContext db, CasoUsoDTO dto, string accion, CancellationToken ct)
    {
        var avisos = new List<string>();
        // Deletion returns just its own warning, skipping the node, PARAME and BLOQUE checks.
        if (accion == "baja")
        {
            avisos.Add("Se quitan también los permisos que lo otorgan (a usuarios y a grupos). Si tiene auditoría, la base no deja borrarlo: en ese caso conviene ocultarlo o bloquearlo.");
            return avisos;
        }
        // Form and branch checks apply only to menu items, not to action permissions.
        if (dto.EsNodo)
        {
            if (string.IsNullOrWhiteSpace(dto.Formul))
                avisos.Add("Es un ítem de menú sin formulario: no va a abrir nada.");
            if (string.IsNullOrWhiteSpace(dto.Rama))
                avisos.Add("Sin rama no se dibuja en ningún menú.");
            else if (!await db.Arbol.AsNoTracking().AnyAsync(a => a.Codigo == dto.Rama, ct))
                avisos.Add($"La rama {dto.Rama} no existe todavía: hay que crearla o el nodo no se dibuja.");
        }
        if (accion == "alta")
            avisos.Add("Nace sin otorgar a nadie: hasta que se otorgue, sólo la ve un supervisor.");
        if (!string.IsNullOrWhiteSpace(dto.Parame))
            avisos.Add("Confirmá cada clave del PARAME contra el código del formulario. En el escritorio, una clave que no existe hace que la pantalla no abra.");
        if (dto.Bloque)
            avisos.Add("Con BLOQUE puesto queda denegado a todo usuario no supervisor, aunque se lo otorguen.");
        return avisos;
    }

    /// <summary>
    /// The list always ends with the company-wide warning, so it is never empty.
    /// </summary>
    private static List<string> AdvertenciasParametro(string codigo, string accion, ParametroGeneralDetalleDTO? actual)
    {
        var avisos = new List<string>();
        if (accion == "alta")
            avisos.Add("Varios parámetros se leen preguntando si la fila existe: crearla puede prender la función aunque los casilleros queden vacíos.");
        if (accion == "baja")
            avisos.Add("Borrar la fila no es ponerla en cero: lo que se lee por existencia queda apagado y el resto pasa a usar el default del código.");
        // For edits and deletes this trusts the stored row's catalog flag, and a null flag adds
        // nothing; for alta the catalog is searched directly below.
        if (accion != "alta" && actual?.EnCatalogoDelProducto == false)
            avisos.Add($"El catálogo del producto no conoce {codigo}: puede ser a medida de este cliente, o puede no leerlo nadie. Confirmalo en el código antes de prometer un efecto.");
        if (accion == "alta" && ConfiguracionCatalogo.Buscar(codigo) is null)
            avisos.Add($"El catálogo del producto no conoce {codigo}. Si ningún formulario lo lee, crear la fila no hace nada: confirmá en el código quién lo lee antes de grabarlo.");
        avisos.Add("El cambio rige para toda la empresa apenas se graba. No hay prueba por usuario.");
        return avisos;
    }

    /// <summary>
    /// The first line always says whether it is a menu item or an action permission; other lines
    /// appear only for non-blank values.
    /// </summary>
    private static List<string> DetallesCasoUso(CasoUsoDTO dto)
    {
        var d = new List<string>
        {
            dto.EsNodo ? "Es un ítem del menú" : "Es un permiso de acción, no aparece en el menú"
        };
        if (!string.IsNullOrWhiteSpace(dto.Descri)) d.Add("Descripción: " + dto.Descri);
        if (!string.IsNullOrWhiteSpace(dto.Label)) d.Add("Etiqueta: " + dto.Label);
        if (!string.IsNullOrWhiteSpace(dto.Formul)) d.Add("Abre: " + dto.Formul);
        if (!string.IsNullOrWhiteSpace(dto.Rama)) d.Add("Rama: " + dto.Rama);
        if (!string.IsNullOrWhiteSpace(dto.Nodo)) d.Add("Padre: " + dto.Nodo);
        if (dto.Oculta == true) d.Add("Oculto del menú");
        if (dto.Bloque) d.Add("Bloqueado para no supervisores");
        // Shows the PARAME length against 2048, e.g. "PARAME (120/2048): ...".
        if (!string.IsNullOrWhiteSpace(dto.Parame)) d.Add($"PARAME ({dto.Parame.Length}/2048): {dto.Parame}");
        return d;
    }

    /// <summary>
    /// Dates are compared as dd/MM/yyyy text, so a change only in time of day shows no line. Memos
    /// are compared after Recorte, so memos that differ only past character 40 also show none.
    /// CONFIG is not listed.
    /// </summary>
    private static List<string> DetallesParametro(ParametroGeneralDTO dto, ParametroGeneralDetalleDTO? actual, HashSet<string> secretos)
    {
        var d = new List<string>();
        if (!string.IsNullOrWhiteSpace(dto.Descri)) d.Add("Etiqueta: " + dto.Descri);
        Comparar(d, "BOOLE1", actual?.Boole1?.ToString(), dto.Boole1?.ToString());
        Comparar(d, "BOOLE2", actual?.Boole2?.ToString(), dto.Boole2?.ToString());
        Comparar(d, "NUMER1", Num(actual?.Numer1), Num(dto.Numer1));
        Comparar(d, "NUMER2", Num(actual?.Numer2), Num(dto.Numer2));
        Comparar(d, "FECHA1", actual?.Fecha1?.ToString("dd/MM/yyyy"), dto.Fecha1?.ToString("dd/MM/yyyy"));
        Comparar(d, "FECHA2", actual?.Fecha2?.ToString("dd/MM/yyyy"), dto.Fecha2?.ToString("dd/MM/yyyy"));
        CompararTexto(d, "TEXTO1", actual?.Texto1, dto.Texto1, secretos);
        CompararTexto(d, "TEXTO2", actual?.Texto2, dto.Texto2, secretos);
        CompararTexto(d, "MEMO1", Recorte(actual?.Memo1), Recorte(dto.Memo1), secretos);
        CompararTexto(d, "MEMO2", Recorte(actual?.Memo2), Recorte(dto.Memo2), secretos);
        if (d.Count == 0) d.Add("Sin cambios en los casilleros.");
        return d;
    }

    private ConfiguracionBorradorResultDTO Fallo(string? alias, ConfiguracionWriteSesion? sesion, string mensaje)
        => new ConfiguracionBorradorResultDTO { Ok = false, Mensaje = mensaje, Previa = Vista(alias, sesion) };

    private ConfiguracionBorradorResultDTO Ok(string? alias, ConfiguracionWriteSesion? sesion, string mensaje)
        => new ConfiguracionBorradorResultDTO { Ok = true, Mensaje = mensaje, Previa = Vista(alias, sesion) };

    /// <summary>
    /// La tarjeta del borrador como la ve el humano, renglón por renglón; null sin sesión o sin
    /// renglones.
    /// </summary>
    private ConfiguracionPreviaPropuestaDTO? Vista(string? alias, ConfiguracionWriteSesion? sesion)
    {
        // Without a session or alias there is no card to show.
        if (sesion is null || string.IsNullOrWhiteSpace(alias)) return null;
        var borrador = _previa.CargarSesion(sesion, alias);
        if (borrador.Items.Count == 0) return null;
        return new ConfiguracionPreviaPropuestaDTO
        {
            Id = borrador.PropuestaId ?? string.Empty,
            Revision = borrador.Revision,
            Operador = sesion.Usuario,
            Aplicado = borrador.Aplicado,
            AliasDatos = alias,
            Items = borrador.Items.Select(i => new ConfiguracionPreviaItemVistaDTO
            {
                Tipo = i.Tipo, Destino = i.Destino, Accion = i.Accion, Titulo = i.Titulo, Resumen = i.Resumen,
                Advertencias = new List<string>(i.Advertencias), Detalles = new List<string>(i.Detalles),
                PayloadJson = i.PayloadJson, Hecho = i.Hecho, Error = i.Error
            }).ToList()
        };
    }

    /// <summary>Suma (o reemplaza, por tipo y destino) el renglón en el borrador.</summary>
    private void Guardar(string? alias, ConfiguracionWriteSesion? sesion, ConfiguracionIAPreviaStore.Item item)
        => _previa.Upsert(sesion!, alias!, item);

    /// <summary>La huella de un renglón: sus partes unidas, para reconocer un pedido repetido.</summary>
    private static string Huella(params string?[] partes)
        => string.Join("|", partes.Select(p => (p ?? string.Empty).Trim()));

    /// <summary>alta, baja o editar (lo que no es alta ni baja es editar).</summary>
    private static string Accion(string? accion)
    {
        // Example: " Baja " becomes "baja".
        var a = (accion ?? string.Empty).Trim().ToLowerInvariant();
        return a is "alta" or "baja" ? a : "editar";
    }

    /// <summary>El primero con texto, sin espacios a los costados; vacío si ninguno tiene.</summary>
    private static string Preferir(string? primero, string? segundo)
        => (string.IsNullOrWhiteSpace(primero) ? segundo : primero)?.Trim() ?? string.Empty;

    /// <summary>
    /// Los casilleros de texto que el pedido manda en blanco y la fila guardada tiene con valor.
    /// </summary>
    private static List<string> CasillerosVaciados(ParametroGeneralDTO campos, ParametroGeneralDetalleDTO? actual)
    {
        // A null field means it was not sent, so only strings that are present but blank count;
        // Descri is not checked here.
        var vaciados = new List<string>();
        if (actual is null) return vaciados;
        void Ver(string nombre, string? pedido, string? guardado)
        {
            if (pedido is not null && pedido.Trim().Length == 0 && !string.IsNullOrWhiteSpace(guardado)) vaciados.Add(nombre);
        }
        Ver("TEXTO1", campos.Texto1, actual.Texto1);
        Ver("TEXTO2", campos.Texto2, actual.Texto2);
        Ver("MEMO1", campos.Memo1, actual.Memo1);
        Ver("MEMO2", campos.Memo2, actual.Memo2);
        Ver("CONFIG", campos.Config, actual.Config);
        return vaciados;
    }

    /// <summary>Si algún casillero del parámetro armado difiere del guardado.</summary>
    private static bool HayCambios(ParametroGeneralDTO dto, ParametroGeneralDetalleDTO actual)
        => TextoDistinto(dto.Descri, actual.Descri)
           || dto.Numer1 != actual.Numer1 || dto.Numer2 != actual.Numer2
           || dto.Fecha1 != actual.Fecha1 || dto.Fecha2 != actual.Fecha2
           || dto.Boole1 != actual.Boole1 || dto.Boole2 != actual.Boole2
           || TextoDistinto(dto.Texto1, actual.Texto1) || TextoDistinto(dto.Texto2, actual.Texto2)
           || TextoDistinto(dto.Memo1, actual.Memo1) || TextoDistinto(dto.Memo2, actual.Memo2)
           || TextoDistinto(dto.Config, actual.Config);

    /// <summary>Anota el casillero si cambia: «CAMPO: antes → después» (o solo el valor nuevo).</summary>
    private static void Comparar(List<string> detalles, string campo, string? antes, string? despues)
    {
        // Examples: ("1", "2") gives "NUMER1: 1 → 2"; (null, "2") gives "NUMER1: 2"; ("1", "")
        // gives "NUMER1: 1 → (vacío)".
        if (!TextoDistinto(antes, despues)) return;
        detalles.Add(string.IsNullOrWhiteSpace(antes)
            ? $"{campo}: {despues}"
            : $"{campo}: {antes} → {(string.IsNullOrWhiteSpace(despues) ? "(vacío)" : despues)}");
    }

    /// <summary>Como <see cref="Comparar"/>, pero un casillero que guarda una clave no muestra su valor.</summary>
    private static void CompararTexto(List<string> detalles, string campo, string? antes, string? despues, HashSet<string> secretos)
    {
        // Equality is checked first, so an unchanged secret field produces no line at all.
        if (!TextoDistinto(antes, despues)) return;
        if (secretos.Contains(campo))
        {
            detalles.Add($"{campo}: cambia (es una clave, no se muestra)");
            return;
        }
        Comparar(detalles, campo, antes, despues);
    }

    /// <summary>
    /// Invariant format with up to ten decimals: 1.50 becomes "1.5" and 3 becomes "3", always with
    /// a dot separator.
    /// </summary>
    private static string? Num(decimal? numero)
        => numero?.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Un texto largo cortado a <see cref="LargoTexto"/> caracteres para la tarjeta.</summary>
    private static string? Recorte(string? texto)
    {
        if (texto is null) return null;
        var t = texto.Trim();
        // TrimEnd after cutting keeps a space from sitting before the ellipsis.
        return t.Length > LargoTexto ? t[..LargoTexto].TrimEnd() + "…" : t;
    }

    /// <summary>En minúsculas y sin tildes, para buscar sin que importen.</summary>
    private static string Normalizar(string? texto)
    {
        // FormD splits accented letters into a base letter plus combining marks, and dropping the
        // NonSpacingMark characters removes the accents: "Parámetro" becomes "parametro".
        var descompuesto = (texto ?? string.Empty).Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (var c in descompuesto)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
