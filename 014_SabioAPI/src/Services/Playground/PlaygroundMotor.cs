/*
 * Runs long jobs made of ordered steps through a queue, keeping each job's state in an estado.json
 * file in its own folder and a bitacora.txt log beside it. Iniciar gets the step list from the
 * IProcesoLargo whose Tipo matches and hands CorrerAsync to the queue through Encolar. CorrerAsync
 * walks the steps, skips those already "hecho" and saves after each change of state. _vivos holds
 * the in-memory Guardado of each queued or running job, so Cargar prefers it over the file and
 * Retomar uses it to refuse a second run. Pausar and CancelarAsync both cancel the queue entry,
 * and CorrerAsync tells them apart through _pausar.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground;

/// El motor de los trabajos largos: los arma por pasos, los pasa por la cola y guarda
/// su estado en disco para poder pausarlos, retomarlos o cancelarlos.
public sealed class PlaygroundMotor
{
    private readonly PlaygroundTrabajos _cola;
    private readonly PlaygroundEnVivo _enVivo;
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Jobs in the queue or running, keyed by id. Cargar returns these instances, so readers see
    /// the live state instead of the last file written.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guardado> _vivos = new();
    /// <summary>
    /// Ids whose next cancellation in the queue must end as "pausado" instead of "cancelado". Only
    /// whether the key is present matters.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _pausar = new();

    public PlaygroundMotor(PlaygroundTrabajos cola, PlaygroundEnVivo enVivo, IServiceScopeFactory scopes)
    {
        _cola = cola;
        _enVivo = enVivo;
        _scopes = scopes;
    }

    /// <summary>
    /// Creates the job folder when it is missing, on every call, so callers can write into the
    /// returned path right away.
    /// </summary>
    public string Carpeta(string id)
    {
        var carpeta = Path.Combine(PlaygroundRutas.Archivos, "trabajos", id);
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    public List<PlaygroundTrabajoLargoDTO> Listar(string? origen = null)
        => Todos()
            .Where(g => origen == null || string.Equals(g.Trabajo.Origen, origen, StringComparison.OrdinalIgnoreCase))
            .Select(g => g.Trabajo)
            .OrderByDescending(t => t.Creado)
            .ToList();

    public PlaygroundTrabajoLargoDTO? Obtener(string id) => Cargar(id)?.Trabajo;

    public PlaygroundTrabajoLargoDTO Iniciar(string tipo, string titulo, string? origen, Dictionary<string, string> parametros, string? creador, int numeroUsuario)
    {
        using var scope = _scopes.CreateScope();
        // The process is resolved before anything is written, so an unknown tipo throws without
        // leaving a folder behind.
        var proceso = Proceso(scope.ServiceProvider, tipo);

        // The id is the local time as yyyyMMddHHmmss followed by the first four hex characters of
        // a new GUID. Two jobs started in the same second therefore still get different ids unless
        // those characters match.
        var g = new Guardado
        {
            Trabajo = new PlaygroundTrabajoLargoDTO
            {
                Id = $"{DateTime.Now:yyyyMMddHHmmss}{Guid.NewGuid().ToString("N")[..4]}",
                Tipo = tipo,
                Titulo = titulo,
                Origen = origen,
                Creador = creador,
                Creado = DateTime.Now,
                Parametros = new Dictionary<string, string>(parametros, StringComparer.OrdinalIgnoreCase),
                Pasos = proceso.Pasos.Select(p => new PlaygroundPasoDTO { Id = p.Item1, Titulo = p.Item2 }).ToList()
            }
        };

        Guardar(g);
        Bitacora(g.Trabajo.Id, "Pedido por " + creador + ".");
        Encolar(g, numeroUsuario);
        return g.Trabajo;
    }

    /// Vuelve a encolar un trabajo desde el último paso hecho, con los parámetros extra que se le pasen.
    public PlaygroundTrabajoLargoDTO? Retomar(string id, string? usuario, int numeroUsuario, Dictionary<string, string>? extras, out string? error)
    {
        error = null;
        var g = Cargar(id);
        if (g == null)
        {
            error = "No existe ese trabajo.";
            return null;
        }
        // TryAdd runs before the state check so that two concurrent resumes cannot both get
        // through. When the state turns out not to be resumable, the entry is removed again.
        if (!_vivos.TryAdd(id, g))
        {
            error = "Ese trabajo ya está corriendo o en la cola.";
            return null;
        }
        if (!PlaygroundEstadoTrabajo.SeRetoma(g.Trabajo.Estado))
        {
            _vivos.TryRemove(id, out _);
            error = "Un trabajo " + g.Trabajo.Estado + " no se retoma.";
            return null;
        }

        // Extra parameters overwrite existing ones with the same key.
        foreach (var (clave, valor) in extras ?? new Dictionary<string, string>())
            g.Trabajo.Parametros[clave] = valor;

        // Steps that failed, or were left mid-run, go back to pending so that CorrerAsync runs
        // them again. Steps already done are skipped.
        foreach (var paso in g.Trabajo.Pasos.Where(p => p.Estado is "fallido" or "corriendo"))
            paso.Estado = "pendiente";

        // Si no cuadró, se rehace el último paso hecho.
        if (g.Trabajo.Estado == "no_cuadra")
        {
            var ultimo = g.Trabajo.Pasos.LastOrDefault(p => p.Estado == "hecho");
            if (ultimo is not null) ultimo.Estado = "pendiente";
        }

        g.Trabajo.Error = null;
        Bitacora(id, "Retomado por " + usuario + ".");
        Encolar(g, numeroUsuario);
        return g.Trabajo;
    }

    public bool Pausar(string id, string? usuario)
    {
        // Returns false when the job is not live or has no queue id. The flag is set before
        // cancelling so that CorrerAsync's catch already sees it.
        if (!_vivos.TryGetValue(id, out var g) || g.Trabajo.EnCola is not { } enCola) return false;

        _pausar[id] = true;
        Bitacora(id, "Pausado por " + usuario + ".");
        return _cola.Cancelar(enCola, usuario);
    }

    public async Task<bool> CancelarAsync(string id, string? usuario, CancellationToken ct)
    {
        if (_vivos.TryGetValue(id, out var vivo) && vivo.Trabajo.EnCola is { } enCola)
        {
            // Clears any earlier pause request so this cancellation is not recorded as a pause.
            // Discarding then happens in CorrerAsync's catch.
            _pausar.TryRemove(id, out _);
            Bitacora(id, "Cancelado por " + usuario + ".");
            return _cola.Cancelar(enCola, usuario);
        }

        // No está en la cola: se lo marca cancelado y se descarta lo que había armado.
        var g = Cargar(id);
        // Jobs already in a final state are left alone.
        if (g == null || PlaygroundEstadoTrabajo.Final(g.Trabajo.Estado)) return false;

        g.Trabajo.Estado = "cancelado";
        Guardar(g);
        Bitacora(id, "Cancelado por " + usuario + ".");
        await DescartarAsync(g, ct);
        return true;
    }

    private void Encolar(Guardado g, int numeroUsuario)
    {
        g.Trabajo.Estado = "en_cola";
        // This replaces any entry Retomar added with the same object. The queue then receives a
        // closure over this Guardado.
        _vivos[g.Trabajo.Id] = g;
        var enCola = _cola.Encolar(g.Trabajo.Tipo, g.Trabajo.Titulo, g.Trabajo.Origen, g.Trabajo.Creador, numeroUsuario,
            (avance, ct) => CorrerAsync(g, avance, ct));
        g.Trabajo.EnCola = enCola.Id;
        Guardar(g);
    }

    private async Task<string?> CorrerAsync(Guardado g, PlaygroundTrabajos.Avance avance, CancellationToken ct)
    {
        var t = g.Trabajo;
        using var scope = _scopes.CreateScope();
        // The process is resolved in a scope that lives as long as this run.
        var proceso = Proceso(scope.ServiceProvider, t.Tipo);

        try
        {
            try
            {
                t.Estado = "corriendo";
                Guardar(g);

                foreach (var paso in t.Pasos)
                {
                    // Skipping finished steps is what lets a resumed job continue after its last
                    // completed step.
                    if (paso.Estado == "hecho") continue;

                    paso.Estado = "corriendo";
                    paso.Inicio = DateTime.Now;
                    paso.Fin = null;
                    paso.Porcentaje = 0;
                    Guardar(g);

                    var contexto = new ContextoPaso(this, g, paso, avance);
                    try
                    {
                        // The first Avance on a new context always saves to disk, because its last
                        // save time starts at DateTime.MinValue.
                        contexto.Avance("arrancando", 0);
                        await proceso.EjecutarPasoAsync(paso.Id, contexto, ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // This only counts as a cancellation when this run's own token fired. The
                        // step goes back to pending so that resuming repeats it.
                        paso.Estado = "pendiente";
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception marks both the step and the job as failed. It is
                        // then rethrown so that the queue records the failure.
                        paso.Estado = "fallido";
                        paso.Fin = DateTime.Now;
                        paso.Detalle = ex.Message;
                        t.Estado = "fallido";
                        t.Error = paso.Titulo + ": " + ex.Message;
                        Guardar(g);
                        Bitacora(t.Id, "FALLÓ " + paso.Titulo + ": " + ex.Message);
                        MyLogger.logger.Error(ex, "Playground: falló el paso {Paso} del trabajo {Trabajo} ({Tipo})", paso.Id, t.Id, t.Tipo);
                        throw;
                    }

                    paso.Estado = "hecho";
                    paso.Fin = DateTime.Now;
                    paso.Porcentaje = 100;
                    Guardar(g);
                    Bitacora(t.Id, $"{paso.Titulo}: listo en {(paso.Fin - paso.Inicio)?.TotalSeconds:0} s. {paso.Detalle}");

                    // A step that called Detener ends the job after the step completes, using the
                    // given state. Its reason is returned as the run's result.
                    if (contexto.Detenido is { } detenido)
                    {
                        t.Estado = detenido.Estado;
                        t.Error = detenido.Motivo;
                        Guardar(g);
                        return detenido.Motivo;
                    }
                }

                // Reached only when no step stopped, threw or was cancelled.
                t.Estado = "terminado";
                t.EnCola = null;
                Guardar(g);

                if (t.Migracion is { } m)
                    return $"Listo: {m.BasePostgres} en Postgres{(m.Cuadra ? ", cuadra" : "")}.";
                if (t.Resultado is { } r)
                    return $"Listo: histórica {r.AliasHistorica} y producción {r.AliasProduccion}{(r.Cuadra ? ", cuadra" : "")}.";
                return "Listo.";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Una pausa deja todo como está; una cancelación descarta lo armado.
                var pausado = _pausar.TryRemove(t.Id, out _);
                // The flag is removed here, so a pause request counts only for a single
                // cancellation.
                t.Estado = pausado ? "pausado" : "cancelado";
                Guardar(g);
                // The already cancelled token is not passed on, and the run's own process instance
                // is reused for the discard.
                if (!pausado) await DescartarAsync(g, CancellationToken.None, proceso);
                throw;
            }
        }
        finally
        {
            // Runs on every exit, including failure, cancellation and Detener. It clears the queue
            // id and frees the job in _vivos so that it can be resumed.
            t.EnCola = null;
            Guardar(g);
            _vivos.TryRemove(t.Id, out _);
        }
    }

    /// <summary>
    /// Errors are only logged, so cancelling never fails because of a discard. Without a given
    /// process, a fresh scope resolves one.
    /// </summary>
    private async Task DescartarAsync(Guardado g, CancellationToken ct, IProcesoLargo? proceso = null)
    {
        try
        {
            if (proceso != null)
            {
                await proceso.DescartarAsync(g.Trabajo, g.Datos, ct);
                return;
            }

            using var scope = _scopes.CreateScope();
            await Proceso(scope.ServiceProvider, g.Trabajo.Tipo).DescartarAsync(g.Trabajo, g.Datos, ct);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Playground: no se pudo descartar lo armado por el trabajo {Trabajo}", g.Trabajo.Id);
        }
    }

    /// <summary>
    /// Takes the first registered IProcesoLargo whose Tipo equals tipo exactly, and throws when
    /// there is none.
    /// </summary>
    private static IProcesoLargo Proceso(IServiceProvider servicios, string tipo)
        => servicios.GetServices<IProcesoLargo>().FirstOrDefault(p => p.Tipo == tipo)
           ?? throw new InvalidOperationException("No hay un proceso «" + tipo + "».");

    /// <summary>
    /// Lazy. Each subfolder name is taken as a job id, and folders whose state cannot be loaded are
    /// skipped.
    /// </summary>
    private IEnumerable<Guardado> Todos()
    {
        var carpeta = Path.Combine(PlaygroundRutas.Archivos, "trabajos");
        if (!Directory.Exists(carpeta)) yield break;

        foreach (var dir in Directory.GetDirectories(carpeta))
        {
            var g = Cargar(Path.GetFileName(dir));
            if (g != null) yield return g;
        }
    }

    private Guardado? Cargar(string id)
    {
        // A live instance always wins, so the state of a running job is never reloaded over the
        // one in memory.
        if (_vivos.TryGetValue(id, out var vivo)) return vivo;

        var archivo = Path.Combine(PlaygroundRutas.Archivos, "trabajos", id, "estado.json");
        if (!File.Exists(archivo)) return null;

        try
        {
            // A file that deserializes to null or throws yields null, and the error is logged.
            var g = JsonSerializer.Deserialize<Guardado>(File.ReadAllText(archivo), Json);
            if (g == null) return null;

            // Quedó a medias porque se apagó la API: pasa a interrumpido.
            if (g.Trabajo.Estado is "corriendo" or "en_cola")
            {
                // Live jobs have already returned above, so a "corriendo" or "en_cola" state read
                // from disk means no run of it exists in this process.
                g.Trabajo.Estado = "interrumpido";
                g.Trabajo.EnCola = null;
                foreach (var paso in g.Trabajo.Pasos.Where(p => p.Estado == "corriendo"))
                    paso.Estado = "pendiente";
                Guardar(g);
                Bitacora(id, "Se cortó (se reinició la API): queda para retomar desde el último punto de control.");
            }

            return g;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Playground: no se pudo leer el estado del trabajo {Trabajo}", id);
            return null;
        }
    }

    internal string? Leer(Guardado g, string clave)
    {
        // Guardar serializes under the same lock, so a step reading or writing Datos never
        // overlaps a serialization.
        lock (g)
        {
            return g.Datos.TryGetValue(clave, out var valor) ? valor : null;
        }
    }

    internal void Anotar(Guardado g, string clave, string valor)
    {
        lock (g)
        {
            g.Datos[clave] = valor;
        }
        // Called outside the lock, because Guardar takes the lock itself only while serializing.
        Guardar(g);
    }

    /// Graba el estado a un temporal y lo reemplaza de una, para no dejar un estado.json a medias.
    internal void Guardar(Guardado g)
    {
        try
        {
            var carpeta = Carpeta(g.Trabajo.Id);
            string json;
            lock (g)
            {
                json = JsonSerializer.Serialize(g, Json);
            }
            // Each call uses a new temporary name, so concurrent saves of the same job never write
            // the same temporary file.
            var temporal = Path.Combine(carpeta, $"estado.{Guid.NewGuid():N}.tmp");
            File.WriteAllText(temporal, json);
            File.Move(temporal, Path.Combine(carpeta, "estado.json"), true);
            // Listeners are notified only after the file has been replaced.
            _enVivo.Avisar("trabajo", g.Trabajo.Origen, null, g.Trabajo.Id);
        }
        catch (Exception ex)
        {
            // Save failures are logged and swallowed, so the caller carries on with the state in
            // memory.
            MyLogger.logger.Warning(ex, "Playground: no se pudo grabar el estado del trabajo {Trabajo}", g.Trabajo.Id);
        }
    }

    internal void Bitacora(string id, string texto)
    {
        try
        {
            // Each line starts with the local time as dd/MM HH:mm:ss. Only IOException is ignored.
            File.AppendAllText(Path.Combine(Carpeta(id), "bitacora.txt"), $"{DateTime.Now:dd/MM HH:mm:ss} {texto}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
    }

    public List<string> LeerBitacora(string id, int ultimas = 200)
    {
        var archivo = Path.Combine(PlaygroundRutas.Archivos, "trabajos", id, "bitacora.txt");
        if (!File.Exists(archivo)) return new List<string>();
        // ReadLines streams the file, and TakeLast keeps the last ultimas lines, which defaults to
        // 200. A job with no log gives an empty list.
        return File.ReadLines(archivo).TakeLast(ultimas).ToList();
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// Lo que se graba en estado.json: el trabajo y los datos que van anotando sus pasos.
    internal sealed class Guardado
    {
        public PlaygroundTrabajoLargoDTO Trabajo { get; set; } = new();

        public Dictionary<string, string> Datos { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
