using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SabioAPI.SabioIA.Services.Empresas;
using Comunes;
using Microsoft.Extensions.DependencyInjection;

namespace SabioAPI.SabioIA.Services.Multimodal;

/// <summary>
/// Dictado del chat desde el navegador: mientras se sostiene el botón, el portal manda el micrófono por
/// WebSocket y el servidor lo va guardando. Al soltar, el portal manda un mensaje de texto y todo lo
/// guardado se transcribe junto con el motor de la empresa.
/// </summary>
public sealed class SabioAIDictadoEnVivoRelay
{
    /// <summary>16 bits mono a 24 kHz, que es lo que entrega <c>DictadoEnVivo.js</c>.</summary>
    public const int FrecuenciaHz = 24000;

    /// <summary>
    /// 16-bit mono samples take 2 bytes each: 24000 × 2 = 48000 bytes per second.
    /// </summary>
    private const int BytesPorSegundo = FrecuenciaHz * 2;

    /// <summary>Por debajo de esto el locutor no dijo nada (el micrófono seguía mudo o el navegador
    /// entregó ceros).</summary>
    private const int PicoSilencio = 300;

    private readonly ISabioIAAppSettingsService _settings;
    private readonly IServiceScopeFactory _scopes;
    private readonly IaEmpresaConfig _claves;

    public SabioAIDictadoEnVivoRelay(ISabioIAAppSettingsService settings, IServiceScopeFactory scopes,
        IaEmpresaConfig claves)
    {
        _settings = settings;
        _scopes = scopes;
        _claves = claves;
    }

    /// <summary>
    /// Serves one browser connection until it closes: each Text message ends one push of the button
    /// and transcribes the audio gathered since the last one.
    /// </summary>
    public async Task AtenderAsync(WebSocket navegador, string alias, CancellationToken ct)
    {
        // The key is checked before sending "listo", so a company with no key gets an error and a
        // close and never starts recording.
        if (_claves.ElevenLabsApiKey(alias).Length == 0)
        {
            await AvisarAsync(navegador, "error",
                "El dictado no está configurado para esta empresa: " + SabioAIAudioTranscriptionService.SinClave, ct);
            await CerrarAsync(navegador, "sin clave");
            return;
        }

        // Un poco de margen para el encabezado del WAV antes del tope de transcripción.
        var maximo = Math.Max(BytesPorSegundo, _settings.GetSabioIASettings().AudioTranscriptionMaxBytes - 64);

        // Un audio por toque del botón: se acumula audio y con el mensaje de texto que cierra el toque se transcribe.
        using var audio = new MemoryStream();
        // The over-limit notice goes out only once per connection, even across later button
        // presses.
        var avisoTope = false;

        // The pooled buffer can be larger than 32 KB; only resultado.Count bytes are valid in each
        // receive.
        var buffer = ArrayPool<byte>.Shared.Rent(32 * 1024);
        try
        {
            await AvisarAsync(navegador, "listo", null, ct);
            while (navegador.State == WebSocketState.Open)
            {
                var resultado = await navegador.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (resultado.MessageType == WebSocketMessageType.Close)
                    break;

                if (resultado.MessageType == WebSocketMessageType.Text)
                {
                    // A text message split over several frames is acted on only at its last frame.
                    if (!resultado.EndOfMessage) continue;
                    var (texto, error) = await TranscribirAsync(audio, alias, ct);
                    if (error is not null)
                        await AvisarAsync(navegador, "error", error, ct);
                    // "final" is always sent, with null text when there was an error, so the
                    // browser can close out the press.
                    await AvisarAsync(navegador, "final", texto, ct);
                    // The audio is cleared after every press, whether or not the transcription
                    // worked.
                    audio.SetLength(0);
                    continue;
                }

                var count = resultado.Count;
                if (count == 0) continue;

                // Chunks past the limit are dropped whole; the audio kept so far is still
                // transcribed on release.
                if (audio.Length + count > maximo)
                {
                    if (!avisoTope)
                    {
                        avisoTope = true;
                        await AvisarAsync(navegador, "error",
                            $"Llegaste al máximo de {maximo / BytesPorSegundo / 60} minutos de dictado: " +
                            "se transcribe lo grabado hasta acá.", ct);
                    }
                    continue;
                }
                audio.Write(buffer, 0, count);
            }
        }
        catch (OperationCanceledException)
        {
            // Se canceló el pedido: no queda nada más que atender.
        }
        catch (WebSocketException)
        {
            // Cayó la conexión sola (red o el navegador se fue).
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // Reached on a normal end, a cancellation or a broken connection; CerrarAsync checks the
        // state itself.
        await CerrarAsync(navegador, "fin");
    }

    /// <summary>
    /// Guarda el audio acumulado (PCM 16 bits mono a 24 kHz) como WAV y lo transcribe entero con el motor
    /// configurado. Una grabación muy chica no lleva nada como para gastarle una transcripción, y una con
    /// todo el micrófono en cero es silencio.
    /// </summary>
    private async Task<(string? Texto, string? Error)> TranscribirAsync(MemoryStream pcm, string alias, CancellationToken ct)
    {
        var segundos = pcm.Length / (double)BytesPorSegundo;
        // Less than half a second (24000 bytes) is rejected before spending a transcription.
        if (pcm.Length < BytesPorSegundo / 2)
            return (null, $"Llegó muy poco audio al servidor ({segundos:0.0} s). Mantené el micrófono abierto mientras hablás.");

        var pico = Pico(pcm);
        if (pico < PicoSilencio)
        {
            MyLogger.logger.Warning("Dictado: llegaron {Segundos:0.0} s de audio en silencio (pico {Pico})", segundos, pico);
            return (null,
                "El micrófono entregó silencio: el navegador no está pasando el sonido. Cerrá otras apps que usen " +
                "el micrófono, recargá la página y probá de nuevo.");
        }

        try
        {
            using var scope = _scopes.CreateScope();
            // The new scope is tied to this company so the transcription service in it reads that
            // company's key.
            if (!string.IsNullOrWhiteSpace(alias))
                scope.ServiceProvider.UsarEmpresaIA(alias);
            var transcripcion = scope.ServiceProvider.GetRequiredService<ISabioAIAudioTranscriptionService>();
            var resultado = await transcripcion.TranscribeAsync(new SabioAIAudioTranscriptionRequest
            {
                AudioBytes = Wav(pcm),
                MimeType = "audio/wav",
                FileName = "dictado.wav"
            }, ct);

            if (resultado.Success)
                return (resultado.Text, null);

            MyLogger.logger.Warning("Dictado: no se pudo transcribir {Segundos:0.0} s (pico {Pico}). {Error}",
                segundos, pico, resultado.Error);
            // Sin voz no hay nada que decirle; que salga en la bitácora, no rebotando contra el chat.
            return string.Equals(resultado.Error, SabioAIAudioTranscriptionService.SinTexto, StringComparison.Ordinal)
                ? (null, null)
                : (null, resultado.Error);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex, "Dictado: falló la transcripción");
            return (null, "No se pudo transcribir el audio: falló el servicio de transcripción.");
        }
    }

    /// <summary>Máxima amplitud (valor absoluto) del audio PCM 16 bits que hay en la grabación.</summary>
    private static int Pico(MemoryStream pcm)
    {
        // & ~1 drops an odd trailing byte so every sample has both bytes.
        var muestras = pcm.GetBuffer().AsSpan(0, (int)pcm.Length & ~1);
        var pico = 0;
        for (var i = 0; i < muestras.Length; i += 2)
        {
            // Little-endian 16-bit sample; Math.Abs of -32768 as an int gives 32768, so it does
            // not overflow.
            var valor = Math.Abs((int)(short)(muestras[i] | muestras[i + 1] << 8));
            if (valor > pico) pico = valor;
        }
        return pico;
    }

    /// <summary>Encabezado WAV (RIFF) 16 bits mono delante del PCM acumulado.</summary>
    private static byte[] Wav(MemoryStream pcm)
    {
        // Odd lengths are rounded down to whole samples, matching the header's data size.
        var datos = (int)pcm.Length & ~1;
        var wav = new byte[44 + datos];
        using (var escritor = new BinaryWriter(new MemoryStream(wav)))
        {
            escritor.Write("RIFF"u8);
            // The RIFF size is the file length minus 8: 44 − 8 + data.
            escritor.Write(36 + datos);
            escritor.Write("WAVE"u8);
            escritor.Write("fmt "u8);
            escritor.Write(16);
            escritor.Write((short)1);
            escritor.Write((short)1);
            escritor.Write(FrecuenciaHz);
            escritor.Write(BytesPorSegundo);
            escritor.Write((short)2);
            escritor.Write((short)16);
            escritor.Write("data"u8);
            escritor.Write(datos);
            // The stream is rewound before reading; the caller clears it afterwards.
            pcm.Position = 0;
            pcm.ReadExactly(wav, 44, datos);
        }
        return wav;
    }

    private static Task AvisarAsync(WebSocket navegador, string tipo, string? texto, CancellationToken ct)
    {
        if (navegador.State != WebSocketState.Open) return Task.CompletedTask;
        var json = JsonSerializer.Serialize(new { tipo, texto });
        var bytes = Encoding.UTF8.GetBytes(json);
        return navegador.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
    }

    private static async Task CerrarAsync(WebSocket socket, string motivo)
    {
        // CloseReceived is included so the close handshake is finished when the browser started
        // it.
        if (socket.State != WebSocketState.Open && socket.State != WebSocketState.CloseReceived)
            return;
        try
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, motivo, CancellationToken.None);
        }
        catch
        {
            // El navegador ya se fue: nada que hacer.
        }
    }
}
