using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.GlobalUsings;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Playground;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El selector del chat, en lengua natural: «pasate a la de tal cliente», «trabajemos sobre la copia que subí
/// ayer», «volvé a la de la sesión». El agente fija, para el resto de la charla, contra cuál base va la
/// lectura (sql_readonly, base_grep, base_leer, las pantallas). La Agenda, el CRM y la memoria siguen
/// siendo de la de la sesión — no se confunden con la base de los datos.
/// </summary>
public sealed class TrabajarEnTool(
    IConfiguracionEmpresasService empresas,
    IPlaygroundService playground,
    AgentTurnAliasScope alcance
) : IAgentTool
{
    public const string ToolName = "trabajar_en";

    private static readonly HashSet<string> DeLaSesion = new(StringComparer.OrdinalIgnoreCase)
    { "sesion", "la sesion", "la de la sesion", "la mia", "la nuestra" };

    /// <summary>Palabras que no nombran a ninguna base; si es todo el pedido, vale cualquier copia de cliente.</summary>
    private static readonly HashSet<string> Relleno = new(StringComparer.Ordinal)
    { "la", "el", "los", "las", "de", "del", "a", "en", "y", "que", "con", "sobre", "esa", "esta", "ese", "este", "base", "bases",
      "copia", "backup", "bkp", "fbk", "subi", "subida", "subido", "subiste", "para", "investigar", "investigacion", "playground", "empresa", "demo",
      "nueva", "ultima", "cliente" };

    /// <summary>Marcas del Playground: «la copia que subí ayer» es de ahí aunque no diga «playground».</summary>
    private static readonly string[] DelPlayground =
        ["copia", "backup", "bkp", "fbk", "subi", "subida", "subido", "investig", "playground", "demo"];

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Pasa la charla a otra base, como elegirla en el selector del chat: una del Playground (la copia
            que subieron para investigar, «la copia de tal cliente», una demo), otra empresa de este servidor, o de
            vuelta a la de la sesión (`empresa: "sesion"`). Desde ahí, lo que consultes y leas de la base
            (sql_readonly, base_grep y base_leer, las pantallas) va a esa, en este turno y en los que siguen.
            Usala ANTES de consultar cuando el usuario habla de una base que no es la elegida, en vez de
            buscar en la de producción. La Agenda, el CRM y tu memoria siguen siendo de la sesión.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["empresa"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Alias o nombre de la base como lo dijo el usuario («invacme», «Investigación de ACME», «la copia de ACME»), o \"sesion\" para volver."
                }
            },
            ["required"] = new JsonArray("empresa")
        },
        Category = ToolCategory.AgentContext,
        RequiredCapability = "agent.playground",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 3000, TimeoutSeconds: 20),
    };

    public string DescribeCall(JsonElement arguments)
    {
        var quiere = ToolArguments.GetString(arguments, "empresa")?.Trim();
        return string.IsNullOrEmpty(quiere) ? "Cambiando de base" : "Pasando a " + quiere;
    }

    public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var principal = context.Principal;
        // Only root users of the team company may switch databases from chat.
        if (!principal.EsRoot || !principal.EsEmpresaEquipo)
            return Task.FromResult(ToolResult.Error("Cambiar de base desde el chat es sólo del equipo de Sabio (root)."));
        var cambio = context.CambioDeEmpresa;
        // Without a company-change channel in this context, switching is not possible and the user
        // must pick the database in the selector.
        if (cambio is null)
            return Task.FromResult(ToolResult.Error("Desde acá no se puede cambiar de base: pedile al usuario que la elija en el selector del chat."));

        var quiere = ToolArguments.GetString(arguments, "empresa")?.Trim() ?? string.Empty;
        if (quiere.Length == 0)
            return Task.FromResult(ToolResult.Error("Falta `empresa`: el alias o el nombre de la base."));

        // The session's own alias also counts as going back, so it never becomes a regular target.
        if (DeLaSesion.Contains(Normal(quiere)) || string.Equals(quiere, principal.Alias, StringComparison.OrdinalIgnoreCase))
        {
            // A null alias returns the chat to the session's company; the query scope is reset to
            // match.
            cambio.Pedir(null, false);
            alcance.AliasConsulta = principal.Alias;
            return Task.FromResult(ToolResult.Ok(
                $"Listo: la charla volvió a la empresa de la sesión ({principal.Alias}).",
                new Dictionary<string, object?> { ["empresa"] = string.Empty }));
        }

        var delPlayground = PlaygroundBases.PorAlias(playground);
        // Candidates exclude the session's company and any configuration without a connection; a
        // configuration is marked as Playground when its alias has a demo entry.
        var candidatas = empresas.ListarTodas()
            .Where(EmpresaReadOnlySqlExecutor.TieneConexion)
            .Where(c => !string.Equals(c.Alias, principal.Alias, StringComparison.OrdinalIgnoreCase))
            .Select(c => new Candidata(c, delPlayground.GetValueOrDefault(c.Alias)))
            .ToList();

        var elegidas = Buscar(candidatas, quiere);
        // On no match, up to 10 client copies from the Playground are listed as hints; if there
        // are none, the exact alias is requested.
        if (elegidas.Count == 0)
        {
            var disponibles = candidatas.Where(c => c.Playground is { } p && PlaygroundTipos.EsDeCliente(p.Tipo)).Take(10).ToList();
            var lista = disponibles.Count > 0
                ? " Bases de clientes en el Playground: " + string.Join("; ",
                    disponibles.Select(c => $"{c.Alias} «{c.Nombre}» ({PlaygroundBases.Describir(c.Playground!)})")) + "."
                : " Pasá el alias tal cual.";
            return Task.FromResult(ToolResult.Error($"No encuentro una base «{quiere}».{lista}"));
        }
        // Ambiguity is never resolved by guessing: up to 8 matches are returned so the agent or
        // the user can pick by alias.
        if (elegidas.Count > 1)
        {
            var opciones = string.Join("; ", elegidas.Take(8).Select(c =>
                c.Alias + " «" + c.Nombre + "»" + (c.Playground is { } p ? " (" + PlaygroundBases.Describir(p) + ")" : "")));
            return Task.FromResult(ToolResult.Error($"Hay varias que calzan; elegí una por su alias (o preguntale al usuario): {opciones}."));
        }

        var elegida = elegidas[0];
        // The second argument tells the change whether the target is a Playground copy.
        cambio.Pedir(elegida.Alias, elegida.Playground is not null);
        alcance.AliasConsulta = elegida.Alias;
        var detalle = new StringBuilder($"Listo: desde ahora la charla trabaja en «{elegida.Nombre}» (alias {elegida.Alias})");
        if (elegida.Playground is { } copia)
        {
            detalle.Append(": ").Append(PlaygroundBases.Describir(copia)).Append(". Datos reales y aislada (sin CAE real ni cuentas de afuera).");
            // An "investigacion" copy gets an extra note to study the data as it stands rather
            // than correct it.
            if (PlaygroundTipos.Normalizar(copia.Tipo) == "investigacion")
                detalle.Append(" Es la base del cliente como estaba: investigá con su estructura, su lógica y sus datos, sin corregirla ni ponerla al día salvo que te lo pidan.");
        }
        else
            detalle.Append(", una empresa de este servidor con sus datos reales.");
        detalle.Append($" Todo lo que consultes y leas de la base va ahí; la Agenda, el CRM y tu memoria siguen siendo de {principal.Alias}.");

        return Task.FromResult(ToolResult.Ok(detalle.ToString(), new Dictionary<string, object?>
        { ["empresa"] = elegida.Alias, ["empresa_nombre"] = elegida.Nombre }));
    }

    /// <summary>
    /// Elige por nombre o alias sin ambigüedad: lo dicho entero, o por palabras clave fuera del relleno
    /// (todas presentes: «la copia de ACME» sólo calza con ACME). Si el pedido no trae ninguna palabra
    /// clave y señaló el Playground, responden las copias de clientes.
    /// </summary>
    private static List<Candidata> Buscar(List<Candidata> candidatas, string pedido)
    {
        var normal = Normal(pedido);
        // An exact normalized match on alias, display name or configured name wins over any
        // keyword match, even when several share it.
        var exactas = candidatas.Where(c =>
            Normal(c.Alias) == normal || Normal(c.Nombre) == normal || Normal(c.Config.Nombre ?? "") == normal).ToList();
        if (exactas.Count > 0)
            return exactas;

        var palabras = Palabras(pedido);
        var clave = palabras.Where(p => !Relleno.Contains(p)).ToList();
        // Markers match by prefix, so "investigacion", "investigar" and "subida" all count.
        var pideInvestigacion = palabras.Any(p => DelPlayground.Any(p.StartsWith));
        var delPlayground = candidatas.Where(c => c.Playground is not null).ToList();

        List<Candidata> elegidas;
        if (clave.Count == 0)
        {
            // Sólo marcas de la copia («la última demo», «un playground»): cualquier copia de cliente;
            // sin marcas del Playground no se elige nada.
            elegidas = pideInvestigacion
                ? delPlayground.Where(c => PlaygroundTipos.EsDeCliente(c.Playground!.Tipo)).ToList()
                : [];
        }
        else
        {
            // Every keyword must match a word from alias, names or origin, either exactly or as a
            // prefix when it has 3 or more letters; for example "acm" matches "acme", but "ac"
            // does not.
            elegidas = candidatas.Where(c =>
            {
                var pajar = Palabras(c.Alias + " " + c.Nombre + " " + c.Config.Nombre + " " + c.Playground?.Origen);
                return clave.All(w => pajar.Any(h => h == w || (w.Length >= 3 && h.StartsWith(w, StringComparison.Ordinal))));
            }).ToList();
        }

        // «la copia del año pasado» o «la investigación que subí»: entre las del Playground sólo esas.
        if (pideInvestigacion && elegidas.Any(c => c.Playground is not null))
            elegidas = elegidas.Where(c => c.Playground is not null).ToList();

        // «la copia que subí para investigar» la suben con tipo «investigacion»; una «demo» es su cara
        // comercial: si el pedido va a una sola de las dos y están las dos en juego, la del pedido gana.
        if (elegidas.Count > 1 && palabras.Any(p => p.StartsWith("investig", StringComparison.Ordinal)))
        {
            var investigaciones = elegidas.Where(c => PlaygroundTipos.Normalizar(c.Playground?.Tipo) == "investigacion").ToList();
            if (investigaciones.Count > 0)
                elegidas = investigaciones;
        }
        return elegidas;
    }

    /// <summary>
    /// Lowercases the text, strips accents by dropping combining marks after FormD decomposition,
    /// and collapses whitespace runs; for example "  Investigación  ACME" becomes "investigacion
    /// acme".
    /// </summary>
    private static string Normal(string texto) =>
        Regex.Replace(
            string.Concat(texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD)
                .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)),
            @"\s+", " ");

    /// <summary>
    /// Splits the normalized text on anything but a-z and 0-9, so "la copia de ACME-2" becomes la,
    /// copia, de, acme, 2.
    /// </summary>
    private static List<string> Palabras(string texto) =>
        Regex.Split(Normal(texto), @"[^a-z0-9]+").Where(p => p.Length > 0).ToList();

    /// <summary>Candidata elegida por el pedido: la base (de producción o del Playground) y su demo, si la tiene.</summary>
    private sealed record Candidata(EmpresaConfig Config, PlaygroundDemoDTO? Playground)
    {
        public string Alias => Config.Alias;
        /// <summary>
        /// The demo's name is preferred when it is not empty; otherwise the configured name is
        /// trimmed, falling back to the alias when the name is blank.
        /// </summary>
        public string Nombre => Playground?.Nombre is { Length: > 0 } n ? n
            : (string.IsNullOrWhiteSpace(Config.Nombre) ? Config.Alias : Config.Nombre!.Trim());
    }
}
