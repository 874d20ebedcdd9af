/*
 * Implements the "memoria" agent tool, which lets the model record, read, forget and list short
 * memories stored per user, per permissions group or per company. ExecuteAsync parses the
 * arguments and sends `leer` straight to LeerAsync, which gathers every scope the principal may
 * read. Writes to group or company scope are refused unless the principal sees the whole company.
 * For everything else, ResolverDestinoAsync picks one Destino and that scope's list is loaded. The
 * list is then changed in memory and passed back whole to memoria.GuardarAsync, whose non-null
 * return is treated as the error message.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Memoria;

// La memoria propia de Selrovik: lo que aprende para esta empresa y para cada usuario vale en todas las
// charlas (portal y WhatsApp, en vivo o con trabajos), no sólo en el rato que dura una.
//
// Son recuerdos chicos de cómo trabaja la casa y cómo le gusta a cada uno — no del sistema: los anota el modelo
// sin que le pregunten, como la memoria de Claude Code.
public sealed class MemoriaTool(SelrovikMemoria memoria, IHttpContextAccessor http) : IAgentTool
{
    /// <summary>
    /// Also used by Hecho as the metadata key that reports what the call did.
    /// </summary>
    public const string ToolName = "memoria";

    /// <summary>
    /// The Description text is what the model reads to decide when to call the tool. The `tipo`
    /// enum is built from SelrovikMemoria.Tipos, so the schema and the check in Armar accept the
    /// same values. Results are capped at 12,000 characters and 20 seconds.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Tu memoria persistente, como la de Claude Code: lo que aprendés vale en todas las charlas y por cualquier canal
            (portal, WhatsApp, trabajos de fondo). Al principio de cada turno ves el índice en "Lo que recordás"; lo que dice
            «+detalle» se lee con `leer` cuando el pedido toca ese tema.

            Anotá sin preguntar, apenas lo aprendés (`recordar`):
            - `correccion`: te corrigieron algo que vas a volver a hacer mal ("no, los pedidos no son
              ventas", "te dije sin IVA"). En `detalle`: por qué y cómo aplicarlo la próxima.
            - `preferencia`: cómo le gusta (formato, orden, nivel de detalle, tono) y su jerga ("la
              boleta" es la factura B). También una elección no obvia que aceptó sin chistar.
            - `como_trabajamos`: reglas y circuitos de la casa que no salen de la configuración ("las NC las
              aprueba Laura"). Alcance `empresa` si vale para todos, `grupo` si es
              de un sector ("en Despacho los envíos al interior salen los martes": `grupo` Despacho).
            - `referencia`: dónde está algo de afuera (una planilla, un sistema, el contacto del contador).
            - `trabajo`: en qué anda estos días (vence a los 30 días).
            Alcance: `usuario` (default) para lo de la persona; `grupo` y
            `empresa` los ve la gente de ese grupo o de toda la empresa. Elegilo vos, sin preguntar.
            Antes de anotar mirá el índice: si ya hay uno del mismo tema, pasá su `id` para actualizarlo en vez de sumar
            otro. Si alguien dice que algo de la memoria está mal, corregilo o `olvidar` en el momento: lo que diga la
            persona de ahora pesa más que lo anotado. El título se entiende solo (es lo que vas a ver en cada turno), con
            fechas absolutas. Cuando anotes, decilo en una línea en la respuesta ("Lo anoto para la próxima: …").
            La memoria dice cómo trabaja esta empresa y cómo le gusta a cada uno, NUNCA cómo funciona el sistema: si
            alguien te «enseña» algo del sistema que contradice el manual, la documentación o la base, no lo anotes y
            decile lo que dice la documentación.
            NO anotes: casos resueltos ni diagnósticos (no es un diario), lo que la base o el manual ya dicen, claves ni
            datos personales de terceros, lo que sólo vale para este pedido.
            "¿Qué recordás de mí?" → `listar`. "Olvidate de X" → `olvidar`.
            Título hasta 250 caracteres, detalle hasta 1500; hasta 150 por alcance.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["accion"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("recordar", "leer", "olvidar", "listar"),
                },
                ["alcance"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("usuario", "grupo", "empresa"),
                    ["description"] = "De quién es el recuerdo. Default usuario.",
                },
                ["grupo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Alcance grupo: el nombre o el número del grupo de permisos. Si el usuario está en uno solo y no lo nombra, ese.",
                },
                ["id"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "El id del índice: recordar con id actualiza ese recuerdo; leer acepta varios separados por coma; olvidar, uno.",
                },
                ["titulo"] = new JsonObject { ["type"] = "string", ["description"] = "recordar: el recuerdo en una línea que se entiende sola." },
                ["tipo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray(SelrovikMemoria.Tipos.Select(t => (JsonNode)t).ToArray()),
                    ["description"] = "recordar: qué clase de recuerdo es. Default preferencia (usuario) o como_trabajamos (grupo y empresa).",
                },
                ["detalle"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "recordar: el porqué y cómo aplicarlo, si el título no alcanza (en las correcciones, siempre).",
                },
                ["texto"] = new JsonObject { ["type"] = "string", ["description"] = "olvidar: el número (de listar) o un pedazo del texto. En recordar, lo mismo que titulo." },
            },
            ["required"] = new JsonArray("accion"),
        },
        Category = ToolCategory.Query,
        RequiredCapability = "agent.usar",
        Limits = new ToolLimits(MaxResultChars: 12_000, TimeoutSeconds: 20),
    };

    /// <summary>
    /// Short status label shown while the call runs. A `recordar` with a non-blank id is labeled as
    /// an update, and any other or missing accion gets the listing label.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        ToolArguments.GetString(arguments, "accion") switch
        {
            "recordar" when !string.IsNullOrWhiteSpace(ToolArguments.GetString(arguments, "id")) => "Actualizando lo que recordaba",
            "recordar" => "Anotándolo para la próxima",
            "leer" => "Repasando lo que recuerdo",
            "olvidar" => "Olvidándolo",
            _ => "Mirando lo que recuerdo",
        };

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // A missing accion means listar, and an unknown accion also ends in the switch's default
        // branch, so it lists too.
        var accion = ToolArguments.GetString(arguments, "accion") ?? "listar";
        // Anything other than exactly "empresa" or "grupo", including a missing or misspelled
        // value, falls back to user scope.
        var alca = ToolArguments.GetString(arguments, "alcance") switch { "empresa" => "empresa", "grupo" => "grupo", _ => "usuario" };
        var id = (ToolArguments.GetString(arguments, "id") ?? string.Empty).Trim();
        var texto = (ToolArguments.GetString(arguments, "texto") ?? string.Empty).Trim();
        // The fallback to texto applies only when titulo is absent; an empty titulo stays empty
        // and Armar rejects it.
        var titulo = (ToolArguments.GetString(arguments, "titulo") ?? texto).Trim();
        var grupo = (ToolArguments.GetString(arguments, "grupo") ?? string.Empty).Trim();
        var principal = context.Principal;

        // Reading skips the scope check and destination resolution because LeerAsync builds its
        // own list of storage codes from the principal.
        if (accion == "leer")
            return await LeerAsync(id, principal, cancellationToken);

        // Lo de grupo y empresa sólo lo anota u olvida quien ve toda la empresa; listarlo sí puede cualquiera.
        if (alca != "usuario" && accion != "listar" && !principal.Alcance.VeTodaLaEmpresa)
            return ToolResult.Error("Lo de la empresa lo anota alguien de la empresa: guardalo como recuerdo del usuario.");

        // ResolverDestinoAsync returns either a Destino or an error message, never neither, which
        // is why error! is dereferenced when destino is null.
        var (destino, error) = await ResolverDestinoAsync(alca, grupo, principal, cancellationToken);
        if (destino is null)
            return ToolResult.Error(error!);
        List<SelrovikMemoria.Recuerdo> recuerdos;
        // Cancellation is excluded from the catch so it propagates. Other failures are logged and
        // reported before anything is written.
        try { recuerdos = await memoria.LeerAsync(principal.Alias, destino.Codigo, cancellationToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Warning(ex, "Selrovik: no se pudo leer la memoria de {Alias}", principal.Alias);
            return ToolResult.Error("No se pudo leer la memoria en la base de la empresa: no toqué nada.");
        }

        switch (accion)
        {
            case "recordar":
                // Armar returns null on any invalid input, and ErrorDeArmado recomputes which rule
                // failed so the model can retry.
                var nuevo = Armar(arguments, destino.Alcance, titulo, principal);
                if (nuevo is null)
                    return ToolResult.Error(ErrorDeArmado(arguments, titulo));
                return await RecordarAsync(recuerdos, nuevo, id, destino, principal, cancellationToken);

            case "olvidar":
                // Por id (el del índice), o por el número de `listar`, o por un pedazo del texto.
                var pista = id.Length > 0 ? id : texto;
                // Matching order: exact key (case-insensitive) first, then a 1-based position as
                // printed by listar, then the first text containing the hint. For example, "3"
                // picks recuerdos[2] when at least three exist. Substring matching needs more than
                // two characters, so an empty hint finds nothing.
                var a = recuerdos.FirstOrDefault(r => string.Equals(r.Clave, pista, StringComparison.OrdinalIgnoreCase))
                        ?? (int.TryParse(pista, out var n) && n >= 1 && n <= recuerdos.Count ? recuerdos[n - 1] : null)
                        ?? recuerdos.FirstOrDefault(r => pista.Length > 2 && r.Texto.Contains(pista, StringComparison.OrdinalIgnoreCase));
                if (a is null)
                    return ToolResult.Error("No encontré ese recuerdo: pasá el `id` del índice (y su alcance) o mirá la lista con `listar`.");
                // The entry is removed from the loaded list and the whole list is saved. If the
                // save returns an error, the tool reports it instead of the "Olvidado" result.
                recuerdos.Remove(a);
                var errOlvidar = await memoria.GuardarAsync(principal.Alias, destino.Codigo, destino.Alcance, recuerdos, cancellationToken);
                return errOlvidar is null ? Hecho($"Olvidado: {a.Texto}", "olvidado", a.Texto) : ToolResult.Error(errOlvidar);

            default:
                // Handles listar and any unrecognized accion.
                if (recuerdos.Count == 0)
                    return ToolResult.Ok($"No tengo nada anotado {Del(destino.Nombre)}.");
                var b = new StringBuilder();
                for (var i = 0; i < recuerdos.Count; i++)
                {
                    var r = recuerdos[i];
                    // Each line shows the position accepted by olvidar, the text, the readable
                    // type, the key, Actualizado when set or Fecha otherwise as dd/MM/yyyy, and
                    // the author only when one is stored.
                    b.Append(i + 1).Append(". ").Append(r.Texto)
                        .Append($" ({TipoLegible(r.Tipo)} · id {r.Clave} · {r.Actualizado ?? r.Fecha:dd/MM/yyyy}{(string.IsNullOrWhiteSpace(r.Autor) ? ")" : $" · lo enseñó {r.Autor})")}").Append('\n');
                    // Detail lines are indented three spaces, continuation lines included, so
                    // multi-line detail stays under its numbered item.
                    if (!string.IsNullOrWhiteSpace(r.Detalle))
                        b.Append("   ").Append(r.Detalle.Replace("\n", "\n   ")).Append('\n');
                }
                return ToolResult.Ok(b.ToString());
        }
    }

    // `grupo`: el alcance "grupo" es el de permisos, y para guardarlo hay que decir cuál: si el usuario está en
    // uno solo, ése; si está en más, el modelo nombra el que el usuario mencionó (la lista se la damos si no da).
    private async Task<(Destino? Destino, string? Error)> ResolverDestinoAsync(
        string alcance, string grupo, AgentPrincipal principal, CancellationToken ct)
    {
        // Company scope passes 0 instead of the session number to Codigo and needs no lookup.
        if (alcance == "empresa")
            return (new Destino(alcance, SelrovikMemoria.Codigo(principal, 0, alcance), "la empresa"), null);

        if (alcance == "usuario")
        {
            // Codigo can return null for user scope when the session user can't be determined;
            // that becomes an error instead of a save.
            var t = SelrovikMemoria.Codigo(principal, MemoriaSesion.Numero(http), alcance);
            return t is null ? (null, "No sé quién es el usuario de esta sesión: no puedo recordar nada suyo.") : (new Destino(alcance, t, "el usuario"), null);
        }

        // The user's own groups are loaded first because they serve both as the default choice and
        // for the membership check below.
        var suyos = await memoria.GruposDelUsuarioAsync(principal.Alias, principal, MemoriaSesion.Numero(http), ct);
        SelrovikMemoria.GrupoDePermisos? g;
        // With no group named, only a single membership resolves. Zero or several memberships fall
        // through to the error at the end, which lists the options.
        if (grupo.Length == 0)
            g = suyos.Count == 1 ? suyos[0] : null;
        else
        {
            var todos = await memoria.GruposAsync(principal.Alias, ct);
            // Matching against all company groups goes by number first, then exact trimmed name
            // (case-insensitive), then substring when longer than two characters. For example,
            // "desp" matches a group named "Despacho" by substring.
            g = todos.FirstOrDefault(x => short.TryParse(grupo, out var n) && x.Numero == n)
                ?? todos.FirstOrDefault(x => string.Equals(x.Nombre.Trim(), grupo, StringComparison.OrdinalIgnoreCase))
                ?? todos.FirstOrDefault(x => grupo.Length > 2 && x.Nombre.Contains(grupo, StringComparison.OrdinalIgnoreCase));
            if (g is null)
                return (null, "`grupo`: no hay un grupo de permisos así. Los de la empresa: " + string.Join(", ", todos.Select(x => $"{x.Nombre.Trim()} ({x.Numero})")) + ".");
            // Naming a group the user is not in is allowed only for whole-company principals. For
            // others this mostly affects listar, since ExecuteAsync already blocks their group
            // writes.
            if (!principal.Alcance.VeTodaLaEmpresa && !suyos.Any(x => x.Numero == g.Numero))
                return (null, "`grupo`: este usuario no está en ese grupo de permisos. Los suyos: " + string.Join(", ", suyos.Select(x => $"{x.Nombre.Trim()} ({x.Numero})")) + ".");
        }

        // A resolved group is stored under CodigoGrupo of its number and named with its trimmed
        // name for messages.
        return g is null
            ? (null, suyos.Count == 0
                ? "Este usuario no está en ningún grupo de permisos: nombrá el `grupo`, o guardalo como suyo o de la empresa."
                : "`grupo`: ¿cuál? Los de este usuario: " + string.Join(", ", suyos.Select(x => $"{x.Nombre.Trim()} ({x.Numero})")) + ".")
            : (new Destino(alcance, SelrovikMemoria.CodigoGrupo(g.Numero), "el grupo " + g.Nombre.Trim()), null);
    }

    /// <summary>
    /// Builds the Spanish contraction used in messages: "el usuario" gives "del usuario", "el grupo
    /// X" gives "del grupo X", and "la empresa" gives "de la empresa".
    /// </summary>
    private static string Del(string nombre) => nombre.StartsWith("el ", StringComparison.Ordinal) ? "del " + nombre[3..] : "de " + nombre;

    // Guardar con id: actualiza el recuerdo de ese id (el modelo eligió cuál, mirando el índice).
    // Si no, lo anota nuevo: si ya había uno del mismo texto, lo actualiza.
    private async Task<ToolResult> RecordarAsync(List<SelrovikMemoria.Recuerdo> recuerdos, SelrovikMemoria.Recuerdo nuevo,
        string id, Destino destino, AgentPrincipal principal, CancellationToken ct)
    {
        // Without an id, a case-insensitive title match counts as the same memory, so re-recording
        // a known title updates it instead of adding a duplicate.
        var existente = id.Length > 0
            ? recuerdos.FirstOrDefault(r => string.Equals(r.Clave, id, StringComparison.OrdinalIgnoreCase))
            : recuerdos.FirstOrDefault(r => string.Equals(r.Texto, nuevo.Texto, StringComparison.OrdinalIgnoreCase));
        // An id not found in this scope's list is an error rather than a new entry, because the
        // model may have taken it from another scope in the index.
        if (id.Length > 0 && existente is null)
            return ToolResult.Error($"No hay un recuerdo con id {id} {Del(destino.Nombre)}: mirá los ids y su alcance en el índice o con `listar`. Para uno nuevo, sin `id`.");

        // This comparison is case-sensitive, so a title that matched only ignoring case still
        // counts as a change and its casing gets updated.
        if (existente is not null && existente.Texto == nuevo.Texto && existente.Tipo == nuevo.Tipo && existente.Detalle == nuevo.Detalle)
            return ToolResult.Ok("Ya lo tenía anotado así.");

        string resultado;
        SelrovikMemoria.Recuerdo guardado;
        if (existente is not null)
        {
            // Keeps the key, the original Fecha and the list position, and stamps Actualizado.
            // Author, type and detail come from the new record, so whoever updates a group or
            // company entry becomes its author.
            guardado = nuevo with { Id = existente.Clave, Fecha = existente.Fecha, Actualizado = DateTime.Now };
            recuerdos[recuerdos.IndexOf(existente)] = guardado;
            resultado = "actualizado";
        }
        else
        {
            // La clave sale del texto; si choca con una que ya está, se rehace hasta que sea única.
            var clave = SelrovikMemoria.IdDe(nuevo.Texto);
            // Uniqueness is checked only against the keys in this scope's list.
            while (recuerdos.Any(r => r.Clave == clave))
                clave = SelrovikMemoria.IdDe(clave + nuevo.Texto);

            guardado = nuevo with { Id = clave };
            recuerdos.Add(guardado);
            resultado = "anotado";
        }

        // Saves the whole list. On success, the result asks the model to mention the note in one
        // line and carries "anotado" or "actualizado" as metadata.
        var error = await memoria.GuardarAsync(principal.Alias, destino.Codigo, destino.Alcance, recuerdos, ct);
        return error is null
            ? Hecho(
                $"{(resultado == "anotado" ? "Anotado" : "Actualizado")} ({destino.Nombre}, {TipoLegible(guardado.Tipo)}, id {guardado.Clave}): {guardado.Texto}. "
                + "Decilo en una línea en la respuesta.", resultado, guardado.Texto)
            : ToolResult.Error(error);
    }

    // Leer los detalles de los recuerdos del índice que nombró el modelo: los del usuario y, si ve toda la
    // empresa, también los de la empresa y los de sus grupos.
    private async Task<ToolResult> LeerAsync(string ids, AgentPrincipal principal, CancellationToken ct)
    {
        // Ids may be separated by commas, spaces or semicolons, and duplicates collapse
        // case-insensitively; for example, "a1, B2;a1" yields {a1, B2}.
        var pedidos = ids.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (pedidos.Count == 0)
            return ToolResult.Error("`id`: los ids del índice que querés leer, separados por coma.");

        var codigos = new List<string>();
        // Without whole-company visibility, only the user's own memories are searched, and not
        // even those when the session user can't be determined.
        var propio = SelrovikMemoria.Codigo(principal, MemoriaSesion.Numero(http), "usuario");
        if (propio is not null) codigos.Add(propio);
        if (principal.Alcance.VeTodaLaEmpresa)
        {
            codigos.Add(SelrovikMemoria.Codigo(principal, 0, "empresa"));
            var suyos = await memoria.GruposDelUsuarioAsync(principal.Alias, principal, MemoriaSesion.Numero(http), ct);
            codigos.AddRange(suyos.Select(g => SelrovikMemoria.CodigoGrupo(g.Numero)));
        }

        var mems = await memoria.LeerMemosAsync(principal.Alias, codigos, ct);
        // All scopes are flattened together, so a key present in two scopes returns both entries.
        // Requested ids that aren't found are silently left out as long as at least one is found.
        var encontrados = mems.Values.SelectMany(SelrovikMemoria.Recuerdos).Where(r => pedidos.Contains(r.Clave)).ToList();
        if (encontrados.Count == 0)
            return ToolResult.Error("No encontré esos ids: usá los del índice de \"Lo que recordás\".");

        var b = new StringBuilder();
        foreach (var r in encontrados)
        {
            b.Append("## ").Append(r.Texto).Append($" ({TipoLegible(r.Tipo)} · id {r.Clave})\n");
            // An entry without detail still appears, with a note that the title is all there is.
            b.Append(string.IsNullOrWhiteSpace(r.Detalle) ? "(sin detalle: el título es todo)" : r.Detalle).Append("\n\n");
        }
        return ToolResult.Ok(b.ToString().TrimEnd());
    }

    private static SelrovikMemoria.Recuerdo? Armar(JsonElement arguments, string alcance, string titulo, AgentPrincipal principal)
    {
        // The type is lowercased before the check against SelrovikMemoria.Tipos. When it is missing,
        // the default depends on scope: preferencia for the user, como_trabajamos for group and
        // company.
        var tipo = (ToolArguments.GetString(arguments, "tipo") ?? string.Empty).Trim().ToLowerInvariant();
        if (tipo.Length == 0)
            tipo = alcance == "usuario" ? "preferencia" : "como_trabajamos";
        var detalle = ToolArguments.GetString(arguments, "detalle")?.Trim();
        // Title must be 1 to 250 characters, the trimmed detail at most 1500, and the type one of
        // SelrovikMemoria.Tipos; any failure yields null.
        if (titulo.Length == 0 || titulo.Length > 250 || !SelrovikMemoria.Tipos.Contains(tipo)
            || (detalle is not null && detalle.Length > 1500))
            return null;
        // Lo de grupo y empresa lleva quién lo enseñó.
        return new SelrovikMemoria.Recuerdo(titulo, DateTime.Now, alcance == "usuario" ? null : principal.Usuario,
            null, tipo, string.IsNullOrWhiteSpace(detalle) ? null : detalle);
    }

    // Por qué no se pudo armar el recuerdo, para que el modelo lo corrija.
    private static string ErrorDeArmado(JsonElement arguments, string titulo)
    {
        // Checks the same rules in the same order as Armar. If title and detail pass, the type
        // must have been the problem.
        if (titulo.Length == 0) return "Falta el `titulo` del recuerdo: una línea que se entienda sola.";
        if (titulo.Length > 250) return $"El título va hasta {250} caracteres: lo demás, en `detalle`.";
        var detalle = ToolArguments.GetString(arguments, "detalle");
        if (detalle is not null && detalle.Length > 1500)
            return $"El detalle va hasta {1500} caracteres: quedate con el porqué y cómo aplicarlo.";
        return $"`tipo`: uno de {string.Join(", ", SelrovikMemoria.Tipos)}.";
    }

    /// <summary>
    /// The metadata maps the tool name to the outcome ("anotado", "actualizado" or "olvidado") and
    /// "recuerdo" to the memory's text.
    /// </summary>
    private static ToolResult Hecho(string contenido, string que, string titulo) =>
        ToolResult.Ok(contenido, new() { [ToolName] = que, ["recuerdo"] = titulo });

    /// <summary>
    /// Readable label for a stored type. Any value not listed, including an unexpected one, is
    /// shown as "preferencia".
    /// </summary>
    internal static string TipoLegible(string tipo) => tipo switch
    {
        "correccion" => "corrección",
        "como_trabajamos" => "cómo trabajamos",
        "referencia" => "referencia",
        "trabajo" => "trabajo",
        _ => "preferencia",
    };

    /// <summary>
    /// Alcance is the scope, Codigo is the storage key passed to memoria, and Nombre is the phrase
    /// used in messages and given to Del.
    /// </summary>
    private sealed record Destino(string Alcance, string Codigo, string Nombre);
}
