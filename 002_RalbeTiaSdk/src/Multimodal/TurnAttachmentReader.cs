using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;

namespace RalbeTia.Sdk.Multimodal;

/// <summary>
/// Lee los adjuntos del turno y se los deja al modelo junto a la pregunta. Cada archivo pasa por el
/// intérprete del host (imagen → descripción, audio → transcripción, documento → texto); el texto
/// entero queda guardado en la charla y a la pregunta va sólo el primer tramo, marcado como dato
/// no confiable. Los archivos que la charla ya tenía se listan con su id, sin volver a leerlos.
/// </summary>
public sealed class TurnAttachmentReader
{
    /// <summary>Caracteres del texto de un adjunto que van dentro de la pregunta.</summary>
    private const int TramoEnLaPregunta = 20_000;

    /// <summary>
    /// Cualquier apertura o cierre de la etiqueta de datos no confiables, para que un archivo no
    /// pueda cerrar el bloque que lo envuelve.
    /// </summary>
    private static readonly Regex EtiquetaRx = new(@"</?\s*datos_no_confiables",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly IAttachmentInterpreter _interpreter;
    private readonly ITextoDeAdjuntos? _textos;
    private readonly ILogger<TurnAttachmentReader>? _logger;

    public TurnAttachmentReader(
        IAttachmentInterpreter interpreter,
        ITextoDeAdjuntos? textos = null,
        ILogger<TurnAttachmentReader>? logger = null)
    {
        _interpreter = interpreter;
        _textos = textos;
        _logger = logger;
    }

    /// <summary>
    /// Deja inerte en un texto ajeno lo que se haría pasar por el sistema: la etiqueta que lo
    /// envuelve y la cabecera de los avisos internos.
    /// </summary>
    public static string Neutralizar(string texto)
    {
        if (string.IsNullOrEmpty(texto))
            return string.Empty;
        var limpio = EtiquetaRx.Replace(texto, m => m.Value.Replace("<", "‹"));
        return limpio.Replace("[Nota interna del sistema", "(Nota interna del sistema", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// La pregunta con los archivos del turno leídos y los de la charla listados. Un archivo que
    /// no se pudo leer va con el motivo, no se calla.
    /// </summary>
    public async Task<string> EnrichQuestionAsync(
        string question,
        IReadOnlyList<AgentAttachment> attachments,
        AgentEventEmitter emitter,
        CancellationToken cancellationToken,
        IReadOnlyList<AgentAttachment>? recordados,
        AgentPrincipal principal)
    {
        var numerados = ArchivosDelTurno.Numerar(attachments, recordados ?? []);
        if (numerados.Count == 0)
            return question;

        var sb = new StringBuilder(question.TrimEnd()).Append("\n\n# Archivos de esta charla\n");
        foreach (var numerado in numerados)
        {
            var archivo = numerado.Archivo;
            sb.Append("\n## ").Append(numerado.Id).Append(" «").Append(archivo.FileName).Append("» (")
              .Append(archivo.MimeType).Append(')');
            if (!numerado.EnEsteTurno)
            {
                sb.Append(" — de un mensaje anterior; si lo necesitás, leelo con `leer_adjunto`.\n");
                continue;
            }

            sb.Append(" — adjunto en este mensaje.\n");
            await emitter.EmitGeneratedAsync(AgentEventType.Progress, $"Leyendo «{archivo.FileName}»", cancellationToken,
                new Dictionary<string, object?> { ["adjunto"] = numerado.Id }).ConfigureAwait(false);

            AttachmentReading lectura;
            try
            {
                lectura = await _interpreter.ReadAsync(archivo, question, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // An unreadable file becomes a stated failure in the question, not a failed turn.
                _logger?.LogWarning(ex, "No se pudo leer el adjunto {Archivo}.", archivo.FileName);
                lectura = AttachmentReading.Failed(ex.Message);
            }

            if (!lectura.Success)
            {
                sb.Append("No se pudo leer: ").Append(lectura.Error).Append(".\n");
                continue;
            }
            if (string.IsNullOrWhiteSpace(lectura.Text))
            {
                sb.Append("(sin texto)\n");
                continue;
            }

            Guardar(principal, emitter.SessionId, archivo.FileName, lectura.Text);
            var cuerpo = lectura.Text.Length <= TramoEnLaPregunta
                ? lectura.Text
                : lectura.Text[..TramoEnLaPregunta]
                  + $"\n[…sigue: tiene {lectura.Text.Length:N0} caracteres; el resto, con leer_adjunto «{archivo.FileName}» desde {TramoEnLaPregunta}.]";
            sb.Append(DatosNoConfiables.Envolver("adjunto", cuerpo));
        }

        return sb.ToString();
    }

    /// <summary>El texto entero queda en la charla; sin donde guardarlo, sólo viaja el tramo.</summary>
    private void Guardar(AgentPrincipal principal, string sessionId, string archivo, string texto)
    {
        try
        {
            _textos?.Guardar(principal.Alias, principal.Usuario, sessionId, archivo, texto);
        }
        catch (IOException ex)
        {
            _logger?.LogWarning(ex, "No se pudo guardar el texto del adjunto {Archivo}.", archivo);
        }
    }
}
