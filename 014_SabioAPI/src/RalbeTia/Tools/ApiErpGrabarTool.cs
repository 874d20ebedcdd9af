/*
 * Writes to the generic ERP maintenance routes (`obj/{tabla}`) in two calls from different turns:
 * `previa` checks and prices each operation, and `aplicar` sends exactly what was shown.
 * PrepararAsync turns each requested operation into a ready-to-send Operacion plus a markdown
 * table. It reads the current record and the column metadata through the local API and rejects
 * unknown fields, key changes, no-op changes and missing required values. The batch is kept in a
 * static dictionary under company, user and session. AplicarAsync takes it out atomically, checks
 * that it is under 30 minutes old, that it comes from an earlier turn and that the user confirmed
 * it, then sends each operation in order. When more than one distinct record was touched, it also
 * reads the database rows before and after and stores the differences as a separate version.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia.ApiErp;
using SabioAPI.Services;
using SabioAPI.Services.Versiones;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// La parte que graba del agente de API: crea, cambia y borra registros del<para/>
/// ERP por la API, entrando por las mismas pantallas ABM de la aplicación (el<para/>
/// vínculo agente-pantalla) en vez de un endpoint por cada registro.<para/>
/// <para/>
/// Va en dos pasos, y el segundo sólo abre al aprobarse el primero. Humano en el<para/>
/// medio:<para/>
///  1. `previa`: arma la lista de lo que se grabaría y se lo muestra al usuario,<para/>
///     sin grabar todavía.<para/>
///  2. `aplicar`, ya en el mensaje siguiente y si el usuario dijo que sí: recién<para/>
///     ahí graba, exactamente lo previsualizado.<para/>
/// </summary>
public sealed class ApiErpGrabarTool(
    ApiLocal api, AbmGenerico abm, ISabioDbContextFactory dbFactory, IVersionesService versiones) : IAgentTool
{
    public const string ToolName = "api_erp_grabar";

    /// <summary>Cuánto vale una vista previa para que `aplicar` la grabe.</summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(30);

    /// <summary>Cuántas operaciones, a lo sumo, entran en una vista previa.</summary>
    private const int MaxOperaciones = 50;

    /// <summary>
    /// Lo que se puede grabar por acá: nada más que el ABM genérico, `obj/{tabla}`.<para/>
    /// Usuarios lleva contraseña y permisos (Seguridad), el menú cambia ramas<para/>
    /// enteras con su orden (Menú): son casos aparte, con sus propios oficios y sus<para/>
    /// propios controles, y este tool no los ve.
    /// </summary>
    internal static readonly (string Metodo, int Segmentos, string Accion, string Verbo)[] Permitidas =
    {
        ("POST", 2, "ALTA", "Alta"),
        ("PUT", 3, "MODI", "Cambio"),
        ("DELETE", 3, "ELIM", "Baja"),
    };

    /// <summary>
    /// Holds at most one pending preview per "alias|usuario|session" key, compared
    /// case-insensitively. A new `previa` overwrites the previous one. It is static, so every
    /// instance of the tool shares it. An expired entry is not removed here: Pendientes and
    /// AplicarAsync only treat it as absent.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Previa> Previas = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Si un método y una ruta están entre lo que se puede grabar desde acá.</summary>
    internal static bool EnListaBlanca(string metodo, string ruta)
    {
        // Drops the query string and the outer slashes before splitting. For example,
        // "/obj/rubros/12?x=1" becomes ["obj","rubros","12"], three segments, which matches PUT or
        // DELETE only; POST needs exactly two.
        var partes = ruta.Split('?')[0].Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The "meta" and "consulta" checks compare exactly, while the method is upper-cased before
        // it is matched against Permitidas.
        return partes.Length > 0
            && string.Equals(partes[0], "obj", StringComparison.OrdinalIgnoreCase)
            && !partes.Skip(1).Any(p => p == "meta" || p == "consulta")
            && Permitidas.Any(p => p.Metodo == metodo.ToUpperInvariant() && p.Segmentos == partes.Length);
    }

    /// <summary>Cantidad pendiente de grabar por una sesión.</summary>
    public static int Pendientes(string alias, string usuario, string sessionId)
        => Previas.TryGetValue($"{alias}|{usuario}|{sessionId}", out var previa)
            && DateTime.UtcNow - previa.Cuando <= Vigencia
            ? previa.Operaciones.Count : 0;

    /// <summary>
    /// Must build the same "alias|usuario|session" string as Pendientes, or pending counts and
    /// `aplicar` would not find the preview stored by `previa`.
    /// </summary>
    private static string Clave(ToolExecutionContext context) =>
        $"{context.Principal.Alias}|{context.Principal.Usuario}|{context.Emitter.SessionId}";

    /// <summary>
    /// What the model sees: the Description text tells it how to use the two steps, and the schema
    /// requires only `accion`. The per-operation checks happen in PrepararAsync, not through the
    /// schema.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Category = ToolCategory.Write,
        Description = """
            Graba por la API del ERP, con vista previa y el sí del usuario. Por ahora, el ABM genérico: dar de alta
            (POST obj/{tabla}), cambiar campos (PUT obj/{tabla}/{id}: sólo los que cambian) o borrar (DELETE
            obj/{tabla}/{id}) registros de las tablas que administra una pantalla ABM (familias, rubros, marcas, zonas,
            depósitos, conceptos, condiciones de pago…). Usuarios, permisos y menú no: tienen su oficio.
            - `previa` con `operaciones` (hasta 50; cada una `metodo`, `ruta` y `cuerpo` con los campos, `caso_de_uso`
              opcional): lee cada registro, valida los campos y te devuelve la vista previa. Mostrásela tal cual y
              esperá el sí. No graba.
            - `aplicar`, en el mensaje siguiente y si el usuario dijo que sí: graba exactamente lo previsualizado (sin
              argumentos). Si pidió un cambio, volvé a `previa`.
            Antes buscá el id y los valores actuales con api_erp (`obj/{tabla}?search=…`): la tabla se dice como la dice
            el usuario («rubros», «marcas») y se busca la de la pantalla. En una baja no supongas quién usa el registro: si
            está en uso, el ABM la rechaza al aplicar y lo dice. Los permisos son los de la pantalla en Seguridad y cada
            cambio queda en el log de la empresa como hecho con Selrovik.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["accion"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray { "previa", "aplicar" },
                },
                ["operaciones"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "previa: lo que se graba, en orden.",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["metodo"] = new JsonObject
                            {
                                ["type"] = "string",
                                ["enum"] = new JsonArray { "POST", "PUT", "DELETE" },
                            },
                            ["ruta"] = new JsonObject
                            {
                                ["type"] = "string",
                                ["description"] = "obj/{tabla} (alta) u obj/{tabla}/{id} (cambio o baja)." },
                            ["cuerpo"] = new JsonObject
                            {
                                ["type"] = "object",
                                ["description"] = "Alta y cambio: los campos (nombre del campo: valor)." },
                            ["caso_de_uso"] = new JsonObject
                            {
                                ["type"] = "string",
                                ["description"] = "La pantalla ABM (opcional: sin esto se busca la que administra la tabla)." },
                        },
                        ["required"] = new JsonArray { "metodo", "ruta" },
                    },
                },
            },
            ["required"] = new JsonArray { "accion" },
        },
        RequiredCapability = "agent.usar",
        Grupo = GruposDeTools.ApiErp,
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(16_000, 180),
    };

    /// <summary>
    /// Any value other than "aplicar", including a missing `accion`, reports the preview wording,
    /// matching how ExecuteAsync dispatches.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        ToolArguments.GetString(arguments, "accion") == "aplicar"
            ? "Grabando los cambios"
            : "Armando la vista previa";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Writing is refused when the principal is looking at a company other than the one in its
        // session, before any argument is read.
        if (context.Principal.ConsultaOtraEmpresa)
            return ToolResult.Error("Por la API se graba sólo en la empresa de tu sesión, no en la consultada.");
        // Without a portal session the local API cannot send anything, so both steps stop here.
        if (!api.ConSesion)
            return ToolResult.Error(
                "En este canal no hay una sesión del portal para grabar por la API: que lo haga desde el portal.");

        // Only the exact string "aplicar" writes; anything else, even an unknown action, builds a
        // preview.
        return ToolArguments.GetString(arguments, "accion") == "aplicar"
            ? await AplicarAsync(context, cancellationToken)
            : await PreviaAsync(arguments, context, cancellationToken);
    }

    // --- Vista previa --------------------------------------------------------

    /// <summary>Resuelve cada operación y arma la vista previa que se le muestra al usuario.</summary>
    private async Task<ToolResult> PreviaAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken ct)
    {
        // A missing `operaciones`, a value that is not an array, or an empty array all give the
        // same error and store nothing.
        if (!arguments.TryGetProperty("operaciones", out var lista)
            || lista.ValueKind != JsonValueKind.Array
            || lista.GetArrayLength() == 0)
            return ToolResult.Error("Falta `operaciones`: cada una con `metodo`, `ruta` y, para alta o cambio, `cuerpo`.");
        // The limit is checked before any API read, so a batch of 51 costs no calls.
        if (lista.GetArrayLength() > MaxOperaciones)
            return ToolResult.Error($"Hasta {MaxOperaciones} operaciones por vista previa: partilo en tandas.");

        var operaciones = new List<Operacion>();
        var texto = new StringBuilder();
        // Dentro de la misma tanda, una clave grabada antes vale como ocupada para la
        // que viene después: dos altas no toman el mismo id.
        var claves = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // Counts from 1 so error messages and preview headings match the position the user sees.
        var n = 0;
        foreach (var op in lista.EnumerateArray())
        {
            n++;
            // Operations are prepared one after another, not in parallel, because `claves` carries
            // the next free key from one alta to the next and depends on the order.
            var (operacion, etiqueta, falla) = await PrepararAsync(op, context, claves, ct);
            // The first failure discards the whole batch without touching Previas, so any earlier
            // preview for this session stays pending.
            if (operacion is null)
                return ToolResult.Error($"Operación {n}: {falla} No se grabó nada.");

            operaciones.Add(operacion);
            texto.Append($"**{n}. {etiqueta}**\n");
        }

        // Stores the batch with the current turn id; AplicarAsync uses it to refuse writing in the
        // same message that showed the preview.
        Previas[Clave(context)] = new Previa(context.Emitter.TurnId, DateTime.UtcNow, operaciones);

        texto.Append("\nNO SE GRABÓ NADA TODAVÍA. Mostrale esta vista previa tal cual (las tablas como están) y preguntale si lo grabás. ")
             .Append("Con su sí, en el mensaje siguiente, `aplicar` graba exactamente esto.");
        // The returned metadata carries only the count; the operations themselves stay in Previas.
        return ToolResult.Ok(texto.ToString(), new Dictionary<string, object?> { ["operaciones"] = operaciones.Count });
    }

    /// <summary>
    /// Resuelve una operación y deja todo listo para grabar, o el texto de por qué no se puede.
    /// </summary>
    private async Task<(Operacion? Operacion, string Etiqueta, string? Falla)> PrepararAsync(
        JsonElement op, ToolExecutionContext context, Dictionary<string, long> claves, CancellationToken ct)
    {
        // A missing method becomes an empty string, which matches no entry in Permitidas.
        var metodo = (ToolArguments.GetString(op, "metodo") ?? string.Empty).Trim().ToUpperInvariant();
        // Any query string is discarded, so filters in the route never reach the write.
        var rutaEntrada = (ToolArguments.GetString(op, "ruta") ?? string.Empty).Split('?')[0].Trim().Trim('/');
        var partes = rutaEntrada.Split('/', StringSplitOptions.RemoveEmptyEntries);

        // Matches on both method and segment count; when nothing matches, the default tuple has a
        // null Metodo. For example, DELETE obj/rubros has two segments and is rejected.
        var permitida = Permitidas.FirstOrDefault(p => p.Metodo == metodo && p.Segmentos == partes.Length);
        // Reading partes[0] is only reached after a match, and every allowed entry needs two or
        // three segments, so the array is never empty there.
        if (permitida.Metodo is null
            || !string.Equals(partes[0], "obj", StringComparison.OrdinalIgnoreCase)
            || partes.Skip(1).Any(p => p == "meta" || p == "consulta"))
            return (null, null!, $"{metodo} /{rutaEntrada} no está entre lo que se puede grabar desde acá: POST obj/{{tabla}}, PUT obj/{{tabla}}/{{id}} o DELETE obj/{{tabla}}/{{id}}. Lo demás va por el oficio que corresponde.");

        // The table is unescaped as typed by the user; the key exists only for the three-segment
        // routes (PUT and DELETE).
        var tabla = Uri.UnescapeDataString(partes[1]);
        var clave = partes.Length == 3 ? Uri.UnescapeDataString(partes[2]) : null;

        // La tabla como la entiende el usuario → la pantalla ABM que la administra.
        var (pantalla, falla) = await abm.ResolverAsync(
            context.Principal.Alias, tabla, permitida.Accion,
            ToolArguments.GetString(op, "caso_de_uso")?.Trim(), ct);
        // When no screen is resolved, its message is passed through; the code relies on
        // ResolverAsync filling `falla` in that case.
        if (pantalla is null)
            return (null, null!, falla!);

        // The screen code travels as the use-case argument of every API call for this operation,
        // both in this read and later in AplicarAsync. The entity name, not the table the user
        // typed, is what goes into the routes.
        var codigo = pantalla.Codigo;
        var nombre = pantalla.Nombre;
        var entidad = pantalla.Entidad;

        // Lo que hay hoy: sirve para mostrarle al usuario cómo queda, y para que
        // un cambio no pueda escribir un campo que la pantalla no tiene.
        var lectura = await api.EnviarAsync("GET", clave is null
            ? $"obj/{Uri.EscapeDataString(entidad)}?page=1&pageSize=1"
            : $"obj/{Uri.EscapeDataString(entidad)}/{Uri.EscapeDataString(clave)}", null, codigo, ct);
        // A null response means there is no session to read with, as opposed to an HTTP error.
        if (lectura is null)
            return (null, null!, "No hay sesión para leer la API.");
        // Any non-success status stops the operation with the message ApiErpTool.Fallo builds from
        // the code and the body.
        if (!lectura.Ok)
            return (null, null!, ApiErpTool.Fallo(lectura.Codigo, "GET", $"obj/{entidad}" + (clave is null ? "" : $"/{clave}"), lectura.Cuerpo));

        JsonNode? leido;
        // For an alta, the read asks for one row of page 1 only to get the column metadata.
        try { leido = JsonNode.Parse(lectura.Texto); }
        catch (JsonException) { return (null, null!, "La API devolvió algo que no se pudo leer al buscar el registro."); }

        // Falls back to the entity name when the response carries no table name.
        var tablaReal = leido?["metadata"]?["tableName"]?.GetValue<string>() ?? entidad;
        // The display name falls back to the property name. isNullable defaults to true, so a
        // column that lacks the flag is never reported as missing in an alta. Columns without a
        // property name are dropped.
        var columnas = (from c in (leido?["metadata"]?["columns"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                        select new Columna(c["propertyName"]?.GetValue<string>() ?? string.Empty,
                            c["displayName"]?.GetValue<string>() is { Length: > 0 } d ? d : c["propertyName"]?.GetValue<string>() ?? string.Empty,
                            c["isPrimaryKey"]?.GetValue<bool>() ?? false,
                            c["isRequired"]?.GetValue<bool>() ?? false,
                            c["isNullable"]?.GetValue<bool>() ?? true))
            .Where(c => c.Propiedad.Length > 0).ToList();

        // For an alta there is no current record. For PUT and DELETE the first element of `data`
        // is taken as the record.
        var actual = clave is null ? null
            : (leido?["data"] as JsonArray)?.FirstOrDefault() as JsonObject;
        // Catches a key that returned an empty result, so a change or deletion of a record that
        // does not exist is refused in the preview.
        if (clave is not null && actual is null)
            return (null, null!, $"No hay un registro {clave} en {tablaReal}.");

        var donde = $"«{nombre}» ({tablaReal})";

        // --- Baja ------------------------------------------------------------
        if (metodo == "DELETE") {
            var encabezado = Etiqueta(actual!, columnas, clave!);
            // The deletion preview lists at most 12 fields and skips those whose displayed text is
            // empty.
            var deltaBaja = new StringBuilder($"Baja en {donde}: {encabezado}\n\n| Campo | Valor |\n|---|---|\n");
            foreach (var c in columnas.Where(c => !string.IsNullOrEmpty(Texto(Valor(actual!, c.Propiedad)))).Take(12))
                deltaBaja.Append($"| {c.Nombre} | {Celda(Texto(Valor(actual!, c.Propiedad)))} |\n");
            // A deletion carries no body; the key is kept so the version step can read the row
            // before and after.
            return (new Operacion("DELETE", $"obj/{Uri.EscapeDataString(entidad)}/{Uri.EscapeDataString(clave!)}",
                    null, codigo, $"baja de {encabezado}", tablaReal, clave, nombre),
                deltaBaja.ToString(), null);
        }

        // --- Cambio ----------------------------------------------------------
        if (!op.TryGetProperty("cuerpo", out var cuerpo)
            || cuerpo.ValueKind != JsonValueKind.Object || !cuerpo.EnumerateObject().Any())
            return (null, null!, "Falta `cuerpo` con los campos que se graban.");

        // Reached only when `cuerpo` is a non-empty object. Each key is resolved either by
        // property name or by display name, and the result is always stored under the property
        // name. If two keys resolve to the same column, the later one wins.
        var campos = new JsonObject();
        foreach (var p in cuerpo.EnumerateObject())
        {
            // El nombre del campo: el que muestra la pantalla ("Descripción") o el de la base.
            var columna = columnas.FirstOrDefault(c =>
                string.Equals(c.Propiedad, p.Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.Nombre, p.Name, StringComparison.OrdinalIgnoreCase));
            // Unknown names are rejected with the property names as the hint, since those are
            // always accepted.
            if (columna is null)
                return (null, null!, $"«{p.Name}» no es un campo de {tablaReal}. Los campos son: {string.Join(", ", columnas.Select(c => c.Propiedad))}.");
            // An alta may set the key explicitly, but a change may not, because a new key would
            // address a different record.
            if (metodo == "PUT" && columna.Clave)
                return (null, null!, $"«{columna.Propiedad}» es la clave de {tablaReal}: no se cambia (es otro registro). Dalo de alta y borrá el viejo si hace falta.");
            // The value is copied raw from the argument JSON, with no type conversion; the API
            // validates types when the write is applied.
            campos[columna.Propiedad] = JsonNode.Parse(p.Value.GetRawText());
        }

        if (metodo == "PUT")
        {
            var encabezado = Etiqueta(actual!, columnas, clave!);
            // The comparison uses the displayed text, not the JSON types. For example, a current
            // number 5 and a requested string "5" both render as "5", so they are not counted as a
            // change.
            var cambios = campos.Where(c => Texto(Valor(actual!, c.Key)) != Texto(c.Value)).ToList();
            // A change with nothing different fails the whole preview rather than adding an empty
            // operation.
            if (cambios.Count == 0)
                return (null, null!, $"{encabezado} ya tiene esos valores: no cambia nada.");

            // Sólo viaja lo que cambia: el resto queda como está en el registro.
            var cuerpoCambio = new JsonObject();
            // Each value is cloned because it already belongs to `campos`, and a JsonNode cannot
            // be added to a second parent.
            foreach (var (campo, valor) in cambios)
                cuerpoCambio[campo] = valor?.DeepClone();

            var sb = new StringBuilder($"Cambio en {donde}: {encabezado}\n\n| Campo | Ahora | Queda |\n|---|---|---|\n");
            foreach (var (campo, valor) in cambios)
                sb.Append($"| {Nombre(columnas, campo)} | {Celda(Texto(Valor(actual!, campo)))} | {Celda(Texto(valor))} |\n");
            return (new Operacion("PUT", $"obj/{Uri.EscapeDataString(entidad)}/{Uri.EscapeDataString(clave!)}",
                    cuerpoCambio.ToJsonString(), codigo, $"cambio de {encabezado}", tablaReal, clave, nombre),
                sb.ToString(), null);
        }

        // --- Alta: clave auto y campos obligatorios --------------------------
        var clavesPk = columnas.Where(c => c.Clave).ToList();
        // The key is filled automatically only when the table has exactly one key column and the
        // caller did not supply it; composite or keyless tables are left as sent.
        if (clavesPk.Count == 1 && clavesPk[0] is { } kCol && !campos.ContainsKey(kCol.Propiedad))
        {
            // Only the first alta for an entity in a batch asks the API; later ones reuse the
            // value cached in `claves`.
            if (!claves.TryGetValue(entidad, out var siguiente))
            {
                var sig = await api.EnviarAsync("GET", $"obj/{Uri.EscapeDataString(entidad)}/meta/siguiente-clave", null, codigo, ct);
                // A failed call, or a `valor` that is missing or not a whole number, gives 0.
                siguiente = sig is { Ok: true } && JsonNode.Parse(sig.Texto)?["valor"] is JsonValue v && v.TryGetValue<long>(out var s) ? s : 0;
            }
            // With 0 the key is left out, so a required, non-nullable key column is then reported
            // as missing below.
            if (siguiente > 0)
            {
                campos[kCol.Propiedad] = siguiente;
                // For example, if the API answers 41, this alta gets 41 and `claves` keeps 42, so
                // the next alta on the same entity in this batch gets 42 without asking again.
                claves[entidad] = siguiente + 1;
            }
        }

        // Only columns that are required and not nullable count; the auto-filled key already sits
        // in `campos` and is not reported.
        var faltan = columnas.Where(c => c.Requerida && !c.Nula && !campos.ContainsKey(c.Propiedad)).Select(c => c.Propiedad).ToList();
        if (faltan.Count > 0)
            return (null, null!, $"Para dar de alta en {tablaReal} faltan: {string.Join(", ", faltan)}.");

        // The alta table shows every field that will be sent, including the automatic key.
        var delta = new StringBuilder($"Alta en {donde}\n\n| Campo | Valor |\n|---|---|\n");
        foreach (var (campo, valor) in campos)
            delta.Append($"| {Nombre(columnas, campo)} | {Celda(Texto(valor))} |\n");
        var clavePk = columnas.Where(c => c.Clave).ToList();
        string? etiquetaPk = null;
        // The indexer yields null when the single key was not filled, and a composite key leaves
        // the label null. Such an alta has no Clave and is left out of the version step.
        if (clavePk.Count == 1 && campos[clavePk[0].Propiedad] is { } kv)
            etiquetaPk = Texto(kv);
        return (new Operacion("POST", $"obj/{Uri.EscapeDataString(entidad)}", campos.ToJsonString(), codigo,
                $"alta en {tablaReal}", tablaReal, etiquetaPk, nombre),
            delta.ToString(), null);
    }

    // --- Aplicar ---------------------------------------------------------------

    /// <summary>Graba lo previsualizado: todo por la API, y lo deja en el log y en el versionado.</summary>
    private async Task<ToolResult> AplicarAsync(ToolExecutionContext context, CancellationToken ct)
    {
        // A missing entry and one older than 30 minutes give the same answer.
        if (!Previas.TryGetValue(Clave(context), out var previa) || DateTime.UtcNow - previa.Cuando > Vigencia)
            return ToolResult.Error("No hay una vista previa para grabar (o pasó más de media hora): armala con `previa` y mostrásela.");
        // Equal turn ids mean the preview was produced in the message now being answered, so the
        // user has not had a chance to reply yet.
        if (previa.TurnId == CorreccionDelTurno.TurnoParaAplicar(context))
            return ToolResult.Error("No grabé: la vista previa la mostraste en este mismo mensaje. Esperá el sí del usuario.");

        // A non-null result from the confirmation check is returned as is. Nothing is removed yet,
        // so the same preview can still be applied later.
        var plan = ConfirmacionHumana.ExigirSiEnElMensaje(context, "los cambios",
            previa.Operaciones.Select(o => o.Etiqueta));
        if (plan is not null) return plan;

        // Cada operación va por la API, que la deja en el log de la empresa.
        if (!Previas.TryRemove(KeyValuePair.Create(Clave(context), previa)))
            return ToolResult.Error("No grabé: esa vista previa ya se grabó o se está grabando.");
        // The TryRemove just above succeeds only if the stored value is still this same Previa
        // instance, so two concurrent `aplicar` calls cannot both write it. From here on the
        // preview is gone even if every operation fails; retrying needs a new `previa`.
        var hechas = new List<string>();
        var grabadas = new List<Operacion>();
        var fallas = new List<string>();
        // The database context serves only to read rows for the version; all writes go through the
        // API.
        await using var db = dbFactory.CreateDbContext(context.Principal.Alias);
        // Cuando se toca más de un registro, se lee antes lo que había para
        // armar después la versión con el antes y el después.
        var conVersion = previa.Operaciones.Select(o => (o.Tabla, o.Clave)).Distinct().Count() > 1;
        // The before rows are read only when more than one distinct (table, key) pair is involved.
        // For example, two altas without a known key share the pair (table, null) and count as
        // one.
        var antes = conVersion
            ? await LeerAsync(db, previa.Operaciones, ct)
            : new Dictionary<Operacion, (IEntityType? Tipo, Dictionary<string, object?>? Fila)>();
        // Operations are sent in preview order, and a failure does not stop the rest. The batch is
        // not atomic: earlier successes stay written.
        foreach (var op in previa.Operaciones)
        {
            ApiLocal.Respuesta? r = null;
            try
            {
                r = await api.EnviarAsync(op.Metodo, op.Ruta, op.Cuerpo, op.CasoDeUso, ct);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // Network errors and timeouts are recorded as failures of this operation.
                // Cancellation requested by the caller, or any other exception, propagates and
                // ends the loop.
                fallas.Add($"{op.Etiqueta}: la API no respondió ({ex.Message})");
                continue;
            }
            // A null response means there was no session; any other non-success goes through
            // Motivo.
            if (r is { Ok: true })
            {
                hechas.Add(op.Etiqueta);
                grabadas.Add(op);
            }
            else
                fallas.Add($"{op.Etiqueta}: {(r is null ? "no hay sesión" : Motivo(r))}");
        }

        // The summary always reports "done of total", followed by the failures when there are any.
        var sb = new StringBuilder($"Grabé {hechas.Count} de {previa.Operaciones.Count}");
        sb.Append(hechas.Count > 0 ? ": " + string.Join("; ", hechas) + "." : ".");
        if (fallas.Count > 0)
            sb.Append("\nNO SE GRABÓ: ").Append(string.Join("; ", fallas)).Append('.');
        sb.Append("\nCada cambio quedó en el log de la empresa a nombre del usuario, como hecho con Selrovik.");

        // Lo grabado queda además como una versión aparte, con su tarjeta.
        if (conVersion && grabadas.Count > 0)
        {
            // VersionarAsync returns null when fewer than two records actually differ; the card is
            // emitted only when a version number exists, while the footer is added in both cases.
            int? numero = await VersionarAsync(context, db, antes, grabadas, ct);
            if (numero is { } nro)
                await VersionTarjeta.EmitirAsync(context, nro,
                    $"Listo: grabé {grabadas.Count} en {grabadas[0].Pantalla}", grabadas.Count, ct);
            sb.Append(VersionTarjeta.Pie(numero));
        }

        // The call counts as an error only when nothing was written; a partial success returns Ok
        // with the failures in the text.
        return hechas.Count == 0
            ? ToolResult.Error(sb.ToString())
            : ToolResult.Ok(sb.ToString(), new Dictionary<string, object?> { ["grabadas"] = hechas.Count });
    }

    /// <summary>
    /// Lee de la base cada registro que toca una operación, tal como está, para<para/>
    /// armar la versión con el antes y el después.
    /// </summary>
    private static async Task<Dictionary<Operacion, (IEntityType? Tipo, Dictionary<string, object?>? Fila)>> LeerAsync(
        SabioDbContext.SabioDbContext db, IEnumerable<Operacion> operaciones, CancellationToken ct)
    {
        // Keyed by Operacion, which as a record compares by value, so two identical operations
        // share one entry.
        var salida = new Dictionary<Operacion, (IEntityType?, Dictionary<string, object?>?)>();
        foreach (var op in operaciones)
        {
            // An alta whose key was never known cannot be looked up, so it gets no entry and is
            // left out of the version.
            if (op.Clave is null) continue;
            var entidad = VersionesModelo.Entidad(db, op.Tabla);
            // Tables the model does not know, or does not treat as versionable, are skipped, as
            // are keys that cannot be converted to the entity's key values.
            if (entidad is null || !VersionesModelo.Versionable(entidad)) continue;
            var pk = VersionesModelo.ValoresClave(entidad, op.Clave);
            if (pk is null) continue;
            // Clearing first makes FindAsync query the database instead of returning an instance
            // already tracked from an earlier read, which would hide the changes the API just
            // wrote.
            db.ChangeTracker.Clear();
            object? fila = await db.FindAsync(entidad.ClrType, pk, ct);
            // A null Fila means the row did not exist; properties without a CLR property (shadow
            // properties) are captured as null.
            salida[op] = (entidad, fila is null ? null : entidad.GetProperties()
                .ToDictionary(p => p.Name, p => p.PropertyInfo?.GetValue(fila)));
        }
        // Leaves nothing tracked, so the after read in VersionarAsync also starts fresh.
        db.ChangeTracker.Clear();
        return salida;
    }

    /// <summary>
    /// Arma el «antes/después» de lo grabado y lo guarda como una versión aparte.<para/>
    /// Con menos de dos registros versionados no arma nada.
    /// </summary>
    private async Task<int?> VersionarAsync(
        ToolExecutionContext context, SabioDbContext.SabioDbContext db,
        Dictionary<Operacion, (IEntityType? Tipo, Dictionary<string, object?>? Fila)> antes,
        List<Operacion> grabadas, CancellationToken ct)
    {
        // Reads the after rows with the same rules as the before read, so both dictionaries have
        // the same kinds of keys.
        var despues = await LeerAsync(db, grabadas, ct);
        // The version type and use case come from the first written operation, even if the batch
        // touched several tables.
        var v = new VersionEnCurso { Tipo = grabadas[0].Tabla.ToUpperInvariant(), CasoDeUso = grabadas[0].CasoDeUso };
        var altas = 0; var cambios = 0; var bajas = 0;
        foreach (var op in grabadas)
        {
            // Without both a before and an after entry, or without a known entity type, the
            // operation is not versioned.
            if (!antes.TryGetValue(op, out var previo) || !despues.TryGetValue(op, out var ahora) || previo.Tipo is null) continue;
            var tipo = previo.Tipo;
            var tabla = VersionesModelo.Tabla(tipo);
            // A deletion counts only when the row existed before and is gone after, so a deletion
            // that the API accepted without removing the row is not recorded.
            if (op.Metodo == "DELETE" && previo.Fila is not null && ahora.Fila is null)
            {
                v.Baja(tabla, op.Clave!, VersionesModelo.Foto(tipo, p => previo.Fila.GetValueOrDefault(p.Name)));
                bajas++;
            }
            else if (op.Metodo == "POST" && ahora.Fila is not null)
            {
                // For an alta the before entry exists with a null row, so only the after snapshot
                // is checked.
                v.Alta(tabla, op.Clave!, VersionesModelo.Foto(tipo, p => ahora.Fila.GetValueOrDefault(p.Name)));
                altas++;
            }
            else if (op.Metodo == "PUT" && previo.Fila is not null && ahora.Fila is not null)
            {
                var cambio = false;
                // A change compares every mapped property, so fields set by the database or the
                // API on save also appear, not only the fields that were sent.
                foreach (var p in tipo.GetProperties())
                {
                    var columna = VersionesModelo.Columna(p);
                    var valorAntes = previo.Fila.GetValueOrDefault(p.Name);
                    var ahoraV = ahora.Fila.GetValueOrDefault(p.Name);
                    // Secret columns and unchanged values are skipped, and so are values that
                    // Guardable cannot store; the record counts once however many columns differ.
                    if (VersionesModelo.EsSecreto(columna) || VersionesModelo.Iguales(valorAntes, ahoraV)) continue;
                    if (!VersionesModelo.Guardable(p, valorAntes, out var dAntes, out var tAntes)
                        || !VersionesModelo.Guardable(p, ahoraV, out var dSobre, out var tSobre)) continue;
                    v.Cambio(tabla, op.Clave!, columna, dAntes, dSobre, tAntes, tSobre);
                    cambio = true;
                }
                if (cambio) cambios++;
            }
        }
        var cuantos = altas + cambios + bajas;
        // Even when several records were sent, fewer than two real altas, changes or deletions
        // produce no version.
        if (cuantos < 2) return null;
        var pantalla = grabadas[0].Pantalla;
        v.Cantidad = cuantos;
        // The title names a single kind when only one kind occurred. For example, (3, 0, 0) gives
        // "Alta de 3 registros en …". Since at least two items are counted, the first pattern
        // never sees all zeros.
        v.Titulo = (altas, cambios, bajas) switch
        {
            (0, 0, _) => $"Baja de {bajas} registros en {pantalla}",
            (0, _, 0) => $"Cambio de {cambios} registros en {pantalla}",
            (_, 0, 0) => $"Alta de {altas} registros en {pantalla}",
            _ => $"{pantalla}: {altas} altas, {cambios} cambios y {bajas} bajas",
        };
        return await versiones.GrabarAparteAsync(context.Principal.Alias, v, ct);
    }

    // --- Armado de los datos ---------------------------------------------------

    private static JsonNode? Valor(JsonObject registro, string propiedad)
        => registro.FirstOrDefault(p => string.Equals(p.Key, propiedad, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>El formato con que se muestran fechas y números.</summary>
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// Turns a JSON value into the text shown in the tables and used to compare changes: null gives
    /// "", and objects and arrays keep their JSON.
    /// </summary>
    private static string Texto(JsonNode? valor)
    {
        if (valor is not JsonValue v)
            return valor?.ToJsonString() ?? string.Empty;
        // A string is shown as a date only if it parses and has '-' at positions 4 and 7; a
        // midnight time shows the day alone.
        if (v.TryGetValue<string>(out var s))
            // Las fechas ISO se muestran como dd/MM/yyyy, con la hora si la tienen.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
                   && s.Length >= 10 && s[4] == '-' && s[7] == '-'
                ? fecha.ToString(fecha.TimeOfDay == TimeSpan.Zero ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm", Ar)
                : s.Trim();
        if (v.TryGetValue<bool>(out var b))
            return b ? "Sí" : "No";
        // Numbers use the es-AR culture, which writes a comma decimal separator: 5.0 shows as "5"
        // and 2.5 as "2,5".
        if (v.TryGetValue<decimal>(out var d))
            return d.ToString(d == decimal.Truncate(d) ? "0" : "0.##########", Ar);
        return v.ToJsonString();
    }

    private static string Celda(string texto)
    {
        // Pipes and line breaks would break the markdown table row, so they are replaced.
        var limpio = texto.Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ');
        // Empty text shows "(vacío)", and anything longer than 80 characters is cut to 80 followed
        // by an ellipsis.
        return limpio.Length == 0 ? "(vacío)" : limpio.Length <= 80 ? limpio : limpio[..80] + "…";
    }

    private static string Nombre(List<Columna> columnas, string propiedad)
        => columnas.FirstOrDefault(c => string.Equals(c.Propiedad, propiedad, StringComparison.OrdinalIgnoreCase))?.Nombre ?? propiedad;

    /// <summary>El registro por algo legible (la descripción de un rubro), no sólo el id.</summary>
    private static string Etiqueta(JsonObject registro, List<Columna> columnas, string id)
    {
        // Tries the listed property names in this order and takes the first non-empty value. For
        // example, a record 12 whose name field reads "Herramientas" gives 12 «Herramientas»; with
        // no such value it gives "registro 12".
        var descriptivo = new[] { "descri", "nombre", "detalle", "titulo", "descripcion" }
            .Select(p => columnas.FirstOrDefault(c => string.Equals(c.Propiedad, p, StringComparison.OrdinalIgnoreCase)))
            .Where(c => c is not null)
            .Select(c => Texto(Valor(registro, c!.Propiedad)))
            .FirstOrDefault(t => t.Length > 0);
        return descriptivo is null ? $"registro {id}" : $"{id} «{descriptivo}»";
    }

    private static string Motivo(ApiLocal.Respuesta r)
    {
        try
        {
            // Prefers the `message` field of a JSON error body; a body that does not parse as JSON
            // is caught and falls through.
            var motivo = JsonNode.Parse(r.Texto)?["message"]?.GetValue<string>();
            if (motivo is { Length: > 0 })
                return $"{(int)r.Codigo} {motivo}";
        }
        catch (JsonException) { }
        // Otherwise the raw body follows the numeric status, cut to 300 characters.
        var cuerpo = r.Texto.Length > 300 ? r.Texto[..300] + "…" : r.Texto;
        return $"{(int)r.Codigo} {cuerpo}";
    }

    /// <summary>Una operación ya preparada: lo que se manda, y el nombre legible de lo que toca.</summary>
    private sealed record Operacion(
        string Metodo, string Ruta, string? Cuerpo, string CasoDeUso, string Etiqueta,
        string Tabla, string? Clave, string Pantalla);

    /// <summary>Lo que se previsualizó, para grabar después sin volver a armarlo.</summary>
    private sealed record Previa(string TurnId, DateTime Cuando, List<Operacion> Operaciones);

    /// <summary>Una columna de la entidad: cómo entra en el cuerpo y qué exige la base.</summary>
    private sealed record Columna(string Propiedad, string Nombre, bool Clave, bool Requerida, bool Nula);
}
