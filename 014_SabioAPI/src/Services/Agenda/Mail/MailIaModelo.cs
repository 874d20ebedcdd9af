/*
 * Runs one bounded model call for the mail features and always records its usage. CompletarAsync
 * links the caller's token to a timeout and sends a single request. If the model stops at the
 * output limit, it retries once with double the output budget and adds up usage from both
 * attempts. On success or on error, the finally block passes usage, attempt count, elapsed time
 * and an error label to RegistrarAsync. RegistrarAsync writes start, outcome and completion events
 * to an analytics sink, and it logs and swallows its own failures.
 */
using System.Diagnostics;
using System.Globalization;
using Comunes;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Persistence;
using RalbeTia.Sdk.Providers;

namespace SabioAPI.Services.Agenda.Mail
{
    /// <summary>
    /// Turno de modelo completo —envía la petición y toma la respuesta— para las funciones
    /// acotadas de Correo (ordenar, sugerir respuesta), con tiempo máximo de espera. Ante un
    /// corte por agotar el máximo de salida se reintenta el turno una sola vez con el doble de
    /// margen. El uso queda registrado en las métricas.
    /// </summary>
    internal static class MailIaModelo
    {
        /// <param name="busquedaWeb">Tope de búsquedas web del modelo en cada turno (0 = sin
        /// búsqueda).</param>
        /// <param name="area">Área de origen en las métricas; por defecto Correo.</param>
        public static async Task<string> CompletarAsync(
            IModelClient modelos, IAgentTurnMetricsStore metricas, RalbeTiaOptions opciones,
            string modelo, string accion, string alias, int usuario,
            string sistema, string pedido, int maxSalida, TimeSpan espera, CancellationToken ct,
            int busquedaWeb = 0, string area = "Mail")
        {
            Stopwatch cronometro = Stopwatch.StartNew();
            ModelUsage uso = ModelUsage.Empty;
            int intentos = 0;
            string? error = null;
            string? texto = null;

            try
            {
                using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // One timeout covers all attempts together, so a retry only gets whatever part of
                // espera is left.
                limite.CancelAfter(espera);
                int salida = maxSalida;
                while (true)
                {
                    intentos++;
                    ModelOneShotResult resultado = await ModelOneShot.CompleteAsync(modelos, new ModelRequest
                    {
                        Model = modelo,
                        System = sistema,
                        Messages = [ModelMessage.UserText(pedido)],
                        MaxOutputTokens = salida,
                        ThinkingEffort = "low",
                        BusquedaWebMaxUsos = busquedaWeb,
                    }, limite.Token);
                    uso += resultado.Usage;
                    // The intentos > 1 check caps the call at two attempts. For example, with
                    // maxSalida 500 a cut first reply leads to a second try at 1000, and that text
                    // is returned even if it is cut again.
                    if (resultado.StopReason != ModelStopReason.MaxOutputTokens || intentos > 1)
                    {
                        texto = resultado.Text;
                        break;
                    }
                    salida *= 2; // agotó el máximo de salida → más margen
                }
            }
            catch (Exception ex)
            {
                // The caller's token is checked first, so a caller cancellation is labelled
                // "cancelado". Any other OperationCanceledException counts as "tardó demasiado",
                // and any other exception is labelled by its type name.
                error = ct.IsCancellationRequested ? "cancelado" : ex is OperationCanceledException ? "tardó demasiado" : ex.GetType().Name;
                throw;
            }
            finally
            {
                // This runs on success and on failure alike. uso only holds the usage of attempts
                // that returned a result.
                await RegistrarAsync(metricas, modelo, modelos.ProviderName, opciones.PistaDeClave(opciones.ProveedorPara(modelo)), area, accion, alias, usuario, uso, intentos, cronometro.Elapsed.TotalSeconds, error);
            }
            // Control only gets here through the break, which sets texto first, so the
            // null-forgiving operator holds.
            return texto!;
        }

        private static async Task RegistrarAsync(IAgentTurnMetricsStore metricas, string modelo, string proveedor, string clave, string area, string accion, string alias, int usuario, ModelUsage uso, int intentos, double segundos, string? error)
        {
            // The lowercase form builds the label and the sink key, while pantallaLabel keeps the
            // original casing of area.
            string areaMin = area.ToLowerInvariant();
            string etiqueta = areaMin + "-" + accion;
            try
            {
                // A new GUID per call gives each turn its own record under the area:alias:user
                // key.
                IAgentEventSink sink = metricas.CreateSink($"{areaMin}:{alias}:{usuario}", Guid.NewGuid().ToString("N"));
                await sink.WriteAsync(AgentEvent.Fact(AgentEventType.TurnStarted, new Dictionary<string, object?>
                {
                    ["alias"] = alias,
                    ["usuario"] = usuario.ToString(CultureInfo.InvariantCulture),
                    ["modelo"] = modelo,
                    ["proveedor"] = proveedor,
                    ["clave"] = clave,
                    ["pregunta"] = etiqueta,
                    ["pantalla"] = etiqueta,
                    ["pantallaLabel"] = area + " · " + accion,
                }, AgentEventAudience.Analytics), CancellationToken.None);
                // A cancellation writes neither a final response nor an error event. It only shows
                // up as the cancelado flag in TurnCompleted.
                if (error is null)
                {
                    await sink.WriteAsync(AgentEvent.Generated(AgentEventType.FinalResponse, etiqueta, null, AgentEventAudience.Analytics), CancellationToken.None);
                }
                else if (error != "cancelado")
                {
                    await sink.WriteAsync(AgentEvent.Fact(AgentEventType.Error, new Dictionary<string, object?> { ["mensaje"] = error }, AgentEventAudience.Analytics), CancellationToken.None);
                }
                // Every write uses CancellationToken.None, so the record is still written after
                // the caller has cancelled or the timeout has passed.
                await sink.WriteAsync(AgentEvent.Fact(AgentEventType.TurnCompleted, new Dictionary<string, object?>
                {
                    ["tokensEntrada"] = uso.InputTokens,
                    ["tokensCacheados"] = uso.CachedInputTokens,
                    ["tokensSalida"] = uso.OutputTokens,
                    ["iteraciones"] = intentos,
                    ["segundos"] = Math.Round(segundos, 2),
                    ["cancelado"] = error == "cancelado",
                }, AgentEventAudience.Analytics), CancellationToken.None);
                await sink.CompleteAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                // el registro es accesorio: no interrumpe el resultado del turno
                MyLogger.logger.Warning(ex, "IA: no se pudo registrar el uso de Selrovik ({Accion})", etiqueta);
            }
        }
    }
}
