namespace SabioAPI.SabioIA.Services.Multimodal;

/// <summary>
/// Un pedazo de audio a transcribir: nombre de archivo, tipo MIME y la forma de leer sus bytes.
/// </summary>
public sealed record PedazoDeAudio(string Nombre, string Tipo, Func<CancellationToken, Task<byte[]>> Leer);

/// <summary>
/// Transcribe pedazos de audio en paralelo (con un tope de concurrencia) y reintentos.
/// Los pedazos demasiado chicos se saltean; el primer error que no se resuelve reintentando
/// corta el resto.
/// </summary>
public static class PedazosDeAudio
{
    private const int EnParalelo = 3;
    private const int Intentos = 3;
    private const int BytesMinimos = 8 * 1024;

    /// <summary>
    /// Any extension not listed, including none, is treated as audio/mp4.
    /// </summary>
    public static string TipoDe(string nombre) => Path.GetExtension(nombre).ToLowerInvariant() switch
    {
        ".webm" => "audio/webm",
        ".ogg" or ".oga" or ".opus" => "audio/ogg",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        _ => "audio/mp4",
    };

    public static async Task<(string[] Textos, string? Error)> TranscribirAsync(
        ISabioAIAudioTranscriptionService servicio,
        IReadOnlyList<PedazoDeAudio> pedazos,
        CancellationToken ct)
    {
        var textos = new string[pedazos.Count];
        string? error = null;

        using var turnos = new SemaphoreSlim(EnParalelo);
        // At most three pieces transcribe at once; results go by index so output order matches
        // input order regardless of finish order.
        await Task.WhenAll(pedazos.Select(async (p, i) =>
        {
            await turnos.WaitAsync(ct);
            try
            {
                // After a failure, pieces still waiting skip work, but ones already running
                // finish.
                if (error is not null)
                    return;
                var (texto, falla) = await UnoAsync(servicio, p, ct);
                if (falla is not null)
                {
                    // Only the first failure is kept; the race between tasks can at worst let a
                    // later one be lost, not overwrite.
                    error ??= falla;
                    return;
                }
                textos[i] = texto;
            }
            finally
            {
                turnos.Release();
            }
        }));
        // Skipped, empty or unfinished pieces come back as empty strings, so the array length
        // always equals the input count.
        return (textos.Select(t => t ?? string.Empty).ToArray(), error);
    }

    private static async Task<(string Texto, string? Error)> UnoAsync(
        ISabioAIAudioTranscriptionService servicio,
        PedazoDeAudio pedazo,
        CancellationToken ct)
    {
        var bytes = await pedazo.Leer(ct);
        // Clips under 8 KiB are treated as silence: empty text and no error, without calling the
        // service.
        if (bytes.Length < BytesMinimos)
            return (string.Empty, null);

        string? ultimo = null;
        for (var intento = 1; intento <= Intentos; intento++)
        {
            var r = await servicio.TranscribeAsync(new SabioAIAudioTranscriptionRequest
            {
                AudioBytes = bytes,
                MimeType = pedazo.Tipo,
                FileName = pedazo.Nombre,
            }, ct);
            if (r.Success)
                return (r.Text, null);
            // El proveedor leyo el audio y dijo que no tiene letra (musica, ruido,
            // silencio): no es para insistir.
            if (r.Error == "El modelo de transcripción no devolvió texto.")
                return (string.Empty, null);
            // Falta de configuracion: repetir no va a cambiar nada.
            if (r.Error is "La empresa no tiene clave de ElevenLabs y el audio se transcribe con ElevenLabs. Se carga en la configuración del servidor, en la empresa (Clave de ElevenLabs)."
                or "ElevenLabs rechaza la clave de la empresa: no existe, está apagada, no tiene permiso para transcribir o está mal copiada (Clave de ElevenLabs, en la configuración del servidor).")
                return (string.Empty, r.Error);
            ultimo = r.Error;
            // Linear backoff of 4, 8 and 12 seconds; the wait also runs after the last attempt
            // before giving up.
            await Task.Delay(TimeSpan.FromSeconds(intento * 4), ct);
        }
        return (string.Empty, ultimo ?? "No se pudo transcribir.");
    }
}
