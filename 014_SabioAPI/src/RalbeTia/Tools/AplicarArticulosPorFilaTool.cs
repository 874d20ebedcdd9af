/*
 * Writes a previously shown batch of article rows through the articles ABM service after a human
 * yes, in batches of 500 rows under a time budget. ExecuteAsync takes the batch out of the shared
 * ArticulosMasivo.Lotes store and checks its age and confirmation. It then calls GrabarTandaAsync
 * once per batch, while one LoteEstado carries the version and running totals from batch to batch.
 * If time runs out or the call is cancelled, the unwritten rows go back into the store as
 * confirmed with that same state, so a later call resumes them in the same version. Progress
 * events, a version card and a Markdown summary report the outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>Graba los artículos que mostró <c>articulos_por_fila</c>. Confirmación humana estricta, por
    /// tandas, con presupuesto y tarjeta de versión en vivo.</summary>
    public sealed class AplicarArticulosPorFilaTool : IAgentTool
    {
        private readonly IArticulosAbmService _abm;
        public const string ToolName = "aplicar_articulos_por_fila";
        /// <summary>
        /// Seconds; used both as the descriptor's time limit and as the ceiling of the write
        /// budget.
        /// </summary>
        private const int TopeSegundos = 1800;
        /// <summary>
        /// Rows per GrabarTandaAsync call; also the row count above which progress events are sent.
        /// </summary>
        private const int FilasPorTanda = 500;
        /// <summary>
        /// Time held back from the budget for storing pending rows, the version card and the
        /// summary.
        /// </summary>
        private static readonly TimeSpan MargenParaCerrar = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan CadaAviso = TimeSpan.FromSeconds(3);

        public AplicarArticulosPorFilaTool(IArticulosAbmService abm)
        {
            _abm = abm;

            // The parameters schema has no properties: everything comes from the stored batch, not
            // from the arguments.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Graba el lote que mostraste con `articulos_por_fila`, cuando el usuario dijo que sí en este mensaje. Nunca en el\r\nmismo mensaje en que lo mostraste. Graba por tandas con las reglas del ABM de artículos (permisos de alta y\r\nmodificación, validaciones de la ficha, bloqueo de códigos), cada tanda con su parte de la versión y una línea\r\nde LOGS; las filas que fallan se informan y las demás quedan grabadas. El usuario ve el avance. Si el tiempo\r\nno alcanza, corta prolijo: lo grabado ya quedó en la versión y el resto queda aprobado para seguir con otra\r\nllamada (en este turno o el próximo, sin pedir otro sí), que completa la misma versión.",
                ParametersSchema = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() },
                Grupo = GruposDeTools.CargasMasivas,
                Category = ToolCategory.Mutation,
                RequiredCapability = "agent.usar",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(6000, TopeSegundos),
            };
        }

        public ToolDescriptor Descriptor { get; }

        public string DescribeCall(JsonElement arguments)
        {
            return "Grabando los artículos";
        }

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            var clave = ArticulosMasivo.Clave(context);
            // A missing batch and one older than ArticulosMasivo.Vigencia give the same error, so
            // a stale batch must be shown again before it can be written.
            if (!ArticulosMasivo.Lotes.TryGetValue(clave, out var lote)
                || DateTime.UtcNow - lote.Cuando > ArticulosMasivo.Vigencia)
                return ToolResult.Error(
                    "No hay un lote de artículos mostrado para grabar. Primero `articulos_por_fila`.");

            // A batch put back by an earlier cut is already Confirmado and skips both checks
            // below.
            if (!lote.Confirmado)
            {
                // Refuses when the batch was shown in the turn this call applies to; the yes has
                // to come in a later message.
                if (lote.TurnId == CorreccionDelTurno.TurnoParaAplicar(context))
                    return ToolResult.Error(
                        "No grabé: el lote lo mostraste en este mismo mensaje. Esperá el sí del usuario.");
                // Only the first 30 codes go to the confirmation check; a non-null result is the
                // refusal to return.
                var negado = ConfirmacionHumana.ExigirSiEnElMensaje(
                    context, "los artículos", lote.Filas.Select(f => f.Codigo).Take(30));
                if (negado != null)
                    return negado;
            }

            // The batch leaves the store before writing starts; only rows still pending are put
            // back after the loop.
            ArticulosMasivo.Lotes.TryRemove(clave, out _);

            // Presupuesto: tope del tool y del perfil. Los artículos se graban en serie, una tanda
            // detrás de otra. Deja margen para cerrar lo grabado y el resumen.
            var tope = TimeSpan.FromSeconds(TopeSegundos);
            var delPerfil = context.PresupuestoDelPerfil?.Restante;
            if (delPerfil is { } restante && restante < tope)
                tope = restante;
            var limite = Stopwatch.StartNew();
            // Example: with the full 1800 s the loop may start batches for 1710 s; with 120 s left
            // in the profile, 120 is not over 180, so it gets 60 s.
            var disponible = tope > MargenParaCerrar * 2 ? tope - MargenParaCerrar : tope / 2;

            var filas = lote.Filas;
            var estado = lote.Estado ?? new LoteEstado();   // el lote viene del llamado acumulativo
            var ok = new List<string>();
            var fallas = new List<string>();
            var hechas = 0;
            var ultimoAviso = TimeSpan.Zero;
            string? error = null;

            // Cancellation and the budget are checked only between batches; a batch already
            // started runs to its end.
            while (hechas < filas.Count && !cancellationToken.IsCancellationRequested && limite.Elapsed < disponible)
            {
                // The model goes only with new articles; the callback fills the record's fields
                // and then recalculates its prices from the row.
                var tanda = filas.Skip(hechas).Take(FilasPorTanda)
                    .Select(f => new ArticuloLoteFila(
                        f.Codigo,
                        f.Alta ? f.Modelo : null,
                        ficha =>
                        {
                            foreach (var (campo, valor) in f.Campos)
                                ArticulosMasivo.Poner(ficha, campo, valor);
                            ArticulosMasivo.RecalcularPrecios(_abm, ficha, f);
                        }))
                    .ToList();
                // CancellationToken.None keeps cancellation from cutting a batch in half; the
                // shared estado accumulates the version and the counts.
                var r = await _abm.GrabarTandaAsync(tanda, estado, CancellationToken.None).ConfigureAwait(false);
                // A batch-level error stops the run without counting that batch as done, and its
                // rows are not stored again.
                if (r.Error != null)
                {
                    error = r.Error;
                    break;
                }
                ok.AddRange(r.Grabados);
                fallas.AddRange(r.Fallas);
                hechas += tanda.Count;

                // Only runs over 500 rows report progress, at most every 3 seconds plus once at
                // the end. Example: 1200 rows after the second batch give 1000 of 1200 and
                // 1000*100/1200 = 83 percent.
                if (filas.Count > FilasPorTanda
                    && (hechas == filas.Count || limite.Elapsed - ultimoAviso >= CadaAviso))
                {
                    ultimoAviso = limite.Elapsed;
                    var avance = $"Grabando artículos: {hechas:N0} de {filas.Count:N0}";
                    // The emission is not awaited, so the next batch does not wait for it.
                    _ = context.Emitter.EmitGeneratedAsync(AgentEventType.Progress, avance, CancellationToken.None,
                        new Dictionary<string, object?>
                        {
                            ["perfil"] = context.Perfil,
                            ["avance"] = avance,
                            ["porcentaje"] = hechas * 100 / filas.Count,
                        });
                }
            }

            var pendientes = filas.Skip(hechas).ToList();
            // Stored with Confirmado true, the current turn, a fresh timestamp and the same
            // estado, which lets a follow-up call pass the checks above and continue the same
            // version.
            if (pendientes.Count > 0 && error == null)
                ArticulosMasivo.Lotes[clave] = new ArticulosMasivo.LoteMostrado(
                    pendientes, context.Emitter.TurnId, DateTime.UtcNow, Confirmado: true, estado);

            // The card counts estado's altas plus cambios, so after a resumed call it shows the
            // whole batch, not only this call's rows.
            if (estado.Version is { } v0 && ok.Count > 0)
                await VersionTarjeta.EmitirAsync(context, v0,
                    $"Listo: grabé {estado.Altas + estado.Cambios:N0} artículos",
                    estado.Altas + estado.Cambios, CancellationToken.None).ConfigureAwait(false);

            var segundos = limite.Elapsed.TotalSeconds;
            var sb = new StringBuilder($"## Artículos grabados: {ok.Count:N0} de {filas.Count:N0}\n\n");
            // The rate counts every processed row, failed ones included, over the elapsed seconds.
            sb.Append(segundos >= 60
                ? $"Tardó {segundos / 60:N1} min ({hechas / Math.Max(1, segundos):N0} filas por segundo).\n"
                : $"Tardó {segundos:N0} s.\n");
            if (lote.Estado != null)   // acumulado: va el total del lote, no sólo lo de este paso
                sb.Append($"Con lo de antes, el lote lleva {estado.Altas:N0} altas y {estado.Cambios:N0} cambios.\n");
            // At most 30 written codes and 40 failures are listed.
            if (ok.Count > 0)
                sb.Append(string.Join(", ", ok.Take(30))).Append(ok.Count > 30 ? "…" : "").Append('\n');
            if (fallas.Count > 0)
                sb.Append($"\nNo se grabaron {fallas.Count:N0}:\n")
                    .Append(string.Join('\n', fallas.Take(40).Select(f => "- " + f)))
                    .Append('\n');

            if (error != null)
                sb.Append($"\nSe frenó: {error}\n");
            else if (pendientes.Count > 0)
                sb.Append(cancellationToken.IsCancellationRequested
                        ? $"\nLo frenaron: quedan {pendientes.Count:N0} sin grabar."
                        : $"\nSe cortó por tiempo: quedan {pendientes.Count:N0} sin grabar.")
                  .Append(" Ya están aprobadas: llamá de nuevo a `aplicar_articulos_por_fila` y sigue con esas en la misma versión, ")
                  .Append("sin pedir otro sí (si no te queda tiempo en este turno, contale al usuario cuántas faltan y seguí en el próximo).\n");

            if (estado.Version is { } idv)
                sb.Append(VersionTarjeta.Pie(idv));

            // Error only when nothing was written and something failed; a call that wrote nothing
            // because time or cancellation stopped it first returns Ok with the pending note.
            return ok.Count == 0 && (error != null || fallas.Count > 0)
                ? ToolResult.Error(sb.ToString())
                : ToolResult.Ok(sb.ToString());
        }
    }
}
