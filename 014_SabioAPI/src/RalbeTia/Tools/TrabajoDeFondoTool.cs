/*
 * Runs the agent tool that lets a chat launch, list and cancel long background runs for the
 * current user. Each call first gathers the user's recent runs whose origin trigger is "fondo",
 * and the chosen action works only on that list. Launching checks several limits, then starts a
 * new turn in a fresh session with the "fondo-" prefix. When that turn ends, a completion callback
 * publishes the final state and wakes the chat that launched it. A token callback cancels the
 * run's Playground jobs, and a throttled event hook publishes live progress, all through `Avisar`
 * and `Vista`.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Playground;
using SabioAPI.RalbeTia.Consumo;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Trabajos de fondo de Selrovik: se lanza un subagente que hace un encargo
/// largo entero (otro Selrovik en su propia sesión) y, cuando termina, se
/// despierta la charla que lo lanzó con el resultado para que se lo cuente
/// al usuario.
/// </summary>
public sealed class TrabajoDeFondoTool : global::RalbeTia.Sdk.Tools.IAgentTool
{
  /// <summary>
  /// Name the model uses to call this tool; `Descriptor` exposes it.
  /// </summary>
  public const string ToolName = "trabajo_de_fondo";

  /// <summary>
  /// Cuántos trabajos de fondo pueden correr por usuario al mismo tiempo.
  /// Pasado el tope, lanzar otro devuelve un error.
  /// </summary>
  private const int MaxActivos = 3;

  private readonly IServiceProvider _servicios;
  /// <summary>
  /// Run store, queried for the user's recent runs and for the per-user turn limit.
  /// </summary>
  private readonly RalbeTiaRunStore _runs;
  /// <summary>
  /// Captures where the current turn came from and later wakes that chat with the result.
  /// </summary>
  private readonly SelrovikDespertador _despertador;
  /// <summary>
  /// Playground jobs, cancelled by the session that launched them.
  /// </summary>
  private readonly PlaygroundTrabajos _trabajosPlayground;
  /// <summary>
  /// Quota check; a non-null reason blocks a launch.
  /// </summary>
  private readonly CupoIa _cupo;
  private readonly SelrovikEnVivo _enVivo;

  public TrabajoDeFondoTool(
      IServiceProvider servicios,
      RalbeTiaRunStore runs,
      SelrovikDespertador despertador,
      PlaygroundTrabajos trabajosPlayground,
      CupoIa cupo,
      SelrovikEnVivo enVivo)
  {
    _servicios = servicios;
    _runs = runs;
    _despertador = despertador;
    _trabajosPlayground = trabajosPlayground;
    _cupo = cupo;
    _enVivo = enVivo;
  }

  /// <summary>
  /// Only `accion` is required by the schema, so `titulo`, `encargo` and `id` are checked in code.
  /// The 20-second timeout and 6000-character cap apply to this call, which returns as soon as the
  /// run is started.
  /// </summary>
  public ToolDescriptor Descriptor { get; } = new()
  {
    Name = ToolName,
    Description =

$$"""
Un subagente que hace un trabajo largo entero en segundo plano: otro Selrovik, en su propia sesión y con su
propio tiempo, lo investiga, lo arma y lo verifica mientras el usuario sigue con otra cosa en este chat. El
usuario lo ve trabajar en vivo y, cuando termina, volvés a esta charla con el resultado y se lo contás.
Decidilo vos, sin esperar a que te lo pidan: si el pedido va a llevar varios minutos o muchos pasos
(revisar varias áreas de la empresa, una auditoría, armar o configurar varias cosas, preparar una base,
una carga grande), lanzalo acá en vez de hacerlo en el turno. Crear o armar una demo del Playground va
siempre por acá. Varios trabajos independientes: uno por cada uno. Lo que se resuelve en un par de
consultas lo hacés vos, y para juntar varias investigaciones en esta misma respuesta está lanzar_agentes.
- `lanzar`: `titulo` corto y `encargo` COMPLETO, con todo lo que el usuario dijo y lo que ya averiguaste:
  el otro Selrovik no ve esta charla. Después decile al usuario en una línea que lo lanzaste y seguí.
- `estado`: cómo van los trabajos de fondo de este usuario ("¿cómo va lo que te pedí?").
- `cancelar`: con el `id` que devolvió `lanzar`.
""",
    ParametersSchema = new JsonObject
    {
      ["type"] = "object",
      ["properties"] = new JsonObject
      {
        ["accion"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("lanzar", "estado", "cancelar") },
        ["titulo"] = new JsonObject { ["type"] = "string", ["description"] = "lanzar: qué es, en pocas palabras (\"demo de Ladrillera Delta\")." },
        ["encargo"] = new JsonObject { ["type"] = "string", ["description"] = "lanzar: el pedido entero, con todo el contexto." },
        ["id"] = new JsonObject { ["type"] = "string", ["description"] = "cancelar: el id del trabajo." }
      },
      ["required"] = new JsonArray("accion")
    },
    Category = ToolCategory.Read,
    RequiredCapability = "agent.usar",
    RequiereAlcanceEmpresa = true,
    Limits = new ToolLimits(MaxResultChars: 6000, TimeoutSeconds: 20)
  };

  /// <summary>
  /// Si el turno corre dentro de un trabajo de fondo: su sesión lleva el
  /// prefijo de los trabajos de fondo.
  /// </summary>
  internal static bool EsDeFondo(ToolExecutionContext context) =>
    context.Emitter.SessionId.StartsWith(PrefijoSesion, StringComparison.Ordinal);

  /// <summary>
  /// Every session created in `LanzarAsync` starts with this, which is how `EsDeFondo` and the
  /// nesting check recognise a background turn.
  /// </summary>
  private const string PrefijoSesion = "fondo-";

  /// <summary>
  /// Any action other than "lanzar" or "cancelar", including a missing one, is described as a
  /// status check, matching the fallback in `ExecuteAsync`.
  /// </summary>
  public string DescribeCall(JsonElement arguments) =>

ToolArguments.GetString(arguments, "accion") switch
    {
      "lanzar" => "Lanzando en segundo plano: " + ToolArguments.GetString(arguments, "titulo"),
      "cancelar" => "Cancelando un trabajo de fondo",
      _ => "Mirando los trabajos de fondo"
    };

  public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
  {
    AgentPrincipal principal = context.Principal;
    // Runs with a null `Origen` are left out, so launch limits, cancel and status only ever see
    // runs started by this tool.
    List<RalbeTiaRun> mios = [.. _runs.Recientes(principal.Alias, principal.Usuario).Where(r => r.Origen?.Disparo == "fondo")];

    // A missing or unknown `accion` falls through to the status summary rather than an error.
    return ToolArguments.GetString(arguments, "accion") switch
    {
      "lanzar" => await LanzarAsync(arguments, context, mios, cancellationToken),
      "cancelar" => Cancelar(ToolArguments.GetString(arguments, "id"), mios, principal.Usuario),
      _ => Estado(mios)
    };
  }

  private async Task<ToolResult> LanzarAsync(JsonElement arguments, ToolExecutionContext context, List<RalbeTiaRun> mios, CancellationToken ct)
  {
    // A null argument becomes empty, and trimming makes a whitespace-only title or task fail the
    // check below.
    string titulo = (ToolArguments.GetString(arguments, "titulo") ?? string.Empty).Trim();
    string encargo = (ToolArguments.GetString(arguments, "encargo") ?? string.Empty).Trim();

    if (titulo.Length == 0 || encargo.Length == 0)
    {
      return ToolResult.Error("Faltan `titulo` y `encargo`.");
    }

    // A null origin means there is no chat to wake when the run ends, so the launch is refused.
    OrigenDelTurno? origen = _despertador.Capturar(context);
    if (origen is null)
    {
      return ToolResult.Error("Un trabajo de fondo se lanza desde una charla del portal.");
    }
    // Both the origin trigger and the session prefix are checked, so a background run cannot
    // launch another background run.
    if (origen.Disparo == "fondo" || context.Emitter.SessionId.StartsWith(PrefijoSesion, StringComparison.Ordinal))
    {
      return ToolResult.Error("Ya sos un trabajo de fondo: hacelo vos, no lances otro.");
    }
    // Only unfinished runs count toward the cap. With three still running, 3 >= 3 rejects a
    // fourth; once one finishes, a new launch is allowed.
    if (mios.Count(r => !r.Terminado) >= MaxActivos)
    {
      return ToolResult.Error($"Ya hay {MaxActivos} trabajos de fondo corriendo: esperá a que termine alguno.");
    }
    // Separate from the cap above: this is the store's own limit on the user's concurrent turns.
    if (_runs.LlegoAlTope(context.Principal.Alias, context.Principal.Usuario))
    {
      return ToolResult.Error("El usuario tiene todos sus turnos ocupados: probá en un rato o hacelo en esta charla.");
    }
    if (await _cupo.MotivoDeCorteAsync(context.Principal, origen.UsuarioPush, ct) is { } motivoCorte)
    {
      return ToolResult.Error("No se puede lanzar: " + motivoCorte + " Seguí en esta charla con lo que haga falta.");
    }

    // Saved before starting, so the completion callback wakes the launching chat and not the
    // background session.
    string sesionOrigen = context.Emitter.SessionId;
    // The session id is "fondo-" plus the first 16 of the 32 hex digits of a GUID, 22 characters
    // in all. The question appends fixed instructions to the user's task, and the current history
    // is passed along.
    AgentTurnRequest turno = new()
    {
      SessionId = PrefijoSesion + Guid.NewGuid().ToString("N")[..16],
      TurnId = Guid.NewGuid().ToString("N"),
      Question = encargo + "\n\n" +
        "Trabajás en segundo plano para la charla de un usuario que siguió con otra cosa: hacelo entero, verificá lo que hiciste y cerrá con lo que quedó hecho y lo que falta (eso se le lleva a su charla). No le hagas preguntas ni uses `elegir` o formularios (nadie los ve): si algo no se puede decidir, elegí lo razonable y decilo. Si delegás, empezá el encargo con «En segundo plano:».",
      Principal = context.Principal,
      History = context.Historial
    };
    // Assigned only after `Iniciar` returns. The completion callback reads it through the closure,
    // and `Avisar` does nothing while it is still null.
    RalbeTiaRun? lanzada = null;
    string usuario = context.Principal.Usuario;
    string alias = context.Principal.Alias;
    // The copied origin gets trigger "fondo" and the title as its reason, which is what the filter
    // in `ExecuteAsync` and the title in `Vista` rely on.
    RalbeTiaRun run = SelrovikTurnos.Iniciar(
      _servicios,
      turno,
      origen with
      {
        Disparo = "fondo",
        Motivo = titulo
      },
      origen.Contexto,
      (respuesta, fallo) =>
      {
        // Al terminar: se avisa el desenlace y se despierta la charla que lo lanzó.
        Avisar(alias, usuario, lanzada, fallo ? SelrovikTrabajoEstado.Fallo : SelrovikTrabajoEstado.Terminado);
        // The success flag picks both the published state and the wording. A null answer is
        // replaced with a fixed placeholder before the chat is woken.
        _despertador.Despertar(
          origen,
          sesionOrigen,
          $"terminó «{titulo}» (en segundo plano)",
          $"El trabajo en segundo plano «{titulo}» que lanzaste en esta charla {(fallo ? "no pudo terminar" : "terminó")}. " +
          $"Lo que contestó:\n{respuesta ?? "(no dejó respuesta)"}\n\n" +
          "Contale al usuario el resultado con tus palabras: qué quedó hecho, qué falta y si tiene que decidir algo.",
          null,
          null);
        return Task.CompletedTask;
      });

    lanzada = run;

    // Si la corrida se cancela, caen también los trabajos del Playground
    // que lanzó y se avisa que quedó cancelada.
    string sesionFondo = turno.SessionId;
    // Fires when the run's token is cancelled, whether through `Cancelar` or otherwise. It cancels
    // Playground jobs started from the background session and publishes the cancelled state; any
    // exception is logged here.
    run.Token.Register(() =>
    {
      try
      {
        _ = _trabajosPlayground.CancelarDeSesion(sesionFondo, usuario);
        Avisar(alias, usuario, run, SelrovikTrabajoEstado.Cancelado);
      }
      catch (Exception ex)
      {
        MyLogger.logger.Warning(ex, "No se pudieron cancelar los trabajos del Playground del trabajo de fondo {Sesion}", sesionFondo);
      }
    });

    // El avance en vivo se avisa cuando arranca una llamada al modelo o una
    // herramienta, como mucho una vez cada tres segundos.
    long ultimoAviso = 0;
    // Only model-request and tool-start events are considered; every other event type returns at
    // once.
    run.AlEvento = (corrida, evento) =>
    {
      if (evento.Type != AgentEventType.ModelRequestStarted && evento.Type != AgentEventType.ToolStart)
      {
        return;
      }

      long ahora = Environment.TickCount64;
      // `TickCount64` is in milliseconds. For example, with the last notice at 10000, an event at
      // 12500 is skipped because 2500 < 3000, while one at 13200 passes. The compare-exchange lets
      // only one of several concurrent events claim that slot.
      long viejo = Interlocked.Read(ref ultimoAviso);
      if (ahora - viejo < 3000 || Interlocked.CompareExchange(ref ultimoAviso, ahora, viejo) != viejo)
      {
        return;
      }

      Avisar(alias, usuario, corrida, SelrovikTrabajoEstado.Corriendo);
    };

    // The first "running" notice is sent right away, so the user sees the run before any model or
    // tool event arrives.
    Avisar(alias, usuario, run, SelrovikTrabajoEstado.Corriendo);

    // The reply shows the short 8-character id, which `Cancelar` accepts as a prefix. The metadata
    // carries the full run id.
    return ToolResult.Ok(
      $"Lanzado en segundo plano: «{titulo}» (id `{Corto(run.RunId)}`). Decíselo al usuario en una línea y seguí con lo " +
      "que pidió; cuando termine, volvés a esta charla con el resultado.",
      new Dictionary<string, object> { ["fondo"] = run.RunId, ["titulo"] = titulo });
  }

  /// <summary>
  /// Publica en vivo, para el usuario, cómo va el trabajo de fondo
  /// <paramref name="run"/> con el <paramref name="estado"/> indicado.
  /// </summary>
  private void Avisar(string alias, string usuario, RalbeTiaRun? run, SelrovikTrabajoEstado estado)
  {
    if (run is null)
    {
      return;
    }

    // The state passed in overrides the one `Vista` would work out from the run itself.
    SelrovikTrabajoDeFondoDTO vista = Vista(run, estado);

    _enVivo.Avisar(
      alias,
      usuario,
      new SelrovikEnVivoDTO
      {
        Tipo = "fondo",
        RunId = run.RunId,
        ChatId = vista.ChatId,
        Motivo = vista.Titulo,
        Trabajo = vista,
      });
  }

  /// <summary>
  /// La vista de un trabajo de fondo: el estado (el indicado, o el que
  /// se deduce de la corrida), el paso en curso y cuándo arrancó y terminó.
  /// </summary>
  internal static SelrovikTrabajoDeFondoDTO Vista(RalbeTiaRun run, SelrovikTrabajoEstado? estado = null)
  {
    // Order matters: cancellation wins over completion. A finished run with a blank answer counts
    // as failed, and one with text counts as done.
    SelrovikTrabajoEstado resuelto = estado
      ?? (run.Cancelado ? SelrovikTrabajoEstado.Cancelado
      : !run.Terminado ? SelrovikTrabajoEstado.Corriendo
      : string.IsNullOrWhiteSpace(run.Respuesta) ? SelrovikTrabajoEstado.Fallo
      : SelrovikTrabajoEstado.Terminado);

    // The current step is shown only while running. The end time is shown only after finishing,
    // falling back to the current time if the run has none.
    return new SelrovikTrabajoDeFondoDTO
    {
      RunId = run.RunId,
      Titulo = run.Origen?.Motivo ?? "Trabajo en segundo plano",
      ChatId = run.Origen?.ChatId,
      Estado = resuelto,
      Paso = resuelto == SelrovikTrabajoEstado.Corriendo ? run.UltimoPaso : null,
      Inicio = run.Inicio,
      Fin = resuelto == SelrovikTrabajoEstado.Corriendo ? null : run.Fin ?? DateTimeOffset.UtcNow,
    };
  }

  /// <summary>
  /// Same test as the filter in `ExecuteAsync`, exposed for other code.
  /// </summary>
  internal static bool EsTrabajoDeFondo(RalbeTiaRun run) =>
    run.Origen?.Disparo == "fondo";

  private ToolResult Cancelar(string? id, List<RalbeTiaRun> mios, string usuario)
  {
    // Matches by case-insensitive prefix on the trimmed id, so the short id from `Corto` works.
    // The first match in list order wins, and a blank id matches nothing.
    RalbeTiaRun? encontrada = mios.FirstOrDefault(r =>
      !string.IsNullOrWhiteSpace(id) && r.RunId.StartsWith(id.Trim(), StringComparison.OrdinalIgnoreCase));
    if (encontrada is null)
    {
      return ToolResult.Error("No encuentro ese trabajo de fondo: mirá los que hay con `estado`.");
    }
    // An already finished run is reported as success, not as an error.
    if (encontrada.Terminado)
    {
      return ToolResult.Ok("«" + encontrada.Origen?.Motivo + "» ya había terminado.");
    }

    // Lo que el otro Selrovik lanzó encima (los trabajos del Playground que el
    // encargo mandó a armar) se cae también.
    IReadOnlyList<string> canceladosDeAdentro = _trabajosPlayground.CancelarDeSesion(encontrada.SessionId, usuario);
    // Playground jobs are cancelled first and their names kept for the reply. Cancelling the run
    // also fires the token callback registered at launch.
    encontrada.Cancelar();

    return ToolResult.Ok(
      "Cancelado: «" + encontrada.Origen?.Motivo + "»."
      + (canceladosDeAdentro.Count == 0 ? ""
        : " También los trabajos del Playground que había lanzado (" + string.Join(", ", canceladosDeAdentro) +
          "): los que esperaban no arrancan y el que corría se corta al terminar el paso en curso; lo que ya hizo queda hecho."));
  }

  /// <summary>
  /// Lists runs newest first, with one line each and status checked in the order cancelled,
  /// running, finished.
  /// </summary>
  private static ToolResult Estado(List<RalbeTiaRun> mios)
  {
    if (mios.Count == 0)
    {
      return ToolResult.Ok("No hay trabajos de fondo recientes de este usuario.");
    }

    StringBuilder resumen = new();
    foreach (RalbeTiaRun run in mios.OrderByDescending(r => r.Inicio))
    {
      // Running runs are measured up to now. For example, 90 seconds gives 1.5, shown as "1.5",
      // and 2.0 minutes is shown as "2".
      double minutos = ((run.Fin ?? DateTimeOffset.UtcNow) - run.Inicio).TotalMinutes;
      resumen.Append($"- «{run.Origen?.Motivo}» (id `{Corto(run.RunId)}`): ");
      resumen.Append(run.Cancelado ? "cancelado"
        : !run.Terminado ? $"corriendo hace {minutos:0.#} min; ahora: {run.UltimoPaso ?? "pensando"}"
        : $"terminó en {minutos:0.#} min. {Recortar(run.Respuesta, 300)}");
      resumen.Append('\n');
    }

    return ToolResult.Ok(resumen.ToString());
  }

  /// <summary>
  /// Keeps the first 8 characters; shorter ids are returned whole.
  /// </summary>
  private static string Corto(string id) => id.Length <= 8 ? id : id[..8];

  private static string Recortar(string texto, int max)
  {
    // Joins the text's non-empty lines with single spaces and treats null as empty. A
    // 500-character answer is cut to its first 300 characters plus "…".
    string sola = string.Join(' ', (texto ?? string.Empty).Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries));
    return sola.Length <= max ? sola : sola[..max] + "…";
  }
}
