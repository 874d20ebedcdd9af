/*
 * Waits for Playground background jobs held by PlaygroundTrabajos and reports how each one ended.
 * ExecuteAsync checks access and picks the job ids to wait on. That is an explicit id, the running
 * jobs of a demo alias, or the running jobs the calling user created. It then attaches a local
 * handler to the Cambio event for throttled progress events and awaits each id in turn against one
 * shared deadline. Finished jobs collected by id are rendered through Linea into the model text,
 * summary counts and a Huella string, and the handler is detached in a finally block.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Playground;
using Microsoft.Extensions.Configuration;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Espera a que los trabajos en segundo plano del Playground terminen y devuelve cómo quedó cada uno.
/// Despierta apenas el trabajo termina (no hace falta preguntar "¿cómo va?" en un loop), y entrega un
/// avance por si falta.
/// </summary>
public sealed class PlaygroundEsperarTool : IAgentTool
{
    public const string ToolName = "playground_esperar";

    /// <summary>Tiempo mínimo entre avance y avance.</summary>
    private static readonly TimeSpan CadaAviso = TimeSpan.FromSeconds(8);

    /// <summary>Techo de lo que el modelo puede pedir esperar.</summary>
    private const int MaxMinutos = 25;

    /// <summary>Margen que se deja del presupuesto del perfil para poder cerrar el turno.</summary>
    private static readonly TimeSpan MargenParaCerrar = TimeSpan.FromMinutes(3);

    private readonly PlaygroundTrabajos _trabajos;
    private readonly IConfiguration _configuracion;

    public PlaygroundEsperarTool(PlaygroundTrabajos trabajos, IConfiguration configuracion)
    {
        _trabajos = trabajos;
        _configuracion = configuracion;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Espera a que termine un trabajo en segundo plano del Playground (armar desde un cliente, preparar\r\n" +
            "una demo, cargar datos, estructura, aplicar el relevamiento) y lo que ese trabajo disparó al\r\n" +
            "terminar, y devuelve cómo quedó cada uno. Despierta apenas terminan: no hace falta preguntar\r\n" +
            "\"¿cómo va?\" en un loop. Úsala siempre después de arrancar un trabajo, antes de revisar la demo.\r\n" +
            "`trabajo`: el id que devolvió la tool que lo arrancó. Sin id, `demo` espera lo que corra sobre esa\r\n" +
            "demo; sin nada, lo que pidió este usuario. Si al volver algo sigue corriendo, llamala de nuevo.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["trabajo"] = new JsonObject { ["type"] = "string", ["description"] = "Id del trabajo." },
                ["demo"] = new JsonObject { ["type"] = "string", ["description"] = "Alias de la demo, si no tenés el id." },
                ["minutos"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = $"Cuánto esperar como mucho (1 a {MaxMinutos}, 15 si no decís)."
                }
            }
        },
        Category = ToolCategory.Leer,
        RequiredCapability = "agent.playground",
        RequiereAlcanceEmpresa = true,
        Sondeo = true,
        Limits = new ToolLimits(MaxResultChars: 6000, TimeoutSeconds: MaxMinutos * 60 + 60)
    };

    public string DescribeCall(JsonElement arguments)
    {
        var demo = ToolArguments.GetString(arguments, "demo");
        return string.IsNullOrEmpty(demo) ? "Esperando que termine el trabajo" : $"Esperando que termine lo de {demo}";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        if (PlaygroundToolBase.SinAcceso(_configuracion, context) is { } sinAcceso) return sinAcceso;

        var id = ToolArguments.GetString(arguments, "trabajo")?.Trim();
        var demo = ToolArguments.GetString(arguments, "demo")?.Trim();
        var usuario = context.Principal.Usuario;

        // Minutes are read only when arguments is an object and minutos is a number that fits in
        // Int32; then they are clamped to 1..25, so 40 becomes 25 and 0 becomes 1, while a string
        // "10" falls back to 15. The budget cap below can lower this further: with 10 minutes
        // remaining, floor(10 − 3) = 7 turns a request of 15 into 7, and 2 remaining gives −1,
        // which clamps up to 1.
        var minutos = arguments.ValueKind == JsonValueKind.Object
            && arguments.TryGetProperty("minutos", out var minutosElement)
            && minutosElement.ValueKind == JsonValueKind.Number && minutosElement.TryGetInt32(out var porDefecto)
                ? Math.Clamp(porDefecto, 1, MaxMinutos)
                : 15;

        // Si el perfil tiene presupuesto, no esperar más de lo que le queda (menos un margen para cerrar).
        if (context.PresupuestoDelPerfil?.Restante is { } restante)
            minutos = Math.Clamp((int)Math.Floor((restante - MargenParaCerrar).TotalMinutes), 1, minutos);

        // One snapshot serves both to choose the ids and to find a finished job to report when
        // nothing is running.
        var todos = _trabajos.Listar();

        // A qué ids espera: uno, el de esta demo, o el del usuario.
        List<string> ids;
        // An explicit id is used as given, running or not; if EsperarAsync returns nothing for it,
        // the empty-result error below answers.
        if (!string.IsNullOrEmpty(id)) ids = [id];
        else
        {
            // Without an id, only running jobs count, filtered case-insensitively by demo alias
            // when one is given, otherwise by creator equal to the session user.
            ids = todos
                .Where(t => t.Corriendo && (!string.IsNullOrEmpty(demo)
                    ? string.Equals(t.Alias, demo, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(t.Creador, usuario, StringComparison.OrdinalIgnoreCase)))
                .Select(t => t.Id)
                .ToList();
        }

        if (ids.Count == 0)
        {
            // Having nothing to wait on is a success, not an error; it mentions the first finished
            // job in Listar order that matches the demo, or any finished job when no demo was
            // given.
            var ultimo = todos.FirstOrDefault(t => !t.Corriendo && (string.IsNullOrEmpty(demo)
                || string.Equals(t.Alias, demo, StringComparison.OrdinalIgnoreCase)));
            return ToolResult.Ok(ultimo is null
                ? "No hay nada corriendo para esperar."
                : $"No hay nada corriendo para esperar. El último: {Linea(ultimo)}");
        }

        // --- Esperar, sólo de lo que le importa a este usuario ---

        string? ultimoPaso = null;
        // MinValue lets the first qualifying change pass the eight-second check at once.
        var ultimoAviso = DateTime.MinValue;
        var resultado = new Dictionary<string, PlaygroundTrabajoDTO>();

        // The handler fires for every job change, not only the awaited ids, and keeps just
        // running, non-queued jobs of this user.
        void CuandoCambia(PlaygroundTrabajoDTO t)
        {
            if (!t.Corriendo || t.EnCola || !string.Equals(t.Creador, usuario, StringComparison.OrdinalIgnoreCase)) return;

            // Solo volvemos a avisar si el paso cambió y pasó un rato: es conversación, no log.
            var paso = $"{t.Titulo}: {t.Paso}{(t.Porcentaje is { } p ? $" ({p} %)" : "")}";
            // A notice needs new text and eight seconds since the last one: if the step changes at
            // 3 s and again at 9 s, only the 9 s change is emitted.
            if (paso == ultimoPaso || DateTime.UtcNow - ultimoAviso < CadaAviso) return;
            ultimoPaso = paso;
            ultimoAviso = DateTime.UtcNow;
            // The emit is not awaited and uses CancellationToken.None, so the change callback does
            // not block on it or depend on the turn's token.
            context.Emitter.EmitGeneratedAsync(AgentEventType.Progress, paso, CancellationToken.None,
                new Dictionary<string, object?> { ["perfil"] = context.Perfil, ["avance"] = $"{t.Titulo}: {t.Paso}", ["porcentaje"] = t.Porcentaje });
        }

        // Subscribing before any wait keeps changes that occur during the waits from going unseen.
        _trabajos.Cambio += CuandoCambia;
        try
        {
            // All ids share one deadline: each EsperarAsync gets only what is left, and the loop
            // stops once it runs out, leaving later ids unawaited.
            var hasta = DateTime.UtcNow.AddMinutes(minutos);
            foreach (var trabajoId in ids)
            {
                var falta = hasta - DateTime.UtcNow;
                if (falta <= TimeSpan.Zero) break;
                var cerrados = await _trabajos.EsperarAsync(trabajoId, falta, cancellationToken);
                // A wait can return several jobs or null; the dictionary keyed by Id keeps one
                // entry per job even if two waits return it.
                foreach (var cerrado in cerrados ?? []) resultado[cerrado.Id] = cerrado;
            }
        }
        finally { _trabajos.Cambio -= CuandoCambia; }

        if (resultado.Count == 0)
            return ToolResult.Error($"No encuentro el trabajo «{id}». Mirá los que hay con playground_trabajos.");

        var linea = new StringBuilder();
        // Lines are ordered by Pedido, the same order the Huella uses.
        foreach (var t in resultado.Values.OrderBy(t => t.Pedido)) linea.Append("- ").Append(Linea(t)).Append('\n');
        var corriendo = resultado.Values.Count(t => t.Corriendo);
        linea.Append(corriendo > 0
            ? $"Siguen {corriendo} corriendo: llamá de nuevo a esta tool para seguir esperando.\n"
            : "Terminó todo. Seguí: revisá la demo con playground_revisar antes de darla por lista.\n");

        // Huella such as "a1:ok:|b2:corre:Copiando" includes a running job's step, so it changes
        // whenever any step moves.
        return new ToolResult
        {
            ModelContent = linea.ToString(),
            Facts = new Dictionary<string, object?>
            {
                ["terminados"] = resultado.Values.Count(t => !t.Corriendo),
                ["corriendo"] = corriendo,
                ["fallados"] = resultado.Values.Count(t => !t.Corriendo && !t.Exito)
            },
            Huella = string.Join('|', resultado.Values.OrderBy(t => t.Pedido)
                .Select(t => $"{t.Id}:{(t.Corriendo ? "corre" : t.Exito ? "ok" : "falla")}:{(t.Corriendo ? t.Paso : null)}"))
        };
    }

    /// <summary>Una línea por trabajo, en español, para el texto del modelo.</summary>
    private static string Linea(PlaygroundTrabajoDTO t)
    {
        if (t.Corriendo)
            return $"{t.Titulo}: sigue corriendo ({t.Paso}{(t.Porcentaje is { } p ? $", {p} %" : "")})";
        if (!t.Exito) return $"{t.Titulo}: FALLÓ. {t.Error}";
        // Duration appears only when both Inicio and Fin are set; a 90-second job shows "1.5 min".
        var tiempo = t.Inicio is { } i && t.Fin is { } f ? $" en {(f - i).TotalMinutes:0.#} min" : "";
        return $"{t.Titulo}: terminó{tiempo}. {t.Paso}";
    }
}
