/*
 * Transcribes a ticket's audio messages on request and stores the results. ExecuteAsync requires a
 * ticket and selects audio messages by media type or by file-name extension, optionally narrowed
 * to one detail number. An audio whose text or stored transcription is non-blank is reported as
 * already done. Up to five of the rest go through TranscribirUnoAsync, which loads the file from
 * media storage and calls the transcription service. Each success is saved with
 * GuardarTranscripcionMensajeAsync before it is reported.
 */
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces.CRM;
using SabioAPI.SabioIA.Services.Multimodal;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Transcribe el audio de un ticket con el mismo modelo que usan los adjuntos del
/// <c>Asistente</c>. La transcripción queda persistida en el mensaje (vale para el agente humano
/// y para no pagarlo de nuevo).</summary>
public sealed class CrmTranscribirAudioTool : IAgentTool
{
    public const string ToolName = "crm_transcribir_audio";

    /// <summary>
    /// Results are capped at 8,000 characters and 120 seconds. Both parameters are optional, and
    /// `mensaje` is the detail number that crm_ticket prints as "mensaje N".
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Transcribe un audio del ticket con el mismo modelo que usan los adjuntos del"
            + "\r\nchat. Si ya está transcrito, lo devuelve sin volver a pagar. El texto queda persistido:"
            + " el\r\nagente humano también lo ve.\r\n\r\nPasá `mensaje` (número del detalle que marcó `crm_ticket`)"
            + " o, sin mensaje,\r\ntranscribe los audios pendientes del ticket (tope 5).",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["ticket"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Ticket. Si no lo pasás, se toma de la selección de la pantalla."
                },
                ["mensaje"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Número del detalle (el que figura como `mensaje N` en crm_ticket)."
                }
            }
        },
        Category = ToolCategory.ReadOnly,
        RequiredCapability = "agent.crm.soporte",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 8_000, TimeoutSeconds: 120)
    };

    /// <summary>
    /// _media supplies both the stored transcriptions and the audio files, and _audio does the
    /// actual transcription.
    /// </summary>
    private readonly ICRMTicketsService _tickets;
    private readonly ICrmMediaStorageService _media;
    private readonly ISabioAIAudioTranscriptionService _audio;
    private readonly IConfiguration _configuration;

    public CrmTranscribirAudioTool(
        ICRMTicketsService tickets,
        ICrmMediaStorageService media,
        ISabioAIAudioTranscriptionService audio,
        IConfiguration configuration)
    {
        _tickets = tickets;
        _media = media;
        _audio = audio;
        _configuration = configuration;
    }

    public string DescribeCall(JsonElement arguments)
    {
        // A missing, zero or negative `mensaje` shows the label for the whole-ticket mode.
        int? mensaje = ToolArguments.GetInt(arguments, "mensaje");
        return mensaje is > 0 ? $"Transcribiendo el audio {mensaje}" : "Transcribiendo audios del ticket";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        ToolResult? rechazo = CrmAgentContexto.RechazarSiNoEsCanal(_configuration, context.Principal);
        if (rechazo is not null) return rechazo;

        int? ticketNumero = CrmAgentContexto.TicketDe(arguments, context.Screen);
        // Unlike crm_ticket, a missing ticket is an error here rather than a list of recent
        // tickets.
        if (ticketNumero is null or <= 0)
        {
            return ToolResult.Error("Falta el ticket. Pasá `ticket` o abrilo en CrmChat.");
        }

        IReadOnlyList<MensajeChatDTO> todos = await _tickets.ObtenerMensajesAsync(ticketNumero.Value);
        int? mensaje = ToolArguments.GetInt(arguments, "mensaje");
        // When `mensaje` is null or not positive, every audio is kept. When it is, only the audio
        // with that exact Numero is kept.
        List<MensajeChatDTO> audios = todos
            .Where(m => CrmAgentContexto.EsAudio(m.TipomediaNombre) || EsAudioPorExtension(m))
            .Where(m => mensaje is not > 0 || m.Numero == mensaje!.Value)
            .ToList();

        // This check runs before the generic empty case, so a wrong message number gets its own
        // error instead of "no audios".
        if (mensaje is > 0 && audios.Count == 0)
        {
            return ToolResult.Error($"El mensaje {mensaje.Value} no es un audio de este ticket.");
        }
        if (audios.Count == 0)
        {
            return ToolResult.Ok("No hay audios en este ticket.", new Dictionary<string, object?>
            {
                ["ticket"] = ticketNumero.Value,
                ["transcritos"] = 0
            });
        }

        // Worked example: with 8 uncached audios, the first five in list order are transcribed,
        // and the other three are neither transcribed nor listed in this call.
        var pendientes = audios
            .Where(m => string.IsNullOrWhiteSpace(TranscripcionCacheada(context.Principal.Alias, m)))
            .Take(5)
            .ToList();

        var sb = new StringBuilder();
        sb.Append("## Transcripciones\n");
        int hechos = 0;
        int cache = 0;
        int fallas = 0;
        // The loop walks every audio, so already-cached transcriptions are listed whatever the
        // cap.
        foreach (MensajeChatDTO m in audios)
        {
            string? existente = TranscripcionCacheada(context.Principal.Alias, m);
            if (!string.IsNullOrWhiteSpace(existente))
            {
                sb.Append("- Mensaje ").Append(m.Numero).Append(" (ya estaba): ").Append(existente).Append('\n');
                cache++;
                continue;
            }
            // Uncached audios beyond the cap are skipped without a line in the output.
            if (!pendientes.Contains(m))
            {
                continue;
            }

            (bool ok, string texto, string? error) = await TranscribirUnoAsync(context.Principal.Alias, m, cancellationToken);
            // A failure is reported with its reason, nothing is saved, and the loop moves on to
            // the next audio.
            if (!ok)
            {
                sb.Append("- Mensaje ").Append(m.Numero).Append(": no se pudo transcribir. ")
                    .Append(error).Append('\n');
                fallas++;
                continue;
            }

            // Saving comes before the output line, so a reported transcription has already been
            // handed to the tickets service.
            await _tickets.GuardarTranscripcionMensajeAsync(m.Numero, texto, null);
            sb.Append("- Mensaje ").Append(m.Numero).Append(": ").Append(texto).Append('\n');
            hechos++;
        }

        if (hechos == 0 && cache == 0 && fallas == 0)
        {
            sb.Append("Hay más audios pendientes que el tope de esta llamada. Pedí `mensaje` concreto.\n");
        }

        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
        {
            ["ticket"] = ticketNumero.Value,
            ["transcritos"] = hechos,
            ["cache"] = cache,
            ["fallas"] = fallas
        });
    }

    private string? TranscripcionCacheada(string alias, MensajeChatDTO m)
    {
        // This is the same lookup as TranscripcionDe in CrmTicketTool: real text first, then the
        // stored transcription by alias and number.
        if (!CrmAgentContexto.EsPlaceholderDeArchivo(m.Texto)) return m.Texto?.Trim();
        string? guardada = _media.LeerTranscripcion(alias, m.Numero);
        return string.IsNullOrWhiteSpace(guardada) ? null : guardada.Trim();
    }

    private async Task<(bool ok, string texto, string? error)> TranscribirUnoAsync(
        string alias, MensajeChatDTO m, CancellationToken cancellationToken)
    {
        (Stream stream, string mime, string nombre)? archivo = _media.ObtenerArchivo(alias, m.Numero);
        // A null result from media storage means there is no file for this alias and message, and
        // it becomes a failure message instead of an exception.
        if (archivo is null)
        {
            return (false, string.Empty, "no está el archivo en disco.");
        }

        // The stream is disposed when the method ends. The whole file is buffered in memory
        // because the request takes a byte array.
        await using Stream stream = archivo.Value.stream;
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, cancellationToken);
        byte[] audioBytes = ms.ToArray();
        // An empty file is rejected before the transcription service is called.
        if (audioBytes.Length == 0)
        {
            return (false, string.Empty, "el archivo está vacío.");
        }

        SabioAIAudioTranscriptionResult resultado = await _audio.TranscribeAsync(
            new SabioAIAudioTranscriptionRequest
            {
                AudioBytes = audioBytes,
                MimeType = archivo.Value.mime,
                FileName = archivo.Value.nombre
            }, cancellationToken);

        // A false Success and blank text are both treated as failure. A generic reason is used
        // when the service gave no error.
        if (!resultado.Success || string.IsNullOrWhiteSpace(resultado.Text))
        {
            return (false, string.Empty, resultado.Error ?? "el modelo no devolvió texto.");
        }

        return (true, resultado.Text.Trim(), null);
    }

    /// <summary>Un audio cuyo tipo de media no lo marca como audio se reconoce por la
    /// extensión del nombre de archivo que figura como texto del mensaje.</summary>
    private static bool EsAudioPorExtension(MensajeChatDTO m)
    {
        // Only file placeholders are inspected, and real text never counts as audio. For example,
        // "nota.OGG" matches case-insensitively, while ".wav" does not.
        if (!CrmAgentContexto.EsPlaceholderDeArchivo(m.Texto)) return false;
        return m.Texto?.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) == true
            || m.Texto?.EndsWith(".webm", StringComparison.OrdinalIgnoreCase) == true
            || m.Texto?.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) == true
            || m.Texto?.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) == true
            || m.Texto?.EndsWith(".opus", StringComparison.OrdinalIgnoreCase) == true;
    }
}
