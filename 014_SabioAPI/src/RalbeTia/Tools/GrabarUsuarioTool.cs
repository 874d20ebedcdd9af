/*
 * Turns an agent's tool call into one user-record request, or one request per row in a batch, and
 * sends each to the users service as a draft change that is never applied directly. ExecuteAsync
 * first runs the other-company guard, then either goes to LoteAsync for a `lote` array or handles
 * a single request. Both paths build requests with Pedido, which merges a row's own fields with
 * the shared top-level ones. Both then emit the draft and attach its status to the reply text. The
 * descriptor and the service are the only state, both set in the constructor.
 */
using System.Text;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// `grabar_usuario`: alta o retoque de un interno. El agente no arma la ficha:
/// pasa la pista de a quién y los cambios, y el pipeline rellena el resto
/// igual de ancho que en la pantalla. Nunca graba directo: el cambio queda en
/// el borrador y lo confirma el botón (`aplicar_usuarios`).
/// </summary>
public sealed class GrabarUsuarioTool : IAgentTool
{
    /// <summary>
    /// Used as the descriptor name, so the agent calls the tool by this exact string.
    /// </summary>
    public const string ToolName = "grabar_usuario";
    /// <summary>
    /// The one service used for everything: recording each request, emitting the draft, and
    /// building the status text attached to both success and error replies.
    /// </summary>
    private readonly IUsuariosIAService _usuarios;

    /// <summary>Tope del altazo: más que esto, alguien se va de mano.</summary>
    private const int MaxLote = 60;

    /// <summary>
    /// Builds the descriptor once per instance. The schema marks no property as required, so every
    /// field may be missing and Pedido must cope with that. Each `lote` row accepts only a subset
    /// of fields: nombre, email, login, clave_plano, copiar_de, grupos and deposito_nombre. MaxLote
    /// appears in both the batch check and the `lote` description text, so changing the constant
    /// updates both.
    /// </summary>
    public GrabarUsuarioTool(IUsuariosIAService usuarios)
    {
        _usuarios = usuarios;
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Crear o actualizar un interno. quien = cualquier pista (nombre, mail).\r\n" +
                "crear=true para alta (con el nombre alcanza; mail, clave y\r\n" +
                "depósito solo si los dijeron, y entonces se validan). copiar_de =\r\n" +
                "pista de a quién clonar. Si ya es idéntico (mismos grupos y\r\n" +
                "pantallas de Seguridad) la tool lo dice: no armes otra ficha.\r\n" +
                "quitar_grupos = sacarle un grupo (Logística) sin pisar el resto.\r\n" +
                "Varias altas: `lote` con una fila por persona (nombre, mail,\r\n" +
                "login, clave_plano; y si cambian por fila, copiar_de, grupos,\r\n" +
                "deposito_nombre). Lo que pases afuera del lote (copiar_de, grupos,\r\n" +
                "deposito_nombre…) vale para todas las filas. Una sola llamada: no\r\n" +
                "llames una vez por persona. NO graba: suma o retoca el borrador.\r\n" +
                "El login va sin acentos ni espacios y máximo 10; la caja da igual.\r\n" +
                "El pipeline lo normaliza igual. Lo mejor es no pasarlo.\r\n" +
                "Nunca pongas el mail en login. Si el mail ya existe, no duplica.\r\n" +
                "Para grabar: aplicar_usuarios o el botón del canvas.",
            ParametersSchema = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "object",
                ["properties"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["quien"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Pista de a quién editar."
                    },
                    ["numero"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer" },
                    ["crear"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "boolean", ["description"] = "true = alta."
                    },
                    ["login"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Login (máx. 10): sin acentos ni espacios. Mayúscula/minúscula da igual. Nunca el mail. Opcional: si no lo pasás, lo arma el pipeline."
                    },
                    ["nombre"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                    ["email"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Opcional. Si lo pasás, tiene que ser una dirección válida."
                    },
                    ["clave_plano"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Opcional. Vacío = queda sin clave web."
                    },
                    ["deposi"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer" },
                    ["deposito_nombre"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                    ["area"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer" },
                    ["area_nombre"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                    ["unineg"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer" },
                    ["unineg_nombre"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                    ["ptovta"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer" },
                    ["puede_ingresar"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" },
                    ["es_root"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" },
                    ["grupos"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" }
                    },
                    ["copiar_de"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Pista de a quién copiar (nombre, mail, login)."
                    },
                    ["quitar_grupos"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new System.Text.Json.Nodes.JsonObject
                            { ["type"] = "string" },
                        ["description"] = "Grupos a sacar (Logística). No pisa los demás."
                    },
                    ["lote"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "Varias altas en una llamada (hasta " + MaxLote +
                            "). Cada fila es una persona; los campos de afuera valen para todas.",
                        ["items"] = new System.Text.Json.Nodes.JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new System.Text.Json.Nodes.JsonObject
                            {
                                ["nombre"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                                ["email"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                                ["login"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                                ["clave_plano"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                                ["copiar_de"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                                ["grupos"] = new System.Text.Json.Nodes.JsonObject
                                {
                                    ["type"] = "array",
                                    ["items"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" }
                                },
                                ["deposito_nombre"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" }
                            }
                        }
                    }
                }
            },
            Category = ToolCategory.Write,
            RequiredCapability = "agent.usuarios",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(12000, 180)
        };
    }

    /// <summary>
    /// Set only in the constructor; callers read this to register and gate the tool.
    /// </summary>
    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Looks only at the top-level `crear` flag. A batch call that leaves `crear` out, even though
    /// its rows become new users, is narrated as an edit.
    /// </summary>
    public string DescribeCall(System.Text.Json.JsonElement arguments)
    {
        // Alta y edición se narran distinto: el progreso no miente.
        return UsuarioToolJson.Flag(arguments, "crear")
            ? "Armando el alta de usuario"
            : "Armando la edición de usuario";
    }

    /// <summary>
    /// Order matters: the company guard runs before any argument is read, and the batch branch
    /// returns before the single-request code runs. A call therefore never mixes the two paths.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // A non-null result from the guard is returned as-is, so no request reaches the service
        // for another company.
        var intruso = UsuarioToolJson.SiMiraOtraEmpresa(context);
        if (intruso != null) return intruso;

        // Altazo: `lote` trae una fila por interno y se pasa todo por el
        // borrador, con el mismo camino de malla y el mismo botón de
        // confirmar que un alta de uno solo.
        if (arguments.TryGetProperty("lote", out var lote) &&
            lote.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // `lote` counts only when it is a JSON array. A `lote` sent as an object or string is
            // ignored, and the call is handled as a single request built from the top-level
            // fields.
            return await LoteAsync(arguments, lote, context, cancellationToken).ConfigureAwait(false);
        }

        // The same element is passed as both row and general, so every inherited field resolves to
        // the top-level arguments. Because esFila is false, the "who" hint can also come from
        // `login`.
        var pedido = Pedido(arguments, arguments, esFila: false);
        // aplicarDirecto is always false here, so the service only adds to or edits the draft;
        // confirming it is left to the apply step.
        var dto = await _usuarios.GrabarAsync(
            context.Principal.AliasDatos, pedido, UsuarioToolJson.Sesion(context), cancellationToken,
            aplicarDirecto: false).ConfigureAwait(false);

        // A failed result becomes an error reply that still carries the draft's status. A null
        // service message is replaced by a fixed fallback text.
        if (!dto.Success)
            return ToolResult.Error(UsuarioToolJson.RechazoConEstado(_usuarios, context,
                dto.Mensaje ?? "No se pudo grabar el usuario."));

        // The draft is emitted only when the service reports one exists, for example not when the
        // target already matches.
        if (dto.HayBorrador)
            await UsuarioToolJson.EmitirDraftAsync(_usuarios, context, cancellationToken).ConfigureAwait(false);

        var texto = new StringBuilder();
        // The prefix follows the service's Aplicado flag: "Listo." if it reports the change as
        // applied, "Previa." if it is still a preview.
        texto.Append(dto.Aplicado ? "Listo. " : "Previa. ");
        texto.Append(dto.Mensaje).Append('\n');
        // Each diff line becomes a "- " bullet under the message, one per line.
        foreach (var linea in dto.Diff) texto.Append("- ").Append(linea).Append('\n');

        // The structured data repeats the service's action, number and login so the caller does
        // not have to parse the text.
        return ToolResult.Ok(
            UsuarioToolJson.ConEstadoDelBorrador(_usuarios, context, texto.ToString()),
            new Dictionary<string, object?>
            {
                ["aplicado"] = dto.Aplicado,
                ["accion"] = dto.Accion,
                ["numero"] = dto.Numero,
                ["login"] = dto.Login
            });
    }

    /// <summary>
    /// Rows are recorded one at a time with one shared session. A failing row does not stop the
    /// loop; it is listed as an error, and the rows after it are still tried.
    /// </summary>
    private async Task<ToolResult> LoteAsync(
        System.Text.Json.JsonElement arguments,
        System.Text.Json.JsonElement lote,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Only object elements count as rows. Strings, numbers or nulls in the array are dropped
        // silently and do not count toward the total or the limit.
        var filas = lote.EnumerateArray()
            .Where(f => f.ValueKind == System.Text.Json.JsonValueKind.Object)
            .ToList();
        // Both checks run before any service call, so a rejected batch leaves the draft untouched.
        if (filas.Count == 0)
            return ToolResult.Error(
                "El lote vino vacío: pasá una fila por persona con al menos el nombre.");
        // Example: 61 object rows give "El lote trae 61 filas y el tope es 60" and nothing is
        // recorded; 60 rows pass.
        if (filas.Count > MaxLote)
            return ToolResult.Error(
                $"El lote trae {filas.Count} filas y el tope es {MaxLote}. Partilo en llamadas de hasta {MaxLote}.");

        var sesion = UsuarioToolJson.Sesion(context);
        var lineas = new List<string>();
        var ok = 0;
        foreach (var fila in filas)
        {
            // Each row is built against the top-level arguments as the general source, so fields a
            // row leaves out are inherited.
            var pedido = Pedido(fila, arguments, esFila: true);
            // Set after Pedido because Pedido never sets it; the single-request path leaves it
            // unset.
            pedido.EnLote = true; // el borrador se acumula, no se recorta al tope de pantalla
            // The label used in the summary prefers the row's name, then its hint, then a fixed
            // placeholder. The placeholder only shows when both are null.
            var nombre = pedido.Nombre ?? pedido.Quien ?? "(sin nombre)";
            var dto = await _usuarios.GrabarAsync(
                context.Principal.AliasDatos, pedido, sesion, cancellationToken,
                aplicarDirecto: false).ConfigureAwait(false);
            if (dto.Success)
            {
                ok++;
                // The login is appended only when the service returned a non-blank one.
                lineas.Add("ok · " + nombre +
                    (string.IsNullOrWhiteSpace(dto.Login) ? "" : " → login " + dto.Login));
            }
            else
            {
                // A null service message falls back to "no se pudo armar".
                lineas.Add("error · " + nombre + ": " + (dto.Mensaje ?? "no se pudo armar"));
            }
        }

        // The draft is emitted once for the whole batch and only if at least one row succeeded. If
        // ok is 0, the call returns an error carrying the draft status instead of success data.
        if (ok > 0)
            await UsuarioToolJson.EmitirDraftAsync(_usuarios, context, cancellationToken).ConfigureAwait(false);

        var texto = new StringBuilder();
        // Example: 5 rows with 3 accepted give "Lote: 3 de 5 quedaron en el borrador.". The
        // bullets are then sorted with a boolean key, so the failures come first. The sort keeps
        // the original order within each group.
        texto.Append("Lote: ").Append(ok).Append(" de ").Append(filas.Count)
             .Append(" quedaron en el borrador.\n");
        // Primero lo trabado, después lo armado: pocas malas no quedan tapadas por el lote entero.
        foreach (var l in lineas.OrderBy(l => l.StartsWith("ok", StringComparison.Ordinal))) texto.Append("- ").Append(l).Append('\n');

        // Si todas cayeron, el lote no se armó: la UI no muestra la botonera.
        return ok > 0
            ? ToolResult.Ok(
                UsuarioToolJson.ConEstadoDelBorrador(_usuarios, context, texto.ToString()),
                new Dictionary<string, object?> { ["lote"] = filas.Count, ["ok"] = ok })
            : ToolResult.Error(UsuarioToolJson.RechazoConEstado(_usuarios, context, texto.ToString()));
    }

    /// <summary>
    /// Arma el pedido de una fila. La pista de a quién sale de "quien"
    /// (y, fuera del lote, también de "login").
    /// </summary>
    /// <remarks>
    /// Los campos se leen del objeto efectivo (la fila si los trae, si no los
    /// generales): un lote puede reclamar otro depósito, otro grupo o copiar a
    /// otra persona sin que la orden se parta en varias llamadas.
    /// </remarks>
    private static UsuarioGrabarRequestDTO Pedido(
        System.Text.Json.JsonElement fila,
        System.Text.Json.JsonElement general,
        bool esFila)
    {
        // Fila que declara los suyos pisa a los generales; sin ellos, hereda.
        System.Text.Json.JsonElement De(string nombre) =>
            Tiene(fila, nombre) ? fila : general;

        // Quien, Numero, Login, Nombre, Email, ClavePlano, EsRoot and QuitarGrupos are read from
        // the row only. Depot, area, business-unit, point-of-sale, PuedeIngresar, Grupos and
        // CopiarDe fall back to the general object through De. The hint comes from "quien", and
        // outside a batch also from "login".
        var quien = UsuarioToolJson.Pista(fila, "quien", esFila ? "quien" : "login");
        var numero = UsuarioToolJson.Entero16(fila, "numero");
        // Inside a batch, a row without "crear" becomes a new user when it has an empty hint and
        // no number. Example: {nombre:"Ana"} becomes an alta, while {quien:"ana@x"} becomes an
        // edit. Outside a batch, the general flag is used. The later zero check runs after
        // inheritance, so a top-level deposi of 0 also ends up null.
        var pedido = new UsuarioGrabarRequestDTO
        {
            Quien = quien,
            Numero = numero,
            Crear = Tiene(fila, "crear")
                ? UsuarioToolJson.Flag(fila, "crear")
                : (esFila ? quien.Length == 0 && !numero.HasValue : UsuarioToolJson.Flag(general, "crear")),
            Login = Vacio(UsuarioToolJson.Texto(fila, "login")),
            Nombre = Vacio(UsuarioToolJson.Texto(fila, "nombre")),
            Email = Vacio(UsuarioToolJson.Texto(fila, "email")),
            ClavePlano = Vacio(UsuarioToolJson.Texto(fila, "clave_plano")),
            Deposi = UsuarioToolJson.Entero16(De("deposi"), "deposi"),
            DepositoNombre = Vacio(UsuarioToolJson.Texto(De("deposito_nombre"), "deposito_nombre")),
            Area = UsuarioToolJson.Entero16(De("area"), "area"),
            AreaNombre = Vacio(UsuarioToolJson.Texto(De("area_nombre"), "area_nombre")),
            Unineg = UsuarioToolJson.Entero16(De("unineg"), "unineg"),
            UninegNombre = Vacio(UsuarioToolJson.Texto(De("unineg_nombre"), "unineg_nombre")),
            Ptovta = UsuarioToolJson.Entero16(De("ptovta"), "ptovta"),
            // Si no vienen, quedan en null.
            PuedeIngresar = Tiene(De("puede_ingresar"), "puede_ingresar")
                ? UsuarioToolJson.Flag(De("puede_ingresar"), "puede_ingresar")
                : null,
            EsRoot = Tiene(fila, "es_root")
                ? UsuarioToolJson.Flag(fila, "es_root")
                : null,
            // null = no se tocan.
            Grupos = Tiene(De("grupos"), "grupos")
                ? UsuarioToolJson.Textos(De("grupos"), "grupos")
                : null,
            CopiarDe = Vacio(UsuarioToolJson.Texto(De("copiar_de"), "copiar_de")),
            QuitarGrupos = Tiene(fila, "quitar_grupos")
                ? UsuarioToolJson.Textos(fila, "quitar_grupos") : null
        };

        // Un default del modelo no es depósito 0: se trata como si no lo
        // dijeron y se deja que el pipeline defina.
        if (pedido.Deposi is 0) pedido.Deposi = null;
        return pedido;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null. For example, login "  " counts as not given, and
    /// the pipeline builds it.
    /// </summary>
    private static string? Vacio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// An explicit JSON null counts as absent. A row with "grupos": null therefore inherits the
    /// top-level groups, while "grupos": [] is present and passes an empty list instead of null.
    /// </summary>
    private static bool Tiene(System.Text.Json.JsonElement arguments, string name) =>
        arguments.TryGetProperty(name, out var v) &&
        v.ValueKind is not (System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined);
}
