/*
 * Builds one summary record per agent turn from the turn's stream of agent events and appends it
 * as a single JSON line to a file named after the local date. A caller gets a fresh sink from
 * CreateSink for each turn and feeds it events through WriteAsync, which only updates the sink's
 * in-memory state. The caller then calls CompleteAsync, which derives signals and answer sections
 * and passes the record to AppendAsync. AppendAsync lets one write run at a time through a
 * one-slot semaphore. Under that lock it counts the session's earlier lines in today's and
 * yesterday's files to set the turn's index, and it logs IO and permission failures instead of
 * throwing them.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using RalbeTia.Sdk.Evaluation;
using RalbeTia.Sdk.Events;

namespace RalbeTia.Sdk.Persistence;

/// <summary>
/// Guarda el resumen de cada turno en un archivo JSONL por día: una línea por turno, no por
/// evento, de donde sale el agregado del dashboard (invocaciones por pantalla, éxito, errores,
/// preguntas, tools).
///
/// El sink se arma por turno (<see cref="CreateSink"/>) y acumula lo que pasa de camino —herramientas,
/// reintentos, especialistas— para escribir la línea completa al cerrar el turno.
///
/// Tolerante a fallos de disco: se registran en el log y el turno sigue.
/// </summary>
public sealed class JsonlAgentTurnMetricsStore : IAgentTurnMetricsStore
{
    /// <summary>
    /// Null properties are left out of each line, so fields that CompleteAsync sets to null when
    /// empty (Retries, Evidencia, Descartado, Especialistas, Senales) do not appear at all.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Limit for Respuesta and EspecialistaResultado; Cortar adds an ellipsis after cutting, so a
    /// stored value can be one character longer than this.
    /// </summary>
    private const int MaxRespuestaChars = 8000;

    /// <summary>
    /// Limit for compacted tool arguments and for the error preview stored in Detalle.
    /// </summary>
    private const int MaxArgsChars = 200;

    // Preferencia a la hora de compactar los argumentos: se muestra el primer campo de texto
    // de esta lista que traiga la llamada.
    private static readonly string[] ArgsPreferidos =
    {
        "tabla", "sql", "ruta", "patron", "buscar", "especialista", "nombre"
    };

    /// <summary>
    /// Folder that holds the per-day .jsonl files; it is created up front in the constructor and
    /// again before each write.
    /// </summary>
    private readonly string _rootDirectory;
    private readonly ILogger<JsonlAgentTurnMetricsStore>? _logger;
    /// <summary>
    /// One-slot gate shared by every sink of this store: the count of earlier turns and the append
    /// happen as one step, so two turns of the same session cannot both read the same count.
    /// </summary>
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Directory.CreateDirectory does nothing if the folder already exists; an exception here is
    /// not caught, unlike failures during writes.
    /// </summary>
    public JsonlAgentTurnMetricsStore(string rootDirectory, ILogger<JsonlAgentTurnMetricsStore>? logger = null)
    {
        _rootDirectory = rootDirectory;
        _logger = logger;
        Directory.CreateDirectory(_rootDirectory);
    }

    /// <summary>
    /// The sink holds all per-turn state and the store keeps no reference to it, so each turn needs
    /// its own call.
    /// </summary>
    public IAgentEventSink CreateSink(string sessionId, string turnId)
    {
        return new MetricsSink(this, sessionId, turnId);
    }

    /// <summary>
    /// Writes one finished record. It is called from MetricsSink.CompleteAsync after the sink has
    /// filled in every field except IndiceEnSesion.
    /// </summary>
    internal async Task AppendAsync(AgentTurnMetrics metrics, CancellationToken cancellationToken)
    {
        // The wait is outside the try: if cancellation fires here, the semaphore was never taken,
        // so Release in the finally block must not run.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // El índice del turno en la sesión se calcula AHORA, al escribir y bajo el cerrojo,
            // contando lo que ya está en disco.
            string path = PathDelDia(DateTime.Now);
            // Recreating the folder lets a write succeed even if the root was removed after
            // construction; a failure here goes to the catch below.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Copies the incoming record into a new one that differs only in IndiceEnSesion.
            // Example: if today's and yesterday's files already hold two lines for this session,
            // the new line gets index 3.
            string line = JsonSerializer.Serialize(new AgentTurnMetrics
            {
                Version = metrics.Version,
                Fecha = metrics.Fecha,
                Timestamp = metrics.Timestamp,
                SessionId = metrics.SessionId,
                TurnId = metrics.TurnId,
                IndiceEnSesion = ContarTurnosDeSesion(metrics.SessionId) + 1,
                Alias = metrics.Alias,
                Usuario = metrics.Usuario,
                Pantalla = metrics.Pantalla,
                Pregunta = metrics.Pregunta,
                Adjuntos = metrics.Adjuntos,
                Modelo = metrics.Modelo,
                Proveedor = metrics.Proveedor,
                Clave = metrics.Clave,
                Tools = metrics.Tools,
                Retries = metrics.Retries,
                TokensEntrada = metrics.TokensEntrada,
                TokensCacheados = metrics.TokensCacheados,
                TokensEscritosCache = metrics.TokensEscritosCache,
                TokensEscritosCache1h = metrics.TokensEscritosCache1h,
                TokensSalida = metrics.TokensSalida,
                Iteraciones = metrics.Iteraciones,
                Segundos = metrics.Segundos,
                Confianza = metrics.Confianza,
                VerificacionEstado = metrics.VerificacionEstado,
                ConfianzaFinal = metrics.ConfianzaFinal,
                Conclusion = metrics.Conclusion,
                Evidencia = metrics.Evidencia,
                Descartado = metrics.Descartado,
                EspecialistaResultado = metrics.EspecialistaResultado,
                Especialistas = metrics.Especialistas,
                Respuesta = metrics.Respuesta,
                Exito = metrics.Exito,
                Error = metrics.Error,
                Senales = metrics.Senales
            }, SerializerOptions);

            // Append de una línea, en UTF-8 sin BOM.
            await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, useAsync: true);
            // No BOM is written, so appending to an existing file never puts a byte-order mark in
            // the middle of it.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // The line is written and flushed before the stream is disposed, so the whole line
            // reaches the file inside the lock.
            await writer.WriteLineAsync(line.AsMemory(), cancellationToken).ConfigureAwait(false);
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IOException and UnauthorizedAccessException are swallowed, including read
            // errors while counting; in that case the line is not written. Cancellation and other
            // exceptions still propagate to the caller.
            _logger?.LogWarning(ex, "No se pudo persistir el resumen del turno {TurnId}.", metrics.TurnId);
        }
        finally
        {
            // Runs on success and on a logged failure, so one bad write does not block later
            // turns.
            _gate.Release();
        }
    }

    /// <summary>
    /// The file name uses the local date, while the record's Timestamp is UTC; near midnight, the
    /// day of the file can differ from the UTC day of the timestamp.
    /// </summary>
    private string PathDelDia(DateTime dia)
    {
        return Path.Combine(
            _rootDirectory,
            dia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");
    }

    /// <summary>
    /// Returns how many lines in the last two daily files carry this session id; AppendAsync adds
    /// one to get the new turn's index.
    /// </summary>
    private int ContarTurnosDeSesion(string sessionId)
    {
        // Cuenta las líneas de la sesión en el archivo de hoy y en el de ayer, para que una
        // sesión que cruza la medianoche no reinicie la cuenta.
        DateTime hoy = DateTime.Now.Date;
        int cuantos = 0;
        // Only today and yesterday are read, so lines in older files never add to the count.
        foreach (DateTime dia in new[] { hoy, hoy.AddDays(-1) })
        {
            string path = PathDelDia(dia);
            if (!File.Exists(path))
            {
                continue;
            }

            // Every append rereads both files line by line, so the time it takes grows with the
            // day's volume.
            foreach (string line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    using JsonDocument doc = JsonDocument.Parse(line);
                    // A line counts only if its sessionId property matches exactly with ordinal
                    // comparison; lines without that property are skipped.
                    if (doc.RootElement.TryGetProperty("sessionId", out JsonElement id)
                        && string.Equals(id.GetString(), sessionId, StringComparison.Ordinal))
                    {
                        cuantos++;
                    }
                }
                catch (JsonException)
                {
                    // Una línea rota no cuenta como turno.
                }
            }
        }

        return cuantos;
    }

    /// <summary>
    /// Per-turn collector: WriteAsync updates its fields event by event, and CompleteAsync turns
    /// them into one AgentTurnMetrics. It has no locking of its own.
    /// </summary>
    private sealed class MetricsSink : IAgentEventSink
    {
        private readonly JsonlAgentTurnMetricsStore _store;
        private readonly string _sessionId;
        private readonly string _turnId;
        /// <summary>
        /// Tool calls started but not yet ended, keyed by call id and holding the tool name and its
        /// already compacted arguments, until the matching ToolEnd removes them.
        /// </summary>
        private readonly Dictionary<string, (string Tool, string? Args)> _pendientes =
            new Dictionary<string, (string Tool, string? Args)>(StringComparer.Ordinal);
        /// <summary>
        /// Finished tool calls in arrival order; specialists are added here too, under the tool
        /// name "especialista".
        /// </summary>
        private readonly List<AgentTurnToolMetric> _tools = new List<AgentTurnToolMetric>();
        /// <summary>
        /// Retry reasons in arrival order; only non-blank reasons are kept.
        /// </summary>
        private readonly List<string> _retries = new List<string>();

        private string? _alias;
        private string? _usuario;
        private string? _modelo;
        private string? _proveedor;
        private string? _clave;
        private string? _pregunta;
        private int _adjuntos;
        private AgentTurnScreenMetric? _pantalla;
        /// <summary>
        /// These token, iteration and time fields hold the latest value reported, not a sum;
        /// LeerPresupuesto overwrites them.
        /// </summary>
        private int _tokensEntrada;
        private int _tokensCacheados;
        private int _tokensEscritosCache;
        private int _tokensEscritosCache1h;
        private int _tokensSalida;
        private int _iteraciones;
        private double _segundos;
        private string? _respuesta;
        private string? _verificacionEstado;
        /// <summary>
        /// Set only by a Verification event; when it is set, it takes precedence over the
        /// confidence parsed from the answer text.
        /// </summary>
        private string? _confianzaDeclarada;
        private string? _confianzaFinal;
        private readonly List<AgentTurnSpecialistMetric> _especialistas = new List<AgentTurnSpecialistMetric>();
        private string? _especialistaResultado;
        /// <summary>
        /// The set removes duplicate signals, so a signal raised several times appears once;
        /// CompleteAsync sorts it for stable output.
        /// </summary>
        private readonly HashSet<string> _senales = new HashSet<string>(StringComparer.Ordinal);
        private string? _error;
        /// <summary>
        /// Set by a Final event; the stored Exito also requires no cancellation and no error
        /// message.
        /// </summary>
        private bool _exito;
        private bool _cancelado;

        public MetricsSink(JsonlAgentTurnMetricsStore store, string sessionId, string turnId)
        {
            _store = store;
            _sessionId = sessionId;
            _turnId = turnId;
        }

        /// <summary>
        /// Completes synchronously, since it only updates fields; event types without a case here
        /// are ignored.
        /// </summary>
        public ValueTask WriteAsync(AgentEvent agentEvent, CancellationToken cancellationToken)
        {
            switch (agentEvent.Type)
            {
                case AgentEventType.TurnStart:
                    LeerInicio(agentEvent.Facts);
                    break;

                case AgentEventType.ToolStart:
                    RegistrarInicioTool(agentEvent.Facts);
                    break;

                case AgentEventType.ToolEnd:
                    RegistrarFinTool(agentEvent.Facts);
                    break;

                case AgentEventType.SpecialistEnd:
                    RegistrarEspecialista(agentEvent.Facts);
                    break;

                case AgentEventType.Retry:
                {
                    // The reintento signal is added even when the retry has no reason.
                    string? motivo = FactString(agentEvent.Facts, "motivo");
                    if (!string.IsNullOrWhiteSpace(motivo))
                    {
                        _retries.Add(motivo!);
                    }

                    _senales.Add("reintento");
                    break;
                }

                case AgentEventType.Budget:
                    // An unrecognised or missing estado adds no signal, but the budget figures are
                    // still read.
                    switch (FactString(agentEvent.Facts, "estado"))
                    {
                        case "agotado":
                            _senales.Add("presupuesto_agotado");
                            break;
                        case "estirado":
                            _senales.Add("presupuesto_estirado");
                            break;
                        case "atascado":
                            _senales.Add("atascado");
                            break;
                    }

                    LeerPresupuesto(agentEvent.Facts);
                    break;

                case AgentEventType.PermissionDenied:
                    // Los eventos sólo de depuración no cuentan como permiso denegado.
                    if (agentEvent.Audience != AgentEventAudience.Debug)
                    {
                        _senales.Add("permiso_denegado");
                    }
                    break;

                case AgentEventType.Verification:
                    RegistrarVerificacion(agentEvent.Facts);
                    break;

                case AgentEventType.Final:
                    // Final does not decide success alone: CompleteAsync clears it if the turn was
                    // cancelled or an error message was recorded.
                    _respuesta = agentEvent.Text;
                    _exito = true;
                    LeerPresupuesto(agentEvent.Facts);
                    break;

                case AgentEventType.Error:
                    // A later Error event replaces the earlier message; if it has no mensaje,
                    // _error becomes null while the error signal stays.
                    _error = FactString(agentEvent.Facts, "mensaje");
                    _senales.Add("error");
                    break;

                case AgentEventType.TurnEnd:
                    // The comparison with true treats a missing or non-boolean cancelado as not
                    // cancelled.
                    if (FactBool(agentEvent.Facts, "cancelado") == true)
                    {
                        _cancelado = true;
                        _senales.Add("cancelado");
                    }

                    LeerPresupuesto(agentEvent.Facts);
                    break;
            }

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Must run once, after the turn's last event. Its only side effect outside the sink is the
        /// append done by the store.
        /// </summary>
        public async ValueTask CompleteAsync(CancellationToken cancellationToken)
        {
            // Un turno que sólo llama a leer_adjunto cuenta como turno sin herramientas.
            if (_tools.Count == 0 || _tools.TrueForAll(t => t.Tool == "leer_adjunto"))
            {
                _senales.Add("sin_tools");
            }

            AnswerSections secciones = AnswerSections.Parse(_respuesta);
            if (secciones.Confidence == AnswerConfidence.SinConclusion)
            {
                _senales.Add("sin_conclusion");
            }

            // Version and IndiceEnSesion are not set here; AppendAsync fills in the index.
            // Confianza uses the parsed label only when no Verification event arrived. Error
            // becomes cancelado whenever the turn was cancelled, even over a recorded message.
            var metrics = new AgentTurnMetrics
            {
                Fecha = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Timestamp = DateTimeOffset.UtcNow,
                SessionId = _sessionId,
                TurnId = _turnId,
                Alias = _alias,
                Usuario = _usuario,
                Pantalla = _pantalla,
                Pregunta = _pregunta,
                Adjuntos = _adjuntos,
                Modelo = _modelo,
                Proveedor = _proveedor,
                Clave = _clave,
                Tools = _tools,
                Retries = _retries.Count > 0 ? _retries : null,
                TokensEntrada = _tokensEntrada,
                TokensCacheados = _tokensCacheados,
                TokensEscritosCache = _tokensEscritosCache,
                TokensEscritosCache1h = _tokensEscritosCache1h,
                TokensSalida = _tokensSalida,
                Iteraciones = _iteraciones,
                Segundos = _segundos,
                Confianza = _confianzaDeclarada ?? AnswerSections.ToLabel(secciones.Confidence),
                VerificacionEstado = _verificacionEstado,
                ConfianzaFinal = _confianzaFinal,
                Conclusion = secciones.Conclusion,
                Evidencia = secciones.Evidence.Count > 0 ? secciones.Evidence : null,
                Descartado = secciones.Discarded.Count > 0 ? secciones.Discarded : null,
                EspecialistaResultado = Cortar(_especialistaResultado, MaxRespuestaChars),
                Especialistas = _especialistas.Count > 0 ? _especialistas : null,
                Respuesta = Cortar(_respuesta, MaxRespuestaChars),
                Exito = _exito && !_cancelado && _error == null,
                Error = _cancelado ? "cancelado" : _error,
                Senales = _senales.Count > 0
                    ? _senales.OrderBy(s => s, StringComparer.Ordinal).ToList()
                    : null
            };

            // Disk failures are logged by the store instead of thrown; cancellation can still
            // throw from here.
            await _store.AppendAsync(metrics, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A later Verification event overwrites every value of an earlier one. The declared
        /// confidence falls back to desconocida, so after any verification the parsed label is no
        /// longer used.
        /// </summary>
        private void RegistrarVerificacion(Dictionary<string, object?> facts)
        {
            _verificacionEstado = FactString(facts, "estado");
            _confianzaFinal = FactString(facts, "confianzaFinal");
            _confianzaDeclarada = FactString(facts, "confianzaDeclarada") ?? "desconocida";

            switch (_verificacionEstado)
            {
                case "no_verificada":
                    _senales.Add("evidencia_no_verificada");
                    break;
                case "parcial":
                    _senales.Add("evidencia_parcial");
                    break;
            }
        }

        /// <summary>
        /// Reads the turn's identity and context. A missing adjuntos becomes 0, and missing strings
        /// stay null.
        /// </summary>
        private void LeerInicio(Dictionary<string, object?> facts)
        {
            _usuario = FactString(facts, "usuario");
            _alias = FactString(facts, "alias");
            _modelo = FactString(facts, "modelo");
            _proveedor = FactString(facts, "proveedor");
            _clave = FactString(facts, "clave");
            _pregunta = FactString(facts, "pregunta");
            _adjuntos = FactInt(facts, "adjuntos") ?? 0;

            // A screen is recorded only when its code is not blank; the label is optional and may
            // be null.
            string? code = FactString(facts, "pantalla");
            if (!string.IsNullOrWhiteSpace(code))
            {
                _pantalla = new AgentTurnScreenMetric
                {
                    Codigo = code!,
                    Label = FactString(facts, "pantallaLabel")
                };
            }

            LeerPresupuesto(facts);
        }

        /// <summary>
        /// Each figure is replaced only when the event carries it; otherwise the previous value is
        /// kept. Example: tokensEntrada 100 at TurnStart, then 450 at Final, stores 450, not 550.
        /// </summary>
        private void LeerPresupuesto(Dictionary<string, object?> facts)
        {
            _tokensEntrada = FactInt(facts, "tokensEntrada") ?? _tokensEntrada;
            _tokensCacheados = FactInt(facts, "tokensCacheados") ?? _tokensCacheados;
            _tokensEscritosCache = FactInt(facts, "tokensEscritosCache") ?? _tokensEscritosCache;
            _tokensEscritosCache1h = FactInt(facts, "tokensEscritosCache1h") ?? _tokensEscritosCache1h;
            _tokensSalida = FactInt(facts, "tokensSalida") ?? _tokensSalida;
            _iteraciones = FactInt(facts, "iteraciones") ?? _iteraciones;
            _segundos = FactDouble(facts, "segundos") ?? _segundos;
        }

        /// <summary>
        /// Starts without a call id or a tool name are dropped. A repeated call id overwrites the
        /// earlier pending entry.
        /// </summary>
        private void RegistrarInicioTool(Dictionary<string, object?> facts)
        {
            string? llamada = FactString(facts, "llamada");
            string? tool = FactString(facts, "tool");
            if (string.IsNullOrWhiteSpace(llamada) || string.IsNullOrWhiteSpace(tool))
            {
                return;
            }

            // When the call has no arguments, its description is used as the compacted value.
            string? args = CompactarArgs(FactString(facts, "args"), FactString(facts, "descripcion"));
            _pendientes[llamada!] = (tool!, args);
        }

        /// <summary>
        /// Pairs an end with its start through the call id to recover the tool name and arguments.
        /// An end without a matching start still creates an entry if it names its tool.
        /// </summary>
        private void RegistrarFinTool(Dictionary<string, object?> facts)
        {
            string? llamada = FactString(facts, "llamada");
            string? tool = null;
            string? args = null;

            // Removing the entry means a second end with the same id finds nothing pending and is
            // handled as an unmatched end.
            if (!string.IsNullOrWhiteSpace(llamada) && _pendientes.Remove(llamada!, out var inicio))
            {
                tool = inicio.Tool;
                args = inicio.Args;
            }

            if (tool == null)
            {
                // El fin no trae los argumentos: si llegó sin su inicio, queda sin args en vez
                // de inventar.
                tool = FactString(facts, "tool");
            }

            if (string.IsNullOrWhiteSpace(tool))
            {
                return;
            }

            if (args == null)
            {
                // Only reached when no start supplied arguments; the end's tabla fact, if present,
                // becomes the arguments.
                args = CompactarArgs(null, FactString(facts, "tabla"));
            }

            // A missing ok counts as success; only an explicit error=true or ok=false marks the
            // call as failed.
            bool error = FactBool(facts, "error") == true || FactBool(facts, "ok") == false;
            int? filas = FactInt(facts, "filas");

            _tools.Add(new AgentTurnToolMetric
            {
                Tool = tool!,
                Args = args,
                Error = error,
                Filas = filas,
                Ms = FactLong(facts, "durationMs"),
                Detalle = error ? Cortar(FactString(facts, "preview"), MaxArgsChars) : null
            });

            if (error)
            {
                _senales.Add("tool_error");
                if (string.Equals(tool, "esquema_tabla", StringComparison.Ordinal))
                {
                    _senales.Add("tabla_inexistente");
                }
            }

            // A null filas is not equal to 0, so the signal needs an explicit zero row count from
            // sql_readonly.
            if (string.Equals(tool, "sql_readonly", StringComparison.Ordinal) && filas == 0)
            {
                _senales.Add("sql_cero_filas");
            }
        }

        // Cada especialista cuenta a la vez como herramienta del turno y como ficha propia con
        // sus tokens.
        private void RegistrarEspecialista(Dictionary<string, object?> facts)
        {
            // The especialista key wins over nombre; without either, the event is ignored
            // entirely.
            string? nombre = FactString(facts, "especialista") ?? FactString(facts, "nombre");
            if (string.IsNullOrWhiteSpace(nombre))
            {
                return;
            }

            // Only an explicit ok=false marks failure; unlike tool ends, no error key is checked.
            bool error = FactBool(facts, "ok") == false;
            double? segundos = FactDouble(facts, "segundos");

            // Duration prefers durationMs and otherwise converts seconds, for example 2.5 seconds
            // becomes 2500 ms; with neither, Ms stays null.
            _tools.Add(new AgentTurnToolMetric
            {
                Tool = "especialista",
                Args = nombre,
                Error = error,
                Ms = FactLong(facts, "durationMs") ?? (segundos.HasValue ? (long)Math.Round(segundos.Value * 1000) : null)
            });

            // Oficio falls back to the specialist's name, and missing counts become 0 so each card
            // has complete numbers.
            _especialistas.Add(new AgentTurnSpecialistMetric
            {
                Oficio = FactString(facts, "oficio") ?? nombre!,
                Especialista = nombre!,
                Modelo = FactString(facts, "modelo"),
                Razonamiento = FactString(facts, "razonamiento"),
                TokensEntrada = FactInt(facts, "tokensEntrada") ?? 0,
                TokensCacheados = FactInt(facts, "tokensCacheados") ?? 0,
                TokensEscritosCache = FactInt(facts, "tokensEscritosCache") ?? 0,
                TokensEscritosCache1h = FactInt(facts, "tokensEscritosCache1h") ?? 0,
                TokensSalida = FactInt(facts, "tokensSalida") ?? 0,
                Iteraciones = FactInt(facts, "iteraciones") ?? 0,
                Segundos = segundos ?? 0,
                Ok = !error,
                Estado = FactString(facts, "estado")
            });

            if (error)
            {
                _senales.Add("tool_error");
            }

            // Se queda con el último informe no vacío del turno.
            string? resultado = FactString(facts, "resultado");
            if (!string.IsNullOrWhiteSpace(resultado))
            {
                _especialistaResultado = resultado;
            }
        }

        // Resume los argumentos de una tool: el primer campo de texto de ArgsPreferidos, si no el
        // texto recortado, y si no hay argumentos, el valor de reserva.
        private static string? CompactarArgs(string? args, string? fallback)
        {
            // The arguments are redacted before parsing, so whatever is returned, whether a
            // preferred field or the raw text, comes from the redacted version.
            if (!string.IsNullOrWhiteSpace(args))
            {
                args = Tools.ArgumentosSensibles.Redactar(args);

                try
                {
                    using JsonDocument doc = JsonDocument.Parse(args);
                    // JSON that is not an object, such as an array or a bare string, falls through
                    // to the trimmed raw text.
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        // The list order decides which field wins: for {"sql":"select
                        // 1","tabla":"x"}, the result is x because tabla comes before sql.
                        foreach (string key in ArgsPreferidos)
                        {
                            if (doc.RootElement.TryGetProperty(key, out JsonElement value)
                                && value.ValueKind == JsonValueKind.String)
                            {
                                string? texto = value.GetString();
                                if (!string.IsNullOrWhiteSpace(texto))
                                {
                                    return Cortar(texto.Trim(), MaxArgsChars);
                                }
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                    // Argumentos que no son JSON: se recortan tal cual.
                }

                // Also reached for a JSON object that has no non-blank preferred string field.
                return Cortar(args.Trim(), MaxArgsChars);
            }

            // The fallback is used only when args is null or blank.
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return Cortar(fallback!.Trim(), MaxArgsChars);
            }

            return null;
        }

        /// <summary>
        /// Null and empty strings are returned unchanged. Example: with max 200, a 250-character
        /// text becomes its first 200 characters plus an ellipsis, 201 in total.
        /// </summary>
        private static string? Cortar(string? texto, int max)
        {
            if (string.IsNullOrEmpty(texto))
            {
                return texto;
            }

            return texto!.Length > max ? texto.Substring(0, max) + "…" : texto;
        }

        /// <summary>
        /// A JSON element that is not a string is returned as its raw JSON text, so the number 42
        /// gives "42". Other values are converted with the invariant culture.
        /// </summary>
        private static string? FactString(Dictionary<string, object?> facts, string key)
        {
            if (facts == null || !facts.TryGetValue(key, out object? value) || value == null)
            {
                return null;
            }

            if (value is string text)
            {
                return text;
            }

            if (value is JsonElement element)
            {
                return element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString();
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts int, long, double, JSON numbers that fit an int, and invariant integer strings.
        /// A double is truncated toward zero, so 3.9 gives 3, while a JSON 3.5 gives null.
        /// </summary>
        private static int? FactInt(Dictionary<string, object?> facts, string key)
        {
            if (facts == null || !facts.TryGetValue(key, out object? value) || value == null)
            {
                return null;
            }

            switch (value)
            {
                case int i: return i;
                case long l: return (int)l;
                case double d: return (int)d;
                case JsonElement element when element.ValueKind == JsonValueKind.Number
                                              && element.TryGetInt32(out int fromJson): return fromJson;
                case string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed): return parsed;
                default: return null;
            }
        }

        /// <summary>
        /// Only long, int and JSON integers that fit a long are accepted; doubles and strings give
        /// null.
        /// </summary>
        private static long? FactLong(Dictionary<string, object?> facts, string key)
        {
            if (facts == null || !facts.TryGetValue(key, out object? value) || value == null)
            {
                return null;
            }

            switch (value)
            {
                case long l: return l;
                case int i: return i;
                case JsonElement element when element.ValueKind == JsonValueKind.Number
                                              && element.TryGetInt64(out long fromJson): return fromJson;
                default: return null;
            }
        }

        /// <summary>
        /// Accepts double, float, int and JSON numbers; long values and numeric strings give null.
        /// </summary>
        private static double? FactDouble(Dictionary<string, object?> facts, string key)
        {
            if (facts == null || !facts.TryGetValue(key, out object? value) || value == null)
            {
                return null;
            }

            switch (value)
            {
                case double d: return d;
                case float f: return f;
                case int i: return i;
                case JsonElement element when element.ValueKind == JsonValueKind.Number
                                              && element.TryGetDouble(out double fromJson): return fromJson;
                default: return null;
            }
        }

        /// <summary>
        /// Only real booleans or JSON true/false count; a string such as "true" gives null, so
        /// callers treat it as missing.
        /// </summary>
        private static bool? FactBool(Dictionary<string, object?> facts, string key)
        {
            if (facts == null || !facts.TryGetValue(key, out object? value) || value == null)
            {
                return null;
            }

            switch (value)
            {
                case bool b: return b;
                case JsonElement element when element.ValueKind == JsonValueKind.True: return true;
                case JsonElement element when element.ValueKind == JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
