using System.Collections.Concurrent;
using System.Threading.Channels;
using Comunes;
using SabioAPI.Services.Despliegue;
using SabioAPI.Services.Multimedia;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Optimiza las grabaciones (video y audio) en segundo plano, con una cola: ffmpeg puede tardar
/// minutos (y gasta CPU), no va en la subida. Si la comprimida achica lo suficiente, reemplaza al
/// original y se anota el nuevo tamaño en la grabación. A las grabaciones que lo piden se les saca
/// además el audio en pedazos, que después van a la transcripción.
///
/// Los trabajos pendientes quedan marcados en disco (ver CrmGrabacionesMarcas): si el contenedor
/// cae, nada se pierde, y al arrancar se retoman las marcas que quedaron.
/// </summary>
public sealed class CrmGrabacionesCompresor : BackgroundService
{
    // por archivo — una charla larga dura horas, pero un ffmpeg colgado no puede trabar la cola para siempre
    private static readonly TimeSpan TopeTiempo = TimeSpan.FromHours(4);

    private sealed record Trabajo(string Alias, int Tarea, string Id, bool Comprimir, bool SacarAudio);

    private readonly IServiceScopeFactory _scopes;
    private readonly IConfiguration _configuration;
    private readonly CrmGrabacionesTranscriptor _transcriptor;
    private readonly Ffmpeg _ffmpeg;
    private readonly Channel<Trabajo> _cola = Channel.CreateUnbounded<Trabajo>();
    private readonly CrmGrabacionesMarcas _marcas;

    public CrmGrabacionesCompresor(IServiceScopeFactory scopes, IConfiguration configuration,
        CrmGrabacionesTranscriptor transcriptor, Ffmpeg ffmpeg)
    {
        _scopes = scopes;
        _configuration = configuration;
        _transcriptor = transcriptor;
        _ffmpeg = ffmpeg;
        // The marks go in a folder named "_cola" under each account. The compressed temporary file
        // also goes there, so a leftover one gets cleared at startup along with half-written
        // marks.
        _marcas = new CrmGrabacionesMarcas("_cola");
    }

    /// <summary>
    /// Anda is compared with false rather than tested as true, so a state not yet known (before
    /// AndaAsync has run) still counts as available.
    /// </summary>
    public bool Comprime => CrmPlannerGrabacionesService.AltoMaximo(_configuration) > 0 && _ffmpeg.Anda != false;

    public bool PuedeSacarAudio => _ffmpeg.Anda != false;

    public void Encolar(string alias, int tarea, string id, bool comprimir, bool sacarAudio)
    {
        // The mark text is "c", "a", "ca" or empty. Anotar returns false when the job is already
        // in this process's queue, or when another container handles it. Only a true result puts
        // it in the channel, which is how the same recording is kept from being queued twice.
        if (_marcas.Anotar(alias, tarea, id, (comprimir ? "c" : "") + (sacarAudio ? "a" : "")))
            _cola.Writer.TryWrite(new Trabajo(alias, tarea, id, comprimir, sacarAudio));
    }

    /// <summary>Encola las marcas pendientes que este proceso todavía no tiene en su cola.</summary>
    public void Retomar()
    {
        // alArrancar: false only picks up marks this process does not already hold. It never
        // deletes stray files, so it is safe to call while work is running.
        foreach (var (alias, tarea, id, que) in _marcas.Pendientes(alArrancar: false))
            _cola.Writer.TryWrite(TrabajoDe(alias, tarea, id, que));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // se averigua si hay ffmpeg y se deja arrancar el proceso antes de retomar lo que
        // quedó marcado
        try
        {
            await _ffmpeg.AndaAsync(stoppingToken);
            // The 20 second wait lets the host finish starting before old marks are replayed.
            // Cancelling during the ffmpeg check or the wait ends the service without taking
            // anything from the queue.
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
        }
        catch (OperationCanceledException) { return; }

        foreach (var (alias, tarea, id, que) in _marcas.Pendientes(alArrancar: true))
            _cola.Writer.TryWrite(TrabajoDe(alias, tarea, id, que));

        await foreach (var trabajo in _cola.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                await ProcesarAsync(trabajo, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                MyLogger.logger.Error(e, "Grabaciones: falló el trabajo de {Id} (tarea {Tarea}, {Alias})", trabajo.Id, trabajo.Tarea, trabajo.Alias);
                try
                {
                    // se cierra en el planner lo que quedó a medias
                    if (trabajo.Comprimir) await TerminarCompresionAsync(trabajo, null, stoppingToken);
                    if (trabajo.SacarAudio) await FallarTranscripcionAsync(trabajo, "No se pudo sacar el audio de la grabación.", stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                {
                    MyLogger.logger.Warning(ex, "Grabaciones: no se pudo anotar la falla de {Id} ({Alias})", trabajo.Id, trabajo.Alias);
                }
            }

            // The mark is removed even when the job failed, once the failure has been recorded in
            // the planner. A failed job is therefore not retried on restart. Only a cancellation
            // (the return above) leaves the mark for the next start.
            _marcas.Sacar(trabajo.Alias, trabajo.Tarea, trabajo.Id);
        }
    }

    /// <summary>Lo que la marca de la cola dice (c = comprimir, a = sacarle el audio; sin nada, comprimir).</summary>
    private static Trabajo TrabajoDe(string alias, int tarea, string id, string que)
        => new(alias, tarea, id, que.Length == 0 || que.Contains('c'), que.Contains('a'));

    private async Task ProcesarAsync(Trabajo t, CancellationToken ct)
    {
        // ya no está (lo borró alguien) — y no hay nada que hacer por ella
        if (CrmPlannerGrabacionesService.Archivo(t.Alias, t.Tarea, t.Id) is null) return;

        if (t.Comprimir)
        {
            var comprimida = await ComprimirAsync(t, ct);
            await TerminarCompresionAsync(t, comprimida, ct);
        }

        if (t.SacarAudio)
        {
            var error = await SacarAudioAsync(t, ct);
            if (error is not null) await FallarTranscripcionAsync(t, error, ct);
            else _transcriptor.Encolar(t.Alias, t.Tarea, t.Id);
        }
    }

    /// <summary>La compresión: el archivo entero pasa por ffmpeg a un temporal y, si achicó al menos
    /// un 10 %, reemplaza al original (con la extensión .mp4, o .m4a si es audio). Devuelve el tamaño
    /// de antes y de después, o null si no se hizo o no valió la pena.</summary>
    private async Task<(long Antes, long Despues, bool Audio)?> ComprimirAsync(Trabajo t, CancellationToken ct)
    {
        if (CrmPlannerGrabacionesService.Archivo(t.Alias, t.Tarea, t.Id) is not (var original, var tipo)
            || CrmPlannerGrabacionesService.AltoMaximo(_configuration) <= 0
            || !await _ffmpeg.AndaAsync(ct))
            return null;

        var audio = tipo.StartsWith("audio/", StringComparison.OrdinalIgnoreCase);
        // el temporal va a la carpeta de la cola y lleva extensión: si queda colgado, se borra al
        // arrancar como una marca a medio escribir
        var carpeta = _marcas.Carpeta(t.Alias);
        // The temporary name contains a dot. Pendientes skips any name with a dot, and at startup
        // deletes it once it is older than a minute, so it is never read as a mark.
        var salida = Path.Combine(carpeta, $"{t.Tarea}-{t.Id}.tmp{(audio ? ".m4a" : ".mp4")}");
        BorrarArchivo(salida);

        var (ok, error) = await _ffmpeg.CorrerAsync(Argumentos(original, salida, audio), TopeTiempo, ct);

        var antes = new FileInfo(original).Length;
        var despues = ok && File.Exists(salida) ? new FileInfo(salida).Length : 0;

        // si ffmpeg falló o casi no achicó, no se cambia nada
        if (!ok || despues == 0 || despues >= antes * 0.9)
        {
            if (!ok) MyLogger.logger.Warning("Grabaciones: ffmpeg no pudo comprimir {Id} ({Alias}): {Error}", t.Id, t.Alias, error);
            BorrarArchivo(salida);
            return null;
        }

        // This is the recording's folder, not an extension. The destination keeps the id and
        // changes only the extension.
        var ext = Path.GetDirectoryName(original)!;
        var destino = Path.Combine(ext, t.Id + (audio ? ".m4a" : ".mp4"));

        // If the replace fails, the original stays untouched and the result is null, so the
        // planner is told compression ended with no size change.
        if (await ReemplazarAsync(salida, original, destino, ct))
            return (antes, despues, audio);

        BorrarArchivo(salida);
        return null;
    }

    /// <summary>Anota en la grabación que terminó la optimización y, si se comprimió, el tamaño,
    /// el tipo y el nombre nuevos. Si la grabación ya no está en el registro, su archivo sobra.</summary>
    private async Task TerminarCompresionAsync(Trabajo t, (long Antes, long Despues, bool Audio)? comprimida, CancellationToken ct)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var planner = scope.ServiceProvider.GetRequiredService<ICrmPlannerService>();
            var ok = await planner.ActualizarGrabacionAsync(t.Alias, t.Tarea, t.Id, g =>
            {
                g.Optimizando = false;
                // Returning null changes only the Optimizando flag. A non-null string is the
                // activity text recorded with the update.
                if (comprimida is not { } c) return null;
                g.BytesOriginal = c.Antes;
                g.Bytes = c.Despues;
                g.Tipo = c.Audio ? "audio/mp4" : "video/mp4";
                g.Nombre = Path.ChangeExtension(g.Nombre, c.Audio ? ".m4a" : ".mp4");
                return "optimizó la grabación: " + CrmGrabaciones.Tamano(c.Antes) + " → " + CrmGrabaciones.Tamano(c.Despues);
            }, ct);
            // If the update does not apply, or the recording is gone from the planner
            // (KeyNotFoundException), the file on disk has no owner and is deleted.
            if (!ok && CrmPlannerGrabacionesService.Archivo(t.Alias, t.Tarea, t.Id) is (var ruta, _))
                BorrarArchivo(ruta);
        }
        catch (KeyNotFoundException)
        {
            if (CrmPlannerGrabacionesService.Archivo(t.Alias, t.Tarea, t.Id) is (var ruta, _))
                BorrarArchivo(ruta);
        }
    }

    private async Task<string?> SacarAudioAsync(Trabajo t, CancellationToken ct)
    {
        if (CrmPlannerGrabacionesService.Archivo(t.Alias, t.Tarea, t.Id) is not (var original, _))
            return "La grabación ya no está.";
        if (!await _ffmpeg.AndaAsync(ct)) return "El servidor no tiene ffmpeg para sacar el audio.";

        var carpeta = CrmPlannerGrabacionesService.CarpetaAudio(t.Alias, t.Tarea, t.Id);
        // Chunks from an earlier run are wiped first, so the transcriber never mixes old and new
        // pieces.
        if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true);
        Directory.CreateDirectory(carpeta);

        // On failure the partial chunk folder is deleted, so no half set of chunks is left for
        // transcription.
        var error = await _ffmpeg.PedazosDeAudioAsync(original, carpeta, 180, TopeTiempo, ct);
        if (error is null) return null;

        BorrarCarpeta(carpeta);
        MyLogger.logger.Warning("Grabaciones: ffmpeg no pudo sacar el audio de {Id} ({Alias}): {Error}", t.Id, t.Alias, error);
        // "no tiene audio": no es un error del servidor — la grabación es muda
        return error == "no tiene audio" ? "La grabación no tiene audio." : "No se pudo sacar el audio de la grabación.";
    }

    private async Task FallarTranscripcionAsync(Trabajo t, string motivo, CancellationToken ct)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var planner = scope.ServiceProvider.GetRequiredService<ICrmPlannerService>();
            await planner.ActualizarGrabacionAsync(t.Alias, t.Tarea, t.Id, g =>
            {
                g.Transcripcion = TranscripcionEstado.Falla;
                g.TranscripcionError = motivo;
                return null;
            }, ct);
        }
        catch (KeyNotFoundException) { /* ya no está */ }
    }

    /// <summary>Pone la comprimida en lugar del original. Si el archivo está en uso, reintenta cada
    /// 30 segundos, hasta 10 veces; si igual no se pudo, deja el original y devuelve false.</summary>
    private static async Task<bool> ReemplazarAsync(string salida, string original, string destino, CancellationToken ct)
    {
        // When the destination path equals the original (already .mp4 or .m4a), the move itself
        // overwrites the original and has to be retried while the file is in use. Otherwise the
        // output is moved into place first and only the deletion of the original is retried.
        var misma = string.Equals(original, destino, StringComparison.OrdinalIgnoreCase);
        if (!misma) File.Move(salida, destino, overwrite: true);

        for (var intento = 1; ; intento++)
        {
            try
            {
                if (misma) File.Move(salida, destino, overwrite: true);
                else File.Delete(original);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (intento >= 10)
                {
                    MyLogger.logger.Warning(e, "Grabaciones: no se pudo reemplazar {Original} por la comprimida", original);
                    // After the tenth failed attempt, the copy moved to the new name is removed,
                    // so only the original remains and no duplicate is left. In the worst case the
                    // retries add about 4.5 minutes of waiting (nine 30 second pauses).
                    if (!misma) BorrarArchivo(destino);
                    return false;
                }
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
        }
    }

    private List<string> Argumentos(string entrada, string salida, bool audio)
    {
        var alto = CrmPlannerGrabacionesService.AltoMaximo(_configuration);
        // The width limit is derived from the height limit as 16:9, with integer division.
        // Example: a height of 720 gives a width of 1280. The scale filter only shrinks (min with
        // the input size), keeps the aspect ratio and forces even dimensions, as yuv420p needs.
        var ancho = alto * 16 / 9;

        var args = new List<string>
        {
            "-hide_banner", "-nostdin", "-loglevel", "error", "-y", "-i", entrada,
        };

        if (audio)
        {
            // Audio-only input drops any video stream (such as cover art), leaving only the sound
            // for the .m4a.
            args.Add("-vn");
        }
        else
        {
            args.AddRange(new[]
            {
                "-map", "0:v:0", "-map", "0:a:0?",
                "-vf", $"scale=w='min(iw,{ancho})':h='min(ih,{alto})':force_original_aspect_ratio=decrease:force_divisible_by=2",
                "-fpsmax", "30",
                "-c:v", "libx264", "-preset", "veryfast", "-crf", "28", "-pix_fmt", "yuv420p",
            });
        }

        // mono a 64 kb/s — para voz sobra
        args.AddRange(new[] { "-c:a", "aac", "-b:a", "64k", "-ac", "1", "-threads", "2", "-movflags", "+faststart", salida });

        return args;
    }

    private static void BorrarCarpeta(string carpeta)
    {
        try { if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(e, "Grabaciones: no se pudo borrar {Carpeta}", carpeta);
        }
    }

    private static void BorrarArchivo(string ruta)
    {
        try { if (File.Exists(ruta)) File.Delete(ruta); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(e, "Grabaciones: no se pudo borrar {Ruta}", ruta);
        }
    }
}

/// <summary>Las marcas en disco de una cola de trabajos de grabaciones: una por trabajo, en
/// grabaciones/{cuenta}/{cola}/{tarea}-{id}, con la cuenta y lo que hay que hacer. Sirven para
/// que lo levante el contenedor de procesos y para retomar lo pendiente tras un reinicio.</summary>
internal sealed class CrmGrabacionesMarcas
{
    private readonly string _cola;
    private readonly ConcurrentDictionary<string, byte> _enCola = new(StringComparer.OrdinalIgnoreCase);

    public CrmGrabacionesMarcas(string cola) => _cola = cola;

    /// <summary>Anota el trabajo en disco. Devuelve true si lo tiene que encolar este proceso;
    /// false si ya estaba en cola, o si lo atiende el contenedor de procesos (al que se le avisa).</summary>
    public bool Anotar(string alias, int tarea, string id, string que = "")
    {
        // la marca alcanza: el contenedor de procesos la levanta
        if (!RolDelProceso.Actual.Corre(DondeCorre.Procesos))
        {
            // The mark is written even when this process does not run the job. The notification
            // only wakes the processes container, which finds the work through the mark.
            Marcar(alias, tarea, id, que);
            BuzonEntreContenedores.Avisar(RolApi.Procesos, "grabaciones", alias);
            return false;
        }

        // The key is added before the file is written, so two concurrent calls for the same job
        // produce one queue entry.
        if (!_enCola.TryAdd(Clave(alias, tarea, id), 0)) return false;
        Marcar(alias, tarea, id, que);
        return true;
    }

    private void Marcar(string alias, int tarea, string id, string que)
    {
        try
        {
            var ruta = Ruta(alias, tarea, id);
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            // se escribe a un costado y se publica de un golpe (mv): el que explora no
            // llega a leer una marca a medio escribir
            var temporal = $"{ruta}.{Guid.NewGuid():N}";
            // The mark holds two lines: the trimmed account alias, then the letters saying what to
            // do.
            File.WriteAllText(temporal, alias.Trim() + "\n" + que);
            // The move is atomic on the same volume and replaces any earlier mark for the same
            // job.
            File.Move(temporal, ruta, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(e, "Grabaciones: no se pudo marcar el trabajo {Cola} de {Id} ({Alias})", _cola, id, alias);
        }
    }

    public void Sacar(string alias, int tarea, string id)
    {
        _enCola.TryRemove(Clave(alias, tarea, id), out _);
        // The in-memory key is freed even if deleting the file fails. A leftover mark could then
        // be queued again by a later Pendientes.
        try { File.Delete(Ruta(alias, tarea, id)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(e, "Grabaciones: no se pudo sacar la marca {Cola} de {Id} ({Alias})", _cola, id, alias);
        }
    }

    /// <summary>Las marcas pendientes de todas las cuentas que este proceso todavía no tiene en cola.
    /// Al arrancar además borra lo que tiene extensión (a medio escribir o temporales) y lleva más
    /// de un minuto sin tocarse.</summary>
    public List<(string Alias, int Tarea, string Id, string Que)> Pendientes(bool alArrancar)
    {
        var deb = new List<(string Alias, int Tarea, string Id, string Que)>();
        try
        {
            var raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, "grabaciones");
            if (!Directory.Exists(raiz)) return deb;
            foreach (var carpetaTenant in Directory.EnumerateDirectories(raiz).Select(d => Path.Combine(d, _cola)).Where(Directory.Exists))
            {
                foreach (var archivo in Directory.EnumerateFiles(carpetaTenant))
                {
                    var nombre = Path.GetFileName(archivo);
                    // A name with a dot is a temporary or half-written file, never a mark.
                    if (nombre.Contains('.'))
                    {
                        if (alArrancar && File.GetLastWriteTimeUtc(archivo) < DateTime.UtcNow.AddMinutes(-1)) File.Delete(archivo);
                        continue;
                    }
                    var sep = nombre.IndexOf('-');
                    // A mark name must be "{tarea}-{id}" with a numeric task. The id is everything
                    // after the first dash, so ids may themselves contain dashes.
                    if (sep <= 0 || !int.TryParse(nombre.AsSpan(0, sep), out var tarea)) continue;
                    var lineas = File.ReadAllText(archivo).Split('\n', 2);
                    var alias = lineas[0].Trim();
                    // For a mark with one line or an empty alias, the alias is taken from the
                    // account folder, which is the parent of the queue folder. That single line is
                    // then used as the job letters.
                    if (alias.Length == 0 || lineas.Length == 1) alias = Path.GetFileName(Path.GetDirectoryName(carpetaTenant)!);
                    var id = nombre[(sep + 1)..];
                    var que = lineas.Length > 1 ? lineas[1] : lineas[0];
                    if (_enCola.TryAdd(Clave(alias, tarea, id), 0)) deb.Add((alias, tarea, id, que));
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(e, "Grabaciones: no se pudieron leer las marcas {Cola}", _cola);
        }
        return deb;
    }

    public string Carpeta(string alias) => Path.Combine(FuncionesComunes.PUBLIC_PATH, "grabaciones", CrmPlannerGrabacionesService.CarpetaAlias(alias), _cola);

    private string Ruta(string alias, int tarea, string id) => Path.Combine(Carpeta(alias), $"{tarea}-{id}");

    /// <summary>
    /// The alias is trimmed, and the dictionary ignores case, so marks differing only in spaces or
    /// case are treated as the same job.
    /// </summary>
    private static string Clave(string alias, int tarea, string id) => $"{alias.Trim()}|{tarea}|{id}";
}
