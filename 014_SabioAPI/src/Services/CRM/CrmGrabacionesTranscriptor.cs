using Comunes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SabioAPI.SabioIA.Services.Multimodal;
using QuataTia.DTOs.CRM;
using System.Threading.Channels;
using SabioAPI.SabioIA.Services.Empresas;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Transcribe las grabaciones de llamadas en segundo plano, con una cola que sobrevive a un
/// reinicio gracias a los pedazos de audio y a una marca en disco. Cada pedazo cubre 3 min.
/// </summary>
public sealed class CrmGrabacionesTranscriptor : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Unbounded, so TryWrite does not fail for lack of room while the writer is open.
    /// </summary>
    private readonly Channel<(string Alias, int Tarea, string Id)> _cola =
        Channel.CreateUnbounded<(string, int, string)>();
    private readonly CrmGrabacionesMarcas _marcas = new("_transcribir");

    public CrmGrabacionesTranscriptor(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    /// <summary>
    /// Encola una grabación para que la atienda el transcriptor. Es todo lo que hay
    /// que llamar para lanzarla: el resto corre aparte.
    /// </summary>
    public void Encolar(String alias, int tarea, string id)
    {
        // The recording goes into the queue only when Anotar returns true.
        if (_marcas.Anotar(alias, tarea, id, ""))
        {
            _cola.Writer.TryWrite((alias, tarea, id));
        }
    }

    /// <summary>
    /// Vuelve a poner en cola lo que quedó a medias.
    /// </summary>
    public void Retomar()
    {
        foreach (var (alias, tarea, id, _) in _marcas.Pendientes(false))
        {
            _cola.Writer.TryWrite((alias, tarea, id));
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        //Una pausa antes de la primera pasada. Lo que se encole durante esa pausa
        //entra a la cola y espera su turno.
        try
        {
            // If shutdown arrives during the pause, nothing is queued and the marks stay for the
            // next start.
            await Task.Delay(TimeSpan.FromSeconds(20), ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        foreach (var (alias, tarea, id, _) in _marcas.Pendientes(true))
        {
            _cola.Writer.TryWrite((alias, tarea, id)); //sin tope
        }

        await foreach (var (alias, tarea, id) in _cola.Reader.ReadAllAsync(ct))
        {
            try
            {
                await TranscribirAsync(alias, tarea, id, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Grabaciones: falló la transcripción de {Id} (tarea {Tarea}, {Alias})",
                    id, tarea, alias);
                try
                {
                    await TerminarAsync(alias, tarea, id, null, "No se pudo transcribir la grabación.", ct);
                }
                catch (Exception ex2) when (ex2 is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    MyLogger.logger.Warning(ex2, "Grabaciones: no se pudo anotar la falla de la transcripción de {Id} ({Alias})",
                        id, alias);
                }
            }

            //Aunque anotar se haya caído, la marca tiene que salir de la cola.
            _marcas.Sacar(alias, tarea, id);
        }
    }

    private async Task TranscribirAsync(string alias, int tarea, string id, CancellationToken ct)
    {
        //Si se borró la grabación mientras esperaba, no hay nada que hacer.
        using (var scopeEstado = _scopes.CreateScope())
        {
            bool sigue = false;
            var manejo = scopeEstado.ServiceProvider.GetRequiredService<ICrmPlannerService>();
            // False means the recording no longer exists, so its audio pieces are removed and
            // nothing is transcribed.
            if (!await manejo.ActualizarGrabacionAsync(alias, tarea, id, g =>
            {
                // 2 is done, 1 is in progress and 3 is failed, the values TerminarAsync writes.
                if (g.Transcripcion == 2)
                {
                    return null; //ya estaba transcrita: no se hace de nuevo
                }
                sigue = true;
                g.Transcripcion = 1;
                // Keeps the first start time when a restart sends the same recording through
                // again.
                g.TranscripcionDesde ??= DateTime.Now;
                return null;
            }, ct))
            {
                BorrarPedazos(alias, tarea, id);
                return;
            }
            if (!sigue)
            {
                return;
            }
        }

        //Los pedazos, en el orden del número que tienen por nombre.
        //Cada pedazo se lee recién cuando se lo pasa a transcribir.
        var carpeta = CrmPlannerGrabacionesService.CarpetaAudio(alias, tarea, id);
        // Files whose name is not a number are ignored. Sorting by the parsed number puts 10 after
        // 9, which sorting by name would not.
        List<(Int32 Numero, string Ruta)> pedazos = Directory.Exists(carpeta)
            ? [.. Directory.EnumerateFiles(carpeta)
                .Select(f => (Numero: Int32.TryParse(Path.GetFileNameWithoutExtension(f), out Int32 n) ? n : -1, Ruta: f))
                .Where(p => p.Numero >= 0)
                .OrderBy(p => p.Numero)]
            : [];
        // With no pieces the recording is marked failed rather than given an empty transcription.
        if (pedazos.Count == 0)
        {
            await TerminarAsync(alias, tarea, id, null, "No están los pedazos de audio: volvé a subir la grabación.", ct);
            return;
        }

        //La transcripción usa el modelo de IA de la empresa.
        using (var scope = _scopes.CreateScope())
        {
            ISabioAIAudioTranscriptionService transcriptor = scope.ServiceProvider.UsarEmpresaIA(alias)
                .GetRequiredService<ISabioAIAudioTranscriptionService>();
            // Read before transcribing so the saved transcription records which model produced it.
            string modelo = transcriptor.Modelo;
            var (textos, error) = await PedazosDeAudio.TranscribirAsync(transcriptor,
                [.. pedazos.Select(p => new PedazoDeAudio(
                    Path.GetFileName(p.Ruta),
                    PedazosDeAudio.TipoDe(p.Ruta),
                    c => File.ReadAllBytesAsync(p.Ruta, c)))], ct);

            if (error is not null)
            {
                MyLogger.logger.Warning("Grabaciones: no se pudo transcribir {Id} ({Alias}): {Error}",
                    id, alias, error);
                await TerminarAsync(alias, tarea, id, null, error, ct);
                return;
            }

            var transcripcion = new CrmGrabacionTranscripcionDTO
            {
                Modelo = modelo,
                Fecha = DateTime.Now,
                Segmentos = [.. pedazos
                    .Select((p, i) => new CrmGrabacionSegmentoDTO
                    {
                        Desde = p.Numero * 180,
                        Hasta = (p.Numero + 1) * 180,
                        Texto = textos[i].Trim(),
                    })
                    .Where(s => s.Texto.Length > 0)],
            };

            // The JSON is written before the status becomes 2, so a recording marked done always
            // has its file.
            await CrmPlannerGrabacionesService.EscribirJsonAsync(
                CrmPlannerGrabacionesService.RutaTranscripcion(alias, tarea, id), transcripcion, ct);
            await TerminarAsync(alias, tarea, id, transcripcion, null, ct);
        }
    }

    // Marca la grabación como transcrita (lista) o como fallida. Con la transcripción lista,
    // o si la grabación ya no está, borra los pedazos de audio; si ya no está, también la transcripción.
    private async Task TerminarAsync(string alias, int tarea, string id,
        CrmGrabacionTranscripcionDTO? lista, string? error, CancellationToken ct)
    {
        bool esta = false;
        try
        {
            using (var scope = _scopes.CreateScope())
            {
                var manejo = scope.ServiceProvider.GetRequiredService<ICrmPlannerService>();
                // If the task is gone, the KeyNotFoundException leaves esta false, and the code
                // below cleans up the pieces and any transcription.
                esta = await manejo.ActualizarGrabacionAsync(alias, tarea, id, g =>
                {
                    g.Transcripcion = lista is null ? 3 : 2;
                    g.TranscripcionError = lista is null ? error : null;
                    // Only a successful transcription returns text. A failure returns null.
                    return lista is null ? null : $"transcribió la grabación {g.Nombre}";
                }, ct);
            }
        }
        catch (KeyNotFoundException) { } //la tarea desapareció mientras tanto

        if (lista is not null || !esta)
        {
            BorrarPedazos(alias, tarea, id);
        }
        if (!esta)
        {
            // Deleting a file that does not exist does not throw, so this also works when no
            // transcription was ever written.
            try { File.Delete(CrmPlannerGrabacionesService.RutaTranscripcion(alias, tarea, id)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MyLogger.logger.Warning(ex, "Grabaciones: no se pudo borrar la transcripción de {Id} ({Alias})",
                    id, alias);
            }
        }
    }

    private static void BorrarPedazos(string alias, int tarea, string id)
    {
        try
        {
            var carpeta = CrmPlannerGrabacionesService.CarpetaAudio(alias, tarea, id);
            if (Directory.Exists(carpeta))
            {
                // Recursive, so the folder goes with every piece inside it. IO or permission
                // errors are only logged so they do not hide the outcome already recorded.
                Directory.Delete(carpeta, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(ex, "Grabaciones: no se pudieron borrar los pedazos de audio de {Id} ({Alias})",
                id, alias);
        }
    }
}
